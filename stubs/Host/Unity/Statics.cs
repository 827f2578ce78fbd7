// Plain stand-in for the host (Unity engine), written from the mod's call sites; not Unity's code.
// Time, Screen, Application, Random, ColorUtility, RectTransformUtility.

namespace UnityEngine
{
    /// <summary>Clock of the stand-in's player loop; StandIn.Engine.Frame advances it.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
    }

    /// <summary>Seeded, so runs repeat (InitState reseeds).</summary>
    public static class Random
    {
        static System.Random rng = new(12345);
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>Integer in [min, max) (min when max &lt;= min).</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>Float in [min, max].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        public static float value => (float)rng.NextDouble();
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; }
        public static string ToHtmlStringRGB(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}"; }
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            var s = html?.TrimStart('#');
            if (s == null || (s.Length != 6 && s.Length != 8) || !uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera (screen-space overlay) world x/y are pixels; with one, the camera projects.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
