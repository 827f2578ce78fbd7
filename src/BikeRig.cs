/*
 * Turns stock LandVehicle objects into bicycles and motorcycles, then drives and animates them
 * with its own physics. Configure rebuilds a vehicle once. It hides the native graphics, colliders
 * and effects, keeps two native wheel colliders, adds a body box and a mount trigger, builds the
 * bike model, and stores a Rig keyed by the vehicle's instance ID. Harmony prefixes look up that
 * dictionary and skip the native throttle, steering, force and wheel code for rigged vehicles,
 * while any other vehicle runs unchanged. On each physics step FixedUpdate calls ApplyPhysics for
 * drive, brakes, balance, stunts and grip, and Update animates the wheels, steering, crank and
 * rider once per frame.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Sound;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ScheduleIBikePack {
    internal static class BikeRig {
        /// <summary>
        /// Rig state for each configured vehicle, keyed by Unity instance ID. Every patch decides
        /// whether to take over a vehicle by whether its key is present here. Update removes
        /// entries whose vehicle has been destroyed.
        /// </summary>
        private static readonly Dictionary<int, Rig> rigs = new();

        /// <summary>
        /// Scratch list that Update reuses to collect destroyed keys, because the dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private static readonly List<int> deadRigs = new();

        /// <summary>
        /// Count of exceptions caught in Update. Only the first three are logged, until Reset sets
        /// the count back to zero.
        /// </summary>
        private static int failures;

        /// <summary>
        /// Cache of IsRough results keyed by collider instance ID. The collider is stored
        /// alongside, so a cached entry is used only when it refers to the very same object.
        /// </summary>
        private static readonly Dictionary<int, (Collider Collider, bool Rough)> surfaceKinds = new();

        /// <summary>
        /// Mutable state for one vehicle, shared by the physics step, the collision postfix and the
        /// per-frame animation. Its reference fields point at objects created or adopted in
        /// Configure.
        /// </summary>
        private sealed class Rig {
            public LandVehicle Vehicle = null!;

            public BikeSpec Spec = null!;

            public WheelCollider Front = null!;

            public WheelCollider Rear = null!;

            public Transform Model = null!;

            public BoxCollider Body = null!;

            public BoxCollider MountTrigger = null!;

            public Transform FrontVisual = null!;

            public Transform RearVisual = null!;

            public Transform Steering = null!;

            public Transform Crank = null!;

            /// <summary>
            /// Wheel spin in degrees, wrapped to 0–360 in Update and applied to both wheel visuals.
            /// </summary>
            public float WheelAngle;

            public float CrankAngle;

            /// <summary>
            /// Smoothed lean target in radians; the roll torque in ApplyPhysics pushes the frame
            /// toward it.
            /// </summary>
            public float TargetRollRadians;

            /// <summary>
            /// Brake amount eased toward the button state by BikeHandling.ApproachBrake. It feeds
            /// the brake torques, the pitch balance and the stunt logic.
            /// </summary>
            public float BrakeEffort;

            /// <summary>
            /// Front steer angle in degrees after smoothing, written to the front WheelCollider on
            /// every step.
            /// </summary>
            public float SteerDegrees;

            /// <summary>
            /// Yaw command that the motorcycle arcade handling eases toward. It is zeroed whenever
            /// both-wheel contact is lost and by ResetArcadeState.
            /// </summary>
            public float DesiredYawRadians;

            /// <summary>
            /// Contact blend eased by BikeArcadeHandling.ApproachContact and passed to
            /// SupportWeight.
            /// </summary>
            public float ArcadeContactWeight;

            /// <summary>
            /// Time.time before which a hard impact blocks arcade support and stunts.
            /// AfterCollision sets it 0.25 s ahead.
            /// </summary>
            public float CollisionBlockedUntil;

            /// <summary>
            /// Smoothed stunt lean input. It is forced to zero when motorcycle input is
            /// unavailable, and is exposed through RiderLean for posing the rider.
            /// </summary>
            public float RiderLean;

            public float StuntPitchTarget;

            /// <summary>
            /// Speed at the end of the previous physics step. AfterCollision uses it, alongside the
            /// post-contact velocity, to estimate closing speed.
            /// </summary>
            public float PreviousSpeed;

            /// <summary>
            /// Forward offset that a stunt currently adds to the centre of mass. It is compared
            /// with the new target so the rigidbody is written only when the value changes.
            /// </summary>
            public float CenterShift;

            /// <summary>
            /// True while a stunt is active; the value is passed back into BikeStunts.Calculate on
            /// the next step.
            /// </summary>
            public bool StuntSettling;

            /// <summary>
            /// Handlebar local rotation captured at build time. Steering is applied on top of this
            /// value each time rather than accumulated.
            /// </summary>
            public Quaternion SteeringRest;

            /// <summary>
            /// Native renderers and LOD groups hidden in Configure, kept so SuppressNativeGraphics
            /// can hide them again later.
            /// </summary>
            public Renderer[] NativeRenderers = Array.Empty<Renderer>();

            public LODGroup[] NativeLods = Array.Empty<LODGroup>();

            /// <summary>
            /// Last ground normal seen by either wheel. It stays unchanged while the bike is
            /// airborne, so naturalPitch still has a reference.
            /// </summary>
            public Vector3 TerrainNormal = Vector3.up;

            /// <summary>
            /// Last sideways grip written to the wheels. NaN never compares equal to anything, so
            /// the first grounded step always writes friction; AfterStart resets it to NaN for the
            /// same reason.
            /// </summary>
            public float LastGrip = float.NaN;

            /// <summary>
            /// Fixed 16-slot hit buffer that SampleGround reuses, so no array is allocated each
            /// step.
            /// </summary>
            public readonly Il2CppStructArray<RaycastHit> GroundHits = new(16L);

            /// <summary>
            /// Axis the handlebars and the front wheel visual turn about, in model space. It is
            /// vertical for bicycles and derived from the steering-to-hub line for motorcycles.
            /// </summary>
            public Vector3 SteeringAxis = Vector3.up;

            /// <summary>
            /// Handlebar rotation from the last RefreshSteering. AnimateWheel reuses it so the
            /// front wheel turns with the bars.
            /// </summary>
            public Quaternion VisualSteer = Quaternion.identity;
        }

        /// <summary>
        /// Installs the hooks. The eight prefixes skip the native method only for rigged vehicles
        /// by returning false. The three postfixes run after Start, SetVisible and OnCollisionEnter
        /// and do nothing for unrigged vehicles.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            Patch(harmony, typeof(LandVehicle), "ApplyThrottle", "Throttle");
            Patch(harmony, typeof(LandVehicle), "FixedUpdate", "FixedUpdate");
            Patch(harmony, typeof(LandVehicle), "ApplySteerAngle", "Steer");
            Patch(harmony, typeof(LandVehicle), "ApplyDownForce", "SkipNativeForce");
            Patch(harmony, typeof(LandVehicle), "UpdateTurnOver", "SkipNativeForce");
            Patch(harmony, typeof(Wheel), "FixedUpdateWheel", "SkipNativeWheel");
            Patch(harmony, typeof(Wheel), "FakeWheelRotation", "SkipNativeWheel");
            Patch(harmony, typeof(Wheel), "SetPhysicsEnabled", "WheelPhysics");
            harmony.Patch(AccessTools.Method(typeof(LandVehicle), "Start"), null, new HarmonyMethod(typeof(BikeRig), "AfterStart"));
            harmony.Patch(AccessTools.Method(typeof(LandVehicle), "SetVisible"), null, new HarmonyMethod(typeof(BikeRig), "AfterVisibilityChanged"));
            harmony.Patch(AccessTools.Method(typeof(LandVehicle), "OnCollisionEnter"), null, new HarmonyMethod(typeof(BikeRig), "AfterCollision"));
        }

        /// <summary>
        /// Attaches the named BikeRig method as a prefix only. Harmony binds __instance and any
        /// other parameters by name.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string method, string prefix)
        {
            harmony.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(BikeRig), prefix));
        }

        /// <summary>
        /// Reapplies the centre of mass, wheel setup, hidden graphics, mount target and audio after
        /// the native Start, so the values in effect afterwards are the bike's.
        /// </summary>
        private static void AfterStart(LandVehicle __instance)
        {
            if (!TryRig(__instance, out var rig)) return;
            // The same centre-of-mass offset is written in Configure, ResetBalance and
            // ApplyPhysics, and stunt centre shifts are added to its z value, so all of these must
            // stay in agreement.
            __instance.Rb.centerOfMass = new Vector3(0f, 0.48f, -0.03f);
            ConfigureWheel(rig.Front, rig.Spec, front: true);
            ConfigureWheel(rig.Rear, rig.Spec, front: false);
            rig.LastGrip = float.NaN;
            SuppressNativeGraphics(rig);
            RestoreMountTarget(rig);
            MuteBicycle(__instance, rig.Spec);
            BikeLights.Resync(__instance);
            BikeFuelCompatibility.AfterStart(__instance);
        }

        /// <summary>
        /// After any visibility change, hides the native graphics again and re-enables the mount
        /// trigger, the body collider and the interactable.
        /// </summary>
        private static void AfterVisibilityChanged(LandVehicle __instance)
        {
            if (!TryRig(__instance, out var rig)) return;
            SuppressNativeGraphics(rig);
            RestoreMountTarget(rig);
            BikeLights.Resync(__instance);
        }

        /// <summary>
        /// Builds a bike from a native vehicle once. A null vehicle, or one already in rigs,
        /// returns at once, so repeated calls are harmless. A missing rigidbody, seat or
        /// interactable throws before anything is changed.
        /// </summary>
        public static void Configure(LandVehicle vehicle, BikeSpec spec)
        {
            if (vehicle == null || rigs.ContainsKey(vehicle.GetInstanceID())) return;
            if (vehicle.Rb == null || vehicle.Seats == null || vehicle.Seats.Length == 0 || vehicle.intObj == null)
                throw new InvalidOperationException("Vehicle template is missing its rigidbody, driver seat, or interactable.");
            var wheels = vehicle.GetComponentsInChildren<Wheel>(true);
            if (wheels.Length < 2) throw new InvalidOperationException("Vehicle template has fewer than two native wheels.");
            // Front and rear are simply the first and second wheels that have a collider, in
            // GetComponentsInChildren order. Any further wheels stay in the hierarchy but are
            // never driven, steered or listed in vehicle.wheels.
            Wheel? front = null, rear = null;
            foreach (var wheel in wheels)
            {
                if (wheel.wheelCollider == null) continue;
                if (front == null) front = wheel;
                else if (rear == null)
                {
                    rear = wheel;
                }
            }
            if (front == null || rear == null) throw new InvalidOperationException("No native wheel collider pair.");

            // Copied to managed arrays so the same objects can be hidden again after Start and
            // SetVisible.
            var renderers = vehicle.GetComponentsInChildren<Renderer>(true).ToArray();
            var lods = vehicle.GetComponentsInChildren<LODGroup>(true).ToArray();
            foreach (var lod in lods)
                if (lod != null) lod.enabled = false;
            foreach (var renderer in renderers)
            {
                renderer.forceRenderingOff = true;
                renderer.enabled = false;
            }
            // Disables every child collider, including all WheelColliders and the interactable's
            // own box. ConfigureWheel re-enables the two chosen wheels, the mount trigger is
            // re-enabled explicitly below, and the body box is created afterwards, so it stays on.
            foreach (var collider in vehicle.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            // Drift particles and audio are switched off and stopped on every wheel, used or not.
            foreach (var wheel in wheels)
            {
                wheel.DriftParticlesEnabled = false;
                wheel.DriftAudioEnabled = false;
                if (wheel.DriftParticles != null) wheel.DriftParticles.Stop();
                if (wheel.DriftAudioSource != null) wheel.DriftAudioSource.Stop();
            }
            // Vehicle effects are disabled and exhaust stopped, native lights and the humanoid
            // collider are turned off, and every player pusher is disabled before the pusher list
            // is replaced with an empty one.
            foreach (var fx in vehicle.GetComponentsInChildren<VehicleFX>(true))
            {
                fx.enabled = false;
                foreach (var exhaust in fx.exhaustFX)
                    if (exhaust != null) exhaust.Stop();
            }
            foreach (var light in vehicle.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            if (vehicle.lights != null) vehicle.lights.enabled = false;
            vehicle.UseHumanoidCollider = false;
            if (vehicle.HumanoidColliderContainer != null) vehicle.HumanoidColliderContainer.enabled = false;
            foreach (var pusher in vehicle.GetComponentsInChildren<PlayerPusher>(true)) { pusher.SetEnabled(false); pusher.enabled = false; }
            vehicle.pushers = new Il2CppSystem.Collections.Generic.List<PlayerPusher>();

            // The interactable moves to the vehicle root with an identity transform, so its
            // trigger is centred on the bike. For example, a wheelbase of 1.1 gives a trigger of
            // 0.9 by 1.4 by 1.7 metres, centred 0.9 m up.
            var mount = vehicle.intObj;
            mount.transform.SetParent(vehicle.transform, false);
            mount.transform.localPosition = Vector3.zero;
            mount.transform.localRotation = Quaternion.identity;
            mount.transform.localScale = Vector3.one;
            var mountTrigger = mount.GetComponent<BoxCollider>();
            if (mountTrigger == null) mountTrigger = mount.gameObject.AddComponent(Il2CppType.Of<BoxCollider>()).Cast<BoxCollider>();
            mountTrigger.center = new Vector3(0f, 0.9f, 0f);
            mountTrigger.size = new Vector3(0.9f, 1.4f, spec.Wheelbase + 0.6f);
            mountTrigger.isTrigger = true;
            mountTrigger.enabled = true;
            mount.enabled = true;
            mount.displayLocationCollider = mountTrigger;
            // The display location comes from the trigger alone, and interaction works from any
            // angle within 3 m.
            mount.displayLocationPoint = null!;
            mount.LimitInteractionAngle = false;
            mount.MaxInteractionRange = 3f;

            // The new body box takes the old bounding box's layer when there is one, otherwise the
            // vehicle's layer, and then replaces vehicle.boundingBox. Its length is the wheelbase
            // plus 0.25, and its width depends on the bike type.
            var body = new GameObject("BikeBodyCollider") { layer = vehicle.boundingBox != null ? vehicle.boundingBox.gameObject.layer : vehicle.gameObject.layer };
            body.transform.SetParent(vehicle.transform, false);
            body.transform.localPosition = new Vector3(0f, BikeBalance.BodyCenterHeight(spec.IsMotorcycle), 0f);
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            var bodyCollider = body.AddComponent(Il2CppType.Of<BoxCollider>()).Cast<BoxCollider>();
            bodyCollider.size = new Vector3(spec.IsMotorcycle ? 0.5f : 0.42f, 0.65f, spec.Wheelbase + 0.25f);
            bodyCollider.center = Vector3.zero;
            vehicle.boundingBox = bodyCollider;

            // The rear wheel is the only drive wheel and the front the only steer wheel; both
            // brake. vehicle.wheels is cut down to these two.
            PositionWheel(vehicle, front, spec, true);
            PositionWheel(vehicle, rear, spec, false);
            vehicle.driveWheels = new Il2CppReferenceArray<WheelCollider>(new[] { rear.wheelCollider! });
            vehicle.steerWheels = new Il2CppReferenceArray<WheelCollider>(new[] { front.wheelCollider! });
            vehicle.handbrakeWheels = new Il2CppReferenceArray<WheelCollider>(new[] { front.wheelCollider!, rear.wheelCollider! });
            var activeWheels = new Il2CppSystem.Collections.Generic.List<Wheel>();
            activeWheels.Add(front);
            activeWheels.Add(rear);
            vehicle.wheels = activeWheels;

            // Only the first seat is kept, marked as the driver seat. Two exit points are created
            // 0.95 m to each side, at 0.1 m height.
            var seat = vehicle.Seats[0];
            seat.transform.SetParent(vehicle.transform, false);
            seat.transform.localPosition = new Vector3(0f, spec.SeatHeight, -0.1f);
            seat.transform.localRotation = Quaternion.identity;
            seat.isDriverSeat = true;
            vehicle.Seats = new Il2CppReferenceArray<VehicleSeat>(new[] { seat });
            var exits = new Il2CppSystem.Collections.Generic.List<Transform>();
            for (var side = -1; side <= 1; side += 2)
            {
                var exit = new GameObject(side < 0 ? "BikeExitLeft" : "BikeExitRight").transform;
                exit.SetParent(vehicle.transform, false);
                exit.localPosition = new Vector3(side * 0.95f, 0.1f, 0f);
                exits.Add(exit);
            }
            vehicle.exitPoints = exits;
            if (vehicle.cameraOrigin != null) { vehicle.cameraOrigin.SetParent(vehicle.transform, false); vehicle.cameraOrigin.localPosition = new Vector3(0f, 1.25f, 0f); }
            if (vehicle.centerOfMass != null) { vehicle.centerOfMass.SetParent(vehicle.transform, false); vehicle.centerOfMass.localPosition = new Vector3(0f, 0.48f, -0.03f); }
            // Rigidbody tuning: continuous dynamic collision detection, low linear drag and
            // angular speed capped at 5 rad/s. Downforce is zeroed, and ApplyDownForce is skipped
            // for rigged vehicles anyway.
            vehicle.Rb.mass = spec.Mass;
            vehicle.Rb.centerOfMass = new Vector3(0f, 0.48f, -0.03f);
            vehicle.Rb.drag = 0.03f;
            vehicle.Rb.angularDrag = 1.7f;
            vehicle.Rb.maxAngularVelocity = 5f;
            vehicle.Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            vehicle.maxSteeringAngle = spec.IsMotorcycle ? 32f : 38f;
            vehicle.steerRate = spec.IsMotorcycle ? 220f : 100f;
            vehicle.TopSpeed = spec.TopSpeed;
            vehicle.downforce = 0f;
            vehicle.vehicleCode = spec.Id;
            vehicle.vehicleName = spec.Name;
            vehicle.vehiclePrice = spec.Price;
            // The navigation obstacle is resized to the bike's footprint, the navmesh agent is
            // disabled, and the spray surface list is emptied.
            if (vehicle.NavMeshObstacle != null)
            {
                vehicle.NavMeshObstacle.center = new Vector3(0f, 0.65f, 0f);
                vehicle.NavMeshObstacle.size = new Vector3(0.55f, 1.25f, spec.Wheelbase + 0.55f);
            }
            if (vehicle.Agent != null) vehicle.Agent.enabled = false;
            vehicle._spraySurfaces = new Il2CppReferenceArray<SpraySurface>(0L);
            // Build returns the new model, which becomes vehicleModel, and its named children are
            // looked up with Find. If the model has a RiderSeat marker, the seat moves to it,
            // converted into the vehicle's local space.
            var model = BikeVisuals.Build(vehicle.transform, spec).transform;
            vehicle.vehicleModel = model.gameObject;
            var seatReference = Find(model, "RiderSeat");
            if (seatReference != null) seat.transform.localPosition = vehicle.transform.InverseTransformPoint(seatReference.position);
            var steering = Find(model, "Steering");
            var frontVisual = Find(model, "FrontWheel");
            var steeringAxis = Vector3.up;
            // Motorcycles get a raked steering axis from the handlebar pivot to the front hub in
            // model space, converted to System.Numerics for BikeSteeringGeometry and back.
            // Bicycles, and models missing either part, keep the vertical axis.
            if (spec.IsMotorcycle && steering != null && frontVisual != null)
            {
                var top = model.InverseTransformPoint(steering.position); var bottom = model.InverseTransformPoint(frontVisual.position);
                var axis = BikeSteeringGeometry.Axis(new System.Numerics.Vector3(top.x, top.y, top.z), new System.Numerics.Vector3(bottom.x, bottom.y, bottom.z));
                steeringAxis = new Vector3(axis.X, axis.Y, axis.Z);
            }
            // The rig is stored before the helper modules are configured. FrontVisual, RearVisual,
            // Steering and Crank are null when the model lacks those names, and every user of them
            // checks for null.
            rigs[vehicle.GetInstanceID()] = new Rig
            {
                Vehicle = vehicle,
                Spec = spec,
                Front = front.wheelCollider!,
                Rear = rear.wheelCollider!,
                NativeRenderers = renderers,
                NativeLods = lods,
                Body = bodyCollider,
                MountTrigger = mountTrigger,
                Model = model,
                FrontVisual = frontVisual,
                RearVisual = Find(model, "RearWheel"),
                Steering = steering,
                SteeringRest = steering != null ? steering.localRotation : Quaternion.identity,
                SteeringAxis = steeringAxis,
                Crank = Find(model, "Crank")
            };
            RestoreMountTarget(rigs[vehicle.GetInstanceID()]);
            BikePaint.Configure(vehicle, spec, model);
            BikeLights.Configure(vehicle, spec, model);
            BikeRecovery.Register(vehicle);
            BikeFuelCompatibility.Configure(vehicle, spec);
            MuteBicycle(vehicle, spec);
            // One summary line per built bike, giving the trigger size and layer, the seat count
            // and how many native renderers and LODs were suppressed.
            MelonLogger.Msg($"Bike Pack mount target ready: {spec.Id}, trigger={mountTrigger.size}, layer={mount.gameObject.layer}, active={mount.gameObject.activeInHierarchy}, seats={vehicle.Seats.Length}, owned={vehicle.IsPlayerOwned}, nativeRenderersSuppressed={renderers.Length}, nativeLodsDisabled={lods.Length}.");
        }

        /// <summary>
        /// Reapplies the hiding from Configure, writing only properties that differ and skipping
        /// destroyed objects.
        /// </summary>
        private static void SuppressNativeGraphics(Rig rig)
        {
            foreach (var lod in rig.NativeLods)
                if (lod != null && lod.enabled) lod.enabled = false;
            foreach (var renderer in rig.NativeRenderers)
            {
                if (renderer == null) continue;
                if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
                if (renderer.enabled) renderer.enabled = false;
            }
        }

        /// <summary>
        /// Re-enables the mount trigger, the body box and the interactable component. The
        /// interactable's GameObject is reactivated only while the vehicle is visible.
        /// </summary>
        private static void RestoreMountTarget(Rig rig)
        {
            if (rig.MountTrigger != null) rig.MountTrigger.enabled = true;
            if (rig.Body != null) rig.Body.enabled = true;
            var mount = rig.Vehicle.intObj;
            if (mount == null) return;
            mount.enabled = true;
            if (rig.Vehicle.IsVisible && !mount.gameObject.activeSelf)
                mount.gameObject.SetActive(true);
        }

        /// <summary>
        /// Places the wheel collider on the centre line, at a height of radius plus half the
        /// suspension travel and half a wheelbase ahead or behind. Radius 0.35, suspension 0.1 and
        /// wheelbase 1.1 give (0, 0.4, ±0.55). Setting wheel.vehicle is what lets the Wheel
        /// prefixes find the rig.
        /// </summary>
        private static void PositionWheel(LandVehicle vehicle, Wheel wheel, BikeSpec spec, bool front)
        {
            var collider = wheel.wheelCollider!;
            collider.transform.SetParent(vehicle.transform, false);
            collider.transform.localPosition = new Vector3(0f, spec.WheelRadius + spec.Suspension * 0.5f, (front ? 1 : -1) * spec.Wheelbase * 0.5f);
            collider.transform.localRotation = Quaternion.identity;
            collider.transform.localScale = Vector3.one;
            wheel.vehicle = vehicle;
            wheel.IsSteerWheel = front;
            if (wheel.staticCollider != null) wheel.staticCollider.enabled = false;
            ConfigureWheel(collider, spec, front);
        }

        /// <summary>
        /// Runs at build time and again after Start. It must come after the collider's local
        /// position is set, because the force application distance uses that height. A 100 kg road
        /// bike gets spring 17000 and damper 1400; offroad gives 10000 and 1000. Sprung mass is
        /// half the bike's mass per wheel.
        /// </summary>
        private static void ConfigureWheel(WheelCollider collider, BikeSpec spec, bool front)
        {
            collider.enabled = true;
            collider.radius = spec.WheelRadius;
            collider.center = Vector3.zero;
            collider.mass = spec.IsMotorcycle ? 12f : 2f;
            collider.suspensionDistance = spec.Suspension; collider.sprungMass = spec.Mass * 0.5f;
            collider.forceAppPointDistance = BikeBalance.WheelForcePointDistance(collider.transform.localPosition.y + collider.center.y, spec.WheelRadius, spec.Suspension, 0.5f, 0.48f, 0.08f);
            collider.wheelDampingRate = 0.3f;
            collider.suspensionSpring = new JointSpring { spring = spec.Mass * (spec.IsOffroad ? 100 : 170), damper = spec.Mass * (spec.IsOffroad ? 10 : 14), targetPosition = 0.5f };
            collider.forwardFriction = Friction(spec.IsOffroad ? 1.45f : 1.6f, BikeHandling.LongitudinalSlipRetention(spec.IsMotorcycle));
            collider.sidewaysFriction = SidewaysFriction(spec.IsOffroad ? 1.45f : 1.9f, spec, front);
            collider.motorTorque = 0f; collider.brakeTorque = 0f; collider.steerAngle = 0f;
        }

        /// <summary>
        /// Shared curve shape: grip peaks at slip 0.3 and falls to the retention fraction by slip
        /// 0.8, and stiffness scales the whole curve.
        /// </summary>
        private static WheelFrictionCurve Friction(float stiffness, float slipRetention = 0.6f) => new()
        {
            extremumSlip = 0.3f,
            extremumValue = 1f,
            asymptoteSlip = 0.8f,
            asymptoteValue = slipRetention,
            stiffness = stiffness
        };

        /// <summary>
        /// Motorcycles give the rear wheel extra grip and both wheels more retention. For grip 1.9
        /// the rear gets stiffness 2.052 with retention 0.95, and the front gets 1.9 with 0.85.
        /// Bicycles use the same curve on both wheels.
        /// </summary>
        private static WheelFrictionCurve SidewaysFriction(float grip, BikeSpec spec, bool front)
        {
            if (!spec.IsMotorcycle) return Friction(grip, 0.6f);
            return Friction(grip * (front ? 1f : 1.08f), front ? 0.85f : 0.95f);
        }

        /// <summary>
        /// Motorcycles keep engine sound at 0.65 volume, pitched by 1.45 unless the spec is a
        /// cruiser. Bicycles get zero engine volume, and their start, idle and loop sources are
        /// stopped and muted.
        /// </summary>
        private static void MuteBicycle(LandVehicle vehicle, BikeSpec spec)
        {
            foreach (var sound in vehicle.GetComponentsInChildren<VehicleSound>(true))
            {
                sound.EngineVolumeMultiplier = spec.IsMotorcycle ? 0.65f : 0f;
                sound.EnginePitchMultiplier = spec.IsMotorcycle && !spec.IsCruiser ? 1.45f : 1f;
                if (!spec.IsMotorcycle)
                {
                    if (sound.EngineStartSource != null) sound.EngineStartSource.Stop();
                    if (sound.EngineIdleSource != null) sound.EngineIdleSource.Stop();
                    if (sound.EngineLoopSource != null) sound.EngineLoopSource.Stop();
                    if (sound.EngineStartSource != null) sound.EngineStartSource.VolumeMultiplier = 0f;
                    if (sound.EngineIdleSource != null) sound.EngineIdleSource.VolumeMultiplier = 0f;
                    if (sound.EngineLoopSource != null) sound.EngineLoopSource.VolumeMultiplier = 0f;
                }
            }
        }

        /// <summary>
        /// True only for a non-null vehicle present in rigs; rig is null otherwise.
        /// </summary>
        private static bool TryRig(LandVehicle? vehicle, out Rig rig)
        {
            rig = null!; return vehicle != null && rigs.TryGetValue(vehicle.GetInstanceID(), out rig!);
        }

        /// <summary>
        /// Stricter than TryRig: the model, both wheels, the body box and the trigger must also
        /// still be live Unity objects.
        /// </summary>
        public static bool IsConfigured(LandVehicle vehicle) => TryRig(vehicle, out var rig) && rig.Model != null && rig.Front != null && rig.Rear != null && rig.Body != null && rig.MountTrigger != null;

        /// <summary>
        /// Returns 0 for vehicles without a rig.
        /// </summary>
        internal static float RiderLean(LandVehicle vehicle) => TryRig(vehicle, out var rig) ? rig.RiderLean : 0f;

        /// <summary>
        /// Clears lean, stunt and centre-shift state for any bike and restores the base centre of
        /// mass. Motorcycles also drop the arcade yaw, contact weight, impact block and front steer
        /// angle, while bicycles keep their steering state.
        /// </summary>
        public static void ResetBalance(LandVehicle vehicle)
        {
            if (!TryRig(vehicle, out var rig)) return;
            rig.TargetRollRadians = 0f;
            rig.RiderLean = 0f;
            rig.StuntPitchTarget = 0f;
            rig.StuntSettling = false;
            rig.CenterShift = 0f;
            vehicle.Rb.centerOfMass = new Vector3(0f, 0.48f, -0.03f);
            if (!rig.Spec.IsMotorcycle) return;
            ResetArcadeState(rig);
            rig.CollisionBlockedUntil = 0f;
            rig.SteerDegrees = 0f;
            rig.Front.steerAngle = 0f;
        }

        private static void ResetArcadeState(Rig rig)
        {
            rig.DesiredYawRadians = 0f;
            rig.ArcadeContactWeight = 0f;
        }

        /// <summary>
        /// Motorcycles only. Velocity change is impulse magnitude over mass, so 600 N·s on a 200 kg
        /// bike gives 3 m/s. Closing speed is the largest of last step's speed, current speed and,
        /// when finite, the contact's relative velocity. Every collision is reported to
        /// BikeRecovery; a hard one also blocks arcade support for 0.25 s and resets its state.
        /// </summary>
        private static void AfterCollision(LandVehicle __instance, Collision collision)
        {
            if (!TryRig(__instance, out var rig) || !rig.Spec.IsMotorcycle ||
                __instance.Rb == null || collision == null) return;
            var impulse = collision.m_Pair.ImpulseSum;
            var mass = __instance.Rb.mass;
            if (!float.IsFinite(mass) || mass <= 0f || !Finite(impulse)) return;
            var deltaVee = impulse.magnitude / mass;
            var closingSpeed = collision.m_Header.m_RelativeVelocity is var relativeVelocity && Finite(relativeVelocity)
                ? Mathf.Max(rig.PreviousSpeed, __instance.Rb.velocity.magnitude, relativeVelocity.magnitude)
                : Mathf.Max(rig.PreviousSpeed, __instance.Rb.velocity.magnitude);
            BikeRecovery.ObserveCollision(__instance, deltaVee, closingSpeed);
            if (!BikeArcadeHandling.HardCollision(deltaVee)) return;
            rig.CollisionBlockedUntil = Time.time + 0.25f;
            ResetArcadeState(rig);
        }

        /// <summary>
        /// Returning false skips the native method, so these prefixes disable native downforce,
        /// turn-over, wheel updates and fake wheel rotation only on rigged vehicles.
        /// </summary>
        private static bool SkipNativeForce(LandVehicle __instance) => !TryRig(__instance, out _);

        private static bool SkipNativeWheel(Wheel __instance) => !TryRig(__instance.vehicle, out _);

        /// <summary>
        /// For rigged vehicles, only the WheelCollider follows the requested state and the static
        /// collider stays off; the native method is then skipped.
        /// </summary>
        private static bool WheelPhysics(Wheel __instance, bool enabled)
        {
            if (!TryRig(__instance.vehicle, out _)) return true;
            __instance.wheelCollider.enabled = enabled;
            if (__instance.staticCollider != null) __instance.staticCollider.enabled = false;
            return false;
        }

        /// <summary>
        /// Replaces native FixedUpdate for rigged vehicles, and an unspawned vehicle does nothing.
        /// Bicycles steer here through UpdateSteering, while motorcycles steer inside ApplyPhysics
        /// via UpdateArcadeHandling. When a motorcycle is not simulated its arcade yaw and contact
        /// are cleared, so stale values do not carry into the next simulated step.
        /// </summary>
        private static bool FixedUpdate(LandVehicle __instance)
        {
            if (!TryRig(__instance, out var rig)) return true;
            if (!__instance.IsSpawned) return false;
            __instance.UpdatePhysicallySimulated(false);
            __instance.UpdateSpeedCalculation();
            __instance.SetObstaclesActive(Mathf.Abs(__instance.Speed_Kmh) < 1f);
            if (__instance.IsPhysicallySimulated)
            {
                if (!rig.Spec.IsMotorcycle) UpdateSteering(rig);
                ApplyPhysics(rig);
                __instance.UpdateOutOfBounds();
            }
            else if (rig.Spec.IsMotorcycle)
            {
                ResetArcadeState(rig);
            }
            return false;
        }

        /// <summary>
        /// Native throttle and steering are skipped for rigs, because ApplyPhysics and the steering
        /// methods write the wheel torques and angles instead.
        /// </summary>
        private static bool Throttle(LandVehicle __instance) => !TryRig(__instance, out _);
        private static bool Steer(LandVehicle __instance) => !TryRig(__instance, out _);

        /// <summary>
        /// Eases the front wheel toward a target derived from the native steer input, limited by
        /// speed, wheelbase and the maximum lean angle.
        /// </summary>
        private static void UpdateSteering(Rig rig)
        {
            var vehicle = rig.Vehicle;
            var speed = vehicle.Rb.velocity.magnitude;
            var maximumLean = BikeCornering.MaxLeanDegrees(rig.Spec.IsMotorcycle);
            var target = BikeCornering.TargetSteer(vehicle.CurrentSteerAngle, vehicle.maxSteeringAngle, speed, rig.Spec.Wheelbase, maximumLean);
            rig.SteerDegrees = BikeCornering.ApproachSteer(rig.SteerDegrees, target, speed, rig.Spec.Wheelbase, vehicle.maxSteeringAngle, maximumLean, Time.fixedDeltaTime);
            rig.Front.steerAngle = rig.SteerDegrees;
        }

        /// <summary>
        /// One physics step for a simulated, non-kinematic bike, and the order matters. Ground
        /// sampling feeds the terrain normal and recovery; recovery decides whether balance assist
        /// is on; and that gates drive, roll, pitch and arcade support. The speed snapshot and the
        /// speed limiter come last.
        /// </summary>
        private static void ApplyPhysics(Rig rig)
        {
            var vehicle = rig.Vehicle;
            var rb = vehicle.Rb;
            if (rb == null || rb.isKinematic) return;
            var throttle = Mathf.Clamp(vehicle.currentThrottle, -1f, 1f);
            var forward = Vector3.Dot(rb.velocity, vehicle.transform.forward);
            var frontGrounded = SampleGround(rig, rig.Front, out var frontNormal, out var frontSurface);
            var rearGrounded = SampleGround(rig, rig.Rear, out var rearNormal, out var rearSurface);
            // With both wheels grounded the two normals are averaged, with one grounded its own
            // normal is used, and with none the previous normal is kept.
            if (frontGrounded || rearGrounded)
                rig.TerrainNormal = frontGrounded && rearGrounded ? (frontNormal + rearNormal).normalized : frontGrounded ? frontNormal : rearNormal;
            // Angle in degrees around the frame's forward axis between the frame's up and the
            // terrain normal, both flattened onto the plane across forward. It is 0 when either
            // projection is near zero. The value feeds recovery and gates stunts to below 25°.
            var frameUp = Vector3.ProjectOnPlane(vehicle.transform.up, vehicle.transform.forward);
            var terrainUp = Vector3.ProjectOnPlane(rig.TerrainNormal, vehicle.transform.forward);
            var naturalPitch = frameUp.sqrMagnitude > 0.001f && terrainUp.sqrMagnitude > 0.001f
                ? Vector3.SignedAngle(terrainUp.normalized, frameUp.normalized, vehicle.transform.forward) : 0f;
            BikeRecovery.ObservePhysics(vehicle, naturalPitch, frontGrounded || rearGrounded, Time.fixedDeltaTime);
            var balanceAssist = BikeRecovery.ShouldBalance(vehicle);
            var controlsMotorcycle = (vehicle.IsOccupied || vehicle.overrideControls) && balanceAssist;
            var acceptingInput = vehicle.State != null && vehicle.State.IsAcceptingInput;
            // Override controls use the handbrake override. Otherwise the brake is the Jump
            // button, read only for the local driver while the vehicle accepts input.
            var brake = vehicle.overrideControls ? vehicle.handbrakeOverride : vehicle.LocalPlayerIsDriver && acceptingInput && GameInput.GetButton(GameInput.ButtonCode.Jump);
            var drive = BikeHandling.Calculate(
                throttle, forward, rig.Spec.TopSpeed, controlsMotorcycle, brake);
            // Without fuel permission the throttle is zeroed, but braking still applies.
            if (!BikeFuelCompatibility.AllowPropulsion(vehicle))
                drive = drive with { Throttle = 0f };
            var buttonBrake = drive.Brake;
            rig.BrakeEffort = BikeHandling.ApproachBrake(rig.BrakeEffort, buttonBrake, Time.fixedDeltaTime);
            vehicle.SetIsBraking(buttonBrake);
            vehicle.SetIsReversing(controlsMotorcycle && forward < -0.2f);
            // The handbrake event fires only on the step where the brake goes from off to on.
            if (brake && !vehicle.HandbrakeApplied) vehicle.onHandbrakeApplied?.Invoke();
            vehicle.HandbrakeApplied = brake;

            // Drive torque goes to the rear wheel only. Mass 150, acceleration 3 and radius 0.33
            // give 148.5 N·m at full throttle, and negative throttle gives reverse torque.
            var torque = rig.Spec.Mass * rig.Spec.Acceleration * rig.Spec.WheelRadius;
            rig.Rear.motorTorque = torque * drive.Throttle;
            rig.Front.motorTorque = 0f;
            var brakes = BikeHandling.BrakeTorques(rig.Spec.Mass, rig.Spec.WheelRadius,
                rig.BrakeEffort, rig.Spec.IsMotorcycle);
            rig.Front.brakeTorque = brakes.FrontTorque;
            rig.Rear.brakeTorque = brakes.RearTorque;

            // Stunt lean is read only for the local driver of a motorcycle with balance assist and
            // available input. Otherwise the lean is eased toward zero and then forced to zero.
            var motorcycle = rig.Spec.IsMotorcycle && balanceAssist && TryMotorcycleInput(vehicle, out var lateral);
            var stuntInput = motorcycle && vehicle.LocalPlayerIsDriver ? BikeStuntControls.Read() : 0f;
            rig.RiderLean = BikeStunts.ApproachLean(rig.RiderLean, stuntInput, Time.fixedDeltaTime);
            if (!motorcycle) rig.RiderLean = 0f;
            var targetCenterShift = 0f;
            if (frontGrounded || rearGrounded)
            {
                var groundNormal = frontGrounded && rearGrounded ? (frontNormal + rearNormal).normalized :
                    frontGrounded ? frontNormal : rearNormal;
                var roadForward = vehicle.transform.forward;
                // Motorcycles take their lean target from the arcade handling, which also updates
                // steering. Bicycles take it from BikeBalance, using speed and steer angle.
                var targetRoll = rig.Spec.IsMotorcycle
                    ? UpdateArcadeHandling(rig, frontGrounded && rearGrounded, groundNormal)
                    : BikeBalance.TargetRollRadians(forward, rig.Front.steerAngle,
                        rig.Spec.Wheelbase, BikeCornering.MaxLeanDegrees(false),
                        controlsMotorcycle, Physics.gravity.magnitude);
                // If the ground normal is parallel to forward its projection vanishes, so world up
                // is used as the reference instead.
                var projectedUp = Vector3.ProjectOnPlane(groundNormal, roadForward);
                if (projectedUp.sqrMagnitude < 0.001f)
                    projectedUp = Vector3.ProjectOnPlane(Vector3.up, roadForward);
                rig.TargetRollRadians = BikeBalance.ApproachRoll(rig.TargetRollRadians,
                    targetRoll, Time.fixedDeltaTime);

                // Roll torque about forward turns the frame's up toward the ground-relative up
                // rotated by the smoothed lean. It is applied as an acceleration, so bike mass
                // does not change the response.
                if (balanceAssist && projectedUp.sqrMagnitude >= 0.001f)
                {
                    var targetUp = Quaternion.AngleAxis(rig.TargetRollRadians * Mathf.Rad2Deg, roadForward)
                        * projectedUp.normalized;
                    var error = Vector3.SignedAngle(vehicle.transform.up, targetUp, roadForward)
                        * Mathf.Deg2Rad;
                    var angularVelocity = Vector3.Dot(rb.angularVelocity, roadForward);
                    rb.AddTorque(roadForward * BikeBalance.RollAcceleration(error, angularVelocity), ForceMode.Acceleration);
                }

                // Pitch error is the angle about the right axis from forward to forward flattened
                // onto the ground. Motorcycles pass it to BikeStunts in degrees with its sign
                // flipped. Stunts need motorcycle input, no brake, naturalPitch under 25° and no
                // impact block. An active stunt supplies the pitch acceleration and centre shift;
                // otherwise BikeBalance levels the pitch, and without balance assist no pitch
                // torque is applied.
                var projectedForward = Vector3.ProjectOnPlane(roadForward, groundNormal);
                if (projectedForward.sqrMagnitude >= 0.001f)
                {
                    var pitchAxis = vehicle.transform.right;
                    var pitchError = Vector3.SignedAngle(roadForward, projectedForward.normalized, pitchAxis)
                        * Mathf.Deg2Rad;
                    var pitchVelocity = Vector3.Dot(rb.angularVelocity, pitchAxis);
                    var stunt = rig.Spec.IsMotorcycle
                        ? BikeStunts.Calculate(
                            BikeStunts.For(rig.Spec.IsOffroad, rig.Spec.IsCruiser),
                            rig.RiderLean, forward, drive.Throttle, rig.BrakeEffort,
                            frontGrounded, rearGrounded, rig.StuntPitchTarget,
                            -pitchError * Mathf.Rad2Deg, pitchVelocity, Time.fixedDeltaTime,
                            motorcycle && !brake && Mathf.Abs(naturalPitch) < 25f && Time.time >= rig.CollisionBlockedUntil,
                            rig.StuntSettling)
                        : default;
                    rig.StuntPitchTarget = stunt.TargetPitch;
                    rig.StuntSettling = stunt.Active;
                    targetCenterShift = stunt.CenterShift;
                    var pitchAcceleration = !balanceAssist ? 0f : stunt.Active ? stunt.Acceleration :
                        BikeBalance.PitchAcceleration(pitchError, pitchVelocity, forward,
                            rig.BrakeEffort, true);
                    if (Mathf.Abs(pitchAcceleration) > 0.0001f)
                        rb.AddTorque(pitchAxis * pitchAcceleration, ForceMode.Acceleration);
                }

                // A grounded wheel on a terrain collider or a rough-named surface makes the
                // surface rough. Grip is 1.5 offroad or 0.9 road on rough ground, and 1.45 or 1.9
                // on smooth ground. Friction is rewritten only when this value changes.
                var surfaceRough = frontGrounded && IsRough(frontSurface)
                    || rearGrounded && IsRough(rearSurface);
                var targetGrip = surfaceRough
                    ? (rig.Spec.IsOffroad ? 1.5f : 0.9f)
                    : rig.Spec.IsOffroad ? 1.45f : 1.9f;
                if (targetGrip != rig.LastGrip)
                {
                    rig.Front.sidewaysFriction = SidewaysFriction(targetGrip, rig.Spec, true);
                    rig.Rear.sidewaysFriction = SidewaysFriction(targetGrip, rig.Spec, false);
                    rig.LastGrip = targetGrip;
                }
            }
            else
            {
                // While airborne, the stunt pitch target is cleared, settling continues only while
                // motorcycle input lasts without braking, arcade handling runs without contact so
                // its state decays, and lean eases back to zero.
                rig.StuntPitchTarget = 0f;
                rig.StuntSettling = rig.StuntSettling && motorcycle && !brake;
                if (rig.Spec.IsMotorcycle) UpdateArcadeHandling(rig, false, Vector3.up);
                rig.TargetRollRadians = BikeBalance.ApproachRoll(rig.TargetRollRadians, 0f, Time.fixedDeltaTime);
            }
            // targetCenterShift starts at zero, so any step without a grounded stunt returns the
            // centre of mass to its base value.
            if (rig.CenterShift != targetCenterShift)
            {
                rb.centerOfMass = new Vector3(0f, 0.48f, -0.03f + targetCenterShift);
                rig.CenterShift = targetCenterShift;
            }
            rig.PreviousSpeed = rb.velocity.magnitude;
            // Top speed in km/h is converted to m/s. Above it, an opposing deceleration equal to
            // the excess, capped at 5 m/s², is applied: top speed 36 km/h with 12 m/s forward
            // gives 2 m/s².
            if (Mathf.Abs(forward) > rig.Spec.TopSpeed / 3.6f)
                rb.AddForce(-rb.velocity.normalized *
                    Mathf.Min(5f, Mathf.Abs(forward) - rig.Spec.TopSpeed / 3.6f),
                    ForceMode.Acceleration);
        }

        /// <summary>
        /// Arcade corner assist. It models tyre response with a
        /// clamped yaw-rate command and a transient slip buildup.
        /// </summary>
        private static float UpdateArcadeHandling(Rig rig, bool bothGrounded, Vector3 groundNormal)
        {
            var vehicle = rig.Vehicle;
            var rb = vehicle.Rb;
            // Builds a ground-relative basis of normal, forward flattened onto the ground, and
            // right. Ground is valid only when all three are finite and non-degenerate and the
            // normal's dot with world up exceeds 0.25, about 75° of tilt.
            var controlsMotorcycle = TryMotorcycleInput(vehicle, out var lateral) &&
                BikeRecovery.ShouldBalance(vehicle);
            var impactBlock = Time.time < rig.CollisionBlockedUntil;
            var normal = groundNormal.normalized;
            var forward = Vector3.ProjectOnPlane(vehicle.transform.forward, normal).normalized;
            var right = Vector3.Cross(normal, forward).normalized;
            var validGround = Finite(normal) && Finite(forward) && Finite(right)
                && normal.sqrMagnitude > 0.5f && forward.sqrMagnitude > 0.5f && right.sqrMagnitude > 0.5f
                && Vector3.Dot(normal, Vector3.up) > 0.25f;
            var frameUp = validGround ? Vector3.Dot(vehicle.transform.up, normal) : 0f;
            var rawSpeed = validGround ? Vector3.Dot(rb.velocity, forward) : 0f;
            // Contact requires both wheels grounded, input available, valid ground, no impact
            // block, and a frame upright past the threshold.
            var contact = bothGrounded && controlsMotorcycle && validGround && !impactBlock
                && frameUp > BikeArcadeHandling.UprightThreshold;
            rig.ArcadeContactWeight = BikeArcadeHandling.ApproachContact(
                rig.ArcadeContactWeight, contact, Time.fixedDeltaTime);
            // Without contact the yaw command drops to zero at once. Lateral input is kept while
            // input is available and no impact block applies, so the front wheel still follows the
            // rider's steering in the air or on one wheel.
            if (!contact)
            {
                rig.DesiredYawRadians = 0f;
                if (!controlsMotorcycle || impactBlock) lateral = 0f;
            }
            else
            {
                var desiredYaw = BikeArcadeHandling.DesiredYawRate(
                    lateral, rawSpeed, rig.Spec.Wheelbase, vehicle.maxSteeringAngle);
                rig.DesiredYawRadians = BikeArcadeHandling.ApproachYaw(
                    rig.DesiredYawRadians, desiredYaw, Time.fixedDeltaTime);
            }
            // The wheel angle comes from the yaw command and the input; it is then eased and
            // written to the front collider.
            var wheelAngle = BikeArcadeHandling.WheelAngleDegrees(rig.DesiredYawRadians, lateral, rawSpeed,
                rig.Spec.Wheelbase, vehicle.maxSteeringAngle);
            rig.SteerDegrees = BikeArcadeHandling.ApproachWheel(rig.SteerDegrees, wheelAngle, Time.fixedDeltaTime);
            rig.Front.steerAngle = rig.SteerDegrees;
            var weight = BikeArcadeHandling.SupportWeight(rawSpeed, frameUp,
                bothGrounded, controlsMotorcycle && validGround, impactBlock, rig.ArcadeContactWeight);
            // Support applies a yaw acceleration about the ground normal toward the command, and a
            // sideways acceleration computed from the current sideways velocity. Negligible values
            // are skipped.
            if (weight > 0f)
            {
                var yaw = Vector3.Dot(rb.angularVelocity, normal);
                var acceleration = BikeArcadeHandling.YawAcceleration(rig.DesiredYawRadians,
                    yaw, lateral, weight);
                var slip = BikeArcadeHandling.SideAcceleration(Vector3.Dot(rb.velocity, right),
                    weight, Time.fixedDeltaTime);
                if (Mathf.Abs(acceleration) > 0.000001f)
                    rb.AddTorque(normal * acceleration, ForceMode.Acceleration);
                if (Mathf.Abs(slip) > 0.000001f)
                    rb.AddForce(right * slip, ForceMode.Acceleration);
            }
            // Returns a lean target in radians for ApplyPhysics only while in contact, and zero
            // otherwise.
            return contact ? BikeArcadeHandling.TargetRollRadians(rawSpeed, rig.DesiredYawRadians,
                Physics.gravity.magnitude) : 0f;
        }

        /// <summary>
        /// Returns false with input 0 when nobody drives and there is no override, the game is
        /// unfocused, paused or time-stopped, the player is typing, or a UI or free camera is
        /// active. Override controls return the clamped steer override. Otherwise only a local
        /// driver in a normal state reads the horizontal motion axis. Non-finite values become 0.
        /// </summary>
        private static bool TryMotorcycleInput(LandVehicle vehicle, out float input)
        {
            input = 0f;
            if ((!vehicle.IsOccupied && !vehicle.overrideControls) || !Application.isFocused ||
                Time.timeScale <= 0f || GameInput.IsTyping || (PauseMenu.Instance != null && PauseMenu.Instance.IsPaused))
                return false;
            var playerCamera = PlayerSingleton<PlayerCamera>.Instance;
            if (playerCamera == null || playerCamera.ActiveUIElementCount > 0 || playerCamera.FreeCamEnabled) return false;
            if (vehicle.overrideControls)
            {
                input = float.IsFinite(vehicle.steerOverride) ? Mathf.Clamp(vehicle.steerOverride, -1f, 1f) : 0f;
                return true;
            }
            if (!vehicle.LocalPlayerIsDriver) return false;
            var player = Player.Local;
            if (player == null || vehicle.State == null || !vehicle.State.IsAcceptingInput ||
                player.IsArrested || player.IsTased || player.IsUnconscious || player.IsRagdolled || player.IsSleeping)
                return false;
            var axis = GameInput.MotionAxis.x;
            input = float.IsFinite(axis) ? Mathf.Clamp(axis, -1f, 1f) : 0f;
            return true;
        }

        private static bool Finite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        /// <summary>
        /// Find the nearest non-self terrain/world collider under a wheel.
        /// </summary>
        private static bool SampleGround(Rig rig, WheelCollider wheel, out Vector3 normal, out Collider? surface)
        {
            normal = Vector3.up; surface = null;
            // A wheel reporting grounded is not enough. The bike's own colliders, triggers and
            // steep faces whose normal has a dot below 0.2 with wheel up are ignored, and only the
            // nearest remaining hit counts.
            if (!wheel.enabled || !wheel.isGrounded) return false;
            var rayDirection = -wheel.transform.up;
            var castOrigin = wheel.transform.TransformPoint(wheel.center);
            var nearest = float.PositiveInfinity;
            // The ray starts 0.05 m above the wheel centre and reaches radius plus suspension
            // travel plus 0.25 m, so 0.35 + 0.1 + 0.25 gives 0.7 m.
            var castDistance = wheel.radius + wheel.suspensionDistance + 0.25f;
            var hits = Physics.RaycastNonAlloc(castOrigin + wheel.transform.up * 0.05f,
                rayDirection, rig.GroundHits, castDistance, ~0, QueryTriggerInteraction.Ignore);
            // A full buffer may have missed hits, so the cast is repeated with RaycastAll and
            // every result is scanned.
            var results = hits == rig.GroundHits.Length
                ? Physics.RaycastAll(castOrigin + wheel.transform.up * 0.05f,
                    rayDirection, castDistance, ~0, QueryTriggerInteraction.Ignore) : rig.GroundHits;
            if (hits == rig.GroundHits.Length) hits = results.Length;
            for (var index = 0; index < hits; index++)
            {
                var hit = results[index];
                if (hit.collider == null || hit.collider.transform.IsChildOf(rig.Vehicle.transform)) continue;
                if (Vector3.Dot(hit.normal, wheel.transform.up) < 0.2f) continue;
                if (hit.distance >= nearest) continue;
                nearest = hit.distance; normal = hit.normal; surface = hit.collider;
            }
            return surface != null;
        }

        /// <summary>
        /// Rough means a terrain collider, or a material name (or object name when there is no
        /// material) containing dirt, grass, gravel or sand, ignoring case. The cache is emptied
        /// whole at 256 entries rather than evicting single items.
        /// </summary>
        private static bool IsRough(Collider? collider)
        {
            if (collider == null) return false;
            var instanceId = collider.GetInstanceID();
            if (surfaceKinds.TryGetValue(instanceId, out var cached) && cached.Collider != null && cached.Collider == collider)
                return cached.Rough;
            var rough = collider.TryCast<TerrainCollider>() != null;
            if (!rough)
            {
                var material = collider.sharedMaterial;
                var text = material != null ? material.name : collider.gameObject.name;
                rough = text.Contains("dirt", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("grass", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("gravel", StringComparison.OrdinalIgnoreCase) ||
                    text.Contains("sand", StringComparison.OrdinalIgnoreCase);
            }
            if (surfaceKinds.Count >= 256) surfaceKinds.Clear();
            surfaceKinds[instanceId] = (collider, rough);
            return rough;
        }

        /// <summary>
        /// Per-frame visual pass. Destroyed vehicles compare equal to null in Unity, so their rigs
        /// are removed first. Each rig is animated in its own try block, so one failure does not
        /// stop the others.
        /// </summary>
        public static void Update()
        {
            BikeRiderPose.Prune();
            deadRigs.Clear();
            foreach (var pair in rigs)
                if (pair.Value.Vehicle == null) deadRigs.Add(pair.Key);
            foreach (var id in deadRigs) rigs.Remove(id);
            foreach (var rig in rigs.Values)
            {
                try
                {
                    var vehicle = rig.Vehicle;
                    var speed = Vector3.Dot(vehicle.Rb.velocity, vehicle.transform.forward);
                    // Spin is distance over radius: 5 m/s on a 0.5 m wheel is 10 rad/s, about
                    // 573°/s, or about 11.5° in a 0.02 s frame. Reverse speed spins the wheels
                    // backward.
                    rig.WheelAngle = (rig.WheelAngle + speed / rig.Spec.WheelRadius * Mathf.Rad2Deg * Time.deltaTime) % 360f;
                    // Steering is refreshed before the wheels because the front wheel visual uses
                    // VisualSteer.
                    RefreshSteering(rig);
                    AnimateWheel(rig, rig.Front, rig.FrontVisual);
                    AnimateWheel(rig, rig.Rear, rig.RearVisual);
                    if (rig.Crank != null)
                    {
                        // The crank turns only while the bike is occupied, throttle exceeds 0.05
                        // and the brakes are off, at 65° per second for each m/s of forward speed.
                        if (vehicle.IsOccupied && Mathf.Abs(vehicle.currentThrottle) > 0.05f && !vehicle.BrakesApplied)
                            rig.CrankAngle = (rig.CrankAngle + speed * 65f * Time.deltaTime) % 360f;
                        rig.Crank.localRotation = Quaternion.AngleAxis(rig.CrankAngle, Vector3.right);
                    }
                    BikeRiderPose.Update(vehicle, rig.Spec, rig.Model);
                }
                catch (Exception e) { if (failures++ < 3) MelonLogger.Warning("Bike visual update: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Public hook that syncs the handlebars to the current steer angle outside of Update.
        /// </summary>
        public static void RefreshRiderContacts(LandVehicle vehicle)
        {
            if (TryRig(vehicle, out var rig)) RefreshSteering(rig);
        }

        /// <summary>
        /// Motorcycles convert the wheel steer angle through the raked axis's vertical component,
        /// while bicycles use it directly. The rotation is applied to the rest rotation each time,
        /// so it never accumulates.
        /// </summary>
        private static void RefreshSteering(Rig rig)
        {
            if (rig.Front == null || rig.Steering == null) return;
            var mechanicalAngle = rig.Spec.IsMotorcycle
                ? BikeSteeringGeometry.MechanicalAngleDegrees(rig.Front.steerAngle, rig.SteeringAxis.y)
                : rig.Front.steerAngle;
            rig.VisualSteer = Quaternion.AngleAxis(mechanicalAngle, rig.SteeringAxis);
            rig.Steering.localRotation = rig.SteeringRest * rig.VisualSteer;
        }

        /// <summary>
        /// With the collider disabled, the wheel sits at the nominal hub point: radius height and
        /// half a wheelbase out. Otherwise the collider's world pose gives its suspension-adjusted
        /// position. Orientation is rebuilt from the vehicle rotation, the handlebar rotation for
        /// the front wheel, and spin about local x.
        /// </summary>
        private static void AnimateWheel(Rig rig, WheelCollider collider, Transform? visual)
        {
            if (visual == null) return;
            var position = rig.Vehicle.transform.TransformPoint(new Vector3(0f, rig.Spec.WheelRadius, (collider == rig.Front ? 1 : -1) * rig.Spec.Wheelbase * 0.5f));
            if (collider.enabled) collider.GetWorldPose(out position, out var rotation);
            visual.position = position;
            visual.rotation = rig.Vehicle.transform.rotation *
                ((collider == rig.Front ? rig.SteeringRest * rig.VisualSteer : Quaternion.identity)
                    * Quaternion.AngleAxis(rig.WheelAngle, Vector3.right));
        }

        /// <summary>
        /// Depth-first search that returns the first transform whose name matches exactly, root
        /// included, or null if none does.
        /// </summary>
        internal static Transform? Find(Transform root, string name)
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
        /// Drops all rigs, caches and the failure count. Existing vehicles are not restored and are
        /// ignored by every patch until configured again.
        /// </summary>
        public static void Reset()
        {
            BikeRiderPose.Reset();
            rigs.Clear(); deadRigs.Clear(); surfaceKinds.Clear(); failures = 0;
        }
    }
}
