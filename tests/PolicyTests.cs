/*
 * Checks the pure rule classes behind the bike pack with xUnit facts and theories. The rules
 * covered are what a balance can buy and which payment kind a label picks, how paint indices
 * default, normalize and cycle, how the crash state machine reacts to impacts, side falls, mount
 * grace and recovery, which catalog codes resolve, and how light output and beam anchor points are
 * computed. Most tests call static members with inline inputs. The crash tests instead drive one
 * BikeCrashPolicy instance through a sequence of observations and read its flags after each step.
 * Every class shares the "Rules" collection, so xUnit runs them one after another.
 */
using System.Numerics;
using Xunit;

namespace ScheduleIBikePack.Tests;

[Collection("Rules")]
public class PurchasePolicyRules
{
    /// <summary>
    /// A balance exactly equal to the price is enough, so the comparison is inclusive.
    /// </summary>
    [Fact]
    public void BalanceEqualToPriceBuysTheBike() => Assert.True(BikePurchasePolicy.CanAfford(6500f, 6500f));

    /// <summary>
    /// Rows: one cent short, a zero price, an infinite balance and a NaN price are all refused, so
    /// both amounts must be finite and the price positive.
    /// </summary>
    [Theory]
    [InlineData(6499.99f, 6500f)]
    [InlineData(1000f, 0f)]
    [InlineData(float.PositiveInfinity, 6500f)]
    [InlineData(20000f, float.NaN)]
    public void ShortNonPositiveOrNonFiniteAmountsAreRefused(float balance, float price) =>
        Assert.False(BikePurchasePolicy.CanAfford(balance, price));

    /// <summary>
    /// "BUY_ONLINE" and "buy_cash" differ in case, so the label match ignores case and still picks
    /// the right kind.
    /// </summary>
    [Theory]
    [InlineData("BUY_ONLINE", false)]
    [InlineData("buy_cash", true)]
    public void PaymentLabelsPickTheirKindIgnoringCase(string label, bool cash)
    {
        Assert.True(BikePurchasePolicy.TryGetPaymentKind(label, out var kind));
        Assert.Equal(cash ? BikePaymentKind.Cash : BikePaymentKind.Online, kind);
    }

    /// <summary>
    /// A catalog vehicle code is not a payment label, so the lookup returns false for it.
    /// </summary>
    [Fact]
    public void BikeRowsAreNotPayments() =>
        Assert.False(BikePurchasePolicy.TryGetPaymentKind("s1_street_motorcycle", out _));
}

[Collection("Rules")]
public class PaintPolicyRules
{
    [Theory]
    [InlineData(true, false, "Orange")]
    [InlineData(false, false, "Red")]
    [InlineData(true, true, "Black")]
    public void DefaultPaintMatchesTheModel(bool offroad, bool cruiser, string name) =>
        Assert.Equal(name, BikePaintPolicy.Palette[BikePaintPolicy.Default(offroad, cruiser)].Name);

    /// <summary>
    /// Index 15 is the last valid slot and is kept. Both 16 (one past the end) and -1 fall back to
    /// 6, the index these rows expect for a non-offroad bike.
    /// </summary>
    [Theory]
    [InlineData(15, 15)]
    [InlineData(16, 6)]
    [InlineData(-1, 6)]
    public void SavedColourOutsideThePaletteFallsBackToDefault(int saved, int expected) =>
        Assert.Equal(expected, BikePaintPolicy.Normalize(saved, offroad: false));

    /// <summary>
    /// Stepping forward ColorCount times must produce a new name every step and land back on 0,
    /// which proves the cycle is one full loop with no repeats.
    /// </summary>
    [Fact]
    public void NextVisitsEveryPaintOnceAndWraps()
    {
        var seen = new HashSet<string>();
        int color = 0;
        for (int i = 0; i < BikePaintPolicy.ColorCount; i++)
        {
            Assert.True(seen.Add(BikePaintPolicy.Palette[color].Name));
            color = BikePaintPolicy.Cycle(color, previous: false, offroad: false);
        }
        Assert.Equal(0, color);
    }

