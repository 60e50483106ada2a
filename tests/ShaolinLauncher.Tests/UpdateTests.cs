/*
 * Drives the Updater against a local UpdateServer built from a version followed by path and
 * content pairs. Results are checked through the files written and the " fetched " lines in
 * launcher.log. The tests cover update and repair, downloads that differ from the manifest, a
 * missing update_url, and the values passed to Report.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ShaolinLauncher.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The log accumulates across runs in the same folder, so the expected counts are running
        /// totals.
        /// </summary>
        static int Fetched(string dir) { return Regex.Matches(Run.Log(dir), " fetched ").Count; }

        [Fact]
        public void UpdateOnlyBringsTheClientToTheManifestAndRepairRestoresAChangedFile()
        {
            using (var srv = new UpdateServer("7", "Registry.dat", "Version:7", "Data/GUI/ui 05.tg_", "abcdef", "ShaoLin.exe", "game"))
            {
                string dir = Run.Launcher("update_url=" + srv.Url.TrimEnd('/'));
                Assert.Equal(0, Run.Exe(dir, "--update-only"));
                Assert.Equal("abcdef", File.ReadAllText(Path.Combine(dir, "Data", "GUI", "ui 05.tg_")));
                Assert.Equal(3, Fetched(dir));

                // Same size, other bytes: the matching version skips the check, repair finds it.
                File.WriteAllText(Path.Combine(dir, "Data", "GUI", "ui 05.tg_"), "abcxyz");
                // "abcxyz" is as long as "abcdef", so a plain run with the version already
                // matching fetches nothing, and only --repair notices and fetches the changed
                // file.
                Assert.Equal(0, Run.Exe(dir, "--update-only"));
                Assert.Equal(3, Fetched(dir));
                Assert.Equal(0, Run.Exe(dir, "--update-only --repair"));
                Assert.Equal(4, Fetched(dir));
                Assert.Equal("abcdef", File.ReadAllText(Path.Combine(dir, "Data", "GUI", "ui 05.tg_")));
            }
        }

        [Fact]
        public void AFileThatDoesNotMatchItsManifestLineOrNoUpdateUrlFails()
        {
            using (var srv = new UpdateServer("", "a.pak", "12345"))
            {
                // The served bytes differ from the manifest line for a.pak at the same length, so
                // the download is rejected and nothing is written.
                srv.Put("a.pak", "54321");
                string dir = Run.Launcher("update_url=" + srv.Url);
                Assert.Equal(1, Run.Exe(dir, "--update-only"));
                Assert.Contains("failed: ", Run.Log(dir));
                Assert.Contains("a.pak", Run.Log(dir));
                Assert.False(File.Exists(Path.Combine(dir, "a.pak")));
            }
            string none = Run.Launcher();
            Assert.Equal(1, Run.Exe(none, "--update-only"));
            Assert.Contains("failed: System.IO.IOException: launcher.ini has no update_url", Run.Log(none));
        }

        [Fact]
        public void ProgressChecksUpTo30PercentThenDownloadsByBytes()
        {
            using (var srv = new UpdateServer("", "a", "1", "b", new string('b', 99), "c", "same"))
            {
                string dir = Run.Temp();
                File.WriteAllText(Path.Combine(dir, "c"), "same");
                var seen = new List<KeyValuePair<string, double>>();
                var u = new Updater { Dir = dir, Url = srv.Url, Log = Path.Combine(dir, "launcher.log") };
                u.Report = (text, done) => seen.Add(new KeyValuePair<string, double>(text, done));
                u.Run(false);
                Assert.Equal("正在檢查檔案 1 / 3：a", seen[0].Key);
                Assert.Equal(0, seen[0].Value);
                Assert.Equal("正在下載更新 1 / 2：a", seen[3].Key);
                // Checking spans 0 to 0.30 and downloading spans the rest, by bytes. c already
                // matches, leaving 1 + 99 = 100 bytes, so b starts at 0.30 + 0.70 × 1/100 = 0.307.
                Assert.Equal(0.30, seen[3].Value, 3);
                Assert.Equal("正在下載更新 2 / 2：b", seen[4].Key);
                Assert.Equal(0.307, seen[4].Value, 3);
                Assert.Equal(new KeyValuePair<string, double>("所有檔案已是最新版本，祝你遊戲愉快！", 1), seen[5]);
                Assert.Equal(6, seen.Count);
                // 104 = 1 + 99 + 4, the sizes of all three files, including c, which was not
                // downloaded.
                Assert.Equal(104, u.FetchTotal());
            }
        }
    }
}
