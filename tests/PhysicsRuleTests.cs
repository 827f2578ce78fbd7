/*
 * Unit tests for the pack's handling math, which maps plain numbers to torques, rates, angles and
 * accelerations without a running scene. Each class feeds values chosen so the expected result can
 * be worked by hand. Among the rules checked are fixed rates per second, time steps that several
 * approach functions cap at a tenth of a second, and clamps on inputs and outputs. Other cases
 * check that NaN, infinite or out-of-range inputs yield zero or the default result.
 */
using Xunit;

namespace ScheduleIBikePack.Tests;

[Collection("Rules")]
public class HandlingRules
{
    /// <summary>
    /// Top is 100 km/h in metres per second, about 27.78, matching the top speed of 100 passed to
    /// Calculate below.
    /// </summary>
    const float Top = 100f / 3.6f;

    [Fact]
    public void MotorcycleBrakesSixtyFortyFrontBiasedBicycleEvenly()
    {
        // 260 × 9.5 × 0.33 is 815.1 in total, which splits into 489.06 at the front (60%) and
        // 326.04 at the rear.
        var b = BikeHandling.BrakeTorques(260f, 0.33f, 1f, motorcycle: true);
        Assert.Equal(260f * 9.5f * 0.33f, b.FrontTorque + b.RearTorque, 2);
        Assert.Equal(0.6f, b.FrontTorque / (b.FrontTorque + b.RearTorque), 4);
        // An effort of 2 gives the same pair as 1, so effort above 1 adds no torque.
        Assert.Equal(b, BikeHandling.BrakeTorques(260f, 0.33f, 2f, true));
        var c = BikeHandling.BrakeTorques(100f, 0.34f, 1f, false);
        // A bicycle gets equal torques of 119 each; their sum, 238, is 100 × 0.34 × 7.
        Assert.Equal((119f, 119f), (MathF.Round(c.FrontTorque, 3), MathF.Round(c.RearTorque, 3)));
    }

    /// <summary>
    /// Zero mass, a negative radius, or a NaN or negative effort each give the default pair, with
    /// no torque at either wheel.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.33f, 1f)]
    [InlineData(260f, -0.33f, 1f)]
    [InlineData(260f, 0.33f, float.NaN)]
    [InlineData(260f, 0.33f, -1f)]
    public void InvalidOrNegativeInputsBrakeNothing(float mass, float radius, float effort) =>
        Assert.Equal(default, BikeHandling.BrakeTorques(mass, radius, effort, true));

    /// <summary>
    /// Brake builds to full in 0.18 s and releases in 0.075 s: 0.09 s on gives 0.5, and 0.0375 s
    /// off from 1 gives 0.5. A one-second step yields only 0.1/0.18, so the step is capped at 0.1
    /// s. A NaN current starts from zero, and 1.5 is clamped to 1 even with no time passing.
    /// </summary>
    [Theory]
    [InlineData(0f, true, 0.09f, 0.5f)]
    [InlineData(1f, false, 0.0375f, 0.5f)]
    [InlineData(0f, true, 1f, 0.1f / 0.18f)]
    [InlineData(0.9f, true, 0.05f, 1f)]
    [InlineData(0.1f, false, 0.05f, 0f)]
    [InlineData(float.NaN, true, 0.09f, 0.5f)]
    [InlineData(1.5f, true, 0f, 1f)]
    public void BrakeRampsInInPointEighteenAndOutInPointZeroSevenFive(float current, bool braking, float dt, float expected) =>
        Assert.Equal(expected, BikeHandling.ApproachBrake(current, braking, dt), 4);

    /// <summary>
    /// An empty seat, the handbrake, or reverse input while rolling forward at 5 each give zero
    /// throttle with the brake on.
    /// </summary>
    [Theory]
    [InlineData(1f, 5f, false, false)]
    [InlineData(1f, 5f, true, true)]
    [InlineData(-1f, 5f, true, false)]
    public void EmptySeatHandbrakeOrOpposingInputBrakes(float input, float speed, bool occupied, bool handbrake) =>
        Assert.Equal(new BikeHandling.Drive(0f, true), BikeHandling.Calculate(input, speed, 100f, occupied, handbrake));

