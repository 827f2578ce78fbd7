/*
 * Tests the motorcycle pack's geometry and rider maths with xUnit, without a game host: the
 * steering axis and bar angle, the rider's body basis and pitch, the rider pose built from speed,
 * steering, acceleration, lean and mount blend, and the meshes and rider contacts made for each
 * catalogue bike. Every class is in the Rules collection, so xUnit runs these tests one after
 * another, not in parallel. Expected numbers are either worked from the inputs or are invariants
 * every bike must keep.
 */
using System.Numerics;
using Xunit;
using static ScheduleIBikePack.Tests.LightPolicyRules;
using A = ScheduleIBikePack.MotorcycleGeometry.Assembly;
using Sf = ScheduleIBikePack.MotorcycleGeometry.Surface;

namespace ScheduleIBikePack.Tests;

[Collection("Rules")]
public class SteeringGeometryRules
{
    /// <summary>
    /// Head (0,1,0.3) minus hub (0,0.3,0.6) is (0,0.7,-0.3), so the unit axis runs upward and tilts
    /// back.
    /// </summary>
    [Fact]
    public void AxisRunsFromHubToHead() =>
        AssertNear(Vector3.Normalize(new Vector3(0f, 0.7f, -0.3f)),
            BikeSteeringGeometry.Axis(new Vector3(0f, 1f, 0.3f), new Vector3(0f, 0.3f, 0.6f)), 1e-5f);

    /// <summary>
    /// A head at the hub gives a zero vector, and a head below it points down at (0,-0.1,0.3); a
    /// NaN coordinate has no direction at all, and each of these cases expects straight up.
    /// </summary>
    [Theory]
    [InlineData(0f, 0.3f, 0.6f)]
    [InlineData(0f, 0.2f, 0.9f)]
    [InlineData(float.NaN, 1f, 0.3f)]
    public void DegenerateOrInvertedAxisFallsBackToVertical(float x, float y, float z) =>
        Assert.Equal(Vector3.UnitY, BikeSteeringGeometry.Axis(new Vector3(x, y, z), new Vector3(0f, 0.3f, 0.6f)));

    /// <summary>
    /// About a raked axis the bars must turn further than 15 degrees. Turning forward (UnitZ) about
    /// the axis by that angle must give a ground heading, atan2 of x over z, back within half a
    /// degree of 15.
    /// </summary>
    [Fact]
    public void BarsTurnedAboutTheRakedHeadPointTheWheelWherePhysicsSteers()
    {
        var m = MotorcycleGeometry.Create(MotorcycleGeometry.Style.Sport, 1.43f, 0.33f, 0.83f);
        var axis = BikeSteeringGeometry.Axis(m.Steering, m.Front);
        float bars = BikeSteeringGeometry.MechanicalAngleDegrees(15f, axis.Y);
        Assert.True(bars > 15f);
        var wheel = Vector3.Transform(Vector3.UnitZ, Quaternion.CreateFromAxisAngle(axis, bars * MathF.PI / 180f));
        Assert.Equal(15f, MathF.Atan2(wheel.X, wheel.Z) * 180f / MathF.PI, 0.5f);
    }

    /// <summary>
    /// With a vertical axis (Y of 1), 20 stays 20 and 100 is held at 80. A nearly flat axis (Y of
    /// 0.05) and a NaN wheel angle both give 0.
    /// </summary>
    [Theory]
    [InlineData(20f, 0.05f, 0f)]
    [InlineData(float.NaN, 1f, 0f)]
    [InlineData(100f, 1f, 80f)]
    [InlineData(20f, 1f, 20f)]
    public void VerticalAxisPassesTheAngleFlatAxisOrBadInputIsIgnoredLockIsEighty(float wheel, float axisY, float expected) =>
        Assert.Equal(expected, BikeSteeringGeometry.MechanicalAngleDegrees(wheel, axisY), 3);
}

