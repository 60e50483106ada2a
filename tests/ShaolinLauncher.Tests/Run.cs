using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace ShaolinLauncher.Tests
{
    /// <summary>Runs the built launcher and the stand-ins in stubs/ the way the README does.</summary>
    static class Run
    {
        public static readonly string Root = FindRoot();
        // stubs/install-stubs run once; each launcher copy takes its config and Locale Emulator files.
        static readonly string Stubs = InstallStubs();

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        static string InstallStubs()
        {
            string dir = Temp();
            using (Process p = Start("bash", "\"" + Path.Combine(Root, "stubs", "install-stubs") + "\" \"" + dir + "\"", dir))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("stubs/install-stubs failed");
            }
            return dir;
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "shaolin-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// A copy of the built launcher in a new folder with the Windows and Locale Emulator
        /// stand-ins beside it, and a launcher.ini of these lines.
        /// </summary>
        public static string Launcher(params string[] ini)
        {
            string dir = Temp();
            File.Copy(typeof(Updater).Assembly.Location, Path.Combine(dir, "ShaolinLauncher.exe"));
            foreach (string f in new[] { "ShaolinLauncher.exe.config", "LoaderDll.dll", "LocaleEmulator.dll" })
                File.Copy(Path.Combine(Stubs, f), Path.Combine(dir, f));
            File.WriteAllLines(Path.Combine(dir, "launcher.ini"), ini);
            return dir;
        }

        /// <summary>Runs the launcher in dir under Mono and returns its exit code.</summary>
        public static int Exe(string dir, string args, Dictionary<string, string> env = null)
        {
            using (Process p = Open(dir, args, env))
            {
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(args); }
                return p.ExitCode;
            }
        }

        /// <summary>Starts the launcher in dir under Mono, in its own folder.</summary>
        public static Process Open(string dir, string args = "", Dictionary<string, string> env = null)
        {
            return Start("mono", "\"" + Path.Combine(dir, "ShaolinLauncher.exe") + "\" " + args, dir, env);
        }

        public static Process Start(string file, string args, string cwd, Dictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = cwd };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// <summary>
        /// Clicks at a design position of the window, which is centred at 1000 x 640 on the
        /// README's 1280 x 800 screen, then sends the xdotool key and type commands given.
        /// </summary>
        public static void Click(int x, int y, string then = "")
        {
            var work = Screen.PrimaryScreen.WorkingArea;
            string at = (work.Left + (work.Width - 1000) / 2 + x) + " " + (work.Top + (work.Height - 640) / 2 + y);
            Start("xdotool", "mousemove " + at + " click 1 " + then, Root).WaitForExit();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("nothing listens on " + port);
        }

        public static string Log(string dir)
        {
            string f = Path.Combine(dir, "launcher.log");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }
    }

    /// <summary>stubs/update-server serving a folder; the files are written before it starts.</summary>
    sealed class UpdateServer : IDisposable
    {
        public readonly string Folder = Run.Temp();
        public string Url;
        Process server;

        readonly string version;

        public UpdateServer(string version, params string[] pathsAndTexts)
        {
            this.version = version;
            for (int i = 0; i < pathsAndTexts.Length; i += 2) Put(pathsAndTexts[i], pathsAndTexts[i + 1]);
            Start();
        }

        void Start()
        {
            int port = Run.FreePort();
            server = Run.Start("bash", "\"" + Path.Combine(Run.Root, "stubs", "update-server") + "\" \"" + Folder + "\" " + port + " " + version, Folder);
            Run.WaitForPort(port);
            Url = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>Writes the manifest again for files added since, on a new port.</summary>
        public void Restart() { Dispose(); Start(); }

        public void Put(string path, string text)
        {
            string f = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
        }

        public void Dispose() { try { server.Kill(); server.WaitForExit(); } catch (Exception) { } server.Dispose(); }
    }

    /// <summary>stubs/GameServers on free ports: a patch server with two zones and their masters.</summary>
    sealed class GameServers : IDisposable
    {
        public readonly int Patch = Run.FreePort(), Master1 = Run.FreePort(), Master2 = Run.FreePort();
        readonly Process server;

        public GameServers()
        {
            string data = Path.Combine(Run.Temp(), "servers.txt");
            File.WriteAllText(data, "patch " + Patch + "\nzone 一區 127.0.0.1 " + Master1 + "\nzone 二區 127.0.0.1 " + Master2
                + "\nserver " + Master1 + " 001一區伺服器 127.0.0.1 38888 18\nserver " + Master1 + " 002一區伺服器 127.0.0.1 38889 72"
                + "\nserver " + Master2 + " 001二區伺服器 127.0.0.1 38890 96\n");
            string exe = Path.Combine(Run.Root, "stubs", "GameServers", "bin", "Debug", "net48", "GameServers.exe");
            server = Run.Start("mono", "\"" + exe + "\" \"" + data + "\"", Run.Root);
            Run.WaitForPort(Patch);
            Run.WaitForPort(Master1);
            Run.WaitForPort(Master2);
        }

        /// <summary>A client folder with the stand-in game and a patchlist.ini naming the patch server.</summary>
        public string Client(int patchPort)
        {
            string dir = Run.Temp();
            File.Copy(Path.Combine(Run.Root, "stubs", "ShaoLin.exe"), Path.Combine(dir, "ShaoLin.exe"));
            File.WriteAllText(Path.Combine(dir, "patchlist.ini"), "本機,127.0.0.1," + patchPort + "\r\n", Enc.Big5);
            return dir;
        }

        public void Dispose() { try { server.Kill(); server.WaitForExit(); } catch (Exception) { } server.Dispose(); }
    }
}
