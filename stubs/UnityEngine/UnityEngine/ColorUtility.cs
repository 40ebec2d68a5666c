// Stand-in of Unity's ColorUtility: HTML colour strings to and from Color.
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#') return TryNamed(s, out color);
            s = s.Substring(1);
            if (s.Length == 3 || s.Length == 4)
            {
                var expanded = new char[s.Length * 2];
                for (int i = 0; i < s.Length; i++) expanded[2 * i] = expanded[2 * i + 1] = s[i];
                s = new string(expanded);
            }
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        private static bool TryNamed(string name, out Color color)
        {
            // Only these names are recognised here; Unity's parser also accepts others, such as
            // cyan, magenta and orange.
            switch (name.ToLowerInvariant())
            {
                case "red": color = Color.red; return true;
                case "green": color = Color.green; return true;
                case "blue": color = Color.blue; return true;
                case "white": color = Color.white; return true;
                case "black": color = Color.black; return true;
                case "yellow": color = Color.yellow; return true;
                case "grey":
                case "gray": color = Color.gray; return true;
                case "clear": color = Color.clear; return true;
                default: color = new Color(0f, 0f, 0f, 1f); return false;
            }
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

    }
}
