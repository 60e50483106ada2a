using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ShaolinLauncher.Tests
{
    public class InstallTests
    {
        [Fact]
        public void InstallFillsAFolderWithTheLauncherAndTheGameAndAShortcut()
        {
            using (var srv = new UpdateServer("", "ShaoLin.exe", "game", "Data/a.pak", "pak"))
            {
                string from = Run.Launcher("update_url=" + srv.Url);
                string home = Run.Temp();
                Directory.CreateDirectory(Path.Combine(home, "Desktop"));
                var env = new Dictionary<string, string> { { "HOME", home } };
                string target = Path.Combine(Run.Temp(), "Shaolin");
                Assert.Equal(0, Run.Exe(from, "--install \"" + target + "\"", env));
                foreach (string f in new[] { "ShaolinLauncher.exe", "launcher.ini", "ShaoLin.exe", "Data/a.pak" })
                    Assert.True(File.Exists(Path.Combine(target, f)), f);
                string link = File.ReadAllText(Path.Combine(home, "Desktop", "ShaolinLauncher.url"));
                Assert.Contains("URL=file://" + target + "/ShaolinLauncher.exe", link);

                File.Delete(Path.Combine(home, "Desktop", "ShaolinLauncher.url"));
                Assert.Equal(0, Run.Exe(from, "--install \"" + target + "2\" --no-shortcuts", env));
                Assert.True(File.Exists(Path.Combine(target + "2", "Data", "a.pak")));
                Assert.False(File.Exists(Path.Combine(home, "Desktop", "ShaolinLauncher.url")));

                string file = Path.Combine(Run.Temp(), "taken");
                File.WriteAllText(file, "");
                Assert.Equal(1, Run.Exe(from, "--install \"" + file + "\"", env));
                Assert.Contains("failed: ", Run.Log(from));
            }
        }

        [Fact]
        public void CheckAcceptsOnlyAFullPathThatIsNoFileAndFlagsNonEnglish()
        {
            bool nonEnglish;
            Assert.NotNull(Installer.Check("  ", out nonEnglish));
            Assert.NotNull(Installer.Check("Games/Shaolin", out nonEnglish));
            Assert.NotNull(Installer.Check("/tmp/a\0b", out nonEnglish));
            string file = Path.Combine(Run.Temp(), "f");
            File.WriteAllText(file, "");
            Assert.NotNull(Installer.Check(file, out nonEnglish));
            Assert.Null(Installer.Check("/tmp/Shaolin", out nonEnglish));
            Assert.False(nonEnglish);
            Assert.Null(Installer.Check("/tmp/少林", out nonEnglish));
            Assert.True(nonEnglish);
        }

        [Fact]
        public void SuggestAddsShaolinUnlessThePickedFolderIsOne()
        {
            Assert.Equal("/games/SHAOLIN/", Installer.Suggest("/games/SHAOLIN/"));
            Assert.Equal(Path.Combine("/games", "Shaolin"), Installer.Suggest("/games"));
        }
    }
}
