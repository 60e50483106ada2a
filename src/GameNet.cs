/*
 * Queries the patch server for zones and the master server for game servers over TCP. Rpc connects
 * with a time limit, sends one packet built by Packet.EncodeV2 with serial 1, and returns the
 * decoded reply payload and its reply code. Each public query builds its request with
 * PacketWriter, checks the reply code and walks the payload with PacketReader. Names are decoded
 * as Big5 or GBK according to a flag in the reply, and a short or malformed reply ends in an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ShaolinLauncher
{
    class Zone
    {
        public string Name;
        public string Ip;
        public int    Port;
        public List<string> ServerNames = new List<string>();   // 區域內的伺服器名稱列表
    }

    class GameServer
    {
        public string Name;
        public string Display;   // 去掉 Name 開頭的零
        public string Ip;
        public int    Port;
        public int    Jam;
    }

    /// <summary>
    /// 向更新伺服器與主伺服器查詢的 TCP 通訊：送出一個封包、讀取一個回覆後關閉連線。
    /// </summary>
    static class GameNet
    {
        /// <summary>
        /// Both values are milliseconds, and ReadTimeout also serves as the write timeout.
        /// </summary>
        const int ConnectTimeout = 8000;
        const int ReadTimeout    = 10000;

        static byte[] Rpc(string host, int port, int ver, int proId, byte[] payload, out int replyId)
        {
            using (var tcp = new TcpClient())
            {
                // Waiting on the handle returned by BeginConnect gives the connect its own
                // 8-second limit. On timeout an IOException is thrown and the using block disposes
                // the client.
                var ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeout)) throw new IOException("連線逾時 " + host + ":" + port);
                // EndConnect rethrows any connection error, such as a refused connection.
                tcp.EndConnect(ar);
                tcp.NoDelay = true;
                NetworkStream s = tcp.GetStream();
                s.ReadTimeout = ReadTimeout;
                s.WriteTimeout = ReadTimeout;

                byte[] p = Packet.EncodeV2(ver, proId, 1, payload);
                s.Write(p, 0, p.Length);

                return Packet.Read(s, out replyId);
            }
        }

        /// <summary>區域與伺服器名稱，回覆代碼 998。</summary>
        public static List<Zone> QueryZones(string host, int port)
        {
            // The request payload is two zero integers, three empty length-prefixed strings and
            // -1.
            var req = new PacketWriter().I32(0).I32(0).Str("").Str("").Str("").I32(-1);
            int id;
            var r = new PacketReader(Rpc(host, port, Packet.VerPatch, 998, req.ToArray(), out id));
            if (id != 998) throw new InvalidDataException("更新伺服器回覆了未知的資料 (" + id + ")");

            // The first integer chooses the zone-name encoding. The next integer and the three
            // strings are read only to move past them.
            int zoneLan = r.I32();
            r.I32();
            r.Bytes(); r.Bytes(); r.Bytes(); // 略過三個字串
            Encoding zenc = (zoneLan == 1) ? Enc.Gbk : Enc.Big5;  // 1=簡體，其他=繁體

            int count = r.I32();
            var list = new List<Zone>();
            // The loop runs count + 1 times, capped at 256, so a count of 2 reads three zone
            // records. A record whose flag byte is zero has no further fields.
            for (int i = 0; i <= count && i < 256; i++)
            {
                if (r.U8() == 0) continue;   // 旗標為零的區域略過
                var z = new Zone();
                z.Name = zenc.GetString(r.Bytes());
                z.Ip = r.Ascii();
                // A port that does not parse leaves Port at 0 without failing.
                int.TryParse(r.Ascii(), out z.Port);
                int n = r.I32();
                // Server names use the same count + 1 pattern, and a name is read only when its
                // flag byte is nonzero.
                for (int j = 0; j <= n && j < 256; j++)
                    if (r.U8() != 0) z.ServerNames.Add(zenc.GetString(r.Bytes()));
                list.Add(z);
            }
            return list;
        }

        /// <summary>區域內的伺服器與擁擠程度，要求代碼 13，回覆代碼 14。</summary>
        public static List<GameServer> QueryServers(string host, int port, string clientVersion)
        {
            // The only request field is the client version as a length-prefixed ASCII string.
            var req = new PacketWriter().Str(clientVersion);
            int id;
            var r = new PacketReader(Rpc(host, port, Packet.VerMaster, 13, req.ToArray(), out id));
            if (id != 14) throw new InvalidDataException("主伺服器回覆了未知的資料 (" + id + ")");

            // The leading string and integer are skipped.
            r.Ascii();
            r.I32();
            var raw = new List<byte[]>();
            var list = new List<GameServer>();

            int zoneCount = r.I32();
            if (zoneCount != 0)
            {
                // When zoneCount is zero, no server records follow. Otherwise three integers
                // precede the records, and the middle one is the count.
                r.I32(); int count = r.I32(); r.I32();
                // Reads count + 1 entries, capped at 1024.
                for (int i = 0; i <= count && i < 1024; i++)
                {
                    if (r.I32() == 0) continue;      // 旗標為零的伺服器略過
                    raw.Add(r.Bytes());              // 原始名稱位元組，編碼確定後再一起轉換
                    var gs = new GameServer();
                    gs.Ip = r.Ascii();
                    int.TryParse(r.Ascii(), out gs.Port);
                    int inners = r.I32();
                    // Nested records are parsed only to skip them: p + 1 flagged entries, each
                    // with a string and an integer when its flag is nonzero.
                    if (inners != 0) { r.I32(); int p = r.I32(); r.I32(); for (int j = 0; j <= p && j < 1024; j++) if (r.I32() != 0) { r.Bytes(); r.I32(); } }
                    gs.Jam = r.I8();
                    list.Add(gs);
                }
            }
            r.Ascii();

            // This encoding flag comes after the server list, so names are collected as raw bytes
            // first and decoded here.
            int stringEnv = r.I32();
            Encoding enc = (stringEnv == 2) ? Enc.Big5 : Enc.Gbk;   // 2=繁體，其他=簡體
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Name = enc.GetString(raw[i]);
                // Leading zeros are removed only when a digit follows. "007" becomes "7", "000"
                // becomes "0", and "0A" stays "0A".
                list[i].Display = Regex.Replace(list[i].Name, @"^0+(?=\d)", "");
            }
            return list;
        }
    }
}
