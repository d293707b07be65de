using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering
{
    /// <summary>
    /// The rider's hand, pushed out along the gust. Two parts: a cloth sleeve tapering
    /// toward its cut edge, with its gold hem and red wrist-lining; and a skin hand with a
    /// thumb, four fingers and a gold ring on one of them.
    /// </summary>
    static class RiderArm
    {
        // The extension follows the gust: 70 ms to arrive, held until 160 ms, then back
        // inside by 400 ms, eased with a smoothstep.
        const float ThrustSeconds = 0.07f;
        const float HoldUntil = 0.16f;
        const float GoneBy = 0.40f;

        public const float GlowSeconds = 0.25f;

        /// <summary>How far the cuff edge sits back from the hand.</summary>
        const float SleeveLength = 1.0f;

        /// <summary>How far behind the eye the palm reference point sits, and the scale of
        /// the palm's offset above the hand's tip.</summary>
        const float PalmHeight = 0.10f;

        static readonly Color Skin = new Color(194, 142, 106), Fingertip = new Color(202, 134, 108),
                              Nail = new Color(222, 178, 160), Cloth = new Color(34, 44, 96),
                              Lining = new Color(120, 26, 40);

        /// <summary>
        /// The phase shifts with y (y × 5), so the ruffle lobes twist along the sleeve.
        /// </summary>
        static Ring SleeveRing(float y, float r, Color c, float fold = 0) =>
            new Ring(new Vector3(0, y, 0), Vector3.UnitX, Vector3.UnitZ, r, r, c, fold, y * 5);

        /// <summary>
        /// 0 at rest, 1 with the arm at full length, given the time since the gust began.
        /// </summary>
        public static float Reach(float sinceGust)
        {
            // This is a linear ramp before easing. For example, at 0.035 s a is 0.5, and at 0.28 s
            // a = 1 - 0.12 / 0.24 = 0.5.
            float a = sinceGust < ThrustSeconds ? sinceGust / ThrustSeconds
                    : sinceGust < HoldUntil ? 1
                    : sinceGust < GoneBy ? 1 - (sinceGust - HoldUntil) / (GoneBy - HoldUntil) : 0;
            // Smoothstep eases both ends. For example, a = 0.25 gives 0.0625 × 2.5 ≈ 0.156.
            return a * a * (3 - 2 * a);
        }

        /// <summary>
        /// Where the hand is and how it is turned: resting low beside the head on its own
        /// side, sweeping to the aim point in front as it thrusts.
        /// </summary>
        public static (Vector3 Tip, Vector3 Forward, Vector3 Up) Pose(Vector3 eye, Vector3 look, float reach)
        {
            // When look is parallel to world up, the cross product is zero, so look is expected
            // not to be vertical.
            var right = Vector3.Normalize(Vector3.Cross(look, Vector3.Up));
            // right is perpendicular to look, so up has look's length. The offsets below are in
            // world units only for a unit-length look.
            var up    = Vector3.Cross(right, look);
            var rest  = eye + right * 0.34f - up * 0.60f + look * 0.15f;
            var aim   = eye + right * 0.24f - up * 0.24f + look * 0.9f;
            // A reach of 0 gives the rest point and 1 gives the aim point.
            var tip   = Vector3.Lerp(rest, aim, reach);

            // Forward runs from a fixed point behind the shoulder to the tip; the hand's up
            // is the view's up with its forward part removed.
            var palm  = eye + right * 0.25f - up * 0.38f - look * PalmHeight;
            var fwd   = Vector3.Normalize(tip - palm);
            // This removes up's component along fwd, so the result is perpendicular to fwd.
            var bak   = Vector3.Normalize(up - fwd * Vector3.Dot(up, fwd));
            return (tip, fwd, bak);
        }

        /// <summary>The middle of the palm: a little above the hand's tip along its up axis.</summary>
        public static Vector3 Palm(Vector3 eye, Vector3 look, float reach)
        {
            var (tip, _, bak) = Pose(eye, look, reach);
            // PalmHeight × 0.55 places the palm centre 0.055 up from the tip.
            return tip + bak * PalmHeight * 0.55f;
        }

        public static Matrix HandWorld(Vector3 eye, Vector3 look, float reach)
        {
            var (tip, fwd, bak) = Pose(eye, look, reach);
            return Matrix.CreateWorld(tip, fwd, bak);
        }

        /// <summary>The sleeve's frame: set back from the hand along its forward axis by the
        /// sleeve's length, turned so the sleeve's +Y runs along the arm.</summary>
        public static Matrix SleeveWorld(Vector3 eye, Vector3 look, float reach)
        {
            var (tip, fwd, bak) = Pose(eye, look, reach);
            // Rotating -90° about X first takes the sleeve's +Y to -Z, which CreateWorld maps onto
            // fwd, so the tube runs along the arm. Because the origin is set SleeveLength back and
            // SleeveLength is 1.0, the cuff at y = 1 lands on the hand's tip.
            return Matrix.CreateRotationX(-MathF.PI / 2) * Matrix.CreateWorld(tip - fwd * SleeveLength, fwd, bak);
        }

        /// <summary>
        /// The sleeve in its own object space: a tube along +Y from its open end at the
        /// origin to the cuff at 1.
        /// </summary>
        public static MeshBuilder Sleeve()
        {
            var mb = new MeshBuilder();
            Color gold = Palette.Of(Surface.Gold);

            // Pairs of rings at the same y with different colours make zero-length bands, which
            // give a hard colour edge. Loft steps past such coincident rings when it takes
            // normals.
            Loft(mb, 16,
            [
                // The cloth, ruffled along its length.
                SleeveRing(0.00f, 0.066f, Cloth),
                SleeveRing(0.30f, 0.060f, Cloth, 0.05f),
                SleeveRing(0.60f, 0.054f, Cloth, 0.07f),
                SleeveRing(0.80f, 0.054f, Cloth, 0.06f),
                SleeveRing(0.91f, 0.057f, Cloth, 0.03f),
                // The hem: gold bands with a strip of cloth between them, each colour change
                // given its own ring so the colours do not blend.
                SleeveRing(0.925f, 0.058f, Cloth),
                SleeveRing(0.925f, 0.058f, gold),
                SleeveRing(0.930f, 0.0615f, gold),
                SleeveRing(0.942f, 0.0615f, gold),
                SleeveRing(0.946f, 0.0595f, gold),
                SleeveRing(0.946f, 0.0595f, Cloth),
                SleeveRing(0.952f, 0.0595f, Cloth),
                SleeveRing(0.952f, 0.0595f, gold),
                SleeveRing(0.956f, 0.061f, gold),
                SleeveRing(0.990f, 0.064f, gold),
                SleeveRing(0.997f, 0.0635f, gold),
                SleeveRing(1.00f, 0.059f, gold)
            ]);

            // The wrist-lining, drawn facing inward, closing the cuff's open end.
            Loft(mb, 16,
            [
                SleeveRing(1.000f, 0.059f, Lining),
                SleeveRing(0.970f, 0.050f, Lining),
                SleeveRing(0.940f, 0.000f, Lining)
            ],
            inward: true);

            return mb;
        }

        /// <summary>
        /// The hand: a palm with a thumb set off it, four fingers, and a ring on one of
        /// them. In the hand's own coordinates (y = along the palm toward the fingers,
        /// x = across it, z = its thickness).
        /// </summary>
        public static MeshBuilder Hand()
        {
            var mb = new MeshBuilder();

            // The palm body as a tapered loft, closed off at the knuckle end.
            Ring P(float y, float rx, float rz) => new Ring(new Vector3(0, y, 0),
                Vector3.UnitX, Vector3.UnitZ, rx, rz, Skin);
            // The zero-radius last ring closes the knuckle end.
            Loft(mb, 16,
            [
                P(-0.035f, 0.031f, 0.025f), P( 0.000f, 0.034f, 0.022f), P( 0.035f, 0.042f, 0.020f),
                P( 0.075f, 0.047f, 0.018f), P( 0.094f, 0.046f, 0.016f), P( 0.103f, 0.038f, 0.012f),
                new Ring(new Vector3(0, 0.107f, 0), Vector3.UnitX, Vector3.UnitZ, 0, 0, Skin)
            ]);

            // The four fingers: base positions across the knuckles, splay angles, lengths
            // and radii.
            float[] bx = [ -0.031f, -0.0105f, 0.0105f, 0.030f ];
            float[] splay = [ -0.20f, -0.05f, 0.10f, 0.26f ];
            float[] length = [ 0.078f, 0.088f, 0.082f, 0.064f ];
            float[] radius = [ 0.0102f, 0.0106f, 0.0099f, 0.0084f ];
            // The first-segment bend grows across the hand: 0.12, 0.17, 0.22 and 0.27 rad. Only
            // finger 2 gets the ring.
            for (int f = 0; f < 4; f++)
                Digit(mb, new Vector3(bx[f], 0.09f, 0), new Vector3(MathF.Sin(splay[f]), MathF.Cos(splay[f]), 0), Vector3.UnitZ,
                    [ length[f] * 0.46f, length[f] * 0.31f, length[f] * 0.23f ], radius[f],
                    [ 0.12f + 0.05f * f, 0.24f, 0.16f ],
                    f == 2);

            // The thumb: set low on the palm and turned across it, its root widened into a
            // mound so it sits on the palm's surface.
            Digit(mb, new Vector3(-0.02f, 0.014f, -0.004f), Vector3.Normalize(new Vector3(-0.8f, 0.6f, -0.3f)),
                Vector3.Normalize(new Vector3(-0.45f, 0, 1.0f)),
                [ 0.040f, 0.030f, 0.025f ], 0.0152f, [ 0.18f, 0.28f, 0.20f ], false, 0.022f);

            return mb;
        }

        /// <summary>A finger as a chain of bent segments lofted around its axis, with a
        /// rounded tip and a nail, and optionally a ring on its first segment. Returns the
        /// position of the last segment's end.</summary>
        static Vector3 Digit(MeshBuilder mb, Vector3 root, Vector3 dir, Vector3 back,
            float[] lengths, float r, float[] bends, bool ring, float mound = 0)
        {
            Ring At(Vector3 q, Vector3 s, float rr, Color col)
            {
                var x = Vector3.Normalize(Vector3.Cross(s, back));
                return new Ring(q, x, Vector3.Normalize(Vector3.Cross(Vector3.Cross(s, back), s)), rr, rr * 0.88f, col);
            }

            var side = Vector3.Normalize(Vector3.Cross(dir, back));
            // This re-derives back so that side, dir and back are mutually perpendicular.
            back = Vector3.Cross(side, dir);

            // taper[i + 1] is read for every segment, so lengths may hold at most three entries.
            // bends must be at least as long as lengths.
            float[] taper = [ 1.0f, 0.90f, 0.80f, 0.76f ];
            var rs = new List<Ring>();
            rs.Add(At(root, dir, mound > 0 ? mound : r,  Skin));
            var e = root; var d = dir; Vector3 nailC = default, nailD = default;
            for (int i = 0; i < lengths.Length; i++)
            {
                // Each segment first turns about side by its bend, so the first segment bends away
                // from dir too.
                d = Vector3.Normalize(Vector3.Transform(d, Matrix.CreateFromAxisAngle(side, -bends[i])));
                back = Vector3.Normalize(Vector3.Cross(side, d));
                float r0 = r * taper[i], r1 = r * taper[i + 1];
                var tip = e + d * lengths[i];
                var col = i == lengths.Length - 1 ? Fingertip : Skin;
                // The mid-segment ring is thinner (×0.94) and the joint ring wider (×1.04), which
                // gives each knuckle a slight bulge.
                rs.Add(At(e + d * lengths[i] * 0.5f, d, (r0 + r1) / 2 * 0.94f, col));
                if (i < lengths.Length - 1) rs.Add(At(tip, d, r1 * 1.04f, col));
                else
                {
                    nailC = e + d * lengths[i] * 0.62f; nailD = d;
                    // The rounded cap: a quarter circle of rings closing on the axis at the tip.
                    for (int n = 0; n <= 4; n++)
                    {
                        // p runs 0 to π/2. The first cap ring sits r1 back from the tip at full
                        // radius. The last sits on the tip with cos(π/2), about 4e-8, which is
                        // below Loft's 1e-5 threshold and so is treated as a closed point.
                        float p = n * (MathF.PI / 2) / 4;
                        rs.Add(At(tip - d * r1 * (1 - MathF.Sin(p)), d, r1 * MathF.Cos(p), Fingertip));
                    }
                }
                if (ring && i == 0) Band(mb, e + d * lengths[i] * 0.55f, d, back, (r0 + r1) / 2 * 0.94f);
                e = tip;
            }
            Loft(mb, 10, rs);

            // The nail uses the last taper radius, 0.76 r, which matches the final segment's r1
            // when there are three segments.
            NailOn(mb, nailC, nailD, back, r * taper[taper.Length - 1], lengths[lengths.Length - 1]);
            return e;
        }

        /// <summary>
        /// The nail: a flat oval fan of triangles laid just proud of the fingertip's
        /// surface, with normals following the fingertip's curve across it.
        /// </summary>
        static void NailOn(MeshBuilder mb, Vector3 center, Vector3 d, Vector3 back, float r, float length)
        {
            Color nc = Nail;
            var side = Vector3.Normalize(Vector3.Cross(d, back));
            // rz = 0.88 r matches the flattening At gives a finger's rings, so the nail follows
            // the same ellipse. halfW stays under r, so the square root is taken of a positive
            // value.
            float rz = r * 0.88f, halfW = r * 0.55f, halfL = length * 0.30f;
            // u runs across the nail, v along it; each point sits on the fingertip's
            // elliptical cross-section, lifted 0.0006 off it.
            Vector3 Point(float u, float v)
            {
                float w = u * halfW;
                return center + side * w + d * (v * halfL)
                     + back * (rz * MathF.Sqrt(MathF.Max(0f, 1f - w * w / (r * r))) + 0.0006f);
            }
            Vector3 Normal(float u) => Vector3.Normalize(side * u * halfW / r + back);
            var c = Point(0, 0);
            for (int k = 0; k < NailSegments; k++)
            {
                float a0 = k * (MathF.PI * 2) / NailSegments, a1 = (k + 1) * (MathF.PI * 2) / NailSegments;
                // The fan's centre normal is the plain back axis. The rim normals tilt sideways
                // with u.
                mb.Tri(c, Point(MathF.Cos(a0), MathF.Sin(a0)), Point(MathF.Cos(a1), MathF.Sin(a1)),
                    back, Normal(MathF.Cos(a0)), Normal(MathF.Cos(a1)), nc);
            }
        }

        const int NailSegments = 12;

        static void Band(MeshBuilder mb, Vector3 c, Vector3 d, Vector3 back, float r)
        {
            Color gold = Palette.Of(Surface.Gold);
            var x = Vector3.Normalize(Vector3.Cross(d, back));
            var z = Vector3.Cross(x, d);
            Ring B(float t, float rr) => new Ring(c + d * t, x, z, rr, rr * 0.90f, gold);
            // The band is 0.007 wide and swells to 1.14 times the finger's radius at its middle.
            Loft(mb, 10, [ B(-0.0035f, r * 1.02f), B(-0.002f, r * 1.14f), B(0.002f, r * 1.14f), B(0.0035f, r * 1.02f) ]);
        }

        readonly record struct Ring(Vector3 C, Vector3 X, Vector3 Z, float Rx, float Rz, Color Color, float Fold = 0, float Phase = 0);

        /// <summary>Lofts a tube through the rings, each ring's outline ruffled by its fold
        /// in the ring's own frame. Normals come from the cross product of the ring's
        /// tangent and the direction between the nearest distinct neighbouring rings,
        /// turned to face away from the ring's centre; a ring of zero radius takes the
        /// chain's own direction. <paramref name="inward"/> flips all normals.</summary>
        static void Loft(MeshBuilder mb, int segs, IReadOnlyList<Ring> rings, bool inward = false)
        {
            int n = rings.Count;
            var pts = new Vector3[n, segs];
            for (int i = 0; i < n; i++)
            {
                var R = rings[i];
                for (int s = 0; s < segs; s++)
                {
                    float a = s * (MathF.PI * 2) / segs;
                    // Five lobes around the ring. For example, a fold of 0.05 varies the radius by
                    // ±5%.
                    float mod = 1 + R.Fold * MathF.Sin(5 * a + R.Phase);
                    pts[i, s] = R.C + R.X * MathF.Cos(a) * R.Rx * mod + R.Z * MathF.Sin(a) * R.Rz * mod;
                }
            }
            var nrm = new Vector3[n, segs];
            for (int i = 0; i < n; i++)
            {
                for (int s = 0; s < segs; s++)
                {
                    Ring R = rings[i];
                    Vector3 nh;
                    if (R.Rx < 1e-5f)
                        nh = R.C - rings[i == 0 ? 1 : i - 1].C; // the chain's own local tip direction
                    else
                    {
                        var q0 = pts[i, (s + 1) % segs] - pts[i, (s + segs - 1) % segs];
                        // Step past neighbours that coincide with this point, in both directions.
                        int left = i, right = i;
                        while (left > 0 && Vector3.DistanceSquared(pts[left, s], pts[i, s]) < 1e-10f) left--;
                        while (right < n - 1 && Vector3.DistanceSquared(pts[right, s], pts[i, s]) < 1e-10f) right++;
                        nh = Vector3.Cross(q0, pts[right, s] - pts[left, s]);
                        // This flips the normal to face away from the ring's centre, whichever way
                        // the ring winds.
                        if (Vector3.Dot(nh, pts[i, s] - R.C) < 0) nh = -nh;
                    }
                    nrm[i, s] = Vector3.Normalize(nh) * (inward ? -1 : 1);
                }
            }
            // n rings make n - 1 bands of quads. Each quad blends the colours of its two rings.
            for (int i = 0; i < n - 1; i++)
                for (int s = 0; s < segs; s++)
                {
                    int s1 = (s + 1) % segs;
                    mb.SmoothQuad(pts[i, s], pts[i, s1], pts[i + 1, s1], pts[i + 1, s],
                        nrm[i, s], nrm[i, s1], nrm[i + 1, s1], nrm[i + 1, s], rings[i].Color, rings[i].Color, rings[i + 1].Color, rings[i + 1].Color);
                }
        }
    }
}
