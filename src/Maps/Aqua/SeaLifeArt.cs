using UnityEngine;

namespace MiraVia.Maps.Aqua;

/// <summary>
/// Procedural sprites for the sea creatures: the colour fish, the dolphin, the turtle,
/// the manta, the jelly, and the white silhouettes of the angler, squid, shark, whale,
/// gulper and serpent.
/// </summary>
internal static class SeaLifeArt
{
    private static readonly Color Ink = Rgb(16, 24, 32);

    /// <summary>
    /// Channels are given as 0..255; alpha stays a 0..1 float.
    /// </summary>
    private static Color Rgb(int r, int g, int b, float a = 1f) => new(r / 255f, g / 255f, b / 255f, a);

    private static float R(int seed, int i) => AquaArt.Hash01(seed, i, 571);

    /// <summary>
    /// This is an approximate signed distance: negative inside, zero on the rim, scaled by the
    /// smaller radius. It is exact only for circles. For rx 2, ry 1, the point (4, 0) from the
    /// centre gives 1, not the true 2, so offsets from it shrink along the long axis.
    /// </summary>
    private static float Ellipse(Vector2 p, Vector2 c, float rx, float ry)
    {
        var x = (p.x - c.x) / rx;
        var y = (p.y - c.y) / ry;
        return (Mathf.Sqrt(x * x + y * y) - 1f) * Mathf.Min(rx, ry);
    }

    private static float SegD(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // The 1e-6 floor keeps a zero-length segment from dividing by zero; t is then 0 and the
        // distance is to a.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return (p - (a + ab * t)).magnitude;
    }

