/*
 * Keeps per-motorcycle crash and recovery state and ties it into the game's vehicle methods
 * through Harmony patches. Physics and collision readings come in through ObservePhysics and
 * ObserveCollision and are passed to each bike's BikeCrashPolicy, while LateUpdate acts on a
 * pending crash by forcing the local driver off. Once a bike counts as fallen, the Hovered and
 * Interacted/EnterVehicle prefixes replace riding with a pick-up action that calls TryRecover,
 * which searches nearby spots for level, unobstructed ground. Update offers the same recovery to a
 * driver through the R key. All state is static, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ScheduleIBikePack;

internal static class BikeRecovery
{
    /// <summary>
    /// Keyed by Unity instance ID; each entry also keeps the vehicle so a reused ID pointing at a
    /// different native object can be detected by comparing Pointer.
    /// </summary>
    private static readonly Dictionary<int, RecoveryState> states = new();
    /// <summary>
    /// Scratch list for keys whose vehicle has been destroyed, because entries cannot be removed
    /// from states while it is being enumerated.
    /// </summary>
    private static readonly List<int> dead = new();
    /// <summary>
    /// Unscaled time before which the R-key recovery is ignored, giving a two-second cooldown.
    /// </summary>
    private static float nextRecovery;
    /// <summary>
    /// Counts every reported exception; only the first three are logged, until Reset sets it back
    /// to zero.
    /// </summary>
    private static int failures;

    /// <summary>
    /// The prefixes use Priority.First so they run ahead of other prefixes on the same methods; a
    /// prefix that returns false skips the game's original method.
    /// </summary>
    public static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), "EnterVehicle"), prefix: new HarmonyMethod(typeof(BikeRecovery), nameof(BeforeMount)) { priority = Priority.First });
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), "Interacted"), prefix: new HarmonyMethod(typeof(BikeRecovery), nameof(BeforeInteracted)) { priority = Priority.First });
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), "Hovered"), prefix: new HarmonyMethod(typeof(BikeRecovery), nameof(BeforeHovered)) { priority = Priority.First });
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), "OnLocalPlayerEnter"), postfix: new HarmonyMethod(typeof(BikeRecovery), nameof(AfterMount)));
        harmony.Patch(AccessTools.Method(typeof(LandVehicle), "Load"), postfix: new HarmonyMethod(typeof(BikeRecovery), nameof(AfterLoad)));
    }

    /// <summary>
    /// Skips anything BikeCatalog does not mark as a motorcycle. If the same native vehicle is
    /// already registered, its existing policy is kept rather than replaced.
    /// </summary>
    public static void Register(LandVehicle vehicle)
    {
        if (vehicle == null || BikeCatalog.Find(vehicle.vehicleCode)?.IsMotorcycle != true)
        {
            return;
        }

        int key = vehicle.GetInstanceID();
        if (states.TryGetValue(key, out RecoveryState current) && current.Vehicle != null && current.Vehicle.Pointer == vehicle.Pointer) return;
        RecoveryState state = new() { Vehicle = vehicle };
        // Seeds the new policy with the current side roll and ownership so a bike loaded lying on
        // its side can start out fallen.
        state.Policy.ObserveParked(SideRoll(vehicle), vehicle.IsPlayerOwned, vehicle.IsOccupied);
        if (vehicle.intObj != null) vehicle.intObj.RequiresUniqueClick = true;
        states[key] = state;
    }

    /// <summary>
    /// Unlike Register, also requires BikeRig.IsConfigured. It registers on demand, so callers
    /// never have to register first, and it fails if the stored entry belongs to another native
    /// object.
    /// </summary>
    private static bool TryState(LandVehicle bike, out RecoveryState state)
    {
        state = null;
        if (bike == null || BikeCatalog.Find(bike.vehicleCode)?.IsMotorcycle != true || !BikeRig.IsConfigured(bike)) return false;
        Register(bike);
        return states.TryGetValue(bike.GetInstanceID(), out state) && state.Vehicle != null && state.Vehicle.Pointer == bike.Pointer;
    }

    public static bool ShouldBalance(LandVehicle vehicle)
    {
        // Balancing stays on for vehicles that are not tracked and after any error, so it is
        // turned off only while a tracked bike's policy reports Fallen.
        try { return !TryState(vehicle, out RecoveryState state) || !state.Policy.Fallen; }
        catch (Exception ex) { Report(ex); return true; }
    }

    public static void ObservePhysics(LandVehicle vehicle, float sideRollDegrees, bool supported, float dt)
    {
        try
        {
            if (!TryState(vehicle, out RecoveryState state) || vehicle.Rb == null) return;
            float currentSpeed = vehicle.Rb.velocity.magnitude;
            // A NaN or infinite speed is stored as 0 so it cannot carry over into the next impact
            // check.
            state.LastPhysicsSpeed = float.IsFinite(currentSpeed) ? currentSpeed : 0f;
            state.Policy.ObserveParked(sideRollDegrees, vehicle.IsPlayerOwned, vehicle.IsOccupied);
            state.Policy.ObserveSideFall(sideRollDegrees, supported, DriverEligible(vehicle), dt);
        }
        catch (Exception ex) { Report(ex); }
    }

    public static void ObserveCollision(LandVehicle vehicle, float deltaVelocity, float collisionSpeed)
    {
        try
        {
            if (!TryState(vehicle, out RecoveryState state)) return;
            if (!float.IsFinite(collisionSpeed)) return;
            // The impact speed is the larger of the collision speed and the speed from the last
            // physics step, so a collision reported at low speed is still judged at the speed the
            // bike was moving.
            state.Policy.ObserveImpact(deltaVelocity, Mathf.Max(collisionSpeed, state.LastPhysicsSpeed), DriverEligible(vehicle));
        }
        catch (Exception ex) { Report(ex); }
    }

    private static void AfterMount(LandVehicle __instance)
    {
        // Only tells the policy about a mount when the local player is the driver; passengers do
        // not count.
        try { if (__instance.LocalPlayerIsDriver && TryState(__instance, out RecoveryState state)) { state.Policy.Mounted(); } }
        catch (Exception ex) { Report(ex); }
    }

    private static void AfterLoad(LandVehicle __instance)
    {
        try
        {
            if (TryState(__instance, out RecoveryState state))
            {
                // Rechecks the parked roll after loading, because the transform may differ from
                // its value when the bike was registered.
                state.Policy.ObserveParked(SideRoll(__instance), __instance.IsPlayerOwned, __instance.IsOccupied);
            }
        }
        catch (Exception ex) { Report(ex); }
    }

    /// <summary>
    /// Catalog entries with IsMotorcycle false (and non-motorcycles tipped beyond about 49 degrees
    /// from upright) get recovered before mounting and then always enter normally. Unlisted
    /// vehicles have Find return null, so the comparison is false, and they fall through to
    /// HandlePickup, whose TryState check lets them through.
    /// </summary>
    private static bool BeforeMount(LandVehicle __instance)
    {
        if (BikeCatalog.Find(__instance.vehicleCode)?.IsMotorcycle == false)
        {
            try
            {
                if (__instance.Rb != null && BikeCrashPolicy.CanRecover(__instance.Rb.velocity.sqrMagnitude) && Vector3.Dot(__instance.transform.up, Vector3.up) <= 0.65f)
                {
                    TryRecover(__instance);
                }
            }
            catch (Exception ex) { Report(ex); }
            return true;
        }
        return HandlePickup(__instance);
    }

    private static bool BeforeInteracted(LandVehicle __instance)
    {
        return HandlePickup(__instance);
    }

    private static bool HandlePickup(LandVehicle bike)
    {
        try
        {
            // Returns true (run the original) unless this is a tracked, player-owned, unoccupied
            // bike that has fallen; such a bike can never be ridden straight from the ground.
            if (!TryState(bike, out RecoveryState state) || !bike.IsPlayerOwned || bike.IsOccupied || !state.Policy.Fallen)
            {
                return true;
            }
            // Still blocks the original when pick-up is not possible yet or the half-second retry
            // delay has not passed, so the interaction does nothing instead of mounting.
            if (!PickupEligible(bike) || Time.unscaledTime < state.NextPickup)
            {
                return false;
            }

            state.NextPickup = Time.unscaledTime + 0.5f;
            if (TryRecover(bike))
            {
                // Calling Hovered goes back through BeforeHovered, so the prompt is rebuilt from
                // the state after recovery.
                bike.Hovered();
                Notify(bike, "Bike upright. Press the interact key again to ride.");
            }
            else
            {
                Notify(bike, "No clear ground here. Move around the bike and try again.");
            }
            return false;
        }
        catch (Exception ex)
        {
            Report(ex);
            // Blocking on error keeps a fallen bike from being mounted while its state is unknown.
            return false;
        }
    }

    private static bool BeforeHovered(LandVehicle __instance)
    {
        try
        {
            if (!TryState(__instance, out RecoveryState state) || !__instance.IsPlayerOwned || __instance.IsOccupied || !state.Policy.Fallen || __instance.intObj == null)
            {
                return true;
            }
            // The message shows only whether the bike has slowed enough; the valid or invalid
            // state also takes distance and player state from PickupEligible into account.
            bool settled = __instance.Rb != null && BikeCrashPolicy.CanPickUp(__instance.Rb.velocity.sqrMagnitude);
            __instance.intObj.SetMessage(settled ? "Pick up bike" : "Wait for bike to stop");
            __instance.intObj.SetInteractableState(PickupEligible(__instance)
                ? InteractableObject.EInteractableState.Default
                : InteractableObject.EInteractableState.Invalid);
            // Skips the original Hovered so its usual ride prompt does not overwrite the pick-up
            // prompt.
            return false;
        }
        catch (Exception ex) { Report(ex); return true; }
    }

    public static void LateUpdate()
    {
        dead.Clear();

        foreach (var entry in states)
        {
            RecoveryState state = entry.Value;
            LandVehicle bike = state.Vehicle;
            if (bike == null)
            {
                dead.Add(entry.Key);
                continue;
            }

            // Only bikes whose policy has a crash pending are handled; each branch below calls
            // CompleteCrash so the pending flag is settled every frame it is seen.
            if (!state.Policy.CrashPending) continue;
            try
            {
                Player player = Player.Local;
                if (player == null || !player.IsInVehicle || player.CurrentVehicle == null
                    || player.CurrentVehicle.GetComponent<LandVehicle>() != bike)
                {
                    // The local player is not on this bike, so the crash is settled using whether
                    // anyone else still occupies it.
                    state.Policy.CompleteCrash(!bike.IsOccupied);
                    continue;
                }
                if (!DriverEligible(bike))
                {
                    state.Policy.CompleteCrash(false);
                    continue;
                }

                bike.ExitVehicle();
                // ExitVehicle may leave the player mounted, so dismounting is checked again
                // afterwards instead of being assumed.
                bool dismounted = !player.IsInVehicle || player.CurrentVehicle == null
                    || player.CurrentVehicle.GetComponent<LandVehicle>() != bike;
                state.Policy.CompleteCrash(dismounted);
                if (dismounted)
                {
                    // Marks the vehicle as changed so its new state can be picked up as a change.
                    bike.HasChanged = true;
                    Notify(bike, "Wipeout. Stand beside your bike and press the interact key to pick it up.");
                }
                else
                {
                    Notify(bike, "No safe place to dismount here. Slow down and use R to recover.");
                }
            }
            catch (Exception ex)
            {
                // Settles the crash as not dismounted so that a failing bike does not raise the
                // same exception every frame.
                state.Policy.CompleteCrash(false);
                Report(ex);
            }
        }

        foreach (int key in dead) states.Remove(key);
    }

    private static bool DriverEligible(LandVehicle bike)
    {
        // Requires the local player to drive this exact bike with vehicle input active and
        // gameplay unblocked; crash detection and R recovery depend on this.
        if (!bike.LocalPlayerIsDriver || bike.State == null || !bike.State.IsAcceptingInput) return false;
        Player player = Player.Local;
        return player != null && GameplayAllowed(player) && player.IsInVehicle
            && player.CurrentVehicle != null && player.CurrentVehicle.GetComponent<LandVehicle>() == bike;
    }

    private static bool PickupEligible(LandVehicle bike)
    {
        Player player = Player.Local;
        // The 9 is a squared distance, so the player must be within 3 metres. The bike must also
        // be moving slowly enough for CanPickUp.
        if (player == null || !GameplayAllowed(player) || player.IsInVehicle || player.OnFootState == null
            || !player.OnFootState.IsAcceptingInput || !bike.IsPlayerOwned || bike.IsOccupied || bike.Rb == null
            || !BikeCrashPolicy.CanPickUp(bike.Rb.velocity.sqrMagnitude)
            || (bike.transform.position - player.transform.position).sqrMagnitude > 9f)
        {
            return false;
        }
        // With no InteractionManager, nothing is treated as blocking the interaction.
        return InteractionManager.Instance == null || !InteractionManager.Instance.IsAnythingBlockingInteraction();
    }

    private static bool GameplayAllowed(Player player)
    {
        // Counts as not allowed when the window is unfocused, time is paused, the player is typing
        // or incapacitated, any UI element is open, free cam is on, or the pause menu is showing.
        if (!Application.isFocused || Time.timeScale <= 0f || GameInput.IsTyping
            || player.IsArrested || player.IsTased || player.IsUnconscious
            || player.IsRagdolled || player.IsSleeping)
        {
            return false;
        }
        PlayerCamera camera = PlayerSingleton<PlayerCamera>.Instance;
        return camera != null && camera.ActiveUIElementCount == 0 && !camera.FreeCamEnabled
            && (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused);
    }

    private static float SideRoll(LandVehicle bike)
    {
        Vector3 forward = bike.transform.forward;
        // Projects world up onto the plane across the bike's heading, which gives the upright
        // direction for that heading even on a slope.
        Vector3 roadUp = Vector3.ProjectOnPlane(Vector3.up, forward);
        // When the bike points straight up or down, the projection is nearly zero and the roll is
        // reported as 0 instead of an undefined angle.
        if (roadUp.sqrMagnitude < 0.001f) return 0f;
        // Signed around forward, so leaning left and right give opposite signs; an upright bike
        // gives 0 and one on its side gives about ±90.
        return Vector3.SignedAngle(roadUp.normalized, bike.transform.up, forward);
    }

    private static void Notify(LandVehicle bike, string message)
    {
        BikeSpec spec = BikeCatalog.Find(bike.vehicleCode);
        if (spec != null && NotificationsManager.Instance != null)
        {
            // Sends nothing for vehicles missing from the catalog or when no notification manager
            // exists.
            NotificationsManager.Instance.SendNotification("Motorcycle", message, BikeVisuals.Icon(spec), 4f, false);
        }
    }

    public static void Update()
    {
        try
        {
            if (Time.unscaledTime < nextRecovery) return;
            // Checks the cooldown before reading input, so a press during the two seconds after a
            // recovery is dropped, not queued.
            if (Keyboard.current == null || !Keyboard.current[Key.R].wasPressedThisFrame) return;
            Player player = Player.Local;
            if (player == null || !player.IsInVehicle || player.CurrentVehicle == null) return;
            LandVehicle bike = player.CurrentVehicle.GetComponent<LandVehicle>();
            if (bike == null || !DriverEligible(bike) || BikeCatalog.Find(bike.vehicleCode) == null || bike.Rb == null
                || !BikeCrashPolicy.CanRecover(bike.Rb.velocity.sqrMagnitude)) return;
            // The cooldown starts even if TryRecover finds no ground.
            nextRecovery = Time.unscaledTime + 2f;
            TryRecover(bike);
        }
        catch (Exception ex) { Report(ex); }
    }

    private static bool TryRecover(LandVehicle bike)
    {
        BikeSpec spec = BikeCatalog.Find(bike.vehicleCode);
        if (spec == null || bike.Rb == null) return false;

        Vector3 forward = Vector3.ProjectOnPlane(bike.transform.forward, Vector3.up).normalized;
        // If the bike points nearly vertically, the flattened forward normalizes to zero, so world
        // forward is used instead.
        if (forward.sqrMagnitude < 0.5f) forward = Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
        Quaternion level = Quaternion.LookRotation(forward, Vector3.up);
        Vector3 origin = bike.transform.position;
        if (!Finite(origin)) return false;
        // Thirteen candidates, tried in order: the bike's own spot first, then 1.1 m sideways and
        // 1.4 m ahead or behind, then farther and diagonal offsets. The first one that passes
        // wins.
        Vector3[] offsets = {
            Vector3.zero, right * 1.1f, -right * 1.1f, forward * 1.4f, -forward * 1.4f,
            right * 2.0f, -right * 2.0f, forward * 2.5f, -forward * 2.5f,
            (right + forward) * 1.8f, (-right + forward) * 1.8f, (right - forward) * 1.8f, (-right - forward) * 1.8f
        };

        foreach (Vector3 offset in offsets)
        {
            Vector3 candidate = origin + offset;
            // Finds ground under the middle and under both wheels, half a wheelbase ahead and
            // behind.
            if (!FindGround(bike, candidate, out Vector3 center) || !FindGround(bike, candidate + forward * (spec.Wheelbase * 0.5f), out Vector3 front)
                || !FindGround(bike, candidate - forward * (spec.Wheelbase * 0.5f), out Vector3 rear)) continue;
            float highest = Mathf.Max(center.y, Mathf.Max(front.y, rear.y));
            float lowest = Mathf.Min(center.y, Mathf.Min(front.y, rear.y));
            // Rejects uneven ground. For example, heights of 1.0, 1.2 and 0.9 give a spread of
            // 0.3, which passes, and the bike is placed at 1.2 + 0.12 = 1.32.
            if (highest - lowest > 0.45f) continue;

            Vector3 position = candidate;
            position.y = highest + 0.12f;
            if (!Clear(bike, position, level, spec)) continue;
            // Velocities are cleared and both the rigidbody and the transform are set, so the bike
            // neither keeps its fall momentum nor gets pulled back by an out-of-date pose.
            bike.Rb.velocity = Vector3.zero;
            bike.Rb.angularVelocity = Vector3.zero;
            bike.Rb.position = position;
            bike.Rb.rotation = level;
            bike.transform.SetPositionAndRotation(position, level);
            if (TryState(bike, out RecoveryState state)) state.Policy.Recovered();
            BikeRig.ResetBalance(bike);
            bike.HasChanged = true;
            bike.Rb.WakeUp();
            MelonLogger.Msg($"Bike Pack recovered {spec.Id} onto clear ground at {position}.");
            return true;
        }

        // On failure nothing has been moved, and the caller decides what to show.
        MelonLogger.Warning("Bike Pack recovery: no clear ground beside the bike; position was preserved.");
        return false;
    }

    private static bool FindGround(LandVehicle bike, Vector3 point, out Vector3 ground)
    {
        ground = default;
        float best = float.PositiveInfinity;
        // The ray starts 3 m above the point and is 7 m long, so it finds surfaces from 3 m above
        // to 4 m below the point.
        var hits = Physics.RaycastAll(point + Vector3.up * 3f, Vector3.down, 7f, -1, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || OwnCollider(bike, hit.collider) || PlayerCollider(hit.collider)
                || hit.collider.attachedRigidbody != null || hit.normal.y < 0.65f || !Finite(hit.point) || hit.distance >= best) continue;
            best = hit.distance;
            ground = hit.point;
        }
        // best stays infinite only when no hit qualified.
        return float.IsFinite(best);
    }

    private static bool Clear(LandVehicle bike, Vector3 position, Quaternion rotation, BikeSpec spec)
    {
        // The box is 0.84 m wide and 1.44 m tall, and as long as the wheelbase plus two wheel
        // radii plus 0.24 m. With a 1.4 m wheelbase and a 0.33 m radius, the half length is 1.15.
        Vector3 half = new(0.42f, 0.72f, spec.Wheelbase * 0.5f + spec.WheelRadius + 0.12f);
        // Centred 0.85 m above the placement point, so the box bottom sits 0.13 m up, just clear
        // of the ground under it.
        var overlaps = Physics.OverlapBox(position + Vector3.up * 0.85f, half, rotation, -1, QueryTriggerInteraction.Ignore);
        foreach (Collider collider in overlaps)
        {
            if (collider != null && !OwnCollider(bike, collider)) return false;
        }
        return true;
    }

    /// <summary>
    /// The player counts as part of the bike only while in a vehicle, so a rider does not block
    /// their own recovery but a player standing on foot does.
    /// </summary>
    private static bool OwnCollider(LandVehicle bike, Collider collider)
        => collider.transform.IsChildOf(bike.transform) || (Player.Local != null && Player.Local.IsInVehicle && PlayerCollider(collider));

    private static bool PlayerCollider(Collider collider)
    {
        Player player = Player.Local;
        return player != null && (collider.transform.IsChildOf(player.transform)
            || (player.Avatar != null && collider.transform.IsChildOf(player.Avatar.transform)));
    }

    private static bool Finite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    private static void Report(Exception ex)
    {
        // The post-increment means the warnings are logged for counts 0, 1 and 2 only.
        if (failures++ < 3) MelonLogger.Warning($"Bike recovery unavailable: {ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>
    /// Clears all tracked bikes, cooldowns and the warning limit.
    /// </summary>
    public static void Reset()
    {
        states.Clear();
        dead.Clear();
        nextRecovery = 0f;
        failures = 0;
    }

    /// <summary>
    /// Holds the tracked vehicle together with the policy that lasts as long as its entry.
    /// </summary>
    private sealed class RecoveryState
    {
        public LandVehicle Vehicle;
        public readonly BikeCrashPolicy Policy = new();
        /// <summary>
        /// Speed from the latest physics step, used as the floor for impact speed.
        /// </summary>
        public float LastPhysicsSpeed;
        /// <summary>
        /// Unscaled time before which another pick-up attempt is ignored.
        /// </summary>
        public float NextPickup;
    }
}