    /// <summary>
    /// One metre per second below top speed leaves half throttle, and three above leaves none; an
    /// input of 3 is clamped to full. Reversing at 0.94 m/s, one below 7 km/h, gives -0.5. Reverse
    /// input at 0.4 m/s forward reverses fully instead of braking.
    /// </summary>
    [Theory]
    [InlineData(1f, Top - 1f, 0.5f)]
    [InlineData(1f, Top + 3f, 0f)]
    [InlineData(3f, 0f, 1f)]
    [InlineData(-1f, -7f / 3.6f + 1f, -0.5f)]
    [InlineData(-1f, 0.4f, -1f)]
    [InlineData(0f, 10f, 0f)]
    public void ThrottleTapersOverTheLastTwoMetresPerSecond(float input, float speed, float throttle)
    {
        var d = BikeHandling.Calculate(input, speed, 100f, true, false);
        Assert.False(d.Brake);
        Assert.Equal(throttle, d.Throttle, 3);
    }
}

[Collection("Rules")]
public class StuntRules
{
    /// <summary>
    /// Sport is the profile For returns with both flags false; every Run call without its own
    /// profile uses it.
    /// </summary>
    static readonly BikeStunts.Profile Sport = BikeStunts.For(false, false);

    /// <summary>
    /// The defaults describe a grounded bike at 10 m/s on full throttle with rider input and a 0.02
    /// s step; the fixed 0 sits between pitch and dt among Calculate's arguments.
    /// </summary>
    static BikeStunts.Command Run(float lean, float speed = 10f, float throttle = 1f, float brake = 0f, bool front = true,
        bool rear = true, float current = 0f, float pitch = 0f, float dt = 0.02f, bool input = true, bool settling = false,
        BikeStunts.Profile? profile = null) =>
        BikeStunts.Calculate(profile ?? Sport, lean, speed, throttle, brake, front, rear, current, pitch, 0f, dt, input, settling);

    /// <summary>
    /// Lean moves five units per second toward a request clamped to [-1, 1]. One second is cut to
    /// 0.1 s, giving 0.5, and a request of 5 from 0.2 over 0.02 s gives 0.3. A NaN current starts
    /// from zero, and a current of 3 is clamped to 1.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 1f, 0.5f)]
    [InlineData(0.2f, 5f, 0.02f, 0.3f)]
    [InlineData(float.NaN, -1f, 0.1f, -0.5f)]
    [InlineData(3f, 0f, 0f, 1f)]
    public void LeanMovesAtFivePerSecond(float current, float requested, float dt, float expected) =>
        Assert.Equal(expected, BikeStunts.ApproachLean(current, requested, dt), 4);

    [Fact]
    public void LeaningBackUnderThrottleLiftsTheFront()
    {
        var c = Run(lean: -1f);
        // 95 deg/s for 0.02 s; 90 gain on the error plus a 12 * 1.9/12 takeoff kick
        Assert.Equal(-1.9f, c.TargetPitch, 4);
        // 1.9 degrees is 0.03316 rad; times 90 that is 2.985, and the 1.9 kick brings it to
        // -4.885. In the later call the target holds at -29 against a pitch of -31, so the 2
        // degree error gives 2·π/180·90 = π with no kick left.
        Assert.Equal(-(1.9f * MathF.PI / 180f * 90f + 1.9f), c.Acceleration, 3);
        // Leaning back shifts the centre by -0.10; leaning forward shifts it by +0.10.
        Assert.Equal(-0.10f, c.CenterShift, 4);
        Assert.True(c.Active);
        // the kick fades out two degrees past the wheelie's height
        Assert.Equal(MathF.PI, Run(-1f, current: -29f, pitch: -31f).Acceleration, 3);
    }

    [Fact]
    public void NoWheelieWithoutThrottleWhileBrakingOrWithTheRearInTheAir()
    {
        // At a throttle of 0.15 nothing lifts, but the -0.10 centre shift is still returned.
        Assert.Equal(new BikeStunts.Command(0f, 0f, -0.10f, false), Run(-1f, throttle: 0.15f));
        Assert.False(Run(-1f, brake: 0.10f).Active);
        Assert.False(Run(-1f, rear: false).Active);
    }

