/*
 * Loads and saves logincfg.ini, a five-line Big5 file that holds resolution, mode, option, zone
 * and server in that order. Load starts from the field defaults and replaces a value only when its
 * line passes a check. Save writes all five values back in the same order.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShaolinLauncher
{
    /// <summary>
    /// logincfg.ini：解析度、模式、選項、區域與伺服器名稱。以 Big5 讀寫。
    /// </summary>
    class LoginCfg
    {
        public string Resolution = "800x600";
        public string Mode = "2";      // 1 全螢幕 2 視窗
        public string Option = "0";
        public string Zone = "";
        public string Server = "";

        /// <summary>Mode 只有 "1" 代表全螢幕。</summary>
        public bool FullScreen { get { return Mode == "1"; } set { Mode = value ? "1" : "2"; } }

        public static LoginCfg Load(string dir)
        {
            var c = new LoginCfg();
            string path = Path.Combine(dir, "logincfg.ini");
            try
            {
                if (!File.Exists(path)) return c;
                string[] lines = Enc.Big5.GetString(File.ReadAllBytes(path)).Split('\n');
                // Missing lines become empty strings. Trimming '\r' and spaces also removes the
                // extra '\r' that Save writes at each line end.
                string[] v = new string[5];
                for (int i = 0; i < 5; i++)
                    v[i] = i < lines.Length ? lines[i].Trim('\r', ' ') : "";
                // A resolution must look like 800x600 or 1920x1080, with 3 or 4 digits on each
                // side. Anything else keeps the default.
                if (Regex.IsMatch(v[0], @"^\d{3,4}x\d{3,4}$")) c.Resolution = v[0];
                if (v[1].Length > 0) c.Mode = v[1];
                if (v[2].Length > 0) c.Option = v[2];
                // Zone and server are taken as read, even when they are empty.
                c.Zone = v[3];
                c.Server = v[4];
            }
            catch (IOException) { }
            return c;
        }

        /// <summary>格式沿用既有的 logincfg.ini，每行以 "\r\r\n" 結尾。</summary>
        public void Save(string dir)
        {
            string text = Resolution + "\r\r\n" + Mode + "\r\r\n" + Option + "\r\r\n"
                        + Zone + "\r\r\n" + Server + "\r\r\n";
            File.WriteAllBytes(Path.Combine(dir, "logincfg.ini"), Enc.Big5.GetBytes(text));
        }
    }
}
