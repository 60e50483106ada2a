/*
 * Encodes requests and decodes replies for the server protocol whose layout the class summary
 * gives. EncodeV2 builds a plaintext packet and hashes it with Sha0. It then masks the header
 * fields with a key derived from the serial and XORs the payload with the version's key string.
 * Read reverses these steps and rebuilds the same plaintext so the hash can be compared. It also
 * accepts unmarked replies, which carry no hash and no XOR. Fields are little-endian, and replies
 * are limited to 1 MiB.
 */
using System;
using System.IO;

namespace ShaolinLauncher
{
    /// <summary>
    /// 與伺服器往來的封包編解碼。標頭為 12 位元組。
    ///
    /// 帶標記的格式：
    ///   +0  標記 0x000290E8
    ///   +4  ((版本 &lt;&lt; 16) | 代碼) ^ 金鑰
    ///   +8  長度 ^ 第二欄
    ///   +12 0x15 ^ 金鑰
    ///   +16 0x55
    ///   +17 20 位元組 SHA-0 檢查碼
    ///   +37 酬載，以版本對應的金鑰字串與序號低位元組逐位元組異或
    ///   最後 2 位元組為 序號 ^ 0x55
    /// 沒有標記的回覆：+4 為總長度，+8 為標頭之後額外位元組數的反碼，酬載接在其後、最後 2 位元組之前。
    /// </summary>
    static class Packet
    {
        /// <summary>向主伺服器查詢時的封包版本，也是標頭長度</summary>
        public const int VerMaster = 12;
        /// <summary>向更新伺服器查詢時的封包版本</summary>
        public const int VerPatch  = 48;

        // 依封包版本索引的 20 字元金鑰，用來異或酬載。
        static readonly string[] MagicKeys = {
            "PLACEHOLDER_KEY_0000", "PLACEHOLDER_KEY_0001", "PLACEHOLDER_KEY_0002",
            "PLACEHOLDER_KEY_0003", "PLACEHOLDER_KEY_0004", "PLACEHOLDER_KEY_0005",
            "PLACEHOLDER_KEY_0006", "PLACEHOLDER_KEY_0007", "PLACEHOLDER_KEY_0008",
            "PLACEHOLDER_KEY_0009", "PLACEHOLDER_KEY_0010", "PLACEHOLDER_KEY_0011",
            "PLACEHOLDER_KEY_0012", "PLACEHOLDER_KEY_0013", "PLACEHOLDER_KEY_0014",
            "PLACEHOLDER_KEY_0015", "PLACEHOLDER_KEY_0016", "PLACEHOLDER_KEY_0017",
            "PLACEHOLDER_KEY_0018", "PLACEHOLDER_KEY_0019", "PLACEHOLDER_KEY_0020",
            "PLACEHOLDER_KEY_0021", "PLACEHOLDER_KEY_0022", "PLACEHOLDER_KEY_0023",
            "PLACEHOLDER_KEY_0024", "PLACEHOLDER_KEY_0025", "PLACEHOLDER_KEY_0026",
            "PLACEHOLDER_KEY_0027", "PLACEHOLDER_KEY_0028", "PLACEHOLDER_KEY_0029",
            "PLACEHOLDER_KEY_0030", "PLACEHOLDER_KEY_0031", "PLACEHOLDER_KEY_0032",
            "PLACEHOLDER_KEY_0033", "PLACEHOLDER_KEY_0034", "PLACEHOLDER_KEY_0035",
            "PLACEHOLDER_KEY_0036", "PLACEHOLDER_KEY_0037", "PLACEHOLDER_KEY_0038",
            "PLACEHOLDER_KEY_0039", "PLACEHOLDER_KEY_0040", "PLACEHOLDER_KEY_0041",
            "PLACEHOLDER_KEY_0042", "PLACEHOLDER_KEY_0043", "PLACEHOLDER_KEY_0044",
            "PLACEHOLDER_KEY_0045", "PLACEHOLDER_KEY_0046", "PLACEHOLDER_KEY_0047",
            "PLACEHOLDER_KEY_0048", "PLACEHOLDER_KEY_0049"
        };

        /// <summary>
        /// The cast through short sign-extends serials of 0x8000 and above. For serial 1, s is 1, s
        /// | s &lt;&lt; 16 is 0x00010001, and XOR with 0x5500 gives 0x00015501.
        /// </summary>
        static uint Key(ushort serial)
        {
            uint s = (uint)(short)serial;
            return (s | (s << 16)) ^ 0x5500u;
        }

        /// <summary>
        /// Writes little-endian, and GetU32 below reads the same order.
        /// </summary>
        static void PutU32(byte[] b, int at, uint v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }

