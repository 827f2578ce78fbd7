// Plain stand-in for the host (the game's vehicles, not the game's code): written from the mod's call sites and the plain
// behaviour the jobs run through (get in/out, input, native car step, colour, spawn, save data). No physics is simulated.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles.Modification;
using UnityEngine;
using Object = UnityEngine.Object;
using Il2CppList = Il2CppSystem.Collections.Generic;

namespace Il2CppScheduleOne.Vehicles
{
    public class VehicleInputState
    {
        private readonly LandVehicle vehicle;
        public VehicleInputState(LandVehicle vehicle) { this.vehicle = vehicle; }
        // The driver's controls reach the vehicle (local driver, not typing, not paused).
        public bool IsAcceptingInput => vehicle != null && vehicle.LocalPlayerIsDriver && !GameInput.IsTyping &&
            (PauseMenu.Instance == null || !PauseMenu.Instance.IsPaused);
    }

    public class VehicleObstacle : MonoBehaviour { public Vector3 center; public Vector3 size = Vector3.one; }
    public class VehicleAgent : MonoBehaviour { }
    public class VehicleHumanoidColliders : MonoBehaviour { }

    public class LandVehicle : MonoBehaviour
    {
        public string vehicleCode = "";
        public string vehicleName = "";
        public float vehiclePrice;
        public Rigidbody Rb;
        public Il2CppReferenceArray<VehicleSeat> Seats;
        public Il2CppReferenceArray<WheelCollider> driveWheels, steerWheels, handbrakeWheels;
        public Il2CppList.List<Wheel> wheels = new();
        public Il2CppList.List<Transform> exitPoints = new();
        public Il2CppList.List<PlayerPusher> pushers = new();
        public BoxCollider boundingBox;
        public InteractableObject intObj;
        public VehicleLights lights;
        public VehicleHumanoidColliders HumanoidColliderContainer;
        public bool UseHumanoidCollider = true;
        public VehicleObstacle NavMeshObstacle;
        public VehicleAgent Agent;
        public Il2CppReferenceArray<Graffiti.SpraySurface> _spraySurfaces;
        public GameObject vehicleModel;
        public Transform cameraOrigin, centerOfMass;
        public float maxSteeringAngle = 35f, steerRate = 100f, TopSpeed = 120f, downforce = 0.5f;
        public float EngineTorque = 1500f, BrakeTorque = 3000f, HandbrakeTorque = 5000f;
        public bool handbrakeOverride, overrideControls;
        public float throttleOverride, steerOverride;
        public Action onHandbrakeApplied;
        public EVehicleColor _OwnedColor_k__BackingField;

        public string VehicleCode => vehicleCode;
        public float VehiclePrice => vehiclePrice;
        public EVehicleColor OwnedColor => _OwnedColor_k__BackingField;
        public Guid GUID { get; set; }
        public bool IsPlayerOwned { get; set; }
        public bool IsSpawned { get; set; }
        public bool IsVisible { get; private set; } = true;
        public bool IsPhysicallySimulated { get; private set; }
        public bool HasChanged { get; set; }
        public float Speed_Kmh { get; private set; }
        public float currentThrottle { get; private set; }
        public float CurrentSteerAngle { get; private set; }
        public bool BrakesApplied { get; private set; }
        public bool HandbrakeApplied { get; set; }
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        // Made on each read, so a clone never shares its prefab's state.
        public VehicleInputState State => new(this);

        public bool IsOccupied
        {
            get
            {
                if (Seats == null) return false;
                foreach (var seat in Seats) if (seat != null && seat.Occupant != null) return true;
                return false;
            }
        }

        public bool LocalPlayerIsInVehicle
        {
            get { var local = Player.Local; return local != null && local.CurrentVehicle != null && local.CurrentVehicle == NetworkObject; }
        }

        public bool LocalPlayerIsDriver
        {
            get
            {
                var local = Player.Local;
                if (local == null || Seats == null) return false;
                foreach (var seat in Seats) if (seat != null && seat.isDriverSeat && seat.Occupant == local) return true;
                return false;
            }
        }