    [Fact]
    public void LeaningForwardOnTheBrakeLiftsTheRear()
    {
        var c = Run(lean: 1f, throttle: 0f, brake: 0.7f);
        // 45 deg/s for 0.02 s; 60 gain on the error plus a 9 * 0.9/12 takeoff kick
        Assert.Equal(0.9f, c.TargetPitch, 4);
        // 0.9 degrees is 0.0157 rad; times 60 that is 0.942, and the 0.675 kick brings it to about
        // 1.617.
        Assert.Equal(0.9f * MathF.PI / 180f * 60f + 0.675f, c.Acceleration, 3);
        Assert.Equal(0.10f, c.CenterShift, 4);
    }

    [Fact]
    public void ReleasedStuntSettlesAtSixtyDegreesPerSecond()
    {
        // Released from -10 with a 0.05 s step, the target moves 3 degrees to -7; the 3 degree
        // error at a gain of 60 per radian gives π.
        var c = Run(0f, current: -10f, pitch: -10f, dt: 0.05f);
        Assert.Equal(-7f, c.TargetPitch, 4);
        Assert.Equal(MathF.PI, c.Acceleration, 3);
        // A current of -100 is first held to -29, then settles 1.2 degrees in 0.02 s, reaching
        // -27.8.
        Assert.Equal(-27.8f, Run(0f, current: -100f).TargetPitch, 3);
    }

    [Fact]
    public void TinyTargetSnapsToLevelUnlessStillSettling()
    {
        // A target of 0.02 snaps to level, and without settling the whole command is default even
        // with the bike pitched 10 degrees.
        Assert.Equal(default, Run(0f, current: 0.02f, pitch: 10f));
        Assert.False(Run(0f, pitch: 2f, settling: true).Active);
        var c = Run(0f, pitch: 10f, settling: true);
        Assert.True(c.Active);
        Assert.Equal(-10f * MathF.PI / 180f * 60f, c.Acceleration, 3);
        // 40 degrees at a gain of 60 would give about 41.9, so the settling acceleration is capped
        // at 35.
        Assert.Equal(-35f, Run(0f, pitch: 40f, settling: true).Acceleration);
    }

    [Fact]
    public void NoControlWithoutInputGroundOrValidState()
    {
        // No input, both wheels airborne, a NaN pitch, a zero step, the hand-built profile shown,
        // or a NaN lean each return the default command.
        Assert.Equal(default, Run(-1f, input: false));
        Assert.Equal(default, Run(-1f, front: false, rear: false));
        Assert.Equal(default, Run(-1f, pitch: float.NaN));
        Assert.Equal(default, Run(-1f, dt: 0f));
        Assert.Equal(default, Run(-1f, profile: new BikeStunts.Profile(45f, 21f, 0.1f)));
        Assert.Equal(default, Run(float.NaN));
    }
}

[Collection("Rules")]
public class CorneringRules
{
    /// <summary>
    /// The helpers fix a 1.43 wheelbase, a 32 degree maximum steer and a 45 degree maximum lean.
    /// </summary>
    static float Limit(float speed) => BikeCornering.SteeringLimit(speed, 1.43f, 32f, 45f);

    static float Approach(float current, float target, float speed, float dt) =>
        BikeCornering.ApproachSteer(current, target, speed, 1.43f, 32f, 45f, dt);

    /// <summary>
    /// Lateral acceleration of the turn is v² · tan(steer) / wheelbase.
    /// </summary>
    static double Lateral(double speed, double steerDegrees) => speed * speed * Math.Tan(steerDegrees * Math.PI / 180) / 1.43;

    [Fact]
    public void StandingStillAllowsFullLockUpToSixty()
    {
        Assert.Equal(32f, Limit(0f));
        // Standing still allows the full maximum steer but never more than 60, and at 2 m/s the 32
        // degree lock is still allowed.
        Assert.Equal(60f, BikeCornering.SteeringLimit(0f, 1.43f, 80f, 45f));
        Assert.Equal(32f, Limit(2f));
    }