        static uint GetU32(byte[] b, int at)
        {
            return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));
        }

        /// <summary>
        /// 以帶標記的格式編碼封包。檢查碼以尚未加密、第二與第三欄仍為明文的整個封包計算。
        /// </summary>
        public static byte[] EncodeV2(int ver, int proId, ushort serial, byte[] payload)
        {
            // The size is 37 bytes of header and hash area, then the payload, then a 2-byte serial
            // tail. An empty payload gives 39, the smallest size Read accepts.
            int total = 37 + payload.Length + 2;
            byte[] b = new byte[total];
            // The version goes in the high 16 bits and the code in the low 16 bits, so VerPatch 48
            // with code 998 packs to 0x003003E6.
            uint packed = (uint)(((ver & 0xffff) << 16) | (proId & 0xffff));
            PutU32(b, 0, 0x000290E8u);
            PutU32(b, 4, packed);
            PutU32(b, 8, (uint)total);
            Buffer.BlockCopy(payload, 0, b, 37, payload.Length);
            b[total - 2] = (byte)serial;
            b[total - 1] = (byte)(serial >> 8);

            // The hash covers the packet while it is plain: the real code and length at +4 and +8,
            // zeros from +12 to +36, the unmasked payload and the raw serial at the end. Read
            // rebuilds exactly this buffer.
            var sum = Sha0.Hash(b);
            uint key = Key(serial);
            uint field2 = packed ^ key;
            PutU32(b, 4, field2);
            // The length is masked with the already masked field2, so Read recovers it as field2 ^
            // field3 before it knows the serial.
            uint lenField = (uint)total ^ field2;
            PutU32(b, 8, lenField);

            // A version outside 0 to 49 throws IndexOutOfRangeException here.
            string magic = MagicKeys[ver];
            byte kb = (byte)serial;
            // Each payload byte is XORed with key character (i - 37) mod 20 and with the serial's
            // low byte, so the key string repeats every 20 bytes.
            for (int i = 37; i < total - 2; i++)
                b[i] ^= (byte)(magic[(i - 37) % 20] ^ kb);

            // 最後 2 位元組放 序號 ^ 0x55
            ushort tail = (ushort)(serial ^ 0x55);
            b[total - 2] = (byte)tail;
            b[total - 1] = (byte)(tail >> 8);

            // These writes come after hashing because they fill the zero area that the hash
            // covered. VerMaster on the last write serves as the offset 12.
            b[16] = 0x55;
            for (int i = 0; i < 5; i++)
                PutU32(b, 17 + 4 * i, sum[i]);
            PutU32(b, VerMaster, 0x15u ^ key);
            return b;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. A return of 0 means the
        /// peer closed the connection and becomes an IOException.
        /// </summary>
        static void ReadFully(Stream s, byte[] buf, int at, int count)
        {
            while (count > 0)
            {
                int n = s.Read(buf, at, count);
                if (n <= 0) throw new IOException("連線中斷");
                at += n;
                count -= n;
            }
        }

        /// <summary>讀取伺服器的回覆並傳回酬載；帶標記的回覆會解密並核對檢查碼。</summary>
        public static byte[] Read(Stream s, out int proId)
        {
            // Both formats begin with a 12-byte header, which is read first to decide which format
            // follows.
            var head = new byte[VerMaster];
            ReadFully(s, head, 0, VerMaster);
            uint field1 = GetU32(head, 0);
            uint field2 = GetU32(head, 4);
            uint field3 = GetU32(head, 8);

            if (field1 == 0x000290E8u)
            {
                uint total = field2 ^ field3;
                // Lengths below 39 cannot hold the 37-byte prefix and the 2-byte tail.
                if (total < 39 || total > 1048576)
                    throw new InvalidDataException("封包長度不正確");
                var buf = new byte[total];
                Buffer.BlockCopy(head, 0, buf, 0, VerMaster);
                ReadFully(s, buf, VerMaster, (int)total - VerMaster);

                // The serial is recovered from the tail first, because the key that unmasks field2
                // depends on it.
                ushort serial = (ushort)((buf[total - 2] | (buf[total - 1] << 8)) ^ 0x55);
                uint key    = Key(serial);
                uint packed = field2 ^ key;
                int ver     = (int)(packed >> 16);
                proId       = (int)(packed & 0xffff);

                if (ver < 0 || ver >= MagicKeys.Length) throw new InvalidDataException("封包版本不正確");

                // The received hash is copied out before the area holding it is zeroed.
                var crc = new uint[5];
                for (int i = 0; i < 5; i++) crc[i] = GetU32(buf, 17 + 4 * i);

                // Restores the plaintext tail, code and length so the buffer matches what EncodeV2
                // hashed.
                buf[total - 2] = (byte)serial;
                buf[total - 1] = (byte)(serial >> 8);
                PutU32(buf, 4, packed);
                PutU32(buf, 8, total);
                // 檢查碼以這一段清零後的封包計算。
                for (int i = VerMaster; i < 37; i++) buf[i] = 0;

                string magic = MagicKeys[ver];
                byte kb = (byte)serial;
                for (int i = 37; i < total - 2; i++)
                    buf[i] ^= (byte)(magic[(i - 37) % 20] ^ kb);

                var actual = Sha0.Hash(buf);
                for (int i = 0; i < 5; i++)
                    if (actual[i] != crc[i]) throw new InvalidDataException("封包檢查碼不符");

                // The payload is everything between the 37-byte prefix and the 2-byte tail.
                var payload = new byte[total - 37 - 2];
                Buffer.BlockCopy(buf, 37, payload, 0, payload.Length);
                return payload;
            }

            // In an unmarked reply, field2 is the total length and ~field3 is the number of extra
            // bytes after the header. For a total of 30 and field3 0xFFFFFFFD, extra is 2 and the
            // body is the 14 bytes from offset 14 to 27.
            uint plainTotal = field2;
            uint extra = ~field3;
            // Rejects more than 64 extra bytes, and totals too small to hold the header, the extra
            // bytes and the 2-byte tail.
            if (plainTotal < 14 || plainTotal > 1048576 || extra > 64 || VerMaster + extra + 2 > plainTotal)
                throw new InvalidDataException("封包長度不正確");
            var plain = new byte[plainTotal];
            Buffer.BlockCopy(head, 0, plain, 0, VerMaster);
            ReadFully(s, plain, VerMaster, (int)plainTotal - VerMaster);
            // The reply code is the low 16 bits of field1 XOR extra.
            proId = (int)(field1 ^ extra) & 0xffff;
            var body = new byte[plainTotal - VerMaster - extra - 2];
            Buffer.BlockCopy(plain, VerMaster + (int)extra, body, 0, body.Length);
            return body;
        }
    }
}
