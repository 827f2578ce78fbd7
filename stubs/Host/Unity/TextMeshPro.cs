// Plain stand-in for the host (TextMeshPro), written from the mod's call sites; not TextMeshPro's code.
// A 3D text component: keeps its settings; ForceMeshUpdate lays the text out as one plain quad (no glyphs) so the
// renderer's bounds follow the text's size.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public enum TextAlignmentOptions { TopLeft, Center }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        /// <summary>Set by the scene; null until then.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshPro : Behaviour
    {
        string textValue = "";

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public bool isOverlay { get; set; }
        public Vector4 margin { get; set; }
        public string text { get => textValue; set => textValue = value ?? ""; }

        public RectTransform rectTransform => transform as RectTransform;
        public Renderer renderer => GetComponent<MeshRenderer>();

        internal override void OnAttached()
        {
            gameObject.AddComponent<RectTransform>();
            if (GetComponent<MeshFilter>() == null) gameObject.AddComponent<MeshFilter>();
            if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
            font = TMP_Settings.defaultFontAsset;
            fontSharedMaterial = font != null ? font.material : null;
        }

        /// <summary>Lays the text out: lines of fontSize/10 units, characters half as wide, as one quad centred per the alignment.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var filter = GetComponent<MeshFilter>();
            if (filter == null) return;
            var lines = textValue.Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = System.Math.Max(longest, line.Length);
            float lineHeight = fontSize * 0.1f, w = longest * lineHeight * 0.5f, h = textValue.Length == 0 ? 0 : lines.Length * lineHeight;
            var mesh = filter.sharedMesh;
            if (mesh == null) filter.sharedMesh = mesh = new Mesh { name = "TextMeshPro Mesh" };
            float x = w / 2, y = h / 2;
            mesh.vertices = new[] { new Vector3(-x, -y, 0), new Vector3(x, -y, 0), new Vector3(x, y, 0), new Vector3(-x, y, 0) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            var r = GetComponent<MeshRenderer>();
            if (r != null && fontSharedMaterial != null) r.sharedMaterial = fontSharedMaterial;
        }
    }
}
