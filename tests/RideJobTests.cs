/*
 * Runs the riding jobs end to end: each test builds a Game from a list of text commands, usually
 * buys and mounts a Maduro, and then steps frames with commands such as drive, speed, roll, hold,
 * key and interact. Results are read back from the scene: wheel collider torques and angles, the
 * rigidbody's last torque and centre of mass, light components, renderer property blocks, player
 * and avatar state, and the game log. The small helpers find bike parts by name under the vehicle
 * model and turn raw values into pitch, roll and emission figures. Games are disposed through
 * using. Some tests change shared World state, the camera or preferences, which is why every class
 * sits in the "Jobs" collection and runs alone.
 */
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using StandIn;
using UnityEngine;
using Xunit;

namespace ScheduleIBikePack.Tests;

// The riding jobs: one test per job, then one per branch it rests on, grouped by job; each runs the example
// host's commands on a bought (mostly mounted) Maduro and reads the result back from the scene.
[Collection("Jobs")]
public class RideJobTests
{
    /// <summary>
    /// Buys the bike with the standard purchase commands, mounts it, then runs any extra commands.
    /// The caller owns the returned game and must dispose it.
    /// </summary>
    static Game Mounted(params string[] more)
    {
        var game = new Game(commands: Game.BuyMaduro);
        game.Mount();
        game.Run(more);
        return game;
    }

    /// <summary>
    /// Searches under the vehicle model's transform rather than the vehicle root.
    /// </summary>
    static Transform Part(LandVehicle bike, string name) => BikeRig.Find(bike.vehicleModel.transform, name);

    /// <summary>
    /// includeInactive is true so a disabled tail light is still found. Single throws unless there
    /// is exactly one.
    /// </summary>
    static Light Tail(LandVehicle bike) => bike.GetComponentsInChildren<Light>(true).Single(l => l.gameObject.name == "BikeTailLight");

    /// <summary>
    /// Includes inactive lights and returns every head beam, so a bike with twin lamps yields two.
    /// </summary>
    static Light[] Beams(LandVehicle bike) => bike.GetComponentsInChildren<Light>(true).Where(l => l.gameObject.name == "BikeHeadBeam").ToArray();

    /// <summary>
    /// Reads the emission colour from the renderer's property block and keeps its brightest
    /// channel, so the figure does not depend on the light's colour.
    /// </summary>
    static float Emission(Renderer lens)
    {
        var block = new MaterialPropertyBlock();
        lens.GetPropertyBlock(block);
        var c = block.GetColor("_EmissionColor");
        return Math.Max(c.r, Math.Max(c.g, c.b));
    }

    // Pitch torque given this frame about the bike's right axis: negative lifts the nose, positive lifts the tail.
    static float Pitch(LandVehicle bike) => Vector3.Dot(bike.Rb.LastTorque, bike.transform.right);

    /// <summary>
    /// Unsigned tilt of the bike's up axis from world up, in degrees; leaning left or right both
    /// give positive values.
    /// </summary>
    static float Roll(LandVehicle bike) => Vector3.Angle(bike.transform.up, Vector3.up);

