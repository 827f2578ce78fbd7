/*
 * Builds bicycle models from Unity primitives and generated torus meshes, merges their static
 * parts into fewer renderers, and draws a square icon sprite for each spec. Motorcycle specs are
 * handed to CustomMotorcycleVisuals; for bicycles, Build creates a pivot hierarchy (root,
 * Steering, both wheels and a Crank) and fills it through Wheel and Bicycle. Those methods place
 * parts with Tube, Box, Ellipsoid, Disc and Torus, which share materials through MaterialFor.
 * After the parts exist, BatchPivot merges each pivot's leaf parts by material. Materials, torus
 * meshes, combined meshes and icons are cached in static dictionaries shared by every call. Icon
 * works on its own: it rasterizes shapes into a row-major Color32 buffer and uploads it to a
 * texture.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System;
using System.Globalization;

namespace ScheduleIBikePack;

internal static class BikeVisuals
{
    /// <summary>
    /// Side length of the square icon in pixels. It is also the row stride of the pixel buffer (row
    /// * IconSize + column) and the sprite's pixels-per-unit, so the sprite is one world unit wide.
    /// </summary>
    private const int IconSize = 192;

    /// <summary>
    /// Returns a new root under parent with the model built and batched. The axles sit at
    /// wheel-radius height, half a wheelbase behind and ahead of the origin. With radius 0.34 and
    /// wheelbase 1.0 the rear axle is (0, 0.34, -0.5), the front is (0, 0.34, 0.5) and the head is
    /// (0, 0.91, 0.29).
    /// </summary>
    internal static GameObject Build(Transform parent, BikeSpec spec)
    {
        if (spec.IsMotorcycle)
            return CustomMotorcycleVisuals.Build(parent, spec);

        GameObject root = Pivot(parent, spec.Id + "_OriginalModel", Vector3.zero);
        float radius = spec.WheelRadius;
        float halfBase = spec.Wheelbase * 0.5f;
        Vector3 rearAxle = new(0f, radius, -halfBase);
        Vector3 frontAxle = new(0f, radius, halfBase);
        Vector3 head = spec.IsMotorcycle
            ? new Vector3(0f, spec.IsOffroad ? 1.01f : 0.96f, halfBase - 0.31f)
            : new Vector3(0f, 0.91f, halfBase - 0.21f);
        // Steering sits at the head and the front wheel pivot is its child, so turning Steering
        // also turns the front wheel. That is why the front wheel's local position is frontAxle
        // minus head.
        GameObject steer = Pivot(root.transform, "Steering", head);
        GameObject rear = Pivot(root.transform, "RearWheel", rearAxle);
        GameObject front = Pivot(steer.transform, "FrontWheel", frontAxle - head);
        // Both wheels are built in their own pivot's space, centred on the axle. This lets each
        // pivot spin without moving the frame.
        Wheel(rear.transform, spec, false);
        Wheel(front.transform, spec, true);
        if (spec.IsMotorcycle) Motorcycle(root.transform, steer.transform, head, rearAxle, frontAxle, spec);
        else Bicycle(root.transform, steer.transform, head, rearAxle, frontAxle, spec);

        // Combine static parts into a very small set of renderers per pivot;
        // empty marker pivots such as pedals and grips stay separate.
        int originalRenderers = 0;
        int removedRenderers = 0;
        // The shape key is shared by every BatchPivot call on this model. Any later model with the
        // same key reuses the combined meshes cached under it instead of combining again.
        string geometryKey = GeometryKey(spec);
        // Each pivot is batched on its own and only its direct leaf parts are merged. Parts that
        // move separately (frame, steering, wheels, crank) therefore keep their own transforms
        // after merging.
        removedRenderers += BatchPivot(root.transform, geometryKey, "Body", spec.Id, ref originalRenderers);
        removedRenderers += BatchPivot(steer.transform, geometryKey, "Steering", spec.Id, ref originalRenderers);
        removedRenderers += BatchPivot(front.transform, geometryKey, "FrontWheel", spec.Id, ref originalRenderers);
        removedRenderers += BatchPivot(rear.transform, geometryKey, "RearWheel", spec.Id, ref originalRenderers);

        if (!spec.IsMotorcycle)
        {
            // The Crank pivot is created only by Bicycle. It is found by name because Bicycle does
            // not return it, and it is batched separately so the cranks can still rotate about the
            // bottom bracket.
            Transform crank = root.transform.Find("Crank");
            if (crank != null)
                removedRenderers += BatchPivot(crank, geometryKey, "Crank", spec.Id, ref originalRenderers);
        }

        // HashSet.Add returns false for an Id it already holds, so the summary is logged once per
        // spec Id for the process. For example, 40 renderers where one batch merges 12 parts gives
        // removed 11 and logs "40 -> 29".
        if (ReportedBatches.Add(spec.Id))
            MelonLogger.Msg($"Bike Pack mesh batching: {spec.Id}, renderers {originalRenderers} -> {originalRenderers - removedRenderers}.");

        return root;
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator the same in every locale. The "R" format
    /// writes each float so it parses back to the same value, so any difference in dimensions gives
    /// a different key and no wrong cached mesh is reused.
    /// </summary>
    private static string GeometryKey(BikeSpec spec)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        return spec.Id + ":" + spec.IsMotorcycle + ":" + spec.IsOffroad + ":" +
            spec.WheelRadius.ToString("R", culture) + ":" +
            spec.Wheelbase.ToString("R", culture) + ":" +
            spec.SeatHeight.ToString("R", culture);
    }

    /// <summary>
    /// Groups the pivot's direct leaf children that have both a MeshFilter and a MeshRenderer by
    /// material. Each group of two or more becomes a single "Batch_&lt;material&gt;" child and the
    /// originals are destroyed. The return value is the net number of renderers removed.
    /// originalRenderers is increased for every qualifying leaf, including the ones that could not
    /// be merged.
    /// </summary>
    private static int BatchPivot(Transform pivot, string geometryKey, string assembly, string style,
        ref int originalRenderers)
    {
        Dictionary<int, MeshBatch> batches = [];
        int children = pivot.childCount;
        for (int index = 0; index < children; index++)
        {
            Transform child = pivot.GetChild(index);
            // Children that have children of their own are nested pivots. Skipping them leaves
            // their contents to their own BatchPivot call and stops their geometry from being
            // frozen into this pivot.
            if (child.childCount != 0) continue;
            MeshFilter filter = child.GetComponent<MeshFilter>();
            MeshRenderer renderer = child.GetComponent<MeshRenderer>();
            // Empty marker pivots (seat, grips, pedals) have no filter or renderer, so they are
            // skipped here and stay available as anchor points.
            if (filter == null || renderer == null) continue;
            // Counted before the readability checks, so the logged "before" figure includes parts
            // that end up not being merged.
            originalRenderers++;
            Mesh mesh = filter.sharedMesh;
            Material material = renderer.sharedMaterial;
            // CombineMeshes reads the vertex data, so the mesh must be readable. Only submesh 0 is
            // taken below, so meshes with several submeshes are left alone rather than losing
            // geometry.
            if (mesh == null || material == null || !mesh.isReadable || mesh.subMeshCount != 1) continue;

            // Grouping is by material instance, not by colour value. Parts share an instance
            // because MaterialFor caches one material per colour and finish.
            int materialId = material.GetInstanceID();
            if (!batches.TryGetValue(materialId, out MeshBatch batch))
            {
                batch = new MeshBatch(material);
                batches.Add(materialId, batch);
            }
            batch.Filters.Add(filter);
            batch.Renderers.Add(renderer);
        }

        int removedRenderers = 0;
        foreach (MeshBatch batch in batches.Values)
        {
            // Merging a single part would remove nothing and only add work, so that part is left
            // as it is.
            if (batch.Filters.Count < 2) continue;
            GameObject? combined = null;
            Mesh? ownedMesh = null;
            try
            {
                string materialName = batch.Material.name;
                string meshKey = geometryKey + ":" + assembly + ":" + materialName;
                // On a cache hit no combine is done, and the filter list is used only to decide
                // which originals to destroy. The null test also catches a cached mesh that Unity
                // has already destroyed, because Unity overloads == for destroyed objects.
                if (!BatchedMeshes.TryGetValue(meshKey, out Mesh? mesh) || mesh == null)
                {
                    // Each instance's matrix is the part's local position, rotation and scale
                    // relative to the pivot. The combined vertices are therefore in pivot space,
                    // which is why the Batch child below sits at the origin with no rotation.
                    CombineInstance[] instances = new CombineInstance[batch.Filters.Count];
                    long vertexCount = 0;
                    for (int index = 0; index < batch.Filters.Count; index++)
                    {
                        MeshFilter filter = batch.Filters[index];
                        Mesh source = filter.sharedMesh;
                        Transform part = filter.transform;
                        // Summed as a long so a large total cannot overflow before the
                        // index-format choice.
                        vertexCount += source.vertexCount;
                        instances[index] = new CombineInstance
                        {
                            m_MeshInstanceID = source.GetInstanceID(),
                            m_SubMeshIndex = 0,
                            m_Transform = Matrix4x4.TRS(
                                part.localPosition,
                                part.localRotation,
                                part.localScale)
                        };
                    }

                    mesh = new Mesh();
                    // ownedMesh marks a mesh that exists but is not yet cached. If anything throws
                    // before it is stored, the catch destroys it. It is cleared right after
                    // caching so a failure later cannot destroy a mesh the cache still points to.
                    ownedMesh = mesh;
                    mesh.name = "BikePackBatch_" + meshKey;
                    // HideAndDontSave keeps the mesh out of the hierarchy and scene saving. Its
                    // lifetime is held by the BatchedMeshes cache.
                    mesh.hideFlags = HideFlags.HideAndDontSave;
                    // 16-bit indices can address vertices 0 to 65535 only. A total of 70000
                    // therefore selects UInt32, while 40000 stays at UInt16.
                    mesh.indexFormat = vertexCount > 65535L
                        ? IndexFormat.UInt32
                        : IndexFormat.UInt16;
                    // The arguments merge every part into one submesh, apply each instance matrix,
                    // and carry no lightmap data. The managed array is wrapped in an
                    // Il2CppStructArray so the Il2Cpp API can accept it.
                    mesh.CombineMeshes(new Il2CppStructArray<CombineInstance>(instances), true, true, false);
                    mesh.RecalculateBounds();
                    // An empty result is turned into an exception so the catch keeps the original
                    // parts visible instead of caching an invisible mesh.
                    if (mesh.vertexCount == 0)
                        throw new InvalidOperationException("Combined bike mesh was empty.");
                    BatchedMeshes[meshKey] = mesh;
                    ownedMesh = null;
                }

                // Pivot puts the Batch child at the pivot origin with identity rotation and unit
                // scale, and gives it the pivot's layer. This matches the pivot-space vertices
                // made above.
                combined = Pivot(pivot, "Batch_" + materialName, Vector3.zero);
                combined.AddComponent(Il2CppType.Of<MeshFilter>()).Cast<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = combined.AddComponent(Il2CppType.Of<MeshRenderer>()).Cast<MeshRenderer>();
                renderer.sharedMaterial = batch.Material;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
            catch (Exception exception)
            {
                // Keep the original renderers if Unity/Il2Cpp rejects a combined
                // mesh. Rendering extra parts is acceptable; an invisible bike is not.
                if (combined != null)
                {
                    // Destroy only takes effect at the end of the frame. Deactivating first stops
                    // a half-built Batch child from rendering until then.
                    combined.SetActive(false);
                    UnityEngine.Object.Destroy(combined);
                }
                if (ownedMesh != null)
                    UnityEngine.Object.Destroy(ownedMesh);
                // Failures are logged once per style (the spec Id), however many materials or
                // rebuilds fail.
                if (ReportedBatchFailures.Add(style))
                    MelonLogger.Warning($"Bike Pack mesh batching kept original parts for {style}: " +
                        $"{exception.GetType().Name}: {exception.Message}");
                continue;
            }

            // Originals are removed only after the Batch renderer is fully set up. Each is
            // disabled immediately because Destroy is deferred, which would otherwise draw the
            // parts twice for one frame.
            foreach (MeshRenderer renderer in batch.Renderers)
            {
                renderer.enabled = false;
                UnityEngine.Object.Destroy(renderer.gameObject);
            }
            // N merged renderers are replaced by one new renderer, so the net saving is N - 1.
            // Five chrome parts, for example, count as 4 removed.
            removedRenderers += batch.Renderers.Count - 1;
        }
        return removedRenderers;
    }

    /// <summary>
    /// The caches are static and live for the whole process; nothing here clears them. Every lookup
    /// also checks for null, so an entry whose Unity object was destroyed is rebuilt rather than
    /// reused.
    /// </summary>
    private static readonly Dictionary<string, Material> Materials = [];
    private static readonly Dictionary<string, Mesh> Meshes = [];
    private static readonly Dictionary<string, Mesh> BatchedMeshes = [];
    private static readonly Dictionary<string, Sprite> Icons = [];
    /// <summary>
    /// Log-once guards keyed by spec Id, one for batching summaries and one for batching failures.
    /// </summary>
    private static readonly HashSet<string> ReportedBatches = [];
    private static readonly HashSet<string> ReportedBatchFailures = [];
    /// <summary>
    /// Filters and Renderers are filled together from the same child. Index i in both lists
    /// therefore refers to the same part.
    /// </summary>
    private sealed class MeshBatch
    {
        internal readonly Material Material;
        internal readonly List<MeshFilter> Filters = [];
        internal readonly List<MeshRenderer> Renderers = [];

        internal MeshBatch(Material material) => Material = material;
    }

    /// <summary>
    /// Shared palette for the parts. MaterialFor keys on the RGBA hex of a colour plus its finish,
    /// so each palette entry yields at most two materials.
    /// </summary>
    private static readonly Color Rubber = new(0.032f, 0.039f, 0.045f, 1f);
    private static readonly Color Black = new(0.075f, 0.083f, 0.094f, 1f);
    private static readonly Color Steel = new(0.25f, 0.29f, 0.32f, 1f);
    private static readonly Color Chrome = new(0.7f, 0.74f, 0.76f, 1f);
    private static readonly Color Lens = new(0.8f, 0.92f, 0.98f, 1f);
    private static readonly Color Tail = new(0.88f, 0.035f, 0.02f, 1f);

    /// <summary>
    /// Builds one wheel in its pivot's space, with the axle along x and the wheel in the y-z plane.
    /// The tire torus is centred at major - tireWidth with tube radius tireWidth, so its outer edge
    /// lands exactly at major. For a road bicycle with radius 0.34: tireWidth 0.018, tire centre
    /// 0.322, outer edge 0.34, rim radius 0.34 - 0.036 - 0.002 = 0.302.
    /// </summary>
    private static void Wheel(Transform wheel, BikeSpec spec, bool front)
    {
        float radius = spec.WheelRadius;
        float tireWidth = spec.IsMotorcycle ? (spec.IsOffroad ? 0.057f : 0.058f) : spec.IsOffroad ? 0.032f : 0.018f;
        float width = spec.IsMotorcycle ? (front ? 0.055f : 0.073f) : spec.IsOffroad ? 0.037f : 0.02f;
        float major = radius - (spec.IsOffroad ? 0.012f : 0f);
        Torus(wheel, "Tire", Vector3.zero, major - tireWidth, tireWidth, width, Rubber);
        // The rim ring sits just inside the tire's inner edge (major - 2 * tireWidth), with a
        // 0.002 gap.
        float rimRadius = major - tireWidth * 2f - 0.002f;
        Torus(wheel, "Rim", Vector3.zero, rimRadius, spec.IsMotorcycle ? 0.019f : 0.011f,
            width * 0.48f, Chrome, true);
        float axleHalf = width * 2.1f;
        Tube(wheel, "Hub", new Vector3(-axleHalf, 0f, 0f), new Vector3(axleHalf, 0f, 0f),
            spec.IsMotorcycle ? 0.037f : 0.022f, Steel, true);
        // Spokes are spread evenly by angle. Even and odd spokes start at opposite sides of the
        // hub and end on the other side, so each pair crosses the wheel plane in opposite
        // directions.
        int spokeCount = spec.IsMotorcycle && !spec.IsOffroad ? 8 : 16;
        for (int index = 0; index < spokeCount; index++)
        {
            float angle = index * Mathf.PI * 2f / spokeCount;
            float rideSide = (index % 2 == 0 ? -1f : 1f) * width * 0.4f;
            Vector3 hub = new(-rideSide, 0f, 0f);
            Vector3 rim = new(rideSide, Mathf.Sin(angle) * rimRadius, Mathf.Cos(angle) * rimRadius);
            Tube(wheel, "Spoke" + index, hub, rim,
                spec.IsMotorcycle && !spec.IsOffroad ? 0.013f : 0.003f, Chrome, true);
        }
        // The rotor sits on the negative-x side, just outside the tire's half-width. The edge ring
        // is a further 0.004 out and slightly smaller than the rotor.
        float sideOffset = -width - 0.012f;
        Disc(wheel, "BrakeRotor", new Vector3(sideOffset, 0f, 0f),
            spec.IsMotorcycle ? 0.12f : 0.074f, 0.006f, Steel, default);
        Torus(wheel, "RotorEdge", new Vector3(sideOffset - 0.004f, 0f, 0f),
            spec.IsMotorcycle ? 0.112f : 0.067f, 0.004f, 0.003f, Chrome, true);

        if (spec.IsOffroad)
        {
            // Treads are 28 angles on each of the two sides, 56 boxes in total. Each box is turned
            // about x by its own angle, which points its thin y axis radially outward at that spot
            // on the tire.
            const int TreadCount = 28;
            for (int index = 0; index < TreadCount; index++)
            {
                float angle = index * Mathf.PI * 2f / TreadCount;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 position = new(
                        side * width * 0.42f,
                        Mathf.Cos(angle) * (radius - 0.011f),
                        Mathf.Sin(angle) * (radius - 0.011f));
                    Box(wheel, "Tread" + index + "_" + side, position,
                        new Vector3(width * 0.82f, 0.022f,
                            spec.IsMotorcycle ? 0.043f : 0.028f), Rubber,
                        new Vector3(angle * Mathf.Rad2Deg, 0f, 0f));
                }
            }
        }
    }

    /// <summary>
    /// Builds the bicycle frame in root space. The fork, stem, bars and front caliper go under
    /// steer, with head subtracted from each point to convert it. The drivetrain goes under a Crank
    /// pivot at the bottom bracket. Empty pivots named RiderSeat, LeftGrip/RightGrip and
    /// LeftPedal/RightPedal carry no renderer and mark where a rider attaches.
    /// </summary>
    private static void Bicycle(Transform root, Transform steer, Vector3 head,
        Vector3 rear, Vector3 front, BikeSpec spec)
    {
        Color frame = spec.Color;
        Vector3 bottomBracket = new(0f, spec.IsOffroad ? 0.365f : 0.365f, -0.105f);
        Vector3 seatLug = new(0f, spec.IsOffroad ? 0.8f : 0.83f, -0.275f);
        // The lower end of the head tube lies 0.145 below the head and 0.055 in front of it. The
        // down tube, fork and fork crown all start from this point.
        Vector3 lowerHead = head + new Vector3(0f, -0.145f, 0.055f);
        Tube(root, "DownTube", bottomBracket, lowerHead, spec.IsOffroad ? 0.026f : 0.022f, frame, true);
        Tube(root, "TopTube", seatLug, head, 0.019f, frame, true);
        Tube(root, "SeatTube", bottomBracket, seatLug, 0.021f, frame, true);
        Tube(root, "HeadTube", lowerHead, head, 0.03f, frame, true);
        // The seat post runs from the seat lug up to just under the seat height. The saddle is
        // centred 0.0355 below seat height, and the rider anchor is 0.06 above it.
        Tube(root, "SeatPost", seatLug, new Vector3(0f, spec.SeatHeight - 0.05f, -0.316f),
            0.015f, Chrome, true);
        Ellipsoid(root, "Saddle", new Vector3(0f, spec.SeatHeight - 0.0355f, -0.32f),
            new Vector3(0.165f, 0.071f, 0.255f), Black);
        Pivot(root, "RiderSeat", new Vector3(0f, spec.SeatHeight + 0.06f, -0.32f));

        // The loop runs with side = -1 and then +1, mirroring each stay and fork leg across x.
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 chainWheel = rear + new Vector3(side * 0.045f, 0f, 0f);
            Tube(root, "SeatStay" + side, seatLug + new Vector3(side * 0.015f, 0f, 0f),
                chainWheel, 0.012f, frame, true);
            Tube(root, "ChainStay" + side, bottomBracket + new Vector3(side * 0.025f, 0f, 0f),
                chainWheel, 0.014f, frame, true);
            // Keep the fork pinned at the current head tube.
            Vector3 upperFork = lowerHead + new Vector3(side * 0.049f, 0f, 0f);
            Vector3 lowerFork = front + new Vector3(side * 0.049f, 0f, 0f);
            // Subtracting head turns a root-space point into steer-local space. This works because
            // Pivot gave the Steering pivot identity rotation and unit scale.
            Tube(steer, "Fork" + side, upperFork - head, lowerFork - head,
                spec.IsOffroad ? 0.02f : 0.014f, spec.IsOffroad ? Black : frame, true);
            if (spec.IsOffroad)
            {
                // On the offroad fork a chrome stanchion covers the upper half of each leg, from
                // the crown down to the midpoint.
                Vector3 stanchionEnd = Vector3.Lerp(upperFork, lowerFork, 0.5f);
                Tube(steer, "SuspensionStanchion" + side, upperFork - head, stanchionEnd - head,
                    0.013f, Chrome, true);
            }
        }
        Tube(steer, "ForkCrown", lowerHead + new Vector3(-0.055f, 0f, 0f) - head,
            lowerHead + new Vector3(0.055f, 0f, 0f) - head, 0.018f, Steel, true);

        float handlebarHeight = spec.IsOffroad ? 1.005f : 0.985f;
        // The handlebar centre is at a fixed height and 0.09 behind the head in z. The stem runs
        // up to it from 0.035 above the head.
        Vector3 handlebarCenter = new(0f, handlebarHeight, head.z - 0.09f);
        Tube(steer, "Stem", new Vector3(0f, 0.035f, 0f), handlebarCenter - head, 0.018f, Steel, true);
        float barHalf = spec.IsOffroad ? 0.32f : 0.22f;
        Tube(steer, "Handlebar", handlebarCenter + new Vector3(-barHalf, 0f, 0f) - head,
            handlebarCenter + new Vector3(barHalf, 0f, 0f) - head, 0.013f, Chrome, true);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 hand = handlebarCenter + new Vector3(side * barHalf, 0f, 0f);
            // Offroad bicycles get a flat bar with grips and levers. Road bicycles get a drop bar
            // made of three segments on each side.
            if (spec.IsOffroad)
            {
                Tube(steer, "Grip" + side, hand - head,
                    hand + new Vector3(-side * 0.09f, 0f, 0f) - head, 0.018f, Black);
                Box(steer, "BrakeLever" + side,
                    hand + new Vector3(-side * 0.075f, -0.025f, 0.035f) - head,
                    new Vector3(0.066f, 0.009f, 0.045f), Steel);
                // The grip anchor is at the middle of the 0.09-long grip tube, 0.045 in from the
                // bar end.
                Pivot(steer, side < 0 ? "LeftGrip" : "RightGrip",
                    hand + new Vector3(-side * 0.045f, 0f, 0f) - head);
            }
            else
            {
                // Each drop bar goes 0.11 forward, then curves 0.13 down and 0.025 forward, then
                // runs 0.09 back along the grip. The grip anchor is the midpoint of that last
                // segment.
                Vector3 top = hand + new Vector3(0f, 0f, 0.11f);
                Vector3 curveEnd = top + new Vector3(0f, -0.13f, 0.025f);
                Vector3 gripEnd = curveEnd + new Vector3(0f, -0.018f, -0.09f);
                Tube(steer, "DropBarTop" + side, hand - head, top - head, 0.016f, Black);
                Tube(steer, "DropBarCurve" + side, top - head, curveEnd - head, 0.017f, Black);
                Tube(steer, "DropBarGrip" + side, curveEnd - head, gripEnd - head, 0.017f, Black);
                Ellipsoid(steer, "BrakeHood" + side,
                    top + new Vector3(0f, 0.016f, -0.012f) - head,
                    new Vector3(0.035f, 0.048f, 0.065f), Black);
                Pivot(steer, side < 0 ? "LeftGrip" : "RightGrip",
                    Vector3.Lerp(curveEnd, gripEnd, 0.5f) - head);
            }
        }

        // Crank parts are placed relative to the bottom bracket, so rotating this pivot turns the
        // chainring, arms and pedals together. The chainring and its hub are 0.094 out on the +x
        // side.
        GameObject crank = Pivot(root, "Crank", bottomBracket);
        Torus(crank.transform, "Chainring", new Vector3(0.094f, 0f, 0f), 0.084f, 0.005f,
            0.005f, Chrome, true);
        Disc(crank.transform, "ChainringHub", new Vector3(0.094f, 0f, 0f), 0.034f, 0.01f,
            Steel, default);
        for (int side = -1; side <= 1; side += 2)
        {
            // The arm ends are mirrored through the bracket, at (-0.092, -0.132) and (0.092,
            // 0.132). This puts the two arms 180 degrees apart.
            Vector3 pedalEnd = new(side * 0.092f, side * 0.132f, 0f);
            Tube(crank.transform, "CrankArm" + side, new Vector3(side * 0.092f, 0f, 0f),
                pedalEnd, 0.01f, Steel, true);
            Tube(crank.transform, "PedalAxle" + side, pedalEnd,
                pedalEnd + new Vector3(side * 0.065f, 0f, 0f), 0.007f, Chrome, true);
            Box(crank.transform, "Pedal" + side, pedalEnd + new Vector3(side * 0.055f, 0f, 0f),
                new Vector3(0.097f, 0.025f, 0.074f), Black);
            // Each pedal anchor sits 0.014 above the pedal box's centre.
            Pivot(crank.transform, side < 0 ? "LeftPedal" : "RightPedal",
                pedalEnd + new Vector3(side * 0.055f, 0.014f, 0f));
        }

        // The cassette, chain and derailleur sit around x = 0.093 to 0.1, matching the chainring
        // on the crank's +x side. The chain runs 0.079 above and below the bracket to 0.049 above
        // and below the rear axle.
        Disc(root, "RearCassette", rear + new Vector3(0.093f, 0f, 0f), 0.058f, 0.025f, Chrome);
        Tube(root, "ChainUpper", bottomBracket + new Vector3(0.095f, 0.079f, 0f),
            rear + new Vector3(0.095f, 0.049f, 0f), 0.004f, Steel, true);
        Tube(root, "ChainLower", bottomBracket + new Vector3(0.095f, -0.079f, 0f),
            rear + new Vector3(0.095f, -0.049f, 0f), 0.004f, Steel, true);
        Box(root, "RearDerailleur", rear + new Vector3(0.1f, -0.079f, 0.023f),
            new Vector3(0.032f, 0.1f, 0.047f), Black);
        Box(root, "RearBrakeCaliper", rear + new Vector3(-0.064f, 0.081f, 0.029f),
            new Vector3(0.029f, 0.063f, 0.047f), Black);
        Box(steer, "FrontBrakeCaliper", front + new Vector3(-0.066f, 0.08f, -0.025f) - head,
            new Vector3(0.029f, 0.063f, 0.047f), Black);

        // Offroad bicycles get a rear shock with a collar in the frame colour. Road bicycles get a
        // bottle tilted 35 degrees and a cage.
        if (spec.IsOffroad)
        {
            Tube(root, "RearShock", new Vector3(0f, 0.6f, -0.2f), new Vector3(0f, 0.72f, 0.05f),
                0.027f, Black);
            Torus(root, "ShockCollar", new Vector3(0f, 0.66f, -0.075f), 0.035f, 0.008f,
                0.008f, frame, true);
        }
        else
        {
            Ellipsoid(root, "Bottle", new Vector3(0f, 0.62f, 0.013f),
                new Vector3(0.065f, 0.2f, 0.065f), Chrome, new Vector3(35f, 0f, 0f));
            Tube(root, "BottleCage", new Vector3(0.04f, 0.55f, 0.09f),
                new Vector3(0.04f, 0.7f, -0.025f), 0.005f, Black);
        }
    }

    /// <summary>
    /// Builds the motorcycle parts in the same way as Bicycle: root-space frame, engine and
    /// bodywork, with forks, clamps, bars and front caliper under steer, offset by head. Empty
    /// pivots RiderSeat, LeftFootrest/RightFootrest and LeftGrip/RightGrip mark where a rider
    /// attaches.
    /// </summary>
    private static void Motorcycle(Transform root, Transform steer, Vector3 head,
        Vector3 rear, Vector3 front, BikeSpec spec)
    {
        Color paint = spec.Color;
        bool off = spec.IsOffroad;
        Vector3 seatFront = new(0f, spec.SeatHeight - 0.085f, -0.13f);
        Vector3 seatRear = new(0f, spec.SeatHeight - 0.085f, -0.6f);
        Vector3 engine = new(0f, 0.37f, -0.04f);

        for (int side = -1; side <= 1; side += 2)
        {
            float rideOffset = side * 0.105f;
            // Frame spars start 0.105 out to each side and end at 0.72 of that width near the
            // head, so the two spars narrow toward the steering.
            Tube(root, "FrameSpar" + side, seatFront + new Vector3(rideOffset, -0.085f, 0f),
                head + new Vector3(rideOffset * 0.72f, -0.11f, 0f), 0.032f, off ? Steel : paint, true);
            Tube(root, "EngineCradle" + side, engine + new Vector3(rideOffset, 0f, -0.17f),
                head + new Vector3(rideOffset * 0.72f, -0.18f, 0.035f), 0.022f, Steel, true);
            Tube(root, "RearSubframe" + side, seatFront + new Vector3(rideOffset, -0.1f, 0f),
                seatRear + new Vector3(rideOffset * 0.74f, -0.06f, 0f), 0.02f, Steel, true);
            Tube(root, "Swingarm" + side, new Vector3(rideOffset, 0.43f, -0.2f),
                rear + new Vector3(rideOffset, 0f, 0f), 0.034f, Steel, true);
            Tube(root, "FootPeg" + side, new Vector3(rideOffset, 0.45f, -0.19f),
                new Vector3(side * 0.27f, 0.45f, -0.19f), 0.017f, Steel, true);
            Pivot(root, side < 0 ? "LeftFootrest" : "RightFootrest",
                new Vector3(side * 0.22f, 0.468f, -0.19f));

            Vector3 upperStart = head + new Vector3(side * 0.095f, off ? -0.035f : -0.035f, 0f);
            Vector3 wheelEnd = front + new Vector3(side * 0.095f, 0f, 0f);
            // Each fork leg is split at its midpoint, or at 0.56 of the way down when offroad. It
            // is drawn as a thinner upper stanchion and a thicker steel lower leg.
            Vector3 stanchionEnd = Vector3.Lerp(upperStart, wheelEnd, off ? 0.56f : 0.5f);
            Tube(steer, "ForkUpper" + side, upperStart - head, stanchionEnd - head,
                0.024f, off ? Chrome : new Color(0.68f, 0.52f, 0.19f), true);
            Tube(steer, "ForkLower" + side, stanchionEnd - head,
                wheelEnd - head, 0.034f, Steel, true);
        }
        // The triple clamps are given directly in steer space. The upper one is at -0.035, the
        // same height the fork legs start from.
        Tube(steer, "UpperTripleClamp", new Vector3(-0.115f, -0.035f, 0f),
            new Vector3(0.115f, -0.035f, 0f), 0.028f, Steel, true);
        Tube(steer, "LowerTripleClamp", new Vector3(-0.115f, -0.18f, 0.055f),
            new Vector3(0.115f, -0.18f, 0.055f), 0.025f, Steel, true);

        Ellipsoid(root, "FuelTank", new Vector3(0f, off ? 0.84f : 0.87f, 0.08f),
            off ? new Vector3(0.29f, 0.29f, 0.43f) : new Vector3(0.37f, 0.28f, 0.48f), paint);
        Disc(root, "FuelCap", new Vector3(0f, off ? 0.981f : 1.008f, 0.08f), 0.032f, 0.005f,
            Chrome, new Vector3(0f, 0f, -90f));
        Tube(root, "SeatBase", seatRear, seatFront, off ? 0.073f : 0.065f, Black);
        Ellipsoid(root, "Saddle", new Vector3(0f, spec.SeatHeight - 0.0325f, -0.31f),
            off ? new Vector3(0.19f, 0.065f, 0.59f) : new Vector3(0.26f, 0.065f, 0.39f), Black);
        Pivot(root, "RiderSeat", new Vector3(0f, spec.SeatHeight + 0.06f, -0.31f));

        Box(root, "EngineBlock", new Vector3(0f, 0.52f, -0.035f),
            new Vector3(0.27f, 0.25f, 0.31f), Steel);
        Ellipsoid(root, "EngineCase", new Vector3(0f, 0.43f, -0.14f),
            new Vector3(0.32f, 0.21f, 0.27f), Steel);
        // Six fins are stacked 0.027 apart starting at 0.48, so the top fin is at 0.615.
        for (int index = 0; index < 6; index++)
            Box(root, "CoolingFin" + index, new Vector3(0f, 0.48f + index * 0.027f, 0.015f),
                new Vector3(0.30f, 0.009f, 0.245f), Chrome);
        Disc(root, "ClutchCover", new Vector3(0.171f, 0.44f, -0.12f), 0.094f, 0.018f, Chrome);
        Disc(root, "AlternatorCover", new Vector3(-0.168f, 0.46f, -0.11f), 0.088f, 0.018f, Black);
        Tube(root, "ExhaustHeader", new Vector3(0.14f, 0.55f, 0.17f),
            new Vector3(0.20f, 0.38f, 0.22f), 0.025f, Chrome, true);
        // The pipe starts exactly where the header ends at (0.20, 0.38, 0.22), and the muffler
        // overlaps the pipe's rear end. The exhaust therefore reads as one run on the +x side.
        Tube(root, "ExhaustPipe", new Vector3(0.20f, 0.38f, 0.22f),
            new Vector3(0.20f, off ? 0.71f : 0.46f, -0.36f), 0.023f, Chrome, true);
        Tube(root, "Muffler", new Vector3(0.20f, off ? 0.71f : 0.46f, -0.32f),
            new Vector3(0.20f, off ? 0.77f : 0.54f, -0.69f), off ? 0.048f : 0.063f, Steel, true);
        Disc(root, "ExhaustOutlet", new Vector3(0.20f, off ? 0.779f : 0.55f, -0.70f),
            off ? 0.036f : 0.047f, 0.006f, Black, new Vector3(0f, 90f, 0f));

        Tube(root, "RearMonoshock", new Vector3(0f, 0.49f, -0.30f),
            new Vector3(0f, off ? 0.75f : 0.75f, -0.16f), 0.028f, Chrome, true);
        // Each spring coil steps 0.028 up and 0.015 back. That is the same slope as the monoshock,
        // which rises 0.26 over 0.14, so the coils follow the shock's line.
        for (int index = 0; index < 6; index++)
            Ellipsoid(root, "ShockSpring" + index,
                new Vector3(0f, 0.55f + index * 0.028f, -0.267f + index * 0.015f),
                new Vector3(0.071f, 0.013f, 0.071f), paint);
        Disc(root, "RearSprocket", rear + new Vector3(0.114f, 0f, 0f), 0.10f, 0.012f, Chrome);
        // The chain leaves the sprocket 0.089 above and below the axle and runs forward to the
        // engine, on the same x as the sprocket.
        Tube(root, "DriveChainUpper", rear + new Vector3(0.117f, 0.089f, 0f),
            new Vector3(0.117f, 0.47f, -0.16f), 0.007f, Black);
        Tube(root, "DriveChainLower", rear + new Vector3(0.117f, -0.089f, 0f),
            new Vector3(0.117f, 0.37f, -0.16f), 0.007f, Black);
        Box(root, "RearBrakeCaliper", rear + new Vector3(-0.100f, 0.11f, 0.04f),
            new Vector3(0.055f, 0.092f, 0.065f), Black);
        Box(steer, "FrontBrakeCaliper", front + new Vector3(-0.097f, 0.11f, -0.04f) - head,
            new Vector3(0.055f, 0.09f, 0.065f), Black);

        // The handlebar centre is placed relative to head: higher when offroad and 0.095 behind
        // it. It is converted back to steer space by subtracting head.
        Vector3 handlebarCenter = head + new Vector3(0f, off ? 0.085f : 0.025f, -0.095f);
        Tube(steer, "Handlebar", handlebarCenter + new Vector3(-0.32f, 0f, 0f) - head,
            handlebarCenter + new Vector3(0.32f, 0f, 0f) - head, 0.017f, Chrome, true);
        for (int side = -1; side <= 1; side += 2)
        {
            Tube(steer, "Grip" + side, handlebarCenter + new Vector3(side * 0.22f, 0f, 0f) - head,
                handlebarCenter + new Vector3(side * 0.34f, 0f, -0.01f) - head, 0.022f, Black);
            Pivot(steer, side < 0 ? "LeftGrip" : "RightGrip",
                handlebarCenter + new Vector3(side * 0.28f, 0f, -0.005f) - head);
            // The levers are yawed 12 degrees in opposite directions on each side, so the pair is
            // mirrored.
            Box(steer, "Lever" + side,
                handlebarCenter + new Vector3(side * 0.255f, -0.014f, 0.055f) - head,
                new Vector3(0.11f, 0.012f, 0.028f), Chrome, new Vector3(0f, side * 12f, 0f));
            if (off)
            {
                Box(steer, "HandGuard" + side,
                    handlebarCenter + new Vector3(side * 0.28f, 0f, 0.092f) - head,
                    new Vector3(0.18f, 0.056f, 0.048f), paint);
            }
            else
            {
                Vector3 mirrorEnd = handlebarCenter + new Vector3(side * 0.28f, 0.19f, 0.005f);
                Tube(steer, "MirrorStem" + side, handlebarCenter + new Vector3(side * 0.21f, 0f, 0.03f) - head,
                    mirrorEnd - head, 0.009f, Black);
                Ellipsoid(steer, "MirrorHousing" + side, mirrorEnd - head,
                    new Vector3(0.113f, 0.077f, 0.035f), Black);
            }
        }
        // The cluster and its display share the same 20-degree tilt, and the display sits just
        // above the cluster's face.
        Box(steer, "InstrumentCluster", handlebarCenter + new Vector3(0f, -0.02f, 0.09f) - head,
            new Vector3(0.12f, 0.049f, 0.07f), Black, new Vector3(20f, 0f, 0f));
        Box(steer, "InstrumentDisplay", handlebarCenter + new Vector3(0f, 0.004f, 0.084f) - head,
            new Vector3(0.083f, 0.003f, 0.042f), new Color(0.09f, 0.42f, 0.49f), new Vector3(20f, 0f, 0f));

        // Offroad motorcycles get number plates, high fenders and side panels. Road motorcycles
        // get a fairing, headlights, indicators, a windscreen, a tail cowl and a hugger.
        if (off)
        {
            Box(steer, "FrontNumberPlate", new Vector3(0f, -0.1f, 0.115f),
                new Vector3(0.245f, 0.24f, 0.025f), paint, new Vector3(-12f, 0f, 0f));
            Box(steer, "NumberPlateInset", new Vector3(0f, -0.1f, 0.132f),
                new Vector3(0.17f, 0.13f, 0.006f),
                new Color(0.9f, 0.91f, 0.89f), new Vector3(-12f, 0f, 0f));
            Fender(steer, "HighFrontFender", front + new Vector3(0f, 0.42f, 0.02f) - head,
                0.21f, 0.55f, paint);
            Fender(root, "RearFender", new Vector3(0f, 0.89f, -0.64f), 0.20f, 0.54f, paint);
            for (int side = -1; side <= 1; side += 2)
                Box(root, "SideNumberPanel" + side, new Vector3(side * 0.122f, 0.76f, -0.39f),
                    new Vector3(0.028f, 0.23f, 0.37f), paint, new Vector3(-10f, 0f, side * 8f));
        }
        else
        {
            Ellipsoid(root, "FrontFairing", new Vector3(0f, 0.80f, 0.43f),
                new Vector3(0.40f, 0.39f, 0.38f), paint, new Vector3(-13f, 0f, 0f));
            Box(root, "FairingChin", new Vector3(0f, 0.61f, 0.29f),
                new Vector3(0.31f, 0.15f, 0.42f), paint, new Vector3(-12f, 0f, 0f));
            for (int side = -1; side <= 1; side += 2)
            {
                Box(root, "FairingVent" + side, new Vector3(side * 0.185f, 0.72f, 0.26f),
                    new Vector3(0.013f, 0.11f, 0.15f), Black, new Vector3(-18f, 0f, 0f));
                Ellipsoid(root, "Headlight" + side, new Vector3(side * 0.092f, 0.87f, 0.598f),
                    new Vector3(0.115f, 0.073f, 0.028f), Lens, new Vector3(0f, 0f, side * 12f));
                Ellipsoid(root, "FrontIndicator" + side, new Vector3(side * 0.224f, 0.79f, 0.45f),
                    new Vector3(0.044f, 0.031f, 0.056f), new Color(1f, 0.54f, 0.035f));
            }
            Ellipsoid(root, "Windscreen", new Vector3(0f, 1.036f, 0.45f),
                new Vector3(0.28f, 0.27f, 0.04f), new Color(0.14f, 0.25f, 0.29f),
                new Vector3(-24f, 0f, 0f));
            Fender(steer, "FrontFender", front + new Vector3(0f, 0.365f, 0f) - head,
                0.20f, 0.39f, paint);
            Ellipsoid(root, "TailCowl", new Vector3(0f, 0.84f, -0.55f),
                new Vector3(0.28f, 0.15f, 0.35f), paint, new Vector3(-10f, 0f, 0f));
            Fender(root, "RearHugger", rear + new Vector3(0f, 0.365f, 0.05f),
                0.21f, 0.40f, Black);
        }
        Box(root, "Taillight", new Vector3(0f, off ? 0.88f : 0.86f, -0.795f),
            new Vector3(0.12f, 0.036f, 0.022f), Tail);
        Box(root, "LicenseBracket", new Vector3(0f, off ? 0.77f : 0.74f, -0.77f),
            new Vector3(0.14f, 0.10f, 0.018f), Black, new Vector3(15f, 0f, 0f));
    }

    /// <summary>
    /// A fender is an ellipsoid flattened to 0.037 in height, with the given width and length.
    /// </summary>
    private static void Fender(Transform parent, string name, Vector3 position,
        float width, float length, Color color)
        => Ellipsoid(parent, name, position, new Vector3(width, 0.037f, length), color);

    /// <summary>
    /// Creates an empty GameObject placed in the parent's local space. SetParent with
    /// worldPositionStays false keeps the local values as set. The identity rotation and unit scale
    /// are what let callers convert root points to steer space by subtracting head.
    /// </summary>
    private static GameObject Pivot(Transform parent, string name, Vector3 position)
    {
        GameObject pivot = new(name);
        pivot.transform.SetParent(parent, false);
        pivot.transform.localPosition = position;
        pivot.transform.localRotation = Quaternion.identity;
        pivot.transform.localScale = Vector3.one;
        if (parent != null) pivot.layer = parent.gameObject.layer;
        return pivot;
    }

    /// <summary>
    /// Creates a Unity primitive with the given local placement and a cached material. The collider
    /// CreatePrimitive adds is disabled at once and then destroyed, because Destroy is deferred and
    /// the part should never collide.
    /// </summary>
    private static GameObject Part(Transform parent, string name, PrimitiveType type,
        Vector3 position, Vector3 scale, Color color, Vector3 rotation, bool metal = false)
    {
        GameObject part = GameObject.CreatePrimitive(type);
        part.name = name;
        part.layer = parent.gameObject.layer;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localRotation = Quaternion.Euler(rotation);
        part.transform.localScale = scale;
        Collider? collider = part.GetComponent<Collider>();
        if (collider != null)
        {
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
        }
        Renderer renderer = part.GetComponent<Renderer>();
        renderer.sharedMaterial = MaterialFor(color, metal);
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
        return part;
    }

    private static void Box(Transform parent, string name, Vector3 position, Vector3 scale,
        Color color, Vector3 rotation = default)
        => Part(parent, name, PrimitiveType.Cube, position, scale, color, rotation);

    private static void Ellipsoid(Transform parent, string name, Vector3 position,
        Vector3 scale, Color color, Vector3 rotation = default)
        => Part(parent, name, PrimitiveType.Sphere, position, scale, color, rotation);

    /// <summary>
    /// Unity's cylinder primitive is 2 units tall with a diameter of 1. Scale radius * 2 gives the
    /// disc its radius and width * 0.5 gives a total thickness of width. The fixed 90-degree turn
    /// about z lays the axis along x, and the caller's rotation is applied after it. Discs are
    /// always marked metal.
    /// </summary>
    private static void Disc(Transform parent, string name, Vector3 position,
        float radius, float width, Color color, Vector3 rotation = default)
        => Part(parent, name, PrimitiveType.Cylinder, position,
            new Vector3(radius * 2f, width * 0.5f, radius * 2f), color,
            Vector3.zero, true).transform.localRotation =
            Quaternion.Euler(rotation) * Quaternion.Euler(0f, 0f, 90f);

    /// <summary>
    /// Draws a cylinder from a to b. For a = (0,0,0) and b = (0,0,1): centre (0,0,0.5), y scale 0.5
    /// (half of the 1.0 length, since the primitive is 2 tall), and FromToRotation turns local up
    /// onto +z.
    /// </summary>
    private static void Tube(Transform parent, string name, Vector3 a, Vector3 b,
        float radius, Color color, bool metal = false)
    {
        Vector3 center = (a + b) * 0.5f;
        Vector3 direction = b - a;
        Part(parent, name, PrimitiveType.Cylinder, center,
            new Vector3(radius * 2f, direction.magnitude * 0.5f, radius * 2f),
            color, Vector3.zero, metal)
            .transform.localRotation = Quaternion.FromToRotation(Vector3.up, direction.normalized);
    }

    /// <summary>
    /// Builds a torus around the x axis with ring radius major. Its cross-section is an ellipse:
    /// radial in the wheel plane and axle along x. The mesh has 41 by 11 vertices (451) and 2400
    /// triangle indices; the first and last rows repeat so UVs can wrap. It is cached by size, and
    /// a new part with a MeshRenderer is made for each call.
    /// </summary>
    private static void Torus(Transform parent, string name, Vector3 position,
        float major, float radial, float axle, Color color, bool metal = false)
    {
        const int MajorSegments = 40;
        const int MinorSegments = 10;
        // The key rounds sizes to four decimals, so sizes that differ by less than that share one
        // mesh.
        string key = major.ToString("F4", CultureInfo.InvariantCulture) + ":" +
            radial.ToString("F4", CultureInfo.InvariantCulture) + ":" +
            axle.ToString("F4", CultureInfo.InvariantCulture);
        if (!Meshes.TryGetValue(key, out Mesh? mesh) || mesh == null)
        {
            Vector3[] vertices = new Vector3[(MajorSegments + 1) * (MinorSegments + 1)];
            Vector3[] normals = new Vector3[vertices.Length];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[MajorSegments * MinorSegments * 6];
            for (int a = 0; a <= MajorSegments; a++)
            {
                float angle = a * Mathf.PI * 2f / MajorSegments;
                for (int b = 0; b <= MinorSegments; b++)
                {
                    float minor = b * Mathf.PI * 2f / MinorSegments;
                    // The distance from the x axis at this point on the cross-section ranges from
                    // major - radial to major + radial.
                    float ring = major + Mathf.Cos(minor) * radial;
                    int index = a * (MinorSegments + 1) + b;
                    vertices[index] = new Vector3(Mathf.Sin(minor) * axle,
                        Mathf.Cos(angle) * ring, Mathf.Sin(angle) * ring);
                    // Dividing by axle and radial gives the gradient of the elliptical
                    // cross-section. The normals stay perpendicular to the surface when axle and
                    // radial differ.
                    normals[index] = new Vector3(Mathf.Sin(minor) / axle,
                        Mathf.Cos(angle) * Mathf.Cos(minor) / radial,
                        Mathf.Sin(angle) * Mathf.Cos(minor) / radial).normalized;
                    uvs[index] = new Vector2(a / (float)MajorSegments, b / (float)MinorSegments);
                    if (a < MajorSegments && b < MinorSegments)
                    {
                        // next is the same cross-section vertex on the following ring. Each quad
                        // between the two rings becomes two triangles.
                        int next = index + MinorSegments + 1;
                        int triangle = (a * MinorSegments + b) * 6;
                        triangles[triangle] = index;
                        triangles[triangle + 1] = next;
                        triangles[triangle + 2] = index + 1;
                        triangles[triangle + 3] = index + 1;
                        triangles[triangle + 4] = next;
                        triangles[triangle + 5] = next + 1;
                    }
                }
            }
            mesh = new Mesh();
            mesh.name = "BikePackTorus_" + key;
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            Meshes[key] = mesh;
        }
        // Unlike Part, this builds the renderer by hand on an empty pivot, so there is no collider
        // to remove.
        GameObject part = Pivot(parent, name, position);
        part.AddComponent(Il2CppType.Of<MeshFilter>()).Cast<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = part.AddComponent(Il2CppType.Of<MeshRenderer>()).Cast<MeshRenderer>();
        renderer.sharedMaterial = MaterialFor(color, metal);
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
    }

    /// <summary>
    /// Returns one shared material per RGBA hex and finish. Shaders are tried in order until one is
    /// found: URP Lit, then Standard, then Unlit/Color, then Sprites/Default. Each property is set
    /// only if the chosen shader has it: _BaseColor or _Color for colour, and _Smoothness or
    /// _Glossiness for shine.
    /// </summary>
    private static Material MaterialFor(Color color, bool metal)
    {
        // The hex string uses 8 bits per channel. Colours that round to the same bytes therefore
        // share one material.
        string key = ColorUtility.ToHtmlStringRGBA(color) + (metal ? "_metal" : "_matte");
        if (Materials.TryGetValue(key, out Material? material) && material != null) return material;
        Shader? shader = Shader.Find("Universal Render Pipeline/Lit");
        shader ??= Shader.Find("Standard");
        shader ??= Shader.Find("Unlit/Color");
        shader ??= Shader.Find("Sprites/Default");
        material = new Material(shader);
        material.name = "BikePack_" + key;
        material.hideFlags = HideFlags.HideAndDontSave;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal ? 0.65f : 0.02f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", metal ? 0.45f : 0.19f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", metal ? 0.45f : 0.19f);
        Materials[key] = material;
        return material;
    }

    /// <summary>
    /// Draws the icon once per spec Id and reuses the cached sprite while it still exists. Shapes
    /// are drawn in order and later ones overwrite earlier pixels. SetPixels32 treats row 0 as the
    /// bottom, so y here grows upward: the wheels at y = 64 sit low and the accent stripe near y =
    /// 177 sits at the top.
    /// </summary>
    internal static Sprite? Icon(BikeSpec spec)
    {
        if (Icons.TryGetValue(spec.Id, out Sprite? cached) && cached != null) return cached;
        Color32[] pixels = new Color32[IconSize * IconSize];
        Color32 background = new(22, 28, 34, 255);
        Color32 panel = new(30, 38, 45, 255);
        Color32 accent = spec.Color;
        Color32 metal = new(173, 191, 202, 255);
        Color32 frameDark = new(10, 14, 18, 255);
        Color32 light = new(226, 235, 235, 255);
        FillRect(pixels, 0, 0, IconSize, IconSize, background);
        // The panel leaves an 8-pixel border of background on every side (176 pixels across).
        // Accent stripes are then drawn along its top and bottom.
        FillRect(pixels, 8, 8, IconSize - 16, IconSize - 16, panel);
        FillRect(pixels, 8, IconSize - 15, IconSize - 16, 7, accent);
        FillRect(pixels, 8, 8, IconSize - 16, 4, accent);
        Line(pixels, 22, 36, IconSize - 20, 36, 2, new Color32(58, 70, 79, 255));

        // The wheel centres are about 105 to 108 pixels apart at height 64. The bike outline is
        // drawn with lines between these centres and the fixed points below.
        int rearX = spec.IsMotorcycle ? 41 : 44;
        int frontX = spec.IsMotorcycle ? 149 : 146;
        int centerY = 64;
        int radius = spec.IsMotorcycle ? 27 : 26;
        IconWheel(pixels, rearX, centerY, radius, spec, panel, frameDark, metal);
        IconWheel(pixels, frontX, centerY, radius, spec, panel, frameDark, metal);

        if (!spec.IsMotorcycle)
        {
            int seatX = 89, seatY = 66;
            int bottomX = 75, bottomY = 118;
            int pedalX = 125, pedalY = 121;
            Line(pixels, rearX, centerY, bottomX, bottomY, 3, accent);
            Line(pixels, rearX, centerY, seatX, seatY, 3, accent);
            Line(pixels, seatX, seatY, bottomX, bottomY, 4, accent);
            Line(pixels, bottomX, bottomY, pedalX, pedalY, 4, accent);
            Line(pixels, pedalX, pedalY, seatX, seatY, 5, accent);
            Line(pixels, pedalX, pedalY, frontX, centerY, spec.IsOffroad ? 5 : 3, metal);
            Line(pixels, bottomX, bottomY, 72, 132, 3, metal);
            Line(pixels, 62, 134, 83, 134, 5, frameDark);
            Line(pixels, pedalX, pedalY, 125, 133, 3, metal);
            if (spec.IsOffroad)
            {
                Line(pixels, 114, 136, 140, 136, 4, metal);
                Line(pixels, 133, 136, 145, 133, 5, frameDark);
                Line(pixels, 108, 87, 127, 116, 6, frameDark);
            }
            else
            {
                Line(pixels, 125, 133, 142, 133, 3, frameDark);
                Line(pixels, 142, 133, 150, 124, 3, frameDark);
                Line(pixels, 150, 124, 144, 115, 3, frameDark);
                Line(pixels, 144, 115, 133, 115, 3, frameDark);
                Line(pixels, 99, 88, 91, 107, 6, metal);
            }
            Ring(pixels, seatX, seatY, 10, 2, metal);
            Line(pixels, seatX, seatY, 92, 54, 3, metal);
            Line(pixels, 88, 54, 99, 54, 3, frameDark);
            Line(pixels, rearX, centerY + 5, seatX, seatY + 9, 1, metal);
            Line(pixels, rearX, centerY - 5, seatX, seatY - 9, 1, metal);
        }
        else
        {
            Line(pixels, rearX, centerY, 85, 79, 6, metal);
            Line(pixels, 84, 79, 116, 127, 5, accent);
            Line(pixels, 114, 129, frontX, centerY, 6, metal);
            Line(pixels, 73, 113, 108, 126, 5, metal);
            FillRect(pixels, 77, 75, 30, 28, metal);
            Circle(pixels, 83, 75, 13, frameDark);
            Ring(pixels, 83, 75, 10, 2, metal);
            for (int index = 0; index < 5; index++)
                Line(pixels, 81, 82 + index * 4, 106, 82 + index * 4, 1, frameDark);
            Ellipse(pixels, 103, 122, spec.IsOffroad ? 19 : 24, 15, accent);
            Line(pixels, 57, spec.IsOffroad ? 128 : 124, 86, 120, 8, frameDark);
            Line(pixels, 115, 132, 126, 143, 4, metal);
            Line(pixels, 116, 143, 138, 143, 5, frameDark);
            Line(pixels, 106, 90, 111, 68, 4, metal);
            Line(pixels, 111, 68, 59, spec.IsOffroad ? 107 : 77, 5, metal);
            Line(pixels, 57, spec.IsOffroad ? 107 : 77, 37, spec.IsOffroad ? 114 : 84, 8, frameDark);
            if (spec.IsOffroad)
            {
                Line(pixels, 125, 107, 169, 104, 5, accent);
                Line(pixels, 28, 126, 60, 128, 5, accent);
                Quad(pixels, 49, 122, 81, 117, 73, 97, 48, 101, accent);
                Quad(pixels, 126, 135, 141, 133, 146, 114, 130, 114, accent);
                FillRect(pixels, 131, 119, 10, 10, light);
                Line(pixels, 126, 145, 142, 145, 5, accent);
            }
            else
            {
                Quad(pixels, 111, 130, 138, 125, 147, 106, 116, 93, accent);
                Quad(pixels, 112, 111, 132, 105, 126, 78, 107, 83, accent);
                Quad(pixels, 122, 132, 131, 148, 142, 137, 138, 125, new Color32(81, 121, 140, 255));
                Line(pixels, 136, 121, 146, 117, 4, light);
                Line(pixels, 38, 122, 59, 127, 9, accent);
                Line(pixels, 131, 96, 159, 92, 4, accent);
                Line(pixels, 116, 109, 128, 103, 3, frameDark);
            }
            Line(pixels, 77, 75, 77, 63, 3, metal);
            Line(pixels, 71, 63, 84, 63, 3, frameDark);
            FillRect(pixels, 29, 121, 7, 4, new Color32(229, 57, 51, 255));
        }
        // A corner badge marks the variant: two accent triangles for offroad, or one accent line
        // with two light dashes otherwise.
        if (spec.IsOffroad)
        {
            Triangle(pixels, 18, 20, 27, 33, 36, 20, accent);
            Triangle(pixels, 30, 20, 42, 37, 54, 20, accent);
        }
        else
        {
            Line(pixels, 19, 23, 53, 23, 3, accent);
            Line(pixels, 25, 29, 33, 29, 2, light);
            Line(pixels, 40, 29, 48, 29, 2, light);
        }

        // The texture is RGBA32 with no mipmaps. Apply(false, true) uploads the pixels and drops
        // the CPU-side copy, making the texture non-readable afterwards. The sprite covers the
        // whole texture with a centred pivot.
        Texture2D texture = new(IconSize, IconSize, TextureFormat.RGBA32, false);
        texture.name = spec.Id + "_IconTexture";
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.SetPixels32(new Il2CppStructArray<Color32>(pixels));
        texture.Apply(false, true);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize),
            new Vector2(0.5f, 0.5f), IconSize);
        sprite.name = spec.Id + "_Icon";
        sprite.hideFlags = HideFlags.HideAndDontSave;
        Icons[spec.Id] = sprite;
        return sprite;
    }

    /// <summary>
    /// Fills a rubber disc and then a panel disc inside it, leaving a tire band 7, 5 or 3 pixels
    /// wide. It then draws a rim ring, 10 spokes out to radius - 7 and a hub. Offroad wheels also
    /// get 16 knobs on the outer edge. For a road bicycle with radius 26 the band is 3 pixels and
    /// the rim ring is at 24.
    /// </summary>
    private static void IconWheel(Color32[] pixels, int cx, int cy, int radius,
        BikeSpec spec, Color32 panel, Color32 rubber, Color32 metal)
    {
        Circle(pixels, cx, cy, radius, rubber);
        Circle(pixels, cx, cy, radius - (spec.IsMotorcycle ? 7 : spec.IsOffroad ? 5 : 3), panel);
        Ring(pixels, cx, cy, radius - (spec.IsMotorcycle ? 6 : spec.IsOffroad ? 4 : 2), 1, metal);
        for (int index = 0; index < 10; index++)
        {
            float angle = index * Mathf.PI * 2f / 10f;
            // The cast truncates toward zero, so spoke ends can fall a pixel short on the negative
            // side.
            int x = cx + (int)(Mathf.Cos(angle) * (radius - 7));
            int y = cy + (int)(Mathf.Sin(angle) * (radius - 7));
            Line(pixels, cx, cy, x, y, spec.IsMotorcycle && !spec.IsOffroad ? 2 : 1, metal);
        }
        Circle(pixels, cx, cy, spec.IsMotorcycle ? 4 : 3, metal);
        if (spec.IsOffroad)
        {
            for (int index = 0; index < 16; index++)
            {
                float angle = index * Mathf.PI * 2f / 16f;
                int x = cx + (int)(Mathf.Cos(angle) * radius);
                int y = cy + (int)(Mathf.Sin(angle) * radius);
                Circle(pixels, x, y, 2, rubber);
            }
        }
    }

    /// <summary>
    /// Clips the rectangle to the buffer on every side, so shapes drawn near the edges never index
    /// outside it. A zero or negative width or height draws nothing.
    /// </summary>
    private static void FillRect(Color32[] pixels, int x, int y, int width, int height, Color32 color)
    {
        for (int row = Math.Max(0, y); row < Math.Min(IconSize, y + height); row++)
            for (int column = Math.Max(0, x); column < Math.Min(IconSize, x + width); column++)
                pixels[row * IconSize + column] = color;
    }

    private static void Circle(Color32[] pixels, int cx, int cy, int radius, Color32 color)
    {
        Ellipse(pixels, cx, cy, radius, radius, color);
    }

    /// <summary>
    /// Tests x²/rx² + y²/ry² &lt;= 1 multiplied through by rx²·ry² so it stays in integers. The
    /// long casts keep the products from overflowing. For rx = ry = 2, the pixel at offset (1, 1)
    /// gives 4 + 4 &lt;= 16 and is filled.
    /// </summary>
    private static void Ellipse(Color32[] pixels, int cx, int cy, int rx, int ry, Color32 color)
    {
        for (int row = Math.Max(0, cy - ry); row <= Math.Min(IconSize - 1, cy + ry); row++)
            for (int column = Math.Max(0, cx - rx); column <= Math.Min(IconSize - 1, cx + rx); column++)
                if ((long)(column - cx) * (column - cx) * ry * ry +
                    (long)(row - cy) * (row - cy) * rx * rx <= (long)rx * rx * ry * ry)
                    pixels[row * IconSize + column] = color;
    }

    /// <summary>
    /// Fills pixels whose squared distance from the centre lies between inner² and radius². For
    /// radius 10 and thickness 2, inner is 8, so distances squared from 64 to 100 are filled. Inner
    /// is clamped at 0, so a thick ring becomes a disc.
    /// </summary>
    private static void Ring(Color32[] pixels, int cx, int cy, int radius, int thickness, Color32 color)
    {
        int inner = Math.Max(0, radius - thickness);
        for (int row = Math.Max(0, cy - radius); row <= Math.Min(IconSize - 1, cy + radius); row++)
            for (int column = Math.Max(0, cx - radius); column <= Math.Min(IconSize - 1, cx + radius); column++)
            {
                int distance = (column - cx) * (column - cx) + (row - cy) * (row - cy);
                if (distance <= radius * radius && distance >= inner * inner)
                    pixels[row * IconSize + column] = color;
            }
    }

    /// <summary>
    /// Steps once per pixel along the longer axis and stamps a width-by-width square at each
    /// rounded point. For (0,0) to (4,2) there are 4 steps and y goes 0, 0.5, 1, 1.5, 2. Math.Round
    /// sends halves to the even integer, giving rows 0, 0, 1, 2, 2. An even width sits one pixel
    /// off centre because width / 2 rounds down.
    /// </summary>
    private static void Line(Color32[] pixels, int ax, int ay, int bx, int by,
        int width, Color32 color)
    {
        int steps = Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay));
        for (int step = 0; step <= steps; step++)
        {
            float amount = steps == 0 ? 0f : step / (float)steps;
            int x = (int)Math.Round(ax + (bx - ax) * amount);
            int y = (int)Math.Round(ay + (by - ay) * amount);
            FillRect(pixels, x - width / 2, y - width / 2, width, width, color);
        }
    }

    /// <summary>
    /// Fills triangles a-b-c and a-c-d. The result matches the quad whenever the diagonal a-c lies
    /// inside it, as it does for convex corners listed in order.
    /// </summary>
    private static void Quad(Color32[] p, int ax, int ay, int bx, int by,
        int cx, int cy, int dx, int dy, Color32 color)
    {
        Triangle(p, ax, ay, bx, by, cx, cy, color);
        Triangle(p, ax, ay, cx, cy, dx, dy, color);
    }

    /// <summary>
    /// Scans the triangle's bounding box, clipped to the buffer, and tests each pixel against the
    /// three edges. A pixel is filled if all three values share a sign or are zero. Accepting both
    /// signs means either winding order works, and pixels exactly on an edge are included.
    /// </summary>
    private static void Triangle(Color32[] p, int ax, int ay, int bx, int by,
        int cx, int cy, Color32 color)
    {
        int minX = Math.Max(0, Math.Min(ax, Math.Min(bx, cx)));
        int maxX = Math.Min(IconSize - 1, Math.Max(ax, Math.Max(bx, cx)));
        int minY = Math.Max(0, Math.Min(ay, Math.Min(by, cy)));
        int maxY = Math.Min(IconSize - 1, Math.Max(ay, Math.Max(by, cy)));
        for (int row = minY; row <= maxY; row++)
            for (int column = minX; column <= maxX; column++)
            {
                int a = (column - bx) * (ay - by) - (ax - bx) * (row - by);
                int b = (column - cx) * (by - cy) - (bx - cx) * (row - cy);
                int c = (column - ax) * (cy - ay) - (cx - ax) * (row - ay);
                if ((a >= 0 && b >= 0 && c >= 0) || (a <= 0 && b <= 0 && c <= 0))
                    p[row * IconSize + column] = color;
            }
    }
}
