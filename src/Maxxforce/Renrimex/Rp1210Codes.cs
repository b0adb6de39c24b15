/*
 * Turns RP1210 error codes into short Vietnamese hints for the user and marks which codes mean no
 * usable adapter; the sign of a code is ignored throughout, so -134 and 134 behave alike.
 */
using System;

namespace MelviRo.Maxxforce.Renrimex
{
    internal static class Rp1210Codes
    {
        /// <summary>
        /// True for the three codes whose hints describe a missing adapter, an unresponsive one or
        /// a port that could not be opened.
        /// </summary>
        internal static bool NoHardware(short code)
        {
            switch (Math.Abs((int)code))
            {
                case 134: case 142: case 275: return true;
            }
            return false;
        }
        internal static string Hint(short code)
        {
            switch (Math.Abs((int)code))
            {
                case 134: return "không thấy adapter ở thiết bị này (chưa cắm, sai loại USB-Link 2/3, hoặc chọn nhầm Bluetooth/WiFi)";
                case 135: return "adapter đang bị chương trình khác giữ — đóng RenriMex / 4.11 / JPRO / INSITE / Mirovia rồi thử lại";
                case 136: return "driver không nhận chuỗi tốc độ này — chọn J1939";
                case 142: return "adapter không phản hồi — rút cắm lại USB, xem đèn nguồn adapter";
                case 146: return "không giành được địa chỉ 0xF9 — tắt tool chẩn đoán khác đang cắm cùng xe";
                case 151: return "bus CAN báo BUS OFF — kiểm cáp 9 chân và tốc độ 250K/500K";
                case 156: return "driver đang có client khác mở — đóng hẳn tool kia rồi thử lại";
                case 275: return "không mở được cổng (Bluetooth/WiFi chưa ghép đôi hoặc đang tắt)";
                default: return null;
            }
        }
        /// <summary>
        /// Joins the driver's own text with the hint when one exists, as "driver text — hint";
        /// codes without a hint get the driver text alone.
        /// </summary>
        internal static string Explain(IRp1210Api api, short code)
        {
            string hint = Hint(code);
            return api.Explain(code) + (hint == null ? "" : " — " + hint);
        }
    }

    /// <summary>RP1210 từ chối kết nối; giữ lại mã lỗi của driver.</summary>
    internal sealed class Rp1210ConnectException : System.IO.IOException
    {
        /// <summary>
        /// Kept so callers can test the failure, for example with NoHardware, without parsing the
        /// message.
        /// </summary>
        internal readonly short Code;
        internal Rp1210ConnectException(short code, string message) : base(message) { Code = code; }
    }
}