    [Fact]
    public void AtSpeedSteeringIsCappedToLeanThreeDegreesShortOfMax()
    {
        // At 20 m/s the limit makes lateral acceleration equal 9.81 × tan 42, about 8.83, which
        // works out to a steer near 1.81 degrees.
        Assert.Equal(9.81 * Math.Tan(42 * Math.PI / 180), Lateral(20, Limit(20f)), 3);
        // Half of the 32 degree input asks for half the limit at that speed.
        Assert.Equal(0.5f * Limit(20f), BikeCornering.TargetSteer(16f, 32f, 20f, 1.43f, 45f), 4);
    }

    /// <summary>
    /// A NaN speed, a 0.1 wheelbase, a maximum lean of only 3 degrees, or zero gravity each allow
    /// no steering.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 1.43f, 45f, 9.81f)]
    [InlineData(10f, 0.1f, 45f, 9.81f)]
    [InlineData(10f, 1.43f, 3f, 9.81f)]
    [InlineData(10f, 1.43f, 45f, 0f)]
    public void InvalidGeometryAllowsNoSteering(float speed, float wheelbase, float lean, float gravity) =>
        Assert.Equal(0f, BikeCornering.SteeringLimit(speed, wheelbase, 32f, lean, gravity));

    [Fact]
    public void TargetSteerClampsAndRejectsBadInput()
    {
        Assert.Equal(-32f, BikeCornering.TargetSteer(-64f, 32f, 0f, 1.43f, 45f));
        Assert.Equal(0f, BikeCornering.TargetSteer(float.NaN, 32f, 0f, 1.43f, 45f));
        Assert.Equal(0f, BikeCornering.TargetSteer(10f, 0f, 0f, 1.43f, 45f));
    }

    /// <summary>
    /// A one-second step is cut to 0.1 s, so at 90 degrees per second the bars move 9.
    /// </summary>
    [Fact]
    public void ParkedBarsSlewAtNinetyDegreesPerSecond() => Assert.Equal(9f, Approach(0f, 32f, 0f, 1f), 4);

    /// <summary>
    /// In 0.02 s the steer grows just enough to add 0.48 to lateral acceleration.
    /// </summary>
    [Fact]
    public void AtSpeedLateralAccelerationRisesAtTwentyFourPerSecond() =>
        Assert.Equal(24 * 0.02, Lateral(20, Approach(0f, Limit(20f), 20f, 0.02f)), 3);

    [Fact]
    public void SteerBeyondTheLimitIsPulledBackAndNonFiniteIsCentred()
    {
        // Even with no time passing, a steer of 30 is pulled back to the 20 m/s limit; NaN is
        // centred, and a 0.05 wheelbase returns zero.
        Assert.Equal(Limit(20f), Approach(30f, 0f, 20f, 0f), 4);
        Assert.Equal(0f, Approach(float.NaN, 0f, 20f, 0f));
        Assert.Equal(0f, BikeCornering.ApproachSteer(10f, 10f, 5f, 0.05f, 32f, 45f, 0.1f));
    }
}

[Collection("Rules")]
public class BalanceRules
{
    /// <summary>
    /// The balanced lean is the angle whose tangent equals lateral acceleration over gravity,
    /// negated so the bike leans into the turn.
    /// </summary>
    static double Balanced(double speed, double steerDegrees, double wheelbase) =>
        -Math.Atan(speed * speed * Math.Tan(steerDegrees * Math.PI / 180) / wheelbase / 9.81);

    [Fact]
    public void LeansIntoTheTurnSoGravityBalancesTheCornerUpToTheMaximum()
    {
        Assert.Equal(Balanced(5, 2, 1.08), BikeBalance.TargetRollRadians(5f, 2f, 1.08f, 25f, true), 4);
        // At 10 m/s and 5 degrees of steer the balanced lean is about 31.9 degrees, so it is cut
        // to the 25 degree maximum.
        Assert.Equal(-25 * Math.PI / 180, BikeBalance.TargetRollRadians(10f, 5f, 1.43f, 25f, true), 4);
    }