    /// <summary>
    /// Stepping back from the first index wraps to the last one, 15.
    /// </summary>
    [Fact]
    public void PreviousWraps() => Assert.Equal(15, BikePaintPolicy.Cycle(0, previous: true, offroad: true));

    /// <summary>
    /// The bound is inclusive at a squared speed of 0.25 (0.5 m/s). A negative or NaN squared speed
    /// is never taken as stopped.
    /// </summary>
    [Theory]
    [InlineData(0.25f, true)]
    [InlineData(0.26f, false)]
    [InlineData(-1f, false)]
    [InlineData(float.NaN, false)]
    public void PaintOnlyWhenStopped(float speedSquared, bool stopped) =>
        Assert.Equal(stopped, BikePaintPolicy.Stopped(speedSquared));
}

[Collection("Rules")]
public class CrashPolicyRules
{
    /// <summary>
    /// Feeds count frames of 0.05 s each with the same roll and eligibility, so frame counts in the
    /// tests convert directly to seconds.
    /// </summary>
    static void Frames(BikeCrashPolicy p, int count, float roll = 0f, bool eligible = true)
    {
        for (int i = 0; i < count; i++) p.ObserveSideFall(roll, true, eligible, 0.05f);
    }

    /// <summary>
    /// An impact of 5 at speed 5 sits exactly on both thresholds and queues a crash. A later,
    /// harder impact is refused while that crash is still pending.
    /// </summary>
    [Fact]
    public void HardImpactQueuesOneCrash()
    {
        var p = new BikeCrashPolicy();
        Assert.True(p.ObserveImpact(5f, 5f, true));
        Assert.True(p.CrashPending && p.Fallen);
        Assert.False(p.ObserveImpact(20f, 20f, true));
    }

    /// <summary>
    /// Both the impact delta and the speed must reach 5, the rider must be eligible, and a NaN
    /// delta never counts.
    /// </summary>
    [Theory]
    [InlineData(4.99f, 20f, true)]
    [InlineData(20f, 4.99f, true)]
    [InlineData(20f, 20f, false)]
    [InlineData(float.NaN, 20f, true)]
    public void SoftImpactOrPassengerDoesNotCrash(float delta, float speed, bool eligible)
    {
        var p = new BikeCrashPolicy();
        Assert.False(p.ObserveImpact(delta, speed, eligible));
        Assert.False(p.Fallen || p.CrashPending);
    }

    /// <summary>
    /// 16 frames are 0.8 s, still inside the 0.85 s grace, so the hard impact is ignored. The 17th
    /// frame brings the total to 0.85 s and the grace ends.
    /// </summary>
    [Fact]
    public void MountGraceLastsPointEightFiveSeconds()
    {
        var p = new BikeCrashPolicy();
        p.Mounted();
        Frames(p, 16);
        Assert.False(p.ObserveImpact(20f, 20f, true));
        Frames(p, 1);
        Assert.True(p.ObserveImpact(20f, 20f, true));
    }

    /// <summary>
    /// A 1 s frame is clamped to 0.05 s, so grace drops by only that much, and an 80 degree roll is
    /// still ignored while grace remains.
    /// </summary>
    [Fact]
    public void LongFrameCountsAsAtMostFiftyMilliseconds()
    {
        var p = new BikeCrashPolicy();
        p.Mounted();
        p.ObserveSideFall(0f, true, true, 1f);
        Assert.Equal(BikeCrashPolicy.MountGraceDuration - 0.05f, p.GraceRemaining, 5);
        Assert.False(p.ObserveSideFall(80f, true, true, 1f));
    }

