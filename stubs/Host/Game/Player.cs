// Plain stand-in for the host (the game's player, avatar and IK components, not the game's or FinalIK's code): data and the
// plain get-in/get-out written from the mod's call sites. No animation or IK is solved.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using NetworkObject = Il2CppFishNet.Object.NetworkObject;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerInputState
    {
        private readonly Player player;
        public PlayerInputState(Player player) { this.player = player; }
        // On foot and free to act.
        public bool IsAcceptingInput => player != null && !player.IsInVehicle && !GameInput.IsTyping &&
            (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused);
    }

    public class Player : MonoBehaviour
    {
        public static Player Local { get; set; }
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; set; } = new();

        public bool IsLocalPlayer;
        public CharacterController CharacterController;
        public CapsuleCollider CapCol;
        public Avatar Avatar;
        public Equippable Equipped;
        public bool IsArrested, IsTased, IsUnconscious, IsRagdolled, IsSleeping;
        public bool ThirdPersonMeshesVisibleToLocalPlayer { get; private set; }
        public NetworkObject CurrentVehicle { get; private set; }
        public VehicleSeat CurrentSeat { get; private set; }
        public bool IsInVehicle => CurrentVehicle != null;

        private PlayerInputState onFoot;
        public PlayerInputState OnFootState => onFoot ??= new PlayerInputState(this);

        public void Awake()
        {
            if (IsLocalPlayer && Local == null) Local = this;
            foreach (var player in PlayerList) if (player == this) return;
            PlayerList.Add(this);
        }

        public void SetThirdPersonMeshesVisibility(bool visible) => ThirdPersonMeshesVisibleToLocalPlayer = visible;

        // Seats the player: parented to the seat, the walking collider off, then the vehicle is told.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterVehicle(LandVehicle vehicle, VehicleSeat seat)
        {
            if (vehicle == null || seat == null || IsInVehicle) return;
            CurrentVehicle = vehicle.NetworkObject;
            CurrentSeat = seat;
            seat.Occupant = this;
            if (CharacterController != null) CharacterController.enabled = false;
            transform.SetParent(seat.transform, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            if (IsLocalPlayer) vehicle.OnLocalPlayerEnter();
        }

        // Stands the player at the exit point (upright, facing its heading) and frees the seat.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle(Transform exitPoint)
        {
            var vehicle = CurrentVehicle != null ? CurrentVehicle.GetComponent<LandVehicle>() : null;
            if (CurrentSeat != null && CurrentSeat.Occupant == this) CurrentSeat.Occupant = null;
            CurrentSeat = null;
            CurrentVehicle = null;
            var point = exitPoint != null ? exitPoint : vehicle != null ? vehicle.transform : transform;
            var forward = Vector3.ProjectOnPlane(point.forward, Vector3.up);
            var position = point.position;
            transform.SetParent(null, true);
            transform.SetPositionAndRotation(position,
                Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward, Vector3.up));
            if (CharacterController != null) CharacterController.enabled = true;
            if (vehicle != null && IsLocalPlayer) vehicle.OnLocalPlayerExit();
        }
    }

    // The view: follows the local player's head, or the vehicle's camera origin while seated.
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public int ActiveUIElementCount;
        public bool FreeCamEnabled;
        public bool FollowPlayer = true;

        public void LateUpdate()
        {
            var player = Player.Local;
            if (!FollowPlayer || player == null) return;
            var vehicle = player.CurrentVehicle != null ? player.CurrentVehicle.GetComponent<LandVehicle>() : null;
            transform.position = vehicle != null && vehicle.cameraOrigin != null
                ? vehicle.cameraOrigin.position
                : player.transform.position + Vector3.up * 1.65f;
            transform.rotation = player.transform.rotation;
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public const float DefaultCharacterControllerHeight = 1.85f;
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public Transform HipBone, LowestSpine, MiddleSpine, LeftShoulder, RightShoulder;
        public Transform BodyContainer;
        public Animation.AvatarAnimation Animation;
        public AvatarLookController LookController;
        public bool IsCulled, Ragdolled;

        public void SetVisible(bool visible)
        {
            if (BodyContainer != null) BodyContainer.gameObject.SetActive(visible);
        }
    }

    public class AvatarLookController : MonoBehaviour
    {
        public AimIK Aim;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public class AvatarIKController : MonoBehaviour
    {
        public BipedIK BodyIK;
    }

    public class AvatarAnimation : MonoBehaviour
    {
        public Animator _animator;
        public AvatarIKController _ikController;
        public bool AnimationEnabled = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() => RefreshAnimatorActive();

        // The animator runs while animation is enabled and the avatar is not culled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshAnimatorActive()
        {
            var avatar = GetComponent<Avatar>();
            bool active = AnimationEnabled && (avatar == null || !avatar.IsCulled);
            if (_animator != null && _animator.enabled != active) _animator.enabled = active;
        }
    }
}

