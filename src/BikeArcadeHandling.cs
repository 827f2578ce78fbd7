/*
 * Turns normalized steering input and bike speed into arcade-style yaw, wheel, lean and damping
 * values, each as a pure function that returns 0 or a clamped value on non-finite input.
 * DesiredYawRate produces the yaw rate the rider asks for. WheelAngleDegrees converts that rate
 * back into a wheel angle, and TargetRollRadians into a lean angle. ApproachYaw, ApproachWheel and
 * ApproachContact move smoothed values toward their targets by a bounded amount per call.
 * SupportWeight combines grounding, uprightness, speed and contact weight into a 0–1 factor that
 * scales YawAcceleration and SideAcceleration, so these forces fade out when the bike is airborne,
 * slow or tipped.
 */
using System;

namespace ScheduleIBikePack;

internal static class BikeArcadeHandling
{
    private const double RadiansPerDegree = Math.PI / 180;

    /// <summary>
    /// Up-vector dot product at or below which SupportWeight treats the bike as not upright and
    /// returns 0.
    /// </summary>
    internal const float UprightThreshold = 0.5736f;

    /// <summary>
    /// Returns a signed yaw rate in radians per second. It takes the smaller of a speed-dependent
    /// authority curve and the kinematic rate speed·tan(maxSteer)/wheelbase, then multiplies by the
    /// shaped input and the sign of travel. Example: input 0.5, 10 m/s, wheelbase 1.43 and 32° give
    /// steer 0.5875, authority ≈1.517 and geometry ≈4.37, so the result is ≈0.89.
    /// </summary>
    internal static float DesiredYawRate(
        float normalizedInput,
        float forwardSpeedMs,
        float wheelbase,
        float maxSteerDegrees = 32f)
    {
        if (!float.IsFinite(normalizedInput) ||
            !ValidGeometry(forwardSpeedMs, wheelbase, maxSteerDegrees))
            return 0;

        var steer = Math.Clamp((double)normalizedInput, -1, 1);
        // Shapes the input so small deflections are amplified while full lock stays at 1: 0.5
        // becomes 0.5875, and 1 stays 1.
        steer *= 1.35 - 0.35 * Math.Abs(steer);
        var speed = Math.Abs((double)forwardSpeedMs);
        // Authority falls piecewise-linearly from 1.65 at 8 m/s or less to 0.55 at 28 m/s and
        // above, so turns are tighter at low speed than at high speed.
        var authority = speed <= 8
            ? 1.65
            : speed <= 14
                ? Lerp(1.65, 1.25, (speed - 8) / 6)
                : speed <= 22
                    ? Lerp(1.25, 0.7, (speed - 14) / 8)
                    : speed <= 28
                        ? Lerp(0.7, 0.55, (speed - 22) / 6)
                        : 0.55;

        // Reversing caps authority at 0.75.
        if (forwardSpeedMs < 0)
            authority = Math.Min(authority, 0.75);

        var geometry = speed *
                       Math.Tan(Math.Clamp((double)maxSteerDegrees, 0, 60) * RadiansPerDegree) /
                       wheelbase;

        // The sign of the signed speed flips the yaw when reversing and zeroes it when stopped;
        // the geometric term is also 0 at zero speed.
        return (float)(steer * Math.Min(authority, geometry) * Math.Sign(forwardSpeedMs));
    }

    internal static float ApproachYaw(
        float currentYawRadians,
        float targetYawRadians,
        float deltaTime)
    {
        // Both yaw values are clamped to ±1.65 and non-finite ones become 0, so the result stays
        // in that range.
        var current = float.IsFinite(currentYawRadians)
            ? Math.Clamp((double)currentYawRadians, -1.65, 1.65)
            : 0;
        var target = float.IsFinite(targetYawRadians)
            ? Math.Clamp((double)targetYawRadians, -1.65, 1.65)
            : 0;
        if (!float.IsFinite(deltaTime) || deltaTime <= 0)
            return (float)current;

        // A zero target (input released) is approached at 18 rad/s per second instead of 12.25,
        // with deltaTime capped at 0.1 s. At dt 0.02 the step is 0.36 rather than 0.245.
        var releasing = Math.Abs(target) < 0.000001;
        var maxDelta = (releasing ? 18.0 : 12.25) * Math.Min(deltaTime, 0.1);
        return (float)(current + Math.Clamp(target - current, -maxDelta, maxDelta));
    }