    /// <summary>
    /// Five frames at -70 degrees are 0.25 s. The sixth frame, at +65, reaches 0.3 s and crashes,
    /// so the side does not matter and 65 degrees already counts as lying down.
    /// </summary>
    [Fact]
    public void LyingOnEitherSideForThreeTenthsCrashes()
    {
        var p = new BikeCrashPolicy();
        Frames(p, 5, roll: -70f);
        Assert.False(p.CrashPending);
        Assert.True(p.ObserveSideFall(65f, true, true, 0.05f));
        Assert.True(p.CrashPending);
    }

    /// <summary>
    /// One frame at 64.9 degrees resets the timer. The next five frames at 70 degrees (0.25 s) are
    /// then not enough, and the sixth one crashes.
    /// </summary>
    [Fact]
    public void RightingTheBikeRestartsTheFallTimer()
    {
        var p = new BikeCrashPolicy();
        Frames(p, 5, roll: 70f);
        Frames(p, 1, roll: 64.9f);
        Frames(p, 5, roll: 70f);
        Assert.False(p.CrashPending);
        Frames(p, 1, roll: 70f);
        Assert.True(p.CrashPending);
    }

    /// <summary>
    /// An ineligible rider never falls. After Mounted, 21 frames (1.05 s) at 80 degrees leave no
    /// crash and the 22nd queues one, so grace has to run out before the fall timer can finish.
    /// </summary>
    [Fact]
    public void SideFallNeedsAnEligibleRiderAndIsBlockedDuringGrace()
    {
        var p = new BikeCrashPolicy();
        Frames(p, 10, roll: 80f, eligible: false);
        Assert.False(p.Fallen);
        p.Mounted();
        Frames(p, 21, roll: 80f);
        Assert.False(p.CrashPending);
        Frames(p, 1, roll: 80f);
        Assert.True(p.CrashPending);
    }

    /// <summary>
    /// Completing a crash without a dismount blocks exits and clears the fallen and pending flags.
    /// The block survives 80 and 50 degree rolls, and meanwhile impacts are refused. It lifts only
    /// at 44 degrees, after which impacts crash again.
    /// </summary>
    [Fact]
    public void FailedDismountBlocksCrashesUntilTheBikeIsBelowFortyFiveDegrees()
    {
        var p = new BikeCrashPolicy();
        p.ObserveImpact(10f, 10f, true);
        p.CompleteCrash(dismounted: false);
        Assert.True(p.ExitBlocked);
        Assert.False(p.Fallen || p.CrashPending);
        Frames(p, 30, roll: 80f);
        Frames(p, 1, roll: 50f);
        Assert.True(p.ExitBlocked);
        Assert.False(p.CrashPending || p.ObserveImpact(20f, 20f, true));
        Frames(p, 1, roll: 44f);
        Assert.False(p.ExitBlocked);
        Assert.True(p.ObserveImpact(20f, 20f, true));
    }

    /// <summary>
    /// A completed dismount leaves the bike fallen, with impacts ignored. Recovered clears the
    /// fallen flag and restarts the full mount grace.
    /// </summary>
    [Fact]
    public void DismountedCrashLeavesTheBikeDownUntilRecovered()
    {
        var p = new BikeCrashPolicy();
        p.ObserveImpact(10f, 10f, true);
        p.CompleteCrash(dismounted: true);
        Assert.True(p.Fallen);
        Assert.False(p.CrashPending || p.ExitBlocked);
        Assert.False(p.ObserveImpact(20f, 20f, true));
        p.Recovered();
        Assert.False(p.Fallen);
        Assert.Equal(BikeCrashPolicy.MountGraceDuration, p.GraceRemaining);
    }

