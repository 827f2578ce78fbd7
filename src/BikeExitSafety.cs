/*
 * Chooses a grounded, unobstructed standing spot for the local player when they get off a
 * catalogued bike, using Harmony patches on entering and exiting vehicles. On entry it records the
 * player's collision capsule and a verified walking pose per player instance id in mounts. The
 * vehicle-side exit request first runs BeforeExit as a pre-flight: with no clear spot it cancels
 * the exit, otherwise it stores the chosen point in preparedExits. The player-side exit reuses
 * that point if it is fresh, or searches again, and swaps in a hidden GameObject as the exit
 * point, which the postfix and finalizer destroy before dropping the mount record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppRootMotion.FinalIK;
using MelonLoader;
using UnityEngine;

namespace ScheduleIBikePack;
internal static class BikeExitSafety
{
    /// <summary>
    /// CenterOffset is the capsule centre relative to the player transform with the player's
    /// rotation undone, so it can be re-applied under another facing; MinNormalY is the cosine of
    /// the slope limit, compared against hit normals.
    /// </summary>
    private sealed record CapsuleShape(Vector3 CenterOffset, float Height, float Radius, float Padding, float MinNormalY);
    /// <summary>
    /// WalkingPosition is null when no supported placement was found at mount time; the shape is
    /// still kept for reuse at exit.
    /// </summary>
    private sealed record MountState(CapsuleShape Shape, Vector3? WalkingPosition, Quaternion WalkingRotation);
    private static readonly Dictionary<int, MountState> mounts = [];
    private static readonly Dictionary<int, ExitState> preparedExits = [];
    /// <summary>
    /// Cleaned makes releasing idempotent, so the postfix, the finalizer and the stale-entry paths
    /// never destroy the point twice; CreatedAt uses unscaled time for the 3-second freshness
    /// check.
    /// </summary>
    private sealed record ExitState(GameObject Point, int PlayerId, int VehicleId, float CreatedAt) { public bool Cleaned; }
    /// <summary>
    /// True only while BeforeExitRequest is calling BeforeExit; it turns "no safe spot" into a
    /// cancelled exit instead of the forced fallbacks.
    /// </summary>
    private static bool preflighting;
    /// <summary>
    /// Shared by Report and the pre-flight warning, so only the first three problems are logged
    /// until Reset.
    /// </summary>
    private static int failures;

    /// <summary>
    /// Priority 800 is above Harmony's default, so these prefixes run ahead of default-priority
    /// prefixes; the finalizers run even when the original throws, so exit points are still
    /// released.
    /// </summary>
    public static void Initialize(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Player), nameof(Player.EnterVehicle)),
            prefix: new HarmonyMethod(typeof(BikeExitSafety), nameof(BeforeEnter)) { priority = 800 });
        harmony.Patch(
            AccessTools.Method(typeof(LandVehicle), nameof(LandVehicle.ExitVehicle)),
            prefix: new HarmonyMethod(typeof(BikeExitSafety), nameof(BeforeExitRequest)) { priority = 800 },
            postfix: new HarmonyMethod(typeof(BikeExitSafety), nameof(AfterExitRequest)),
            finalizer: new HarmonyMethod(typeof(BikeExitSafety), nameof(FinalizeExitRequest)));
        harmony.Patch(
            AccessTools.Method(typeof(Player), nameof(Player.ExitVehicle)),
            prefix: new HarmonyMethod(typeof(BikeExitSafety), nameof(BeforeExit)) { priority = 800 },
            postfix: new HarmonyMethod(typeof(BikeExitSafety), nameof(AfterExit)),
            finalizer: new HarmonyMethod(typeof(BikeExitSafety), nameof(FinalizeExit)));
    }

    private static void BeforeEnter(Player __instance, LandVehicle vehicle)
    {
        // Vehicles that BikeCatalog.Find does not resolve are left entirely to the game.
        if (__instance is null || vehicle is null || BikeCatalog.Find(vehicle.vehicleCode) is null) return;
        try
        {
            var shape = GetShape(__instance);
            var upright = Upright(__instance.transform.rotation);
            // Discards any leftover prepared exit for this player so a point from an earlier ride
            // cannot be reused.
            ReleasePrepared(__instance.GetInstanceID());
            Vector3? walking = null;
            // Converts the current pivot down to approximate foot height, because Ground rejects
            // hits more than 0.4 above the probe point.
            var candidate = FeetReference(__instance.transform.position, upright, shape, false);
            // A clear placement is preferred; the uncleared retry still requires supported, level
            // ground but tolerates overlapping colliders.
            if (TryPlace(__instance, vehicle, candidate, upright, shape, out var local, clear: true) ||
                TryPlace(__instance, vehicle, candidate, upright, shape, out local, clear: false))
            {
                walking = local;
            }
            mounts[__instance.GetInstanceID()] = new(shape, walking, upright);
        }
        catch (Exception ex) { Report("Capturing the walking position", ex); }
    }

    /// <summary>
    /// Returning false skips LandVehicle.ExitVehicle entirely, leaving the player mounted; it only
    /// intervenes when the local player is riding this very bike.
    /// </summary>
    private static bool BeforeExitRequest(LandVehicle __instance)
    {
        var player = Player.Local;
        if (__instance is null || BikeCatalog.Find(__instance.vehicleCode) is null || player is null ||
            player.CurrentVehicle is null ||
            player.CurrentVehicle.GetComponent<LandVehicle>() != __instance) return true;
        ReleasePrepared(player.GetInstanceID());
        preflighting = true;
        try
        {
            // Falls back to the bike's own transform so BeforeExit always has an orientation to
            // work from.
            Transform exit = __instance.closestExitPoint ?? __instance.transform;
            bool allowed = BeforeExit(player, ref exit, out var state);
            if (allowed && state is not null) preparedExits[player.GetInstanceID()] = state;
            return allowed;
        }
        finally
        {
            // Reset in finally so an exception cannot leave later, non-pre-flight exits behaving
            // as pre-flights.
            preflighting = false;
        }
    }

    /// <summary>
    /// Serves both as the Player.ExitVehicle prefix and as the pre-flight; on success it replaces
    /// exitPoint with a hidden object at the verified pivot and hands it out through __state.
    /// </summary>
    private static bool BeforeExit(Player __instance, ref Transform? exitPoint, out ExitState? __state)
    {
        __state = null;
        if (__instance is null || __instance.CurrentVehicle is null) return true;
        var bike = __instance.CurrentVehicle.GetComponent<LandVehicle>();
        if (bike is null || BikeCatalog.Find(bike.vehicleCode) is null) return true;
        try
        {
            int playerId = __instance.GetInstanceID();
            // A prepared point is only still present while the original LandVehicle.ExitVehicle
            // runs, since AfterExitRequest clears this vehicle's entries afterwards.
            if (preparedExits.TryGetValue(playerId, out var prepared))
            {
                preparedExits.Remove(playerId);
                if (!prepared.Cleaned && prepared.Point is not null && prepared.VehicleId == bike.GetInstanceID() &&
                    Time.unscaledTime - prepared.CreatedAt < 3f)
                {
                    exitPoint = prepared.Point.transform;
                    __state = prepared;
                    return true;
                }
                // A used, missing, mismatched or older-than-3-second point is destroyed and a
                // fresh search follows.
                ReleasePoint(prepared);
            }
            mounts.TryGetValue(playerId, out var mount);
            var shape = mount?.Shape ?? GetShape(__instance);
            var upright = Upright(exitPoint is not null ? exitPoint.rotation : bike.transform.rotation);
            var center = bike.transform.position;
            // Flattened bike heading; if the bike points nearly straight up or down the projection
            // collapses and the exit yaw is used instead.
            var forward = Vector3.ProjectOnPlane(bike.transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.5f) forward = upright * Vector3.forward;
            // Up crossed with forward gives the bike's right-hand direction on the horizontal
            // plane.
            var side = Vector3.Cross(Vector3.up, forward).normalized;
            var candidates = new List<Vector3>();
            if (exitPoint is not null)
            {
                var vehicleExit = exitPoint.position;
                // The game's exit point is moved to the bike centre height so all candidates are
                // probed from the same level.
                vehicleExit.y = center.y;
                candidates.Add(vehicleExit);
            }
            // Rings grow outward, each with eight directions, giving 32 ring candidates after the
            // optional exit-point candidate; the first clear one wins, so nearer spots are
            // preferred.
            foreach (float distance in new[] { 1.05f, 1.6f, 2.3f, 3.1f })
            {
                candidates.Add(center + side * distance);
                candidates.Add(center - side * distance);
                candidates.Add(center + forward * distance);
                candidates.Add(center - forward * distance);
                candidates.Add(center + (side + forward).normalized * distance);
                candidates.Add(center + (side - forward).normalized * distance);
                candidates.Add(center + (-side + forward).normalized * distance);
                candidates.Add(center - (side + forward).normalized * distance);
            }
            Vector3? verified = null;
            foreach (var candidate in candidates)
            {
                if (TryPlace(__instance, bike, candidate, upright, shape, out var pivot, clear: true))
                {
                    verified = pivot;
                    break;
                }
            }
            if (verified is null && mount?.WalkingPosition is Vector3 previous)
            {
                // WalkingPosition is a pivot produced by TryPlace, which added padding, so
                // FeetReference removes padding as well.
                if (TryPlace(__instance, bike, FeetReference(previous, mount.WalkingRotation, shape, true),
                    mount.WalkingRotation, shape, out var restored, clear: true))
                {
                    verified = restored;
                    upright = mount.WalkingRotation;
                    MelonLogger.Msg("Bike dismount used the last safe walking position because nearby ground was unavailable.");
                }
            }
            if (verified is null)
            {
                // A pre-flight must not teleport the player. Cancelling the
                // exit keeps the world state untouched if no safe candidate exists.
                if (preflighting)
                {
                    // The exit is refused here before any game state changes, and the warning
                    // counts toward the shared three-message cap.
                    if (failures++ < 3) MelonLogger.Warning("Bike dismount stayed mounted: no clear, supported standing position was found nearby.");
                    return false;
                }
                // On a forced exit the stored walking position is used as-is without re-probing;
                // only without it are the candidates retried without the overlap check.
                if (mount?.WalkingPosition is Vector3 fallback) { verified = fallback; upright = mount.WalkingRotation; }
                else foreach (var candidate in candidates)
                {
                    if (TryPlace(__instance, bike, candidate, upright, shape, out var unclearedPivot, clear: false)) { verified = unclearedPivot; break; }
                }
                if (verified is null)
                {
                    // Last ground option is this named scene object, placed with support checks
                    // but no clearance check.
                    var dealership = GameObject.Find("/Map/Teleport Locations/Dealership");
                    if (dealership is not null &&
                        TryPlace(__instance, bike, FeetReference(dealership.transform.position, upright, shape, false),
                            upright, shape, out var fallbackPivot, clear: false))
                        verified = fallbackPivot;
                }
                if (verified is null)
                {
                    // No ground remains; fall back to the player's current position.
                    verified = __instance.transform.position;
                    Report("Forced exit had no remaining map ground; native state restoration will complete",
                        new InvalidOperationException("No ground colliders or captured walking position remain."));
                }
            }
            // HideAndDontSave keeps the object out of the hierarchy and out of scene unloads, so
            // it lives until ReleasePoint destroys it.
            var point = new GameObject("BikePack_GroundedExit");
            point.hideFlags = HideFlags.HideAndDontSave;
            point.transform.position = verified.Value;
            point.transform.rotation = upright;
            exitPoint = point.transform;
            // Harmony passes this state to AfterExit and FinalizeExit.
            __state = new(point, playerId, bike.GetInstanceID(), Time.unscaledTime);
            return true;
        }
        catch (Exception ex) { Report("Choosing safe dismount ground", ex); return !preflighting; }
    }

    /// <summary>
    /// Reads the collision capsule from the CharacterController, else the capsule collider, else
    /// fixed defaults, scaling height by the y scale and radius by the larger of the x and z
    /// scales.
    /// </summary>
    private static CapsuleShape GetShape(Player player)
    {
        var characterController = player.CharacterController;
        Vector3 offset;
        float height, radius, padding, slope;
        if (characterController is not null)
        {
            var scale = characterController.transform.lossyScale;
            offset = Quaternion.Inverse(player.transform.rotation) *
                (characterController.transform.TransformPoint(characterController.center) - player.transform.position);
            height = characterController.height * Mathf.Abs(scale.y);
            radius = characterController.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            padding = characterController.skinWidth;
            slope = characterController.slopeLimit;
            // PlayerMovement can transiently shrink a mounted CharacterController,
            // so the walking body is never shorter than the default height.
            float walkingHeight = Mathf.Max(height, PlayerMovement.DefaultCharacterControllerHeight * Mathf.Abs(scale.y));
            // Growing by half the added height keeps the capsule bottom fixed: height 1.0 raised
            // to 1.8 moves the centre up 0.4.
            offset.y += (walkingHeight - height) * 0.5f;
            height = walkingHeight;
        }
        else if (player.CapCol is not null)
        {
            var capsule = player.CapCol;
            var scale = capsule.transform.lossyScale;
            offset = Quaternion.Inverse(player.transform.rotation) *
                (capsule.transform.TransformPoint(capsule.center) - player.transform.position);
            height = capsule.height * Mathf.Abs(scale.y);
            radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            padding = 0.04f;
            slope = 50f;
        }
        else
        {
            offset = Vector3.zero;
            height = 1.85f;
            radius = 0.35f;
            padding = 0.04f;
            slope = 55f;
        }
        // Height is kept at least the diameter so the capsule never degenerates into something
        // narrower than a sphere.
        radius = Mathf.Clamp(radius, 0.15f, 0.7f);
        height = Mathf.Max(height, radius * 2f);
        // Padding is at least 0.05 (skin width, minimum 0.025, plus 0.025); a 45° slope limit
        // gives MinNormalY of about 0.707, and the clamp caps it at 55°, about 0.574.
        return new(offset, height, radius,
            Mathf.Max(0.025f, padding) + 0.025f, Mathf.Cos(Mathf.Clamp(slope, 10f, 55f) * Mathf.Deg2Rad));
    }

    /// <summary>
    /// The pivot output is a player transform position; with clear false it only proves the ground
    /// is supported and level, not that the capsule fits.
    /// </summary>
    private static bool TryPlace(Player player, LandVehicle bike, Vector3 candidate, Quaternion rotation, CapsuleShape shape, out Vector3 pivot, bool clear = true)
    {
        pivot = candidate;
        if (!IsFinite(candidate) || !Ground(player, bike, candidate, shape.MinNormalY, out var first)) return false;

        // Probe the small walking body at the initial ground height; do not let
        // the very player being tested define the foundation it must rest on.
        float groundProbeRadius = shape.Radius * 0.55f;
        // Four side probes at 0.55 of the radius must each find ground within 0.3 of the first
        // hit, rejecting ledges and gaps; radius 0.35 probes about 0.19 out.
        foreach (var offset in new[] { Vector3.right * groundProbeRadius, Vector3.left * groundProbeRadius, Vector3.forward * groundProbeRadius, Vector3.back * groundProbeRadius })
            if (!Ground(player, bike, first.point + offset + Vector3.up * 0.15f, shape.MinNormalY, out var extra) || Mathf.Abs(extra.point.y - first.point.y) > 0.3f) return false;

        var localCenter = rotation * shape.CenterOffset;
        // On a slope the rounded bottom would sink into the surface, so the pivot is raised by
        // r(1/n − 1): r 0.35 with normal.y 0.8 adds 0.0875; the 0.5 floor caps the lift at one
        // radius.
        float surfaceLift = shape.Radius * (1f / Mathf.Max(0.5f, first.normal.y) - 1f);
        // Cancels the horizontal centre offset so the capsule sits directly over the hit, then
        // raises it until its bottom rests on the ground plus padding and lift.
        pivot = first.point - new Vector3(localCenter.x, 0f, localCenter.z) +
            Vector3.up * (shape.Height * 0.5f - localCenter.y + shape.Padding + surfaceLift);
        if (!clear) return true;
        var center = pivot + localCenter;
        var vertical = Vector3.up * (shape.Height * 0.5f - shape.Radius);
        // All layers are tested and triggers ignored; the bike is not excluded here, so spots
        // overlapping the bike fail, and the 0.98 radius tolerates grazing contact.
        var colliders = Physics.OverlapCapsule(center - vertical, center + vertical, shape.Radius * 0.98f, ~0, QueryTriggerInteraction.Ignore);
        foreach (var collider in colliders)
            if (collider is not null && !BelongsToPlayer(collider, player)) return false;
        return true;
    }

    /// <summary>
    /// Casts from 2.5 above the probe down 12 units, reaching 9.5 below it, and keeps the nearest
    /// acceptable hit, meaning the highest valid surface.
    /// </summary>
    private static bool Ground(Player player, LandVehicle bike, Vector3 approximate, float minNormalY, out RaycastHit ground)
    {
        ground = default;
        float distance = float.PositiveInfinity;
        foreach (var hit in Physics.RaycastAll(approximate + Vector3.up * 2.5f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore))
        {
            var collider = hit.collider;
            // Rejects rigidbody-attached colliders, surfaces steeper than the limit, hits more
            // than 0.4 above the probe, and any part of the bike or player.
            if (collider is null || collider.attachedRigidbody is not null || hit.normal.y < minNormalY ||
                hit.point.y > approximate.y + 0.4f || collider.transform.IsChildOf(bike.transform) ||
                BelongsToPlayer(collider, player) || hit.distance >= distance) continue;
            distance = hit.distance;
            ground = hit;
        }
        return !float.IsPositiveInfinity(distance);
    }

    private static bool BelongsToPlayer(Collider collider, Player player) =>
        collider.transform.IsChildOf(player.transform) ||
        (player.Avatar is not null && collider.transform.IsChildOf(player.Avatar.transform)) ||
        collider == player.CharacterController || collider == player.CapCol;

    /// <summary>
    /// Keeps only yaw; a rotation facing straight up or down falls back to world forward.
    /// </summary>
    private static Quaternion Upright(Quaternion rotation)
    {
        var forward = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up).normalized;
        return Quaternion.LookRotation(forward.sqrMagnitude > 0.5f ? forward : Vector3.forward, Vector3.up);
    }
    private static bool IsFinite(Vector3 point) => float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
    /// <summary>
    /// Inverse of TryPlace's vertical pivot step without slope lift: it turns a pivot back into the
    /// ground height the capsule bottom would rest on.
    /// </summary>
    private static Vector3 FeetReference(Vector3 pivot, Quaternion rotation, CapsuleShape shape, bool includesPadding)
    {
        pivot.y -= shape.Height * 0.5f - (rotation * shape.CenterOffset).y + (includesPadding ? shape.Padding : 0f);
        return pivot;
    }
    /// <summary>
    /// Runs after the original request, so any prepared point the player-side exit did not consume
    /// is destroyed here.
    /// </summary>
    private static void AfterExitRequest(LandVehicle __instance)
    {
        // Only remove the prepared exits for this vehicle.
        foreach (var entry in preparedExits.ToArray())
            if (entry.Value.VehicleId == __instance.GetInstanceID()) ReleasePrepared(entry.Key);
    }
    /// <summary>
    /// Repeats the release when the original throws; entries already removed make the second pass a
    /// no-op, and returning the exception rethrows it unchanged.
    /// </summary>
    private static Exception? FinalizeExitRequest(LandVehicle __instance, Exception? __exception)
    {
        AfterExitRequest(__instance);
        return __exception;
    }
    private static void ReleasePrepared(int id)
    {
        if (!preparedExits.Remove(id, out var state)) return;
        ReleasePoint(state);
    }
    private static void ReleasePoint(ExitState state)
    {
        if (state.Cleaned) return;
        state.Cleaned = true;
        if (state.Point is not null) GameObject.Destroy(state.Point);
    }
    private static void AfterExit(ExitState? __state) => Cleanup(__state);
    private static Exception? FinalizeExit(Exception? __exception, ExitState? __state)
    {
        Cleanup(__state);
        return __exception;
    }
    /// <summary>
    /// After the postfix has run, the finalizer finds the state Cleaned and skips, so the mount
    /// record is dropped exactly once per exit.
    /// </summary>
    private static void Cleanup(ExitState? state)
    {
        if (state is null || state.Cleaned) return;
        ReleasePoint(state);
        mounts.Remove(state.PlayerId);
    }
    private static void Report(string context, Exception ex)
    {
        if (failures++ < 3) MelonLogger.Warning($"Bike exit safety: {context}: {ex}");
    }
    public static void Reset()
    {
        // Destroy every pending exit point before clearing the state.
        foreach (var state in preparedExits.Values) ReleasePoint(state);
        preparedExits.Clear();
        mounts.Clear();
        // Also cleared so an exit interrupted mid-pre-flight does not leave later exits treated as
        // pre-flights.
        preflighting = false;
        failures = 0;
    }
}
