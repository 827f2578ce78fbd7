/*
 * Repaints motorcycle models by overriding colour properties on material slots named
 * PaintMaterialName, using per-renderer property blocks keyed by vehicle instance ID. Configure
 * registers a bike's paintable slots in the shared states dictionary. Harmony postfixes on the
 * vehicle's colour, load, owned-colour RPC and mount methods then push the colour onto those
 * slots, and Refresh polls for owned-colour changes as well. UpdateInput turns P and Shift+P into
 * colour changes for an owned, stopped bike, and Reset empties all shared state and counters.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ScheduleIBikePack;

internal static partial class BikePaint
{
    /// <summary>
    /// Paint state per vehicle, keyed by Unity instance ID; entries whose vehicle or model was
    /// destroyed are pruned in Refresh.
    /// </summary>
    static readonly Dictionary<int, PaintState> states = new();
    /// <summary>
    /// Scratch list for Refresh, since keys cannot be removed from states while it is being
    /// enumerated.
    /// </summary>
    static readonly List<int> dead = new();
    static readonly int baseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int colorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Unscaled time before which another P press is ignored.
    /// </summary>
    static float nextInput;
    /// <summary>
    /// Counts reported exceptions so only the first three are logged.
    /// </summary>
    static int failures;
    internal const string PaintMaterialName = "BikePackCustomPaint";

    public static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), nameof(LandVehicle.ApplyColor)),
            postfix: new HarmonyMethod(typeof(BikePaint), nameof(AfterApplyColor)));
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), nameof(LandVehicle.ApplyOwnedColor)),
            postfix: new HarmonyMethod(typeof(BikePaint), nameof(AfterOwnedColor)));
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), nameof(LandVehicle.Load)),
            postfix: new HarmonyMethod(typeof(BikePaint), nameof(AfterOwnedColor)));
        // Patched by its literal name, so this string must match the game's method exactly.
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), "RpcLogic___SetOwnedColor_1679996372"),
            postfix: new HarmonyMethod(typeof(BikePaint), nameof(AfterOwnedColor)));
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), nameof(LandVehicle.OnLocalPlayerEnter)),
            postfix: new HarmonyMethod(typeof(BikePaint), nameof(AfterMount)));
    }

    public static void Configure(LandVehicle vehicle, BikeSpec spec, Transform model)
    {
        // A bike whose model has no slot named PaintMaterialName is never registered, so every
        // hook and Refresh ignore it.
        if (vehicle == null || model == null || !spec.IsMotorcycle) return;
        List<Surface> found = new();
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                // Each slot records which of _BaseColor and _Color its material exposes, since
                // Apply writes only those.
                if (material != null && material.name == PaintMaterialName)
                    found.Add(new Surface { Renderer = renderer, MaterialIndex = i, BaseColor = material.HasProperty(baseColorId), Color = material.HasProperty(colorId) });
            }
        }
        if (found.Count == 0) return;

        int id = vehicle.GetInstanceID();
        // The default colour is written only on first registration or after the earlier vehicle
        // was destroyed; re-configuring a live bike keeps its owned colour. Example: an offroad,
        // non-cruiser bike gets index 5.
        if (!states.TryGetValue(id, out PaintState old) || old.Vehicle == null)
            vehicle._OwnedColor_k__BackingField = (EVehicleColor)BikePaintPolicy.Default(spec.IsOffroad, spec.IsCruiser);

        PaintState state = new()
        {
            Vehicle = vehicle,
            Spec = spec,
            Model = model,
            Surfaces = found.ToArray(),
            HintShown = old != null && old.HintShown
        };
        states[id] = state;
        CommitAppearance(state);
    }

    static void AfterApplyColor(LandVehicle __instance, EVehicleColor __0)
    {
        // Paints the colour passed to ApplyColor and leaves ObservedOwnedColor unchanged.
        try { if (TryState(__instance, out PaintState state)) Apply(state, (int)__0); }
        catch (Exception ex) { Report(ex); }
    }

    static void AfterOwnedColor(LandVehicle __instance)
    {
        try { if (TryState(__instance, out PaintState state)) CommitAppearance(state); }
        catch (Exception ex) { Report(ex); }
    }

    static void AfterMount(LandVehicle __instance)
    {
        try
        {
            if (__instance.LocalPlayerIsDriver && TryState(__instance, out PaintState state))
                ShowHint(state);
        }
        catch (Exception ex) { Report(ex); }
    }

    public static void Refresh()
    {
        dead.Clear();
        foreach (var pair in states)
        {
            PaintState state = pair.Value;
            // Unity's null check is true for destroyed objects; their keys go to dead and are
            // removed after the loop.
            if (state.Vehicle == null || state.Model == null) { dead.Add(pair.Key); continue; }
            try
            {
                // Catches owned-colour changes that did not pass through a patched method;
                // CommitAppearance records the new value, so this fires once per change.
                if ((int)state.Vehicle.OwnedColor != state.ObservedOwnedColor)
                    CommitAppearance(state);
            }
            catch (Exception ex) { Report(ex); }
        }
        foreach (int id in dead) states.Remove(id);

        try
        {
            Player local = Player.Local;
            if (local == null || !GameplayInputAllowed(local)) return;
            // On foot the hovered bike is used; in a vehicle only a bike the local player drives
            // counts, so passengers return early.
            LandVehicle bike = local.IsInVehicle ? local.CurrentVehicle?.GetComponent<LandVehicle>() : HoveredBike(local);
            if (local.IsInVehicle && (bike == null || !bike.LocalPlayerIsDriver)) return;
            if (bike != null && TryState(bike, out PaintState state))
                ShowHint(state);
        }
        catch (Exception ex) { Report(ex); }
    }

    public static void UpdateInput()
    {
        Keyboard keyboard = Keyboard.current;
        // A press within 0.25 s of the last accepted one is dropped.
        if (keyboard == null || !keyboard[Key.P].wasPressedThisFrame || Time.unscaledTime < nextInput) return;
        try
        {
            Player local = Player.Local;
            if (local == null || !GameplayInputAllowed(local)) return;
            LandVehicle bike;
            if (local.IsInVehicle)
            {
                bike = local.CurrentVehicle?.GetComponent<LandVehicle>();
                if (bike == null || !bike.LocalPlayerIsDriver || bike.State == null || !bike.State.IsAcceptingInput)
                    return;
            }
            else
            {
                if (local.OnFootState == null || !local.OnFootState.IsAcceptingInput) return;
                bike = HoveredBike(local);
            }
            if (bike == null || !bike.IsPlayerOwned || !TryState(bike, out PaintState state) || bike.Rb == null) return;
            // The cooldown starts once an owned, registered bike is targeted, so the stop warning
            // is throttled too.
            nextInput = Time.unscaledTime + 0.25f;
            // Stopped tests squared speed against 0.25, meaning a speed of at most 0.5 units per
            // second.
            if (!BikePaintPolicy.Stopped(bike.Rb.velocity.sqrMagnitude))
            {
                Notify(state, "Stop the bike to change its paint.");
                return;
            }

            bool previous = keyboard[Key.LeftShift].isPressed || keyboard[Key.RightShift].isPressed;
            // Shift steps backward: from Black (0) it wraps to 15; without Shift, 15 wraps to 0.
            int color = BikePaintPolicy.Cycle((int)bike.OwnedColor, previous, state.Spec.IsOffroad, state.Spec.IsCruiser);
            bike.SendOwnedColor((EVehicleColor)color);
            bike.HasChanged = true;
            // Repaints locally at once instead of waiting for Refresh to see the new owned colour.
            CommitAppearance(state);
            Notify(state, "Paint: " + BikePaintPolicy.Palette[color].Name + ". P: next, Shift+P: previous.");
        }
        catch (Exception ex) { Report(ex); }
    }

    /// <summary>
    /// False while the window is unfocused, time is stopped, text is being typed, the player is
    /// incapacitated, any UI element or free cam is active, or the pause menu is open.
    /// </summary>
    static bool GameplayInputAllowed(Player local)
    {
        if (!Application.isFocused || Time.timeScale <= 0f || GameInput.IsTyping ||
            local.IsArrested || local.IsTased || local.IsUnconscious || local.IsRagdolled || local.IsSleeping)
            return false;
        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        if (camera == null || camera.ActiveUIElementCount > 0 || camera.FreeCamEnabled) return false;
        return Singleton<PauseMenu>.Instance == null || !Singleton<PauseMenu>.Instance.IsPaused;
    }

    static bool TryState(LandVehicle vehicle, out PaintState state)
    {
        state = null;
        // Besides the instance ID, the stored wrapper must point at the same native object, and
        // both vehicle and model must still exist.
        return vehicle != null && states.TryGetValue(vehicle.GetInstanceID(), out state) &&
            state.Vehicle != null && state.Vehicle.Pointer == vehicle.Pointer && state.Model != null;
    }

    static void CommitAppearance(PaintState state)
    {
        // Records the owned colour before painting so Refresh only reacts to later changes.
        state.ObservedOwnedColor = (int)state.Vehicle.OwnedColor;
        Apply(state, state.ObservedOwnedColor);
    }

    static void Apply(PaintState state, int index)
    {
        // Out-of-range indices fall back to the spec's default; an unchanged result returns early,
        // and AppliedColor starting at -1 makes the first call always paint.
        index = BikePaintPolicy.Normalize(index, state.Spec.IsOffroad, state.Spec.IsCruiser);
        if (state.AppliedColor == index) return;
        BikePaintPolicy.Paint paint = BikePaintPolicy.Palette[index];
        Color color = new(paint.R, paint.G, paint.B, 1f);
        // A matching entry in the game's vehicle colour library replaces the palette RGB, so bikes
        // match cars with the same colour index.
        var carColors = Singleton<VehicleColors>.Instance?.colorLibrary;
        if (carColors != null)
            foreach (var entry in carColors)
                if (entry != null && (int)entry.color == index) { color = entry.MaterialColor; break; }
        foreach (Surface surface in state.Surfaces)
        {
            if (surface.Renderer == null) continue;
            // The block is shared by all surfaces of a state; reading each slot's own block first
            // keeps its other overrides when it is written back.
            state.Block.Clear();
            surface.Renderer.GetPropertyBlock(state.Block, surface.MaterialIndex);
            if (surface.BaseColor) state.Block.SetColor(baseColorId, color);
            if (surface.Color) state.Block.SetColor(colorId, color);
            surface.Renderer.SetPropertyBlock(state.Block, surface.MaterialIndex);
        }
        state.AppliedColor = index;
    }

    static void ShowHint(PaintState state)
    {
        // The hint is marked shown only when it can actually be sent, and only for owned bikes.
        if (state.HintShown || !state.Vehicle.IsPlayerOwned || Singleton<NotificationsManager>.Instance == null) return;
        state.HintShown = true;
        Notify(state, "P: change paint. Shift+P: previous color. Stop or stand beside your bike.");
    }

    sealed class Surface
    {
        public Renderer Renderer;
        public int MaterialIndex;
        public bool BaseColor;
        public bool Color;
    }

    sealed class PaintState
    {
        public LandVehicle Vehicle;
        public BikeSpec Spec;
        public Transform Model;
        public Surface[] Surfaces = Array.Empty<Surface>();
        public bool HintShown;
        /// <summary>
        /// -1 never matches a valid colour index.
        /// </summary>
        public int ObservedOwnedColor = -1;
        public int AppliedColor = -1;
        public readonly MaterialPropertyBlock Block = new();
    }

    static void Notify(PaintState state, string message)
    {
        NotificationsManager manager = Singleton<NotificationsManager>.Instance;
        if (manager != null) manager.SendNotification("Motorcycle paint", message, BikeVisuals.Icon(state.Spec), 3f, false);
    }

    static void Report(Exception ex)
    {
        // Post-increment: failures 0, 1 and 2 are logged; later ones are counted silently until
        // Reset.
        if (failures++ < 3) MelonLogger.Warning("Motorcycle paint unavailable: " + ex.GetType().Name + ": " + ex.Message);
    }

    public static void Reset()
    {
        states.Clear();
        dead.Clear();
        nextInput = 0f;
        failures = 0;
    }
}
