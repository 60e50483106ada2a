/*
 * Opens the launcher's real windows on an X display and drives them with screen clicks and
 * xdotool. It then checks screenshots, installed files, running processes and log lines. Tests run
 * one at a time because clicks land at fixed screen positions on whatever window is up. Waits are
 * bounded polling loops on a log, a file or a process. Launcher processes that could outlive a
 * test are ended with Kill or pkill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One window at a time: the tests click at screen positions.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaolinLauncher.Tests
{
    /// <summary>The windows, under the X display that the README's test command starts.</summary>
    public class WindowTests
    {
        [Fact]
        public void PreviewScreenshotShowsTheWindowAsOnScreen()
        {
            string dir = Run.Launcher();
            string shot = Path.Combine(dir, "shot.png");
            // --preview ready draws the window in that state and --screenshot writes it as a PNG
            // of the whole 1000×640 window; the run must exit 0.
            Assert.Equal(0, Run.Exe(dir, "--preview ready --screenshot \"" + shot + "\""));
            using (var png = new Bitmap(shot))
            {
                Assert.Equal(new Size(1000, 640), png.Size);
                // The gold start button (lighter under the pointer) and the dark bottom panel.
                Assert.Contains(png.GetPixel(745, 505).ToArgb(), new[] { Palette.Gold.ToArgb(), Palette.GoldLight.ToArgb() });
                Assert.Equal(Palette.Dark.ToArgb(), png.GetPixel(600, 630).ToArgb());
            }
        }

        [Fact]
        public void WindowUpdatesTheClientThenSavesItsScreenshot()
        {
            using (var srv = new UpdateServer("9", "Data/a.pak", "pak"))
            using (var gs = new GameServers())
            {
                string client = gs.Client(gs.Patch);
                string dir = Run.Launcher("client=" + client, "update_url=" + srv.Url);
                using (Process p = Run.Open(dir, "--screenshot shot.png"))
                {
                    // Once the two zones show the picker, the window is hidden and shown again,
                    // so the whole of it is drawn anew before the shot.
                    for (int i = 0; i < 100 && !Run.Log(client).Contains("zones from"); i++) Thread.Sleep(100);
                    Thread.Sleep(500);
                    // Unmapping and then remapping the visible top-level window, each with --sync,
                    // makes it draw itself anew. The launcher must then save the shot and exit 0
                    // within 30 seconds.
                    Run.Start("xdotool", "search --maxdepth 1 --onlyvisible --name . windowunmap --sync %1 windowmap --sync %1", dir).WaitForExit();
                    Assert.True(p.WaitForExit(30000));
                    Assert.Equal(0, p.ExitCode);
                }
                Assert.Equal("pak", File.ReadAllText(Path.Combine(client, "Data", "a.pak")));
                using (var png = new Bitmap(Path.Combine(dir, "shot.png")))
                {
                    // The news card keeps its NEWS tag while the zone picker is shown.
                    bool tag = false;
                    // Scans a 40×14 pixel box for any pixel in the muted tag colour; a single
                    // match is enough.
                    for (int x = 382; x < 422; x++) for (int y = 212; y < 226; y++) tag |= png.GetPixel(x, y).ToArgb() == Palette.Muted.ToArgb();
                    Assert.True(tag);
                }
            }
        }

        [Fact]
        public void ALauncherInTheManifestReplacesItselfAndRestarts()
        {
            string dir = Run.Launcher();
            using (var srv = new UpdateServer(""))
            {
                byte[] exe = File.ReadAllBytes(Path.Combine(dir, "ShaolinLauncher.exe"));
                File.WriteAllBytes(Path.Combine(srv.Folder, "ShaolinLauncher.exe"), exe);
                // The served launcher is the running exe with one zero byte appended, so it
                // differs from the local copy in both size and content.
                using (var f = File.Open(Path.Combine(srv.Folder, "ShaolinLauncher.exe"), FileMode.Append)) f.WriteByte(0);
                srv.Restart();
                File.WriteAllText(Path.Combine(dir, "launcher.ini"), "update_url=" + srv.Url);
                File.WriteAllText(Path.Combine(dir, "ShaoLin.exe"), "");
                try
                {
                    Assert.Equal(0, Run.Exe(dir, ""));
                    // The local exe is now one byte longer, which shows the served copy replaced
                    // it.
                    Assert.Equal(exe.Length + 1, new FileInfo(Path.Combine(dir, "ShaolinLauncher.exe")).Length);
                    // The new copy starts, deletes the ".old" copy and checks the manifest again.
                    for (int i = 0; i < 100 && Regex.Matches(Run.Log(dir), "manifest").Count < 2; i++) Thread.Sleep(200);
                    Assert.Equal(2, Regex.Matches(Run.Log(dir), "manifest").Count);
                    Assert.False(File.Exists(Path.Combine(dir, "ShaolinLauncher.exe.old")));
                }
                finally { Run.Start("pkill", "-f " + dir, dir).WaitForExit(); }
            }
        }

        [Fact]
        public void GameFolderOpensTheClientFolderInTheShell()
        {
            string client = Run.Temp();
            File.WriteAllText(Path.Combine(client, "ShaoLin.exe"), "");
            string dir = Run.Launcher("client=" + client);
            string log = Path.Combine(dir, "explorer.log");
            // stubs/bin goes first on PATH so the shell command is taken from there, and the
            // folder it opened is expected as the first line of the file named by EXPLORER_LOG.
            var env = new Dictionary<string, string> { { "PATH", Path.Combine(Run.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH") }, { "EXPLORER_LOG", log } };
            using (Process p = Run.Open(dir, "", env))
            {
                // 「遊戲資料夾」 is clicked until the window is up and the shell has been started.
                for (int i = 0; i < 30 && !File.Exists(log); i++)
                {
                    Run.Click(907, 581);
                    Thread.Sleep(1000);
                }
                // The loop gives up after 30 clicks, and Kill then ends the window whether or not
                // the log appeared.
                p.Kill();
            }
            Assert.Equal(client, File.ReadAllLines(log)[0]);
        }

        [Fact]
        public void InstallWindowInstallsIntoTheTypedFolderThenStartsTheInstalledLauncher()
        {
            using (var srv = new UpdateServer("", "ShaoLin.exe", "game", "Data/a.pak", "pak"))
            {
                string from = Run.Launcher("update_url=" + srv.Url);
                string target = Path.Combine(Run.Temp(), "Shaolin");
                // HOME is a fresh empty folder for this run.
                var env = new Dictionary<string, string> { { "HOME", Run.Temp() } };
                using (Process p = Run.Open(from, "", env))
                {
                    // The window has shown once it has read the manifest for the game's size.
                    for (int i = 0; i < 100 && !Run.Log(from).Contains("manifest"); i++) Thread.Sleep(200);
                    // Clicks the folder field, moves to its end, erases 20 characters with
                    // BackSpace and types the target path.
                    Run.Click(200, 354, "key End key --repeat 20 BackSpace type \"" + target + "\"");
                    // The window must close within 30 seconds after this click.
                    Run.Click(848, 528);
                    Assert.True(p.WaitForExit(30000));
                }
                try
                {
                    foreach (string f in new[] { "ShaolinLauncher.exe", "launcher.ini", "ShaoLin.exe", "Data/a.pak" })
                        Assert.True(File.Exists(Path.Combine(target, f)), f);
                    // pgrep exits 0 once some process has the installed exe's path on its command
                    // line; it is polled up to 50 times, 200 ms apart.
                    int running = 1;
                    for (int i = 0; i < 50 && running != 0; i++)
                    {
                        Process pgrep = Run.Start("pgrep", "-f \"" + target + "/ShaolinLauncher.exe\"", from);
                        pgrep.WaitForExit();
                        running = pgrep.ExitCode;
                        Thread.Sleep(200);
                    }
                    Assert.Equal(0, running);
                }
                finally { Run.Start("pkill", "-f " + target, from).WaitForExit(); }
            }
        }

        /// <summary>
        /// locale=on forces le and locale=off forces none; otherwise a Big5 LC_ALL gives system, a
        /// manifest with activeCodePage Big5 gives manifest, and a missing LocaleEmulator.dll gives
        /// none.
        /// </summary>
        [Theory]
        [InlineData("locale=on", null, null, "le")]
        [InlineData("", "zh_TW.BIG5", null, "system")]
        [InlineData("", null, "ShaoLin.exe.manifest", "manifest")]
        [InlineData("", null, null, "le")]
        [InlineData("", null, "-LocaleEmulator.dll", "none")]
        [InlineData("locale=off", null, null, "none")]
        public void RouteFollowsTheSettingTheCodePageTheManifestAndTheLoader(string ini, string locale, string file, string route)
        {
            string dir = Run.Launcher(ini);
            if (file == "ShaoLin.exe.manifest") File.WriteAllText(Path.Combine(dir, file), "<windowsSettings><activeCodePage>Big5</activeCodePage></windowsSettings>");
            if (file == "-LocaleEmulator.dll") File.Delete(Path.Combine(dir, "LocaleEmulator.dll"));
            // LANG is C.UTF-8 and LC_ALL is empty unless a row sets it, so only the row's locale
            // can make the code page Big5.
            var env = new Dictionary<string, string> { { "LANG", "C.UTF-8" }, { "LC_ALL", locale ?? "" } };
            // With no patch server set, the probe exits 1, as in the server tests, yet the
            // codepage line is still written.
            Assert.Equal(1, Run.Exe(dir, "--probe probe.txt", env));
            Assert.Contains("codepage\t" + route + "\r\n", File.ReadAllText(Path.Combine(dir, "probe.txt")));
        }
    }
}