[Collection("Rules")]
public class RiderGeometryRules
{
    /// <summary>
    /// Forward (0,1.2,1.6), of length 2, normalizes to (0,0.6,0.8). Up is squared to it as
    /// (0,0.8,-0.6), and right comes out as pure x.
    /// </summary>
    [Fact]
    public void BasisKeepsForwardAndSquaresUpAndRight()
    {
        Assert.True(BikeRiderGeometry.TryBasis(new Vector3(1f, 0.2f, 0f), Vector3.UnitY, new Vector3(0f, 1.2f, 1.6f), out var b));
        AssertNear(Vector3.UnitX, b.Right, 1e-5f);
        AssertNear(new Vector3(0f, 0.8f, -0.6f), b.Up, 1e-5f);
        AssertNear(new Vector3(0f, 0.6f, 0.8f), b.Forward, 1e-5f);
    }

    /// <summary>
    /// With right along x and up along y, a forward of -z would make a mirrored basis, and a zero
    /// or NaN forward has no direction; each must return false.
    /// </summary>
    [Theory]
    [InlineData(0f, 0f, -1f)]
    [InlineData(0f, 0f, 0f)]
    [InlineData(float.NaN, 0f, 1f)]
    public void MirroredDegenerateOrNonFiniteBasisIsRefused(float fx, float fy, float fz) =>
        Assert.False(BikeRiderGeometry.TryBasis(Vector3.UnitX, Vector3.UnitY, new Vector3(fx, fy, fz), out _));

    [Fact]
    public void PitchIsMeasuredFromUpTowardForward() =>
        Assert.Equal(45f, BikeRiderGeometry.Pitch(new Vector3(0f, 1f, 1f), Vector3.UnitY, Vector3.UnitZ), 3);

    [Fact]
    public void PitchOfNothingIsNaN()
    {
        Assert.True(float.IsNaN(BikeRiderGeometry.Pitch(Vector3.Zero, Vector3.UnitY, Vector3.UnitZ)));
        Assert.True(float.IsNaN(BikeRiderGeometry.Pitch(Vector3.UnitY, new Vector3(float.NaN), Vector3.UnitZ)));
    }
}

[Collection("Rules")]
public class RiderMotionRules
{
    static readonly BikeRiderMotion.Profile Sport = BikeRiderMotion.For(false);

    static BikeRiderMotion.Pose Pose(BikeRiderMotion.Profile p, float speed = 0f, float steer = 0f, float accel = 0f,
        float vertical = 0f, float phase = 0f, float blend = 1f, float lean = 0f) =>
        BikeRiderMotion.Calculate(p, speed, steer, accel, vertical, phase, blend, lean);

