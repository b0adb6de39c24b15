using System;

namespace MelviRo.Maxxforce.Renrimex
{
    // Tốc độ đường nối theo TProg 4.11:
    //   CAN 1M: chỉ loại có Can1M, chỉ adapter đổi được tốc độ qua lệnh universal.
    //   ATAHS: chỉ loại ghi qua ATA; IC1*, IC3*, CCA*, CA3* bị vô hiệu; IC*, mps*, cps* có
    //     ATAHS sẵn, adapter đổi tốc độ qua lệnh universal dùng lệnh 305.
    //   Còn lại ATA (J1708).
    internal static class TprogSpeed
    {
        internal const string Ata = "J1708";
        internal const string AtaHs = "ATAHS";
        /// <summary>
        /// The 1M selector is not a channel protocol of its own. ChannelProtocol maps it to Can250,
        /// and the speed switch happens inside the session.
        /// </summary>
        internal const string Can1M = "J1939:Baud=1000";   // cử CAN 1M (TProg 4.11)
        internal const string Can250 = "J1939:Baud=250";   // J1939 chuẩn / phụ từ 1M

        internal static bool IsAta(string protocol)
        {
            return protocol == Ata || protocol == AtaHs;
        }

        /// <summary>
        /// A null api never matches, so a null adapter cannot switch speed and has no native ATAHS.
        /// </summary>
        static bool Starts(string api, string head)
        {
            return api != null && api.StartsWith(head, StringComparison.OrdinalIgnoreCase);
        }

        // NavCom MPUMA / NEXIQ NXU, NULN / DPA / NBR đổi tốc độ qua lệnh universal.
        internal static bool Switches(string api)
        {
            return Starts(api, "MPUMA") || Starts(api, "NXU") || Starts(api, "NULN")
                || Starts(api, "DPA") || Starts(api, "NBR");
        }

        internal static bool IsIc(string api)
        {
            return Starts(api, "IC");
        }

        // ATAHS tự có trên kênh hiện tại (truyền, không qua lệnh universal).
        internal static bool NativeAtahs(string api)
        {
            // The mps and cps prefixes count as native ATAHS. The match ignores case, so "MPS"
            // also counts.
            return IsIc(api) || Starts(api, "mps") || Starts(api, "cps");
        }

        // Chọn đường nối lớp trình điều khiển từ yêu cầu chọn tốc độ, xác nhận theo adapter.
        // CAN 1M mở kênh tại 250k; ATAHS chỉ giữ khi adapter có sẵn, không thì về ATA.
        internal static string ChannelProtocol(string protocol, string api)
        {
            if (protocol == Can1M) return Can250;
            // ATAHS falls back to plain J1708 on adapters without native ATAHS. The session then
            // sends the 305 switch, and Block must have allowed it first.
            if (protocol == AtaHs)
                return NativeAtahs(api) ? AtaHs : Ata;
            return protocol;
        }

        // Tốc độ chọn mà adapter không hỗ trợ thì chặn trước khi lập phiên (TProg chặn lúc chọn
        // ECM, ở đây chặn sau khi chọn đường nối vì KeyModule lập lại liên tục).
        internal static string Block(string protocol, string api, TprogProfile p)
        {
            // Returns null when allowed, otherwise a message explaining the block. Protocols other
            // than 1M and ATAHS are never blocked here.
            if (protocol == Can1M)
            {
                if (p == null || !p.Writable || !p.Can1M)
                    return "CAN 1M exists only for EDC17 / EDC17-3.5.x / NS7 (V152) / MX1 / NS8 (Daewoo) (TProg 4.11).";
                if (!Switches(api))
                    return "Adapter " + (api ?? "?") + " has no 1M speed switch in TProg 4.11"
                        + " (NavCom MPUMA, NEXIQ NXU / USB-Link, DPA, Noregon NBR only)."
                        + " Select J1939:Baud=250 or 500.";
            }
            else if (protocol == AtaHs)
            {
                if (p == null || !p.Writable || !p.Ata)
                    return "ATAHS exists only for ECM types programmed over ATA.";
                // The disabled prefixes are checked before NativeAtahs, so IC1* and IC3* are
                // refused even though they match IC*.
                if (Starts(api, "IC1") || Starts(api, "IC3") || Starts(api, "CCA") || Starts(api, "CA3"))
                    return "TProg 4.11 disables ATAHS for adapter " + api
                        + ". Select ATA (J1708).";
                if (!NativeAtahs(api) && !Switches(api))
                    return "Adapter " + (api ?? "?") + " has no ATAHS speed switch in TProg 4.11."
                        + " Select ATA (J1708).";
            }
            return null;
        }
    }
}
