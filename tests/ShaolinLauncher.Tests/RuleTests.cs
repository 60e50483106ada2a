using System;
using System.IO;
using Xunit;

namespace ShaolinLauncher.Tests
{
    /// <summary>The rules that the jobs rest on: the files the launcher reads and the wire format.</summary>
    public class RuleTests
    {
        static readonly string Hash = new string('A', 64);

        [Fact]
        public void ManifestKeepsVersionNoticesAndFilesAndRejectsUnsafePaths()
        {
            var m = Manifest.Parse("# comment\r\nversion  12 \r\nnotice  a  b\r\nversion\r\nfile " + Hash + " 7 Data/x y.pak\r\n");
            Assert.Equal("12", m.Version);
            Assert.Equal(" a  b", m.Notices[0]);
            Assert.Equal("Data/x y.pak", m.Files[0].Path);
            Assert.Equal(new string('a', 64), m.Files[0].Hash);
            Assert.Equal(7, m.Files[0].Size);
            foreach (string path in new[] { "../a", "/a", "C:a", "a\\b" })
                Assert.Throws<InvalidDataException>(() => Manifest.Parse("file " + Hash + " 1 " + path));
            Assert.Throws<InvalidDataException>(() => Manifest.Parse("file abc 1 a"));
            Assert.Throws<InvalidDataException>(() => Manifest.Parse("version 1\nnotice x\n"));
            Assert.Throws<FormatException>(() => Manifest.Parse("file " + Hash + " big a"));
        }

        [Fact]
        public void LauncherIniOverridesDefaultsLineByLine()
        {
            string dir = Run.Launcher("; client=/nowhere", "client=game", "update_url = http://u/x", "locale=ON",
                "news=a\\nb", "=x", "Game=A.exe", "game=B.exe", "unknown=1");
            var s = Settings.Load(dir);
            Assert.Equal(Path.Combine(dir, "game"), s.ClientDir);
            Assert.Equal("http://u/x/", s.UpdateUrl);
            Assert.Equal("on", s.Locale);
            Assert.Equal("a\nb", s.News);
            Assert.Equal(Path.Combine(dir, "game", "B.exe"), s.GamePath);
            Assert.Equal("73000", s.ClientVersion);
        }

        [Fact]
        public void ClientFilesReadPatchServersLoginCfgAndTheClientVersion()
        {
            string dir = Run.Temp();
            File.WriteAllBytes(Path.Combine(dir, "patchlist.ini"), Enc.Big5.GetBytes("台灣,x,10.1.1.1 , 36666\r\nbad,1.1.1.1,0\r\nshort,1\r\nb,1.1.1.2,65535\n"));
            var list = ClientFiles.PatchServers(dir);
            Assert.Equal(2, list.Count);
            Assert.Equal("台灣", list[0].Name);
            Assert.Equal("10.1.1.1", list[0].Ip);
            Assert.Equal(36666, list[0].Port);
            Assert.Empty(ClientFiles.PatchServers(Run.Temp()));

            Assert.Equal("", ClientFiles.ClientPatchVersion(dir));
            File.WriteAllText(Path.Combine(dir, "Registry.dat"), "x Version:10191 Version:2");
            Assert.Equal("10191", ClientFiles.ClientPatchVersion(dir));

            new LoginCfg { Resolution = "1024x768", FullScreen = true, Zone = "一區", Server = "1服" }.Save(dir);
            var cfg = LoginCfg.Load(dir);
            Assert.Equal(new[] { "1024x768", "1", "0", "一區", "1服" }, new[] { cfg.Resolution, cfg.Mode, cfg.Option, cfg.Zone, cfg.Server });
            File.WriteAllText(Path.Combine(dir, "logincfg.ini"), "big\n\n");
            cfg = LoginCfg.Load(dir);
            Assert.Equal("800x600", cfg.Resolution);
            Assert.False(cfg.FullScreen);
        }

        [Fact]
        public void ArgumentsCarryAddressResolutionModeAndTheSpacelessName()
        {
            var server = new GameServer { Ip = "1.2.3.4", Port = 38888, Display = "1 少林 A" };
            Assert.Equal("-ip 1.2.3.4 -port 38888 -r 800x600 -s 1少林A", GameStarter.Arguments(server, new LoginCfg(), ""));
            Assert.Equal("-ip 1.2.3.4 -port 38888 -f -r 800x600 -s 1少林A -x", GameStarter.Arguments(server, new LoginCfg { Mode = "1" }, "-x"));
        }

        [Fact]
        public void PacketsRoundTripAndABrokenChecksumOrLengthIsRefused()
        {
            var hash = Sha0.Hash(System.Text.Encoding.ASCII.GetBytes("abc"));
            Assert.Equal(new uint[] { 0x0164b8a9, 0x14cd2a5e, 0x74c4f7ff, 0x082c4d97, 0xf1edf880 }, hash);

            byte[] payload = new PacketWriter().I32(-1).Str("版").ToArray();
            byte[] p = Packet.EncodeV2(Packet.VerPatch, 998, 7, payload);
            int id;
            Assert.Equal(payload, Packet.Read(new MemoryStream(p), out id));
            Assert.Equal(998, id);
            var r = new PacketReader(payload);
            Assert.Equal(-1, r.I32());
            Assert.Equal("?", r.Ascii());
            Assert.Throws<InvalidDataException>(() => r.U8());

            p[40] ^= 1;
            Assert.Throws<InvalidDataException>(() => Packet.Read(new MemoryStream(p), out id));
            Assert.Throws<IOException>(() => Packet.Read(new MemoryStream(p, 0, 30), out id));

            // The plain format: code ^ extra, total, ~extra, 4 extra bytes, the body, a trailer.
            byte[] plain = new PacketWriter().I32(14 ^ 4).I32(22).I32(~4).I32(0).I32(5).ToArray();
            Array.Resize(ref plain, 22);
            Assert.Equal(BitConverter.GetBytes(5), Packet.Read(new MemoryStream(plain), out id));
            Assert.Equal(14, id);
            plain[8] = 0;
            Assert.Throws<InvalidDataException>(() => Packet.Read(new MemoryStream(plain), out id));
        }
    }
}
