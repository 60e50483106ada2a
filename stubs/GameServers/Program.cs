using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ShaolinLauncher
{
    /// <summary>
    /// Stand-in for the game's patch and master servers, so that the launcher's zone and server
    /// queries run here. It reads a data file of lines
    ///   patch PORT
    ///   zone NAME IP MASTER_PORT
    ///   server MASTER_PORT NAME IP PORT LOAD
    /// and listens on 127.0.0.1 at the patch port and at each zone's master port, answering one
    /// request per connection: zones (998) in the tagged format, servers (14) in the plain one.
    /// Usage: GameServers.exe DATAFILE
    /// </summary>
    static class GameServers
    {
        class Server { public string Name, Ip, Port; public int Load; }

        static readonly List<string[]> Zones = new List<string[]>();
        static readonly Dictionary<int, List<Server>> Servers = new Dictionary<int, List<Server>>();

        static void Main(string[] args)
        {
            int patch = 0;
            foreach (string raw in File.ReadAllLines(args[0], Encoding.UTF8))
            {
                string[] f = raw.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 2 && f[0] == "patch") patch = int.Parse(f[1]);
                else if (f.Length == 4 && f[0] == "zone") { Zones.Add(f); ServersAt(int.Parse(f[3])); }
                else if (f.Length == 6 && f[0] == "server")
                    ServersAt(int.Parse(f[1])).Add(new Server { Name = f[2], Ip = f[3], Port = f[4], Load = int.Parse(f[5]) });
            }
            var threads = new List<Thread>();
            if (patch > 0) threads.Add(Listen(patch, ZoneReply));
            foreach (var master in Servers)
            {
                var list = master.Value;
                threads.Add(Listen(master.Key, () => ServerReply(list)));
            }
            foreach (Thread t in threads) t.Join();
        }

        static List<Server> ServersAt(int port)
        {
            List<Server> list;
            if (!Servers.TryGetValue(port, out list)) Servers[port] = list = new List<Server>();
            return list;
        }

        static Thread Listen(int port, Func<byte[]> reply)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            var t = new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        try
                        {
                            NetworkStream s = c.GetStream();
                            int id;
                            Packet.Read(s, out id);
                            byte[] answer = reply();
                            s.Write(answer, 0, answer.Length);
                        }
                        catch (Exception ex) { Console.WriteLine(port + ": " + ex.Message); }
                    }
                }
            });
            t.Start();
            return t;
        }

        static void I32(MemoryStream m, int v) { m.Write(BitConverter.GetBytes(v), 0, 4); }
        static void Bytes(MemoryStream m, byte[] b) { I32(m, b.Length); m.Write(b, 0, b.Length); }

        /// <summary>Zones with their servers' names, Big5; the counts are of entries less one.</summary>
        static byte[] ZoneReply()
        {
            var m = new MemoryStream();
            I32(m, 0);
            I32(m, 0);
            Bytes(m, new byte[0]); Bytes(m, new byte[0]); Bytes(m, new byte[0]);
            I32(m, Zones.Count - 1);
            foreach (string[] z in Zones)
            {
                m.WriteByte(1);
                Bytes(m, Enc.Big5.GetBytes(z[1]));
                Bytes(m, Encoding.ASCII.GetBytes(z[2]));
                Bytes(m, Encoding.ASCII.GetBytes(z[3]));
                List<Server> list = Servers[int.Parse(z[3])];
                I32(m, list.Count - 1);
                foreach (Server v in list) { m.WriteByte(1); Bytes(m, Enc.Big5.GetBytes(v.Name)); }
            }
            return Packet.EncodeV2(Packet.VerPatch, 998, 1, m.ToArray());
        }

        /// <summary>
        /// A master's servers in the plain format: the reply code XOR the extra byte count, the
        /// total, the complement of the extra count, the extra bytes, the body, a 2-byte trailer.
        /// </summary>
        static byte[] ServerReply(List<Server> list)
        {
            var m = new MemoryStream();
            Bytes(m, new byte[0]);
            I32(m, 0);
            I32(m, list.Count > 0 ? 1 : 0);
            if (list.Count > 0)
            {
                I32(m, 0); I32(m, list.Count - 1); I32(m, 0);
                foreach (Server v in list)
                {
                    I32(m, 1);
                    Bytes(m, Enc.Big5.GetBytes(v.Name));
                    Bytes(m, Encoding.ASCII.GetBytes(v.Ip));
                    Bytes(m, Encoding.ASCII.GetBytes(v.Port));
                    I32(m, 0);
                    m.WriteByte((byte)v.Load);
                }
            }
            Bytes(m, new byte[0]);
            I32(m, 2);
            byte[] body = m.ToArray();
            const int extra = 4;
            var packet = new MemoryStream();
            I32(packet, 14 ^ extra);
            I32(packet, 12 + extra + body.Length + 2);
            I32(packet, ~extra);
            packet.Write(new byte[extra], 0, extra);
            packet.Write(body, 0, body.Length);
            packet.Write(new byte[2], 0, 2);
            return packet.ToArray();
        }
    }
}
