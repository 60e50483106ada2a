/*
 * Loads launcher settings in two layers. Key=value lines come first from an embedded defaults.ini
 * resource, then from launcher.ini in the launcher directory. Both are read as UTF-8 and passed to
 * Apply, so a later line overrides an earlier one. Fields never set keep the initializers below.
 */
using System;
using System.IO;

namespace ShaolinLauncher
{
    /// <summary>
    /// 啟動器設定。內建設定以 defaults.ini 資源放入執行檔，覆寫則放在 launcher.ini。
    /// </summary>
    class Settings
    {
        public string LauncherDir;
        public string ClientDir;
        public string UpdateUrl      = "";
        public string Site           = "";
        public string Master         = "";
        /// <summary>
        /// Route treats only "on" and "off" specially, and any other value behaves as automatic.
        /// </summary>
        public string Locale         = "auto";
        public string ClientVersion  = "73000";
        public string GameExe        = "ShaoLin.exe";
        public string ExtraArgs      = "";
        public string News           = "";

        public static Settings Load(string launcherDir)
        {
            var s = new Settings();
            s.LauncherDir = launcherDir;
            // ClientDir stays the launcher directory until a client key is applied.
            s.ClientDir = launcherDir;

            using (var res = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("defaults.ini"))
            {
                // A missing resource is skipped, leaving launcher.ini and the built-in values.
                if (res != null)
                    using (var reader = new StreamReader(res, System.Text.Encoding.UTF8))
                        s.Apply(reader.ReadToEnd().Split('\n'), launcherDir);
            }
            string path = Path.Combine(launcherDir, "launcher.ini");
            if (File.Exists(path))
                s.Apply(File.ReadAllLines(path, System.Text.Encoding.UTF8), launcherDir);
            return s;
        }

        void Apply(string[] lines, string launcherDir)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Lines without '=', lines starting with '=', and lines starting with ';' or '#'
                // are skipped. Unknown keys fall through the switch and are ignored.
                if (eq <= 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                // Keys are case-insensitive. Values keep their case, except locale.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    // A relative path is resolved against the launcher directory, so "..\Game"
                    // names a sibling folder. An absolute value replaces the base in Path.Combine.
                    case "client":         ClientDir = Path.GetFullPath(Path.Combine(launcherDir, val)); break;
                    // Adds a trailing slash so that file names can be appended, and leaves an
                    // empty value empty.
                    case "update_url":     UpdateUrl = (val.Length == 0 || val.EndsWith("/")) ? val : val + "/"; break;
                    case "site":           Site = val; break;
                    case "master":         Master = val; break;
                    case "locale":         Locale = val.ToLowerInvariant(); break;
                    case "client_version": ClientVersion = val; break;
                    case "game":           GameExe = val; break;
                    case "extra_args":     ExtraArgs = val; break;
                    // A literal backslash followed by n becomes a line break, because an ini line
                    // cannot hold one.
                    case "news":           News = val.Replace("\\n", "\n"); break;
                }
            }
        }

        public string GamePath { get { return Path.Combine(ClientDir, GameExe); } }
    }
}