    // Riding: throttle, brakes, handbrake, reverse, steering and arcade handling; wheels and handlebar.
    [Fact]
    public void ThrottleDrivesTheRearBrakesSplitFrontRearHandbrakeHoldsAndSteeringTurnsTheBike()
    {
        // Five frames of full throttle from the mounted start, with the front and rear wheel taken
        // from the steer and drive wheel lists.
        using var game = Mounted("drive 1 0", "frames 5");
        var bike = game.Bike;
        WheelCollider front = bike.steerWheels[0], rear = bike.driveWheels[0];
        Assert.NotSame(front, rear);
        Assert.True(rear.motorTorque > 0f);
        // Throttle alone drives only the rear wheel and applies no brake torque at either end.
        Assert.Equal((0f, 0f, 0f), (front.motorTorque, front.brakeTorque, rear.brakeTorque));
        game.Run("speed 20", "frames 2");
        Assert.Equal(0f, rear.motorTorque); // past the Maduro's 70 km/h

        // At rest with no input and a 20 degree roll, the torque about the forward axis must be
        // negative, meaning it pushes the bike back toward upright.
        game.Run("speed 0", "drive 0 0", "roll 20", "frames 1");
        Assert.True(Vector3.Dot(bike.Rb.LastTorque, bike.transform.forward) < -1f, "the balance rights a tilted bike");
        game.Run("roll 0");

        // Full negative drive from a standstill reverses rather than brakes.
        game.Run("drive -1 0", "frames 5");
        Assert.True(rear.motorTorque < 0f, "reverse from rest");

        // The same negative input at speed 8 brakes instead. A 0.6 front share means front brake
        // torque is 1.5 times the rear.
        game.Run("speed 8", "frames 20");
        Assert.Equal(0f, rear.motorTorque);
        Assert.True(bike.BrakesApplied);
        Assert.Equal(0.6f, front.brakeTorque / (front.brakeTorque + rear.brakeTorque), 2);

        game.Run("drive 0 0", "frames 20");
        Assert.Equal((0f, 0f), (front.brakeTorque, rear.brakeTorque));
        game.Run("handbrake on", "frames 20");
        Assert.True(bike.HandbrakeApplied);
        Assert.True(front.brakeTorque > 0f && rear.brakeTorque > 0f);

        // After releasing the handbrake, 30 frames of full steering at rest turn the front wheel
        // past 5 degrees.
        game.Run("handbrake off", "drive 0 1", "frames 30");
        Assert.True(front.steerAngle > 5f);
        Assert.True(Vector3.Dot(bike.Rb.LastTorque, Vector3.up) > 0f, "arcade handling yaws the bike into the turn");
    }

    [Fact]
    public void WheelsSpinWithSpeedAndTheHandlebarTurnsWithTheFrontWheel()
    {
        // One frame at speed 8 sets the start, and three more must rotate both wheel transforms by
        // over 5 degrees.
        using var game = Mounted("speed 8", "frames 1");
        var bike = game.Bike;
        Transform rear = Part(bike, "RearWheel"), front = Part(bike, "FrontWheel"), bar = Part(bike, "Steering");
        var (rearBefore, frontBefore, barRest) = (rear.rotation, front.rotation, bar.localRotation);
        game.Run("frames 3");
        Assert.True(Quaternion.Angle(rearBefore, rear.rotation) > 5f);
        Assert.True(Quaternion.Angle(frontBefore, front.rotation) > 5f);

        // Stopped and steering, the bar's local rotation moves away from rest. The front wheel's
        // right axis, flattened onto the ground, must differ from the bike's by over 5 degrees.
        game.Run("speed 0", "drive 0 1", "frames 30");
        Assert.True(Quaternion.Angle(barRest, bar.localRotation) > 5f);
        var frontHeading = Vector3.ProjectOnPlane(front.right, Vector3.up);
        Assert.True(Vector3.Angle(frontHeading, Vector3.ProjectOnPlane(bike.transform.right, Vector3.up)) > 5f, "the front wheel turns with the bar");
    }

    // Wheelie and stoppie with the lean keys.
    [Fact]
    public void DownArrowWithThrottleWheeliesAndUpArrowWhileBrakingStoppies()
    {
        // Holding the back-lean key with throttle at speed gives lean -1, nose-up pitch torque and
        // a centre of mass shifted back past -0.1.
        using var game = Mounted("drive 1 0", "speed 8", "hold DownArrow", "frames 20");
        var bike = game.Bike;
        Assert.Equal(-1f, BikeRig.RiderLean(bike));
        Assert.True(Pitch(bike) < 0f, "nose up");
        Assert.True(bike.Rb.centerOfMass.z < -0.1f, "weight back");

        // Reverse input at speed brakes, and the forward-lean key gives lean +1, tail-up torque
        // and a centre of mass ahead of 0.05.
        game.Run("release DownArrow", "drive -1 0", "hold UpArrow", "frames 40");
        Assert.Equal(1f, BikeRig.RiderLean(bike));
        Assert.True(bike.BrakesApplied);
        Assert.True(Pitch(bike) > 0f, "tail up");
        Assert.True(bike.Rb.centerOfMass.z > 0.05f, "weight forward");

        // Forty frames after release, lean returns to 0 and the centre of mass z to -0.03.
        game.Run("release UpArrow", "frames 40");
        Assert.Equal((0f, -0.03f), (BikeRig.RiderLean(bike), bike.Rb.centerOfMass.z));
    }

