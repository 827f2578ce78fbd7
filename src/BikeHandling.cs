using System;

namespace ScheduleIBikePack;

/// <summary>
/// Unity-independent maths for the bike controls and brakes.
/// </summary>
internal static class BikeHandling
{
    /// <summary>
    /// Front and rear brake torques, scaled by mass, wheel radius and brake effort.
    /// </summary>
    internal readonly record struct Brakes(float FrontTorque, float RearTorque);

    internal static Brakes BrakeTorques(float mass, float radius, float effort, bool motorcycle)
    {
        if (!float.IsFinite(mass) || mass <= 0f || !float.IsFinite(radius) || radius <= 0f || !float.IsFinite(effort))
            return default;
        // Example: 200 kg, 0.3 m radius, full effort, motorcycle gives 570 total, 342 front and
        // 228 rear.
        float total = mass * (motorcycle ? 9.5f : 7f) * radius * Math.Clamp(effort, 0f, 1f);
        if (!float.IsFinite(total)) return default;
        float front = total * (motorcycle ? 0.60f : 0.50f);
        return new Brakes(front, total - front);
    }

    /// <summary>Longitudinal grip retained after a wheel lock.</summary>
    internal static float LongitudinalSlipRetention(bool motorcycle) => motorcycle ? 0.75f : 0.60f;

    /// <summary>Frame-rate-independent 0.18 s apply / 0.075 s release of the brake effort.</summary>
    internal static float ApproachBrake(float currentEffort, bool braking, float deltaTime)
    {
        if (!float.IsFinite(currentEffort)) currentEffort = 0f;
        currentEffort = Math.Clamp(currentEffort, 0f, 1f);
        if (!float.IsFinite(deltaTime) || deltaTime <= 0f) return currentEffort;
        // Frames longer than 0.1 s count as 0.1 s, so one frame applies at most about 0.56 of
        // brake effort.
        float rate = Math.Clamp(deltaTime, 0f, 0.1f) / (braking ? 0.18f : 0.075f);
        return braking
            ? Math.Min(1f, currentEffort + rate)
            : Math.Max(0f, currentEffort - rate);
    }

    internal readonly record struct Drive(float Throttle, bool Brake);

    /// <summary>Turns throttle input into drive output. The bike brakes when unoccupied,
    /// on the handbrake, or when the input opposes the current motion; otherwise the
    /// throttle tapers off near the speed limit (7 km/h in reverse).</summary>
    public static Drive Calculate(float input, float forwardSpeedMs,
        float topSpeedKmh, bool occupied, bool handbrake)
    {
        input = Math.Clamp(input, -1f, 1f);
        // Speeds under 0.5 m/s and inputs under 0.05 never count as opposing, so the bike can
        // start either way from rest.
        bool opposes = Math.Abs(forwardSpeedMs) > 0.5f && Math.Abs(input) > 0.05f
            && Math.Sign(forwardSpeedMs) != Math.Sign(input);
        if (!occupied || handbrake || opposes) return new Drive(0f, true);

        float limit = (input < 0f ? 7f : topSpeedKmh) / 3.6f;
        float forward = forwardSpeedMs * Math.Sign(input);
        // Full throttle holds until within 2 m/s of the limit, then tapers linearly: with a 36
        // km/h top speed (10 m/s), throttle is halved at 9 m/s.
        return new Drive(input * Math.Clamp((limit - forward) / 2f, 0f, 1f), false);
    }
}
