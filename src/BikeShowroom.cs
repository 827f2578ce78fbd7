/*
 * Builds display-only motorcycle models, each with a stand and a price sign, on the walkway in
 * front of a loaded dealership's garage frame. TryCreate finds the garage frame, raycasts the
 * ground under each bike's wheels, and only then builds the whole display under one root. It
 * returns false while no anchor or ground is found, so a caller can retry it. Price text is queued
 * in pendingLabels until a TextMeshPro font can be found, then scaled to fit its panel through
 * labelsToFit. Every call after a build retries any queued label work, and Reset clears the
 * display together with the cached material, font and log flags.
 */
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Map;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace ScheduleIBikePack
{
    internal static class BikeShowroom
    {
        /// <summary>
        /// Sideways offsets in metres along the storefront's right axis, indexed by catalog
        /// position, so the catalog must have no more than three entries.
        /// </summary>
        private static readonly float[] RowOffsets = { -2.5f, -1.25f, 1.25f };
        /// <summary>
        /// Its child count is compared with the catalog length to decide whether the display is
        /// complete or must be rebuilt.
        /// </summary>
        private static GameObject displayRoot;
        /// <summary>
        /// Labels whose text exists but has not yet been scaled to its panel; each entry is removed
        /// once its mesh bounds are non-zero.
        /// </summary>
        private static readonly List<LabelPlacement> labelsToFit = new();
        /// <summary>
        /// Signs whose text object could not be created yet, for example because no font was
        /// loaded; kept for later calls.
        /// </summary>
        private static readonly List<PriceSign> pendingLabels = new();
        private static Material standMaterial;
        private static TMP_FontAsset labelFont;
        /// <summary>
        /// Limits sign and label warnings to one until Reset.
        /// </summary>
        private static bool signFailureReported;
        private static string lastDiagnostic;
        public static bool TryCreate()
        {
            // A complete display only needs label work retried; a root missing a child falls
            // through and is rebuilt.
            if (displayRoot != null && displayRoot.transform.childCount == BikeCatalog.All.Length)
            {
                AddPendingLabels();
                FitPriceLabels();
                return true;
            }

            var dealershipCount = 0;
            var frontGarageCount = 0;
            foreach (var dealership in Resources.FindObjectsOfTypeAll<Dealership>())
            {
                // FindObjectsOfTypeAll also returns objects that are not in a loaded scene, such
                // as prefabs; those are skipped.
                if (dealership == null || !dealership.gameObject.scene.IsValid() || !dealership.gameObject.scene.isLoaded) continue;
                ++dealershipCount;
                var garageFrame = FindFrontGarage(dealership.transform);
                if (garageFrame == null) continue;
                ++frontGarageCount;
                // GarageFrame's parent is Windows directly under Dealership; its
                // exterior +Z face is the public storefront/walkway.
                var dealerRoot = garageFrame.parent?.parent;
                if (dealerRoot == null) continue;
                // Flattening onto the horizontal plane gives a near-zero vector if the dealer
                // faces straight up or down; the check below rejects that case.
                var forward = Vector3.ProjectOnPlane(dealerRoot.forward, Vector3.up).normalized;
                var right = Vector3.Cross(Vector3.up, forward).normalized;

                if (forward.sqrMagnitude < 0.9f || right.sqrMagnitude < 0.9f)
                    continue;
                // Centre of the row, 3.30 m out from the frame, at the dealer root's height so
                // that FindGround's 1.5 m tolerance is measured from the floor.
                var center = garageFrame.position + forward * 3.30f;
                center.y = dealerRoot.position.y;

                var positions = new Vector3[BikeCatalog.All.Length];
                var rotations = new Quaternion[BikeCatalog.All.Length];
                var grounded = true;
                for (var i = 0; i < BikeCatalog.All.Length; ++i)
                {
                    var spec = BikeCatalog.All[i];
                    // Wheel contact guesses sit half a wheelbase either side of the slot; a 1.4 m
                    // wheelbase puts them 0.7 m ahead and 0.7 m behind.
                    var start = center + right * RowOffsets[i];
                    var front = start + forward * (spec.Wheelbase * 0.5f);
                    var rear = start - forward * (spec.Wheelbase * 0.5f);
                    // Both wheels of every bike must find ground, otherwise this dealership is
                    // skipped and nothing is built.
                    if (!FindGround(front, out var frontPoint, out var frontNormal)
                        || !FindGround(rear, out var rearPoint, out var rearNormal))
                    {
                        grounded = false;
                        break;
                    }

                    var vehicleForward = (frontPoint - rearPoint).normalized;
                    var vehicleUp = (frontNormal + rearNormal).normalized;
                    // Midpoint of the two contacts, raised 12 mm along the averaged normal so the
                    // model rests just above the surface.
                    positions[i] = (frontPoint + rearPoint) * 0.5f + vehicleUp * 0.012f;
                    // Local +Z points from rear to front wheel; AddStand puts the stand at -Z and
                    // AddPriceSign puts the sign at +Z.
                    rotations[i] = Quaternion.LookRotation(vehicleForward, vehicleUp);
                }
                if (!grounded)
                {
                    Diagnostic("Bike showroom is waiting for ground colliders in front of the garage.");
                    continue;
                }

                // Clears the old root and both label lists first, so queued entries from an
                // earlier display are not mixed with the new one.
                ResetDisplay();
                var root = new GameObject("ScheduleIBikePack_GarageDisplay");
                root.hideFlags = HideFlags.DontSave;
                root.transform.SetParent(dealerRoot.root, false);
                try
                {
                    for (var i = 0; i < BikeCatalog.All.Length; ++i)
                    {
                        var spec = BikeCatalog.All[i];
                        var item = new GameObject(spec.Name + " - Display Only");
                        item.hideFlags = HideFlags.DontSave;
                        item.transform.SetParent(root.transform, false);
                        item.transform.position = positions[i];
                        item.transform.rotation = rotations[i];
                        BikeVisuals.Build(item.transform, spec);
                        AddStand(item.transform, spec);
                        // A sign failure is logged once and does not stop the bike models from
                        // being built.
                        try
                        {
                            AddPriceSign(item.transform, spec);
                        }
                        catch (System.Exception exception)
                        {
                            if (!signFailureReported)
                            {
                                signFailureReported = true;
                                MelonLogger.Warning($"Bike showroom signs unavailable; display models remain visible: {exception}");
                            }
                        }
                    }
                    // Assigned only after every item exists, so the fast path at the top sees a
                    // full child count.
                    displayRoot = root;
                    AddPendingLabels();
                    FitPriceLabels();
                    Diagnostic($"Bike showroom: {BikeCatalog.All.Length} motorcycle display models outside Windows/GarageFrame, center {center}; parent={root.transform.parent.name}, active={root.activeInHierarchy}; central walkway remains open.");
                    return true;
                }
                catch
                {
                    UnityEngine.Object.Destroy(root);
                    throw;
                }
            }

            // Only the missing-anchor case is logged here; missing ground was already reported
            // inside the loop.
            if (frontGarageCount == 0)
            {
                Diagnostic($"Bike showroom anchor unavailable: sceneDealerships={dealershipCount}, frontGarageAnchors=0.");
            }
            return false;
        }

        /// <summary>
        /// Position is the local point where the label's visual centre should end up after scaling.
        /// </summary>
        private sealed record LabelPlacement(MeshRenderer Renderer, Vector3 Position);
        /// <summary>
        /// Z is the sign's local offset along the bike's forward axis.
        /// </summary>
        private sealed record PriceSign(Transform Parent, BikeSpec Spec, float Z);

        /// <summary>
        /// Tries two fixed paths first, then searches every descendant, including inactive ones,
        /// for a GarageFrame whose parent is named Windows.
        /// </summary>
        private static Transform FindFrontGarage(Transform dealer)
        {
            var frame = dealer.Find("Windows/GarageFrame")
                ?? dealer.Find("Dealership/Windows/GarageFrame");
            if (frame != null) return frame;
            foreach (var transform in dealer.GetComponentsInChildren<Transform>(true))
            {
                if (transform != null && transform.name == "GarageFrame"
                    && transform.parent != null && transform.parent.name == "Windows")
                {
                    return transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Casts from 2 m above down 5 m, covering 2 m above to 3 m below the guess, and keeps the
        /// nearest hit. Triggers, colliders with a rigidbody, surfaces steeper than a normal.y of
        /// 0.65 and hits more than 1.5 m off the guessed height are ignored. It returns false if
        /// nothing qualifies.
        /// </summary>
        private static bool FindGround(Vector3 approximate, out Vector3 point, out Vector3 normal)
        {
            point = approximate;
            normal = Vector3.up;
            var best = float.PositiveInfinity;
            foreach (var hit in Physics.RaycastAll(approximate + Vector3.up * 2f, Vector3.down, 5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.attachedRigidbody != null || hit.normal.y < 0.65f || Mathf.Abs(hit.point.y - approximate.y) > 1.5f || hit.distance >= best) continue;
                best = hit.distance;
                point = hit.point;
                normal = hit.normal;
            }
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// A base plate and two uprights 0.23 m apart, centred on the rear wheel at local Z =
        /// -wheelbase/2.
        /// </summary>
        private static void AddStand(Transform parent, BikeSpec spec)
        {
            var rear = -spec.Wheelbase * 0.5f;
            Box(parent, "Display stand foot", new Vector3(0f, 0.014f, rear), new Vector3(0.38f, 0.025f, 0.29f));
            Box(parent, "Display stand left", new Vector3(-0.115f, 0.095f, rear), new Vector3(0.027f, 0.17f, 0.21f));
            Box(parent, "Display stand right", new Vector3(0.115f, 0.095f, rear), new Vector3(0.027f, 0.17f, 0.21f));
        }

        /// <summary>
        /// The sign stands 0.35 m beyond the front wheel; its text is only queued here and is
        /// created by AddPendingLabels.
        /// </summary>
        private static void AddPriceSign(Transform parent, BikeSpec spec)
        {
            var front = spec.Wheelbase * 0.5f + 0.35f;
            Box(parent, "Price sign base", new Vector3(0f, 0.013f, front), new Vector3(0.27f, 0.024f, 0.20f));
            Box(parent, "Price sign post", new Vector3(0f, 0.255f, front), new Vector3(0.027f, 0.50f, 0.027f));
            Box(parent, "Price sign", new Vector3(0f, 0.55f, front), new Vector3(0.86f, 0.25f, 0.032f));
            pendingLabels.Add(new PriceSign(parent, spec, front));
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries; failed entries stay queued, and
        /// entries whose parent was destroyed are dropped.
        /// </summary>
        private static void AddPendingLabels()
        {
            if (pendingLabels.Count == 0) return;
            var font = GetLabelFont();
            if (font == null)
            {
                if (!signFailureReported)
                {
                    signFailureReported = true;
                    MelonLogger.Warning("Bike showroom labels are waiting for a native TMP font asset; display models remain visible.");
                }
                return;
            }
            for (var i = pendingLabels.Count - 1; i >= 0; --i)
            {
                var pending = pendingLabels[i];
                if (pending.Parent == null)
                {
                    pendingLabels.RemoveAt(i);
                    continue;
                }
                try
                {
                    AddPriceLabel(pending.Parent, pending.Spec, pending.Z, font);
                    pendingLabels.RemoveAt(i);
                }
                catch (System.Exception exception)
                {
                    if (!signFailureReported)
                    {
                        signFailureReported = true;
                        MelonLogger.Warning($"Bike showroom text setup will retry; display models remain visible: {exception}");
                    }
                }
            }
        }

        /// <summary>
        /// The label sits 0.018 m past the panel centre. The panel is 0.032 m thick, so the text
        /// floats 2 mm in front of its +Z face.
        /// </summary>
        private static void AddPriceLabel(Transform parent, BikeSpec spec, float z, TMP_FontAsset font)
        {
            var label = new GameObject("Bike name and price");
            label.hideFlags = HideFlags.DontSave;
            label.transform.SetParent(parent, false);
            label.transform.localPosition = new Vector3(0f, 0.55f, z + 0.018f);
            // Turn the label 180 degrees so its TextMeshPro front shader
            // faces the walkway side.
            label.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            try
            {
                // Under IL2CPP the component is added by its Il2CppType and cast back to the
                // managed wrapper.
                var text = label.AddComponent(Il2CppType.Of<TextMeshPro>()).Cast<TextMeshPro>();
                text.font = font;
                text.fontSharedMaterial = font.material;
                text.fontSize = 4f;
                text.enableAutoSizing = false;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Overflow;
                text.alignment = TextAlignmentOptions.Center;
                text.color = new Color(0.96f, 0.97f, 0.98f);
                text.richText = false;
                text.isOverlay = false;
                text.margin = Vector4.zero;
                // Leave headroom for descenders and the decorative script.
                text.rectTransform.sizeDelta = new Vector2(10f, 3f);
                // Invariant N0 formatting gives the same text in every locale; for example, 12500
                // becomes "$12,500".
                text.text = spec.Name + "\n$" + spec.Price.ToString("N0", CultureInfo.InvariantCulture);
                // Builds the mesh now, so renderer bounds are available when FitPriceLabels runs.
                text.ForceMeshUpdate(true, true);
                var renderer = text.renderer.Cast<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                labelsToFit.Add(new LabelPlacement(renderer, label.transform.localPosition));
            }
            catch
            {
                UnityEngine.Object.Destroy(label);
                throw;
            }
        }

        /// <summary>
        /// Scales each label to fit a 0.76 by 0.20 area inside the 0.86 by 0.25 panel and never
        /// enlarges it. Bounds of 3.8 by 0.8 give min(1, 0.2, 0.25) = 0.2.
        /// </summary>
        private static void FitPriceLabels()
        {
            for (var i = labelsToFit.Count - 1; i >= 0; --i)
            {
                var placement = labelsToFit[i];
                var renderer = placement.Renderer;
                if (renderer == null)
                {
                    labelsToFit.RemoveAt(i);
                    continue;
                }
                var bounds = renderer.localBounds;
                // Empty bounds mean the text mesh is not built yet; the entry stays for a later
                // call.
                if (bounds.size.x <= 0.0001f || bounds.size.y <= 0.0001f) continue;
                var fit = Mathf.Min(1f, Mathf.Min(0.76f / bounds.size.x, 0.20f / bounds.size.y));
                var transform = renderer.transform;
                transform.localScale = Vector3.one * fit;
                // Moves the label so its scaled, rotated bounds centre lands on the recorded
                // position instead of its pivot.
                transform.localPosition = placement.Position - transform.localRotation * (bounds.center * fit);
                labelsToFit.RemoveAt(i);
            }
        }

        /// <summary>
        /// A cached font is reused while its material exists. Otherwise it tries the TMP default
        /// font, then the font of any loaded TextMeshPro, then any loaded font asset with a
        /// material. Null means labels wait for a later call.
        /// </summary>
        private static TMP_FontAsset GetLabelFont()
        {
            if (labelFont != null && labelFont.material != null) return labelFont;
            try
            {
                labelFont = TMP_Settings.defaultFontAsset;
                if (labelFont != null && labelFont.material != null) return labelFont;
            }
            catch
            {
                // TMP settings may not be initialized yet. Fall through to
                // loaded assets.
            }
            foreach (var text in Resources.FindObjectsOfTypeAll(Il2CppType.Of<TextMeshPro>()))
            {
                var font = text?.TryCast<TextMeshPro>()?.font;
                if (font != null && font.material != null)
                {
                    labelFont = font;
                    return labelFont;
                }
            }
            foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.Of<TMP_FontAsset>()))
            {
                var font = asset?.TryCast<TMP_FontAsset>();
                if (font != null && font.material != null)
                {
                    labelFont = font;
                    return labelFont;
                }
            }
            return null;
        }

        /// <summary>
        /// Every stand and sign part is a cube primitive with its collider removed, so the display
        /// does not block anything.
        /// </summary>
        private static void Box(Transform parent, string name, Vector3 position, Vector3 size)
        {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.hideFlags = HideFlags.DontSave;
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.transform.localScale = size;
            var collider = box.GetComponent<Collider>();
            if (collider != null)
            {
                // Destroy takes effect only at the end of the frame; disabling the collider
                // removes it from physics at once.
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            box.GetComponent<Renderer>().sharedMaterial = GetStandMaterial();
        }

        /// <summary>
        /// Shared by every box and created once, with a fallback chain of shaders; Reset destroys
        /// it explicitly.
        /// </summary>
        private static Material GetStandMaterial()
        {
            if (standMaterial != null) return standMaterial;
            standMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color"));
            standMaterial.name = "BikePack_DisplayStand";
            standMaterial.hideFlags = HideFlags.HideAndDontSave;
            var color = new Color(0.055f, 0.065f, 0.075f);
            // The colour is set under both property names because Universal Render Pipeline Lit
            // reads _BaseColor and the other shaders read _Color.
            if (standMaterial.HasProperty("_BaseColor")) standMaterial.SetColor("_BaseColor", color);
            if (standMaterial.HasProperty("_Color")) standMaterial.SetColor("_Color", color);
            return standMaterial;
        }

        private static void Diagnostic(string message)
        {
            // Only a message that repeats the one before it is suppressed; messages that alternate
            // are each logged.
            if (lastDiagnostic == message) return;
            lastDiagnostic = message;
            MelonLogger.Msg(message);
        }

        /// <summary>
        /// Cached material, font and log flags are kept, so a rebuild reuses them.
        /// </summary>
        private static void ResetDisplay()
        {
            if (displayRoot != null) UnityEngine.Object.Destroy(displayRoot);
            displayRoot = null;
            labelsToFit.Clear();
            pendingLabels.Clear();
        }

        /// <summary>
        /// Also drops the caches and the one-time flags, so warnings and diagnostics can be logged
        /// again after it.
        /// </summary>
        public static void Reset()
        {
            ResetDisplay();
            if (standMaterial != null) UnityEngine.Object.Destroy(standMaterial);
            standMaterial = null;
            labelFont = null;
            signFailureReported = false;
            lastDiagnostic = null;
        }
    }
}
