using System;
using System.Numerics;

namespace ScheduleIBikePack;

// Pure kinematic policy kept free of Unity types so it stays deterministic.
internal static class BikeSteeringGeometry
{
    /// <summary>
    /// Falls back to straight up when the head-to-hub vector is non-finite, shorter than 0.001, or
    /// does not point upward.
    /// </summary>
    public static Vector3 Axis(Vector3 head, Vector3 hub)
    {
        var raw = head - hub;
        if (!float.IsFinite(raw.X) || !float.IsFinite(raw.Y) || !float.IsFinite(raw.Z)
            || raw.LengthSquared() < 0.000001f || raw.Y <= 0f)
        {
            return Vector3.UnitY;
        }
        return Vector3.Normalize(raw);
    }

    // Convert the wheel's yaw around the model's vertical axis into the
    // equivalent rotation of the visible handlebar around its inclined head axis.
    public static float MechanicalAngleDegrees(float wheelYaw, float axisY)
    {
        if (!float.IsFinite(wheelYaw) || !float.IsFinite(axisY) || axisY < 0.1f) return 0f;
        var radians = System.Math.Clamp(wheelYaw, -80f, 80f)
            * MathF.PI / 180f;
        // Example: a 30° yaw with axisY 0.9 gives atan(0.577 / 0.9), about 32.7°.
        return MathF.Atan(MathF.Tan(radians) / axisY) * 180f / MathF.PI;
    }
}