        // The exit point nearest the local player (null when the vehicle has none).
        public Transform closestExitPoint
        {
            get
            {
                Transform best = null;
                float bestDistance = float.PositiveInfinity;
                if (exitPoints == null) return null;
                var from = Player.Local != null ? Player.Local.transform.position : transform.position;
                foreach (var point in exitPoints)
                {
                    if (point == null) continue;
                    float distance = (point.position - from).sqrMagnitude;
                    if (distance < bestDistance) { best = point; bestDistance = distance; }
                }
                return best;
            }
        }

        // Registers with the manager and listens to its interactable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var manager = NetworkSingleton<VehicleManager>.Instance;
            if (manager != null && !VehicleManager.Contains(manager.AllVehicles, this)) manager.AllVehicles.Add(this);
            if (intObj != null)
            {
                intObj.onHovered += Hovered;
                intObj.onInteractStart += Interacted;
            }
        }

        // The driver's input: motion axis y is the throttle, x the steering (or the override controls).
        public void Update()
        {
            if (LocalPlayerIsDriver && State.IsAcceptingInput)
            {
                var axis = GameInput.MotionAxis;
                currentThrottle = Mathf.Clamp(axis.y, -1f, 1f);
                CurrentSteerAngle = Mathf.Clamp(axis.x, -1f, 1f) * maxSteeringAngle;
            }
            else if (overrideControls)
            {
                currentThrottle = Mathf.Clamp(throttleOverride, -1f, 1f);
                CurrentSteerAngle = Mathf.Clamp(steerOverride, -1f, 1f) * maxSteeringAngle;
            }
            else
            {
                currentThrottle = 0f;
                CurrentSteerAngle = 0f;
            }
        }

