/*
 * Builds a motorcycle model in Unity from procedural geometry and caches the results. Build first
 * gets the model and its meshes from a cache, creating them if needed. It then lays out a
 * hierarchy of pivots: a steering pivot with the front wheel under it, a rear wheel pivot and
 * named contact points. Each geometry part becomes its own mesh renderer with a shared material
 * per surface. Paint colour is applied per renderer through a property block, so painted bikes of
 * any colour can still share one material.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ScheduleIBikePack;

internal static class CustomMotorcycleVisuals
{
    /// <summary>
    /// Keyed by style plus the three dimensions formatted with "R", which keeps full float
    /// precision, so specs that differ only in a late digit never share meshes. Each entry's mesh
    /// array is indexed in the same order as the model's Parts.
    /// </summary>
    private static readonly Dictionary<string, Cached> Models = new();
    private static readonly Dictionary<MotorcycleGeometry.Surface, Material> Materials = new();
    /// <summary>
    /// Bike ids whose build has already been logged, so each id is logged once.
    /// </summary>
    private static readonly HashSet<string> Reported = new();

    internal static GameObject Build(Transform parent, BikeSpec spec)
    {
        var key = $"{spec.MotorcycleStyle}:{spec.Wheelbase:R}:{spec.WheelRadius:R}:{spec.SeatHeight:R}";
        // A destroyed Unity mesh compares equal to null, so a cache entry whose first mesh was
        // destroyed is rebuilt rather than reused.
        if (!Models.TryGetValue(key, out var cached) || cached.Meshes[0] == null)
        {
            var model = MotorcycleGeometry.Create(spec.MotorcycleStyle, spec.Wheelbase, spec.WheelRadius, spec.SeatHeight);
            var meshes = new Mesh[model.Parts.Count];
            for (int i = 0; i < meshes.Length; i++)
            {
                meshes[i] = CreateMesh(model.Parts[i], spec.MotorcycleStyle);
            }

            cached = new Cached(model, meshes);
            Models[key] = cached;
        }

        // The root stays inactive while children are added, so a half-built bike is never shown,
        // and the catch block can discard it whole.
        var root = Pivot(parent, spec.Id + "_CustomMotorcycleModel", Vector3.zero);
        root.SetActive(false);
        try
        {
            var steering = Pivot(root.transform, "Steering", Convert(cached.Model.Steering));
            // Front is a model-space point, but this pivot sits under the steering pivot, so the
            // offset from the steering point is used; with Steering (0, 1, 0.8) and Front (0, 0.3,
            // 1.0), the local position is (0, -0.7, 0.2).
            var frontWheel = Pivot(steering.transform, "FrontWheel", Convert(cached.Model.Front - cached.Model.Steering));
            var rearWheel = Pivot(root.transform, "RearWheel", Convert(cached.Model.Rear));

            foreach (var contact in cached.Model.Contacts)
            {
                // Contacts attached to the steering assembly follow its rotation; all other
                // contacts stay fixed to the root.
                Pivot(contact.Assembly == MotorcycleGeometry.Assembly.Steering ? steering.transform : root.transform,
                    contact.Name, Convert(contact.Position));
            }

            for (int i = 0; i < cached.Model.Parts.Count; i++)
            {
                var part = cached.Model.Parts[i];
                Transform holder = part.Assembly switch
                {
                    MotorcycleGeometry.Assembly.Steering => steering.transform,
                    MotorcycleGeometry.Assembly.FrontWheel => frontWheel.transform,
                    MotorcycleGeometry.Assembly.RearWheel => rearWheel.transform,
                    _ => root.transform,
                };

                var pivot = Pivot(holder, "Custom_" + part.Surface, Vector3.zero);
                // Components are added through Il2CppType and cast back, as the IL2CPP interop
                // requires, rather than through the generic AddComponent.
                pivot.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<MeshFilter>()).Cast<MeshFilter>().sharedMesh = cached.Meshes[i];
                var renderer = pivot.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<MeshRenderer>()).Cast<MeshRenderer>();
                renderer.sharedMaterial = MaterialFor(part.Surface);
                renderer.shadowCastingMode = part.Surface == MotorcycleGeometry.Surface.Glass
                    ? ShadowCastingMode.Off
                    : ShadowCastingMode.On;
                renderer.receiveShadows = true;

                // The block sets the bike colour on this renderer only, so the shared paint
                // material (white) stays unchanged. Both the URP and Standard colour names are
                // set, because either shader may be in use.
                if (part.Surface == MotorcycleGeometry.Surface.Paint)
                {
                    var block = new MaterialPropertyBlock();
                    block.SetColor("_BaseColor", spec.Color);
                    block.SetColor("_Color", spec.Color);
                    renderer.SetPropertyBlock(block);
                }
            }

            root.SetActive(true);
            if (Reported.Add(spec.Id))
            {
                MelonLogger.Msg($"Bike Pack custom model: {spec.Id}, {cached.Model.Parts.Count} cached mesh renderers, {TotalVertices(cached.Model)} vertices.");
            }
            return root;
        }
        catch
        {
            // Any failure destroys the partial hierarchy before the exception is rethrown, so the
            // caller gets either a complete model or none.
            root.SetActive(false);
            Object.Destroy(root);
            throw;
        }
    }

    private static int TotalVertices(MotorcycleGeometry.Model model)
    {
        int count = 0;
        foreach (var part in model.Parts)
        {
            count += part.Vertices.Length;
        }
        return count;
    }

    /// <summary>
    /// Normals and Uv are read at every vertex index, so they must be at least as long as Vertices.
    /// </summary>
    private static Mesh CreateMesh(MotorcycleGeometry.Part part, MotorcycleGeometry.Style style)
    {
        var vertices = new Vector3[part.Vertices.Length];
        var normals = new Vector3[vertices.Length];
        var uvs = new Vector2[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = Convert(part.Vertices[i]);
            normals[i] = Convert(part.Normals[i]);
            uvs[i] = new Vector2(part.Uv[i].X, part.Uv[i].Y);
        }

        var mesh = new Mesh
        {
            name = $"BikePackCustom_{style}_{part.Assembly}_{part.Surface}",
            hideFlags = HideFlags.HideAndDontSave,
            indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            vertices = vertices,
            normals = normals,
            uv = uvs,
            triangles = part.Triangles,
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material MaterialFor(MotorcycleGeometry.Surface surface)
    {
        // A cached material that has been destroyed compares equal to null and is recreated here.
        if (Materials.TryGetValue(surface, out var existing) && existing != null)
        {
            return existing;
        }

        // The shaders are tried in turn, from URP Lit to Standard to Unlit/Color, so that some
        // shader loaded in the game is used; the material properties below are set only where the
        // chosen shader has them.
        var shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }
        if (shader == null)
        {
            shader = Shader.Find("Unlit/Color");
        }
        if (shader == null)
        {
            throw new System.InvalidOperationException("No compatible motorcycle material shader is loaded.");
        }

        var material = new Material(shader)
        {
            name = surface == MotorcycleGeometry.Surface.Paint ? BikePaint.PaintMaterialName : "BikePackCustom_" + surface,
            hideFlags = HideFlags.HideAndDontSave,
        };

        Color color = surface switch
        {
            MotorcycleGeometry.Surface.Paint => Color.white,
            MotorcycleGeometry.Surface.Rubber => new Color(0.024f, 0.027f, 0.031f),
            MotorcycleGeometry.Surface.Dark => new Color(0.058f, 0.069f, 0.081f),
            MotorcycleGeometry.Surface.Metal => new Color(0.25f, 0.29f, 0.32f),
            MotorcycleGeometry.Surface.Brushed => new Color(0.61f, 0.67f, 0.71f),
            MotorcycleGeometry.Surface.Light => new Color(0.83f, 0.94f, 1.00f),
            MotorcycleGeometry.Surface.TailLight => new Color(1.00f, 0.025f, 0.025f),
            MotorcycleGeometry.Surface.Glass => new Color(0.25f, 0.37f, 0.44f, 0.31f),
            MotorcycleGeometry.Surface.Accent => new Color(0.71f, 0.51f, 0.21f),
            _ => Color.white,
        };

        SetColor(material, "_BaseColor", color);
        SetColor(material, "_Color", color);
        bool metallic = surface is MotorcycleGeometry.Surface.Brushed or MotorcycleGeometry.Surface.Metal or MotorcycleGeometry.Surface.Accent;
        // Brushed, Metal and Accent get 0.73, Paint gets 0.2, all others 0; Dark, for example,
        // ends with metallic 0 and smoothness 0.27.
        SetFloat(material, "_Metallic", metallic ? 0.73f : surface == MotorcycleGeometry.Surface.Paint ? 0.2f : 0);
        float smoothness = surface == MotorcycleGeometry.Surface.Glass ? 0.9f :
            surface == MotorcycleGeometry.Surface.Rubber ? 0.12f :
            surface == MotorcycleGeometry.Surface.Paint ? 0.67f :
            metallic ? 0.49f : 0.27f;
        SetFloat(material, "_Smoothness", smoothness);
        // URP reads _Smoothness and Standard reads _Glossiness, so both are written.
        SetFloat(material, "_Glossiness", smoothness);

        if (surface == MotorcycleGeometry.Surface.Glass)
        {
            SetFloat(material, "_Surface", 1); // URP Transparent
            SetFloat(material, "_Mode", 3); // Standard transparent
            SetFloat(material, "_SrcBlend", 5);
            SetFloat(material, "_DstBlend", 10);
            SetFloat(material, "_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // _Cull and _CullMode are both set because shaders name the property differently;
            // SetFloat skips whichever is absent.
            SetFloat(material, "_Cull", 0);
            SetFloat(material, "_CullMode", 0);
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = 3000;
        }
        if (surface is MotorcycleGeometry.Surface.Light or MotorcycleGeometry.Surface.TailLight)
        {
            // Scaling the base colour gives a dim glow; the headlight colour (0.83, 0.94, 1.00)
            // becomes about (0.32, 0.36, 0.38).
            SetColor(material, "_EmissionColor", color * 0.38f);
            material.EnableKeyword("_EMISSION");
        }

        Materials[surface] = material;
        return material;
    }

    /// <summary>
    /// Writes the colour only if the shader has the property, so one call list works for every
    /// fallback shader.
    /// </summary>
    private static void SetColor(Material material, string property, Color color)
    {
        if (material.HasProperty(property))
        {
            material.SetColor(property, color);
        }
    }

    private static void SetFloat(Material material, string property, float value)
    {
        if (material.HasProperty(property))
        {
            material.SetFloat(property, value);
        }
    }

    private static GameObject Pivot(Transform parent, string name, Vector3 position)
    {
        var pivot = new GameObject(name);
        // Passing false keeps the values set below as local values under the parent, rather than
        // keeping the world position.
        pivot.transform.SetParent(parent, false);
        pivot.transform.localPosition = position;
        pivot.transform.localRotation = Quaternion.identity;
        pivot.transform.localScale = Vector3.one;
        return pivot;
    }

    /// <summary>
    /// Copies the components directly, with no change of axes.
    /// </summary>
    private static Vector3 Convert(System.Numerics.Vector3 p) => new(p.X, p.Y, p.Z);

    private sealed record Cached(MotorcycleGeometry.Model Model, Mesh[] Meshes);
}
