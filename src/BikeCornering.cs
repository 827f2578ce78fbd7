/*
 * Limits steering by how far the bike can lean at the current speed, and smooths steering changes.
 * SteeringLimit returns the steer angle whose lateral acceleration can be sustained by a lean of
 * maxLean minus a 3° reserve. TargetSteer scales a native steer angle into that limit.
 * ApproachSteer moves the current angle toward a target while bounding both the change in lateral
 * acceleration and the angular slew.
 */
using System;

namespace ScheduleIBikePack;

internal static class BikeCornering
{
    private const double RadiansPerDegree = Math.PI / 180;
    /// <summary>
    /// Subtracted from maxLean in SteeringLimit; maxLean must exceed it, or the limit is 0.
    /// </summary>
    private const double LeanReserveDegrees = 3;
    private const double LateralJerk = 24;
    private const double SteeringSlewDegrees = 90; // degrees/s

    internal static float MaxLeanDegrees(bool isMotorcycle)
    {
        return isMotorcycle ? 45f : 25f;
    }

    /// <summary>
    /// Solves v²·tan(steer)/wheelbase = g·tan(lean) for steer. Example: 10 m/s, 1.43 m, 45° lean
    /// (42° after the reserve) and 32° max steer give about 7.2°.
    /// </summary>
    internal static float SteeringLimit(
        float speedMs, float wheelbase, float maxSteerDegrees,
        float maxLeanDegrees, float gravity = 9.81f)
    {
        if (!ValidGeometry(speedMs, wheelbase, maxSteerDegrees, maxLeanDegrees)
            || !float.IsFinite(gravity) || gravity <= 0.1f)
            return 0;

        var geometric = Math.Clamp((double)maxSteerDegrees, 0, 60);
        var speedSquared = (double)speedMs * speedMs;
        // At exactly zero speed the lean bound does not apply, so the full geometric angle is
        // returned; the sign of speed is irrelevant because speed is squared.
        if (speedSquared == 0) return (float)geometric;

        var lean = (Math.Clamp((double)maxLeanDegrees, 0, 45) - LeanReserveDegrees) *
                   RadiansPerDegree;
        var sustainable = Math.Atan(gravity * Math.Tan(lean) * wheelbase / speedSquared) /
                          RadiansPerDegree;
        return (float)Math.Min(geometric, sustainable);
    }

    internal static float TargetSteer(
        float nativeSteerDegrees, float maxSteerDegrees,
        float speedMs, float wheelbase, float maxLeanDegrees)
    {
        if (!float.IsFinite(nativeSteerDegrees) || !float.IsFinite(maxSteerDegrees)
            || maxSteerDegrees <= 0) return 0;
        // Native steer is taken as a fraction of max steer, so full lock maps to the current
        // speed-dependent limit.
        var normalized = Math.Clamp((double)nativeSteerDegrees / maxSteerDegrees, -1, 1);
        return (float)(normalized * SteeringLimit(speedMs, wheelbase, maxSteerDegrees,
            maxLeanDegrees));
    }

    internal static float ApproachSteer(
        float currentSteerDegrees, float targetSteerDegrees,
        float speedMs, float wheelbase, float maxSteerDegrees,
        float maxLeanDegrees, float deltaTime)
    {
        var limit = SteeringLimit(speedMs, wheelbase, maxSteerDegrees, maxLeanDegrees);
        var current = float.IsFinite(currentSteerDegrees)
            ? Math.Clamp((double)currentSteerDegrees, -limit, limit)
            : 0;
        var target = float.IsFinite(targetSteerDegrees)
            ? Math.Clamp((double)targetSteerDegrees, -limit, limit)
            : 0;
        // A zero limit from invalid geometry leaves the clamped current value, which is then 0.
        if (!float.IsFinite(deltaTime) || deltaTime <= 0 || limit == 0)
            return (float)current;

        var step = Math.Min((double)deltaTime, 0.1);
        var targetWheel = target;
        var speedSquared = (double)speedMs * speedMs;
        if (speedSquared > 0)
        {
            var currentRate = speedSquared * Math.Tan(current * RadiansPerDegree)
                              / wheelbase;
            var targetRate = speedSquared * Math.Tan(target * RadiansPerDegree)
                             / wheelbase;
            // Bounds the change of lateral acceleration v²·tan(steer)/wheelbase to 24 per second,
            // then converts the bounded rate back into a wheel angle.
            var boundedRate = currentRate + Math.Clamp(
                targetRate - currentRate, -LateralJerk * step, LateralJerk * step);
            targetWheel = Math.Atan(boundedRate * wheelbase / speedSquared) / RadiansPerDegree;
        }

        // A further 90°/s slew applies on top; at dt 0.02 the wheel moves at most 1.8°.
        var maxDelta = SteeringSlewDegrees * step;
        return (float)(current + Math.Clamp(
            targetWheel - current, -maxDelta, maxDelta));
    }

    private static bool ValidGeometry(
        float speedMs, float wheelbase, float maxSteerDegrees, float maxLeanDegrees)
    {
        return float.IsFinite(speedMs) && float.IsFinite(wheelbase) && wheelbase > 0.1f &&
               float.IsFinite(maxSteerDegrees) && maxSteerDegrees > 0 &&
               float.IsFinite(maxLeanDegrees) && maxLeanDegrees > LeanReserveDegrees;
    }
}