    /// <summary>
    /// The rows fit a step of 1 - e^(-response*dt), taken as if dt were held at 0.1 and response at
    /// 50: 10 and 0.1 give 1 - e^-1 = 0.63212, and so do 10 and 1; 1000 gives 1 - e^-5. A NaN
    /// response counts as 1 and a NaN current as 0. A NaN target or zero dt leaves the value
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 10f, 1f, 0.63212f)]
    [InlineData(0f, 1f, 1000f, 0.1f, 0.99326f)]
    [InlineData(0f, 1f, float.NaN, 0.1f, 0.09516f)]
    [InlineData(float.NaN, 1f, 10f, 0.1f, 0.63212f)]
    [InlineData(0.3f, float.NaN, 10f, 0.1f, 0.3f)]
    [InlineData(0.3f, 1f, 10f, 0f, 0.3f)]
    public void SmoothingIsExponentialAndCapped(float current, float target, float response, float dt, float expected) =>
        Assert.Equal(expected, BikeRiderMotion.Smooth(current, target, response, dt), 4);

    /// <summary>
    /// A target of 5 is treated as 1. A current of -4 is held at -1 even with a NaN target and no
    /// time.
    /// </summary>
    [Fact]
    public void LeanCommandStaysWithinOne()
    {
        Assert.Equal(0.63212f, BikeRiderMotion.SmoothLean(0f, 5f, 0.1f), 4);
        Assert.Equal(-1f, BikeRiderMotion.SmoothLean(-4f, float.NaN, 0f));
    }

    /// <summary>
    /// Values follow F's order, so at speed 10 with half steer, bank is -3, hip side 0.0175 and
    /// head turn 4.5.
    /// </summary>
    [Fact]
    public void RidingTurnBanksTucksAndTurnsTheHead() =>
        Near([52.4f, 33f, -3f, 0.0175f, 0f, 4.5f, 6f, 0.01f], Pose(Sport, speed: 10f, steer: 0.5f));

    /// <summary>
    /// Parked, body yaw 6 still follows the bars, but bank and head turn stay 0. Speed 3 already
    /// banks -1.5, half the -3 seen at speed 10.
    /// </summary>
    [Fact]
    public void ParkedRiderTurnsWithTheBarsAndBanksOnlyOnceRiding()
    {
        Near([50f, 33f, 0f, 0f, 0f, 0f, 6f, 0.01f], Pose(Sport, steer: 0.5f));
        Assert.Equal(-1.5f, Pose(Sport, speed: 3f, steer: 0.5f).Bank, 4);
    }

    /// <summary>
    /// Every field at blend 0.5 is half its value at blend 1, and blend 0 gives eight zeros.
    /// </summary>
    [Fact]
    public void MountBlendScalesTheWholePose()
    {
        BikeRiderMotion.Pose At(float blend) => Pose(Sport, 10f, 0.5f, -6f, 1f, 1f, blend, 0.5f);
        Near(F(At(1f)).Select(x => x / 2).ToArray(), At(0.5f));
        Near(new float[8], At(0f));
    }

    [Fact]
    public void HardAccelerationTucksButTorsoStopsAtFiftySix()
    {
        Assert.Equal(56f, Pose(Sport, speed: 25f, accel: 12f).TorsoPitch);
        Assert.Equal(56f, Pose(Sport, speed: 25f, accel: 12f, lean: 1f).TorsoPitch);
    }

    /// <summary>
    /// Torso is 48 less 0.38 per unit of deceleration, which is 43.44 at -12.
    /// </summary>
    [Fact]
    public void BrakingSitsUpAndSlidesTheHipsForward()
    {
        var p = Pose(Sport, accel: -12f);
        Assert.Equal(48f - 12f * 0.38f, p.TorsoPitch, 3);
        Assert.Equal(0.025f, p.HipForward, 5);
    }

    /// <summary>
    /// Each row is one profile and lean key: the street profile gives 42 degrees at lean -1 and 53
    /// at +1, while the offroad and cruiser profiles give 14 and 10 at lean -1.
    /// </summary>
    [Theory]
    [InlineData(false, false, -1f, 42f, 29f, -0.025f)]
    [InlineData(false, false, 1f, 53f, 36f, 0.035f)]
    [InlineData(true, false, -1f, 14f, 8f, -0.05f)]
    [InlineData(false, true, -1f, 10f, 6f, -0.035f)]
    public void LeanKeysMoveTheUpperBodyByStyle(bool offroad, bool cruiser, float lean, float torso, float pelvis, float hip)
    {
        var p = Pose(BikeRiderMotion.For(offroad, cruiser), lean: lean);
        Assert.Equal(torso, p.TorsoPitch, 3);
        Assert.Equal(pelvis, p.PelvisPitch, 3);
        Assert.Equal(hip, p.HipForward, 5);
    }

    [Fact]
    public void VerticalMotionAndRoadBounceMoveTheHips()
    {
        Assert.Equal(0.02f, Pose(Sport, vertical: -4f).HipHeight, 5);
        Assert.Equal(0.003f, Pose(BikeRiderMotion.For(true), speed: 10f, phase: MathF.PI / 2).HipHeight, 5);
    }

    /// <summary>
    /// Every input except blend is NaN or infinite, and the result must equal the rest pose
    /// exactly.
    /// </summary>
    [Fact]
    public void NonFiniteInputsGiveTheRestPose() =>
        Assert.Equal(Pose(Sport), Pose(Sport, float.NaN, float.NaN, float.PositiveInfinity, float.NaN, float.NaN, 1f, float.NaN));

    static float[] F(BikeRiderMotion.Pose p) =>
        [p.TorsoPitch, p.PelvisPitch, p.Bank, p.HipSide, p.HipHeight, p.HeadTurn, p.BodyYaw, p.HipForward];

    /// <summary>
    /// Each field is compared to 4 decimal places. Zip stops at the shorter array, so expected
    /// arrays need all eight values.
    /// </summary>
    static void Near(float[] expected, BikeRiderMotion.Pose actual) =>
        Assert.All(expected.Zip(F(actual)), t => Assert.Equal(t.First, t.Second, 4));
}