        // The native car step.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (!IsSpawned) return;
            UpdatePhysicallySimulated(false);
            UpdateSpeedCalculation();
            SetObstaclesActive(Mathf.Abs(Speed_Kmh) < 1f);
            if (!IsPhysicallySimulated) return;
            ApplyThrottle();
            ApplySteerAngle();
            ApplyDownForce();
            UpdateTurnOver();
            UpdateOutOfBounds();
        }

        // Motor torque on the drive wheels; throttle against the motion brakes; Jump holds the handbrake.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyThrottle()
        {
            float forward = Speed_Kmh / 3.6f;
            bool braking = Mathf.Abs(currentThrottle) > 0.01f && Mathf.Abs(forward) > 0.5f && (currentThrottle > 0f) != (forward > 0f);
            SetIsBraking(braking);
            SetIsReversing(forward < -0.2f && currentThrottle < 0f);
            bool handbrake = overrideControls ? handbrakeOverride : LocalPlayerIsDriver && State.IsAcceptingInput && GameInput.GetButton(GameInput.ButtonCode.Jump);
            if (handbrake && !HandbrakeApplied) onHandbrakeApplied?.Invoke();
            HandbrakeApplied = handbrake;
            if (driveWheels != null)
                foreach (var wheel in driveWheels) if (wheel != null) wheel.motorTorque = braking ? 0f : currentThrottle * EngineTorque;
            if (wheels != null)
                foreach (var wheel in wheels) if (wheel != null && wheel.wheelCollider != null) wheel.wheelCollider.brakeTorque = braking ? BrakeTorque : 0f;
            if (HandbrakeApplied && handbrakeWheels != null)
                foreach (var wheel in handbrakeWheels) if (wheel != null) wheel.brakeTorque = HandbrakeTorque;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySteerAngle()
        {
            if (steerWheels == null) return;
            foreach (var wheel in steerWheels) if (wheel != null) wheel.steerAngle = CurrentSteerAngle;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDownForce()
        {
            if (Rb != null && downforce > 0f) Rb.AddForce(-transform.up * downforce * Mathf.Abs(Speed_Kmh / 3.6f), ForceMode.Acceleration);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTurnOver() { }

        public void UpdatePhysicallySimulated(bool force)
        {
            bool simulated = IsSpawned && gameObject.activeInHierarchy;
            if (simulated == IsPhysicallySimulated && !force) return;
            IsPhysicallySimulated = simulated;
            if (wheels != null)
                foreach (var wheel in wheels) if (wheel != null) wheel.SetPhysicsEnabled(simulated);
        }

        public void UpdateSpeedCalculation() => Speed_Kmh = Rb != null ? Vector3.Dot(Rb.velocity, transform.forward) * 3.6f : 0f;

        public void SetObstaclesActive(bool active)
        {
            if (NavMeshObstacle != null) NavMeshObstacle.enabled = active;
        }

        public void UpdateOutOfBounds() { }
        public void SetIsBraking(bool braking) => BrakesApplied = braking;
        public void SetIsReversing(bool reversing) { }

        // Shows or hides the vehicle: its renderers and its interactable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisible(bool visible)
        {
            IsVisible = visible;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
            if (intObj != null) intObj.gameObject.SetActive(visible);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }

        // The interact prompt: an owned, empty vehicle can be driven.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hovered()
        {
            if (intObj == null) return;
            if (IsOccupied || !IsPlayerOwned)
            {
                intObj.SetMessage(IsOccupied ? "Occupied" : "Not your vehicle");
                intObj.SetInteractableState(InteractableObject.EInteractableState.Invalid);
                return;
            }
            intObj.SetMessage("Drive");
            intObj.SetInteractableState(InteractableObject.EInteractableState.Default);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted() => EnterVehicle();

        // Seats the local player in the driver's seat (or the first free one).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterVehicle()
        {
            var local = Player.Local;
            if (local == null || local.IsInVehicle || Seats == null) return;
            VehicleSeat free = null;
            foreach (var seat in Seats)
            {
                if (seat == null || seat.Occupant != null) continue;
                if (seat.isDriverSeat) { free = seat; break; }
                free ??= seat;
            }
            if (free != null) local.EnterVehicle(this, free);
        }

        // Stands the local player at the exit point nearest to them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExitVehicle()
        {
            var local = Player.Local;
            if (local == null || !LocalPlayerIsInVehicle) return;
            local.ExitVehicle(closestExitPoint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLocalPlayerEnter() => HasChanged = true;

        public void OnLocalPlayerExit() => HasChanged = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyColor(EVehicleColor col) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyOwnedColor() => ApplyColor(OwnedColor);

        public void SendOwnedColor(EVehicleColor col) => RpcLogic___SetOwnedColor_1679996372(col);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetOwnedColor_1679996372(EVehicleColor col)
        {
            _OwnedColor_k__BackingField = col;
            ApplyOwnedColor();
            HasChanged = true;
        }

        // Applies saved data: GUID, colour, position and rotation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(VehicleData data)
        {
            if (data == null) return;
            if (Guid.TryParse(data.GUID, out var guid)) GUID = guid;
            transform.SetPositionAndRotation(data.Position, data.Rotation);
            _OwnedColor_k__BackingField = data.Color;
            ApplyOwnedColor();
        }

        public VehicleData GetVehicleData() => new()
        {
            VehicleCode = vehicleCode, GUID = GUID.ToString(), Position = transform.position, Rotation = transform.rotation, Color = OwnedColor
        };

        /// <summary>
        /// The despawnType argument is ignored and the GameObject is always destroyed, whereas
        /// FishNet's Despawn can return the object to its pool when the type asks for pooling.
        /// </summary>
        public void Despawn(Il2CppSystem.Nullable<DespawnType> despawnType)
        {
            if (LocalPlayerIsInVehicle) Player.Local.ExitVehicle(closestExitPoint);
            IsSpawned = false;
            var manager = NetworkSingleton<VehicleManager>.Instance;
            if (manager != null) { manager.AllVehicles.Remove(this); manager.PlayerOwnedVehicles.Remove(this); }
            Object.Destroy(gameObject);
        }
    }

    public class VehicleSeat : MonoBehaviour
    {
        public bool isDriverSeat;
        public Player Occupant { get; set; }
    }

    public class Wheel : MonoBehaviour
    {
        public WheelCollider wheelCollider;
        public LandVehicle vehicle;
        public bool IsSteerWheel;
        public Collider staticCollider;
        public Transform wheelModel;
        public bool DriftParticlesEnabled = true, DriftAudioEnabled = true;
        public ParticleSystem DriftParticles;
        public AudioSource DriftAudioSource;

        public void FixedUpdate() => FixedUpdateWheel();
        public void Update() => FakeWheelRotation();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdateWheel() { }

        // Places the wheel model at the collider's pose.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FakeWheelRotation()
        {
            if (wheelModel == null || wheelCollider == null || !wheelCollider.enabled) return;
            wheelCollider.GetWorldPose(out var position, out var rotation);
            wheelModel.position = position;
            wheelModel.rotation = rotation;
        }

        // Physics on: the wheel collider carries the car; off: the static collider does.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPhysicsEnabled(bool enabled)
        {
            if (wheelCollider != null) wheelCollider.enabled = enabled;
            if (staticCollider != null) staticCollider.enabled = !enabled;
        }
    }

    public class VehicleFX : MonoBehaviour
    {
        public Il2CppReferenceArray<ParticleSystem> exhaustFX = new(0L);
    }

    public class PlayerPusher : MonoBehaviour
    {
        public void SetEnabled(bool active) { }
    }

    // The light control: HeadlightsOn (the game's light key toggles it); Update refreshes the visuals.
    public class VehicleLights : MonoBehaviour
    {
        public bool HeadlightsOn { get; set; }
        public Il2CppReferenceArray<OptimizedLight> headLights = new(0L);

        public void Update() => UpdateVisuals();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVisuals()
        {
            if (headLights == null) return;
            foreach (var light in headLights)
                if (light != null && light.Enabled != HeadlightsOn) light.SetEnabled(HeadlightsOn);
        }
    }

    // Turns the Light on its GameObject on and off.
    public class OptimizedLight : MonoBehaviour
    {
        public bool Enabled { get; private set; }

        public void SetEnabled(bool on)
        {
            Enabled = on;
            UpdateLightState();
        }

        public void UpdateLightState()
        {
            var light = GetComponent<Light>();
            if (light != null) light.enabled = Enabled;
        }
    }

    public class VehicleManager : NetworkSingleton<VehicleManager>
    {
        public Il2CppList.List<LandVehicle> VehiclePrefabs = new();
        public Il2CppList.List<LandVehicle> AllVehicles = new();
        public Il2CppList.List<LandVehicle> PlayerOwnedVehicles = new();
        /// <summary>
        /// Fixed at true in this stub, whereas FishNet's IsServer on a network behaviour is true
        /// only where the server side is running, so it is false on a plain client.
        /// </summary>
        public bool IsServer => true;
        public bool HasChanged { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
            VehiclePrefabs ??= new();
            AllVehicles ??= new();
            PlayerOwnedVehicles ??= new();
        }

        public LandVehicle GetPrefab(string vehicleCode)
        {
            if (VehiclePrefabs != null)
                foreach (var prefab in VehiclePrefabs)
                    if (prefab != null && string.Equals(prefab.vehicleCode, vehicleCode, StringComparison.OrdinalIgnoreCase)) return prefab;
            return null;
        }

        // Instantiates the prefab with that code, places, registers and returns it (null for an unknown code).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LandVehicle SpawnAndReturnVehicle(string vehicleCode, Vector3 position, Quaternion rotation, bool playerOwned)
        {
            var prefab = GetPrefab(vehicleCode);
            if (prefab == null) return null;
            var vehicle = Object.Instantiate(prefab);
            vehicle.gameObject.name = prefab.gameObject.name;
            vehicle.transform.SetParent(null, false);
            vehicle.transform.SetPositionAndRotation(position, rotation);
            if (!vehicle.gameObject.activeSelf) vehicle.gameObject.SetActive(true);
            vehicle.GUID = Guid.NewGuid();
            vehicle.IsPlayerOwned = playerOwned;
            vehicle.IsSpawned = true;
            var network = vehicle.NetworkObject;
            AllVehicles.Add(vehicle);
            if (playerOwned) PlayerOwnedVehicles.Add(vehicle);
            HasChanged = true;
            return vehicle;
        }

        // The plain save: one owned vehicle per line, `code=… guid=… position=x,y,z rotation=pitch,yaw,roll color=Name`.
        public System.Collections.Generic.List<string> GetSaveLines()
        {
            var lines = new System.Collections.Generic.List<string>();
            foreach (var vehicle in PlayerOwnedVehicles)
            {
                if (vehicle == null || !vehicle.IsSpawned) continue;
                var data = vehicle.GetVehicleData();
                var e = SaveText.Euler(data.Rotation);
                lines.Add($"vehicle code={data.VehicleCode} guid={data.GUID} position={SaveText.Vector(data.Position)} rotation={SaveText.Vector(e)} color={data.Color}");
            }
            return lines;
        }

        // Spawns a saved vehicle by its code and loads its data into it.
        public LandVehicle LoadVehicle(VehicleData data)
        {
            var vehicle = SpawnAndReturnVehicle(data.VehicleCode, data.Position, data.Rotation, true);
            if (vehicle != null) vehicle.Load(data);
            return vehicle;
        }

        internal static bool Contains(Il2CppList.List<LandVehicle> list, LandVehicle vehicle)
        {
            if (list == null) return false;
            foreach (var item in list) if (item == vehicle) return true;
            return false;
        }
    }

    // Readable numbers for the save file.
    public static class SaveText
    {
        public static string Vector(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", Clean(v.x), Clean(v.y), Clean(v.z));
        static float Clean(float f) => MathF.Abs(f) < 0.0005f ? 0f : f;

        public static bool TryVector(string text, out Vector3 value)
        {
            value = Vector3.zero;
            var parts = text.Split(',');
            if (parts.Length != 3) return false;
            var f = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return false;
            value = new Vector3(f[0], f[1], f[2]);
            return true;
        }

        // Euler angles (degrees) such that Quaternion.Euler(result) == q (Z, then X, then Y).
        public static Vector3 Euler(Quaternion q)
        {
            float m02 = 2f * (q.x * q.z + q.w * q.y), m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
            float m12 = 2f * (q.y * q.z - q.w * q.x), m10 = 2f * (q.x * q.y + q.w * q.z), m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
            float x = MathF.Asin(Math.Clamp(-m12, -1f, 1f));
            float y, z;
            if (MathF.Abs(m12) < 0.9999f) { y = MathF.Atan2(m02, m22); z = MathF.Atan2(m10, m11); }
            else { float m00 = 1f - 2f * (q.y * q.y + q.z * q.z), m20 = 2f * (q.x * q.z - q.w * q.y); y = MathF.Atan2(-m20, m00); z = 0f; }
            const float deg = 180f / MathF.PI;
            return new Vector3(x * deg, y * deg, z * deg);
        }

        public static VehicleData ParseVehicle(string line)
        {
            var data = new VehicleData();
            foreach (var part in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part[..eq], value = part[(eq + 1)..];
                switch (key)
                {
                    case "code": data.VehicleCode = value; break;
                    case "guid": data.GUID = value; break;
                    case "position": if (TryVector(value, out var p)) data.Position = p; break;
                    case "rotation": if (TryVector(value, out var r)) data.Rotation = Quaternion.Euler(r.x, r.y, r.z); break;
                    case "color":
                        if (Enum.TryParse(value, true, out EVehicleColor color) && Enum.IsDefined(typeof(EVehicleColor), color)) data.Color = color;
                        break;
                }
            }
            return string.IsNullOrEmpty(data.VehicleCode) ? null : data;
        }
    }
}

namespace Il2CppScheduleOne.Vehicles.Sound
{
    public class AudioSourceController : MonoBehaviour
    {
        public float VolumeMultiplier = 1f;
        public void Stop() { }
    }

    public class VehicleSound : MonoBehaviour
    {
        public float EngineVolumeMultiplier = 1f, EnginePitchMultiplier = 1f;
        public AudioSourceController EngineStartSource, EngineIdleSource, EngineLoopSource;
    }
}

namespace Il2CppScheduleOne.Vehicles.Modification
{
    public enum EVehicleColor
    {
        Black, DarkGrey, LightGrey, White, Yellow, Orange, Red, DullRed,
        Pink, Purple, Navy, DarkBlue, LightBlue, Cyan, LightGreen, DarkGreen
    }

    public class VehicleColorData
    {
        public EVehicleColor color;
        public Color MaterialColor;
        public VehicleColorData(EVehicleColor color, Color materialColor) { this.color = color; MaterialColor = materialColor; }
    }

    public class VehicleColors : Singleton<VehicleColors>
    {
        public Il2CppList.List<VehicleColorData> colorLibrary = new();
    }
}