namespace Il2CppRootMotion
{
    public class SolverManager : MonoBehaviour
    {
        public bool componentInitiated;

        public void Start() => componentInitiated = true;

        // Where the solver would run each frame (no IK is solved).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}

namespace Il2CppRootMotion.FinalIK
{
    public class IKSolver
    {
        public float IKPositionWeight = 1f;
        public Vector3 IKPosition;
    }

    public class IKSolverSpine : IKSolver { }
    public class IKSolverLookAt : IKSolver { }
    public class IKSolverAim : IKSolver { }

    public class IKSolverLimb : IKSolver
    {
        /// <summary>
        /// FinalIK's BendModifier also has Animation, Target, Parent and Arm ahead of Goal, so Goal
        /// is 4 in both. This stub declares only Goal, which leaves a new solver's bendModifier at
        /// 0, a value with no name here.
        /// </summary>
        public enum BendModifier { Goal = 4 }
        public Transform target, bendGoal;
        public BendModifier bendModifier;
        public float bendModifierWeight = 1f, maintainRotationWeight;
        public Quaternion IKRotation = Quaternion.identity;
        public float IKRotationWeight;
        public IKSolverLimb() => IKPositionWeight = 0f;
    }

    public class IKConstraintsBiped
    {
        public float positionWeight, rotationWeight;
        public Vector3 positionOffset, rotationOffset;
    }

    public class BipedReferences
    {
        public Transform pelvis, head;
        public Transform leftThigh, leftCalf, leftFoot, rightThigh, rightCalf, rightFoot;
        public Transform leftUpperArm, leftForearm, leftHand, rightUpperArm, rightForearm, rightHand;
        public Il2CppReferenceArray<Transform> spine;
    }

    public class BipedIKSolvers
    {
        public IKSolverSpine spine = new();
        public IKSolverLookAt lookAt = new();
        public IKSolverAim aim = new();
        public IKConstraintsBiped pelvis = new();
        public IKSolverLimb leftHand = new(), rightHand = new(), leftFoot = new(), rightFoot = new();
    }

    public class BipedIK : SolverManager
    {
        public BipedReferences references = new();
        public BipedIKSolvers solvers = new();

        public IKSolverLimb GetGoalIK(AvatarIKGoal goal) => goal switch
        {
            AvatarIKGoal.LeftHand => solvers.leftHand,
            AvatarIKGoal.RightHand => solvers.rightHand,
            AvatarIKGoal.LeftFoot => solvers.leftFoot,
            AvatarIKGoal.RightFoot => solvers.rightFoot,
            _ => null
        };

        public Vector3 GetIKPosition(AvatarIKGoal goal) => GetGoalIK(goal).IKPosition;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => GetGoalIK(goal).IKRotation;
        public float GetIKPositionWeight(AvatarIKGoal goal) => GetGoalIK(goal).IKPositionWeight;
        public float GetIKRotationWeight(AvatarIKGoal goal) => GetGoalIK(goal).IKRotationWeight;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 position) => GetGoalIK(goal).IKPosition = position;
        public void SetIKRotation(AvatarIKGoal goal, Quaternion rotation) => GetGoalIK(goal).IKRotation = rotation;
        public void SetIKPositionWeight(AvatarIKGoal goal, float weight) => GetGoalIK(goal).IKPositionWeight = weight;
        public void SetIKRotationWeight(AvatarIKGoal goal, float weight) => GetGoalIK(goal).IKRotationWeight = weight;

        // Solves on demand (no IK is solved).
        public void UpdateBipedIK() { }
    }

    /// <summary>
    /// FinalIK's AimIK holds an IKSolverAim in a solver field, but this stub declares nothing
    /// beyond what SolverManager gives.
    /// </summary>
    public class AimIK : SolverManager
    {
    }
}