    /// <summary>
    /// An owned, empty, parked bike falls once its roll magnitude reaches 65 degrees (here -65),
    /// but not at 64. Ownership and an empty seat are both required, and a parked fall never queues
    /// a crash.
    /// </summary>
    [Theory]
    [InlineData(-65f, true, false, true)]
    [InlineData(64f, true, false, false)]
    [InlineData(80f, false, false, false)]
    [InlineData(80f, true, true, false)]
    public void ParkedBikeFallsOnlyWhenOwnedAndEmpty(float roll, bool owned, bool occupied, bool fallen)
    {
        var p = new BikeCrashPolicy();
        p.ObserveParked(roll, owned, occupied);
        Assert.Equal(fallen, p.Fallen);
        Assert.False(p.CrashPending);
    }

    /// <summary>
    /// Squared speeds: 6.25 is 2.5 m/s, the inclusive limit for recovery, and 0.25 is 0.5 m/s, the
    /// limit for picking the bike up. Negative or infinite values allow neither.
    /// </summary>
    [Theory]
    [InlineData(6.25f, true, false)]
    [InlineData(0.25f, true, true)]
    [InlineData(6.26f, false, false)]
    [InlineData(-1f, false, false)]
    [InlineData(float.PositiveInfinity, false, false)]
    public void RecoveryBelowTwoAndAHalfAndPickUpBelowHalfMetrePerSecond(float speedSquared, bool recover, bool pickUp)
    {
        Assert.Equal(recover, BikeCrashPolicy.CanRecover(speedSquared));
        Assert.Equal(pickUp, BikeCrashPolicy.CanPickUp(speedSquared));
    }
}

[Collection("Rules")]
public class CatalogRules
{
    /// <summary>
    /// Both bicycle codes still resolve through Find, so saved bicycles load. They are not
    /// motorcycles and are left out of All, which is the list offered for sale.
    /// </summary>
    [Fact]
    public void LegacyBicyclesLoadButAreNotSold()
    {
        foreach (var id in new[] { "s1_offroad_bicycle", "s1_street_bicycle" })
        {
            var spec = BikeCatalog.Find(id);
            Assert.NotNull(spec);
            Assert.False(spec.IsMotorcycle);
            Assert.DoesNotContain(BikeCatalog.All, b => b.Id == id);
        }
    }

    /// <summary>
    /// An upper-case motorcycle code finds nothing, so Find compares codes case-sensitively.
    /// </summary>
    [Fact]
    public void MiscasedCodesAreNotBikes() => Assert.Null(BikeCatalog.Find("S1_STREET_MOTORCYCLE"));
}

[Collection("Rules")]
public class LightPolicyRules
{
    /// <summary>
    /// Comparing whole Output records checks all five fields at once: head on, tail on, head
    /// emission, tail emission, and rear intensity 0.25.
    /// </summary>
    [Fact]
    public void HeadlightsLightBothEnds()
    {
        var o = BikeLightPolicy.Calculate(headlights: true, brakes: false, visible: true, rearInRange: true);
        Assert.Equal(new BikeLightPolicy.Output(true, true, BikeLightPolicy.HeadEmission, BikeLightPolicy.TailEmission, 0.25f), o);
    }

    /// <summary>
    /// Brakes without headlights light only the tail, at brake emission and intensity 1.6. Brake
    /// emission also overrides the plain tail emission when the headlights are on.
    /// </summary>
    [Fact]
    public void BrakesAloneLightOnlyTheBrightTail()
    {
        var o = BikeLightPolicy.Calculate(false, true, true, true);
        Assert.Equal(new BikeLightPolicy.Output(false, true, 0f, BikeLightPolicy.BrakeEmission, 1.6f), o);
        Assert.Equal(BikeLightPolicy.BrakeEmission, BikeLightPolicy.Calculate(true, true, true, true).TailEmission);
    }

    /// <summary>
    /// Out of range, the rear light is switched off with zero intensity, but the lens still reports
    /// brake emission and the headlight is unaffected.
    /// </summary>
    [Fact]
    public void DistantTailKeepsItsGlowButNotItsLight()
    {
        var o = BikeLightPolicy.Calculate(true, true, true, rearInRange: false);
        Assert.False(o.TailOn);
        Assert.Equal(0f, o.RearIntensity);
        Assert.Equal(BikeLightPolicy.BrakeEmission, o.TailEmission);
        Assert.True(o.HeadOn);
    }

