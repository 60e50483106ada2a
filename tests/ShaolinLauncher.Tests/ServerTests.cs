/*
 * Runs the launcher against local game servers and checks both its probe report and what the
 * started game received. Each test builds a client folder whose patch address GameServers chooses,
 * writes a launcher folder with Run.Launcher, then either runs the exe with --probe or opens its
 * window and clicks. The probe report is made of tab-separated lines ending in \r\n. The game
 * writes started.txt in the client folder, and Record waits for that file and reads it byte for
 * byte.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ShaolinLauncher.Tests
{
    public class ServerTests
    {
        /// <summary>The stand-in game's record, one char a byte, as the game got them.</summary>
        static string Record(string client)
        {
            string f = Path.Combine(client, "started.txt");
            // Polls up to 50 times, 100 ms apart, which is about five seconds; if the file never
            // appears, ReadAllBytes throws and the test fails. The extra 200 ms gives a file that
            // has only just appeared time to be written out.
            for (int i = 0; i < 50 && !File.Exists(f); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return Bytes(File.ReadAllBytes(f));
        }

        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps every byte to the char of the same value, so
        /// non-ASCII bytes such as Big5 come through as one char each and can be compared exactly.
        /// </summary>
        static string Bytes(byte[] b) { return Encoding.GetEncoding(28591).GetString(b); }

        [Theory]
        [InlineData("locale=auto", "code page 950 by Locale Emulator", "zh_TW.BIG5")]
        [InlineData("locale=off", "direct, code page by none", "C")]
        public void ProbeListsZonesAndServersAndStartsTheGame(string locale, string route, string gameLocale)
        {
            using (var gs = new GameServers())
            {
                string client = gs.Client(gs.Patch);
                string dir = Run.Launcher("client=" + client, locale);
                // With LANG and LC_ALL set to C the system code page is not Big5, so locale=auto
                // goes through Locale Emulator while locale=off starts the game directly.
                var env = new Dictionary<string, string> { { "LANG", "C" }, { "LC_ALL", "C" } };
                Assert.Equal(0, Run.Exe(dir, "--probe probe.txt --start", env));
                string report = File.ReadAllText(Path.Combine(dir, "probe.txt"));
                Assert.Contains("patch\t本機\t127.0.0.1:" + gs.Patch + "\r\n", report);
                Assert.Contains("zone\t一區\t127.0.0.1:" + gs.Master1 + "\t001一區伺服器|002一區伺服器\r\n", report);
                Assert.Contains("zone\t二區\t127.0.0.1:" + gs.Master2 + "\t001二區伺服器\r\n", report);
                Assert.Contains("server\t2一區伺服器\t002一區伺服器\t127.0.0.1:38889\t72\r\n", report);
                Assert.Contains("server\t1二區伺服器\t001二區伺服器\t127.0.0.1:38890\t96\r\n", report);
                Assert.Contains("command\tShaoLin.exe -ip 127.0.0.1 -port 38888 -r 800x600 -s 1一區伺服器\r\n", report);
                Assert.Contains("started\t" + route + ", pid ", report);
                string game = Record(client);
                // StartsWith pins the argument order; the -s value is left out because its bytes
                // differ by route and are checked below.
                Assert.StartsWith("arg -ip\narg 127.0.0.1\narg -port\narg 38888\narg -r\narg 800x600\narg -s\n", game);
                Assert.Contains("cwd " + client + "\n", game);
                Assert.Contains("LC_ALL " + gameLocale + "\n", game);
                // Through Locale Emulator the game gets the server name's Big5 bytes.
                if (gameLocale != "C") Assert.Contains("arg 1" + Bytes(Enc.Big5.GetBytes("一區伺服器")) + "\n", game);
            }
        }

        [Fact]
        public void WithThePatchServerDownTheZoneComesFromTheMasterAndWithNeitherTheProbeFails()
        {
            using (var gs = new GameServers())
            {
                // The client's patch address is a free port that nothing listens on, so only the
                // master set in launcher.ini can answer.
                string client = gs.Client(Run.FreePort());
                string dir = Run.Launcher("client=" + client, "master=127.0.0.1:" + gs.Master2);
                Assert.Equal(0, Run.Exe(dir, "--probe probe.txt"));
                string report = File.ReadAllText(Path.Combine(dir, "probe.txt"));
                // A zone taken from the master alone gets this fixed name and an empty server
                // list, hence the tab right before \r\n.
                Assert.Contains("zone\t主伺服器\t127.0.0.1:" + gs.Master2 + "\t\r\n", report);
                Assert.Contains("server\t1二區伺服器\t", report);
            }
            // A launcher folder with no settings has neither a patch server nor a master, so the
            // probe exits 1 and its report ends with an error line.
            string none = Run.Launcher();
            Assert.Equal(1, Run.Exe(none, "--probe probe.txt"));
            Assert.EndsWith("error\t找不到 patchlist.ini 裡的更新伺服器設定。\r\n", File.ReadAllText(Path.Combine(none, "probe.txt")));
        }

        [Fact]
        public void StartGameSavesTheChoicesStartsTheGameAndClosesButStaysOpenWhenTheStartFails()
        {
            using (var gs = new GameServers())
            {
                string client = gs.Client(gs.Patch);
                string game = Path.Combine(client, "ShaoLin.exe");
                string dir = Run.Launcher("client=" + client, "locale=off");
                new LoginCfg { Zone = "二區", Server = "1二區伺服器", FullScreen = true }.Save(client);
                // Without the execute bit the first start fails while the window stays open;
                // restoring the bit lets the next click start the game, and then the window
                // closes.
                Run.Start("chmod", "-x \"" + game + "\"", dir).WaitForExit();
                using (Process p = Run.Open(dir))
                {
                    // 「開始遊戲」 is clicked until the saved zone's server is listed and the start is
                    // tried.
                    for (int i = 0; i < 30 && !Run.Log(client).Contains("start failed: "); i++)
                    {
                        Run.Click(848, 528);
                        Thread.Sleep(1000);
                    }
                    Assert.Contains("start failed: ", Run.Log(client));
                    Assert.False(p.HasExited);

                    Run.Start("chmod", "+x \"" + game + "\"", dir).WaitForExit();
                    Run.Click(848, 528);
                    Assert.True(p.WaitForExit(20000));
                }
                // Port 38890 and -f come from the saved zone and the full-screen choice, not from
                // the defaults seen in the probe test.
                Assert.Contains("arg 38890\narg -f\narg -r\narg 800x600\narg -s\narg ", Record(client));
                var cfg = LoginCfg.Load(client);
                Assert.Equal("二區", cfg.Zone);
                Assert.Equal("1二區伺服器", cfg.Server);
            }
        }
    }
}
