using System;
using System.IO;
using System.Windows.Forms;

namespace ShaolinLauncher
{
    /// <summary>
    /// 安裝到新資料夾：檢查路徑、複製啟動器與相容元件、建立捷徑。遊戲檔案由 Updater 下載。
    /// </summary>
    static class Installer
    {
        /// <summary>
        /// Returns null when the folder can be installed into, else a message for the user.
        /// nonEnglish is set for a path with any character outside ASCII.
        /// </summary>
        public static string Check(string dir, out bool nonEnglish)
        {
            nonEnglish = false;
            if (dir == null || dir.Trim().Length == 0) return "請輸入或選擇要安裝遊戲的資料夾。";
            try
            {
                // GetFullPath throws on characters that a path cannot hold.
                Path.GetFullPath(dir);
                string root = Path.GetPathRoot(dir);
                // On Windows a full path starts with a drive or a network share; "\Games" is not one.
                bool full = root.Length > 0 && (Path.DirectorySeparatorChar == '/' || root.Contains(":") || root.StartsWith(@"\\"));
                if (!full) return "安裝位置要是完整的資料夾路徑，例如 C:\\Games\\Shaolin。";
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                return "安裝位置有無法使用的字元，請換一個資料夾。";
            }
            if (File.Exists(dir)) return "這個位置是一個檔案，請換一個資料夾。";
            foreach (char c in dir) if (c > 127) nonEnglish = true;
            return null;
        }

        /// <summary>
        /// Creates the folder, copies the running launcher and the files beside it that it needs,
        /// and writes the Start-menu and, when asked, the desktop shortcut.
        /// </summary>
        public static void Prepare(string dir, bool desktop, Updater log)
        {
            Directory.CreateDirectory(dir);
            log.Write("install to " + dir);
            string self = Application.ExecutablePath;
            string from = Path.GetDirectoryName(self);
            string exe = Path.Combine(dir, "ShaolinLauncher.exe");
            // Nothing is copied when the launcher already runs from the install folder.
            if (!string.Equals(Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                Copy(self, exe, log);
                Copy(self + ".config", exe + ".config", log);
                foreach (string name in new[] { "launcher.ini", "LoaderDll.dll", "LocaleEmulator.dll" })
                    Copy(Path.Combine(from, name), Path.Combine(dir, name), log);
            }
            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe, log);
            if (desktop) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe, log);
        }

        static void Copy(string source, string target, Updater log)
        {
            if (!File.Exists(source)) return;
            File.Copy(source, target, true);
            log.Write("copied " + source + " to " + target);
        }

        /// <summary>An InternetShortcut (.url) that opens the installed launcher.</summary>
        static void Shortcut(string folder, string exe, Updater log)
        {
            if (folder.Length == 0 || !Directory.Exists(folder)) { log.Write("no shortcut folder: " + folder); return; }
            string link = Path.Combine(folder, Path.GetFileNameWithoutExtension(exe) + ".url");
            File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nWorkingDirectory=" + Path.GetDirectoryName(exe)
                + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
            log.Write("shortcut " + link);
        }

        /// <summary>瀏覽後建議的資料夾：選的資料夾名稱不是 Shaolin 時，在底下加一層 Shaolin。</summary>
        public static string Suggest(string picked)
        {
            string last = Path.GetFileName(picked.TrimEnd('\\', '/'));
            return string.Equals(last, "Shaolin", StringComparison.OrdinalIgnoreCase) ? picked : Path.Combine(picked, "Shaolin");
        }
    }
}