    [Theory]
    [InlineData(1.3125f, true, 0.15625f)]
    [InlineData(0.75f, true, 0f)]
    [InlineData(10f, false, 0f)]
    [InlineData(float.NaN, true, 0f)]
    public void LeanFadesInBetweenWalkingPaceAndThreeMetresPerSecond(float speed, bool riding, float fraction)
    {
        // At 1.3125 m/s only 0.15625 of the balanced lean is requested, and at 0.75 m/s none; not
        // riding, or a NaN speed, gives zero.
        double expected = float.IsFinite(speed) ? fraction * Balanced(speed, 20, 1.08) : 0;
        Assert.Equal(expected, BikeBalance.TargetRollRadians(speed, 20f, 1.08f, 25f, riding), 4);
    }

    /// <summary>
    /// Roll moves at 1.8 rad per second with steps capped at 0.1 s, so 0 toward 1 reaches 0.18. A
    /// NaN target counts as zero, so 0.5 drops to 0.32, and a NaN current starts from zero; a zero
    /// step changes nothing.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 1f, 0.18f)]
    [InlineData(0.5f, float.NaN, 0.1f, 0.32f)]
    [InlineData(float.NaN, 1f, 0.1f, 0.18f)]
    [InlineData(0.5f, 1f, 0f, 0.5f)]
    public void RollTargetMovesAtOnePointEightRadiansPerSecond(float current, float target, float dt, float expected) =>
        Assert.Equal(expected, BikeBalance.ApproachRoll(current, target, dt), 4);

    /// <summary>
    /// A 2 rad error saturates at 100, and NaN gives zero.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 1f, 26.5f)]
    [InlineData(2f, 0f, 100f)]
    [InlineData(float.NaN, 0f, 0f)]
    public void RollCorrectionIsADampedSpringLimitedToAHundred(float error, float velocity, float expected) =>
        Assert.Equal(expected, BikeBalance.RollAcceleration(error, velocity), 3);

    [Fact]
    public void WheelForcesActJustBelowTheCentreOfMass()
    {
        // Solved from the assertion, the distance here is 0.49: 0.48 - 0.08 is 0.40, plus 0.12 ×
        // 0.75, which is 0.09.
        float distance = BikeBalance.WheelForcePointDistance(0.33f, 0.33f, 0.12f, 0.25f, 0.48f, 0.08f);
        Assert.Equal(0.48f - 0.08f, -0.12f * 0.75f + distance, 4);
        Assert.Equal(0f, BikeBalance.WheelForcePointDistance(1f, 0.1f, 0f, 0.5f));
        Assert.Equal(0.4f, BikeBalance.WheelForcePointDistance(0.33f, 0f, 0.12f, 0.5f));
    }

    /// <summary>
    /// Standing still, an error of 0.2 gives 9, yet an error of 1 gives only 14. At 10 m/s the hold
    /// is gone unless braking, where a brake of 0.5 restores half of it, 4.5. Reversing at 2.5 m/s
    /// keeps 0.15625 of the 9.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 0f, 0f, 0f, 9f)]
    [InlineData(1f, 0.5f, 0f, 0f, 10.75f)]
    [InlineData(1f, 0f, 0f, 0f, 14f)]
    [InlineData(0.2f, 0f, 10f, 0f, 0f)]
    [InlineData(0.2f, 0f, 10f, 0.5f, 4.5f)]
    [InlineData(0.2f, 0f, -2.5f, 0f, 1.40625f)]
    public void PitchHoldFadesOutWithSpeedUnlessBraking(float error, float velocity, float speed, float brake, float expected) =>
        Assert.Equal(expected, BikeBalance.PitchAcceleration(error, velocity, speed, brake, true), 3);

    [Fact]
    public void NoPitchHoldInTheAir() => Assert.Equal(0f, BikeBalance.PitchAcceleration(0.2f, 0f, 0f, 1f, false));
}

