// Plain stand-in for the host (the game's content, not the game's code): builds the native car prefabs and the local player
// with everything the mod looks up on them (written from the mod's call sites).
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRootMotion.FinalIK;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Sound;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class GameFactory
    {
        // Assets made for the scene (World destroys them on unload).
        public static readonly List<Object> Assets = new();
        public static T Track<T>(T asset) where T : Object { Assets.Add(asset); return asset; }

        public static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        // A visible part (primitive mesh) without its collider unless asked to keep it.
        public static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 localPosition, Vector3 scale, Material material, bool keepCollider = false)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = scale;
            if (!keepCollider) { var collider = go.GetComponent<Collider>(); if (collider != null) Object.Destroy(collider); }
            var renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            return go;
        }

        static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        // A complete native car: rigidbody, seats, four wheels, interactable, lights, LOD, FX, sound, pusher, obstacle, exits.
        public static LandVehicle BuildCar(Transform holder, string code, string displayName, float price, float topSpeed,
            Vector3 size, float mass, Material paint, Material trim, Material glass)
        {
            var root = new GameObject(displayName);
            root.transform.SetParent(holder, false);
            var vehicle = root.AddComponent<LandVehicle>();
            vehicle.vehicleCode = code;
            vehicle.vehicleName = displayName;
            vehicle.vehiclePrice = price;
            vehicle.TopSpeed = topSpeed;
            root.AddComponent<NetworkObject>();
            vehicle.Rb = root.AddComponent<Rigidbody>();
            vehicle.Rb.mass = mass;
            float w = size.x, h = size.y, l = size.z;

            var model = Child(root.transform, "Model", Vector3.zero);
            model.AddComponent<LODGroup>();
            var body = Part(model.transform, "Body", PrimitiveType.Cube, new Vector3(0f, 0.35f + h * 0.25f, 0f), new Vector3(w, h * 0.5f, l), paint, keepCollider: true);
            Part(model.transform, "Cabin", PrimitiveType.Cube, new Vector3(0f, 0.35f + h * 0.7f, -l * 0.1f), new Vector3(w * 0.9f, h * 0.4f, l * 0.5f), glass);
            vehicle._spraySurfaces = new Il2CppReferenceArray<SpraySurface>(new[] { body.AddComponent<SpraySurface>() });
            vehicle.vehicleModel = model;

            vehicle.HumanoidColliderContainer = Child(root.transform, "HumanoidColliders", Vector3.zero).AddComponent<VehicleHumanoidColliders>();
            var bounds = Child(root.transform, "BoundingBox", Vector3.zero);
            vehicle.boundingBox = Box(bounds, new Vector3(0f, h * 0.5f + 0.2f, 0f), new Vector3(w, h, l), true);
            var interaction = Child(root.transform, "Interaction", Vector3.zero);
            vehicle.intObj = interaction.AddComponent<InteractableObject>();
            Box(interaction, new Vector3(0f, h * 0.5f, 0f), new Vector3(w + 0.4f, h, l + 0.4f), true);

            var seats = Child(root.transform, "Seats", Vector3.zero).transform;
            var driver = Child(seats, "Driver", new Vector3(-w * 0.22f, 0.5f, 0f)).AddComponent<VehicleSeat>();
            driver.isDriverSeat = true;
            var passenger = Child(seats, "Passenger", new Vector3(w * 0.22f, 0.5f, 0f)).AddComponent<VehicleSeat>();
            vehicle.Seats = new Il2CppReferenceArray<VehicleSeat>(new[] { driver, passenger });

            var wheelRoot = Child(root.transform, "Wheels", Vector3.zero).transform;
            var all = new List<Wheel>();
            foreach (var (name, x, z) in new[] { ("Wheel FL", -1, 1), ("Wheel FR", 1, 1), ("Wheel RL", -1, -1), ("Wheel RR", 1, -1) })
            {
                var go = Child(wheelRoot, name, new Vector3(x * (w * 0.5f - 0.15f), 0.45f, z * (l * 0.5f - 0.7f)));
                var wheel = go.AddComponent<Wheel>();
                wheel.vehicle = vehicle;
                wheel.IsSteerWheel = z > 0;
                wheel.wheelCollider = go.AddComponent<WheelCollider>();
                wheel.wheelCollider.radius = 0.35f;
                wheel.wheelCollider.suspensionDistance = 0.2f;
                wheel.wheelCollider.center = Vector3.zero;
                wheel.wheelModel = Part(go.transform, "Model", PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.7f, 0.12f, 0.7f), trim).transform;
                wheel.wheelModel.localRotation = Quaternion.Euler(0f, 0f, 90f);
                var staticCollider = Child(go.transform, "StaticCollider", Vector3.zero);
                wheel.staticCollider = Box(staticCollider, Vector3.zero, new Vector3(0.25f, 0.7f, 0.7f), false);
                wheel.DriftParticles = Child(go.transform, "Drift", Vector3.zero).AddComponent<ParticleSystem>();
                wheel.DriftAudioSource = go.AddComponent<AudioSource>();
                all.Add(wheel);
            }
            var wheels = new Il2CppSystem.Collections.Generic.List<Wheel>();
            foreach (var wheel in all) wheels.Add(wheel);
            vehicle.wheels = wheels;
            vehicle.steerWheels = new Il2CppReferenceArray<WheelCollider>(new[] { all[0].wheelCollider, all[1].wheelCollider });
            vehicle.driveWheels = new Il2CppReferenceArray<WheelCollider>(new[] { all[2].wheelCollider, all[3].wheelCollider });
            vehicle.handbrakeWheels = new Il2CppReferenceArray<WheelCollider>(new[] { all[2].wheelCollider, all[3].wheelCollider });

            vehicle.lights = root.AddComponent<VehicleLights>();
            var lights = Child(root.transform, "Lights", Vector3.zero).transform;
            var heads = new List<OptimizedLight>();
            for (int side = -1; side <= 1; side += 2)
            {
                var head = Child(lights, side < 0 ? "Headlight L" : "Headlight R", new Vector3(side * w * 0.35f, 0.7f, l * 0.5f));
                var light = head.AddComponent<Light>();
                light.range = 30f;
                heads.Add(head.AddComponent<OptimizedLight>());
                light.enabled = false;
                var brake = Child(lights, side < 0 ? "Brakelight L" : "Brakelight R", new Vector3(side * w * 0.35f, 0.7f, -l * 0.5f));
                var red = brake.AddComponent<Light>();
                red.color = new Color(1f, 0.05f, 0.05f);
                red.range = 4f;
                red.enabled = false;
            }
            vehicle.lights.headLights = new Il2CppReferenceArray<OptimizedLight>(heads.ToArray());

            var exits = Child(root.transform, "ExitPoints", Vector3.zero).transform;
            var exitPoints = new Il2CppSystem.Collections.Generic.List<Transform>();
            exitPoints.Add(Child(exits, "Exit L", new Vector3(-(w * 0.5f + 0.8f), 0f, 0f)).transform);
            exitPoints.Add(Child(exits, "Exit R", new Vector3(w * 0.5f + 0.8f, 0f, 0f)).transform);
            vehicle.exitPoints = exitPoints;
            vehicle.cameraOrigin = Child(root.transform, "CameraOrigin", new Vector3(0f, h + 1f, -l * 0.6f)).transform;
            vehicle.centerOfMass = Child(root.transform, "CenterOfMass", new Vector3(0f, 0.4f, 0f)).transform;

            var fx = Child(root.transform, "FX", Vector3.zero).AddComponent<VehicleFX>();
            fx.exhaustFX = new Il2CppReferenceArray<ParticleSystem>(new[] { Child(fx.transform, "Exhaust", new Vector3(w * 0.3f, 0.3f, -l * 0.5f)).AddComponent<ParticleSystem>() });
            var sound = Child(root.transform, "Sound", Vector3.zero).AddComponent<VehicleSound>();
            sound.EngineStartSource = Child(sound.transform, "Start", Vector3.zero).AddComponent<AudioSourceController>();
            sound.EngineIdleSource = Child(sound.transform, "Idle", Vector3.zero).AddComponent<AudioSourceController>();
            sound.EngineLoopSource = Child(sound.transform, "Loop", Vector3.zero).AddComponent<AudioSourceController>();

            var pusherObject = Child(root.transform, "PlayerPusher", Vector3.zero);
            var pusher = pusherObject.AddComponent<PlayerPusher>();
            Box(pusherObject, new Vector3(0f, h * 0.5f, 0f), new Vector3(w + 0.2f, h, l + 0.2f), true);
            var pushers = new Il2CppSystem.Collections.Generic.List<PlayerPusher>();
            pushers.Add(pusher);
            vehicle.pushers = pushers;
            var obstacle = root.AddComponent<VehicleObstacle>();
            obstacle.center = new Vector3(0f, h * 0.5f, 0f);
            obstacle.size = new Vector3(w, h, l);
            vehicle.NavMeshObstacle = obstacle;
            vehicle.Agent = root.AddComponent<VehicleAgent>();
            return vehicle;
        }

        // The local player: walking collider, capsule, movement and a rigged avatar (named bones, skinned body, animator, IK).
        public static Player BuildPlayer(Vector3 position, Quaternion rotation, Material skin)
        {
            var root = new GameObject("Player");
            root.transform.SetPositionAndRotation(position, rotation);
            var player = root.AddComponent<Player>();
            player.IsLocalPlayer = true;
            var controller = root.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 0.925f, 0f);
            controller.height = PlayerMovement.DefaultCharacterControllerHeight;
            controller.radius = 0.35f;
            controller.skinWidth = 0.08f;
            controller.slopeLimit = 45f;
            player.CharacterController = controller;
            var capsule = root.AddComponent<CapsuleCollider>();
            capsule.center = controller.center;
            capsule.height = controller.height;
            capsule.radius = controller.radius;
            capsule.isTrigger = true;
            player.CapCol = capsule;
            root.AddComponent<PlayerMovement>();
            player.Avatar = BuildAvatar(root.transform, skin);
            return player;
        }

        static Avatar BuildAvatar(Transform parent, Material skin)
        {
            var go = Child(parent, "Avatar", Vector3.zero);
            var avatar = go.AddComponent<Avatar>();
            var bones = new List<Transform>();
            Transform Bone(Transform p, string name, float x, float y, float z)
            {
                var bone = Child(p, name, new Vector3(x, y, z)).transform;
                bones.Add(bone);
                return bone;
            }

            var armature = Child(go.transform, "Armature", Vector3.zero).transform;
            var hips = Bone(armature, "Hips", 0f, 0.95f, 0f);
            var spine = Bone(hips, "Spine", 0f, 0.1f, 0f);
            var spine1 = Bone(spine, "Spine1", 0f, 0.12f, 0f);
            var chest = Bone(spine1, "Spine2", 0f, 0.14f, 0f);
            var neck = Bone(chest, "Neck", 0f, 0.16f, 0f);
            var head = Bone(neck, "Head", 0f, 0.1f, 0f);
            var ik = go.AddComponent<BipedIK>();
            var r = ik.references;
            r.pelvis = hips; r.head = head;
            r.spine = new Il2CppReferenceArray<Transform>(new[] { spine, spine1, chest });
            Transform shoulderL = null, shoulderR = null;
            for (int side = -1; side <= 1; side += 2)
            {
                string s = side < 0 ? "Left" : "Right";
                var shoulder = Bone(chest, s + "Shoulder", side * 0.06f, 0.12f, 0f);
                var arm = Bone(shoulder, s + "Arm", side * 0.12f, 0f, 0f);
                var forearm = Bone(arm, s + "ForeArm", side * 0.27f, 0f, 0f);
                var hand = Bone(forearm, s + "Hand", side * 0.25f, 0f, 0f);
                foreach (var (finger, fx, fz) in new[] { ("Thumb", 0.03f, 0.04f), ("Index", 0.09f, 0.03f), ("Middle", 0.09f, 0.01f), ("Ring", 0.085f, -0.01f), ("Pinky", 0.08f, -0.03f) })
                {
                    var joint = Bone(hand, s + "Hand" + finger + "1", side * fx, 0f, fz);
                    joint = Bone(joint, s + "Hand" + finger + "2", side * 0.035f, 0f, 0f);
                    Bone(joint, s + "Hand" + finger + "3", side * 0.025f, 0f, 0f);
                }
                var thigh = Bone(hips, s + "UpLeg", side * 0.09f, -0.06f, 0f);
                var calf = Bone(thigh, s + "Leg", 0f, -0.42f, 0f);
                var foot = Bone(calf, s + "Foot", 0f, -0.41f, 0f);
                Bone(foot, s + "ToeBase", 0f, -0.05f, 0.13f);
                if (side < 0) { shoulderL = shoulder; r.leftUpperArm = arm; r.leftForearm = forearm; r.leftHand = hand; r.leftThigh = thigh; r.leftCalf = calf; r.leftFoot = foot; }
                else { shoulderR = shoulder; r.rightUpperArm = arm; r.rightForearm = forearm; r.rightHand = hand; r.rightThigh = thigh; r.rightCalf = calf; r.rightFoot = foot; }
            }
            avatar.HipBone = hips; avatar.LowestSpine = spine; avatar.MiddleSpine = spine1;
            avatar.LeftShoulder = shoulderL; avatar.RightShoulder = shoulderR;

            var body = Child(go.transform, "Body", Vector3.zero);
            avatar.BodyContainer = body.transform;
            var meshObject = Child(body.transform, "BodyMesh", Vector3.zero);
            var skinned = meshObject.AddComponent<SkinnedMeshRenderer>();
            var binds = new Matrix4x4[bones.Count];
            var meshToWorld = meshObject.transform.localToWorldMatrix;
            for (int i = 0; i < bones.Count; i++) binds[i] = bones[i].localToWorldMatrix.inverse * meshToWorld;
            var mesh = Track(new Mesh { name = "AvatarBody" });
            mesh.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 1.8f, 0f), new Vector3(0.3f, 1f, 0f) };
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.bindposes = binds;
            skinned.sharedMesh = mesh;
            skinned.bones = new Il2CppReferenceArray<Transform>(bones.ToArray());
            skinned.sharedMaterial = skin;

            var animation = go.AddComponent<AvatarAnimation>();
            animation._animator = go.AddComponent<Animator>();
            animation._animator.runtimeAnimatorController = Track(new RuntimeAnimatorController { name = "Avatar Locomotion" });
            animation._ikController = go.AddComponent<AvatarIKController>();
            animation._ikController.BodyIK = ik;
            avatar.Animation = animation;
            var look = go.AddComponent<AvatarLookController>();
            look.Aim = go.AddComponent<AimIK>();
            avatar.LookController = look;
            return avatar;
        }
    }
}