    [Fact]
    public void LeanKeysSetInMelonPreferencesApplyWhileRunning()
    {
        // The finally block puts both lean keys back on the arrow keys, which the other lean test
        // reads.
        using var game = Mounted("drive 1 0", "speed 8");
        var bike = game.Bike;
        try
        {
            // With the back-lean key rebound to W, holding DownArrow no longer leans.
            game.Run("pref MotorcyclePack LeanBackKey W", "hold DownArrow", "frames 20");
            Assert.Equal(0f, BikeRig.RiderLean(bike));
            game.Run("release DownArrow", "hold W", "frames 20");
            Assert.Equal(-1f, BikeRig.RiderLean(bike));
            Assert.True(Pitch(bike) < 0f);
        }
        finally
        {
            game.Run("release W", "pref MotorcyclePack LeanBackKey DownArrow", "pref MotorcyclePack LeanForwardKey UpArrow");
        }
    }

    // Lights.
    [Fact]
    public void LightsFollowTheGameControlAndTheBrakes()
    {
        // Sixty frames with lights on: the beam is enabled, the headlight lens glows above 1 and
        // the tail light is on at intensity 0.25.
        using var game = Mounted("lights on", "frames 60");
        var bike = game.Bike;
        var beam = Beams(bike).Single();
        var tail = Tail(bike);
        Renderer head = Part(bike, "Custom_Light").GetComponent<Renderer>(), tailLens = Part(bike, "Custom_TailLight").GetComponent<Renderer>();
        Assert.True(beam.enabled);
        Assert.True(Emission(head) > 1f);
        Assert.Equal((true, 0.25f), (tail.enabled, tail.intensity));
        float glow = Emission(tailLens);

        // Braking at speed raises the tail to 1.6 and makes its lens brighter than the lit-only
        // glow recorded above.
        game.Run("speed 8", "drive -1 0", "frames 5");
        Assert.Equal((true, 1.6f), (tail.enabled, tail.intensity));
        Assert.True(Emission(tailLens) > glow);

        // Lights off, stopped, with no input leaves both lights disabled and both lenses at zero
        // emission.
        game.Run("lights off", "speed 0", "drive 0 0", "frames 5");
        Assert.False(beam.enabled);
        Assert.Equal(0f, Emission(head));
        Assert.False(tail.enabled);
        Assert.Equal(0f, Emission(tailLens));
    }

    [Fact]
    public void TailLightIsOffBeyondItsDistanceFromTheCamera()
    {
        // The camera is detached from the player and placed about 60.03 m away, then about 50.04
        // m, with 1.5 s of game time before each check. The tail-light cut-off lies between the
        // two.
        using var game = Mounted("lights on", "frames 60");
        var tail = Tail(game.Bike);
        Assert.True(tail.enabled);
        World.Camera.FollowPlayer = false;
        World.Camera.transform.position = game.Bike.transform.position + new Vector3(0f, 2f, 60f);
        game.Run("wait 1.5");
        Assert.False(tail.enabled);
        World.Camera.transform.position = game.Bike.transform.position + new Vector3(0f, 2f, 50f);
        game.Run("wait 1.5");
        Assert.True(tail.enabled);
    }

    [Fact]
    public void EachBikeGetsItsBeamsWhereItsLampsAre()
    {
        // Local function building the dialogue command sequence that buys one bike code online.
        // The spreads below chain three purchases after topping up money.
        string[] Buy(string code) => ["talk", "choose I'd like to buy a bike.", "choose " + code, "choose CONFIRM_YES", "choose BUY_ONLINE", "frames 5"];
        using var game = new Game(commands: ["frames 60", "money 100000 0", .. Buy("s1_offroad_motorcycle"), .. Buy("s1_street_motorcycle"), .. Buy("s1_cruiser_motorcycle"), "lights on", "frames 5"]);
        var beams = new Dictionary<string, int>();
        // Snapshot of all vehicles, keeping only the bought codes that start with "s1_".
        foreach (var bike in World.Manager.AllVehicles.ToList().Where(v => v.vehicleCode.StartsWith("s1_")))
        {
            var lamps = bike.vehicleModel.GetComponentsInChildren<Renderer>(true).Where(r => r.gameObject.name == "Custom_Light").ToList();
            var own = Beams(bike);
            beams[bike.vehicleCode] = own.Length;
            foreach (var beam in own)
            {
                // Each beam must share its parent with exactly one headlight lens renderer.
                var lamp = lamps.Single(l => beam.transform.parent == l.transform.parent);
                // The lens bounds are grown by 0.1 in each dimension (0.05 per side) before
                // checking that the beam sits inside them.
                Assert.True(new Bounds(lamp.bounds.center, lamp.bounds.size + Vector3.one * 0.1f).Contains(beam.transform.position), bike.vehicleCode + ": beam at its lamp");
                // A dot product above 0.99 keeps the beam within about 8 degrees of the bike's
                // forward.
                Assert.True(Vector3.Dot(beam.transform.forward, bike.transform.forward) > 0.99f);
            }
            if (own.Length == 2)
                Assert.True(bike.transform.InverseTransformPoint(own[0].transform.position).x * bike.transform.InverseTransformPoint(own[1].transform.position).x < 0f, "a twin pair, one each side");
        }
        Assert.Equal(new Dictionary<string, int> { ["s1_offroad_motorcycle"] = 1, ["s1_street_motorcycle"] = 2, ["s1_cruiser_motorcycle"] = 1 }, beams);
    }