/// <summary>
/// Yaw authority is blended between speed bands. At 11 m/s, halfway from 8 to 14, it is 1.45; 18
/// gives 0.975, 25 gives 0.625, and 40 stays at 0.55. At 1 m/s the rate is limited to speed × tan
/// 32 / 1.43, about 0.437, with an input of 2 clamped to 1. Half input at 5 m/s is scaled by 1.175,
/// and reversing at 5 m/s gives -0.75.
/// </summary>
[Collection("Rules")]
public class ArcadeHandlingRules
{
    // authority bands 1.65 / 1.25 / 0.7 / 0.55 at 8, 14, 22, 28 m/s; 0.62487 = tan 32 deg
    [Theory]
    [InlineData(1f, 5f, 1.65f)]
    [InlineData(1f, 11f, 1.45f)]
    [InlineData(1f, 18f, 0.975f)]
    [InlineData(1f, 25f, 0.625f)]
    [InlineData(1f, 40f, 0.55f)]
    [InlineData(2f, 1f, 0.62487f / 1.43f)]
    [InlineData(0.5f, 5f, 0.5f * 1.175f * 1.65f)]
    [InlineData(1f, -5f, -0.75f)]
    public void YawRateFollowsSpeedBandsGeometryShapingAndReverse(float input, float speed, float yaw) =>
        Assert.Equal(yaw, BikeArcadeHandling.DesiredYawRate(input, speed, 1.43f), 4);

    /// <summary>
    /// Each bad value yields no yaw rate and a zero wheel angle.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 10f, 1.43f, 32f)]
    [InlineData(1f, float.PositiveInfinity, 1.43f, 32f)]
    [InlineData(1f, 10f, 0.1f, 32f)]
    [InlineData(1f, 10f, 1.43f, 0f)]
    public void InvalidInputRequestsNoYaw(float input, float speed, float wheelbase, float maxSteer)
    {
        Assert.Equal(0f, BikeArcadeHandling.DesiredYawRate(input, speed, wheelbase, maxSteer));
        Assert.Equal(0f, BikeArcadeHandling.WheelAngleDegrees(1f, input, speed, wheelbase, maxSteer));
    }

    /// <summary>
    /// Yaw builds at 12.25 per second and releases at 18: 0.02 s adds 0.245 from rest, and takes
    /// 0.36 off going from 1.5 to 1.14. A NaN target counts as zero, and a current of 3 is held to
    /// the 1.65 top band even with no time passing.
    /// </summary>
    [Theory]
    [InlineData(0f, 1.5f, 0.02f, 0.245f)]
    [InlineData(1.5f, 0f, 0.02f, 1.14f)]
    [InlineData(1f, float.NaN, 0.02f, 0.64f)]
    [InlineData(3f, 3f, 0f, 1.65f)]
    public void YawCommandBuildsSlowerThanItReleases(float current, float target, float dt, float expected) =>
        Assert.Equal(expected, BikeArcadeHandling.ApproachYaw(current, target, dt), 4);

    [Fact]
    public void WheelAngleProducesTheCommandedYawOrFollowsInputWhenParked()
    {
        // At 10 m/s the wheel angle is the one whose tangent, times speed over wheelbase, yields
        // the requested yaw of 1.
        float wheel = BikeArcadeHandling.WheelAngleDegrees(1f, 1f, 10f, 1.43f);
        Assert.Equal(1f, 10f * MathF.Tan(wheel * MathF.PI / 180f) / 1.43f, 4);
        // A yaw of 1.65 at 1 m/s would need more than 32 degrees, so the angle stops at the 32
        // maximum; at 0.4 m/s half input gives half lock, 16.
        Assert.Equal(32f, BikeArcadeHandling.WheelAngleDegrees(1.65f, 1f, 1f, 1.43f));
        Assert.True(BikeArcadeHandling.WheelAngleDegrees(-0.75f, 1f, -5f, 1.43f) > 0f);
        Assert.Equal(16f, BikeArcadeHandling.WheelAngleDegrees(0f, 0.5f, 0.4f, 1.43f), 4);
    }

    /// <summary>
    /// At 240 degrees per second, 0.05 s moves the wheel 12, from 50 to 38; one second is cut to
    /// 0.1 s, giving 24, and NaN starts from zero.
    /// </summary>
    [Theory]
    [InlineData(50f, -90f, 0.05f, 38f)]
    [InlineData(0f, 60f, 1f, 24f)]
    [InlineData(float.NaN, 30f, 0.05f, 12f)]
    public void WheelTurnsAtTwoHundredFortyDegreesPerSecond(float current, float target, float dt, float expected) =>
        Assert.Equal(expected, BikeArcadeHandling.ApproachWheel(current, target, dt), 4);

