/*
 * Reads a reply payload in order with a single cursor p. Each read first checks the remaining
 * length through Need and throws InvalidDataException rather than reading past the end. Strings
 * are a 4-byte length followed by that many bytes, up to 4096.
 */
using System;
using System.IO;
using System.Text;

namespace ShaolinLauncher
{
    /// <summary>
    /// 讀取回覆酬載：整數、位元組與帶 4 位元組長度的字串。
    /// </summary>
    class PacketReader
    {
        readonly byte[] d;
        int p;

        public PacketReader(byte[] data) { d = data; }

        void Need(int n)
        {
            // The n < 0 test catches a negative length passed from Bytes, so it fails here instead
            // of allocating.
            if (n < 0 || p + n > d.Length) throw new InvalidDataException("伺服器回覆的資料不完整");
        }

        public int I32()
        {
            Need(4);
            int v = System.BitConverter.ToInt32(d, p);
            p += 4;
            return v;
        }

        public int U8() { Need(1); return d[p++]; }
        /// <summary>
        /// I8 sign-extends, so byte 0xFF reads as -1, while U8 returns 255.
        /// </summary>
        public int I8() { Need(1); return (sbyte)d[p++]; }

        public byte[] Bytes()
        {
            int n = I32();
            if (n > 4096) throw new InvalidDataException("伺服器回覆的字串過長");
            Need(n);
            var b = new byte[n];
            System.Buffer.BlockCopy(d, p, b, 0, n);
            p += n;
            return b;
        }

        public string Ascii() { return Encoding.ASCII.GetString(Bytes()); }
    }
}
