/*
 * Adds real Unity lights and drives the lens material colours on bike models, following the game's
 * VehicleLights controller. Configure finds lens renderers by object name, creates headlight beams
 * and one rear light, and records a State under both the vehicle id and the controller id. Apply
 * runs from the postfix on the native UpdateVisuals, from Resync and from Refresh. Refresh also
 * updates the rear-range flag and drops entries whose vehicle, model or controller has been
 * destroyed. Reset forgets everything.
 */
using System.Numerics;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;

namespace ScheduleIBikePack;

// Own the native VehicleLights -> existing bike light-model path. The controller is still the authority
// for the headlight input; this class never hides, moves, rotates, scales or replaces the visible
// lamp assembly.
internal static class BikeLights
{
    /// <summary>
    /// Keyed by the vehicle's instance id.
    /// </summary>
    private static readonly Dictionary<int, State> states = [];
    /// <summary>
    /// Holds the same State objects keyed by the controller's instance id, so the postfix can find
    /// its bike. Refresh removes entries from both maps together.
    /// </summary>
    private static readonly Dictionary<int, State> controllers = [];
    /// <summary>
    /// Reused buffer of stale keys, so states is never changed while it is being enumerated.
    /// </summary>
    private static readonly List<int> dead = [];
    private static readonly int emissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly int baseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int colorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Counts reported exceptions; only the first three are logged until Reset.
    /// </summary>
    private static int failures;

    /// <summary>
    /// The postfix runs after every native visuals update, so the values set here override the
    /// native ones.
    /// </summary>
    internal static void Initialize(Harmony harmony) => harmony.Patch(
        AccessTools.Method(typeof(VehicleLights), "UpdateVisuals"),
        postfix: new(typeof(BikeLights), nameof(AfterNativeVisuals)));

    /// <summary>
    /// Vertices is a copy of the mesh's local-space vertices for BikeLightPolicy. The three flags
    /// record which colour properties the shared material has, so SetLenses writes only those.
    /// </summary>
    private sealed class Lens
    {
        internal Renderer Renderer = null!;
        internal Transform Assembly = null!;
        internal Vector3[] Vertices = [];
        internal bool BaseColor, Color, Emission;
    }

    private sealed class State
    {
        internal LandVehicle Vehicle = null!;
        internal VehicleLights Controller = null!;
        internal Transform Model = null!;
        internal Light Rear = null!;
        internal bool RearInRange;
        /// <summary>
        /// The last output written to the lens materials. Null forces the next Apply to rewrite
        /// them.
        /// </summary>
        internal BikeLightPolicy.Output? Applied;
        internal Lens[] Heads = [];
        internal Lens[] Tails = [];
        internal OptimizedLight[] Beams = [];
        /// <summary>
        /// One block is reused for every lens of this bike.
        /// </summary>
        internal readonly MaterialPropertyBlock Block = new();
    }

