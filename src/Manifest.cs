/*
 * Parses update manifest text into a version string, notice lines and file entries, each made of a
 * hash, a size and a relative path. Unknown lines are ignored. A malformed file line, an unsafe
 * path or a manifest with no files raises InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ShaolinLauncher
{
    /// <summary>
    /// Hash is stored lowercased, Size is a byte count and Path is relative and contains no
    /// backslash.
    /// </summary>
    class Entry { public string Path; public string Hash; public long Size; }

    /// <summary>
    /// 更新清單，每行一項：
    ///   version &lt;版本&gt;
    ///   notice &lt;公告&gt;
    ///   file &lt;64 hex&gt; &lt;size&gt; &lt;相對路徑&gt;
    /// 以 # 開頭的行是註解。
    /// </summary>
    class Manifest
    {
        public string Version = "";
        public List<string> Notices = new List<string>();
        public List<Entry> Files = new List<Entry>();

        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Lines are split on '\n' only, so a trailing '\r' is removed before testing.
                if (line.Length == 0 || line[0] == '#') continue;
                if (line.StartsWith("version "))
                {
                    // A later version line overwrites an earlier one.
                    m.Version = line.Substring(8).Trim();
                    continue;
                }
                if (line.StartsWith("notice "))
                {
                    // Notice text keeps the spaces inside it and at its end.
                    m.Notices.Add(line.Substring(7));
                    continue;
                }
                if (!line.StartsWith("file ")) continue;

                // The line is split into at most four parts so that a path may contain spaces:
                // "file <hash> 120 data/my file.dat" gives the path "data/my file.dat".
                string[] f = line.Split(new[] { ' ' }, 4);
                if (f.Length != 4 || f[1].Length != 64) throw new InvalidDataException("bad manifest line: " + line);
                var e = new Entry();
                e.Hash = f[1].ToLowerInvariant();
                // A bad size throws FormatException or OverflowException from long.Parse, not
                // InvalidDataException.
                e.Size = long.Parse(f[2], CultureInfo.InvariantCulture);
                e.Path = f[3];
                // ".." is rejected anywhere in the path, so "a..b" is refused as well.
                if (e.Path.Contains("..") || e.Path.StartsWith("/") || e.Path.Contains(":") || e.Path.Contains("\\"))
                    throw new InvalidDataException("bad path in manifest: " + e.Path);
                m.Files.Add(e);
            }
            if (m.Files.Count == 0) throw new InvalidDataException("the manifest lists no files");
            return m;
        }
    }
}
