/*
 * Builds the game's command line and starts the executable, either directly or through LoaderDll
 * under code page 950. Route picks the path from the Locale setting, the system ANSI code page,
 * the manifest beside the executable and whether both emulator DLLs are present. Start follows
 * that choice. On the emulator path the arguments are first passed through ForSystemCodePage, and
 * a 264-byte block of locale settings is built in unmanaged memory, passed to LeCreateProcess and
 * then freed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ShaolinLauncher
{
    /// <summary>
    /// 啟動遊戲。系統代碼頁不是 950、遊戲也沒有設定 activeCodePage 的 manifest 時，
    /// 可經由 Locale Emulator 以代碼頁 950 啟動，避免繁體中文變成亂碼。
    /// </summary>
    static class GameStarter
    {
        /// <summary>
        /// Returns the system ANSI code page, which is compared with 950 and 65001 below.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetACP();

        /// <summary>
        /// Start calls this to load LoaderDll.dll by full path before it calls LeCreateProcess.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// Fills a time zone structure at the given address. Start points that address into the
        /// settings block.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetTimeZoneInformation(IntPtr tzi);

        /// <summary>
        /// Only cb is set before the call, so every other field stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public IntPtr lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// A return value of 0 means success. Start reports any other value as a hexadecimal error
        /// code.
        /// </summary>
        [DllImport("LoaderDll.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern uint LeCreateProcess(
            IntPtr leb, string applicationName, string commandLine, string currentDirectory,
            uint creationFlags, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation,
            IntPtr processAttributes, IntPtr threadAttributes, IntPtr environment, IntPtr token);

        /// <summary>
        /// For Ip h, Port 7000, full screen, resolution 1024x768 and Display "Server 1", this gives
        /// "-ip h -port 7000 -f -r 1024x768 -s Server1". extra must not be null, because its Length
        /// is read.
        /// </summary>
        public static string Arguments(GameServer gs, LoginCfg cfg, string extra)
        {
            var sb = new StringBuilder();
            sb.Append("-ip ").Append(gs.Ip).Append(" -port ").Append(gs.Port);
            if (cfg.FullScreen) sb.Append(" -f");
            sb.Append(" -r ").Append(cfg.Resolution).Append(" -s ").Append(gs.Display.Replace(" ", ""));
            if (extra.Length > 0) sb.Append(' ').Append(extra);
            return sb.ToString();
        }

        public static string FindLoader(Settings s)
        {
            // LoaderDll.dll 與 LocaleEmulator.dll 都要放在啟動器目錄下。
            string dll = Path.Combine(s.LauncherDir, "LoaderDll.dll");
            // Returns null unless both DLLs are present, and callers treat null as the emulator
            // being unavailable.
            if (!File.Exists(dll) || !File.Exists(Path.Combine(s.LauncherDir, "LocaleEmulator.dll"))) return null;
            return dll;
        }

        /// <summary>
        /// 遊戲執行檔旁的 .manifest 是否設定了 <c>activeCodePage</c>。
        /// </summary>
        public static bool ManifestSetsCodePage(Settings s)
        {
            try
            {
                string m = s.GamePath + ".manifest";
                // Any manifest that merely contains the text activeCodePage counts, because the
                // XML is not parsed. Read errors give false.
                return File.Exists(m) && File.ReadAllText(m).Contains("activeCodePage");
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// 把參數的 Big5 位元組以系統 ANSI 代碼頁重新解讀，使遊戲收到的位元組與 Big5 相同。
        /// 系統代碼頁為 950 或 UTF-8、或無法原樣來回轉換時，原樣傳回。
        /// </summary>
        public static string ForSystemCodePage(string args)
        {
            uint cp = GetACP();
            // Under 950 the arguments already produce Big5 bytes, and 65001 is returned unchanged
            // as well.
            if (cp == 950 || cp == 65001) return args;
            try
            {
                byte[] raw = Enc.Big5.GetBytes(args);
                Encoding sys = Encoding.GetEncoding((int)cp);
                string reinterpreted = sys.GetString(raw);
                // The round trip checks that the system code page carries every Big5 byte
                // unchanged. If the bytes differ, the reinterpreted string would reach the game
                // altered, so the original is returned instead.
                byte[] back = sys.GetBytes(reinterpreted);
                if (back.Length != raw.Length) return args;
                for (int i = 0; i < back.Length; i++) if (back[i] != raw[i]) return args;
                return reinterpreted;
            }
            catch (ArgumentException) { return args; }   // 不支援的代碼頁
            catch (NotSupportedException) { return args; }
        }

        /// <summary>
        /// Returns "le", "system", "manifest" or "none". Start compares the result only with "le"
        /// and otherwise includes it in its message.
        /// </summary>
        public static string Route(Settings s)
        {
            // Locale=on：一律經由 LE；系統代碼頁為 950 或 manifest 已設定代碼頁時直接啟動；
            // 其餘情況在 Locale 不是 off 且找得到 LE 元件時經由 LE。
            if (s.Locale == "on") return "le";
            if (GetACP() == 950) return "system";
            if (ManifestSetsCodePage(s)) return "manifest";
            if (s.Locale != "off" && FindLoader(s) != null) return "le";
            return "none";
        }

        /// <summary>
        /// 依 Route 啟動遊戲，工作目錄為用戶端目錄。傳回啟動方式的說明字串。
        /// </summary>
        public static string Start(Settings s, string args)
        {
            // 以完整路徑執行。
            string exe = s.GamePath;
            string route = Route(s);

            if (route == "le")
            {
                // FindLoader is checked again because Locale=on returns "le" without checking for
                // the DLLs.
                string dll = FindLoader(s);
                if (dll == null) throw new IOException("找不到繁體中文相容元件：LoaderDll.dll 與 LocaleEmulator.dll 要放在啟動器旁邊。");
                if (LoadLibraryW(dll) == IntPtr.Zero) throw new IOException("無法載入繁體中文相容元件：" + dll);

                // 264 位元組的設定區塊：代碼頁 950、地區 1028，時區資訊寫在 +84。
                IntPtr leb = Marshal.AllocHGlobal(264);
                try
                {
                    // The whole block is zeroed first, so every field not written below is 0.
                    for (int i = 0; i < 264; i++) Marshal.WriteByte(leb, i, 0);
                    Marshal.WriteInt32(leb, 0, 950);
                    Marshal.WriteInt32(leb, 4, 950);
                    Marshal.WriteInt32(leb, 8, 1028);
                    Marshal.WriteInt32(leb, 12, 136);
                    Marshal.WriteInt32(leb, 16, 1);
                    GetTimeZoneInformation(new IntPtr(leb.ToInt64() + 84));

                    var si = new STARTUPINFO();
                    // cb must hold the size of the structure.
                    si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                    PROCESS_INFORMATION pi;
                    // The command line starts with the quoted executable path, followed by the
                    // re-encoded arguments. The process starts in the client directory.
                    uint hr = LeCreateProcess(leb, exe, "\"" + exe + "\" " + ForSystemCodePage(args),
                        s.ClientDir, 0, ref si, out pi, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (hr != 0) throw new IOException(string.Format("繁體中文相容啟動失敗 (0x{0:X8})", hr));
                    // Both handles are closed at once, and the launcher does not wait for the game
                    // to exit.
                    CloseHandle(pi.hThread);
                    CloseHandle(pi.hProcess);
                    return "code page 950 by Locale Emulator, pid " + pi.dwProcessId;
                }
                finally { Marshal.FreeHGlobal(leb); }
            }
            else
            {
                // The direct path passes args unchanged and runs the executable without the shell,
                // with the client directory as the working directory.
                var psi = new ProcessStartInfo(exe, args);
                psi.WorkingDirectory = s.ClientDir;
                psi.UseShellExecute = false;
                var p = Process.Start(psi);
                return "direct, code page by " + route + ", pid " + p.Id;
            }
        }
    }
}
