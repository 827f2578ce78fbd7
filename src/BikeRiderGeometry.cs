using System;
using System.Numerics;

namespace ScheduleIBikePack;

/// <summary>Orientation helpers for the bike and rider that work on plain System.Numerics vectors.</summary>
internal static class BikeRiderGeometry {
    public readonly record struct Basis(Vector3 Right, Vector3 Up, Vector3 Forward);

    public static bool TryBasis(Vector3 right, Vector3 up, Vector3 forward, out Basis basis) {
        // Every false return leaves basis at default.
        basis = default;
        if (!Finite(right) || !Finite(up) || !Finite(forward) || right.LengthSquared() < 1e-12f ||
            up.LengthSquared() < 1e-12f || forward.LengthSquared() < 1e-12f) return false;

        right = Vector3.Normalize(right);
        up = Vector3.Normalize(up);
        forward = Vector3.Normalize(forward);
        // The live bike basis is right handed: right x up == forward. Reject anything else.
        if (Vector3.Dot(Vector3.Cross(right, up), forward) <= 0.0001f) return false;
        // Forward is kept as given; right and up are rebuilt from it, so the basis is orthonormal
        // even when the inputs are skewed.
        Vector3 orthogonalRight = Vector3.Cross(up, forward);
        // Rejects up nearly parallel to forward, where right is undefined.
        if (orthogonalRight.LengthSquared() < 1e-8f) return false;
        orthogonalRight = Vector3.Normalize(orthogonalRight);
        Vector3 orthogonalUp = Vector3.Normalize(Vector3.Cross(forward, orthogonalRight));
        basis = new Basis(orthogonalRight, orthogonalUp, forward);
        return true;
    }

    /// <summary>Signed degrees of the direction measured from the up axis toward the forward axis;
    /// NaN when any input is not finite or the direction is too short.</summary>
    public static float Pitch(Vector3 direction, Vector3 up, Vector3 forward) {
        if (!Finite(direction) || !Finite(up) || !Finite(forward) || direction.LengthSquared() < 1e-10f)
            return float.NaN;
        // The right component is ignored, and up and forward are used unnormalized. Example:
        // direction (0,1,1), up (0,1,0), forward (0,0,1) gives 45; straight up gives 0.
        return MathF.Atan2(Vector3.Dot(direction, forward), Vector3.Dot(direction, up)) * (180f / MathF.PI);
    }

    private static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
