/*
 * Computes lean and pitch targets and stabilizing accelerations for the bike body, as pure
 * functions that return 0 or a fallback on invalid input. TargetRollRadians gives the lean that
 * matches a steer angle, and ApproachRoll rate-limits a stored roll toward it. RollAcceleration
 * and PitchAcceleration are clamped PD controllers on angle error and angular velocity.
 * WheelForcePointDistance gives how far below the mass height a wheel's force acts.
 */
using System;

namespace ScheduleIBikePack;

internal static class BikeBalance
{
    private const double DegreesToRadians = Math.PI / 180;

    internal static float BodyCenterHeight(bool isMotorcycle)
    {
        return isMotorcycle ? 0.74f : 0.63f;
    }

    /// <summary>
    /// Lean from the bicycle model: lateral acceleration is v²·tan(steer)/wheelbase and lean is
    /// −atan(a/g), capped at maxLean (at most 45°) and faded in between 0.75 and 3 m/s. Example: 10
    /// m/s, 5° and 1.43 m give a ≈ 6.1 m/s² and a lean of about −32°.
    /// </summary>
    internal static float TargetRollRadians(
        float forwardSpeedMs,
        float steerDegrees,
        float wheelbase,
        float maxLeanDegrees,
        bool riding,
        float gravity = 9.81f)
    {
        if (!riding || !float.IsFinite(forwardSpeedMs) || !float.IsFinite(steerDegrees) ||
            !float.IsFinite(wheelbase) || wheelbase <= 0.1f ||
            !float.IsFinite(maxLeanDegrees) || maxLeanDegrees <= 0 ||
            !float.IsFinite(gravity) || gravity <= 0.1f)
            return 0;

        var ramp = Math.Clamp((forwardSpeedMs - 0.75) / 2.25, 0, 1);
        ramp = ramp * ramp * (3 - 2 * ramp);
        // Stopped, slow or reversing bikes return 0 early.
        if (ramp <= 0)
            return 0;

        var steer = Math.Clamp((double)steerDegrees, -60, 60) * DegreesToRadians;
        var lateralAcceleration = (double)forwardSpeedMs * forwardSpeedMs *
                                  Math.Tan(steer) / wheelbase;
        var cap = Math.Clamp((double)maxLeanDegrees, 0, 45) * DegreesToRadians;
        return (float)(Math.Clamp(
                           -Math.Atan(lateralAcceleration / gravity),
                           -cap,
                           cap) * ramp);
    }

    /// <summary>
    /// Moves roll toward the target by at most 1.8 rad/s with dt capped at 0.1 s. Non-finite angles
    /// fall back to 0, and an invalid dt returns the sanitized current roll.
    /// </summary>
    internal static float ApproachRoll(
        float currentRadians,
        float targetRadians,
        float deltaTime)
    {
        if (!float.IsFinite(currentRadians)) currentRadians = 0;
        if (!float.IsFinite(targetRadians)) targetRadians = 0;
        if (!float.IsFinite(deltaTime) || deltaTime <= 0) return currentRadians;

        var maxDelta = 1.8f * Math.Clamp(deltaTime, 0f, 0.1f);
        return currentRadians + Math.Clamp(targetRadians - currentRadians,
            -maxDelta, maxDelta);
    }

    /// <summary>
    /// PD control: 85 per radian of error minus 16 per rad/s of roll velocity, clamped to ±100.
    /// </summary>
    internal static float RollAcceleration(
        float errorRadians,
        float rollVelocityRadians)
    {
        if (!float.IsFinite(errorRadians) || !float.IsFinite(rollVelocityRadians))
            return 0;

        return (float)Math.Clamp(
            errorRadians * 85 - rollVelocityRadians * 16,
            -100,
            100);
    }

    /// <summary>
    /// Contact height is the wheel bottom lowered by the unused fraction of suspension travel. The
    /// result is the mass height minus that height minus belowMass, floored at 0, or 0.4 on invalid
    /// input. Example: center 0.33, radius 0.33, travel 0.12 and target 0.5 give contact −0.06 and
    /// a result of 0.46.
    /// </summary>
    internal static float WheelForcePointDistance(
        float wheelCenterHeight,
        float radius,
        float suspensionDistance,
        float springTarget,
        float massHeight = 0.48f,
        float belowMass = 0.08f)
    {
        if (!float.IsFinite(wheelCenterHeight) || !float.IsFinite(radius) ||
            radius <= 0 || !float.IsFinite(suspensionDistance) ||
            suspensionDistance < 0 || !float.IsFinite(springTarget) ||
            !float.IsFinite(massHeight) || !float.IsFinite(belowMass) ||
            belowMass < 0)
            return 0.4f;

        var contactY = wheelCenterHeight - radius -
                       suspensionDistance * (1 - Math.Clamp(springTarget, 0f, 1f));
        return Math.Max(0f, massHeight - contactY - belowMass);
    }

    internal static float PitchAcceleration(
        float errorRadians,
        float pitchVelocityRadians,
        float forwardSpeedMs,
        float brakeEffort,
        bool groundSupported)
    {
        if (!groundSupported || !float.IsFinite(errorRadians) ||
            !float.IsFinite(pitchVelocityRadians) || !float.IsFinite(forwardSpeedMs) ||
            !float.IsFinite(brakeEffort))
            return 0;

        // Pitch authority is full at 1 m/s or slower and fades to 0 by 3 m/s; brake effort can
        // keep it up, since the larger of the two wins.
        var stanceFadeIn = Math.Clamp((3 - Math.Abs((double)forwardSpeedMs)) / 2, 0, 1);
        stanceFadeIn = stanceFadeIn * stanceFadeIn * (3 - 2 * stanceFadeIn);
        var authority = Math.Max(Math.Clamp((double)brakeEffort, 0, 1), stanceFadeIn);

        // Error is clamped to ±0.35 rad with gain 45 and damping 10, and the output is limited to
        // ±14 before scaling.
        var target = Math.Clamp((double)errorRadians, -0.35, 0.35) * 45 -
                     pitchVelocityRadians * 10;
        return (float)(Math.Clamp(target, -14, 14) * authority);
    }
}