    private static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        var d1 = Edge(p, a, b);
        var d2 = Edge(p, b, c);
        var d3 = Edge(p, c, a);
        var neg = d1 < 0f || d2 < 0f || d3 < 0f;
        var pos = d1 > 0f || d2 > 0f || d3 > 0f;
        var d = Mathf.Min(SegD(p, a, b), Mathf.Min(SegD(p, b, c), SegD(p, c, a)));
        // The point is outside only when it lies on both sides of some edges. When all edge signs
        // agree, or are zero, it is inside and the distance is negated, so either winding of a, b,
        // c works.
        return neg && pos ? d : -d;
    }

    /// <summary>
    /// This is twice the signed area of a, b, p; its sign tells which side of the line from a to b
    /// the point is on.
    /// </summary>
    private static float Edge(Vector2 p, Vector2 a, Vector2 b) =>
        (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);

    /// <summary>
    /// The five colour fish, inked and flat. The neon is long and thin, the puffer round
    /// and finned above and below.
    /// </summary>
    public static ArtImage ColorFish(int kind)
    {
        var c = new ArtCanvas(1.9f, 1.3f, 56f, 0.5f, 0.5f);
        // This wraps any int, negatives too, into 0..4; -1 becomes 4, the pufferfish.
        kind = ((kind % 5) + 5) % 5; // 0 neon, 1 clownfish, 2 tang, 3 koi, 4 pufferfish
        var len = kind == 0 ? 0.78f : 0.62f;                          // the neon is a sliver
        var tall = kind == 0 ? 0.2f : kind == 4 ? 0.42f : 0.34f;      // the puffer is a ball
        c.Shape(new Vector2(-0.95f, -0.65f), new Vector2(0.95f, 0.65f), p =>
        {
            var body = Ellipse(p, new Vector2(0.05f, 0f), len, tall);
            // the tail: a wedge flaring out behind the body
            var tx = p.x + len - 0.05f;
            var tail = Mathf.Max(Mathf.Abs(p.y) - (0.06f - tx * 0.85f), Mathf.Max(tx - 0.04f, -tx - 0.3f));
            // Non-puffer fins are 9, far enough outside that they never win the Min.
            var fins = kind == 4
                ? Mathf.Min(Tri(p, new Vector2(-0.2f, 0.3f), new Vector2(0.25f, 0.35f),
                     new Vector2(-0.35f, 0.62f)),
                     Tri(p, new Vector2(-0.2f, -0.3f), new Vector2(0.25f, -0.35f),
                     new Vector2(-0.35f, -0.62f)))
                : 9f;
            // Min of distances joins shapes. Elsewhere Max intersects them, and Max with a negated
            // distance cuts one shape out of another.
            return Mathf.Min(Mathf.Min(body, tail), fins);
        }, (p, d) =>
        {
            switch (kind)
            {
                case 0: // tetra: pale belly shading to a blue back
                {
                    // The value is 0.45 on the midline, 1 from about y 0.18 and 0 below y -0.15.
                    var back = Mathf.Clamp01(p.y / 0.2f * 0.6f + 0.45f);
                    return Color.Lerp(Rgb(214, 228, 236), Rgb(70, 112, 160), back);
                }
                case 1: // clownfish: yellow with one white band
                {
                    var col = Rgb(255, 222, 54);
                    if (p.x < -0.5f && p.x > -0.62f) col = Color.white;
                    return col;
                }
                case 2: // royal tang: royal blue and ink-black with a yellow tail
                {
                    var col = Rgb(40, 96, 214);
                    if (p.x < -0.6f) col = Rgb(255, 214, 40);
                    else if (Mathf.Abs(p.y - 0.08f - Mathf.Sin(p.x * 3f) * 0.06f) < 0.05f
                        && p.x > -0.45f && p.x < 0.45f) col = Rgb(16, 20, 40);
                    return col;
                }
                case 3: // koi: orange with three white bands rimmed dark
                {
                    var col = Rgb(255, 120, 30);
                    foreach (var bx in new[] { 0.32f, -0.05f, -0.45f })
                    {
                        var spot = Mathf.Abs(p.x - bx - p.y * 0.15f);
                        if (spot < 0.07f) col = Color.white;
                        else if (spot < 0.1f) col = Rgb(20, 20, 20);
                    }
                    return col;
                }
                default: // pufferfish: cream spikes, banded body
                {
                    // Dark bands repeat every 1/4.2, about 0.24 in x, each about 0.076 wide.
                    var band = Mathf.Repeat(p.x * 4.2f, 1f) < 0.32f;
                    var col = Rgb(226, 230, 210);
                    if (band) col = Rgb(30, 34, 40);
                    return col;
                }
            }
        });
        // The eye follows len and tall, so it moves with each kind. The pupil is drawn after the
        // white and sits 2% of len further forward.
        c.Disc(new Vector2(len * 0.62f, tall * 0.25f), 0.065f, Color.white);
        c.Disc(new Vector2(len * 0.64f, tall * 0.25f), 0.035f, Rgb(10, 10, 10));
        c.Outline(Ink, 1.2f);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>
    /// The dolphin: slate back, pale belly, a beak, dorsal and pectoral fins, flukes.
    /// </summary>
    public static ArtImage Dolphin()
    {
        var c = new ArtCanvas(4.4f, 2f, 40f, 0.5f, 0.5f);
        var top = Rgb(96, 128, 152);
        var belly = Rgb(214, 226, 232);
        c.Shape(new Vector2(-2.2f, -1f), new Vector2(2.2f, 1f), p =>
        {
            // The vertical radius shrinks toward the beak, from 0.49 at x -1.45 to 0.34 at x 1.65,
            // so the body is deepest behind.
            var body = Ellipse(p, new Vector2(0.1f, 0f), 1.55f, 0.42f - 0.05f * p.x);
            // The beak wedge is centred on y -0.1 and runs from x 1.4 to 1.98, its half-width
            // narrowing by 0.14 per unit forward.
            var beak = Mathf.Max(Mathf.Abs(p.y + 0.1f) - (0.13f - (p.x - 1.45f) * 0.14f),
                Mathf.Max(p.x - 1.98f, 1.4f - p.x));
            var snout = Ellipse(p, new Vector2(1.2f, 0.06f), 0.52f, 0.34f);
            var fin = Tri(p, new Vector2(-0.25f, 0.3f), new Vector2(0.3f, 0.33f), new Vector2(-0.55f, 0.78f));
            var fin2 = Tri(p, new Vector2(0.35f, -0.25f), new Vector2(0.7f, -0.3f), new Vector2(0.1f, -0.68f));
            var tail = Mathf.Max(Mathf.Abs(p.y) - (0.08f + (p.x + 1.9f) * 0.22f),
                Mathf.Max(p.x + 0.8f, -p.x - 1.95f));
            var flukes = Tri(p, new Vector2(-1.7f, 0f), new Vector2(-2.15f, 0.42f),
                new Vector2(-2.15f, -0.42f));
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(snout, body), beak), Mathf.Min(fin, fin2)),
                Mathf.Min(flukes, tail));
        }, (p, d) =>
        {
            // Where the sine is zero, the blend runs from belly at y -0.12 to back at y 0.13; the
            // sine shifts that band by up to 0.06.
            var up = Mathf.Clamp01((p.y + 0.12f + 0.06f * Mathf.Sin(p.x * 2f)) * 4f);
            return Color.Lerp(belly, top, up);
        });
        c.Disc(new Vector2(1.3f, 0.07f), 0.06f, Rgb(16, 20, 26));
        c.Outline(Ink, 1.4f);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>
    /// The sea turtle: a patterned shell (Voronoi cells for the plates), a small green
    /// head and two flippers.
    /// </summary>
    public static ArtImage Turtle()
    {
        var c = new ArtCanvas(3.4f, 2.2f, 40f, 0.5f, 0.5f);
        var shell = Rgb(110, 128, 66);
        var skin = Rgb(150, 160, 100);
        c.Shape(new Vector2(-1.7f, -1.1f), new Vector2(1.7f, 1.1f), p =>
        {
            // head and flippers, behind the shell
            var head = Ellipse(p, new Vector2(1.3f, 0.02f), 0.38f, 0.24f);
            var foreF = Tri(p, new Vector2(0.4f, -0.1f), new Vector2(0.9f, -0.2f), new Vector2(-0.2f, -1f));
            var hindF = Tri(p, new Vector2(-0.6f, -0.15f), new Vector2(-0.95f, -0.2f), new Vector2(-1.35f, -0.62f));
            return Mathf.Min(head, Mathf.Min(foreF, hindF));
        }, (p, d) => skin);
        c.Shape(new Vector2(-1.3f, -0.4f), new Vector2(1.2f, 0.85f), p =>
        {
            // Max with the half-plane keeps only y ≥ -0.2, flattening the shell's underside.
            var shellD = Mathf.Max(Ellipse(p, new Vector2(-0.05f, -0.15f), 1.15f, 0.92f), -p.y - 0.2f);
            return shellD;
        }, (p, d) =>
        {
            // the tortoiseshell cells, each a shade of its own
            var cell = AquaArt.Voronoi(p.x, p.y, 0.42f, 0.6f, 11);
            var col = Color.Lerp(shell, Rgb(160, 140, 74), 0.5f * AquaArt.Hash01(cell.Ix, cell.Iy, 12));
            if (cell.F2 - cell.F1 < 0.05f) col = Rgb(60, 66, 34); // the seam between plates
            return col;
        });
        c.Disc(new Vector2(1.45f, 0.08f), 0.05f, Rgb(10, 10, 10));
        c.Outline(Ink, 1.4f);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>
    /// The manta: a diamond of wings with two horns and a thin tail, dark in the middle
    /// and paling toward the rim.
    /// </summary>
    public static ArtImage Manta()
    {
        var c = new ArtCanvas(6f, 3.4f, 28f, 0.5f, 0.5f);
        var top = Rgb(40, 54, 70);
        var rim = Rgb(196, 214, 222);
        c.Shape(new Vector2(-3f, -1.7f), new Vector2(3f, 1.7f), p =>
        {
            // the wing: a convex lens, leading edge lifting toward the tips
            var u = Mathf.Abs(p.y);
            // Wing bounds the leading edge and lens the trailing edge. Chord caps the span at |y|
            // 1.6 and tightens it by 0.8 per unit past x 0.6. The body is where all three are
            // negative.
            var wing = p.x - (0.9f - u * 0.55f) + 0.3f * u * u;
            var lens = -(p.x + 1.1f - u * 0.65f);
            var chord = u - 1.6f + Mathf.Max(0f, p.x - 0.6f) * 0.8f;
            var body = Mathf.Max(Mathf.Max(wing, lens), chord);
            var horns = Mathf.Min(Ellipse(p, new Vector2(1.05f, 0.32f), 0.28f, 0.1f),
                Ellipse(p, new Vector2(1.05f, -0.32f), 0.28f, 0.1f));
            // This is a strip 0.06 wide from x -2.9 to -0.8, reaching into the body so the two
            // join.
            var tail = Mathf.Max(Mathf.Abs(p.y) - 0.03f, Mathf.Max(-p.x - 2.9f, p.x + 0.8f));
            return Mathf.Min(Mathf.Min(body, horns), tail);
        }, (p, d) =>
        {
            // Only the last 0.12 inside the edge feeds the blend, so the middle keeps the top
            // colour; the 0.6 scales the rim mix.
            var col = Color.Lerp(top, rim, Smooth(-0.12f, 0f, d) * 0.6f);
            return col;
        });
        c.Outline(Ink, 1.3f);
        return c.Image(0.5f, 0.5f);
    }

    private static float Smooth(float a, float b, float x) => AquaArt.Smooth(a, b, x);

    /// <summary>
    /// A jelly: a round white bell with long trailing tentacles, each its own strand.
    /// </summary>
    public static ArtImage Jelly(int seed)
    {
        var c = new ArtCanvas(2.6f, 4.4f, 40f, 0.5f, 0.72f);
        // the trailing ribbons first, so the bell rides over their crowns
        for (var i = 0; i < 7; i++)
        {
            // Seven ribbons sit at x -0.75 to 0.75, 0.25 apart. Each is 2.2 plus 0.9 times R long.
            var x = -0.75f + i * 0.25f;
            var pts = new Vector2[10];
            var len = 2.2f + R(seed, i) * 0.9f;
            for (var k = 0; k < pts.Length; k++)
            {
                var t = k / (float)(pts.Length - 1);
                // The sway is multiplied by t, so every ribbon starts exactly at its x just under
                // the bell.
                pts[k] = new Vector2(x + Mathf.Sin(t * 5f + i) * 0.12f * t, -0.05f - t * len);
            }
            c.Stroke(pts, 0.022f, 0.012f, new Color(1f, 1f, 1f, 0.45f));
        }
        for (var i = 0; i < 3; i++)
        {
            var pts = new Vector2[8];
            for (var k = 0; k < pts.Length; k++)
            {
                var t = k / (float)(pts.Length - 1);
                pts[k] = new Vector2((i - 1) * 0.18f + Mathf.Sin(t * 4f + i * 2f) * 0.18f,
                    -0.05f - t * 1.5f);
            }
            c.Stroke(pts, 0.09f, 0.03f, new Color(1f, 1f, 1f, 0.6f));
        }
        c.Shape(new Vector2(-1.1f, -0.25f), new Vector2(1.1f, 1f), p =>
            {
                var bell = Ellipse(p, new Vector2(0f, 0f), 1f, 0.88f);
                // the wobbly underside edge of the bell
                var wave = 0.06f * Mathf.Sin(p.x * 18f);
                // The bell is cut at y -0.08 by a line wavering 0.06 up and down, one wave per
                // 0.35 in x.
                return Mathf.Max(bell, -p.y - 0.08f + wave);
            },
            (p, d) =>
            {
                var body = Smooth(-0.2f, 0f, d);
                // This can reach 1.07 at the top (0.32 + 0.55 + 0.2), hence the clamp.
                var a = 0.32f + 0.55f * body + 0.2f * Mathf.Clamp01(p.y);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(a));
            });
        c.Disc(new Vector2(0f, 0.32f), 0.28f, new Color(1f, 1f, 1f, 0.35f)); // bloom inside
        return c.Image(0.5f, 0.72f);
    }

    /// <summary>The angler's lure tip and eye.</summary>
    public static readonly Vector2 AnglerLure = new(3.6f, 2.7f);
    public static readonly Vector2 AnglerEye = new(1.2f, 0.9f);

    /// <summary>
    /// The angler: a blunt blob of a body with a toothed mouth, a lure rod curving
    /// over it and a bulb hung in front.
    /// </summary>
    public static ArtImage Angler()
    {
        var c = new ArtCanvas(10f, 8f, 18f, 0.5f, 0.5f);
        var white = Color.white;
        c.Shape(new Vector2(-5f, -4f), new Vector2(5f, 4f), p =>
        {
            var body = Ellipse(p, new Vector2(-0.2f, 0.1f), 3.1f, 2.5f);
            var jaw = Ellipse(p, new Vector2(1.9f, -1.35f), 1.5f, 0.75f);
            var tail = Tri(p, new Vector2(-2.9f, 0.1f), new Vector2(-4.6f, 1.6f), new Vector2(-4.6f, -1.4f));
            var fin = Tri(p, new Vector2(-0.6f, -1.6f), new Vector2(0.4f, -1.9f), new Vector2(-1.4f, -3f));
            var d = Mathf.Min(Mathf.Min(body, jaw), Mathf.Min(tail, fin));
            // the mouth: a wedge taken out of the jaw
            var mx = p.x - 0.9f;
            // The mouth half-width grows 0.42 per unit forward of x 0.9, about y -0.55.
            var mw = 0.12f + mx * 0.42f;
            var mouth = Mathf.Max(Mathf.Abs(p.y + 0.55f) - mw, -mx);
            return Mathf.Max(d, -mouth);
        }, (p, d) => white);
        // teeth: short stubs along both edges of the mouth
        for (var i = 0; i < 7; i++)
        {
            var x = 1.2f + i * 0.36f;
            // This must match the mouth half-width formula above, or the teeth leave the mouth's
            // edges.
            var y = 0.12f + (x - 0.9f) * 0.42f; // follow the mouth's opening
            // The seed is fixed here, 3, and 5 for the spines, rather than taken as a parameter.
            var h = 0.32f + R(3, i) * 0.3f;
            c.Seg(new Vector2(x, -0.55f + y), new Vector2(x + 0.05f, -0.55f + y - h), 0.07f, 0.01f, white);
            // Lower teeth rise 0.9 of h from the lower edge, shifted 0.18 in x so they fall
            // between the upper ones.
            c.Seg(new Vector2(x + 0.18f, -0.55f - y), new Vector2(x + 0.22f, -0.55f - y + h * 0.9f), 0.07f, 0.01f, white);
        }
        // spines along the crown
        for (var i = 0; i < 5; i++)
        {
            var x = -1.6f + i * 0.5f;
            var o = new Vector2(x, 2.25f + 0.18f * Mathf.Sin(i));
            c.Seg(o, o + new Vector2(-0.25f, 0.7f + R(5, i) * 0.4f), 0.06f, 0.015f, white);
        }
        // the lure: an arc over the head and a bulb
        var arc = new Vector2[10];
        for (var k = 0; k < arc.Length; k++)
        {
            var t = k / (float)(arc.Length - 1);
            // The rod starts at (0.6, 2.3) and ends exactly on AnglerLure, because the sine is
            // zero at both ends and the linear term adds the rest. At t 0.5 it peaks near y 3.8.
            // Moving AnglerLure moves both the rod end and the bulb.
            arc[k] = new Vector2(Mathf.Lerp(0.6f, AnglerLure.x, t),
                2.3f + Mathf.Sin(t * Mathf.PI) * 1.3f + t * (AnglerLure.y - 2.3f));
        }
        c.Stroke(arc, 0.07f, 0.04f, white);
        c.Disc(AnglerLure, 0.26f, white);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>The squid's eye.</summary>
    public static readonly Vector2 SquidEye = new(-0.2f, 0.25f);

    /// <summary>
    /// The squid: a tapered mantle with fins and a head, eight arms reaching aft, two long
    /// club-tipped tentacles among them.
    /// </summary>
    public static ArtImage Squid(int seed)
    {
        var c = new ArtCanvas(19f, 7f, 12f, 0.5f, 0.5f);
        var white = Color.white;
        c.Shape(new Vector2(-2f, -2.4f), new Vector2(9.5f, 2.4f), p =>
        {
            // mantle from x 0.8 to 8.4: a half-width that rounds off and narrows toward the tip
            var t = Mathf.Clamp01((p.x - 0.8f) / 7.6f);
            // The half-width is 1.3 where the mantle starts at x 0.8, about 1.05 halfway and 0.05
            // at the tip, which is then cut at x 8.4.
            var halfW = 1.25f * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)) * (1f - 0.15f * t) + 0.05f;
            // In front of x 0.8 the ellipse, 1.25 tall, meets the mantle's 1.3 half-width almost
            // without a step.
            var mantle = p.x < 0.8f
                ? Ellipse(p, new Vector2(0.8f, 0f), 0.9f, 1.25f)
                : Mathf.Abs(p.y) - halfW;
            mantle = Mathf.Max(mantle, p.x - 8.4f);
            var fins = Tri(p, new Vector2(6.2f, 0.1f), new Vector2(8.8f, 0.05f), new Vector2(7.4f, 1.9f));
            fins = Mathf.Min(fins, Tri(p, new Vector2(6.2f, -0.1f), new Vector2(8.8f, -0.05f), new Vector2(7.4f, -1.9f)));
            var head = Ellipse(p, new Vector2(-0.3f, 0f), 1.1f, 0.85f);
            return Mathf.Min(Mathf.Min(mantle, fins), head);
        }, (p, d) => white);
        // arms: eight short ones, two long ones
        for (var i = 0; i < 8; i++)
        {
            var pts = new Vector2[14];
            // The eight arm roots lie symmetrically from y -0.63 to 0.63 and fan out to 2.6 times
            // that at their ends.
            var y0 = (i - 3.5f) * 0.18f;
            var len = 4.5f + R(seed, i) * 1.5f;
            for (var k = 0; k < pts.Length; k++)
            {
                var t = k / (float)(pts.Length - 1);
                // The wave is scaled by t, so the arms leave the body at x -1 without offset.
                pts[k] = new Vector2(-1f - t * len, y0 * (1f + t * 1.6f) + Mathf.Sin(t * 6f + i * 1.3f) * 0.35f * t);
            }
            c.Stroke(pts, 0.24f, 0.04f, white);
        }
        for (var i = 0; i < 2; i++)
        {
            var pts = new Vector2[18];
            for (var k = 0; k < pts.Length; k++)
            {
                var t = k / (float)(pts.Length - 1);
                // The tentacles start at y ±0.3, are a fixed 8.2 long and spread to 3 times that.
                // The club goes on their final point.
                pts[k] = new Vector2(-1f - t * 8.2f, (i == 0 ? 0.3f : -0.3f) * (1f + t * 2f) + Mathf.Sin(t * 4f + i * 2f) * 0.5f * t);
            }
            c.Stroke(pts, 0.1f, 0.06f, white);
            c.Disc(pts[pts.Length - 1], 0.3f, white); // the clubby tip
        }
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>The shark's eye.</summary>
    public static readonly Vector2 SharkEye = new(2.6f, 0.25f);

    /// <summary>
    /// The shark: a slim rocket of a body with a fin along its back, a swept lower lobe,
    /// fins above and below, and a triangular tail.
    /// </summary>
    public static ArtImage Shark()
    {
        var c = new ArtCanvas(13f, 4f, 16f, 0.5f, 0.5f);
        var white = Color.white;
        c.Shape(new Vector2(-6.5f, -2f), new Vector2(6.5f, 2f), p =>
        {
            var body = Ellipse(p, new Vector2(-0.4f, 0f), 4.1f, 0.85f);
            // The band's centre rises 0.05 per unit, and its half-width falls from 0.36 at x 2.6
            // to 0.06 at x 5.6, where it is cut off.
            var fin = Mathf.Max(Mathf.Abs(p.y - 0.15f - (p.x - 3f) * 0.05f) - (0.32f - (p.x - 3f) * 0.1f),
                Mathf.Max(2.6f - p.x, p.x - 5.6f));
            var lobe = Tri(p, new Vector2(2.6f, -0.3f), new Vector2(4.3f, -0.55f), new Vector2(2.4f, -1f));
            var gill = Tri(p, new Vector2(-1.4f, 0.7f), new Vector2(-0.4f, 0.75f), new Vector2(-1.4f, 1.6f));
            var eye = Tri(p, new Vector2(-2.8f, 0.5f), new Vector2(-2.1f, 0.55f), new Vector2(-2.8f, 1.15f));
            var pec = Tri(p, new Vector2(0.6f, -0.6f), new Vector2(1.4f, -0.65f), new Vector2(0.1f, -1.6f));
            var tail = Tri(p, new Vector2(-4.2f, 0.1f), new Vector2(-6.4f, 1f), new Vector2(-5.9f, -0.5f));
            return Mathf.Min(Mathf.Min(Mathf.Min(body, fin), Mathf.Min(lobe, gill)),
                Mathf.Min(Mathf.Min(eye, pec), tail));
        }, (p, d) => white);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>The whale's eye.</summary>
    public static readonly Vector2 WhaleEye = new(4.2f, -0.6f);

    /// <summary>
    /// The whale: a rounded box of a head, a body tapering toward the tail, a jaw line,
    /// a fin on top and flukes at the end.
    /// </summary>
    public static ArtImage Whale()
    {
        var c = new ArtCanvas(27f, 9f, 8f, 0.5f, 0.5f);
        var white = Color.white;
        c.Shape(new Vector2(-13.5f, -4.5f), new Vector2(13.5f, 4.5f), p =>
        {
            // the head: a box whose corners are rounded away
            var body = Mathf.Max(Mathf.Abs(p.x - 7.5f) - 4.4f, Mathf.Abs(p.y - 0.5f) - 2.3f) - 0.9f;
            // the body, narrowing and lifting toward the tail
            var a = Mathf.Clamp01((3f - p.x) / 12f);
            var flank = Mathf.Max(Mathf.Abs(p.y - 0.4f * a) - 2.9f * (1f - a * 0.82f),
                Mathf.Max(p.x - 4f, -p.x - 10f));
            // This is a strip 0.56 tall centred on y -2.55, from x 4.5 to 10.6.
            var jaw = Mathf.Max(Mathf.Abs(p.y + 2.55f) - 0.28f, Mathf.Max(p.x - 10.6f, 4.5f - p.x));
            var fluke = Tri(p, new Vector2(-9.6f, 0.4f), new Vector2(-13.2f, 2.4f), new Vector2(-12.6f, -1.6f));
            var eye = Ellipse(p, new Vector2(-4.5f, 2.2f), 1.6f, 0.6f);
            return Mathf.Min(Mathf.Min(body, flank), Mathf.Min(Mathf.Min(jaw, fluke), eye));
        }, (p, d) => white);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>The gulper's eye, above the mouth.</summary>
    public static readonly Vector2 GulperEye = new(3f, 0.75f);
    public static readonly Vector2 GulperTip = new(-7f, 0f);

    /// <summary>
    /// The gulper: a big head with a mouth wider than is reasonable, and a long whip of
    /// a tail.
    /// </summary>
    public static ArtImage Gulper()
    {
        var c = new ArtCanvas(15f, 5f, 14f, 0.5f, 0.5f);
        var white = Color.white;
        c.Shape(new Vector2(-7.5f, -2.5f), new Vector2(7.5f, 2.5f), p =>
        {
            // the head: an ellipse cut flat at the back, with a wedge of a mouth taken out
            var head = Ellipse(p, new Vector2(4.8f, -0.3f), 2.4f, 1.9f);
            // This keeps only x ≥ 2.6, cutting the head flat at the back.
            var snout = Mathf.Max(head, -(p.x - 2.6f));
            // The mouth opens from x 3.2. Its centre line rises 0.18 per unit, and its half-width
            // grows from 0.1 by 0.28 per unit, reaching 1.22 at the head's front, x 7.2.
            var lower = Mathf.Abs(p.y + 0.15f - (p.x - 3.2f) * 0.18f) - (0.1f + (p.x - 3.2f) * 0.28f);
            var jaw = Mathf.Max(lower, 3.2f - p.x);
            var d = Mathf.Max(snout, -jaw);
            // a long whip tail, wavering thinner toward its end
            var t = Mathf.Clamp01((3.2f - p.x) / 10.2f);
            var wave = Mathf.Sin(t * 7f) * 0.6f * t;
            var tail = Mathf.Max(Mathf.Abs(p.y - wave) - (0.55f * (1f - t) + 0.04f), Mathf.Max(p.x - 3.4f, -p.x - 7f));
            return Mathf.Min(d, tail);
        }, (p, d) => white);
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>The serpent head's eye.</summary>
    public static readonly Vector2 SerpentEye = new(0.2f, 0.45f);

    /// <summary>
    /// The sea serpent's head: a bone plate, a long snout and jaw tapering forward, and a
    /// crest of two spines behind.
    /// </summary>
    public static ArtImage SerpentHead()
    {
        var c = new ArtCanvas(8f, 4.4f, 16f, 0.5f, 0.5f);
        var white = Color.white;
        c.Shape(new Vector2(-4f, -2.2f), new Vector2(4f, 2.2f), p =>
        {
            var plate = Ellipse(p, new Vector2(-0.6f, 0.15f), 2.5f, 1.15f); // the bone plate, behind
            var snout = Tri(p, new Vector2(0.5f, 0.6f), new Vector2(3.9f, 0.2f), new Vector2(0.4f, -0.2f));
            var jaw2 = Tri(p, new Vector2(0.3f, -0.35f), new Vector2(3.4f, -1.2f), new Vector2(0.1f, -1.05f));
            // a crest of two spines sweeping back
            var crest1 = Tri(p, new Vector2(-1.8f, 0.9f), new Vector2(-1f, 1f), new Vector2(-2.8f, 2.1f));
            var crest2 = Tri(p, new Vector2(-0.9f, 1f), new Vector2(-0.3f, 0.95f), new Vector2(-1.5f, 1.9f));
            return Mathf.Min(Mathf.Min(plate, Mathf.Min(snout, jaw2)), Mathf.Min(crest1, crest2));
        }, (p, d) => white);
        // a row of short strokes along the snout
        for (var i = 0; i < 6; i++)
        {
            var x = 0.8f + i * 0.45f;
            c.Seg(new Vector2(x, 0.3f - i * 0.06f), new Vector2(x + 0.05f, -0.15f - i * 0.05f), 0.06f, 0.01f, white);
        }
        return c.Image(0.5f, 0.5f);
    }

    /// <summary>The serpent's body: a round disc, a horn on top.</summary>
    public static ArtImage SerpentSegment()
    {
        var c = new ArtCanvas(3f, 3.2f, 16f, 0.5f, 0.42f);
        var white = Color.white;
        c.Shape(new Vector2(-1.5f, -1.4f), new Vector2(1.5f, 1.8f), p =>
        {
            // This is an exact circle distance with radius 1.15. The horn tip at y 1.75 stays
            // under the shape's top bound of 1.8.
            var disc = p.magnitude - 1.15f;
            var horn = Tri(p, new Vector2(-0.35f, 0.9f), new Vector2(0.35f, 0.9f), new Vector2(-0.15f, 1.75f));
            return Mathf.Min(disc, horn);
        }, (p, d) => white);
        return c.Image(0.5f, 0.42f);
    }
}