[Collection("Rules")]
public class MotorcycleGeometryRules
{
    public static TheoryData<string> Bikes => new() { "s1_offroad_motorcycle", "s1_street_motorcycle", "s1_cruiser_motorcycle" };

    /// <summary>
    /// Expected values come from the same spec fields that Create is given.
    /// </summary>
    static (BikeSpec, MotorcycleGeometry.Model) Build(string id)
    {
        var s = BikeCatalog.Find(id);
        return (s, MotorcycleGeometry.Create(s.MotorcycleStyle, s.Wheelbase, s.WheelRadius, s.SeatHeight));
    }

    static IEnumerable<Vector3> Vertices(MotorcycleGeometry.Model m, A a, Sf? s = null) =>
        m.Parts.Where(p => p.Assembly == a && (s == null || p.Surface == s)).SelectMany(p => p.Vertices);

    /// <summary>
    /// Single throws if the name is missing or repeated.
    /// </summary>
    static Vector3 Contact(MotorcycleGeometry.Model m, string name) => m.Contacts.Single(c => c.Name == name).Position;

    [Theory]
    [MemberData(nameof(Bikes))]
    public void EveryPartIsAWellFormedMesh(string id)
    {
        var (_, m) = Build(id);
        // Each assembly and surface pair appears in at most one part.
        Assert.Equal(m.Parts.Count, m.Parts.Select(p => (p.Assembly, p.Surface)).Distinct().Count());
        foreach (var p in m.Parts)
        {
            Assert.True(p.Triangles.Length > 0 && p.Triangles.Length % 3 == 0);
            Assert.All(p.Triangles, i => Assert.InRange(i, 0, p.Vertices.Length - 1));
            Assert.Equal(p.Vertices.Length, p.Normals.Length);
            Assert.Equal(p.Vertices.Length, p.Uv.Length);
            Assert.All(p.Vertices, v => Assert.True(float.IsFinite(v.X + v.Y + v.Z)));
            Assert.All(p.Normals, n => Assert.Equal(1f, n.Length(), 3));
        }
    }

    [Theory]
    [MemberData(nameof(Bikes))]
    public void WheelsAreHubCentredTyresTouchingTheGround(string id)
    {
        var (s, m) = Build(id);
        // Hubs sit at wheel-radius height, half a wheelbase either side of the origin, so the
        // ground is at y 0.
        AssertNear(new Vector3(0f, s.WheelRadius, s.Wheelbase / 2), m.Front);
        AssertNear(new Vector3(0f, s.WheelRadius, -s.Wheelbase / 2), m.Rear);
        foreach (var a in new[] { A.FrontWheel, A.RearWheel })
        {
            var tyre = Vertices(m, a, Sf.Rubber).ToList();
            // enduro tread blocks stand 5 mm proud of the rolling radius
            Assert.InRange(tyre.Max(v => MathF.Sqrt(v.Y * v.Y + v.Z * v.Z)), s.WheelRadius - 1e-4f, s.WheelRadius + 0.006f);
            // Max and min summing to 0 shows tyre vertices are centred on their own hub.
            Assert.Equal(0f, tyre.Max(v => v.Y) + tyre.Min(v => v.Y), 3);
            Assert.Equal(0f, tyre.Max(v => v.Z) + tyre.Min(v => v.Z), 3);
        }
    }

