using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ShaolinLauncher
{
    /// <summary>
    /// 依更新伺服器上的 manifest.txt 檢查並下載遊戲檔案，並把經過寫進 launcher.log。
    /// </summary>
    class Updater
    {
        public string Dir;
        public string Url;
        public string Log;
        public Action<string, double> Report;
        public Manifest Manifest;
        public bool LauncherUpdated;

        /// <summary>
        /// Appends a time-stamped line to the log. It is called from the worker thread and from
        /// catch blocks, so it never throws.
        /// </summary>
        public void Write(string line)
        {
            try
            {
                lock (this)
                    File.AppendAllText(Log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        void Fetch()
        {
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                Manifest = Manifest.Parse(web.DownloadString(Url + "manifest.txt"));
            }
            Write("manifest " + Manifest.Version + ", " + Manifest.Files.Count + " files");
        }

        /// <summary>遊戲檔案的總大小（位元組）。</summary>
        public long FetchTotal()
        {
            Fetch();
            long total = 0;
            foreach (Entry e in Manifest.Files) total += e.Size;
            return total;
        }

        /// <summary>
        /// Unless repairing, a manifest version equal to the client's patch version means the
        /// files are current. Otherwise every file is checked, and the missing or changed ones
        /// are downloaded.
        /// </summary>
        public void Run(bool repair)
        {
            Fetch();
            var stale = new List<Entry>();
            var files = Manifest.Files;
            if (repair || Manifest.Version.Length == 0 || Manifest.Version != ClientFiles.ClientPatchVersion(Dir))
            {
                for (int i = 0; i < files.Count; i++)
                {
                    Tell("正在檢查檔案 " + (i + 1) + " / " + files.Count + "：" + files[i].Path, 0.30 * i / files.Count);
                    string path = Target(files[i]);
                    if (!File.Exists(path) || new FileInfo(path).Length != files[i].Size || Sha256(path) != files[i].Hash)
                        stale.Add(files[i]);
                }
            }
            long total = 0, done = 0;
            foreach (Entry e in stale) total += e.Size;
            for (int i = 0; i < stale.Count; i++)
            {
                string text = "正在下載更新 " + (i + 1) + " / " + stale.Count + "：" + stale[i].Path;
                double share = (double)i / stale.Count;
                Download(stale[i], got => Tell(text, 0.30 + 0.70 * (total > 0 ? (double)(done + got) / total : share)));
                done += stale[i].Size;
            }
            Tell("所有檔案已是最新版本，祝你遊戲愉快！", 1);
        }

        void Tell(string text, double done)
        {
            var report = Report;
            if (report != null) report(text, done);
        }

        string Target(Entry e) { return Path.Combine(Dir, e.Path.Replace('/', Path.DirectorySeparatorChar)); }

        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Downloads to a temporary file beside the target and checks it before it replaces the
        /// target. The running launcher is moved to ".old" first, since it cannot be overwritten.
        /// progress gets the bytes received so far, at the start and after each MiB.
        /// </summary>
        void Download(Entry e, Action<long> progress)
        {
            string path = Target(e);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".part";
            progress(0);
            WebRequest request = WebRequest.Create(Url + string.Join("/", Array.ConvertAll(e.Path.Split('/'), Uri.EscapeDataString)));
            using (WebResponse response = request.GetResponse())
            using (Stream from = response.GetResponseStream())
            using (FileStream to = File.Create(temp))
            {
                var buffer = new byte[65536];
                long got = 0;
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, n);
                    if ((got + n) >> 20 != got >> 20) progress(got + n);
                    got += n;
                }
            }
            if (new FileInfo(temp).Length != e.Size || Sha256(temp) != e.Hash)
            {
                File.Delete(temp);
                throw new InvalidDataException("下載的檔案與更新清單不符：" + e.Path);
            }
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path + ".old");
                File.Move(path, path + ".old");
                LauncherUpdated = true;
            }
            else if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            Write("fetched " + e.Path);
        }
    }
}
