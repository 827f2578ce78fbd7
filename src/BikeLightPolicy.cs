/*
 * Turns the headlight, brake, visibility and rear-range flags into on/off states and emission
 * levels, and finds where on a lens mesh a light should sit. Calculate has no state. LensAnchor
 * scans the vertices twice: first for the extreme Z face, then for the bounds of the vertices that
 * qualify. It returns the centre of those bounds in X and Y, with Z set 0.025 beyond the face.
 */
using System.Numerics;

namespace ScheduleIBikePack;

internal static class BikeLightPolicy
{
    /// <summary>
    /// Has value equality, so a caller can compare two results field by field to tell whether
    /// anything changed.
    /// </summary>
    internal readonly record struct Output(bool HeadOn, bool TailOn, float HeadEmission, float TailEmission,
        float RearIntensity);

    internal const float HeadlightDistance = 80f;
    internal const float TailLightDistance = 55f;
    internal const float HeadEmission = 2.2f;
    internal const float TailEmission = 0.7f;
    internal const float BrakeEmission = 3.2f;

    /// <summary>
    /// The rear light is on for headlights or brakes, and brakes win on brightness. Example:
    /// headlights off, brakes on, visible and in range gives a dark head (emission 0), tail
    /// emission 3.2 and rear intensity 1.6. Anything not visible turns everything off. Out of range
    /// keeps the tail lens glowing but turns off the rear light.
    /// </summary>
    internal static Output Calculate(bool headlights, bool brakes, bool visible, bool rearInRange)
    {
        bool head = headlights && visible;
        bool rear = (headlights || brakes) && visible;
        return new(head, rear && rearInRange,
            head ? HeadEmission : 0f,
            !rear ? 0f : brakes ? BrakeEmission : TailEmission,
            !rear || !rearInRange ? 0f : brakes ? 1.6f : 0.25f);
    }

    internal static Vector3 HeadAnchor(IReadOnlyList<Vector3> vertices, int side) =>
        LensAnchor(vertices, side, true);

    internal static Vector3 RearAnchor(IReadOnlyList<Vector3> vertices) => LensAnchor(vertices, 0, false);

    /// <summary>
    /// A side of -1 or 1 keeps only vertices whose X has that sign, and 0 keeps every vertex.
    /// Forward looks for the largest Z; otherwise it looks for the smallest Z. Throws if the list
    /// is empty or if no finite vertex lies on the chosen side.
    /// </summary>
    private static Vector3 LensAnchor(IReadOnlyList<Vector3> vertices, int side, bool forward)
    {
        if (vertices.Count == 0) throw new ArgumentException("A bike light lens has no vertices.");
        float face = forward ? float.NegativeInfinity : float.PositiveInfinity;
        foreach (var p in vertices)
        {
            if (!Finite(p) || !OnSide(p, side)) continue;
            // Ignore the lens' rear bevel/housing and use its forward optical cap.
            face = forward ? MathF.Max(face, p.Z) : MathF.Min(face, p.Z);
        }
        if (!float.IsFinite(face)) throw new ArgumentException("A bike light lens has no valid face.");
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        foreach (var p in vertices)
        {
            // Only a centred forward lens is narrowed to vertices within 0.035 of the face. The
            // face vertex always passes this test, so the bounds are never empty. Side anchors and
            // the rear anchor use every on-side vertex.
            if (!Finite(p) || !OnSide(p, side) || forward && side == 0 && MathF.Abs(p.Z - face) > 0.035f)
                continue;
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        var result = (min + max) * 0.5f;
        // Pushes the anchor 0.025 outward, in front of a forward face or behind a rear face.
        result.Z = face + (forward ? 0.025f : -0.025f);
        return result;
    }

    private static bool OnSide(Vector3 p, int side) => side == 0 || p.X * side > 0f;
    private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
}
