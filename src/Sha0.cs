/*
 * Computes the packet checksum. The message is padded to a multiple of 64 bytes, and each block is
 * expanded to 80 words and mixed through four 20-round stages. The five state words are returned
 * as integers, not bytes.
 */
namespace ShaolinLauncher
{
    /// <summary>SHA-0（訊息擴展不做旋轉的 SHA-1），用作封包檢查碼。</summary>
    static class Sha0
    {
        static uint Rotl(uint x, int n) { return (x << n) | (x >> (32 - n)); }

        /// <summary>回傳 5 個 32 位元字組。</summary>
        public static uint[] Hash(byte[] data)
        {
            uint h0 = 0x67452301, h1 = 0xEFCDAB89, h2 = 0x98BADCFE, h3 = 0x10325476, h4 = 0xC3D2E1F0;
            // Leaves room for the 0x80 byte and the 8-byte bit length: 39 bytes gives ((39 + 8) /
            // 64 + 1) * 64 = 64, while 56 bytes gives 128.
            int total = ((data.Length + 8) / 64 + 1) * 64;
            byte[] m = new byte[total];
            System.Buffer.BlockCopy(data, 0, m, 0, data.Length);
            m[data.Length] = 0x80;
            ulong bits = (ulong)data.Length * 8;
            // The bit length is stored big-endian in the last eight bytes.
            for (int i = 0; i < 8; i++) m[total - 1 - i] = (byte)(bits >> (8 * i));

            var w = new uint[80];
            for (int off = 0; off < total; off += 64)
            {
                // Block words are read big-endian, unlike the little-endian fields of the packet.
                for (int i = 0; i < 16; i++)
                    w[i] = ((uint)m[off + 4 * i] << 24) | ((uint)m[off + 4 * i + 1] << 16)
                         | ((uint)m[off + 4 * i + 2] << 8) | m[off + 4 * i + 3];
                for (int i = 16; i < 80; i++)
                    w[i] = w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16];

                uint a = h0, b = h1, c = h2, d = h3, e = h4;
                for (int i = 0; i < 80; i++)
                {
                    uint f, k;
                    if (i < 20) { f = (b & c) | (~b & d); k = 0x5A827999; }
                    else if (i < 40) { f = b ^ c ^ d; k = 0x6ED9EBA1; }
                    else if (i < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDC; }
                    else { f = b ^ c ^ d; k = 0xCA62C1D6; }
                    uint t = Rotl(a, 5) + f + e + k + w[i];
                    e = d; d = c; c = Rotl(b, 30); b = a; a = t;
                }
                h0 += a; h1 += b; h2 += c; h3 += d; h4 += e;
            }
            return new[] { h0, h1, h2, h3, h4 };
        }
    }
}
