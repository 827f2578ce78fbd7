/*
 * Procedurally generates a low-poly motorcycle model in one of three styles and returns its meshes
 * together with rider attachment points. Create picks a style routine for body and steering
 * geometry and a wheel routine. These routines feed primitives such as lofts, tubes, tori, panels
 * and boxes into one Builder. The Builder buckets geometry by (Assembly, Surface), so each pair
 * becomes a single Part. Builder.Finish then computes smoothed normals and shifts steering
 * geometry to be relative to the steering pivot, while wheel geometry is already built around its
 * own axle at the origin. Contact points are listed alongside, with grips stored relative to the
 * steering pivot to match the steering parts.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ScheduleIBikePack;

/// <summary>
/// Coordinates use X as the lateral axis (negative is the Left side, as the contact names show), Y
/// up and Z forward, with the front axle at positive Z.
/// </summary>
internal static class MotorcycleGeometry
{
    /// <summary>
    /// Groups geometry that moves together. Steering parts are stored relative to the steering
    /// pivot, and wheel parts are stored around their own axle at the origin.
    /// </summary>
    internal enum Assembly { Body, Steering, FrontWheel, RearWheel }
    internal enum Style { Enduro, Sport, Cruiser }
    /// <summary>
    /// Material slot for a part. Together with Assembly it forms the key that decides which mesh
    /// bucket a primitive is merged into.
    /// </summary>
    internal enum Surface { Paint, Rubber, Dark, Metal, Brushed, Light, TailLight, Glass, Accent }

    /// <summary>
    /// Elliptical cross-section at depth Z, centred at height Y. Loft multiplies cos by Width and
    /// sin by Height, so both are half-extents (radii), not full sizes.
    /// </summary>
    internal readonly record struct Section(float Z, float Y, float Width, float Height);
    /// <summary>
    /// Rider attachment point, expressed in the space of its Assembly. Grip positions are therefore
    /// relative to the steering pivot.
    /// </summary>
    internal readonly record struct Contact(string Name, Assembly Assembly, Vector3 Position);
    /// <summary>
    /// Vertices, Normals and Uv are parallel arrays with one entry per vertex. Triangles holds
    /// index triples into them.
    /// </summary>
    internal sealed record Part(Assembly Assembly, Surface Surface, Vector3[] Vertices,
        Vector3[] Normals, Vector2[] Uv, int[] Triangles);
    /// <summary>
    /// Front and Rear are axle centres and Steering is the pivot that steering parts are relative
    /// to. All three are needed to place the Parts back into body space.
    /// </summary>
    internal sealed record Model(Style Style, float Wheelbase, float WheelRadius,
        Vector3 Steering, Vector3 Front, Vector3 Rear,
        List<Part> Parts, List<Contact> Contacts)
    {
        internal bool Enduro => Style == Style.Enduro;
    }

    /// <summary>
    /// Maps the flag to Enduro or Sport only, so this overload can never produce a Cruiser.
    /// </summary>
    internal static Model Create(bool enduro, float wheelbase, float wheelRadius, float seatHeight)
        => Create(enduro ? Style.Enduro : Style.Sport, wheelbase, wheelRadius, seatHeight);

    internal static Model Create(Style style, float wheelbase, float wheelRadius, float seatHeight)
    {
        bool enduro = style == Style.Enduro;
        bool cruiser = style == Style.Cruiser;
        Builder builder = new();
        // Axles sit at height wheelRadius so the tyre touches Y=0, and they are spaced
        // symmetrically about Z=0. For example, a wheelbase of 1.4 puts the front axle at Z=0.7
        // and the rear at Z=-0.7.
        Vector3 front = new(0f, wheelRadius, wheelbase * 0.5f);
        Vector3 rear = new(0f, wheelRadius, -wheelbase * 0.5f);
        // The steering pivot is a fixed value per style and does not scale with wheelbase or
        // wheelRadius. Changing those moves the axles and fork bottoms but not the bar and fork
        // tops.
        Vector3 steering = cruiser ? new(0, 1.015f, 0.38f) :
            enduro ? new(0, 1.035f, 0.405f) : new(0, 0.945f, 0.395f);
        // The order of these calls only affects vertex and triangle order inside each Part,
        // because every primitive merges into the bucket for its assembly and surface.
        if (cruiser) Cruiser(builder, front, rear, steering, seatHeight);
        else if (enduro) Enduro(builder, front, rear, steering, seatHeight);
        else Sport(builder, front, rear, steering, seatHeight);
        if (cruiser)
        {
            CruiserWheel(builder, Assembly.FrontWheel, true, wheelRadius);
            CruiserWheel(builder, Assembly.RearWheel, false, wheelRadius);
        }
        else
        {
            // Sport and Enduro share one wheel routine; the enduro flag switches between wire
            // spokes with tread blocks and cast spokes with a sidewall ring.
            Wheel(builder, Assembly.FrontWheel, enduro, true, wheelRadius);
            Wheel(builder, Assembly.RearWheel, enduro, false, wheelRadius);
        }
        // The seat contact uses seatHeight directly, the same value the style routines receive as
        // hip when they build the saddle lofts.
        List<Contact> contacts = new() { new("RiderSeat", Assembly.Body,
            new(0f, seatHeight, cruiser ? -0.30f : enduro ? -0.22f : -0.25f)) };
        // Runs for side -1 (Left) and then +1 (Right), adding four contacts per side. With the
        // seat, that makes nine contacts in total.
        for (int side = -1; side <= 1; side += 2)
        {
            string name = side < 0 ? "Left" : "Right";
            // These are the same coordinates the Cruiser, Enduro and Sport routines use for the
            // rubber grips, so the two places must be changed together.
            Vector3 grip = cruiser ? new(side * 0.36f, 1.12f, 0.10f) :
                enduro ? new(side * 0.37f, 1.18f, 0.27f) : new(side * 0.32f, 0.93f, 0.34f);
            // Subtracting the pivot matches the shift Builder.Finish applies to Steering geometry.
            // For Sport, the right grip (0.32, 0.93, 0.34) minus (0, 0.945, 0.395) gives (0.32,
            // -0.015, -0.055).
            contacts.Add(new(name + "Grip", Assembly.Steering, grip - steering));
            contacts.Add(new(name + "Footrest", Assembly.Body, cruiser ? new(side * 0.25f, 0.40f, 0.04f) :
                new(side * (enduro ? 0.21f : 0.23f), enduro ? 0.43f : 0.40f, enduro ? -0.20f : -0.37f)));
            contacts.Add(new(name + "KneeHint", Assembly.Body, cruiser ? new(side * 0.35f, 0.57f, 0.0f) :
                new(side * (enduro ? 0.31f : 0.35f), enduro ? 0.67f : 0.57f, enduro ? 0.11f : -0.01f)));
            contacts.Add(new(name + "ElbowHint", Assembly.Body, cruiser ? new(side * 0.52f, 1.13f, -0.03f) :
                new(side * (enduro ? 0.51f : 0.43f), enduro ? 1.14f : 1.00f, enduro ? 0.04f : 0.13f)));
        }
        // Finish must run only after every primitive has been added, because it freezes each
        // bucket into arrays and shifts vertices in place.
        return new(style, wheelbase, wheelRadius, steering, front, rear, builder.Finish(steering, front, rear), contacts);
    }

    /// <summary>
    /// Accumulates one mesh. V and Uv stay the same length because Vertex is the only method here
    /// that appends to them.
    /// </summary>
    private sealed class MeshBuilder
    {
        internal readonly List<Vector3> V = new();
        internal readonly List<Vector2> Uv = new();
        internal readonly List<int> T = new();

        /// <summary>
        /// Creates a new vertex on every call with no deduplication. Vertices are shared only when
        /// a caller reuses the returned index, which is what makes normals smooth across triangles.
        /// </summary>
        internal int Vertex(Vector3 p, Vector2 uv = default)
        {
            V.Add(p);
            Uv.Add(uv);
            return V.Count - 1;
        }

        internal void Triangle(int a, int b, int c)
        {
            T.Add(a);
            T.Add(b);
            T.Add(c);
        }

        /// <summary>
        /// Splits along the a–c diagonal. Both triangles keep the winding order of a,b,c,d, so they
        /// face the same way.
        /// </summary>
        internal void Quad(int a, int b, int c, int d)
        {
            Triangle(a, b, c);
            Triangle(a, c, d);
        }

        /// <summary>
        /// Adds four new vertices with corner UVs, so a Face never shares vertices with its
        /// neighbours. That gives boxes and discs hard, flat-shaded edges.
        /// </summary>
        internal void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            => Quad(Vertex(a, new(0f, 0f)), Vertex(b, new(1f, 0f)),
                Vertex(c, new(1f, 1f)), Vertex(d, new(0f, 1f)));

        /// <summary>
        /// Normals are summed before the offset is applied; a pure translation leaves them
        /// unchanged. V is shifted in place, so each builder is meant to be finished once.
        /// </summary>
        internal Part Finish(Assembly assembly, Surface surface, Vector3 offset)
        {
            Vector3[] normals = new Vector3[V.Count];
            for (int i = 0; i < T.Count; i += 3)
            {
                int a = T[i];
                int b = T[i + 1];
                int c = T[i + 2];
                // The cross product's length is twice the triangle's area, so larger triangles
                // weigh more in each vertex's sum. Its direction follows the right-hand rule for
                // the order a→b→c.
                Vector3 normal = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                normals[a] += normal;
                normals[b] += normal;
                normals[c] += normal;
            }
            for (int i = 0; i < V.Count; i++)
            {
                V[i] -= offset;
                // The threshold 1e-14 on the squared length means a sum shorter than 1e-7.
                // Vertices with no triangle, or only zero-area ones, get UnitY instead of a NaN
                // from normalizing zero.
                normals[i] = normals[i].LengthSquared() > 1e-14f ? Vector3.Normalize(normals[i]) : Vector3.UnitY;
            }
            return new(assembly, surface, V.ToArray(), normals, Uv.ToArray(), T.ToArray());
        }
    }

    private sealed class Builder
    {
        /// <summary>
        /// There is one MeshBuilder per (Assembly, Surface) pair, so every primitive with the same
        /// pair ends up in a single Part.
        /// </summary>
        private readonly Dictionary<(Assembly, Surface), MeshBuilder> meshes = new();

        private MeshBuilder Mesh(Assembly a, Surface s)
        {
            // Creates the bucket the first time a pair is used; later calls append to the same
            // bucket.
            if (!meshes.TryGetValue((a, s), out MeshBuilder m)) meshes.Add((a, s), m = new());
            return m;
        }

        internal List<Part> Finish(Vector3 steering, Vector3 front, Vector3 rear)
        {
            List<Part> parts = new();
            foreach (var kvp in meshes)
            {
                // Only Steering geometry is re-centred, on the pivot. Wheel and body geometry keep
                // their coordinates because all other cases give zero.
                Vector3 center = kvp.Key.Item1 switch
                { Assembly.Steering => steering, Assembly.FrontWheel => Vector3.Zero,
                  Assembly.RearWheel => Vector3.Zero, _ => Vector3.Zero };
                parts.Add(kvp.Value.Finish(kvp.Key.Item1, kvp.Key.Item2, center));
            }
            return parts;
        }

        /// <summary>
        /// Sweeps elliptical rings along their Z positions into a capped tube. offset shifts the
        /// whole shape, which is how callers move it off the centreline, since Section has no X. At
        /// least two rings are needed for any side quads.
        /// </summary>
        internal void Loft(Assembly a, Surface s, Section[] rings, int sides, Vector3 offset = default)
        {
            MeshBuilder m = Mesh(a, s);
            // Each primitive records the bucket's current vertex count first, so its indices stay
            // correct after earlier shapes in the same bucket.
            int i0 = m.V.Count;
            for (int r = 0; r < rings.Length; r++)
                for (int i = 0; i <= sides; i++)
                {
                    // Each ring gets sides+1 vertices. The last one repeats the first position at
                    // angle Tau, so the seam can carry u=1 instead of wrapping back to 0.
                    float angle = i * MathF.Tau / sides;
                    Section sec = rings[r];
                    // u runs around the ring and v runs along it. For five rings, v is 0, 0.25,
                    // 0.5, 0.75 and 1.
                    m.Vertex(offset + new Vector3(MathF.Cos(angle) * sec.Width,
                        sec.Y + MathF.Sin(angle) * sec.Height, sec.Z),
                        new((float)i / sides, (float)r / (rings.Length - 1)));
                }
            for (int r = 0; r < rings.Length - 1; r++)
                for (int i = 0; i < sides; i++)
                {
                    int a0 = i0 + r * (sides + 1) + i;
                    // With 24 sides a ring holds 25 vertices. Going from a0 to the next ring is
                    // therefore +25 and the next column on that ring is +26. When rings run toward
                    // +Z this winding faces outward: at angle 0 the tangent is +Y and the cross
                    // product with +Z gives +X.
                    m.Quad(a0, a0 + 1, a0 + sides + 2, a0 + sides + 1);
                }
            // Caps are fans built from new vertices. This keeps cap normals flat instead of
            // averaging them with the side walls.
            for (int end = 0; end < 2; end++)
            {
                Section sec = rings[end == 0 ? 0 : rings.Length - 1];
                int center = m.Vertex(offset + new Vector3(0f, sec.Y, sec.Z));
                for (int i = 0; i < sides; i++)
                {
                    float a1 = i * MathF.Tau / sides, a2 = (i + 1) * MathF.Tau / sides;
                    int p0 = m.Vertex(offset + new Vector3(MathF.Cos(a1) * sec.Width,
                        sec.Y + MathF.Sin(a1) * sec.Height, sec.Z));
                    int p1 = m.Vertex(offset + new Vector3(MathF.Cos(a2) * sec.Width,
                        sec.Y + MathF.Sin(a2) * sec.Height, sec.Z));
                    // The first cap's winding is reversed, so when rings run toward +Z it faces -Z
                    // and the last cap faces +Z.
                    if (end == 0) m.Triangle(center, p1, p0);
                    else m.Triangle(center, p0, p1);
                }
            }
        }

        /// <summary>
        /// Builds a one-sided curved shell for one flank (side -1 or +1) with six columns from
        /// bottom to top, plus an inner copy so it can be seen from both sides.
        /// </summary>
        internal void Fairing(Assembly a, Surface s, int side, Section[] rings)
        {
            MeshBuilder m = Mesh(a, s);
            int first = m.V.Count;
            const int columns = 6;
            for (int r = 0; r < rings.Length; r++)
                for (int c = 0; c <= columns; c++)
                {
                    float v = c / (float)columns;
                    Section sec = rings[r];
                    // The shell bulges outward mid-height. At the bottom and top edge (v=0 or 1)
                    // the width factor is 0.66; at v=0.5 it is 1.01.
                    float width = sec.Width * (0.66f + 0.35f * MathF.Sin(v * MathF.PI));
                    // v=0 maps to Y−Height and v=1 to Y+Height, so Height is a half-extent, as it
                    // is in Loft.
                    float y = sec.Y + (v * 2f - 1f) * sec.Height;
                    m.Vertex(new Vector3(side * width, y, sec.Z), new((float)r / (rings.Length - 1), v));
                }
            for (int r = 0; r < rings.Length - 1; r++)
                for (int c = 0; c < columns; c++)
                {
                    int i = first + r * (columns + 1) + c;
                    // The winding is mirrored for the left flank so its outer face points away
                    // from the centreline just as on the right.
                    if (side > 0) m.Quad(i, i + 1, i + columns + 2, i + columns + 1);
                    else m.Quad(i, i + columns + 1, i + columns + 2, i + 1);
                }
            // Each quad contributes six indices. The six rings used by Sport give 5×6×6 = 180
            // indices, or 60 triangles, to duplicate.
            int faceCount = (rings.Length - 1) * columns * 6;
            // This relies on Quad having just appended these triangles at the end of T. The loop
            // bound is fixed before the copies are added, so new triangles are never revisited.
            int start = m.T.Count - faceCount;
            for (int i = start; i < start + faceCount; i += 3)
            {
                // Each copy moves 6 mm toward the centreline, and its indices are read in i, i+2,
                // i+1 order. The reversed winding makes the copy face inward.
                Vector3 thickness = new(-side * 0.006f, 0f, 0f);
                int a0 = m.Vertex(m.V[m.T[i]] + thickness);
                int b0 = m.Vertex(m.V[m.T[i + 2]] + thickness);
                int c0 = m.Vertex(m.V[m.T[i + 1]] + thickness);
                m.Triangle(a0, b0, c0);
            }
        }

        /// <summary>
        /// Extrudes a flat polygon outline along thickness into a slab, with front and back caps
        /// and a side wall along every edge.
        /// </summary>
        internal void Panel(Assembly a, Surface s, Vector3[] edge, Vector3 thickness)
        {
            // If the normal from the first three points points along thickness, the outline is
            // reversed. The front cap then faces away from the slab and the back cap faces along
            // thickness. Cloning keeps the caller's array unchanged.
            if (Vector3.Dot(Vector3.Cross(edge[1] - edge[0], edge[2] - edge[0]), thickness) > 0)
            {
                edge = (Vector3[])edge.Clone();
                Array.Reverse(edge);
            }
            MeshBuilder m = Mesh(a, s);
            Vector3 center = Vector3.Zero;
            foreach (Vector3 p in edge) center += p;
            // Caps are fans from the vertex average. That fills the outline correctly when every
            // edge is visible from that point, as with a convex outline.
            center /= edge.Length;
            for (int i = 0; i < edge.Length; i++)
            {
                Vector3 p0 = edge[i], p1 = edge[(i + 1) % edge.Length];
                m.Triangle(m.Vertex(center), m.Vertex(p0), m.Vertex(p1));
                // The back cap swaps p0 and p1 so it faces the opposite way to the front cap.
                m.Triangle(m.Vertex(center + thickness), m.Vertex(p1 + thickness), m.Vertex(p0 + thickness));
                // Face creates its own four vertices, so each side wall is flat-shaded and
                // separate from the caps.
                m.Face(p0, p0 + thickness, p1 + thickness, p1);
            }
        }

        internal void Tube(Assembly a, Surface s, Vector3 start, Vector3 end, float radius, int sides = 10)
            => TaperedTube(a, s, start, end, radius, radius, sides);

        internal void Cylinder(Assembly a, Surface s, Vector3 start, Vector3 end, float radius, int sides)
            => TaperedTube(a, s, start, end, radius, radius, sides);

        /// <summary>
        /// Builds a capped truncated cone from start to end. start and end must differ, because the
        /// axis is normalized.
        /// </summary>
        internal void TaperedTube(Assembly a, Surface s, Vector3 start, Vector3 end,
            float radiusA, float radiusB, int sides)
        {
            Vector3 axis = Vector3.Normalize(end - start);
            // The reference vector switches to UnitZ when the axis is within about 18° of vertical
            // (|Y| ≥ 0.95), where crossing with UnitY would be close to zero.
            Vector3 up = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < .95f ? Vector3.UnitY : Vector3.UnitZ));
            // up and right are unit length and perpendicular to the axis and to each other, so
            // every ring is a true circle of the given radius.
            Vector3 right = Vector3.Cross(axis, up);
            MeshBuilder m = Mesh(a, s);
            int first = m.V.Count;
            for (int end0 = 0; end0 < 2; end0++)
                for (int i = 0; i <= sides; i++)
                {
                    float angle = i * MathF.Tau / sides;
                    // One ring of sides+1 vertices is built at each end with its own radius. v is
                    // 0 at start and 1 at end.
                    m.Vertex((end0 == 0 ? start : end) + (up * MathF.Cos(angle) + right * MathF.Sin(angle)) * (end0 == 0 ? radiusA : radiusB),
                        new((float)i / sides, end0));
                }
            // first+i+sides+1 is the same column on the end ring, because each ring holds sides+1
            // vertices.
            for (int i = 0; i < sides; i++) m.Quad(first + i, first + i + 1, first + i + sides + 2, first + i + sides + 1);
            // End caps use new vertices so they shade flat, and the start cap's winding is
            // reversed relative to the end cap.
            for (int end0 = 0; end0 < 2; end0++)
                for (int i = 0; i < sides; i++)
                {
                    float angle0 = i * MathF.Tau / sides, angle1 = (i + 1) * MathF.Tau / sides;
                    Vector3 center = end0 == 0 ? start : end;
                    float radius = end0 == 0 ? radiusA : radiusB;
                    int c = m.Vertex(center);
                    int p0 = m.Vertex(center + (up * MathF.Cos(angle0) + right * MathF.Sin(angle0)) * radius);
                    int p1 = m.Vertex(center + (up * MathF.Cos(angle1) + right * MathF.Sin(angle1)) * radius);
                    if (end0 == 0) m.Triangle(c, p1, p0);
                    else m.Triangle(c, p0, p1);
                }
        }

        /// <summary>
        /// size is the full extent on each axis; the corner function halves it. rotation turns the
        /// box about its centre.
        /// </summary>
        internal void Box(Assembly a, Surface s, Vector3 center, Vector3 size,
            Quaternion rotation = default)
        {
            // The local function reads rotation each time it is called. The default-to-Identity
            // assignment below therefore applies to all six faces.
            Vector3 V(float x, float y, float z) => center + Vector3.Transform(new Vector3(size.X * x, size.Y * y, size.Z * z) * 0.5f, rotation);
            if (rotation == default) rotation = Quaternion.Identity;
            MeshBuilder m = Mesh(a, s);
            // Each face comes from Face, so the box has 24 vertices and hard edges.
            m.Face(V(-1, -1, -1), V(-1, 1, -1), V(1, 1, -1), V(1, -1, -1));
            m.Face(V(-1, -1, 1), V(1, -1, 1), V(1, 1, 1), V(-1, 1, 1));
            m.Face(V(-1, -1, -1), V(1, -1, -1), V(1, -1, 1), V(-1, -1, 1));
            m.Face(V(-1, 1, -1), V(-1, 1, 1), V(1, 1, 1), V(1, 1, -1));
            m.Face(V(-1, -1, -1), V(-1, -1, 1), V(-1, 1, 1), V(-1, 1, -1));
            m.Face(V(1, -1, -1), V(1, 1, -1), V(1, 1, 1), V(1, -1, 1));
        }

        /// <summary>
        /// Builds a tyre-shaped ring around the X axis. radius is the distance to the tube centre,
        /// depth is the tube's radial half-size and axle is its half-width along X.
        /// </summary>
        internal void Torus(Assembly a, Surface s, Vector3 center, float radius,
            float axle, float depth, int rings, int sides)
        {
            MeshBuilder m = Mesh(a, s);
            int first = m.V.Count;
            for (int ring = 0; ring <= rings; ring++)
                for (int side = 0; side <= sides; side++)
                {
                    float u = ring * MathF.Tau / rings, v = side * MathF.Tau / sides;
                    // The outermost point lies at radius+depth. The wheel routines pass
                    // wheelRadius−rim with depth rim, so the tyre reaches exactly wheelRadius and
                    // touches the ground.
                    float y = radius + MathF.Cos(v) * depth;
                    // u sweeps around the axle in the YZ plane and v sweeps around the tube's
                    // cross-section. sin(v)×axle sets the width independently of depth, giving an
                    // elliptical section.
                    m.Vertex(center + new Vector3(MathF.Sin(v) * axle, MathF.Cos(u) * y, MathF.Sin(u) * y),
                        new((float)ring / rings, (float)side / sides));
                }
            for (int ring = 0; ring < rings; ring++)
                for (int side = 0; side < sides; side++)
                {
                    int i = first + ring * (sides + 1) + side;
                    // Both loops include their end value, so the seam row and column are
                    // duplicated. That lets UVs run to 1 without wrapping.
                    m.Quad(i, i + sides + 1, i + sides + 2, i + 1);
                }
        }

        /// <summary>
        /// Builds a flat annulus of thickness depth at lateral position x, made of notched segments
        /// with flat faces.
        /// </summary>
        internal void RingDisc(Assembly a, Surface s, float x, float outer, float inner,
            float depth, int segments)
        {
            // Places a point at the given x on a circle in the YZ plane, using the same angle
            // convention as Torus.
            static Vector3 V(float xx, float radius, float angle)
                => new(xx, MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            MeshBuilder m = Mesh(a, s);
            for (int i = 0; i < segments; i++)
            {
                float a1 = i * MathF.Tau / segments, a2 = (i + 1) * MathF.Tau / segments;
                // Every third outer vertex is pulled in to 95.8% of outer, which notches the edge.
                // With 48 segments, vertices 0, 3, … 45 are pulled in, giving 16 notches.
                float o1 = i % 3 == 0 ? outer * .958f : outer;
                float o2 = (i + 1) % 3 == 0 ? outer * .958f : outer;
                float x1 = x - depth * .5f, x2 = x + depth * .5f;
                // Each segment adds four faces: the +X face, the −X face, the outer edge and the
                // inner edge. All are separate Faces, so edges stay sharp.
                m.Face(V(x2, inner, a1), V(x2, o1, a1), V(x2, o2, a2), V(x2, inner, a2));
                m.Face(V(x1, inner, a1), V(x1, inner, a2), V(x1, o2, a2), V(x1, o1, a1));
                m.Face(V(x1, o1, a1), V(x1, o2, a2), V(x2, o2, a2), V(x2, o1, a1));
                m.Face(V(x1, inner, a1), V(x2, inner, a1), V(x2, inner, a2), V(x1, inner, a2));
            }
        }

        /// <summary>
        /// Builds a helix of short tubes between start and end. The axis must not be parallel to X,
        /// because up comes from crossing it with UnitX.
        /// </summary>
        internal void Spring(Assembly a, Surface s, Vector3 start, Vector3 end,
            float radius, float wire, int turns)
        {
            Vector3 axis = Vector3.Normalize(end - start);
            Vector3 up = Vector3.Normalize(Vector3.Cross(axis, Vector3.UnitX));
            Vector3 right = Vector3.Cross(axis, up);
            // Each turn has 14 straight segments. For example, seven turns give 98 five-sided
            // tubes.
            int segments = turns * 14;
            // The first point matches the helix at t=0 (angle 0, offset up×radius), so the first
            // segment joins it cleanly.
            Vector3 previous = start + up * radius;
            for (int i = 1; i <= segments; i++)
            {
                float t = i / (float)segments;
                float angle = t * turns * MathF.Tau;
                Vector3 current = Vector3.Lerp(start, end, t) +
                    (up * MathF.Cos(angle) + right * MathF.Sin(angle)) * radius;
                // Each segment is a separate capped tube, so consecutive segments overlap at their
                // joints rather than sharing vertices.
                Tube(a, s, previous, current, wire, 5);
                previous = current;
            }
        }

        /// <summary>
        /// Approximates an ellipsoid by lofting rings along Z. radius gives the semi-axes in X, Y
        /// and Z.
        /// </summary>
        internal void Ellipsoid(Assembly a, Surface s, Vector3 center, Vector3 radius, int slices, int rings)
        {
            Section[] sections = new Section[rings + 1];
            for (int i = 0; i <= rings; i++)
            {
                // y runs from −1 to 1 along Z. With rings=8 it steps by 0.25, for nine sections.
                float t = i / (float)rings, y = t * 2f - 1f;
                // The 0.001 floor makes the end rings about 0.032 of full size rather than zero,
                // so the end caps and first quads keep nonzero area.
                float ring = MathF.Sqrt(MathF.Max(.001f, 1f - y * y));
                // Sections carry the centre's Y and Z directly. The X position is applied through
                // Loft's offset because Section has no X.
                sections[i] = new(center.Z + y * radius.Z, center.Y, radius.X * ring, radius.Y * ring);
            }
            Loft(a, s, sections, slices, new(center.X, 0f, 0f));
        }

        /// <summary>
        /// Builds a strip along a circular arc around an X-direction axis through center, between
        /// the angles from and to, with an inner copy so it shows from both sides.
        /// </summary>
        internal void ArcStrip(Assembly a, Surface s, Vector3 center, float radius,
            float width, float from, float to, int slices)
        {
            MeshBuilder m = Mesh(a, s);
            Vector3 Inner(int vertex)
            {
                Vector3 p = m.V[vertex];
                Vector3 normal = new(0f, p.Y - center.Y, p.Z - center.Z);
                // Moves the vertex 4 mm toward the arc's axis. Only Y and Z are used, so the copy
                // stays in the same lateral position.
                return p - Vector3.Normalize(normal) * .004f;
            }
            int first = m.V.Count;
            for (int i = 0; i <= slices; i++)
                for (int side = -1; side <= 1; side += 2)
                {
                    // angle 0 points straight up (+Y) and positive angles swing toward +Z. The
                    // Cruiser front fender's span of −1.28 to 1.37 rad therefore starts behind the
                    // axle and wraps over the top to the front.
                    float t = i / (float)slices, angle = from + (to - from) * t;
                    // The half-width tapers to 0.65×width at both ends and reaches the full width
                    // at the middle of the arc.
                    float offset = width * (.65f + .35f * MathF.Sin(t * MathF.PI));
                    m.Vertex(center + new Vector3(side * offset, MathF.Cos(angle) * radius, MathF.Sin(angle) * radius),
                        new((side + 1) * .5f, t));
                }
            for (int i = 0; i < slices; i++)
            {
                int o = first + i * 2;
                // Two vertices per slice (left then right), so o+2 and o+3 are the next slice's
                // pair.
                m.Quad(o, o + 2, o + 3, o + 1);
            }
            // Six indices per quad; the copy loop mirrors the one in Fairing, with reversed
            // winding and an inward shift.
            int faceCount = slices * 6;
            int start = m.T.Count - faceCount;
            for (int i = start; i < start + faceCount; i += 3)
                m.Triangle(m.Vertex(Inner(m.T[i])), m.Vertex(Inner(m.T[i + 2])), m.Vertex(Inner(m.T[i + 1])));
        }

        /// <summary>
        /// Builds a fixed single-sided curved screen. Its shape ignores the model's dimensions and
        /// depends only on the constants below.
        /// </summary>
        internal void Windscreen(Assembly a, Surface s)
        {
            MeshBuilder m = Mesh(a, s);
            int first = m.V.Count;
            // 9×17 = 153 vertices and 8×16 = 128 quads.
            const int rings = 8, columns = 16;
            for (int r = 0; r <= rings; r++)
                for (int c = 0; c <= columns; c++)
                {
                    float t = r / (float)rings, u = c / (float)columns * 2f - 1f;
                    // The half-width narrows from 0.178 at the bottom edge to 0.178×0.57 ≈ 0.101
                    // at the top.
                    float width = .178f * (1f - .43f * t);
                    float x = u * width;
                    // The centre column (u=0) sits 14 mm higher than the edges, giving a slight
                    // crown.
                    float y = .969f + t * .18f + .014f * (1f - u * u);
                    // The screen leans back 0.25 over its height, and its edges sweep back a
                    // further 0.079 relative to the centre.
                    float z = .57f - t * .25f - .079f * u * u;
                    m.Vertex(new Vector3(x, y, z), new(c / (float)columns, t));
                }
            for (int r = 0; r < rings; r++)
                for (int c = 0; c < columns; c++)
                {
                    int i = first + r * (columns + 1) + c;
                    m.Quad(i, i + 1, i + columns + 2, i + columns + 1);
                }
        }
    }

    /// <summary>
    /// Builds the cruiser's body, frame, engine and steering geometry around the given axles and
    /// pivot. hip is the seat height from Create.
    /// </summary>
    private static void Cruiser(Builder b, Vector3 front, Vector3 rear, Vector3 steering, float hip)
    {
        // These are only aliases of Body used for readability; everything except forks goes into
        // Body buckets.
        const Assembly paint = Assembly.Body, steel = Assembly.Body, chrome = Assembly.Body;
        const Assembly forks = Assembly.Steering;
        // Long solo saddle and fender stay behind/below the mounted rider.
        b.Loft(paint, Surface.Rubber,
            new Section[] { new(-.62f,hip-.04f,.073f,.021f), new(-.51f,hip-.068f,.142f,.036f),
                new(-.36f,hip-.088f,.154f,.034f), new(-.24f,hip-.090f,.133f,.027f),
                new(-.17f,hip-.094f,.077f,.017f) }, 24);
        b.Loft(paint, Surface.Rubber,
            new Section[] { new(-.83f,.791f,.051f,.016f), new(-.71f,.788f,.090f,.025f),
                new(-.59f,.779f,.076f,.022f) }, 20);
        // Long flowing tank ahead of the rider's knees.
        b.Loft(paint, Surface.Paint, new Section[] { new(-.19f,.704f,.077f,.047f), new(-.06f,.746f,.133f,.106f),
            new(.12f,.780f,.178f,.142f), new(.28f,.782f,.180f,.134f), new(.41f,.749f,.118f,.078f),
            new(.46f,.712f,.054f,.026f) }, 28);
        b.Cylinder(steel, Surface.Brushed, new(0,.927f,.16f), new(0,.918f,.16f), .037f, 24);
        b.Loft(chrome, Surface.Brushed, new Section[]{new(-.13f,.756f,.012f,.006f),new(.04f,.9f,.017f,.009f),
            new(.2f,.926f,.019f,.008f),new(.34f,.873f,.014f,.006f)}, 10);
        // The front fender belongs to Steering so it turns with the bars, while the rear fender
        // stays on the body.
        b.ArcStrip(forks, Surface.Paint, front, .373f, .083f, -1.28f, 1.37f, 32);
        b.ArcStrip(paint, Surface.Paint, rear, .393f, .139f, -1.48f, 1.06f, 36);
        for (int side = -1; side <= 1; side += 2)
        {
            // Pressed-steel frame tubes.
            b.Tube(chrome, Surface.Dark, new(side*.110f,.75f,-.32f), new(side*.12f,.36f,-.27f), .022f);
            b.Tube(chrome, Surface.Dark, new(side*.12f,.36f,-.27f), new(side*.11f,.35f,.28f), .022f);
            b.Tube(chrome, Surface.Dark, new(side*.11f,.35f,.28f), new(side*.09f,.91f,.35f), .022f);
            b.Tube(chrome, Surface.Dark, new(side*.09f,.91f,.35f), new(side*.11f,.75f,-.32f), .024f);
            // Main rails run under the long seat to the large rear tyre.
            b.Tube(chrome, Surface.Brushed, new(side*.13f,.43f,-.30f), rear + new Vector3(side*.12f,0,0), .026f);
            b.Tube(chrome, Surface.Dark, new(side*.11f,.72f,-.45f), rear + new Vector3(side*.105f,0,0), .020f);
            // Exposed raked lowered suspension.
            Vector3 pivot = rear + new Vector3(side*.150f,.050f,.10f), top = new(side*.150f,.725f,-.56f);
            // The shock body runs from near the rear axle up to the frame, and the spring covers
            // 20% to 86% of that length.
            b.Cylinder(chrome, Surface.Brushed, pivot, top, .022f, 12);
            b.Spring(chrome, Surface.Brushed, Vector3.Lerp(pivot,top,.20f), Vector3.Lerp(pivot,top,.86f), .033f, .006f, 7);
            b.Tube(chrome, Surface.Brushed, new(side*.115f,.362f,.040f), new(side*.285f,.362f,.040f), .020f);
            b.Loft(chrome, Surface.Dark, new Section[]{new(-.05f,.365f,.040f,.008f),new(.035f,.365f,.066f,.009f),
                new(.135f,.365f,.062f,.009f),new(.180f,.365f,.039f,.006f)}, 12,
                new Vector3(side*.252f,0,0));
            // Fork legs run from the front axle to the steering pivot at ±0.095 lateral. Their
            // geometry therefore follows the front axle when wheelbase or wheelRadius change.
            Vector3 lower = front + new Vector3(side*.095f,0,0), upper = steering + new Vector3(side*.095f,0,0);
            // The lower, thicker leg covers 48% of the fork length, and the thinner upper tube the
            // rest.
            Vector3 crown = Vector3.Lerp(lower, upper, .48f);
            b.Cylinder(forks, Surface.Brushed, lower, crown, .034f, 16);
            b.Cylinder(forks, Surface.Brushed, crown, upper, .022f, 16);
            // A wider dark sleeve covers the top tenth of the lower leg below the crown.
            b.Cylinder(forks, Surface.Dark, Vector3.Lerp(lower, crown, .90f), crown, .038f, 12);
            // Matches the grip contact used in Create.
            Vector3 grip = new(side*.36f,1.12f,.10f);
            b.Tube(forks, Surface.Brushed, new(side*.05f,1.025f,.38f), new(side*.08f,1.16f,.385f), .014f);
            b.Tube(forks, Surface.Brushed, new(side*.08f,1.16f,.385f), new(side*.25f,1.16f,.23f), .014f);
            b.Tube(forks, Surface.Brushed, new(side*.25f,1.16f,.23f), grip, .014f);
            // The rubber grip is 0.112 long, centred on the grip point.
            b.Cylinder(forks, Surface.Rubber, grip-new Vector3(side*.056f,0,0), grip+new Vector3(side*.056f,0,0), .021f, 14);
            b.Tube(forks, Surface.Brushed, grip+new Vector3(-side*.043f,0,.028f), grip+new Vector3(side*.044f,0,.034f), .007f, 10);
            b.Tube(forks, Surface.Brushed, grip+new Vector3(-side*.025f,.017f,.017f), new(side*.29f,1.24f,.12f), .009f, 10);
            b.Ellipsoid(forks, Surface.Brushed, new(side*.305f,1.252f,.125f), new(.051f,.036f,.019f), 16, 8);
            b.Cylinder(forks, Surface.Light, new(side*.160f,.963f,.47f), new(side*.160f,.963f,.49f), .017f, 12);
        }
        // Lowered Victory Vegas V-twin, raised on its frame cradle and mid-forward
        // so the rider can sit flat over it instead of against bare metal.
        b.Cylinder(steel, Surface.Metal, new(-.132f,.48f,-.01f), new(.132f,.48f,-.01f), .129f, 28);
        b.Cylinder(steel, Surface.Brushed, new(-.148f,.48f,-.01f), new(-.136f,.48f,-.01f), .112f, 28);
        b.Cylinder(steel, Surface.Brushed, new(.137f,.48f,-.01f), new(.163f,.48f,-.01f), .112f, 28);
        for (int side = -1; side <= 1; side += 2)
        {
            // Diagonal cast cylinder bank rising to the parallel barrels.
            Vector3 pivot = new(0,.515f,-.01f), top = new(0,.740f,side*.105f-.01f);
            Vector3 axis = Vector3.Normalize(top - pivot);
            b.TaperedTube(steel, Surface.Dark, pivot, top, .077f, .073f, 12);
            for (int f = 0; f < 8; f++)
            {
                // Eight fins sit at 17% to 80% of each bank (0.17 + 7×0.09), each 12 mm thick
                // along the bank's axis.
                Vector3 c = Vector3.Lerp(pivot, top, .17f + f * .09f);
                b.Cylinder(steel, Surface.Brushed, c - axis * .006f, c + axis * .006f, .092f, 16);
            }
            b.Cylinder(steel, Surface.Brushed, top - axis * .01f, top + axis * .022f, .084f, 16);
            b.Tube(steel, Surface.Brushed, new(.128f,.66f,side*.105f-.01f), new(.145f,.49f,side*.12f-.01f), .008f, 8);
        }
        b.Cylinder(steel, Surface.Brushed, new(.115f,.600f,0), new(.205f,.600f,0), .085f, 24);
        b.Cylinder(steel, Surface.Dark, new(.208f,.600f,0), new(.213f,.600f,0), .071f, 24);
        // Twin exhaust pipes running back past the rear axle.
        for (int side = 0; side < 2; side++)
        {
            // Both pipes sit on the +X side, offset laterally by 0.025 and vertically by 0.1.
            float sy = .295f + side * .100f, sx = .180f + side * .025f;
            b.Tube(chrome, Surface.Brushed, new(.093f,.69f,side == 0 ? .11f : -.115f), new(sx,.49f,side == 0 ? .24f : -.23f), .025f, 14);
            b.Tube(chrome, Surface.Brushed, new(sx,.49f,side == 0 ? .24f : -.23f), new(sx,sy,-.180f), .028f, 14);
            b.Tube(chrome, Surface.Brushed, new(sx,sy,-.180f), new(sx,sy,-.45f), .030f, 14);
            // The silencer overlaps the previous pipe segment, starting at −0.43 where that
            // segment ends at −0.45, so there is no gap.
            b.Cylinder(chrome, Surface.Brushed, new(sx,sy,-.43f), new(sx,sy,-.95f), .041f, 18);
            b.Cylinder(chrome, Surface.Dark, new(sx,sy,-.952f), new(sx,sy,-.962f), .029f, 18);
        }
        // Headlight nacelle and raised gauge.
        b.Cylinder(forks, Surface.Brushed, new(0,1.002f,.42f), new(0,1.002f,.566f), .094f, 28);
        b.Cylinder(forks, Surface.Dark, new(0,1.002f,.568f), new(0,1.002f,.578f), .083f, 28);
        b.Cylinder(forks, Surface.Light, new(0,1.002f,.579f), new(0,1.002f,.584f), .077f, 28);
        b.Cylinder(forks, Surface.Brushed, new(0,1.050f,.335f), new(0,1.072f,.335f), .041f, 20);
        b.Cylinder(forks, Surface.Dark, new(0,1.073f,.335f), new(0,1.077f,.335f), .035f, 20);
        // Tail light disc at the back of the rear fender, on the Body assembly.
        b.Cylinder(chrome, Surface.TailLight, new(0,.530f,-1.167f), new(0,.530f,-1.18f), .037f, 20);
        b.Tube(chrome, Surface.Brushed, new(-.045f,.492f,-1.139f), new(.045f,.492f,-1.139f), .009f, 8);
        // Small boxes placed relative to the axles, so they follow the wheels when wheelbase or
        // wheelRadius change.
        b.Box(forks, Surface.Brushed, front + new Vector3(.06f,.11f,-.048f), new(.025f,.060f,.054f));
        b.Box(paint, Surface.Brushed, rear + new Vector3(.1f,.09f,-.04f), new(.025f,.05f,.045f));
    }

    /// <summary>
    /// Builds one cruiser wheel around the origin. The rear is wider and has an extra disc on the
    /// −X side.
    /// </summary>
    private static void CruiserWheel(Builder b, Assembly assembly, bool front, float radius)
    {
        float width = front ? .052f : .089f, rim = front ? .056f : .071f;
        // The tyre band spans from radius−2×rim up to radius, and tyreCentre lies half a rim
        // inside the tyre's centre circle. For the front (rim 0.056), that is radius−0.084.
        float tyreCentre = radius - rim * 1.5f;
        b.Torus(assembly, Surface.Rubber, Vector3.Zero, radius - rim, width, rim, 64, 16);
        // Chrome rim bead and spoked hand-laced wheel, not a solid proxy mesh.
        b.Torus(assembly, Surface.Brushed, Vector3.Zero, tyreCentre, width*.72f, .018f, 64, 10);
        b.Cylinder(assembly, Surface.Brushed, new(-width*.78f,0,0), new(width*.78f,0,0), .048f, 24);
        for (int i = 0; i < 40; i++)
        {
            // Even and odd spokes alternate. Each starts at the opposite side of the hub from its
            // rim end, and its hub end is rotated ±0.26 rad, so the spokes cross.
            float angle = i*MathF.Tau/40, drawn = angle + ((i & 1) == 0 ? .26f : -.26f);
            float hx = (i & 1) == 0 ? width*.48f : -width*.48f;
            b.Tube(assembly, Surface.Brushed, new(-hx,MathF.Cos(drawn)*.036f,MathF.Sin(drawn)*.036f),
                new(hx,MathF.Cos(angle)*tyreCentre,MathF.Sin(angle)*tyreCentre), .0033f, 5);
        }
        // The ring's outer radius is 0.143 at the front and 0.119 at the rear, mounted just inside
        // the +X tyre face.
        b.RingDisc(assembly, Surface.Brushed, width*.9f, front ? .143f : .119f, .074f, .006f, 44);
        b.RingDisc(assembly, Surface.Metal, width*.9f, .074f, .035f, .006f, 24);
        if (!front) b.RingDisc(assembly, Surface.Metal, -width*.91f, .114f, .066f, .006f, 32);
    }

    /// <summary>
    /// Builds the enduro's body and steering geometry. hip is the seat height, so the saddle and
    /// tail lofts follow it.
    /// </summary>
    private static void Enduro(Builder b, Vector3 front, Vector3 rear, Vector3 steering, float hip)
    {
        const Surface s = Surface.Paint;
        const Assembly forks = Assembly.Steering;
        // Enduro bodywork is kept low over the lowered chassis: just seat
        // height above the yoke, not a roofed protrusion similar to a road
        // deck. The flank panels are outboard of the frame and swingarm. A tall
        // two-level tank butts up against the saddle, filling the empty channel
        // between the seat and bodywork. High sidepanels and winged rear fairing
        // form the classic enclosing silhouette.
        b.Loft(Assembly.Body, Surface.Rubber, new Section[]{new(-.72f,hip-.100f,.061f,.017f),new(-.58f,hip-.084f,.087f,.027f),new(-.33f,hip-.082f,.088f,.029f),new(-.10f,hip-.075f,.076f,.026f),new(.08f,hip-.086f,.065f,.016f)},16);
        b.Loft(Assembly.Body, Surface.Paint, new Section[]{new(-.87f,hip-.140f,.033f,.012f),new(-.75f,hip-.110f,.074f,.019f),
            new(-.50f,hip-.118f,.102f,.036f),new(-.26f,hip-.155f,.094f,.044f),new(-.05f,hip-.190f,.069f,.031f)},12);
        b.Loft(Assembly.Body, s, new Section[]{new(-.10f,.790f,.072f,.090f),new(.04f,.824f,.112f,.123f),
            new(.20f,.847f,.128f,.134f),new(.35f,.858f,.085f,.076f),new(.40f,.830f,.045f,.040f)},16);
        b.Cylinder(Assembly.Body, Surface.Dark, new(0,.986f,.200f), new(0,.971f,.200f), .035f, 18); // filler cap
        // Panels sweep downward and close the space below the rider's leg, while
        // their inner mouldings do not cross the rear tyre or swingarm.
        for (int side = -1; side <= 1; side += 2)
        {
            // Each side has three panels: a front flank, a rear side panel and an accent inset.
            // Each is thickened outward, away from the centreline.
            b.Panel(Assembly.Body, s, new[] { new Vector3(side*.120f,.870f,.040f), new Vector3(side*.165f,.900f,.330f),
                new Vector3(side*.180f,.780f,.390f), new Vector3(side*.160f,.660f,.220f), new Vector3(side*.100f,.680f,-.020f) }, new Vector3(side*.011f,0,0));
            b.Panel(Assembly.Body, s, new[] { new Vector3(side*.098f,.790f,-.600f), new Vector3(side*.101f,.800f,-.260f),
                new Vector3(side*.093f,.610f,-.120f), new Vector3(side*.082f,.590f,-.430f), new Vector3(side*.074f,.690f,-.630f) }, new Vector3(side*.010f,0,0));
            b.Panel(Assembly.Body, Surface.Accent, new[] { new Vector3(side*.109f,.745f,-.550f), new Vector3(side*.112f,.760f,-.330f),
                new Vector3(side*.104f,.650f,-.250f), new Vector3(side*.097f,.635f,-.460f) }, new Vector3(side*.002f,0,0));
            // These five tubes per side form the frame: a closed loop plus a rear rail that ends
            // at the loop's lower corner.
            b.Tube(Assembly.Body, Surface.Metal, new(side*.073f,.810f,-.520f), new(side*.120f,.600f,.04f), .018f, 10);
            b.Tube(Assembly.Body, Surface.Metal, new(side*.120f,.600f,.04f), new(side*.090f,.910f,.31f), .021f, 10);
            b.Tube(Assembly.Body, Surface.Metal, new(side*.090f,.910f,.31f), new(side*.087f,.420f,.200f), .018f, 10);
            b.Tube(Assembly.Body, Surface.Metal, new(side*.087f,.420f,.200f), new(side*.120f,.380f,-.12f), .018f, 10);
            b.Tube(Assembly.Body, Surface.Metal, new(side*.120f,.380f,-.12f), new(side*.120f,.600f,.04f), .021f, 10);
            // The swingarm tapers from 0.030 at the frame to 0.022 at the rear axle and is offset
            // 0.085 per side.
            b.TaperedTube(Assembly.Body, Surface.Brushed, new(side*.130f,.430f,-.15f), rear+new Vector3(side*.085f,0,0), .030f, .022f, 6);
            // Raised enduro exhaust with a proud end can beside the rear wheel.
            b.Tube(Assembly.Body, Surface.Metal, new(side*.210f,.390f,-.200f), new(side*.130f,.390f,-.200f), .023f, 10);
            b.Box(Assembly.Body, Surface.Dark, new(side*.22f,.391f,-.200f), new(.120f,.022f,.085f));
            // The top of the fork is nudged down 0.04 and forward 0.025 from the pivot. The crown
            // sits at 57% of the leg.
            Vector3 lower = front + new Vector3(side*.105f,0,0), upper = steering + new Vector3(side*.095f,-.04f,.025f);
            Vector3 crown = Vector3.Lerp(lower, upper, .57f);
            b.Cylinder(forks, Surface.Brushed, lower, crown, .027f, 12);
            b.Cylinder(forks, Surface.Accent, crown, upper, .032f, 12);
            b.Cylinder(forks, Surface.Dark, Vector3.Lerp(lower, crown, .86f), crown, .036f, 12);
            // Matches the enduro grip contact used in Create.
            Vector3 grip = new(side*.37f,1.18f,.27f);
            b.Tube(forks, Surface.Dark, new(side*.045f,1.055f,.415f), new(side*.045f,1.190f,.405f), .014f, 10);
            b.Tube(forks, Surface.Brushed, new(side*.080f,1.190f,.405f), new(side*.250f,1.195f,.330f), .013f, 10);
            b.Tube(forks, Surface.Brushed, new(side*.250f,1.195f,.330f), grip, .013f, 10);
            b.Cylinder(forks, Surface.Rubber, grip-new Vector3(side*.055f,0,0), grip+new Vector3(side*.055f,0,0), .020f, 12);
            b.Tube(forks, Surface.Metal, grip+new Vector3(-side*.035f,-.003f,.027f), grip+new Vector3(side*.043f,-.004f,.036f), .007f, 10);
            // Side plates are bolted well outboard of the damper fork, clear of
            // the wheel closure and clear of the narrowly spaced yoke tubes.
            b.Panel(forks, Surface.Paint, new[] { grip+new Vector3(-side*.070f,-.021f,.077f), grip+new Vector3(side*.067f,-.013f,.080f),
                grip+new Vector3(side*.083f,.044f,.063f), grip+new Vector3(-side*.060f,.054f,.067f) }, new Vector3(0,0,.012f));
        }
        // Rear shock visible behind the low swingarm line.
        b.Tube(Assembly.Body, Surface.Accent, new(0,.510f,-.220f), new(0,.810f,-.400f), .027f, 10);
        b.Spring(Assembly.Body, Surface.Brushed, new(0,.520f,-.220f), new(0,.780f,-.370f), .035f, .008f, 8);
        // The shared engine routine, in its smaller enduro variant.
        Engine(b, true);
        // Upright road-style fairing and fork triple clamp.
        b.Loft(forks, Surface.Paint, new Section[]{new(.48f,1.014f,.083f,.13f),new(.515f,1.02f,.104f,.14f),new(.545f,1.018f,.094f,.11f)}, 12);
        b.Panel(forks, Surface.Dark, new[]{new Vector3(-.067f,.951f,.551f), new Vector3(.067f,.951f,.551f), new Vector3(.065f,1.084f,.551f), new Vector3(-.065f,1.084f,.551f)}, new Vector3(0,0,.007f));
        b.Panel(forks, Surface.Light, new[]{new Vector3(-.052f,.972f,.560f), new Vector3(.052f,.972f,.560f), new Vector3(.048f,1.069f,.560f), new Vector3(-.048f,1.069f,.560f)}, new Vector3(0,0,.003f));
        // A long low Steering loft over the front wheel, from Z 0.37 to 1.01.
        b.Loft(forks, Surface.Paint, new Section[]{new(.37f,.846f,.050f,.017f),new(.55f,.865f,.087f,.020f),new(.77f,.837f,.093f,.020f),new(.97f,.790f,.058f,.013f),new(1.010f,.781f,.024f,.006f)}, 12);
        // The silencer loft is offset 0.15 to the right. Its last ring at Z −0.39, height 0.704,
        // meets the end of the header tube built below.
        b.Loft(Assembly.Body, Surface.Brushed, new Section[]{new(-.78f,.739f,.045f,.044f),new(-.63f,.727f,.060f,.059f),new(-.39f,.704f,.057f,.055f)}, 12, new(.15f,0,0));
        b.Cylinder(Assembly.Body, Surface.Dark, new(.15f,.739f,-.787f), new(.15f,.739f,-.802f), .027f, 12);
        b.Tube(Assembly.Body, Surface.Brushed, new(.092f,.510f,.220f), new(.160f,.460f,.110f), .023f, 10);
        b.Tube(Assembly.Body, Surface.Brushed, new(.160f,.460f,.110f), new(.17f,.53f,-.15f), .025f, 10);
        b.Tube(Assembly.Body, Surface.Brushed, new(.17f,.53f,-.15f), new(.15f,.70f,-.39f), .027f, 10);
        // The tail light box's height follows hip, so it moves with the seat.
        b.Box(Assembly.Body, Surface.TailLight, new(0,hip-.120f,-.877f), new(.078f,.025f,.012f));
        b.Tube(Assembly.Steering, Surface.Dark, new(-.100f,1.190f,.405f), new(.100f,1.190f,.405f), .018f, 10);
        b.Box(Assembly.Steering, Surface.Dark, new(0,1.218f,.430f), new(.090f,.036f,.040f));
        // Small accent box placed relative to the front axle; its rear counterpart follows the
        // rear axle.
        b.Box(Assembly.Steering, Surface.Accent, front + new Vector3(.045f,.113f,-.053f), new(.021f,.06f,.052f));
        b.Box(Assembly.Body, Surface.Accent, rear + new Vector3(.061f,.087f,-.043f), new(.021f,.052f,.045f));
    }

    /// <summary>
    /// Builds the sport body, fairings, swingarm and steering geometry. hip sets the saddle height.
    /// </summary>
    private static void Sport(Builder b, Vector3 front, Vector3 rear, Vector3 steering, float hip)
    {
        const Surface s = Surface.Paint;
        // A sculpted tank relaxes to a long, broad seat instead of ended as a
        // rectangular nose. The broad seat stops short of the rear tyre so a
        // flat belly-pan line does not float above the swingarm.
        b.Loft(Assembly.Body, Surface.Paint, new Section[]{new(-.15f,.765f,.065f,.029f),new(-.08f,.826f,.128f,.124f),new(.04f,.848f,.166f,.151f),
            new(.21f,.836f,.176f,.134f),new(.34f,.799f,.131f,.094f),new(.38f,.755f,.072f,.045f)}, 24);
        // A brushed disc on top of the tank, with a smaller dark disc just above it.
        b.Cylinder(Assembly.Body, Surface.Brushed, new(0,1.003f,.105f), new(0,.994f,.105f), .036f, 24);
        b.Cylinder(Assembly.Body, Surface.Dark, new(0,1.009f,.105f), new(0,1.004f,.105f), .023f, 20);
        b.Loft(Assembly.Body, Surface.Rubber, new Section[]{new(-.53f,hip-.065f,.066f,.018f),new(-.45f,hip-.066f,.119f,.027f),new(-.30f,hip-.073f,.116f,.025f),new(-.17f,hip-.085f,.078f,.018f)}, 20);
        b.Loft(Assembly.Body, s, new Section[]{new(-.83f,.868f,.019f,.011f),new(-.74f,.875f,.089f,.033f),new(-.64f,.852f,.117f,.047f),new(-.56f,.801f,.113f,.036f),new(-.54f,.775f,.096f,.019f)}, 16);
        b.Loft(Assembly.Body, Surface.Dark, new Section[]{new(-.80f,.848f,.026f,.008f),new(-.65f,.791f,.106f,.020f),new(-.54f,.731f,.091f,.018f)}, 12);
        // True sportbike proportions: long one-piece seat/tail, compact
        // speed-triple-style cowl, squared lower faired nose, and a tall
        // two-level sports tank. The high rear cowl is muted dark, leaving only
        // a narrow red tail tip.
        b.Loft(Assembly.Body, s, new Section[]{new(-.78f,.901f,.032f,.008f),new(-.70f,.900f,.075f,.018f),new(-.61f,.855f,.084f,.013f)}, 16);
        // Broad upper nose loft from Z 0.26 to 0.85. It is on Body, so it does not turn with the
        // bars.
        b.Loft(Assembly.Body, Surface.Paint, new Section[]{new(.26f,.870f,.190f,.044f),new(.43f,.890f,.252f,.098f),new(.64f,.886f,.245f,.095f),
            new(.78f,.884f,.208f,.065f),new(.85f,.855f,.153f,.025f)}, 20);
        for (int side = -1; side <= 1; side += 2) {
            // Raised shallow fairing lowers toward the nose.
            b.Fairing(Assembly.Body, Surface.Paint, side, new[]{new Section(-.15f,.390f,.135f,.120f),new(.02f,.48f,.175f,.23f),
                new(.23f,.58f,.218f,.29f),new(.43f,.638f,.259f,.264f),new(.61f,.737f,.239f,.141f),new(.72f,.822f,.212f,.055f)});
            // Sculpted black engine sections under the tank edge.
            b.Panel(Assembly.Body, Surface.Dark, new[]{new Vector3(side*.229f,.689f,.180f), new Vector3(side*.258f,.734f,.400f),
                new Vector3(side*.265f,.790f,.500f), new Vector3(side*.244f,.827f,.300f), new Vector3(side*.215f,.779f,.140f)}, new Vector3(side*.002f,0,0));
            // Small dark cowl/graphic bands, enough to read as fairing panels
            // without a tank-side rectangle.
            b.Panel(Assembly.Body, Surface.Dark, new[]{new Vector3(side*.055f,.853f,.853f), new Vector3(side*.160f,.871f,.837f),
                new Vector3(side*.178f,.897f,.815f), new Vector3(side*.069f,.882f,.859f)}, new Vector3(0,0,.004f));
            b.Panel(Assembly.Body, Surface.Light, new[]{new Vector3(side*.085f,.914f,.833f), new Vector3(side*.185f,.916f,.795f),
                new Vector3(side*.187f,.931f,.788f), new Vector3(side*.080f,.930f,.836f)}, new Vector3(0,0,.004f));
            // Dark rear glazing is flush in the sculpted dark cowl, rather than
            // a paint-masked sliver sitting proud of the surrounding paint.
            b.Panel(Assembly.Body, Surface.Dark, new[]{new Vector3(side*.215f,.782f,.580f), new Vector3(side*.355f,.773f,.480f),
                new Vector3(side*.345f,.756f,.430f), new Vector3(side*.235f,.753f,.510f)}, new Vector3(0,.012f,0));
            // Two tapered frame rails per side meet at (±0.123, 0.54, −0.21).
            b.TaperedTube(Assembly.Body, Surface.Metal, new(side*.139f,.790f,.270f), new(side*.123f,.540f,-.210f), .031f, .038f, 6);
            b.TaperedTube(Assembly.Body, Surface.Metal, new(side*.123f,.540f,-.210f), new(side*.078f,.810f,-.590f), .022f, .017f, 6);
            // Recessed side access plates stay between main-frame rails and
            // swingarm, rather than plating over the engine/rear wheel.
            b.Panel(Assembly.Body, Surface.Brushed, new[]{new Vector3(side*.152f,.500f,-.210f), new Vector3(side*.183f,.380f,-.400f),
                new Vector3(side*.155f,.365f,-.440f), new Vector3(side*.131f,.410f,-.250f)}, new Vector3(side*.012f,0,0));
            b.Cylinder(Assembly.Body, Surface.Brushed, new(side*.150f,.355f,-.370f), new(side*.270f,.355f,-.370f), .013f, 12);
            // The fork tops sit slightly below and ahead of the pivot, and the crown is at 53% of
            // the leg.
            Vector3 lower = front + new Vector3(side*.092f,0,0), upper = steering + new Vector3(side*.093f,-.018f,.025f);
            Vector3 crown = Vector3.Lerp(lower, upper, .53f);
            b.Cylinder(Assembly.Steering, Surface.Brushed, lower, crown, .026f, 12);
            b.Cylinder(Assembly.Steering, Surface.Accent, crown, upper, .031f, 12);
            // Matches the sport grip contact used in Create.
            Vector3 grip = new(side*.32f,.930f,.34f);
            b.Tube(Assembly.Steering, Surface.Dark, new(side*.093f,.927f,.420f), new(side*.160f,.947f,.380f), .014f, 10);
            b.Tube(Assembly.Steering, Surface.Dark, new(side*.160f,.947f,.380f), grip, .014f, 10);
            b.Cylinder(Assembly.Steering, Surface.Rubber, grip-new Vector3(side*.057f,0,0), grip+new Vector3(side*.057f,0,0), .020f, 16);
            b.Tube(Assembly.Steering, Surface.Brushed, grip+new Vector3(-side*.028f,.003f,.035f), grip+new Vector3(side*.058f,.002f,.038f), .006f, 10);
            // A body-mounted stalk ending in an ellipsoid with a brushed panel on its back face.
            // It stays fixed when the bars turn.
            b.Tube(Assembly.Body, Surface.Dark, new(side*.205f,.980f,.40f), new(side*.360f,1.046f,.330f), .009f, 10);
            b.Ellipsoid(Assembly.Body, Surface.Dark, new(side*.375f,1.052f,.33f), new(.055f,.026f,.032f), 12, 6);
            b.Panel(Assembly.Body, Surface.Brushed, new[]{new Vector3(side*.335f,1.034f,.301f), new Vector3(side*.407f,1.034f,.301f),new Vector3(side*.413f,1.069f,.301f),new Vector3(side*.342f,1.069f,.301f)}, new Vector3(0,0,-.002f));
        }
        // Belly loft under the engine, running from Z −0.15 to 0.43.
        b.Loft(Assembly.Body, Surface.Paint, new Section[]{new(-.15f,.300f,.134f,.038f),new(.06f,.290f,.166f,.041f),new(.34f,.340f,.180f,.053f),new(.43f,.400f,.151f,.032f)}, 16);
        b.Windscreen(Assembly.Body, Surface.Glass);
        b.ArcStrip(Assembly.Steering, Surface.Paint, front, .375f, .096f, -1.03f, 1.00f, 22);
        // The swingarm is asymmetric: the right arm is brushed and thicker (0.042 to 0.030), the
        // left is metal and thinner.
        b.TaperedTube(Assembly.Body, Surface.Brushed, new(.13f,.450f,-.200f), rear+new Vector3(.1f,0,0), .042f, .030f, 8);
        b.TaperedTube(Assembly.Body, Surface.Metal, new(-.13f,.450f,-.200f), rear+new Vector3(-.09f,0,0), .027f, .022f, 8);
        b.Tube(Assembly.Body, Surface.Accent, new(0,.580f,-.200f), new(0,.690f,-.420f), .023f, 10);
        b.Spring(Assembly.Body, Surface.Brushed, new(0,.575f,-.200f), new(0,.690f,-.400f), .031f, .007f, 6);
        // The shared engine routine, in its larger sport variant, which adds a second rear
        // cylinder.
        Engine(b, false);
        // Silencer loft offset 0.125 to the right, capped by the dark disc at its rear end.
        b.Loft(Assembly.Body, Surface.Brushed, new Section[]{new(-.45f,.276f,.066f,.043f),new(-.27f,.280f,.091f,.058f),new(-.12f,.310f,.075f,.050f)}, 12, new(.125f,0,0));
        b.Cylinder(Assembly.Body, Surface.Dark, new(.125f,.281f,-.460f), new(.125f,.281f,-.472f), .034f, 12);
        // The tail light panel is thickened toward −Z, facing rearward.
        b.Panel(Assembly.Body, Surface.TailLight, new[]{new Vector3(-.042f,.864f,-.817f), new Vector3(.042f,.864f,-.817f),
            new Vector3(.036f,.877f,-.817f), new Vector3(-.036f,.877f,-.817f)}, new Vector3(0,0,-.004f));
        b.Box(Assembly.Steering, Surface.Dark, new(0,.980f,.320f), new(.117f,.057f,.030f));
        // Mirrored accent boxes on both sides of the front axle; they ride with the steering.
        b.Box(Assembly.Steering, Surface.Accent, front + new Vector3(.061f,.113f,-.053f), new(.027f,.064f,.055f));
        b.Box(Assembly.Steering, Surface.Accent, front + new Vector3(-.061f,.113f,-.053f), new(.027f,.064f,.055f));
        b.Box(Assembly.Body, Surface.Accent, rear + new Vector3(.092f,.087f,-.043f), new(.025f,.052f,.045f));
    }

    /// <summary>
    /// Adds an engine block to the Body assembly, shared by Sport and Enduro. The flag shrinks the
    /// crankcase and cylinder and drops the second cylinder.
    /// </summary>
    private static void Engine(Builder b, bool enduro)
    {
        // Crankcase with side covers.
        float barrel = enduro ? .105f : .130f;
        // The crankcase is a cylinder across X at height 0.49, with radius 0.105 (enduro) or 0.130
        // (sport). The side covers scale from that radius.
        b.Cylinder(Assembly.Body, Surface.Metal, new(-.113f,.49f,-.065f), new(.113f,.49f,-.065f), barrel, 24);
        b.Cylinder(Assembly.Body, Surface.Brushed, new(-.127f,.49f,-.065f), new(-.117f,.49f,-.065f), barrel*.83f, 20);
        b.Cylinder(Assembly.Body, Surface.Metal, new(.117f,.49f,-.065f), new(.135f,.49f,-.065f), barrel*.88f, 20);
        // Finned cylinder rising from the crankcase.
        Vector3 pivot = new(0, .530f, .040f), head = new(0, enduro?.710f:.720f, enduro?.120f:.200f);
        b.TaperedTube(Assembly.Body, Surface.Dark, pivot, head, enduro?.090f:.116f, enduro?.070f:.096f, 8);
        // Five fin boxes sit at 0, 20, 40, 60 and 80% of the way from pivot to head, so no fin is
        // placed at the head itself.
        for (int i = 0; i < 5; i++)
        {
            Vector3 fin = Vector3.Lerp(pivot, head, i / 5f);
            b.Box(Assembly.Body, Surface.Metal, fin, new(enduro?.19f:.22f, .013f, enduro?.085f:.1f));
        }
        if (!enduro)
            b.TaperedTube(Assembly.Body, Surface.Dark, new(0,.55f,-.045f), new(0,.71f,-.14f), .1f, .078f, 8);
        // Radiator and its slats.
        b.Box(Assembly.Body, Surface.Dark, new(0,.716f,.31f), new(.19f,.19f,.035f));
        // Seven slats step 24 mm apart, from height 0.643 to 0.787, just ahead of the radiator
        // box.
        for (int i = 0; i < 7; i++)
            b.Box(Assembly.Body, Surface.Metal, new(0,.643f+i*.024f,.332f), new(.174f,.006f,.005f));
        // Sprocket and chain runs towards the rear wheel.
        b.Cylinder(Assembly.Body, Surface.Dark, new(-.13f,.43f,-.2f), new(-.15f,.43f,-.2f), .065f, 20);
        b.Tube(Assembly.Body, Surface.Dark, new(-.15f,.487f,-.2f), new(-.087f,.386f,-.71f), .009f, 10);
        b.Tube(Assembly.Body, Surface.Dark, new(-.15f,.374f,-.2f), new(-.087f,.289f,-.71f), .009f, 10);
        b.Box(Assembly.Body, Surface.Dark, new(0,.35f,enduro?.020f:.040f), new(enduro?.19f:.22f,.028f,.24f));
    }

    /// <summary>
    /// Builds one Sport or Enduro wheel around the origin, with the axle along X.
    /// </summary>
    private static void Wheel(Builder b, Assembly assembly, bool enduro, bool front, float radius)
    {
        // The tyre half-width is 0.041/0.059 for enduro front/rear and 0.060/0.094 for road
        // front/rear.
        float width = enduro ? (front ? .041f : .059f) : (front ? .060f : .094f);
        float rim = enduro ? .061f : .064f;
        // The outer edge of the tyre reaches exactly radius, because the torus centre is
        // radius−rim and its depth is rim.
        b.Torus(assembly, Surface.Rubber, Vector3.Zero, radius - rim, width, rim, 64, 16);
        // This is the rim circle, half a rim depth inside the tyre's centre circle; the spokes end
        // on it.
        float rimCenter = radius - rim*1.5f;
        b.Torus(assembly, enduro ? Surface.Brushed : Surface.Dark, Vector3.Zero, rimCenter, width*.7f, .016f, 64, 8);
        b.Cylinder(assembly, Surface.Metal, new(-width*.83f,0,0), new(width*.83f,0,0), enduro?.044f:.058f, 20);
        if (enduro)
        {
            // Radial spokes cross the full rim/tyre throat.
            for (int i = 0; i < 32; i++)
            {
                float angle = i*MathF.Tau/32;
                // Even spokes end on the +X side of the rim and odd spokes on the −X side.
                Vector3 end = new(width*.5f*MathF.Sign(((i&1)==0)?1:-1), MathF.Cos(angle)*rimCenter, MathF.Sin(angle)*rimCenter);
                float drawn = angle + ((i&1)==0 ? .30f : -.30f);
                // The hub end is on the opposite side to the rim end and rotated ±0.30 rad, so
                // neighbouring spokes cross.
                Vector3 hub = new(-end.X, MathF.Cos(drawn)*.033f, MathF.Sin(drawn)*.033f);
                b.Tube(assembly, Surface.Brushed, hub, end, .0025f, 5);
            }
            // Raised staggered tread blocks.
            for (int row = -1; row <= 1; row++)
                for (int i = 0; i < 36; i++)
                {
                    float angle = (i + (row==0?.5f:0))*MathF.Tau/36;
                    Vector3 center = new(row*width*.67f, MathF.Cos(angle)*(radius-.004f), MathF.Sin(angle)*(radius-.004f));
                    // Rotating about X by the block's angle turns its thin 0.018 Y dimension to
                    // point radially, so each block sits flat on the tread.
                    b.Box(assembly, Surface.Rubber, center, new(width*.57f,.018f,.029f), Quaternion.CreateFromAxisAngle(Vector3.UnitX, angle));
                }
        }
        else
        {
            // Slotted mags on road-legal wheels; hard dark sidewall ring.
            for (int i = 0; i < 6; i++)
            {
                float angle = i*MathF.Tau/6;
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each of the six spokes is a pair, one per side, running from the hub out to
                    // the rim circle. The outer end is twisted 0.18 rad ahead of the inner end.
                    Vector3 inner = new(side*.016f,MathF.Cos(angle)*.045f,MathF.Sin(angle)*.045f);
                    Vector3 outer = new(side*.025f,MathF.Cos(angle+.18f)*(radius-rim*1.5f),
                        MathF.Sin(angle+.18f)*(radius-rim*1.5f));
                    b.TaperedTube(assembly, Surface.Dark, inner, outer, .016f, .011f, 6);
                }
            }
            // A thin dark ring just inside the tyre's outer edge.
            b.Torus(assembly, Surface.Dark, new(0,0,0), radius-.003f, .004f, .003f, 64, 4);
        }
        // The disc plane sits at 88% of the tyre half-width, on either side.
        float face = width*.88f;
        b.RingDisc(assembly, Surface.Brushed, face, front ? .146f : .118f,.076f,.006f,48);
        b.RingDisc(assembly, Surface.Metal, face, .076f,.037f,.007f,24);
        // Road front wheels get a matching disc on the −X side. The rear of both styles instead
        // gets a smaller metal ring there.
        if (!enduro && front) b.RingDisc(assembly, Surface.Brushed, -face, .146f,.076f,.006f,48);
        if (!front) b.RingDisc(assembly, Surface.Metal, -face, .113f,.075f,.006f,32);
    }
}