    // The rider pose.
    [Fact]
    public void RiderSitsOnTheSeatWithHandsOnTheGripsAndIsRestoredOnExit()
    {
        // Captures the avatar's rest pose before mounting so it can be compared after exit.
        using var game = new Game(commands: Game.BuyMaduro);
        var avatar = World.Player.Avatar;
        var ik = avatar.Animation._ikController.BodyIK;
        var animator = avatar.Animation._animator;
        var spine = avatar.MiddleSpine;
        var rest = (avatar.transform.localPosition, avatar.transform.localRotation, spine.localRotation, ik.solvers.leftHand.IKPositionWeight, ik.solvers.leftHand.target);

        game.Mount();
        var bike = game.Bike;
        // Mounted, the hips sit within 0.1 of the seat and the left hand is fully weighted onto
        // the left grip, within 0.01.
        Assert.True((avatar.HipBone.position - Part(bike, "RiderSeat").position).magnitude < 0.1f);
        Assert.Equal(1f, ik.solvers.leftHand.IKPositionWeight);
        Assert.True((ik.solvers.leftHand.IKPosition - Part(bike, "LeftGrip").position).magnitude < 0.01f);
        // The animator is off while riding, and the spine is posed more than 1 degree away from
        // rest.
        Assert.False(animator.enabled);
        Assert.True(Quaternion.Angle(rest.Item3, spine.localRotation) > 1f);

        game.Run("exit", "frames 5");
        Assert.False(World.Player.IsInVehicle);
        Assert.True(animator.enabled);
        // Tuple equality restores all five captured values exactly, including the hand's original
        // IK target.
        Assert.Equal(rest, (avatar.transform.localPosition, avatar.transform.localRotation, spine.localRotation, ik.solvers.leftHand.IKPositionWeight, ik.solvers.leftHand.target));
    }

    // Safe dismount.
    [Fact]
    public void DismountStandsTheRiderOnClearGroundBesideTheBike()
    {
        // The feet are found from the character controller's centre minus half its height.
        using var game = Mounted("exit", "frames 5");
        var player = World.Player;
        Assert.False(player.IsInVehicle);
        var feet = player.transform.position + player.CharacterController.center - Vector3.up * (player.CharacterController.height / 2f);
        Assert.InRange(feet.y, 0f, 0.15f);
        float apart = Vector3.ProjectOnPlane(player.transform.position - game.Bike.transform.position, Vector3.up).magnitude;
        // The rider must stand 0.8 to 3.5 m from the bike horizontally. A 0.3 radius capsule from
        // 0.5 to 1.4 above the feet must touch none of the bike's colliders.
        Assert.InRange(apart, 0.8f, 3.5f);
        Assert.DoesNotContain(Physics.OverlapCapsule(feet + Vector3.up * 0.5f, feet + Vector3.up * 1.4f, 0.3f), c => c.transform.IsChildOf(game.Bike.transform));
    }

