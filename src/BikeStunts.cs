/*
 * Turns lean, throttle and brake into a pitch target and pitch acceleration for wheelies (negative
 * pitch) and stoppies (positive pitch), plus a sideways weight shift. ApproachLean smooths raw
 * lean first, and Calculate expects its own previous TargetPitch back as currentTarget, so the
 * target ramps over calls instead of jumping.
 */
namespace ScheduleIBikePack;

internal static class BikeStunts
{
    /// <summary>
    /// Pitch limits in degrees and a lean-to-shift factor; Calculate rejects any profile outside
    /// the ranges in Valid.
    /// </summary>
    internal readonly record struct Profile(
        float WheelieDegrees,
        float StoppieDegrees,
        float WeightShift);

    internal readonly record struct Command(
        float TargetPitch,
        float Acceleration,
        float CenterShift,
        bool Active);

    internal static Profile For(bool offroad, bool cruiser) =>
        cruiser
            ? new Profile(23f, 17f, 0.075f)
            : offroad
                ? new Profile(34f, 24f, 0.13f)
                : new Profile(29f, 21f, 0.10f);

    internal static float ApproachLean(
        float current,
        float requested,
        float deltaTime)
    {
        current = ClampFinite(current, -1f, 1f);
        requested = ClampFinite(requested, -1f, 1f);
        if (!float.IsFinite(deltaTime) || deltaTime <= 0f)
            return current;
        // Lean moves at most 5 units per second, with the step capped at 0.1 s: going from 0
        // toward 1 with deltaTime 0.02 gives 0.1.
        float maximum = Math.Min(deltaTime, 0.1f) * 5f;
        return current + Math.Clamp(requested - current, -maximum, maximum);
    }

    internal static Command Calculate(
        Profile profile,
        float lean,
        float speed,
        float throttle,
        float brakeEffort,
        bool frontGrounded,
        bool rearGrounded,
        float currentTarget,
        float pitchDegrees,
        float pitchVelocity,
        float deltaTime,
        bool acceptingInput,
        bool settling = false)
    {
        // Airborne or bad input yields default, a zero command with Active false.
        if (!acceptingInput
            || (!frontGrounded && !rearGrounded)
            || !float.IsFinite(speed)
            || !float.IsFinite(pitchDegrees)
            || !float.IsFinite(pitchVelocity)
            || !float.IsFinite(deltaTime)
            || deltaTime <= 0f
            || !Valid(profile))
        {
            return default;
        }

        lean = ClampFinite(lean, -1f, 1f);
        throttle = ClampFinite(throttle, -1f, 1f);
        brakeEffort = ClampFinite(brakeEffort, 0f, 1f);
        float request = 0f;

        // Leaning back with throttle and almost no brake asks for a wheelie, phased in fully by
        // speed 4: a 29° profile with lean -1 at speed 3 gives -14.5°.
        if (lean < -0.05f
            && rearGrounded
            && speed > 2f
            && throttle > 0.15f
            && brakeEffort < 0.10f)
        {
            request = profile.WheelieDegrees * lean
                * Math.Clamp((speed - 2f) / 2f, 0f, 1f);
        }
        else if (lean > 0.05f
            && frontGrounded
            && speed > 2f
            && brakeEffort > 0.15f)
        {
            // Brake also scales a stoppie, from 0.15 up to 0.70: lean 1, speed 4 and brake 0.425
            // on a 21° profile give 10.5°.
            request = profile.StoppieDegrees * lean
                * Math.Clamp((speed - 2f) / 2f, 0f, 1f)
                * Math.Clamp((brakeEffort - 0.15f) / 0.55f, 0f, 1f);
        }

        currentTarget = ClampFinite(
            currentTarget,
            -profile.WheelieDegrees,
            profile.StoppieDegrees);
        bool wheelieEntry = request < 0f;
        // The target slews at 95°/s into wheelies, 45°/s into stoppies and 60°/s back to level;
        // with deltaTime 0.02 a wheelie target moves 1.9° per call.
        float pitchRate = Math.Min(deltaTime, 0.1f)
            * (request == 0f ? 60f : wheelieEntry ? 95f : 45f);
        float target = currentTarget + Math.Clamp(
            request - currentTarget,
            -pitchRate,
            pitchRate);

        // Checking the previous target keeps control on for the step where the target snaps to
        // zero; settling holds control while pitch exceeds 3°.
        bool requiresControl = Math.Abs(target) > 0.025f
            || Math.Abs(currentTarget) > 0.025f;
        if (Math.Abs(target) < 0.025f)
            target = 0f;
        requiresControl |= settling
            && Math.Abs(pitchDegrees) > 3f;

        // Adds an extra kick toward the request, reaching full strength at 12° of target.
        float takeoffImpulse = request == 0f
            ? 0f
            : Math.Sign(request) * (wheelieEntry ? 12f : 9f)
                * Math.Clamp(Math.Abs(target) / 12f, 0f, 1f);
        if (wheelieEntry)
        {
            // Fades the kick as pitch nears -(WheelieDegrees + 2): with a 29° profile and pitch
            // -29, only 0.4 of it remains.
            takeoffImpulse *= Math.Clamp(
                (profile.WheelieDegrees + 2f + pitchDegrees) / 5f,
                0f,
                1f);
        }

        // Spring-damper on the pitch error in radians, capped at ±35: a -10° error alone gives
        // about -15.7 for a wheelie.
        float acceleration = requiresControl
            ? Math.Clamp(
                (target - pitchDegrees) * (float)(Math.PI / 180d)
                    * (wheelieEntry ? 90f : 60f)
                    - pitchVelocity
                        * (wheelieEntry ? 16f : 14f)
                    + takeoffImpulse,
                -35f,
                35f)
            : 0f;

        float shift = speed > 0f && (frontGrounded || rearGrounded)
            ? lean * profile.WeightShift
            : 0f;
        return new Command(target, acceleration, shift, requiresControl);
    }

    private static bool Valid(Profile profile) =>
        float.IsFinite(profile.WheelieDegrees)
        && profile.WheelieDegrees > 0f
        && profile.WheelieDegrees <= 40f
        && float.IsFinite(profile.StoppieDegrees)
        && profile.StoppieDegrees > 0f
        && profile.StoppieDegrees <= 30f
        && float.IsFinite(profile.WeightShift)
        && profile.WeightShift >= 0f
        && profile.WeightShift <= 0.20f;

    /// <summary>
    /// Non-finite input becomes 0 rather than a bound, so a NaN lean means upright.
    /// </summary>
    private static float ClampFinite(float value, float min, float max)
    {
        if (!float.IsFinite(value))
            return 0f;
        return Math.Clamp(value, min, max);
    }
}
