/*
 * Reads two files that already exist in the game directory. patchlist.ini is decoded as Big5 and
 * split into comma-separated patch server entries, and Registry.dat is scanned as ASCII for a
 * version number. Both methods take only the directory and return an empty result when the file is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShaolinLauncher
{
    /// <summary>
    /// 讀取遊戲目錄下原本就存在的檔案。patchlist.ini 是繁體中文檔案，以 Big5 讀取。
    /// </summary>
    class PatchServer
    {
        public string Name;
        public string Ip;
        public int    Port;
    }

    static class ClientFiles
    {
        public static List<PatchServer> PatchServers(string dir)
        {
            var list = new List<PatchServer>();
            string path = Path.Combine(dir, "patchlist.ini");
            if (!File.Exists(path)) return list;
            foreach (string raw in Enc.Big5.GetString(File.ReadAllBytes(path)).Split('\n'))
            {
                // Trimming removes the '\r' that remains after splitting on '\n'. Only lines with
                // at least three fields are kept. The name comes from the first field and the IP
                // and port from the last two, so "Name,Extra,host,7000" keeps "Name" and drops
                // "Extra".
                string[] f = raw.Trim().Split(',');
                if (f.Length < 3) continue;
                int port;
                // Lines whose last field is not a port from 1 to 65535 are skipped rather than
                // reported.
                if (!int.TryParse(f[f.Length - 1].Trim(), out port) || port <= 0 || port >= 65536) continue;
                var ps = new PatchServer();
                ps.Name = f[0].Trim();
                ps.Ip   = f[f.Length - 2].Trim();
                ps.Port = port;
                list.Add(ps);
            }
            return list;
        }

        /// <summary>
        /// 目前用戶端補丁的版本，寫在 Registry.dat 裡；讀不到時傳回空字串。
        /// </summary>
        public static string ClientPatchVersion(string dir)
        {
            try
            {
                string reg = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "Registry.dat")));
                Match m = Regex.Match(reg, @"Version:(\d+)");
                return m.Success ? m.Groups[1].Value : "";
            }
            catch (IOException) { return ""; }
        }
    }
}