    [Fact]
    public void OffTheMapTheRiderIsSentBackToWhereHeWalkedAndWithNoWalkingSpotStaysMounted()
    {
        using var game = new Game(commands: Game.BuyMaduro);
        // The spot one unit forward of the bike is recorded before mounting.
        var walked = game.Bike.transform.position + Vector3.forward;
        game.Mount();
        // Exiting after a teleport to x 1500 lands the player within 0.1 of that spot
        // horizontally.
        game.Run("teleport 1500 0", "frames 5", "exit", "frames 5");
        Assert.False(World.Player.IsInVehicle);
        Assert.True(Vector3.ProjectOnPlane(World.Player.transform.position - walked, Vector3.up).magnitude < 0.1f);

        // Walking out to x 1500 and mounting there leaves no walking spot, so exit keeps the rider
        // mounted and logs it.
        game.Run("goto 1500 1", "interact", "frames 60", "exit", "frames 5");
        Assert.True(World.Player.IsInVehicle);
        Assert.Contains("Bike dismount stayed mounted", game.Log);
    }

    // Crash, pick-up and R recovery.
    [Fact]
    public void AHardImpactWipesOutTheRider()
    {
        // A crash of 12 at speed 12 throws the rider off and logs "Wipeout.".
        using var game = Mounted("speed 12", "crash 12", "frames 5");
        Assert.False(World.Player.IsInVehicle);
        Assert.Contains("Wipeout.", game.Log);
        // Once the bike has stopped, the first interact picks it up rather than mounting.
        game.Run("speed 0", "frames 5", "interact", "frames 5");
        Assert.False(World.Player.IsInVehicle, "the first interact picks the bike up instead of mounting");
    }

    [Fact]
    public void ASideFallWipesOutAndInteractingPicksTheBikeUpThenRides()
    {
        // Thirty frames at 80 degrees throw the rider off, and the bike stays lying at that roll.
        using var game = Mounted("roll 80", "frames 30");
        var bike = game.Bike;
        Assert.False(World.Player.IsInVehicle);
        Assert.Equal(80f, Roll(bike), 1);

        // The first interact rights the bike to under 1 degree without mounting, and the second
        // one mounts.
        game.Run("interact", "frames 5");
        Assert.False(World.Player.IsInVehicle);
        Assert.True(Roll(bike) < 1f);
        game.Run("interact", "frames 5");
        Assert.True(World.Player.IsInVehicle);
    }

    [Fact]
    public void AnImpactWithNoSafeDismountKeepsTheRiderOnForRecovery()
    {
        // Same off-map mount as the dismount test, then a hard crash: the rider stays on and the
        // log says why.
        using var game = Mounted("teleport 1500 0", "exit", "frames 5", "goto 1500 1", "interact", "frames 60", "speed 12", "crash 12", "frames 5");
        Assert.True(World.Player.IsInVehicle);
        Assert.Contains("No safe place to dismount here.", game.Log);
    }

    [Fact]
    public void RRecoversAMountedBikeUpright()
    {
        // A 40 degree roll is righted by R to under 1 degree while the rider stays mounted.
        using var game = Mounted("roll 40", "frames 2", "key R", "frames 2");
        Assert.True(Roll(game.Bike) < 1f);
        Assert.True(World.Player.IsInVehicle);
    }

    // Paint.
    internal static Color Paint(LandVehicle bike)
    {
        var block = new MaterialPropertyBlock();
        Part(bike, "Custom_Paint").GetComponent<Renderer>().GetPropertyBlock(block, 0);
        return block.GetColor("_BaseColor");
    }

    [Fact]
    public void PAndShiftPCyclePaintOnAStoppedBike()
    {
        // Standing beside the bike without mounting, P sets Red. Shift+P then steps back to Orange
        // with a different displayed colour.
        using var game = new Game(commands: Game.BuyMaduro);
        game.GoBeside();
        game.Run("key P", "frames 20");
        var bike = game.Bike;
        Assert.Equal(EVehicleColor.Red, bike.OwnedColor);
        var red = Paint(bike);
        game.Run("hold LeftShift", "key P", "release LeftShift", "frames 20");
        Assert.Equal(EVehicleColor.Orange, bike.OwnedColor);
        Assert.NotEqual(red, Paint(bike));
        // While mounted and stopped, P steps forward from Orange to Red again, and the displayed
        // colour matches the earlier red exactly.
        game.Mount();
        game.Run("key P");
        Assert.Equal(EVehicleColor.Red, bike.OwnedColor);
        Assert.Equal(red, Paint(bike));
    }
}