    [Theory]
    [MemberData(nameof(Bikes))]
    public void ForksReachTheFrontAxleInSteeringSpace(string id)
    {
        var (_, m) = Build(id);
        // Steering vertices are relative to the steering head, so the hub is compared in that
        // space; x is not checked.
        var hub = m.Front - m.Steering;
        Assert.Contains(Vertices(m, A.Steering), v => MathF.Abs(v.Y - hub.Y) + MathF.Abs(v.Z - hub.Z) < 1e-4f);
    }

    [Theory]
    [InlineData("s1_offroad_motorcycle", true, false)]
    [InlineData("s1_street_motorcycle", false, false)]
    [InlineData("s1_cruiser_motorcycle", true, true)]
    public void RiderContactsFitEachStyle(string id, bool barsAboveHead, bool feetForward)
    {
        var (s, m) = Build(id);
        Assert.Equal(9, m.Contacts.Select(c => c.Name).Distinct().Count());
        foreach (var c in m.Contacts)
        {
            Assert.Equal(c.Name.EndsWith("Grip") ? A.Steering : A.Body, c.Assembly);
            if (c.Name.StartsWith("Left"))
                AssertNear(Contact(m, "Right" + c.Name[4..]) * new Vector3(-1f, 1f, 1f), c.Position, 1e-6f);
        }
        var seat = Contact(m, "RiderSeat");
        Assert.Equal(new Vector3(0f, s.SeatHeight, seat.Z), seat);
        Assert.True(m.Rear.Z < seat.Z && seat.Z < m.Steering.Z);
        Assert.True(Contact(m, "LeftFootrest").Y < Contact(m, "LeftKneeHint").Y && Contact(m, "LeftKneeHint").Y < seat.Y);
        // Grips are in steering space, so y above 0 means above the steering head.
        Assert.Equal(barsAboveHead, Contact(m, "LeftGrip").Y > 0f);
        Assert.Equal(feetForward, Contact(m, "LeftFootrest").Z > Contact(m, "LeftKneeHint").Z);
        float saddle = Vertices(m, A.Body, Sf.Rubber)
            .Where(v => MathF.Abs(v.Z - seat.Z) < 0.15f).Max(v => v.Y);
        // The saddle top near the seat's z lies 3 to 7 cm below the seat contact.
        Assert.InRange(seat.Y - saddle, 0.03f, 0.07f);
    }

    [Theory]
    [MemberData(nameof(Bikes))]
    public void GripContactsSitInTheHandlebarGrips(string id)
    {
        var (_, m) = Build(id);
        foreach (int side in new[] { -1, 1 })
        {
            var grip = Vertices(m, A.Steering, Sf.Rubber).Where(v => v.X * side > 0).ToList();
            // Centre of the bounding box of that side's rubber steering vertices.
            var centre = (new Vector3(grip.Min(v => v.X), grip.Min(v => v.Y), grip.Min(v => v.Z)) +
                new Vector3(grip.Max(v => v.X), grip.Max(v => v.Y), grip.Max(v => v.Z))) / 2;
            AssertNear(Contact(m, side < 0 ? "LeftGrip" : "RightGrip"), centre);
        }
    }

    [Theory]
    [InlineData("s1_offroad_motorcycle", true)]
    [InlineData("s1_street_motorcycle", false)]
    [InlineData("s1_cruiser_motorcycle", true)]
    public void HeadlampLeadsAndTailLampTrails(string id, bool turnsWithBars)
    {
        var headOn = turnsWithBars ? A.Steering : A.Body;
        var (_, m) = Build(id);
        var head = m.Parts.Single(p => p.Surface == Sf.Light);
        var tail = m.Parts.Single(p => p.Surface == Sf.TailLight);
        Assert.Equal(headOn, head.Assembly);
        Assert.Equal(A.Body, tail.Assembly);
        // Steering vertices are shifted by the steering head's z before being compared with body
        // positions.
        float headZ = head.Vertices.Min(v => v.Z) + (headOn == A.Steering ? m.Steering.Z : 0f);
        Assert.True(headZ > m.Steering.Z);
        Assert.True(tail.Vertices.Max(v => v.Z) < m.Rear.Z);
    }
}
