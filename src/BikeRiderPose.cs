/*
 * Poses players who sit on a bike by moving each avatar root so its hip meets the saddle and by
 * driving BipedIK hand and foot goals onto grip, pedal or footrest transforms found under the
 * bike's visual root. Update is called per vehicle to register riders, and Harmony patches then
 * reapply the pose after each avatar's LateUpdate, skip the IK manager's own LateUpdate for
 * tracked solvers, and skip animator refresh while a custom motorcycle animation runs. One
 * RiderState is shared through three maps, keyed by player instance id, AvatarAnimation pointer
 * and BipedIK pointer, so each patch can find it from its own instance. A separate RiderVisibility
 * keeps the rider's body and local third-person meshes shown, and each removal path restores
 * captured values before it drops entries.
 */
using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppRootMotion;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using AvatarAnimation = Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation;
using Player = Il2CppScheduleOne.PlayerScripts.Player;
using HarmonyLib;

namespace ScheduleIBikePack;

internal static class BikeRiderPose
{
    /// <summary>
    /// Guards Initialize so the same methods are never patched twice.
    /// </summary>
    private static bool initialized;
    /// <summary>
    /// Keyed by Player.GetInstanceID(); Remove keeps this map and the two pointer maps in step.
    /// </summary>
    private static readonly Dictionary<int, RiderState> Riders = new Dictionary<int, RiderState>();
    /// <summary>
    /// Keyed by the native pointer of the rider's AvatarAnimation so the LateUpdate and
    /// RefreshAnimatorActive patches can map their instance to a state.
    /// </summary>
    private static readonly Dictionary<nint, RiderState> Animations = new Dictionary<nint, RiderState>();
    /// <summary>
    /// Keyed by the native pointer of the rider's BipedIK, which is what the SolverManager prefix
    /// receives.
    /// </summary>
    private static readonly Dictionary<nint, RiderState> Solvers = new Dictionary<nint, RiderState>();
    /// <summary>
    /// Can hold an entry with no RiderState, for example when RiderState.TryCreate returned null or
    /// AfterEnterVehicle ran before the first Update.
    /// </summary>
    private static readonly Dictionary<int, RiderVisibility> VisibleRiders = new Dictionary<int, RiderVisibility>();
    /// <summary>
    /// Player ids seen during the current Update call; it is cleared at the start of each call, so
    /// it only ever describes one vehicle.
    /// </summary>
    private static readonly HashSet<int> PresentRiders = new HashSet<int>();
    /// <summary>
    /// Ids are gathered here and removed afterwards because a Dictionary cannot be changed while it
    /// is being enumerated; an id may appear twice, and the second Remove finds nothing.
    /// </summary>
    private static readonly List<int> RemovalScratch = new List<int>();
    public static void Initialize(Harmony harmony)
    {
        if (initialized) return;
        // The postfix runs after the avatar animation has written its bones, so the pose applied
        // there is the last word for that frame.
        harmony.Patch(AccessTools.Method(typeof(AvatarAnimation), nameof(AvatarAnimation.LateUpdate)),
            postfix: new HarmonyMethod(typeof(BikeRiderPose), nameof(AfterAvatarLateUpdate)));
        harmony.Patch(AccessTools.Method(typeof(AvatarAnimation), nameof(AvatarAnimation.RefreshAnimatorActive)),
            prefix: new HarmonyMethod(typeof(BikeRiderPose), nameof(BeforeAnimatorRefresh)));
        // A prefix that returns false skips the original; RiderState.Apply calls UpdateBipedIK
        // itself for tracked solvers.
        harmony.Patch(AccessTools.Method(typeof(SolverManager), nameof(SolverManager.LateUpdate)),
            prefix: new HarmonyMethod(typeof(BikeRiderPose), nameof(BeforeSolverLateUpdate)));
        // Runs before the game handles the exit, so RiderVisibility.Restore still sees the player
        // inside the vehicle and can put the body visibility back.
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.ExitVehicle)),
            prefix: new HarmonyMethod(typeof(BikeRiderPose), nameof(BeforeExitVehicle)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.EnterVehicle)),
            postfix: new HarmonyMethod(typeof(BikeRiderPose), nameof(AfterEnterVehicle)));
        initialized = true;
    }
    /// <summary>
    /// Tracks each seat occupant and the local player, then drops any entry of this vehicle whose
    /// player was not seen during this call.
    /// </summary>
    public static void Update(LandVehicle vehicle, BikeSpec spec, Transform visualRoot)
    {
        if (vehicle == null || visualRoot == null) return;
        PresentRiders.Clear();
        var seats = vehicle.Seats;
        if (seats != null)
            for (var i = 0; i < seats.Length; i++)
            {
                var seat = seats[i];
                if (seat == null) continue;
                var occupant = seat.Occupant;
                if (occupant != null) Track(occupant, vehicle, spec, visualRoot);
            }

        // The local player is tracked here as well in case no seat reports it as occupant; the
        // PresentRiders check in Track stops it being handled twice.
        if (vehicle.LocalPlayerIsInVehicle)
        {
            var local = Player.Local;
            if (local != null) Track(local, vehicle, spec, visualRoot);
        }

        // Only entries that belong to this vehicle are checked, so riders of other bikes survive
        // this call.
        RemovalScratch.Clear();
        foreach (var entry in Riders)
            if (entry.Value.Vehicle == vehicle && !PresentRiders.Contains(entry.Key))
                RemovalScratch.Add(entry.Key);
        foreach (var visibility in VisibleRiders)
            if (visibility.Value.Vehicle == vehicle && !PresentRiders.Contains(visibility.Key))
                RemovalScratch.Add(visibility.Key);
        RemoveCollected();
    }
    private static void Track(Player player, LandVehicle vehicle, BikeSpec spec, Transform visualRoot)
    {
        var id = player.GetInstanceID();
        // HashSet.Add returns false for an id already handled in this call, which skips
        // duplicates.
        if (!PresentRiders.Add(id)) return;
        var currentAvatar = player.Avatar;
        // A state built for another vehicle or for a replaced avatar is restored and dropped so
        // that a fresh one can be built below.
        if (Riders.TryGetValue(id, out var tracked) && !tracked.Matches(vehicle, currentAvatar))
            Remove(id);
        EnsureVisible(player, vehicle, id, currentAvatar);
        // An existing state is not reapplied here; per-frame work happens in
        // AfterAvatarLateUpdate.
        if (!Riders.TryGetValue(id, out var state))
        {
            state = RiderState.TryCreate(player, vehicle, spec, visualRoot);
            // Nothing is stored on failure, so creation is retried on the next Update while
            // visibility, set just above, still applies.
            if (state == null) return;
            Riders.Add(id, state);
            Animations[state.AnimationKey] = state;
            Solvers[state.SolverKey] = state;
            // The first Apply passes false, setting targets and fitting the body without solving
            // or the per-frame guard.
            state.Apply(false);
        }
    }
    /// <summary>
    /// Drops every tracked entry whose player is no longer riding its vehicle, across all vehicles.
    /// </summary>
    public static void Prune()
    {
        RemovalScratch.Clear();
        foreach (var entry in Riders)
            if (!entry.Value.IsStillRiding()) RemovalScratch.Add(entry.Key);
        foreach (var visibility in VisibleRiders)
            if (!visibility.Value.IsStillRiding()) RemovalScratch.Add(visibility.Key);
        RemoveCollected();
    }
    /// <summary>
    /// Restores and drops every entry of one vehicle so the next Update rebuilds it against the
    /// current spec and visual root.
    /// </summary>
    public static void RefreshBike(LandVehicle vehicle)
    {
        RemovalScratch.Clear();
        foreach (var entry in Riders)
            if (entry.Value.Vehicle == vehicle) RemovalScratch.Add(entry.Key);
        foreach (var visibility in VisibleRiders)
            if (visibility.Value.Vehicle == vehicle) RemovalScratch.Add(visibility.Key);
        RemoveCollected();
    }
    private static void RemoveCollected()
    {
        for (var i = 0; i < RemovalScratch.Count; i++) Remove(RemovalScratch[i]);
        RemovalScratch.Clear();
    }
    /// <summary>
    /// Restores and clears all state; the Harmony patches stay installed and initialized stays
    /// true.
    /// </summary>
    public static void Reset()
    {
        foreach (var state in Riders.Values) state.Restore();
        foreach (var visibility in VisibleRiders.Values) visibility.Restore();
        Riders.Clear();
        Animations.Clear();
        Solvers.Clear();
        VisibleRiders.Clear();
        PresentRiders.Clear();
        RemovalScratch.Clear();
    }

    private static void AfterEnterVehicle(Player __instance, LandVehicle vehicle)
    {
        // Shows the body as soon as a player enters a configured bike, before any Update has
        // tracked them.
        if (__instance == null || vehicle == null || !BikeRig.IsConfigured(vehicle)) return;
        EnsureVisible(__instance, vehicle);
    }

    private static void EnsureVisible(Player player, LandVehicle vehicle)
        => EnsureVisible(player, vehicle, player.GetInstanceID(), player.Avatar);
    private static void EnsureVisible(
        Player player, LandVehicle vehicle, int id, Avatar avatar)
    {
        if (avatar == null) return;
        // A stale entry for another vehicle or avatar is restored before being replaced.
        if (VisibleRiders.TryGetValue(id, out var tracked) && !tracked.Matches(vehicle, avatar))
        {
            tracked.Restore();
            VisibleRiders.Remove(id);
        }
        if (!VisibleRiders.TryGetValue(id, out var visibility))
        {
            // Without a BodyContainer no visibility entry is made; the next Track tries again.
            if (avatar.BodyContainer == null) return;
            visibility = new RiderVisibility(player, avatar, vehicle);
            VisibleRiders.Add(id, visibility);
        }
        // Applied on every call, so a body hidden again by the game is shown again.
        visibility.Apply();
    }

    private static void BeforeExitVehicle(Player __instance)
    {
        if (__instance != null) Remove(__instance.GetInstanceID());
    }
    private static void AfterAvatarLateUpdate(AvatarAnimation __instance)
    {
        // This postfix runs for every avatar, so an empty map or an untracked instance exits at
        // once.
        if (Animations.Count == 0 || __instance == null ||
            !Animations.TryGetValue(__instance.Pointer, out var state)) return;
        // Covers riders who left without ExitVehicle being called: their state is restored here
        // instead.
        if (!state.IsStillRiding()) { Remove(state.PlayerId); return; }
        state.Apply(true);
    }

    /// <summary>
    /// Returns false, skipping the manager's LateUpdate, only for a non-null instance whose solver
    /// is tracked.
    /// </summary>
    private static bool BeforeSolverLateUpdate(SolverManager __instance)
        => Solvers.Count == 0 || __instance == null ||
            !Solvers.ContainsKey(__instance.Pointer);
    /// <summary>
    /// Skips the animator refresh only while the tracked rider's custom animation is active;
    /// otherwise the original runs.
    /// </summary>
    private static bool BeforeAnimatorRefresh(AvatarAnimation __instance)
        => __instance == null || !Animations.TryGetValue(
            __instance.Pointer, out var state) || !state.CustomAnimationActive;
    /// <summary>
    /// Restores before removal so original transforms and IK settings come back; an unknown id does
    /// nothing.
    /// </summary>
    private static void Remove(int playerId)
    {
        if (Riders.TryGetValue(playerId, out var state))
        {
            state.Restore();
            Riders.Remove(playerId);
            Animations.Remove(state.AnimationKey);
            Solvers.Remove(state.SolverKey);
        }
        if (VisibleRiders.TryGetValue(playerId, out var visibility))
        {
            visibility.Restore();
            VisibleRiders.Remove(playerId);
        }
    }
    /// <summary>
    /// Depth-first search in child order that checks the root itself first and returns the first
    /// transform with a matching name.
    /// </summary>
    private static Transform Find(Transform root, string name)
    {
        if (root.name == name) return root;
        for (var i = 0; i < root.childCount; i++)
        {
            var found = Find(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Records the body's active state and local mesh visibility at construction, and undoes only
    /// what Apply changed.
    /// </summary>
    private sealed class RiderVisibility
    {
        private readonly Player player;
        private readonly Avatar avatar;
        private readonly GameObject body;
        private readonly bool originalBodyVisible;
        private readonly bool originalLocalMeshVisibility;
        private readonly bool local;
        /// <summary>
        /// bodyChanged and layersChanged mark what Apply altered; logged limits the log message to
        /// one per entry.
        /// </summary>
        private bool bodyChanged, layersChanged, logged;
        public LandVehicle Vehicle { get; }
        public RiderVisibility(Player player, Avatar avatar, LandVehicle vehicle)
        {
            this.player = player;
            this.avatar = avatar;
            body = avatar.BodyContainer.gameObject;
            Vehicle = vehicle;
            originalBodyVisible = body.activeSelf;
            originalLocalMeshVisibility = player.ThirdPersonMeshesVisibleToLocalPlayer;
            local = player.IsLocalPlayer;
        }

        public bool Matches(LandVehicle vehicle, Avatar currentAvatar)
            => Vehicle == vehicle && avatar == currentAvatar && avatar != null;
        /// <summary>
        /// Unlike RiderState.IsStillRiding there is no seat fallback: only the player's current
        /// vehicle counts.
        /// </summary>
        public bool IsStillRiding()
            => player != null && avatar != null && Vehicle != null && player.IsInVehicle &&
               player.CurrentVehicle == Vehicle.NetworkObject;
        public void Apply()
        {
            // A ragdolled avatar is left untouched.
            if (avatar == null || body == null || player == null || avatar.Ragdolled) return;
            if (!body.activeSelf)
            {
                avatar.SetVisible(true);
                bodyChanged = true;
            }
            if (local && !player.ThirdPersonMeshesVisibleToLocalPlayer)
            {
                player.SetThirdPersonMeshesVisibility(true);
                layersChanged = true;
            }
            if (logged) return;
            logged = true;
            MelonLogger.Msg($"Bike Pack rider visible: {Vehicle.VehicleCode}, local={local}, " +
                $"bodyActive={body.activeInHierarchy}, localMeshes={player.ThirdPersonMeshesVisibleToLocalPlayer}, " +
                $"avatarLayer={avatar.gameObject.layer}.");
        }
        public void Restore()
        {
            // Mesh visibility is put back only if Apply changed it and it is still shown.
            if (player != null && local && layersChanged &&
                player.ThirdPersonMeshesVisibleToLocalPlayer)
                player.SetThirdPersonMeshesVisibility(originalLocalMeshVisibility);
            // Body visibility is put back only while the player is still in this vehicle, so a
            // rider removed after leaving keeps whatever the game set.
            if (avatar != null && body != null && bodyChanged && body.activeSelf &&
                player != null && Vehicle != null && player.IsInVehicle &&
                player.CurrentVehicle == Vehicle.NetworkObject)
                avatar.SetVisible(originalBodyVisible);
        }
    }
    /// <summary>
    /// Snapshots the avatar root's parent, local position and rotation, the IK enabled flag and
    /// each limb's IK settings so Restore can undo the pose.
    /// </summary>
    private sealed class RiderState
    {
        private readonly Player player;
        private readonly Avatar avatar;
        private readonly AvatarAnimation animation;
        private readonly BipedIK ik;
        private readonly BikeSpec spec;
        private readonly Transform visualRoot;
        private readonly Transform saddle, avatarRoot, originalParent;
        private readonly Vector3 originalLocalPosition;
        private readonly Quaternion originalLocalRotation;
        private readonly bool originalIKEnabled;
        private readonly LimbState[] limbs;
        private readonly BikeRiderAnimation customRiderAnimation;
        /// <summary>
        /// The local pose FitBody last wrote; Restore compares against it to see whether anything
        /// else has moved the root since.
        /// </summary>
        private Vector3 lastLocalPosition;
        private Quaternion lastLocalRotation;
        private bool rootChanged, enabledChanged;
        public LandVehicle Vehicle { get; }
        public int PlayerId { get; }
        public nint AnimationKey { get; }
        public nint SolverKey { get; }
        public bool CustomAnimationActive => customRiderAnimation?.IsActive == true;
        /// <summary>
        /// Starts at -1 so the first solving Apply always runs.
        /// </summary>
        private int lastSolveFrame = -1;
        private RiderState(Player player, Avatar avatar, AvatarAnimation animation,
            BipedIK ik, LandVehicle vehicle, BikeSpec spec, Transform visualRoot, LimbState[] limbs)
        {
            this.player = player;
            this.avatar = avatar;
            this.animation = animation;
            this.ik = ik;
            this.spec = spec;
            this.visualRoot = visualRoot;
            this.limbs = limbs;
            // RiderSeat is preferred over SeatAnchor; if neither exists saddle is null and FitBody
            // uses a computed seat point.
            saddle = Find(visualRoot, "RiderSeat") ?? Find(visualRoot, "SeatAnchor");
            Vehicle = vehicle;
            PlayerId = player.GetInstanceID();
            AnimationKey = animation.Pointer;
            SolverKey = ik.Pointer;
            avatarRoot = avatar.transform;
            originalParent = avatarRoot.parent;
            originalLocalPosition = avatarRoot.localPosition;
            originalLocalRotation = avatarRoot.localRotation;
            originalIKEnabled = ik.enabled;
            // Only motorcycles get the custom rider animation.
            if (spec.IsMotorcycle)
                customRiderAnimation = new BikeRiderAnimation(
                    animation, avatar, ik, vehicle, spec, visualRoot);
        }
        public static RiderState TryCreate(Player player, LandVehicle vehicle, BikeSpec spec, Transform visualRoot)
        {
            var avatar = player.Avatar;
            // Returns null while the avatar or its IK controller is not ready; the caller retries
            // on a later Update.
            if (avatar == null || avatar.Animation == null || avatar.Animation._ikController == null) return null;
            var animation = avatar.Animation;
            var ik = animation._ikController.BodyIK;
            if (ik == null || ik.solvers == null || ik.references == null ||
                !ik.componentInitiated) return null;
            var states = new List<LimbState>(4);
            // Non-motorcycle hands use a rotation weight of 0.85, and pedal feet use 0, so feet
            // follow pedal position only.
            const float stanceHandGrip = 0.85f;
            Add(AvatarIKGoal.LeftHand, "LeftGrip", spec.IsMotorcycle ? 1f : stanceHandGrip, "LeftElbowHint");
            Add(AvatarIKGoal.RightHand, "RightGrip", spec.IsMotorcycle ? 1f : stanceHandGrip, "RightElbowHint");
            Add(AvatarIKGoal.LeftFoot, spec.IsMotorcycle ? "LeftFootrest" : "LeftPedal",
                spec.IsMotorcycle ? 1f : 0f, "LeftKneeHint");
            Add(AvatarIKGoal.RightFoot, spec.IsMotorcycle ? "RightFootrest" : "RightPedal",
                spec.IsMotorcycle ? 1f : 0f, "RightKneeHint");
            // With no usable contact there is nothing to drive, so no state is created.
            if (states.Count == 0) return null;
            return new RiderState(player, avatar, animation, ik, vehicle, spec, visualRoot, states.ToArray());
            // Adds a limb only when both the contact transform and the IK goal exist; bend hints
            // are looked up only for motorcycles.
            void Add(AvatarIKGoal goal, string targetName, float rotationWeight, string hintName)
            {
                var target = Find(visualRoot, targetName);
                var goalIK = ik.GetGoalIK(goal);
                if (target != null && goalIK != null)
                    states.Add(new LimbState(ik, goalIK, goal, target, rotationWeight,
                        spec.IsMotorcycle ? Find(visualRoot, hintName) : null));
            }
        }
        public bool Matches(LandVehicle vehicle, Avatar currentAvatar)
            => Vehicle == vehicle && avatar == currentAvatar && avatar != null &&
               animation != null && ik != null;
        public bool IsStillRiding()
        {
            if (player == null || avatar == null || Vehicle == null || visualRoot == null || !player.IsInVehicle)
                return false;
            // Each VehicleSeat exposes its own occupant, so interior/exterior seat ownership
            // can differ. The vehicle network object is the bike-wide ownership check.
            if (player.CurrentVehicle == Vehicle.NetworkObject) return true;
            // Fallback when the network object check fails: any seat of this vehicle whose
            // occupant is this player still counts.
            var seats = Vehicle.Seats;
            if (seats == null) return false;
            for (var i = 0; i < seats.Length; i++)
                if (seats[i] != null && seats[i].Occupant == player) return true;
            return false;
        }
        /// <summary>
        /// With solve true this runs at most once per frame and finishes with a BipedIK solve; with
        /// false it only sets the root and limb targets.
        /// </summary>
        public void Apply(bool solve)
        {
            if (avatar == null || ik == null || visualRoot == null || avatar.Ragdolled) return;
            if (solve)
            {
                var frame = Time.frameCount;
                if (lastSolveFrame == frame) return;
                lastSolveFrame = frame;
            }
            // Contacts are refreshed first so the limb targets read below are current.
            BikeRig.RefreshRiderContacts(Vehicle);
            customRiderAnimation?.TryActivate();
            // The root is aligned before the custom animation applies and again inside FitBody, so
            // the hip offset is measured with the final rotation.
            AlignBodyRoot();
            customRiderAnimation?.Apply();
            FitBody();
            // enabledChanged lets Restore return the IK component to its original enabled state.
            if (!ik.enabled) { ik.enabled = true; enabledChanged = true; }
            foreach (var state in limbs) state.Apply(ik, customRiderAnimation);
            // A culled avatar keeps its targets but is not solved.
            if (solve && !avatar.IsCulled && ik.componentInitiated)
            {
                ik.UpdateBipedIK();
                customRiderAnimation?.LogSolvedPose();
            }
        }
        private void AlignBodyRoot()
        {
            if (avatarRoot == null || Vehicle == null || !avatarRoot.IsChildOf(Vehicle.transform) ||
                avatar.HipBone == null) return;
            // Example: a motorcycle that is neither cruiser nor offroad gets 17 degrees, a
            // non-motorcycle non-offroad bike 20 degrees, and an active custom animation 0.
            float pitch = customRiderAnimation?.IsActive == true
                ? 0f : spec.IsMotorcycle ? (spec.IsCruiser ? 4f : spec.IsOffroad ? 8f : 17f)
                    : spec.IsOffroad ? 12f : 20f;
            // Sets an absolute world rotation: the bike's visual rotation pitched about its own X
            // axis.
            avatarRoot.rotation = visualRoot.rotation * Quaternion.Euler(pitch, 0f, 0f);
        }
        private void FitBody()
        {
            if (avatarRoot == null || Vehicle == null || !avatarRoot.IsChildOf(Vehicle.transform) ||
                avatar.HipBone == null) return;
            AlignBodyRoot();
            // Without a saddle the hip target is 0.06 above SeatHeight and 0.12 back, in visual
            // root space.
            var targetHip = saddle != null
                ? saddle.position
                : visualRoot.TransformPoint(new Vector3(0f, spec.SeatHeight + 0.06f, -0.12f));
            if (customRiderAnimation?.IsActive == true)
                targetHip += visualRoot.TransformVector(customRiderAnimation.SeatOffset);
            // Moves the whole root by the hip's error so the hip lands on the target while the
            // rest of the body moves with it.
            avatarRoot.position += targetHip - avatar.HipBone.position;
            lastLocalPosition = avatarRoot.localPosition;
            lastLocalRotation = avatarRoot.localRotation;
            rootChanged = true;
        }
        public void Restore()
        {
            customRiderAnimation?.Restore();
            if (ik != null)
            {
                foreach (var state in limbs) state.Restore(ik);
                if (enabledChanged) ik.enabled = originalIKEnabled;
            }
            // Root values are only put back if FitBody ran and the avatar root is still under its
            // original parent.
            if (!rootChanged || avatarRoot == null || avatarRoot.parent != originalParent) return;
            // Position is reset only if it is within 1 mm (squared 0.000001) of what FitBody last
            // wrote, so a move made by other code is kept.
            if ((avatarRoot.localPosition - lastLocalPosition).sqrMagnitude < 0.000001f)
                avatarRoot.localPosition = originalLocalPosition;
            // The absolute dot product treats q and -q as the same rotation; above 0.99999 the
            // root counts as unchanged.
            if (Mathf.Abs(Quaternion.Dot(avatarRoot.localRotation, lastLocalRotation)) > 0.99999f)
                avatarRoot.localRotation = originalLocalRotation;
        }
    }
    /// <summary>
    /// Snapshots one IK goal's target, position, rotation, weights and bend settings at
    /// construction so Restore can write them all back.
    /// </summary>
    private sealed class LimbState
    {
        private readonly IKSolverLimb solver;
        private readonly AvatarIKGoal goal;
        private readonly Transform contact, previousTarget, bendHint;
        private readonly Vector3 previousPosition;
        private readonly Quaternion previousRotation;
        private readonly float previousPositionWeight, previousRotationWeight, rotationWeight;
        private readonly Transform previousBendGoal;
        private readonly IKSolverLimb.BendModifier previousBendModifier;
        private readonly float previousBendWeight, previousMaintainRotationWeight;
        public LimbState(BipedIK ik, IKSolverLimb solver, AvatarIKGoal goal, Transform contact,
            float rotationWeight, Transform bendHint)
        {
            this.solver = solver;
            this.goal = goal;
            this.contact = contact;
            this.rotationWeight = rotationWeight;
            this.bendHint = bendHint;
            previousTarget = solver.target;
            previousPosition = ik.GetIKPosition(goal);
            previousRotation = ik.GetIKRotation(goal);
            previousPositionWeight = ik.GetIKPositionWeight(goal);
            previousRotationWeight = ik.GetIKRotationWeight(goal);
            previousBendGoal = solver.bendGoal;
            previousBendModifier = solver.bendModifier;
            previousBendWeight = solver.bendModifierWeight;
            previousMaintainRotationWeight = solver.maintainRotationWeight;
        }
        public void Apply(BipedIK ik, BikeRiderAnimation customAnimation)
        {
            if (contact == null || solver == null) return;
            // With the custom animation active the solver target is cleared so the IK position and
            // rotation set below drive the limb instead of the contact transform.
            solver.target = customAnimation?.IsActive == true ? null : contact;
            ik.SetIKPosition(goal, contact.position);
            ik.SetIKRotation(goal, customAnimation?.IsActive == true
                ? customAnimation.ContactRotation(goal, contact.rotation)
                : contact.rotation);
            // Position weight is always full; rotation weight comes from the limb's stance value.
            ik.SetIKPositionWeight(goal, 1f);
            ik.SetIKRotationWeight(goal, rotationWeight);
            // A bend hint is applied only while the custom animation is active, pulling the elbow
            // or knee fully toward it with maintained rotation off.
            if (bendHint != null && customAnimation?.IsActive == true)
            {
                solver.bendGoal = bendHint;
                solver.bendModifier = IKSolverLimb.BendModifier.Goal;
                solver.bendModifierWeight = 1f;
                solver.maintainRotationWeight = 0f;
            }
        }
        public void Restore(BipedIK ik)
        {
            if (solver == null) return;
            solver.target = previousTarget;
            ik.SetIKPosition(goal, previousPosition);
            ik.SetIKRotation(goal, previousRotation);
            ik.SetIKPositionWeight(goal, previousPositionWeight);
            ik.SetIKRotationWeight(goal, previousRotationWeight);
            solver.bendGoal = previousBendGoal;
            solver.bendModifier = previousBendModifier;
            solver.bendModifierWeight = previousBendWeight;
            solver.maintainRotationWeight = previousMaintainRotationWeight;
        }
    }
}
