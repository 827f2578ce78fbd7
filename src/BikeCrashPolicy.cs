/*
 * Tracks a bike's crash state across frames and decides when an impact or a sustained side fall
 * becomes a crash. Mounted and Recovered reset the state with a 0.85 s grace period.
 * ObserveSideFall has to run each step because it also counts down grace and clears ExitBlocked. A
 * detected crash sets CrashPending until CompleteCrash resolves it, and no new crash is queued
 * while the bike is Fallen, a crash is pending, exit is blocked or grace is active.
 */
using System;

namespace ScheduleIBikePack;

/// <summary>
/// Pure crash decisions.
/// </summary>
internal sealed class BikeCrashPolicy
{
    internal const float ImpactDeltaSpeed = 5;
    internal const float MinimumImpactSpeed = 5;
    internal const float FallRollDegrees = 65;
    internal const float FallDuration = 0.30f;
    internal const float MountGraceDuration = 0.85f;
    /// <summary>
    /// Squared speed limit used by CanRecover, i.e. 2.5 m/s.
    /// </summary>
    internal const float RecoverySpeedSquared = 6.25f;

    public bool Fallen { get; private set; }
    public bool CrashPending { get; private set; }
    public bool ExitBlocked { get; private set; }
    public float GraceRemaining { get; private set; }
    public float SideFallTime { get; private set; }

    public void Mounted()
    {
        Fallen = false;
        CrashPending = false;
        ExitBlocked = false;
        SideFallTime = 0;
        GraceRemaining = MountGraceDuration;
    }

    public void Recovered()
    {
        Fallen = false;
        CrashPending = false;
        ExitBlocked = false;
        SideFallTime = 0;
        GraceRemaining = MountGraceDuration;
    }

    /// <summary>Records a fall completed while unoccupied. It never crashes a rider.</summary>
    public void ObserveParked(float sideRollDegrees, bool owned, bool occupied)
    {
        if (owned && !occupied && float.IsFinite(sideRollDegrees) &&
            MathF.Abs(sideRollDegrees) >= FallRollDegrees)
            Fallen = true;
    }

    /// <summary>A sufficient pre-impact-to-post-collision delta is a real crash.</summary>
    public bool ObserveImpact(float deltaSpeed, float impactSpeed, bool eligible)
    {
        // Both the speed lost and the speed at impact must reach 5.
        if (!eligible || Fallen || CrashPending || ExitBlocked || GraceRemaining > 0 ||
            !float.IsFinite(deltaSpeed) || !float.IsFinite(impactSpeed) ||
            deltaSpeed < ImpactDeltaSpeed || impactSpeed < MinimumImpactSpeed)
            return false;

        QueueCrash();
        return true;
    }

    public bool ObserveSideFall(float sideRollDegrees, bool supported, bool eligible, float dt)
    {
        if (!float.IsFinite(dt) || dt <= 0) return false;
        dt = MathF.Min(dt, 0.05f);
        // dt is capped at 0.05 s before grace counts down.
        GraceRemaining = MathF.Max(0, GraceRemaining - dt);
        // After a crash without a dismount, exit stays blocked until roll drops below 45°.
        if (ExitBlocked && float.IsFinite(sideRollDegrees) &&
            MathF.Abs(sideRollDegrees) < 45f)
            ExitBlocked = false;

        if (!eligible || Fallen || CrashPending || GraceRemaining > 0 ||
            ExitBlocked ||
            !float.IsFinite(sideRollDegrees) || MathF.Abs(sideRollDegrees) < FallRollDegrees)
        {
            // Any step that breaks the fall condition restarts the timer.
            SideFallTime = 0;
            return false;
        }

        SideFallTime += dt;
        // The crash fires after about FallDuration of continuous roll beyond 65°, e.g. six 0.05 s
        // steps. The threshold sits just under 0.30, so summed float steps still reach it.
        if (SideFallTime < 0.29999f) return false;
        QueueCrash();
        return true;
    }

    /// <summary>
    /// A dismount leaves the bike fallen. Staying on instead blocks exit and restarts grace, so the
    /// still-tilted bike cannot crash again at once.
    /// </summary>
    public void CompleteCrash(bool dismounted)
    {
        CrashPending = false;
        SideFallTime = 0;
        Fallen = dismounted;
        ExitBlocked = !dismounted;
        if (!dismounted) GraceRemaining = MountGraceDuration;
    }

    private void QueueCrash()
    {
        CrashPending = true;
        Fallen = true;
        SideFallTime = 0;
    }

    public static bool CanRecover(float speedSquared)
    {
        return float.IsFinite(speedSquared) && speedSquared >= 0 &&
               speedSquared <= RecoverySpeedSquared;
    }

    /// <summary>
    /// Stricter than CanRecover: speed must be at most 0.5 m/s.
    /// </summary>
    public static bool CanPickUp(float speedSquared)
    {
        return float.IsFinite(speedSquared) && speedSquared >= 0 && speedSquared <= 0.25f;
    }
}
