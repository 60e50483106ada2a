using System.Drawing;

namespace ShaolinLauncher
{
    /// <summary>
    /// 啟動器的配色：暖色近黑底、略亮的卡片、米白文字與金色點綴。
    /// </summary>
    static class Palette
    {
        public static readonly Color Dark      = Color.FromArgb(21, 18, 16);
        public static readonly Color Card      = Color.FromArgb(36, 31, 28);
        public static readonly Color CardHover = Color.FromArgb(52, 45, 39);
        public static readonly Color Ink       = Color.FromArgb(240, 230, 210);
        public static readonly Color Muted     = Color.FromArgb(150, 138, 124);
        public static readonly Color Gold      = Color.FromArgb(201, 160, 84);
        public static readonly Color GoldLight = Color.FromArgb(238, 206, 140);
        public static readonly Color Error     = Color.FromArgb(222, 106, 92);
        // The three load words: smooth, busy and full.
        public static readonly Color Good      = Color.FromArgb(104, 188, 112);
        public static readonly Color Busy      = Color.FromArgb(230, 168, 62);
        public static readonly Color Full      = Color.FromArgb(214, 78, 68);
    }
}
