// Stand-in for the Unity engine's value types and maths: Vector2/3, Vector2Int, Quaternion, Color,
// Rect, Mathf, Random and ColorUtility.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Imitates a small part of Unity's value types and maths: plain vector, quaternion, colour and
    /// rectangle structs with public fields, a few Mathf helpers, an integer Random.Range backed by
    /// System.Random, and HTML colour parsing that turns names or short hex forms into eight hex
    /// digits, adds full alpha when six are given and splits them into channels.
    /// </summary>
    [Serializable]
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    [Serializable]
    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    [Serializable]
    public struct Quaternion
    {
        public float x, y, z, w;
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1);
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int Max(int a, int b) => a > b ? a : b;
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// The range excludes max.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
    }

    public static class ColorUtility
    {
        private static readonly string[] _names =
        {
            "red:f00", "cyan:0ff", "blue:00f", "darkblue:0000a0", "lightblue:add8e6", "purple:800080", "yellow:ff0",
            "lime:0f0", "fuchsia:f0f", "white:fff", "silver:c0c0c0", "grey:808080", "black:000", "orange:ffa500",
            "brown:a52a2a", "maroon:800000", "green:008000", "olive:808000", "navy:000080", "teal:008080",
            "aqua:0ff", "magenta:f0f",
        };

        /// <summary>
        /// "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name; a failure leaves all zero.
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex = htmlString.StartsWith("#") ? htmlString.Substring(1) : null;
            if (hex == null)
            {
                string entry = Array.Find(_names, n => n.StartsWith(htmlString.ToLowerInvariant() + ":"));
                if (entry == null) return false;
                hex = entry.Substring(entry.IndexOf(':') + 1);
            }
            if (hex.Length == 3 || hex.Length == 4)
            {
                hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            }
            if (hex.Length == 6) hex += "ff";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }
    }
}
