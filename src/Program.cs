/*
 * Entry point that reads command-line flags and picks one mode. --probe writes a diagnostic report
 * to a file, --preview opens the main window in a named state, --install installs into a target
 * folder, and --update-only runs the updater once; with no mode flag it opens the main window.
 * Settings are loaded from the executable's folder, and the Updater built from them is shared by
 * every mode; --install points it at the target folder first. Exit code 0 means success and 1
 * means failure.
 */
using System;
using System.Windows.Forms;

namespace ShaolinLauncher
{
    internal static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Returns the value after a flag, or null when the flag is absent, is the last argument,
        /// or is followed by another "--" flag. For example, in "--preview --screenshot a.png", Arg
        /// for --preview is null, so the preview state falls back to "ready".
        /// </summary>
        private static string Arg(string[] args, string name)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : null;
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Mono 6.8 can abort (exit code 134) while it stops its socket I/O thread after Main
            // returns; Environment.Exit ends the process with the code and without that step.
            Environment.Exit(Run(args));
            // Never reached, because Environment.Exit does not return; the statement is there only
            // to satisfy the int return type.
            return 0;
        }

        private static int Run(string[] args)
        {
            var dir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            var settings = Settings.Load(dir);
            var updater = new Updater { Dir = settings.ClientDir, Url = settings.UpdateUrl,
                Log = System.IO.Path.Combine(settings.ClientDir, "launcher.log") };
            var probe = Arg(args, "--probe");
            // Probe runs before any window or file cleanup, and --start decides whether it also
            // launches the game.
            if (probe != null) return Probe(settings, updater, probe, Array.IndexOf(args, "--start") >= 0);
            if (Array.IndexOf(args, "--preview") >= 0)
            {
                var preview = Arg(args, "--preview") ?? "ready";
                // The entry point may be missing from user32, in which case DPI awareness is
                // simply skipped.
                try { SetProcessDPIAware(); } catch (EntryPointNotFoundException) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The install layout is used only when the preview state is exactly "install"; the
                // state string is passed on as given.
                Application.Run(new MainForm(settings, updater, preview == "install", preview, Arg(args, "--screenshot")));
                return 0;
            }
            // Removes the .old copy of the launcher executable; any error is swallowed so startup
            // continues.
            try { System.IO.File.Delete(Application.ExecutablePath + ".old"); }
            catch (Exception) { }
            if (Array.IndexOf(args, "--install") >= 0)
            {
                try
                {
                    var target = Arg(args, "--install") ?? "C:\\Games\\Shaolin";
                    bool nonEnglish;
                    // Check returns an error message, or null when the target folder is
                    // acceptable.
                    var err = Installer.Check(target, out nonEnglish);
                    if (err != null) throw new System.IO.IOException(err);
                    if (settings.UpdateUrl.Length == 0) throw new System.IO.IOException("launcher.ini has no update_url");
                    // The Updater and its log are moved off settings.ClientDir onto the full
                    // target path, so every installed file lands there.
                    updater.Dir = System.IO.Path.GetFullPath(target);
                    updater.Log = System.IO.Path.Combine(updater.Dir, "launcher.log");
                    // Shortcuts are created unless --no-shortcuts is present.
                    Installer.Prepare(updater.Dir, Array.IndexOf(args, "--no-shortcuts") < 0, updater);
                    updater.Run(false);
                    return 0;
                }
                catch (Exception ex)
                {
                    // Every failure is written to the log, including a check error rethrown as
                    // IOException.
                    updater.Write("failed: " + ex);
                    return 1;
                }
            }
            else if (Array.IndexOf(args, "--update-only") >= 0)
            {
                try
                {
                    if (settings.UpdateUrl.Length == 0) throw new System.IO.IOException("launcher.ini has no update_url");
                    // Repair mode is enabled only when --repair is also given.
                    updater.Run(Array.IndexOf(args, "--repair") >= 0);
                    return 0;
                }
                catch (Exception ex)
                {
                    updater.Write("failed: " + ex);
                    return 1;
                }
            }
            try { SetProcessDPIAware(); } catch (EntryPointNotFoundException) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The window opens in install mode only when the game executable is missing and an
            // update URL is set. With an empty URL it opens normally even without the game.
            var fresh = !System.IO.File.Exists(settings.GamePath) && settings.UpdateUrl.Length > 0;
            Application.Run(new MainForm(settings, updater, fresh, null, Arg(args, "--screenshot")));
            return 0;
        }

        /// <summary>
        /// Builds a tab-separated, CRLF-terminated report of client paths, login settings, patch
        /// servers, zones and servers. n counts servers across all zones, and only the first one
        /// gets a command line and an optional launch. An exception ends the report with an error
        /// line, flattened to one line, but the partial text is still written. The method returns 0
        /// only if at least one server was listed.
        /// </summary>
        private static int Probe(Settings s, Updater u, string file, bool start)
        {
            var text = new System.Text.StringBuilder();
            int n = 0;
            try
            {
                var cfg = LoginCfg.Load(s.ClientDir);
                text.Append("client\t").Append(s.ClientDir).Append("\r\n");
                text.Append("game_exists\t").Append(System.IO.File.Exists(s.GamePath) ? "yes" : "no").Append("\r\n");
                text.Append("logincfg\t").Append(cfg.Resolution).Append('\t').Append(cfg.Mode).Append('\t')
                    .Append(cfg.Option).Append('\t').Append(cfg.Zone).Append('\t').Append(cfg.Server).Append("\r\n");
                foreach (var p in ClientFiles.PatchServers(s.ClientDir))
                    text.Append("patch\t").Append(p.Name).Append('\t')
                        .Append(p.Ip).Append(':').Append(p.Port).Append("\r\n");
                text.Append("codepage\t").Append(GameStarter.Route(s)).Append("\r\n");
                foreach (var zone in ServerLookup.Zones(s, u))
                {
                    text.Append("zone\t").Append(zone.Name).Append('\t').Append(zone.Ip).Append(':')
                        .Append(zone.Port).Append('\t').Append(string.Join("|", zone.ServerNames.ToArray()))
                        .Append("\r\n");
                    var servers = GameNet.QueryServers(zone.Ip, zone.Port, s.ClientVersion);
                    foreach (var v in servers)
                    {
                        text.Append("server\t").Append(v.Display).Append('\t').Append(v.Name).Append('\t')
                            .Append(v.Ip).Append(':').Append(v.Port).Append('\t').Append(v.Jam).Append("\r\n");
                        if (n++ == 0)
                        {
                            var args = GameStarter.Arguments(v, cfg, s.ExtraArgs);
                            text.Append("command\t").Append(s.GameExe).Append(' ').Append(args).Append("\r\n");
                            if (start) text.Append("started\t").Append(GameStarter.Start(s, args)).Append("\r\n");
                        }
                    }
                }
            }
            catch (Exception ex) { text.Append("error\t").Append(ex.Message.Replace("\n", " ")).Append("\r\n"); }
            // The report is written as UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(file, text.ToString(), new System.Text.UTF8Encoding(false));
            return n > 0 ? 0 : 1;
        }
    }
}