    /// <summary>
    /// Braking while hidden, or everything switched off while visible, both give the default record
    /// with every flag false and every value zero.
    /// </summary>
    [Theory]
    [InlineData(true, true, false)]
    [InlineData(false, false, true)]
    public void HiddenOrSwitchedOffIsDark(bool headlights, bool brakes, bool visible) =>
        Assert.Equal(default, BikeLightPolicy.Calculate(headlights, brakes, visible, true));

    /// <summary>
    /// Four lens vertices form a small quad at x ±0.05 and y 0.95 to 1.05, with z of 0.56 to 0.58.
    /// They are followed by one housing vertex at (0.3, 0.6, 0.4) and one NaN vertex.
    /// </summary>
    static readonly Vector3[] Lamp =
    {
        new(-0.05f, 0.95f, 0.58f), new(0.05f, 0.95f, 0.58f), new(0.05f, 1.05f, 0.56f), new(-0.05f, 1.05f, 0.56f),
        new(0.3f, 0.6f, 0.40f), new(float.NaN, 9f, 9f)
    };

    /// <summary>
    /// The expected x 0 and y 1 are the centre of the four lens vertices alone. z is 0.58 + 0.025,
    /// just in front of the foremost vertex, so the housing and NaN vertices do not shift the
    /// result.
    /// </summary>
    [Fact]
    public void CentreBeamSitsOnTheLensCapIgnoringTheHousing() =>
        AssertNear(new Vector3(0f, 1f, 0.605f), BikeLightPolicy.HeadAnchor(Lamp, 0));

    /// <summary>
    /// Side -1 takes only the vertices with x below 0: x and y are their midpoint and z is 0.84 +
    /// 0.025. Side 1 likewise takes x above 0, giving z 0.7 + 0.025. The vertex at x 0 belongs to
    /// neither side.
    /// </summary>
    [Fact]
    public void SideBeamUsesOnlyItsOwnSide()
    {
        var v = new Vector3[] { new(-0.2f, 0.9f, 0.8f), new(-0.1f, 0.92f, 0.84f), new(0.1f, 0.9f, 0.7f), new(0.2f, 0.94f, 0.6f), new(0f, 0.5f, 0.95f) };
        AssertNear(new Vector3(-0.15f, 0.91f, 0.865f), BikeLightPolicy.HeadAnchor(v, -1));
        AssertNear(new Vector3(0.15f, 0.92f, 0.725f), BikeLightPolicy.HeadAnchor(v, 1));
    }

    /// <summary>
    /// x 0.125 and y 0.825 are the midpoints of the finite vertices' x range (-0.05 to 0.3) and y
    /// range (0.6 to 1.05). z is 0.025 behind the rearmost z of 0.4.
    /// </summary>
    [Fact]
    public void TailBeamSitsBehindTheRearmostFace() =>
        AssertNear(new Vector3(0.125f, 0.825f, 0.375f), BikeLightPolicy.RearAnchor(Lamp));

    /// <summary>
    /// An empty array has no vertex at all. A single vertex at x -0.1 has none on side 1. Both
    /// cases throw ArgumentException.
    /// </summary>
    [Fact]
    public void LensWithoutUsableVerticesIsRejected()
    {
        Assert.Throws<ArgumentException>(() => BikeLightPolicy.HeadAnchor(Array.Empty<Vector3>(), 0));
        Assert.Throws<ArgumentException>(() => BikeLightPolicy.HeadAnchor(new[] { new Vector3(-0.1f, 1f, 0.5f) }, 1));
    }

    /// <summary>
    /// Passes when the straight-line distance between the vectors is under the tolerance, 1 mm by
    /// default, and reports both vectors on failure.
    /// </summary>
    internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
}
