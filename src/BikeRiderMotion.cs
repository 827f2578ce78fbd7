using System;

namespace ScheduleIBikePack;

/// <summary>Pure rider-motion rules. Angles are degrees around each local axis:
/// X = pitch/lean, Y = body twist/turn, Z = roll/body tilt.</summary>
internal static class BikeRiderMotion {
    internal readonly record struct Profile(
        float TorsoPitch, float PelvisPitch, float Tuck, float Bank, float HipShift, float RoadMotion,
        float HandlebarReach, float HandlebarHinge);

    internal readonly record struct Pose(
        float TorsoPitch, float PelvisPitch, float Bank, float HipSide, float HipHeight, float HeadTurn,
        float BodyYaw, float HipForward);

    // Sport leans visibly forward; cruiser sits most upright.
    private static readonly Profile Enduro = new(26f, 14f, 3f, 3f, .025f, .003f, 10f, 8f);
    private static readonly Profile Sport = new(48f, 32f, 6f, 6f, .035f, .0015f, 4f, 2f);
    private static readonly Profile Cruiser = new(18f, 10f, 2f, 2f, .015f, .002f, 10f, 6f);

    /// <summary>
    /// Cruiser takes precedence over offroad, so For(true, true) returns the cruiser profile.
    /// </summary>
    public static Profile For(bool offroad, bool cruiser = false) =>
        cruiser ? Cruiser : offroad ? Enduro : Sport;

    /// <summary>
    /// Frame-rate independent exponential approach. A non-finite current restarts from zero; a
    /// non-finite target or a non-positive step keeps the current value.
    /// </summary>
    public static float Smooth(float current, float target, float response, float deltaTime) {
        if (!float.IsFinite(current)) current = 0f;
        if (!float.IsFinite(target) || !float.IsFinite(deltaTime) || deltaTime <= 0f) return current;
        if (!float.IsFinite(response)) response = 1f;
        // Response is clamped to [0.1, 50] and the step to 0.1 s, so one long frame moves at most
        // 1 - e^-5 of the way. Example: response 10 over 0.016 s gives 1 - e^-0.16, about 15%
        // toward the target.
        float blend = 1f - MathF.Exp(-Math.Clamp(response, .1f, 50f) * Math.Min(deltaTime, .1f));
        return current + (target - current) * blend;
    }

    /// <summary>Smooths the rider lean command, keeping it within [-1, 1].</summary>
    public static float SmoothLean(float current, float target, float deltaTime) =>
        Math.Clamp(Smooth(Math.Clamp(Finite(current), -1f, 1f),
            Math.Clamp(Finite(target), -1f, 1f), 10f, deltaTime), -1f, 1f);

    // Separate backward / forward upper-body lean envelopes. `riderLean` is a clamped [-1, 1]
    // command: negative leans back, positive leans forward. Zero leaves the base pose untouched.
    private static readonly LeanRange EnduroLean = new(12f, 10f, 6f, 6f, .050f, .055f);
    private static readonly LeanRange SportLean = new(6f, 5f, 3f, 4f, .025f, .035f);
    private static readonly LeanRange CruiserLean = new(8f, 8f, 4f, 5f, .035f, .045f);

    public static Pose Calculate(
        Profile profile, float speed, float steer, float acceleration, float verticalVelocity,
        float phase, float mountBlend, float riderLean = 0f) {
        // Non-finite physics inputs would otherwise propagate into the pose.
        speed = Finite(speed); steer = Math.Clamp(Finite(steer), -1f, 1f);
        acceleration = Math.Clamp(Finite(acceleration), -12f, 12f); verticalVelocity = Math.Clamp(Finite(verticalVelocity), -4f, 4f);
        phase = Finite(phase); float blend = Math.Clamp(Finite(mountBlend), 0f, 1f);
        // Ignores creep/parked wobble and ramps in fully by 5.5 m/s for the riding posture.
        float riding = Math.Clamp((MathF.Abs(speed) - .5f) / 5f, 0f, 1f);
        // Only forward speed tucks, reaching the full profile amount at 25.
        float tuck = Math.Clamp(MathF.Max(speed, 0f) / 25f, 0f, 1f) * profile.Tuck;
        float steerExtra = MathF.Abs(steer);
        // The base torso stays within [18, 56] degrees; rider lean below can lower it to 10.
        float torso = Math.Clamp(profile.TorsoPitch + tuck + acceleration * .38f
            + steerExtra * profile.HandlebarReach, 18f, 56f);
        float pelvis = profile.PelvisPitch + steerExtra * profile.HandlebarHinge;
        float shift = steerExtra * .02f + Math.Clamp(-acceleration / 12f, 0f, 1f) * .025f;

        // Negative lean pulls the rider's weight back, positive pushes it forward.
        riderLean = Math.Clamp(Finite(riderLean), -1f, 1f);
        if (riderLean != 0f) {
            // Record-struct equality compares every field, so any profile not equal to Sport or
            // Cruiser uses the enduro range.
            LeanRange range = profile == Sport ? SportLean : profile == Cruiser ? CruiserLean : EnduroLean;
            float backAmount = MathF.Max(-riderLean, 0f);
            float forwardAmount = MathF.Max(riderLean, 0f);
            torso = Math.Clamp(torso - backAmount * range.BackTorso + forwardAmount * range.ForwardTorso, 10f, 56f);
            pelvis += -backAmount * range.BackPelvis + forwardAmount * range.ForwardPelvis;
            shift += -backAmount * range.BackShift + forwardAmount * range.ForwardShift;
        }

        // Bank, hip side, bob and head turn fade in with `riding`, but body yaw follows steer at
        // any speed.
        float bank = -steer * profile.Bank * riding;
        float height = Math.Clamp(-verticalVelocity * .009f, -.02f, .02f) + MathF.Sin(phase) * profile.RoadMotion * riding;

        // Every contribution is scaled by the mount blend.
        return new Pose(torso * blend, pelvis * blend, bank * blend, steer * profile.HipShift * riding * blend,
            height * blend, steer * 9f * riding * blend, steer * 12f * blend, shift * blend);
    }

    /// <summary>Per-profile amounts for backward and forward rider lean: torso and pelvis degrees
    /// and hip shift.</summary>
    private readonly record struct LeanRange(
        float BackTorso, float ForwardTorso, float BackPelvis, float ForwardPelvis, float BackShift, float ForwardShift);

    private static float Finite(float value) => float.IsFinite(value) ? value : 0f;
}
