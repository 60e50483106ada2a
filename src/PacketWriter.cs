/*
 * Builds a request payload by chaining I32 and Str calls on one MemoryStream, then ToArray returns
 * the bytes written so far. Str writes the ASCII byte count before the bytes, which is the form
 * PacketReader.Bytes reads.
 */
using System.IO;
using System.Text;

namespace ShaolinLauncher
{
    /// <summary>
    /// 酬載寫入器。整數以 BitConverter 寫出；字串是「4 位元組長度 + ASCII」。
    /// </summary>
    class PacketWriter
    {
        readonly MemoryStream ms = new MemoryStream();

        public PacketWriter I32(int v) { ms.Write(System.BitConverter.GetBytes(v), 0, 4); return this; }
        public PacketWriter Str(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            I32(b.Length);
            ms.Write(b, 0, b.Length);
            return this;
        }
        public byte[] ToArray() { return ms.ToArray(); }
    }
}
