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
        public static float fixedDeltaTime { get; set; } = 0.02f;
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
    }

    /// <summary>Seeded, so runs repeat.</summary>
    public static class Random
    {
        static readonly System.Random rng = new(12345);
        /// <summary>Integer in [min, max) (min when max &lt;= min).</summary>
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; }
    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera (screen-space overlay) world x/y are pixels; with one, the camera projects.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}