    /// <summary>
    /// Losing support drops contact to zero at once. Support builds it at 10 per second, so 0.05 s
    /// gives 0.5 from zero and reaches 1 from 0.8.
    /// </summary>
    [Theory]
    [InlineData(0.8f, false, 0.05f, 0f)]
    [InlineData(0f, true, 0.05f, 0.5f)]
    [InlineData(0.8f, true, 0.05f, 1f)]
    [InlineData(float.NaN, true, 0f, 0f)]
    public void ContactBuildsOverATenthAndDropsAtOnce(float current, bool supported, float dt, float expected) =>
        Assert.Equal(expected, BikeArcadeHandling.ApproachContact(current, supported, dt), 4);

    /// <summary>
    /// The weight is zero at exactly the upright threshold, when not grounded, with no input, or
    /// when blocked; only the first row, at 0.675 m/s, returns a partial 0.09375.
    /// </summary>
    [Theory]
    [InlineData(0.675f, 0.9f, true, true, false, 0.09375f)]
    [InlineData(2f, BikeArcadeHandling.UprightThreshold, true, true, false, 0f)]
    [InlineData(2f, 0.9f, false, true, false, 0f)]
    [InlineData(2f, 0.9f, true, false, false, 0f)]
    [InlineData(2f, 0.9f, true, true, true, 0f)]
    public void SupportNeedsBothWheelsUprightInputAndNoCollision(float speed, float up, bool grounded, bool input,
        bool blocked, float expected) =>
        Assert.Equal(expected, BikeArcadeHandling.SupportWeight(speed, up, grounded, input, blocked, 0.6f), 4);

    /// <summary>
    /// A yaw error of 1 gives 12 under full steering input but 16 with none; an error of 0.5 at
    /// half input gives 11.
    /// </summary>
    [Theory]
    [InlineData(1f, 0.5f, 0.5f, 1f, 11f)]
    [InlineData(1f, 0f, 1f, 1f, 12f)]
    [InlineData(0f, -1f, 0f, 1f, 16f)]
    [InlineData(float.NaN, 0f, 0f, 1f, 0f)]
    public void YawCorrectionIsCappedHarderWhileSteering(float desired, float actual, float input, float weight, float expected) =>
        Assert.Equal(expected, BikeArcadeHandling.YawAcceleration(desired, actual, input, weight), 4);

    /// <summary>
    /// A slip of 0.5 gives -4, eight times the slip, and a slip of 3 caps at -10. A slip of 1 over
    /// a 0.25 s step is held to -1/0.25 = -4, so one step cannot reverse it.
    /// </summary>
    [Theory]
    [InlineData(0.5f, 1f, 0.02f, -4f)]
    [InlineData(3f, 1f, 0.02f, -10f)]
    [InlineData(1f, 1f, 0.25f, -4f)]
    [InlineData(0.5f, 1f, 0f, 0f)]
    public void SideSlipIsDampedWithoutOvershoot(float side, float weight, float dt, float expected) =>
        Assert.Equal(expected, BikeArcadeHandling.SideAcceleration(side, weight, dt), 4);

    [Fact]
    public void RollBalancesTheYawFadesInWithSpeedAndIsCappedAtFortyDegrees()
    {
        // Uses the same 0.15625 share at 1.3125 m/s as the balance rule, applied to atan(speed ×
        // yaw / g); 20 m/s at 1.5 rad/s is capped at 40 degrees.
        Assert.Equal(-0.15625 * Math.Atan(1.3125 * 0.5 / 9.81), BikeArcadeHandling.TargetRollRadians(1.3125f, 0.5f), 4);
        Assert.Equal(-40 * Math.PI / 180, BikeArcadeHandling.TargetRollRadians(20f, 1.5f), 4);
    }

    /// <summary>
    /// Only impulses strictly above 2 count: 2.01 is hard, exactly 2 is not, and NaN never is.
    /// </summary>
    [Theory]
    [InlineData(2.01f, true)]
    [InlineData(2f, false)]
    [InlineData(float.NaN, false)]
    public void HardCollisionAboveTwoMetresPerSecond(float impulsePerMass, bool hard) =>
        Assert.Equal(hard, BikeArcadeHandling.HardCollision(impulsePerMass));
}