    /// <summary>
    /// Inverts yaw = speed·tan(angle)/wheelbase to get the wheel angle in degrees for the desired
    /// yaw rate, clamped to the max steer.
    /// </summary>
    internal static float WheelAngleDegrees(
        float desiredYawRadians,
        float normalizedInput,
        float forwardSpeedMs,
        float wheelbase,
        float maxSteerDegrees = 32f)
    {
        if (!float.IsFinite(desiredYawRadians) || !float.IsFinite(normalizedInput) ||
            !ValidGeometry(forwardSpeedMs, wheelbase, maxSteerDegrees))
            return 0;

        var maxSteer = Math.Clamp((double)maxSteerDegrees, 0, 60);
        // At 0.4 m/s or slower the inversion would divide by a near-zero speed, so the input maps
        // directly to an angle, e.g. 0.5 × 32° = 16°.
        if (Math.Abs(forwardSpeedMs) <= 0.4f)
            return (float)(Math.Clamp((double)normalizedInput, -1, 1) * maxSteer);

        // DesiredYawRate already carries the sign of speed, so dividing by the signed speed keeps
        // the wheel turned the same way as the input when reversing.
        return (float)Math.Clamp(
            Math.Atan((double)desiredYawRadians * wheelbase / forwardSpeedMs) / RadiansPerDegree,
            -maxSteer,
            maxSteer);
    }

    /// <summary>
    /// Slews the wheel angle toward the target at up to 240°/s, with both angles clamped to ±60°;
    /// at dt 0.02 it moves at most 4.8°.
    /// </summary>
    internal static float ApproachWheel(
        float currentDegrees,
        float targetDegrees,
        float deltaTime)
    {
        var current = float.IsFinite(currentDegrees)
            ? Math.Clamp((double)currentDegrees, -60, 60)
            : 0;
        var target = float.IsFinite(targetDegrees)
            ? Math.Clamp((double)targetDegrees, -60, 60)
            : 0;
        if (!float.IsFinite(deltaTime) || deltaTime <= 0)
            return (float)current;

        var maxDelta = 240.0 * Math.Min(deltaTime, 0.1);
        return (float)(current + Math.Clamp(target - current, -maxDelta, maxDelta));
    }

    /// <summary>
    /// Contact weight drops to 0 at once when unsupported. Otherwise it rises linearly to 1 over
    /// 0.1 s of accumulated time, e.g. +0.2 per 0.02 s call.
    /// </summary>
    internal static float ApproachContact(
        float currentWeight,
        bool supported,
        float deltaTime)
    {
        if (!supported)
            return 0;

        var current = float.IsFinite(currentWeight)
            ? Math.Clamp((double)currentWeight, 0, 1)
            : 0;
        if (!float.IsFinite(deltaTime) || deltaTime <= 0)
            return (float)current;

        return (float)Math.Min(
            1,
            current + Math.Min((double)deltaTime, 0.1) / 0.1);
    }

    /// <summary>
    /// Returns 0 unless both wheels are grounded, input is active, no collision blocks the bike and
    /// it is above the upright threshold. Otherwise the result is a speed smoothstep times the
    /// clamped contact weight.
    /// </summary>
    internal static float SupportWeight(
        float forwardSpeedMs,
        float upDot,
        bool bothGrounded,
        bool inputActive,
        bool collisionBlocked,
        float contactWeight)
    {
        if (!bothGrounded || !inputActive || collisionBlocked ||
            !float.IsFinite(forwardSpeedMs) || !float.IsFinite(upDot) ||
            upDot <= UprightThreshold || !float.IsFinite(contactWeight))
            return 0;

        // Smoothstep from 0 at 0.4 m/s to 1 at 1.5 m/s; at 0.95 m/s, t is 0.5 and the weight is
        // 0.5.
        var speed = Math.Clamp((Math.Abs((double)forwardSpeedMs) - 0.4) / 1.1, 0, 1);
        speed = speed * speed * (3 - 2 * speed);
        return (float)(speed * Math.Clamp((double)contactWeight, 0, 1));
    }

