/*
 * Loads a vendor RP1210 driver DLL into a 32-bit process and exposes its exported calls through
 * managed delegates, while a separate helper keeps the machine awake during write sessions.
 * NativeRp1210's constructor checks the process bitness, the DLL's folder and its export table
 * before loading anything. It then resolves each required export, and any failure frees the module
 * and rethrows. The public methods forward to those delegates, first checking that each array
 * length fits a short.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MelviRo.Maxxforce.Renrimex
{
    /// <summary>Giữ laptop thức trong phiên flash.</summary>
    internal sealed class VehicleAwake : IDisposable
    {
        /// <summary>
        /// Set only when the constructor made the request, so Dispose never clears a state this
        /// instance did not set.
        /// </summary>
        private readonly bool active;
        internal VehicleAwake(bool writing)
        {
            if (writing)
            {
                // A zero return means Windows rejected the request; throwing here stops a write
                // session from starting without the machine held awake.
                if (SetThreadExecutionState(0x80000001) == 0) throw new IOException("Không giữ được laptop thức trong phiên flash.");
                active = true;
            }
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint flags);
        public void Dispose()
        {
            if (active) SetThreadExecutionState(0x80000000);
        }
    }

    /// <summary>Nạp driver RP1210 x86 từ thư mục hệ thống.</summary>
    internal sealed class NativeRp1210 : IRp1210Api, IDisposable
    {
        private IntPtr module;
        private readonly ConnectFn connect;
        private readonly DisconnectFn disconnect;
        private readonly CommandFn command;
        private readonly SendFn send;
        private readonly ReadFn read;
        private readonly ErrorFn error;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll")] private static extern bool FreeLibrary(IntPtr module);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] internal delegate short ConnectFn(IntPtr hwnd, short device, string protocol, int tx, int rx, short packetize);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate short DisconnectFn(short client);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate short CommandFn(short command, short client, [In] byte[] data, short length);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate short SendFn(short client, [In] byte[] data, short length, short notify, short block);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] internal delegate short ReadFn(short client, [Out] byte[] data, short length, short block);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate short ErrorFn(short code, [Out] byte[] data);
        internal NativeRp1210(string path)
        {
            // IntPtr.Size is 4 only in a 32-bit process, and a 32-bit driver cannot load into a
            // 64-bit one.
            if (IntPtr.Size != 4) throw new InvalidOperationException("Driver RP1210 cần tiến trình x86.");
            path = Path.GetFullPath(path);
            // On 64-bit Windows the 32-bit system DLLs live in SysWOW64, so that folder is
            // required; on 32-bit Windows it is System32. Both sides go through GetFullPath so the
            // case-insensitive comparison sees normalized paths.
            string system = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32"));
            if (!String.Equals(Path.GetDirectoryName(path), system, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Chỉ nạp DLL RP1210 đã cài trong thư mục hệ thống.");
            // The export check runs on the file's bytes before LoadLibraryEx, so a rejected file
            // is never mapped into the process.
            if (!DriverFiles.CheckX86Exports(File.ReadAllBytes(path)))
                throw new InvalidDataException("Driver x86 thiếu hàm RP1210 bắt buộc.");
            module = LoadLibraryEx(path, IntPtr.Zero, 0x00000900); // SYSTEM32 + DLL_LOAD_DIR chống DLL search hijack
            // GetLastWin32Error is meaningful here because LoadLibraryEx is declared with
            // SetLastError.
            if (module == IntPtr.Zero) throw new IOException("Không nạp được driver: Windows " + Marshal.GetLastWin32Error());
            // If any required export is missing, Get throws, and the catch frees the already
            // loaded module before rethrowing.
            try
            {
                connect = Get<ConnectFn>("ClientConnect"); disconnect = Get<DisconnectFn>("ClientDisconnect");
                command = Get<CommandFn>("SendCommand"); send = Get<SendFn>("SendMessage"); read = Get<ReadFn>("ReadMessage");
                // The error-text export is optional: when it is absent, error stays null and
                // Explain falls back to the bare code.
                IntPtr ep = GetProcAddress(module, "RP1210_GetErrorMsg");
                if (ep != IntPtr.Zero) error = (ErrorFn)Marshal.GetDelegateForFunctionPointer(ep, typeof(ErrorFn));
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Resolves "RP1210_" + name and wraps it as delegate type T; the thrown exception carries
        /// the unprefixed name, e.g. "SendCommand". The cast goes through object because C# has no
        /// direct conversion from Delegate to a type parameter.
        /// </summary>
        private T Get<T>(string name) where T : class
        {
            IntPtr ep = GetProcAddress(module, "RP1210_" + name);
            if (ep == IntPtr.Zero) throw new MissingMethodException(name);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(ep, typeof(T));
        }
        public short Connect(short device, string protocol) { return connect(IntPtr.Zero, device, protocol, 0, 0, 0); }
        public short Disconnect(short client) { return disconnect(client); }
        /// <summary>
        /// checked makes a buffer longer than 32767 bytes raise OverflowException before the driver
        /// is called, instead of passing a wrapped negative length.
        /// </summary>
        public short Command(short cmd, short client, byte[] data) { return command(cmd, client, data, checked((short)data.Length)); }
        public short Send(short client, byte[] data) { return send(client, data, checked((short)data.Length), 0, 0); }
        public short Read(short client, byte[] data) { return read(client, data, checked((short)data.Length), 0); }
        public string Explain(short code)
        {
            byte[] text = new byte[256];
            // Example: code -134 asks the driver for message 134 and, on a zero return, yields
            // "-134 / " plus the ASCII text with trailing NULs trimmed; otherwise the result is
            // "RP1210 -134".
            return error != null && error((short)Math.Abs((int)code), text) == 0
                ? code + " / " + System.Text.Encoding.ASCII.GetString(text).TrimEnd('\0') : "RP1210 " + code;
        }
        /// <summary>
        /// Zeroing the handle makes a second Dispose a no-op.
        /// </summary>
        public void Dispose() { if (module != IntPtr.Zero) { FreeLibrary(module); module = IntPtr.Zero; } }
    }
}
