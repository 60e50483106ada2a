/*
 * Holds the two code page encodings, 950 and 936, that the launcher uses for Big5 and GBK game
 * text.
 */
using System.Text;

namespace ShaolinLauncher
{
    /// <summary>
    /// 遊戲文字使用的編碼：Big5 與 GBK。
    /// </summary>
    static class Enc
    {
        public static readonly Encoding Big5 = Encoding.GetEncoding(950);
        public static readonly Encoding Gbk  = Encoding.GetEncoding(936);
    }
}