    /// <summary>
    /// Searches inactive children too and matches the object name exactly. Renderers without a mesh
    /// or a material are skipped.
    /// </summary>
    private static Lens[] FindLenses(Transform model, string name)
    {
        var found = new List<Lens>();
        foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer == null || renderer.gameObject.name != name) continue;
            var filter = renderer.GetComponent<MeshFilter>();
            var material = renderer.sharedMaterial;
            if (filter == null || filter.sharedMesh == null || material == null) continue;
            var meshVertices = filter.sharedMesh.vertices;
            var vertices = new Vector3[meshVertices.Length];
            for (int i = 0; i < meshVertices.Length; i++) vertices[i] = new(meshVertices[i].x, meshVertices[i].y, meshVertices[i].z);
            found.Add(new()
            {
                Renderer = renderer,
                Assembly = renderer.transform.parent,
                Vertices = vertices,
                BaseColor = material.HasProperty(baseColorId),
                Color = material.HasProperty(colorId),
                Emission = material.HasProperty(emissionId)
            });
        }
        return [.. found];
    }

    // Follow the native light controller with beams at the custom lamps; a model without lenses gets no state.
    internal static void Configure(LandVehicle vehicle, BikeSpec spec, Transform model)
    {
        var heads = FindLenses(model, "Custom_Light");
        var tails = FindLenses(model, "Custom_TailLight");
        var controller = vehicle.lights;
        // Reads as "no lenses of either kind, or no controller".
        if (heads.Length == 0 && tails.Length == 0 || controller == null) return;
        var beams = new List<OptimizedLight>();
        // Sport bikes get two beams per head lens, at left (X<0) and right (X>0) anchors. Every
        // other style gets one beam at the centred anchor. For example, one head lens on a Sport
        // bike gives 2 beams.
        int[] sides = spec.MotorcycleStyle == MotorcycleGeometry.Style.Sport ? [-1, 1] : [0];
        foreach (var lens in heads)
            foreach (int side in sides)
            {
                var beam = Place("BikeHeadBeam", lens, BikeLightPolicy.HeadAnchor(lens.Vertices, side), model);
                beam.range = BikeLightPolicy.HeadlightDistance;
                beams.Add(beam.gameObject.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<OptimizedLight>()).Cast<OptimizedLight>());
            }
        // Stays null when there is no tail lens, so Apply checks it before use.
        Light rear = null!;
        if (tails.Length > 0)
        {
            // Only the first tail lens gets a light.
            rear = Place("BikeTailLight", tails[0], BikeLightPolicy.RearAnchor(tails[0].Vertices), model);
            rear.color = new(1f, 0.025f, 0.025f);
            rear.range = BikeLightPolicy.TailLightDistance;
        }
        var state = new State { Vehicle = vehicle, Controller = controller, Model = model, Heads = heads, Tails = tails, Beams = [.. beams], Rear = rear };
        states[vehicle.GetInstanceID()] = state;
        controllers[controller.GetInstanceID()] = state;
        // Applies the current state right away instead of waiting for the next native update.
        Resync(vehicle);
    }

    // A light at a lens anchor, on the lens' assembly so it turns with the handlebar, shining forward.
    private static Light Place(string name, Lens lens, Vector3 anchor, Transform model)
    {
        // The light is parented without keeping its world position. Its world position is then set
        // by moving the lens-local anchor through the renderer's transform, and it is aimed along
        // the model's forward axis.
        var light = new GameObject(name).AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<Light>()).Cast<Light>();
        light.transform.SetParent(lens.Assembly, false);
        light.transform.position = lens.Renderer.transform.TransformPoint(Convert(anchor));
        light.transform.rotation = UnityEngine.Quaternion.LookRotation(model.forward, model.up);
        return light;
    }

    private static void AfterNativeVisuals(VehicleLights __instance)
    {
        try
        {
            // Confirms that the stored controller is the same native object as the patched
            // instance and that the vehicle still exists. Exceptions are caught so they never
            // escape into the game's update.
            if (__instance != null && controllers.TryGetValue(__instance.GetInstanceID(), out var state) &&
                state.Controller != null && state.Controller.Pointer == __instance.Pointer && state.Vehicle != null)
                Apply(state);
        }
        catch (Exception ex) { Report(ex); }
    }

    internal static void Resync(LandVehicle vehicle)
    {
        try
        {
            if (!TryState(vehicle, out var state)) return;
            // Re-enables the controller and clears Applied so the lens colours are rewritten even
            // if the output has not changed. The beams are then told to refresh their state.
            state.Controller.enabled = true;
            state.Applied = null;
            Apply(state);
            foreach (var beam in state.Beams)
                if (beam != null) beam.UpdateLightState();
        }
        catch (Exception ex) { Report(ex); }
    }

    internal static void Refresh()
    {
        dead.Clear();
        foreach (var (key, state) in states)
        {
            // Unity's null check also catches destroyed objects, which are collected for removal.
            if (state.Vehicle == null || state.Model == null || state.Controller == null) { dead.Add(key); continue; }
            try { UpdateDistance(state); Apply(state); }
            catch (Exception ex) { Report(ex); }
        }
        foreach (var key in dead)
        {
            var state = states[key];
            // Iterates a snapshot because entries are removed from controllers during the loop.
            foreach (var (controllerKey, owner) in controllers.ToArray())
                if (ReferenceEquals(owner, state)) controllers.Remove(controllerKey);
            states.Remove(key);
        }
    }

    private static void UpdateDistance(State state)
    {
        var camera = PlayerSingleton<PlayerCamera>.Instance;
        // Without a player camera the rear light counts as out of range.
        if (camera == null) { state.RearInRange = false; return; }
        // Hysteresis: a light already in range stays in until 58, and one out of range comes in at
        // 52. Example: at 56, an in-range light stays in (56 ≤ 58) and an out-of-range light stays
        // out (56 > 52).
        float distance = BikeLightPolicy.TailLightDistance + (state.RearInRange ? 3f : -3f);
        state.RearInRange = (camera.transform.position - state.Vehicle.transform.position).sqrMagnitude <= distance * distance;
    }

    private static void Apply(State state)
    {
        bool visible = state.Vehicle.IsVisible && state.Model.gameObject.activeInHierarchy;
        var output = BikeLightPolicy.Calculate(state.Controller.HeadlightsOn, state.Vehicle.BrakesApplied,
            visible, state.RearInRange);
        // Writes only when the state differs, so unchanged beams are not touched.
        foreach (var beam in state.Beams)
            if (beam != null && beam.Enabled != output.HeadOn) beam.SetEnabled(output.HeadOn);
        if (state.Rear != null)
        {
            if (state.Rear.enabled != output.TailOn) state.Rear.enabled = output.TailOn;
            if (state.Rear.intensity != output.RearIntensity) state.Rear.intensity = output.RearIntensity;
        }
        // Beams and the rear light are updated on every call, but lens materials are updated only
        // when the output differs from the last one written.
        if (state.Applied is { } previous && previous == output) return;
        state.Applied = output;
        SetLenses(state, state.Heads, output.HeadEmission, new(0.83f, 0.94f, 1f));
        // An unlit tail lens keeps a dim red colour instead of going dark.
        SetLenses(state, state.Tails, output.TailEmission,
            output.TailEmission > 0f ? new(1f, 0.025f, 0.025f) : new(0.21f, 0.005f, 0.005f));
    }

    private static void SetLenses(State state, Lens[] lenses, float emission, Color color)
    {
        foreach (var lens in lenses)
        {
            if (lens.Renderer == null) continue;
            state.Block.Clear();
            // Loads the renderer's current overrides so that other overridden properties survive.
            // Only the colour properties the material supports are replaced.
            lens.Renderer.GetPropertyBlock(state.Block);
            if (lens.BaseColor) state.Block.SetColor(baseColorId, color);
            if (lens.Color) state.Block.SetColor(colorId, color);
            // Emission is the colour scaled by the level. For example, a brake level of 3.2 gives
            // (3.2, 0.08, 0.08).
            if (lens.Emission) state.Block.SetColor(emissionId, color * emission);
            lens.Renderer.SetPropertyBlock(state.Block);
        }
    }

    private static bool TryState(LandVehicle vehicle, out State state)
    {
        state = null!;
        // Also checks that the stored vehicle is the same native object as the one passed in.
        return vehicle != null && states.TryGetValue(vehicle.GetInstanceID(), out state!) &&
               state.Vehicle != null && state.Vehicle.Pointer == vehicle.Pointer && state.Controller != null;
    }

    private static UnityEngine.Vector3 Convert(Vector3 p) => new(p.X, p.Y, p.Z);

    private static void Report(Exception ex)
    {
        if (failures++ < 3) MelonLogger.Warning("Motorcycle lighting: " + ex.GetType().Name + ": " + ex.Message);
    }

    internal static void Reset()
    {
        states.Clear();
        controllers.Clear();
        dead.Clear();
        failures = 0;
    }
}
