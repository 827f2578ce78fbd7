/*
 * Poses a rider avatar procedurally while it sits on a bike. The constructor caches each posed
 * bone with its live local rotation and a rest rotation, computes anatomical frames for pelvis,
 * spine, neck and head, and snapshots the IK solver settings. Apply, called per frame, activates
 * on first success, smooths the vehicle's motion signals, passes them to
 * BikeRiderMotion.Calculate, and writes the torso, shoulder and finger rotations plus SeatOffset.
 * ContactRotation supplies foot and hand goal rotations. Restore writes back bones, IK weights,
 * the look controller and the animator once; after it, TryActivate and Apply do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Vehicles;
using Il2CppRootMotion.FinalIK;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace ScheduleIBikePack;

// Procedural rider pose: disables the avatar animator while riding, caches the
// rider's bones, restores them afterwards, and writes one authored pose per frame.
internal sealed class BikeRiderAnimation
{
    private readonly AvatarAnimation animation;
    private readonly Avatar avatar;
    private readonly BipedIK ik;
    private readonly LandVehicle vehicle;
    private readonly Transform visualRoot;
    /// <summary>
    /// Chosen once from the offroad and cruiser flags; Apply hands it to BikeRiderMotion.Calculate
    /// every frame.
    /// </summary>
    private readonly BikeRiderMotion.Profile profile;
    private readonly bool offroad;
    private readonly bool cruiser;
    /// <summary>
    /// First entry of vehicle.steerWheels, or null when there are none, in which case Apply reads
    /// vehicle.CurrentSteerAngle instead.
    /// </summary>
    private readonly WheelCollider steeringWheel;

    private Animator animator;
    /// <summary>
    /// Apply and Restore only touch the animator while it still runs this controller, so a
    /// controller swapped in by other code is left alone.
    /// </summary>
    private RuntimeAnimatorController originalController;
    /// <summary>
    /// One BoneState per distinct transform, covering torso, limbs and fingers; Apply resets all of
    /// them to rest and Restore writes back their saved rotations.
    /// </summary>
    private readonly BoneState[] bones;
    private readonly BoneState pelvis;
    private readonly BoneState[] spine;
    private readonly BoneState neck;
    private readonly BoneState head;
    private readonly BoneState leftShoulder;
    private readonly BoneState rightShoulder;
    private readonly FingerState[] fingers;
    /// <summary>
    /// Foot rotation relative to the avatar root, taken in the upright aligned rest pose;
    /// ContactRotation appends it to foot goals.
    /// </summary>
    private readonly Quaternion leftFootRest;
    private readonly Quaternion rightFootRest;
    private bool previousAnimatorEnabled;
    private bool previousRootMotion;
    /// <summary>
    /// Snapshots of the IK solver settings before riding; Apply zeroes them and Restore writes
    /// these values back.
    /// </summary>
    private readonly float previousSpineWeight;
    private readonly float previousLookWeight;
    private readonly float previousAimWeight;
    private readonly float previousPelvisPositionWeight;
    private readonly float previousPelvisRotationWeight;
    private readonly Vector3 previousPelvisPositionOffset;
    private readonly Vector3 previousPelvisRotationOffset;
    private bool previousLookEnabled;
    private bool previousLookAimEnabled;
    /// <summary>
    /// Look components disabled by TryActivate, kept so Restore re-enables the same instances.
    /// </summary>
    private AvatarLookController ownedLookController;
    private AimIK ownedLookAim;
    private bool lookChanged;
    /// <summary>
    /// Used only in the diagnostic log, as are bindFallbackCount and the two torso pitches below.
    /// </summary>
    private readonly bool pelvisBindRecovered;
    private readonly int bindFallbackCount;
    private readonly float initialTorsoPitch;
    private readonly float skinRestTorsoPitch;

    private float lastSpeed;
    private float smoothedSpeed;
    private float smoothedSteer;
    private float smoothedAcceleration;
    private float smoothedVertical;
    private float smoothedRiderLean;
    private float phase;
    private float mountBlend;
    /// <summary>
    /// Starts at -1 so the first Apply is always treated as a new frame.
    /// </summary>
    private int lastMotionFrame = -1;
    private bool speedInitialized;
    private bool restored;
    private int diagnosticFrames;
    private bool diagnosticLogged;
    /// <summary>
    /// Static, so the bind-pose warning is printed at most once across all instances.
    /// </summary>
    private static int bindWarnings;

    public bool IsActive { get; private set; }

    /// <summary>
    /// Default lift of 0.025 before the first Apply; Apply recomputes it every frame.
    /// </summary>
    public Vector3 SeatOffset { get; private set; } = new(0f, 0.025f, 0f);

    public BikeRiderAnimation(
        AvatarAnimation animation, Avatar avatar, BipedIK ik, LandVehicle vehicle,
        BikeSpec spec, Transform visualRoot)
    {
        this.animation = animation;
        this.avatar = avatar;
        this.ik = ik;
        this.vehicle = vehicle;
        this.visualRoot = visualRoot;
        offroad = spec.IsOffroad;
        cruiser = spec.IsCruiser;
        profile = BikeRiderMotion.For(offroad, cruiser);
        var steerWheels = vehicle.steerWheels;
        // Only the first steering wheel is read.
        if (steerWheels != null && steerWheels.Length != 0) steeringWheel = steerWheels[0];

        // Maps native transform pointers to bind-pose local rotations; a bone missing from it
        // falls back to its current localRotation as rest and is counted in fallbackCount.
        var bind = ReadBindRotations(avatar);
        int fallbackCount = 0;
        // Keyed by native pointer so a transform referenced twice, such as a pelvis that also
        // appears as a spine entry, gets a single BoneState and is restored once.
        var saved = new Dictionary<System.IntPtr, BoneState>();
        // Returns null for a null bone and the existing state for a repeat, so callers can pass
        // optional references directly.
        BoneState Cache(Transform bone)
        {
            if (bone == null) return null;
            if (saved.TryGetValue(bone.Pointer, out var cached)) return cached;
            bool recovered = bind.TryGetValue(bone.Pointer, out var body);
            if (!recovered) fallbackCount++;
            var rest = recovered ? body : bone.localRotation;
            // The BoneState constructor records the bone's current localRotation; that is the
            // value Restore puts back.
            var state = new BoneState(bone, rest, avatar.transform);
            saved.Add(bone.Pointer, state);
            return state;
        }

        var references = ik.references;
        pelvis = Cache(references.pelvis ?? avatar.HipBone);
        pelvisBindRecovered = pelvis != null && bind.ContainsKey(pelvis.Transform.Pointer);
        var spineBones = new List<BoneState>(3);
        if (references.spine != null)
        {
            for (int i = 0; i < references.spine.Length; i++)
            {
                var state = Cache(references.spine[i]);
                // Cache returns the same instance for a repeated transform, so this reference
                // check drops duplicate spine entries.
                if (state != null && !spineBones.Contains(state)) spineBones.Add(state);
            }
        }
        // Without IK spine references, falls back to the avatar's lowest and middle spine bones,
        // dropping the middle one when it resolves to the same bone.
        if (spineBones.Count == 0)
        {
            var low = Cache(avatar.LowestSpine);
            var middle = Cache(avatar.MiddleSpine);
            if (low != null) spineBones.Add(low);
            if (middle != null && middle != low) spineBones.Add(middle);
        }
        spine = spineBones.ToArray();

        head = Cache(references.head);
        var headParent = references.head != null ? references.head.parent : null;
        // The head's parent becomes the neck only when it is not already a spine bone; otherwise
        // neck stays null and the chain runs straight from spine to head.
        neck = headParent != null && !spine.Any(x => x.Transform == headParent) ? Cache(headParent) : null;
        leftShoulder = Cache(avatar.LeftShoulder);
        rightShoulder = Cache(avatar.RightShoulder);

        // Cache limbs and fingers too, so every posed bone is restored afterwards.
        Cache(references.leftThigh); Cache(references.leftCalf); Cache(references.leftFoot);
        Cache(references.rightThigh); Cache(references.rightCalf); Cache(references.rightFoot);
        Cache(references.leftUpperArm); Cache(references.leftForearm); Cache(references.leftHand);
        Cache(references.rightUpperArm); Cache(references.rightForearm); Cache(references.rightHand);
        var fingerList = new List<FingerState>(32);
        CaptureFingers(references.leftHand, Cache, fingerList);
        CaptureFingers(references.rightHand, Cache, fingerList);
        fingers = fingerList.ToArray();
        bones = saved.Values.ToArray();
        bindFallbackCount = fallbackCount;

        // Torso pitch is measured in the live pose and again after resetting to rest, purely for
        // the diagnostic log.
        initialTorsoPitch = TorsoPitch(avatar.transform);
        // Resets to rest first so the anatomy axes below are measured in the bind pose, not the
        // animator's last frame.
        foreach (var bone in bones) bone.ResetToRest();
        skinRestTorsoPitch = TorsoPitch(avatar.transform);

        // Hip axis runs left thigh to right thigh, falling back to the avatar's right axis; the
        // shoulder axis falls back to the hip axis.
        var hipAxis = references.leftThigh != null && references.rightThigh != null
            ? references.rightThigh.position - references.leftThigh.position : avatar.transform.right;
        var shoulderAxis = leftShoulder != null && rightShoulder != null
            ? rightShoulder.Transform.position - leftShoulder.Transform.position : hipAxis;
        // The pelvis's anatomical up points at the first spine bone.
        if (pelvis != null && spine.Length != 0)
            pelvis.SetAnatomy(spine[0].Transform.position - pelvis.Transform.position, hipAxis);
        for (int i = 0; i < spine.Length; i++)
        {
            // Each spine bone points up at the next one, the last at neck or head; with none
            // found, that bone's anatomy stays invalid and Align and KeepAlignedRest skip it.
            Transform next = i + 1 < spine.Length ? spine[i + 1].Transform : neck?.Transform ?? head?.Transform;
            if (next != null) spine[i].SetAnatomy(next.position - spine[i].Transform.position, shoulderAxis);
        }
        // Neck and head share the neck-to-head direction; with no neck the head uses the avatar's
        // up axis.
        if (neck != null && head != null)
        {
            var headUp = head.Transform.position - neck.Transform.position;
            neck.SetAnatomy(headUp, shoulderAxis); head.SetAnatomy(headUp, shoulderAxis);
        }
        else head?.SetAnatomy(avatar.transform.up, shoulderAxis);

        // Aligns the torso upright to the avatar root, pelvis then spine in array order then neck
        // and head; aligning a parent after its child would carry the aligned child off its frame.
        pelvis?.Align(avatar.transform.rotation);
        foreach (var bone in spine) bone.Align(avatar.transform.rotation);
        neck?.Align(avatar.transform.rotation); head?.Align(avatar.transform.rotation);
        // Stores the upright pose as the new rest, so each ResetToRest in Apply starts from a
        // straight torso.
        pelvis?.KeepAlignedRest();
        foreach (var bone in spine) bone.KeepAlignedRest();
        neck?.KeepAlignedRest(); head?.KeepAlignedRest();
        // Re-measures the avatar axes in each bone's local space in this aligned pose; Rotate uses
        // them for the shoulders.
        foreach (var bone in bones) bone.Calibrate(avatar.transform);

        leftFootRest = references.leftFoot != null ? Quaternion.Inverse(avatar.transform.rotation) * references.leftFoot.rotation : Quaternion.identity;
        rightFootRest = references.rightFoot != null ? Quaternion.Inverse(avatar.transform.rotation) * references.rightFoot.rotation : Quaternion.identity;
        // Puts back the live rotations, so construction leaves the visible pose unchanged until
        // Apply runs.
        foreach (var bone in bones) bone.Restore();

        previousSpineWeight = ik.solvers.spine.IKPositionWeight;
        previousLookWeight = ik.solvers.lookAt.IKPositionWeight;
        previousAimWeight = ik.solvers.aim.IKPositionWeight;
        previousPelvisPositionWeight = ik.solvers.pelvis.positionWeight;
        previousPelvisRotationWeight = ik.solvers.pelvis.rotationWeight;
        previousPelvisPositionOffset = ik.solvers.pelvis.positionOffset;
        previousPelvisRotationOffset = ik.solvers.pelvis.rotationOffset;
    }

    public void TryActivate()
    {
        // No-op once active or after Restore, so Restore is final.
        if (IsActive || restored) return;
        var found = animation != null ? animation._animator : null;
        // Waits for an initialized animator; Apply calls this every frame, so activation retries
        // until it succeeds.
        if (found == null || !found.isInitialized) return;
        animator = found;
        originalController = found.runtimeAnimatorController;
        previousAnimatorEnabled = found.enabled;
        previousRootMotion = found.applyRootMotion;
        // Root motion and the animator are switched off so they do not overwrite the bone
        // rotations written by Apply.
        found.applyRootMotion = false;
        found.enabled = false;

        var look = avatar.LookController;
        if (look != null)
        {
            ownedLookController = look;
            previousLookEnabled = look.enabled;
            look.enabled = false;
            // The aim component is disabled and recorded separately so Restore can put back its
            // own enabled state.
            if (look.Aim != null) { ownedLookAim = look.Aim; previousLookAimEnabled = look.Aim.enabled; look.Aim.enabled = false; }
            lookChanged = true;
        }

        IsActive = true;
        MelonLogger.Msg($"Bike Pack custom rider pose: {(cruiser ? "relaxed cruiser" : offroad ? "upright enduro" : "sport tuck")}; {bones.Length} cached bones, {fingers.Length} finger joints.");
    }

    public void Apply()
    {
        TryActivate();
        if (!IsActive || restored || avatar == null || visualRoot == null) return;

        // Disables the animator again if something re-enabled it, but only while its controller is
        // still the original one.
        if (animator != null && animator.runtimeAnimatorController == originalController && animator.enabled)
            animator.enabled = false;

        float deltaTime = Time.deltaTime;
        if (lastMotionFrame == Time.frameCount) deltaTime = 0f; // Only the first call per frame advances motion.
        else lastMotionFrame = Time.frameCount;
        // Reject invalid dt and cap long frames at 100 ms.
        if (!float.IsFinite(deltaTime) || deltaTime <= 0f) deltaTime = 0f;
        else deltaTime = System.Math.Min(deltaTime, 0.1f);

        var rb = vehicle.Rb;
        // Velocity components along the vehicle's own forward and up axes, so reversing gives
        // negative speed.
        float forward = rb != null ? Vector3.Dot(rb.velocity, vehicle.transform.forward) : 0f;
        float vertical = rb != null ? Vector3.Dot(rb.velocity, vehicle.transform.up) : 0f;
        // Finite-difference acceleration; the first call and repeat calls in one frame give 0.
        // Example: 10 to 10.5 m/s over 0.05 s gives 10 m/s², later clamped to ±12.
        float acceleration = speedInitialized && deltaTime > 0.0001f ? (forward - lastSpeed) / deltaTime : 0f;
        lastSpeed = forward;
        speedInitialized = true;

        smoothedSpeed = BikeRiderMotion.Smooth(smoothedSpeed, forward, 7f, deltaTime);
        float steerAngle = steeringWheel != null ? steeringWheel.steerAngle : vehicle.CurrentSteerAngle;
        // Steer angle is scaled by 32 degrees, so 16 degrees becomes 0.5 before smoothing at rate
        // 10.
        smoothedSteer = BikeRiderMotion.Smooth(smoothedSteer, steerAngle / 32f, 10f, deltaTime);
        smoothedAcceleration = BikeRiderMotion.Smooth(smoothedAcceleration, System.Math.Clamp(acceleration, -12f, 12f),
            5f, deltaTime);
        smoothedVertical = BikeRiderMotion.Smooth(smoothedVertical, vertical, 6f, deltaTime);
        smoothedRiderLean = BikeRiderMotion.SmoothLean(
            smoothedRiderLean, BikeRig.RiderLean(vehicle), deltaTime);

        // Ease the finger grip in over 0.2 s.
        mountBlend = System.Math.Min(1f, mountBlend + deltaTime / 0.2f);
        // The modulo keeps the accumulated phase from drifting in float precision.
        phase = (phase + deltaTime * (4f + System.MathF.Abs(smoothedSpeed) * 0.32f)) % System.MathF.Tau;
        // Phase advances at 4 rad/s plus 0.32 per m/s of smoothed speed, e.g. 7.2 rad/s at 10 m/s,
        // and goes with the smoothed signals into Calculate.
        var p = BikeRiderMotion.Calculate(profile, smoothedSpeed, smoothedSteer, smoothedAcceleration, smoothedVertical, phase, 1f,
            smoothedRiderLean);

        // Every bone returns to rest each frame so rotations never accumulate; bones not posed
        // below keep their rest rotation.
        foreach (var bone in bones) bone.ResetToRest();
        // The pelvis takes 60% of body yaw and 25% of bank.
        pelvis?.Align(BodyFrame(p.PelvisPitch, p.BodyYaw * 0.6f, p.Bank * 0.25f));
        if (spine.Length != 0)
        {
            for (int i = 0; i < spine.Length; i++)
            {
                // t runs from 1/n to 1 up the spine, blending pitch from pelvis to torso, yaw from
                // 0.6 to 1 and bank from 0.25 to 1; with three bones bank factors are 0.5, 0.75
                // and 1.
                float t = (i + 1f) / spine.Length;
                spine[i].Align(BodyFrame(p.PelvisPitch + (p.TorsoPitch - p.PelvisPitch) * t,
                    p.BodyYaw * (0.6f + 0.4f * t), p.Bank * (0.25f + 0.75f * t)));
            }
        }
        // Neck pitch is 20% of torso pitch, capped at 10 degrees; the head gets a fixed nod per
        // style and no bank.
        neck?.Align(BodyFrame(System.Math.Min(p.TorsoPitch * 0.2f, 10f), p.HeadTurn * 0.6f, p.Bank * 0.1f));
        head?.Align(BodyFrame(cruiser ? 0f : offroad ? 2f : 4f, p.HeadTurn * 0.8f, 0f));
        // Shoulders yaw 5 degrees opposite ways about the avatar's up axis as measured by
        // Calibrate, on top of rest.
        leftShoulder?.Rotate(0f, -5f, 0f); rightShoulder?.Rotate(0f, 5f, 0f);
        foreach (var finger in fingers) finger.Apply(mountBlend);
        // Base lift 0.025 and a forward bias of 0.015 offroad or 0.005 otherwise, plus the hip
        // offsets from Calculate.
        SeatOffset = new Vector3(p.HipSide, 0.025f + p.HipHeight,
            (offroad ? 0.015f : 0.005f) + p.HipForward);

        // Keep the IK solvers from overriding the procedural pose.
        ik.solvers.spine.IKPositionWeight = 0f;
        // Offsets are zeroed along with the weights; Restore writes the saved values back.
        ik.solvers.lookAt.IKPositionWeight = 0f;
        ik.solvers.aim.IKPositionWeight = 0f;
        ik.solvers.pelvis.positionWeight = 0f;
        ik.solvers.pelvis.rotationWeight = 0f;
        ik.solvers.pelvis.positionOffset = Vector3.zero;
        ik.solvers.pelvis.rotationOffset = Vector3.zero;
    }

    /// <summary>
    /// Starts from visualRoot's rotation and applies yaw about up, then roll about forward, then
    /// pitch about right, so pitch acts in the already yawed and rolled frame.
    /// </summary>
    private Quaternion BodyFrame(float pitch, float yaw, float roll)
        => visualRoot.rotation * Quaternion.AngleAxis(yaw, Vector3.up)
            * Quaternion.AngleAxis(roll, Vector3.forward) * Quaternion.AngleAxis(pitch, Vector3.right);

    /// <summary>
    /// Logs once, on the second qualifying call, so at least one posed frame precedes the
    /// measurement.
    /// </summary>
    public void LogSolvedPose()
    {
        if (diagnosticLogged || !IsActive || pelvis == null || head == null || visualRoot == null) return;
        if (++diagnosticFrames < 2) return;
        diagnosticLogged = true;
        // Without a neck the chest point is the head itself.
        var chest = neck?.Transform ?? head.Transform;
        var pelvisBasis = Numeric(visualRoot.up);
        var pelvisAim = Numeric(visualRoot.forward);
        float torso = BikeRiderGeometry.Pitch(Numeric(chest.position - pelvis.Transform.position), pelvisBasis, pelvisAim);
        float chestLean = spine.Length == 0 ? torso : BikeRiderGeometry.Pitch(Numeric(chest.position - spine[^1].Transform.position), pelvisBasis, pelvisAim);
        float headLean = head.FramePitch(visualRoot);
        MelonLogger.Msg($"Bike Pack solved rider body: {(cruiser ? "cruiser" : offroad ? "enduro" : "sport")}; " +
            $"initial={initialTorsoPitch:F1}deg, skinRest={skinRestTorsoPitch:F1}deg, torso={torso:F1}deg, chest={chestLean:F1}deg, head={headLean:F1}deg, " +
            $"pelvisBind={pelvisBindRecovered}, bindFallbacks={bindFallbackCount}, priorPelvisTilt={previousPelvisRotationOffset.x:F1}deg.");
    }

    // Measured neck (or head) to pelvis.
    private float TorsoPitch(Transform frame)
    {
        // Returns NaN when the pelvis or both neck and head are missing.
        var chest = neck?.Transform ?? head?.Transform;
        return pelvis != null && chest != null
            ? BikeRiderGeometry.Pitch(Numeric(chest.position - pelvis.Transform.position), Numeric(frame.up), Numeric(frame.forward))
            : float.NaN;
    }

    /// <summary>
    /// Feet keep their aligned rest rotation relative to the given contact rotation; hands get a
    /// fixed grip pitch per style.
    /// </summary>
    public Quaternion ContactRotation(AvatarIKGoal goal, Quaternion contactRotation)
    {
        if (goal == AvatarIKGoal.LeftFoot) return contactRotation * leftFootRest;
        if (goal == AvatarIKGoal.RightFoot) return contactRotation * rightFootRest;

        // Hand grip; the right hand twists with the throttle.
        Quaternion contactPose = Quaternion.Euler(cruiser ? 90f : offroad ? 86f : 96f, 0f, 0f);
        // Throttle clamped to 0..1 twists the right hand up to -8 degrees about up; half throttle
        // gives -4.
        if (goal == AvatarIKGoal.RightHand)
            contactPose *= Quaternion.AngleAxis(System.Math.Clamp(vehicle.currentThrottle, 0f, 1f) * -8f, Vector3.up);
        return contactRotation * contactPose;
    }

    /// <summary>
    /// Guarded by restored, so repeated calls do nothing and TryActivate cannot re-arm afterwards.
    /// </summary>
    public void Restore()
    {
        if (restored) return;
        restored = true;
        foreach (var bone in bones) bone.Restore();
        if (ik != null && ik.solvers != null)
        {
            ik.solvers.spine.IKPositionWeight = previousSpineWeight;
            ik.solvers.lookAt.IKPositionWeight = previousLookWeight;
            ik.solvers.aim.IKPositionWeight = previousAimWeight;
            ik.solvers.pelvis.positionWeight = previousPelvisPositionWeight;
            ik.solvers.pelvis.rotationWeight = previousPelvisRotationWeight;
            ik.solvers.pelvis.positionOffset = previousPelvisPositionOffset;
            ik.solvers.pelvis.rotationOffset = previousPelvisRotationOffset;
        }
        if (lookChanged && ownedLookController != null)
        {
            ownedLookController.enabled = previousLookEnabled;
            if (ownedLookAim != null) ownedLookAim.enabled = previousLookAimEnabled;
        }
        // The animator is restored only if TryActivate changed it and its controller is unchanged.
        if (IsActive && animator != null && animator.runtimeAnimatorController == originalController)
        {
            animator.applyRootMotion = previousRootMotion;
            animator.enabled = previousAnimatorEnabled;
        }
        IsActive = false;
    }

    /// <summary>
    /// Holds one bone's saved, rest and anatomical data; all writes go to localRotation except
    /// Align.
    /// </summary>
    private sealed class BoneState
    {
        /// <summary>
        /// Local rotation at construction, written back by Restore.
        /// </summary>
        private readonly Quaternion previousRotation;
        /// <summary>
        /// Starts as the bind or live rotation; KeepAlignedRest replaces it for torso bones with
        /// the upright pose.
        /// </summary>
        private Quaternion restRotation;
        /// <summary>
        /// Rotation in bone-local space whose axes are the bone's anatomical right, up and forward;
        /// Align inverts it so those axes land on the target frame's axes.
        /// </summary>
        private Quaternion anatomicalFrame;
        private bool anatomyValid;
        /// <summary>
        /// Avatar root axes expressed in this bone's local space, set by Calibrate.
        /// </summary>
        private Vector3 right;
        private Vector3 up;
        private Vector3 forward;
        public Transform Transform { get; }

        public BoneState(Transform transform, Quaternion rest, Transform avatarRoot)
        {
            Transform = transform; previousRotation = transform.localRotation; restRotation = rest;
            Calibrate(avatarRoot);
        }

        public void Calibrate(Transform root)
        {
            right = Transform.InverseTransformDirection(root.right).normalized;
            up = Transform.InverseTransformDirection(root.up).normalized;
            forward = Transform.InverseTransformDirection(root.forward).normalized;
        }

        public void SetAnatomy(Vector3 bodyUp, Vector3 bodyRight)
        {
            Vector3 localUp = Transform.InverseTransformDirection(bodyUp);
            Vector3 localRight = Transform.InverseTransformDirection(bodyRight);
            // Forward is the cross of right and up; when TryFrame fails, such as for parallel
            // inputs, anatomyValid is false and Align, KeepAlignedRest and FramePitch do nothing
            // or return NaN.
            anatomyValid = TryFrame(localRight, localUp, Vector3.Cross(localRight, localUp), out anatomicalFrame);
        }

        public void Align(Quaternion worldFrame)
        {
            if (Transform != null && anatomyValid) Transform.rotation = worldFrame * Quaternion.Inverse(anatomicalFrame);
        }

        public void KeepAlignedRest()
        {
            if (Transform != null && anatomyValid) restRotation = Transform.localRotation;
        }

        /// <summary>
        /// Pitch of the bone's anatomical up axis in world space, measured against the root's up
        /// and forward.
        /// </summary>
        public float FramePitch(Transform root)
            => anatomyValid && Transform != null
                ? BikeRiderGeometry.Pitch(Numeric(Transform.TransformDirection(anatomicalFrame * Vector3.up)),
                    Numeric(root.up), Numeric(root.forward))
                : float.NaN;

        public void ResetToRest()
        {
            if (Transform == null) return;
            Transform.localRotation = restRotation;
        }

        public void Rotate(float pitch, float yaw, float roll)
        {
            if (Transform == null) return;
            Transform.localRotation = restRotation * Quaternion.AngleAxis(yaw, up)
                * Quaternion.AngleAxis(roll, forward) * Quaternion.AngleAxis(pitch, right);
        }

        /// <summary>
        /// Bends about the bone's local x axis relative to rest.
        /// </summary>
        public void Curl(float degrees)
        {
            if (Transform != null) Transform.localRotation = restRotation * Quaternion.AngleAxis(degrees, Vector3.right);
        }

        public void Restore()
        {
            if (Transform == null) return;
            Transform.localRotation = previousRotation;
        }
    }

    /// <summary>
    /// Builds a rotation from BikeRiderGeometry.TryBasis output via LookRotation and rejects
    /// results with non-finite parts or a squared norm of 0.99 or less.
    /// </summary>
    private static bool TryFrame(Vector3 right, Vector3 up, Vector3 forward, out Quaternion rotation)
    {
        rotation = Quaternion.identity;
        if (!BikeRiderGeometry.TryBasis(Numeric(right), Numeric(up), Numeric(forward), out BikeRiderGeometry.Basis basis))
            return false;
        rotation = Quaternion.LookRotation(Unity(basis.Forward), Unity(basis.Up));
        return float.IsFinite(rotation.x) && float.IsFinite(rotation.y)
            && float.IsFinite(rotation.z) && float.IsFinite(rotation.w)
            && Quaternion.Dot(rotation, rotation) > 0.99f;
    }

    // Reads each skin bone's bind rotation relative to its parent from the mesh bind poses.
    private static Dictionary<System.IntPtr, Quaternion> ReadBindRotations(Avatar avatar)
    {
        // World bind matrix of each bone: renderer local-to-world times the inverse bind pose.
        var worldBind = new Dictionary<System.IntPtr, Matrix4x4>();
        var transforms = new Dictionary<System.IntPtr, Transform>();
        foreach (var skin in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh = skin.sharedMesh;
            var skinned = skin.bones;
            // Renderers with fewer than 8 bones are skipped.
            if (mesh == null || skinned == null || skinned.Length < 8) continue;
            Il2CppStructArray<Matrix4x4> binds;
            // Reading bindposes can throw; the renderer is then skipped and the warning counter
            // shared by all instances limits logging to once.
            try { binds = mesh.bindposes; }
            catch (System.Exception ex)
            {
                if (bindWarnings++ < 1)
                    MelonLogger.Warning("Bike Pack skin bind pose unavailable; keeping cached avatar rest rotations: " + ex.Message);
                continue;
            }
            // Bind pose and bone arrays must match one to one, or the renderer is skipped.
            if (binds == null || binds.Length != skinned.Length) continue;
            var meshToWorld = skin.transform.localToWorldMatrix;
            for (int i = 0; i < skinned.Length; i++)
            {
                var bone = skinned[i];
                // Bones outside the avatar are ignored, and for a bone shared by several renderers
                // the first one read wins.
                if (bone == null || !bone.IsChildOf(avatar.transform) || worldBind.ContainsKey(bone.Pointer)) continue;
                worldBind.Add(bone.Pointer, meshToWorld * binds[i].inverse);
                transforms.Add(bone.Pointer, bone);
            }
        }

        var result = new Dictionary<System.IntPtr, Quaternion>(worldBind.Count);
        foreach (var pair in worldBind)
        {
            var transform = transforms[pair.Key];
            // Bones without a parent get no entry and fall back to their live rotation in Cache.
            if (transform.parent == null) continue;
            // Uses the parent's bind matrix when the parent is itself a skin bone, else its
            // current world matrix.
            var parentWorld = worldBind.TryGetValue(transform.parent.Pointer, out var match)
                ? match : transform.parent.localToWorldMatrix;
            var local = parentWorld.inverse * pair.Value;
            // The columns of the parent-relative matrix are the bone's right, up and forward axes
            // in parent space.
            if (TryFrame(new Vector3(local.m00, local.m10, local.m20), new Vector3(local.m01, local.m11, local.m21),
                    new Vector3(local.m02, local.m12, local.m22), out var rotation))
                result.Add(pair.Key, rotation);
        }
        return result;
    }

    /// <summary>
    /// Converts between Unity and System.Numerics vectors for BikeRiderGeometry.
    /// </summary>
    private static System.Numerics.Vector3 Numeric(Vector3 value) => new(value.x, value.y, value.z);

    private static Vector3 Unity(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// Curl angle in degrees; Apply scales it by the mount blend.
    /// </summary>
    private sealed record FingerState(BoneState Bone, float Curl)
    {
        public void Apply(float blend) => Bone.Curl(Curl * blend);
    }

    /// <summary>
    /// Takes hand children whose name contains Hand and a finger name, following each chain at most
    /// three joints deep and stopping at names ending in end.
    /// </summary>
    private static void CaptureFingers(Transform hand, System.Func<Transform, BoneState> capture, List<FingerState> fingers)
    {
        void AddChain(Transform bone, bool thumb, int joint)
        {
            if (joint >= 3 || bone.name.EndsWith("end", System.StringComparison.OrdinalIgnoreCase)) return;
            var state = capture(bone);
            // Thumb joints curl 12 then 25 degrees; other fingers 30, 52 then 40.
            if (state != null) fingers.Add(new FingerState(state, thumb ? (joint == 0 ? 12f : 25f) : joint == 0 ? 30f : joint == 1 ? 52f : 40f));
            for (int i = 0; i < bone.childCount; i++) AddChain(bone.GetChild(i), thumb, joint + 1);
        }
        if (hand == null) return;
        for (int i = 0; i < hand.childCount; i++)
        {
            var bone = hand.GetChild(i);
            var name = bone.name;
            // Children without Hand in their name are skipped, along with their subtrees.
            if (!name.Contains("Hand", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (name.Contains("Index", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Middle", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Ring", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Pinky", System.StringComparison.OrdinalIgnoreCase)
                || name.Contains("Thumb", System.StringComparison.OrdinalIgnoreCase))
                AddChain(bone, name.Contains("Thumb", System.StringComparison.OrdinalIgnoreCase), 0);
        }
    }
}