    /// <summary>
    /// Proportional controller on yaw-rate error with gain 22, capped at 12 while steering and 16
    /// when input is centered, then scaled by support weight. Example: an error of 0.5 gives 11,
    /// under the 12 cap.
    /// </summary>
    internal static float YawAcceleration(
        float desiredYawRadians,
        float actualYawRadians,
        float normalizedInput,
        float supportWeight)
    {
        if (!float.IsFinite(desiredYawRadians) || !float.IsFinite(actualYawRadians) ||
            !float.IsFinite(normalizedInput) || !float.IsFinite(supportWeight))
            return 0;

        var centered = Math.Abs(normalizedInput) < 0.000001f;
        const double gain = 22;
        var maxAcceleration = centered ? 16.0 : 12.0;
        var acceleration = Math.Clamp(
                               ((double)desiredYawRadians - actualYawRadians) * gain,
                               -maxAcceleration,
                               maxAcceleration) *
                           Math.Clamp((double)supportWeight, 0, 1);
        return (float)acceleration;
    }

    internal static float SideAcceleration(
        float sideSpeedMs,
        float supportWeight,
        float deltaTime)
    {
        if (!float.IsFinite(sideSpeedMs) || !float.IsFinite(supportWeight) ||
            !float.IsFinite(deltaTime) || deltaTime <= 0)
            return 0;

        // Damping opposes side speed with gain 8, limited to ±10 and scaled by support weight.
        var damping = Math.Clamp(-(double)sideSpeedMs * 8, -10, 10) *
                      Math.Clamp((double)supportWeight, 0, 1);
        // Capping at |side speed|/deltaTime keeps acceleration times deltaTime no larger than the
        // side speed itself. Example: 0.05 m/s at dt 0.02 gives damping −0.4, within a cap of 2.5.
        var maxAcceleration = Math.Abs((double)sideSpeedMs) / deltaTime;
        return (float)Math.Clamp(damping, -maxAcceleration, maxAcceleration);
    }

    /// <summary>
    /// Lean angle whose tangent is speed·yawRate/gravity, negated and clamped, then faded in by a
    /// smoothstep from 0.75 to 3 m/s of signed speed, so reversing gives 0.
    /// </summary>
    internal static float TargetRollRadians(
        float forwardSpeedMs,
        float desiredYawRadians,
        float gravity = 9.81f)
    {
        if (!float.IsFinite(forwardSpeedMs) || !float.IsFinite(desiredYawRadians) ||
            !float.IsFinite(gravity) || gravity <= 0.1f)
            return 0;

        var ramp = Math.Clamp((forwardSpeedMs - 0.75) / 2.25, 0, 1);
        ramp = ramp * ramp * (3 - 2 * ramp);
        var target = Math.Clamp(
            -Math.Atan((double)forwardSpeedMs * desiredYawRadians / gravity),
            -0.6981317007977318,
            0.6981317007977318);
        return (float)(target * ramp);
    }

    /// <summary>
    /// True only for a finite impulse per unit mass greater than 2.
    /// </summary>
    internal static bool HardCollision(float impulsePerMass)
    {
        return float.IsFinite(impulsePerMass) && impulsePerMass > 2f;
    }

    /// <summary>
    /// Shared by DesiredYawRate and WheelAngleDegrees: speed must be finite, wheelbase above 0.1
    /// and max steer positive and finite.
    /// </summary>
    private static bool ValidGeometry(
        float speedMs,
        float wheelbase,
        float maxSteerDegrees)
    {
        return float.IsFinite(speedMs) && float.IsFinite(wheelbase) &&
               wheelbase > 0.1f && float.IsFinite(maxSteerDegrees) && maxSteerDegrees > 0;
    }

    /// <summary>
    /// The fraction is clamped, so the result never leaves the from–to range.
    /// </summary>
    private static double Lerp(double from, double to, double fraction)
    {
        return from + (to - from) * Math.Clamp(fraction, 0, 1);
    }
}
