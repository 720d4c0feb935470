/*
 * Builds the bronze statue sprite procedurally and splits it into a body image and a detachable
 * head image. Figure lists shaped parts, and Whole samples them per pixel in leaned statue space,
 * merging them into one height field with a material index and subtracting the Broken regions.
 * Whole then blurs and roughens the field, presses in eye sockets, shades each pixel from normals
 * and a neighbour occlusion term, and hands the result to Dress and DeepRuin.Erode. Split caches
 * by seed under a lock and cuts the head out with InHead. Poseidon and Head both route through
 * Split, so either may be called first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// The sunken bronze statue: a leaning, crowned figure holding a trident.
    ///
    /// The sculpture is one height field built from simple shapes met by a
    /// smooth union, bent by noise, cut by a jagged break, then lit and
    /// weathered. The result is split into a darkened body and a head that
    /// can be placed on its own.
    ///
    /// Everything is derived from one seed and rendered once; the images are
    /// rebuilt only when the seed changes.
    /// </summary>
    internal static class DeepStatue
    {
        /// <summary>
        /// Full render for the current seed; it only lives inside Split and is set back to null
        /// once body and head are cut from it.
        /// </summary>
        private static ArtImage whole;
        /// <summary>
        /// Copy of the full render with the head region dimmed; returned by Poseidon.
        /// </summary>
        private static ArtImage body;
        /// <summary>
        /// Crop of the full render holding only the head pixels, with its pivot on the neck;
        /// returned by Head.
        /// </summary>
        private static ArtImage head;

        private static float Ell(Vector2 p, float cx, float cy, float rx, float ry)
        {
            // Approximate signed distance to an axis-aligned ellipse: the normalised radius minus
            // one, scaled by the smaller radius. It is exact for circles and only roughly metric
            // otherwise, which is enough for sign tests and soft edges.
            float X = (p.x - cx) / rx, Y = (p.y - cy) / ry;
            return (Mathf.Sqrt(X * X + Y * Y) - 1f) * Mathf.Min(rx, ry);
        }

        /// <summary>Signed distance to the segment's swept capsule of
        /// radius 'ra' at 'a' tapering to 'rb' at 'b'.</summary>
        private static float Cap(Vector2 p, float ax, float ay, float bx, float by, float ra, float rb)
        {
            float dx = bx - ax, dy = by - ay;
            // Projects p onto the segment and clamps to its ends; the 1e-6 floor keeps a
            // zero-length segment from dividing by zero, so it degrades to a circle at 'a'.
            float t = Mathf.Clamp01(((p.x - ax) * dx + (p.y - ay) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float ex = p.x - ax - dx * t, ey = p.y - ay - dy * t;
            // The radius is lerped by the same t, so a point level with the midpoint sees the mean
            // of ra and rb.
            return Mathf.Sqrt(ex * ex + ey * ey) - (ra + (rb - ra) * t);
        }

        private static float Box(Vector2 p, float cx, float cy, float hx, float hy, float r)
        {
            // Rounded-box distance: hx and hy are half-extents, and r is subtracted from them and
            // added back at the end so corners round without growing the box.
            float dx = Mathf.Abs(p.x - cx) - hx + r, dy = Mathf.Abs(p.y - cy) - hy + r;
            float ox = Mathf.Max(dx, 0f), oy = Mathf.Max(dy, 0f);
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }

        private static Color Rgb(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);

        /// <summary>
        /// Shorthand for AquaArt.Smooth; Surface and the pit pass call it with a greater than b to
        /// get a falling ramp.
        /// </summary>
        private static float Sm(float a, float b, float x) => AquaArt.Smooth(a, b, x);

        /// <summary>One shape of the cast: a distance field, its base
        /// height, dome and rounding, a material, plus a surface detail
        /// added only inside the shape.</summary>
        private sealed class Part
        {
            /// <summary>
            /// Signed distance in statue units; negative inside the shape.
            /// </summary>
            public Func<Vector2, float> Sd;
            public float Lift, Dome, Round;   // base height plus the dome's height and rounding width
            /// <summary>
            /// Index later handed to Surface: 0 is the default bronze, and the values 1 to 3 match
            /// the Neck, Trident and Jag constants.
            /// </summary>
            public int Mat;
            /// <summary>
            /// Optional height offset; Whole fades it in over the first quarter of the Round width
            /// so outlines stay smooth.
            /// </summary>
            public Func<Vector2, float> Detail;
        }

        /// <summary>
        /// The lean of the whole figure, in degrees.
        /// </summary>
        private const float Lean = 6.5f;

        /// <summary>
        /// Lists the figure's parts in statue space, base upward. Order matters: Whole folds them
        /// in sequence, and on equal heights the earlier part keeps its material.
        /// </summary>
        private static List<Part> Figure()
        {
            var parts = new List<Part>();
            // Local helper so each shape is one line; material and detail default to 0 and none.
            void Add(Func<Vector2, float> sd, float lift, float dome, float round, int mat = 0,
                     Func<Vector2, float> detail = null)
                => parts.Add(new Part { Sd = sd, Lift = lift, Dome = dome, Round = round, Mat = mat, Detail = detail });

            // Plinth with a raised frieze band: within 0.75 of y 1.6, x repeats every 1.25 units,
            // half raised by 0.1 and half sunk by 0.06.
            Add(p => Box(p, 0f, 1.6f, 7f, 1.6f, 0.15f), 0.2f, 0.5f, 0.5f, 1, p =>
                Mathf.Abs(p.y - 1.6f) < 0.75f ? (Mathf.Repeat(p.x * 0.8f, 1f) < 0.5f ? 0.1f : -0.06f) : 0f);
            Add(p => Box(p, 0f, 3.75f, 5.8f, 0.7f, 0.15f), 0.5f, 0.45f, 0.4f, 1, null);

            // Tapered capsule from the shoulder down to the ground on the left, with a diagonal
            // ripple.
            Add(p => Cap(p, -2.8f, 22.6f, -6.2f, Lean, 1.3f, 2.5f), -0.5f, 0.6f, 1.4f, 3, p =>
                0.2f * Mathf.Sin(p.x * 3.2f + p.y * 0.55f));
            // The skirt narrows upward from the hem; its ribs fade toward the top.
            Func<float, float> skirt = y => Mathf.Lerp(4.7f, 3.3f, Mathf.Clamp01((y - 4.4f) / 12.2f));
            // The skirt is the intersection of a vertical slab of half-height 6.2 around y 10.5
            // and a width that shrinks from 4.7 at y 4.4 to 3.3 at y 16.6.
            Add(p => Mathf.Max(Mathf.Abs(p.x) - skirt(p.y), Mathf.Abs(p.y - 10.5f) - 6.2f), 0.2f, 1f, 2.4f, 3, p =>
            {
                // Fold scale is 1 at y 4.5 and below and 0.3 at y 16.5 and above, since the
                // multiplier is 0.3 plus 0.7 times this.
                float front = Mathf.Clamp01((16.5f - p.y) / 12f);
                return (0.34f * Mathf.Sin(p.x * 2.5f + Mathf.Sin(p.y * 0.42f) * 1.5f) +
                        0.13f * Mathf.Sin(p.x * 5.6f + p.y * 0.3f)) * (0.3f + 0.7f * front);
            });

            Add(p => Ell(p, -1.7f, 11.8f, 1.5f, 2.3f), 0.45f, 0.5f, 1.3f, 3, null);
            Add(p => Ell(p, 1.7f, 11.8f, 1.5f, 2.3f), 0.45f, 0.5f, 1.3f, 3, null);
            Add(p => Ell(p, -2f, 4.9f, 1.5f, 0.62f), 0.7f, 0.5f, 0.6f, 0);
            Add(p => Ell(p, 2f, 4.9f, 1.5f, 0.62f), 0.7f, 0.5f, 0.6f, 0);
            Add(p => Cap(p, 0f, 21.3f, 0f, 17.1f, 3.9f, 2.95f), 0.5f, 1.05f, 2.6f, 0);
            Add(p => Cap(p, -3.2f, 23.3f, -0.4f, 22.7f, 0.2f, 0.16f), 1.12f, 0.2f, 0.2f, 0);
            Add(p => Cap(p, 3.2f, 23.3f, 0.4f, 22.7f, 0.2f, 0.16f), 1.12f, 0.2f, 0.2f, 0);

            Add(p => Ell(p, -2.9f, 18.7f, 0.75f, 1.9f), 0.8f, 0.3f, 0.6f, 0);
            Add(p => Ell(p, 2.9f, 18.7f, 0.75f, 1.9f), 0.8f, 0.3f, 0.6f, 0);
            Add(p => Ell(p, -1.75f, 21f, 1.85f, 1.3f), 0.98f, 0.46f, 1f, 0);
            Add(p => Ell(p, 1.75f, 21f, 1.85f, 1.3f), 0.98f, 0.46f, 1f, 0);
            // Six ellipses in a 2 by 3 grid at x ±0.82 and three heights, shaped as ribs on the
            // torso.
            foreach (float fy in new[] { 19.1f, 18f, 16.95f })
                foreach (float fx in new[] { -0.82f, 0.82f })
                {
                    // Per-iteration copies, so each lambda keeps its own centre.
                    float fxx = fx, fyy = fy;
                    Add(p => Ell(p, fxx, fyy, 0.76f, 0.5f), 1.05f, 0.24f, 0.45f, 0);
                }
                // Belt with notches: the first quarter of every 1/1.2-unit stretch of x is raised
                // by 0.08.
                Add(p => Box(p, 0f, 16.2f, 3.55f, 0.42f, 0.15f), 1f, 0.3f, 0.3f, 2, p =>
                    Mathf.Repeat(p.x * 1.2f, 1f) < 0.25f ? 0.08f : 0f);

            Add(p => Ell(p, -4.2f, 22.7f, 1.3f, 1.12f), 0.85f, 0.6f, 1f, 0);
            Add(p => Ell(p, 4.2f, 22.7f, 1.3f, 1.12f), 0.85f, 0.6f, 1f, 0);
            Add(p => Cap(p, -4.7f, 22f, -5.5f, 18.3f, 0.92f, 0.72f), 0.8f, 0.55f, 0.9f, 0);
            Add(p => Ell(p, -5.2f, 20.3f, 0.72f, 1.3f), 1f, 0.3f, 0.6f, 0);
            // Forearm whose lower end, below y 16.2, is pitted by noise pressed down to a depth of
            // 0.3.
            Add(p => Cap(p, -5.5f, 18.3f, -5.1f, 15.7f, 0.72f, 0.62f), 0.8f, 0.5f, 0.7f, 0, p =>
                p.y < 16.2f ? -0.3f * AquaArt.Noise(p.x * 6f, p.y * 6f, 7) : 0f);
            Add(p => Cap(p, 4.7f, 22f, 6.2f, 20f, 0.92f, 0.76f), 0.85f, 0.55f, 0.9f, 0);
            Add(p => Cap(p, 6.2f, 20f, 6.7f, 23.6f, 0.74f, 0.6f), 1.25f, 0.5f, 0.75f, 0);
            Add(p => Box(p, 0f, 23.9f, 1.15f, 1f, 0.4f), 0.75f, 0.5f, 0.8f, 0);

            // Beard ellipse behind the head, waved by a sine whose x frequency is the Lean
            // constant.
            Add(p => Ell(p, 0f, 27.2f, 2.4f, 2.1f), 0.5f, 0.6f, 1.4f, 0, p =>
                0.13f * Mathf.Sin((p.x + Mathf.Sin(p.y * 2.2f) * 0.6f) * Lean));

            // Head.
            Add(p => Ell(p, 0f, 26.1f, 1.92f, 2.3f), 1.15f, 0.65f, 1.5f, 0);
            // Lower face ellipse with two layered sine wrinkles of 0.13 and 0.05 amplitude.
            Add(p => Ell(p, 0f, 24f, 1.88f, 2.2f), 1.5f, 0.5f, 1.3f, 0, p =>
                0.13f * Mathf.Sin(p.x * 6f + 1.5f * Mathf.Sin(p.y * 2.3f + p.x)) +
                0.05f * Mathf.Sin(p.x * 13f + p.y * 3f));

            // Brows, nose and mouth.
            Add(p => Cap(p, -1.1f, 26.85f, -0.12f, 26.62f, 0.17f, 0.20f), 1.75f, 0.2f, 0.2f, 0);
            Add(p => Cap(p, 1.1f, 26.85f, 0.12f, 26.62f, 0.17f, 0.20f), 1.75f, 0.2f, 0.2f, 0);
            Add(p => Cap(p, 0f, 26.7f, 0f, 25.55f, 0.18f, 0.34f), 1.8f, 0.34f, 0.32f, 0);
            Add(p => Cap(p, -0.95f, 25.05f, 0f, 25.3f, 0.14f, 0.22f), 1.72f, 0.2f, 0.2f, 0);
            Add(p => Cap(p, 0.95f, 25.05f, 0f, 25.3f, 0.14f, 0.22f), 1.72f, 0.2f, 0.2f, 0);

            // Crown: a band with five spikes, tallest at the centre.
            Add(p => Box(p, 0f, 28.5f, 1.92f, 0.34f, 0.1f), 1.6f, 0.25f, 0.24f, 2);
            // Five crown spikes from the band at y 28.7; each tip sits at 1.2 times its base x, so
            // the outer spikes splay outward.
            foreach (float sx in new[] { -1.55f, -0.8f, 0f, 0.8f, 1.55f })
            {
                float sxx = sx;
                // Spike height falls with distance from the centre: sx 0 gives a tip at 31.39, and
                // sx 1.55 gives 30.305.
                float top = 30.2f + (1.7f - Mathf.Abs(sx)) * 0.7f;
                Add(p => Cap(p, sxx, 28.7f, sxx * 1.2f, top, 0.27f, 0.04f), 1.45f, 0.2f, 0.2f, 2, null);
            }

            // Trident: a banded shaft, a crossbar and three prongs.
            Add(p => Cap(p, 6.7f, 4.5f, 6.7f, 31.4f, 0.21f, 0.21f), 1.1f, 0.3f, 0.22f, 2, p =>
                Mathf.Repeat(p.y * 0.5f, 1f) < 0.08f ? 0.06f : 0f);
            // Crossbar at y 31, from which the three prongs rise.
            Add(p => Cap(p, 4.9f, 31f, 8.5f, 31f, 0.22f, 0.22f), 1.15f, 0.3f, 0.22f, 2, null);
            Add(p => Cap(p, 6.7f, 31f, 6.7f, 35.6f, 0.26f, 0.05f), 1.2f, 0.3f, 0.26f, 2, null);
            Add(p => Cap(p, 4.9f, 31f, 4.65f, 34.2f, 0.2f, 0.05f), 1.2f, 0.3f, 0.2f, 2, null);
            Add(p => Cap(p, 8.5f, 31f, 8.75f, 34.2f, 0.2f, 0.05f), 1.2f, 0.3f, 0.2f, 2, null);
            Add(p => Ell(p, 6.7f, 24f, 0.92f, 0.78f), 1.5f, 0.35f, 0.7f, 0);   // hand on the shaft

            return parts;
        }

        /// <summary>Signed distance to the broken-away regions of the cast,
        /// with the fracture noise folded into the main break.</summary>
        private static float Broken(Vector2 p, float noise)
        {
            // Starts at 9, outside every cut; each Cut takes the minimum, so the result is the
            // union of all removed regions.
            float d = 9f;
            void Cut(float v) => d = Mathf.Min(d, v);
            // Region left of a slanted line near x -4.6 and above y 15: the top of the left arm is
            // broken off.
            Cut(Mathf.Max(p.x + 4.6f + (p.y - 22f) * 0.34f, 15f - p.y));
            // Region right of x 5.5 and above a line sloping from y 20.6.
            Cut(Mathf.Max(5.5f - p.x, 20.6f - p.y + (p.x - 5.5f) * 0.3f));
            // A hard mask, not a distance: it returns -9 only where x is 5.6 or more and y is at
            // least 15.5 plus twice (x - 6.7); everywhere else it returns 9.
            Cut(Mathf.Max(p.y - 15.5f - (p.x - 6.7f) * 2f, -1f) < 0f ? 9f : -9f + (p.x < 5.6f ? 18f : 0f));
            // Half-plane above a line rising 0.6 per unit of x from y 29.8 at x 0, shearing off
            // part of the top right.
            Cut(p.x * 0.6f + 2.1f - (p.y - 27.7f) * 1f);
            // Coordinate along the crack direction from (3.6, 23.4); the crack is kept between
            // -6.4 and 0.5 on it.
            float slant = (p.x - 3.6f) * 0.5f + (p.y - 23.4f) * 0.86f;
            // Jagged diagonal crack, wandering along its length.
            Cut(Mathf.Max(Mathf.Abs((p.x - 3.6f) * 0.86f - (p.y - 23.4f) * 0.5f + Mathf.Sin(slant * 1.1f) * 0.5f) - 0.12f - noise * 0.34f,
                          Mathf.Max(slant - 0.5f, -6.4f - slant)));
            // Both dents are scaled ellipses, negative inside, so they remove two oval bites from
            // the skirt area.
            Cut(new Vector2((p.x + 4.6f) / 0.9f, (p.y - 8.4f) / 1.5f).magnitude - 1f);     // dent
            Cut(new Vector2((p.x - 4.1f) / 0.9f, (p.y - 12.8f) / 1.4f).magnitude - 1f);    // dent
            return d;
        }

        /// <summary>The neck, the point the head is pivoted on.</summary>
        public static Vector2 NeckAt => Tilted(new Vector2(0f, 23.4f));

        /// <summary>Rotates a point by 'Lean' degrees about the origin, from
        /// statue space into the leaned image.</summary>
        private static Vector2 Tilted(Vector2 p)
        {
            // Positive angle, so points turn counter-clockwise from statue space into image space.
            const float r = Lean * Mathf.Deg2Rad;
            float ca = Mathf.Cos(r), sa = Mathf.Sin(r);
            return new Vector2(p.x * ca - p.y * sa, p.x * sa + p.y * ca);
        }

        /// <summary>Where an eye sits relative to the neck.</summary>
        public static Vector3 EyeFromNeck(int side) => Tilted(new Vector2(side * 0.78f, 26.25f)) - NeckAt;

        private static bool InHead(float px, float py)
        {
            const float r = Lean * Mathf.Deg2Rad;
            float ca = Mathf.Cos(r), sa = Mathf.Sin(r);
            // Inverse rotation back into statue space, so the head test matches the unleaned
            // layout.
            float hx = px * ca + py * sa, hy = -px * sa + py * ca;
            // Head ellipse centred at statue y 27.2 with radii 3.1 and 5.4, large enough to take
            // in crown and beard.
            float X = hx / 3.10f, Y = (hy - 27.2f) / 5.4f;
            // The hy limit drops the part of the ellipse below y 22.2 so shoulders stay with the
            // body.
            return X * X + Y * Y < 1f && hy > 22.2f;
        }

        /// <summary>
        /// Seed of the cached images; int.MinValue marks that nothing has been rendered yet.
        /// </summary>
        static int wholeSeed = int.MinValue;
        private static readonly object drawLock = new object();
        /// <summary>
        /// Renders the full image for a seed and derives body and head from it; repeat calls with
        /// the same seed return at once.
        /// </summary>
        static void Split(int seed)
        {
            // Synchronised: two callers may arrive together; the first
            // renders, the others wait and then find the cache.
            lock (drawLock)
            {
                // The body check covers a render that never finished, so that call is redone.
                if (wholeSeed == seed && body != null) return;
                whole = Whole(seed);
                wholeSeed = seed;
                float ppu = whole.Ppu;
                // Half the image width in units; with 884 pixels at 34 per unit this is 13, so
                // pixel x 0 maps to statue x -13 and matches Whole's centring.
                float half = whole.W / ppu * 0.5f;
                // Bounding box of the head pixels, started inverted so the first hit sets it.
                int x0 = whole.W, x1 = 0, y0 = whole.H, y1 = 0;
                body = new ArtImage(whole.W, whole.H, ppu);
                body.PivotX = whole.PivotX; body.PivotY = whole.PivotY;
                // The body starts as a full copy; only head pixels are changed below.
                Array.Copy(whole.Px, body.Px, whole.Px.Length);
                for (int y = 0; y < whole.H; y++)
                    for (int x = 0; x < whole.W; x++)
                    {
                        int i = y * whole.W + x;
                        // Transparent pixels are ignored, so the box wraps only visible head
                        // pixels.
                        if (whole.Px[i].a == 0) continue;
                        // Pixel centres are mapped to units with the same origin Whole used:
                        // bottom centre of the image.
                        if (!InHead((x + 0.5f) / ppu - half, (y + 0.5f) / ppu)) continue;
                        x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x);
                        y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
                        var c = whole.Px[i];
                        // Head pixels in the body are dimmed to 36 per cent red and green and 38
                        // per cent blue, with alpha kept so the region stays opaque.
                        body.Px[i] = new Color32((byte)(c.r * 0.36f), (byte)(c.g * 0.36f), (byte)(c.b * 0.38f), c.a);
                    }
                // Crop size from the inclusive bounding box.
                int w = x1 - x0 + 1, h = y1 - y0 + 1;
                var v = NeckAt;
                // Neck position turned into pixels within the crop, then normalised so the head
                // pivots about the neck.
                float pivX = (v.x + half) * ppu - x0, pivY = v.y * ppu - y0;
                head = new ArtImage(w, h, ppu);
                head.PivotX = pivX / w; head.PivotY = pivY / h;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int wx = x + x0, wy = y + y0;
                        // Only pixels passing InHead are copied; the rest of the rectangle stays
                        // at the new image's default.
                        if (InHead((wx + 0.5f) / ppu - half, (wy + 0.5f) / ppu))
                            head.Px[y * w + x] = whole.Px[wy * whole.W + wx];
                    }
                whole = null;   // the full image is not needed once both parts are cut
            }
        }

        /// <summary>
        /// Both accessors return the shared cached images, not copies.
        /// </summary>
        public static ArtImage Poseidon(int seed) { Split(seed); return body; }
        public static ArtImage Head(int seed) { Split(seed); return head; }

        static ArtImage Whole(int seed)
        {
            // Canvas of 26 by 37 statue units at 34 pixels per unit, which is 884 by 1258 pixels.
            const float width = 26f, height = 37f, ppu = 34f;
            int iw = Mathf.CeilToInt(width * ppu), ih = Mathf.CeilToInt(height * ppu);
            // Per-pixel height; -1 marks a hole, and later passes test against -0.5 to tell holes
            // apart.
            var field = new float[iw * ih];
            // Anti-aliased coverage, later the pixel alpha.
            var cover = new float[iw * ih];
            var mats = new byte[iw * ih];
            var parts = Figure();
            float toU = 1f / ppu;

            // Matter: every part smooth-unioned by height, with the noise-bent
            // break cut out of it.
            Parallel.For(0, ih, y =>
            {
                // Rows run in parallel; each writes only its own cells, and the parts are only
                // read.
                for (int x = 0; x < iw; x++)
                {
                    // Pixel centre in units, with x centred on the image and y measured from the
                    // bottom.
                    var u0 = new Vector2((x + 0.5f) * toU - width * 0.5f, (y + 0.5f) * toU);
                    // Image → statue space: rotate by '+Lean' so grain and
                    // fracture follow the lean.
                    const float r = Lean * Mathf.Deg2Rad;
                    float ca = Mathf.Cos(r), sa = Mathf.Sin(r);
                    var u = new Vector2(u0.x * ca + u0.y * sa, -u0.x * sa + u0.y * ca);
                    // Two low-frequency coordinate warps so edges drift naturally.
                    float gx0 = AquaArt.Fbm(u.x * 0.34f, u.y * 0.34f, seed + 31, 3) - 0.5f;
                    float gy0 = AquaArt.Fbm(u.x * 0.34f + 7f, u.y * 0.34f, seed + 33, 3) - 0.5f;
                    // Domain warp: the sample point shifts by half of each noise value's offset
                    // from 0.5 before any shape is tested.
                    u += new Vector2(gx0, gy0) * 0.5f;
                    float broken = AquaArt.Fbm(u.x * 1.3f, u.y * 1.3f, seed + 35, 4);
                    // Fracture noise pushes the break edge in or out by up to 0.45 units, plus the
                    // in-crack widening inside Broken.
                    float bsd = Broken(u, broken) + (broken - 0.5f) * 0.9f;
                    // hsum is the running blended height, bestSd the nearest surface distance over
                    // all parts, and bestMat the material of the dominant part.
                    float hsum = float.NegativeInfinity, bestSd = 1e9f; int bestMat = 0;
                    foreach (var pt in parts)
                    {
                        float psd = pt.Sd(u);
                        bestSd = Mathf.Min(bestSd, psd);
                        // Only parts containing the point add height; outside ones still count
                        // toward bestSd for coverage.
                        if (psd >= 0f) continue;
                        // t is depth inside the shape as a fraction of Round; at Round or deeper
                        // the dome is at full height.
                        float t = Mathf.Clamp01(-psd / pt.Round);
                        // Quarter-circle profile: Round 0.5 and psd -0.25 give t 0.5 and closeness
                        // of about 0.866.
                        float closeness = Mathf.Sqrt(1f - (1f - t) * (1f - t));
                        float ph = pt.Lift + pt.Dome * closeness
                                 + (pt.Detail != null ? pt.Detail(u) * Mathf.Clamp01(t * 4f) : 0f);
                        // The first containing part sets height and material directly.
                        if (hsum == float.NegativeInfinity) { hsum = ph; bestMat = pt.Mat; }
                        else
                        {
                            // Smooth maximum over a 0.2 band: a part 0.1 or more higher replaces
                            // hsum, and one 0.1 or more lower leaves it unchanged.
                            float h = Mathf.Clamp01(0.5f + (ph - hsum) / 0.2f);
                            if (h > 0.5f) bestMat = pt.Mat;
                            // The small bulge, up to 0.025 at h 0.5, fills the crease where
                            // heights meet. Example: hsum 1.0 and ph 1.05 give h 0.75, lerp 1.0375
                            // and result 1.05625, and the new part takes the material.
                            hsum = Mathf.Lerp(hsum, ph, h) + 0.1f * h * (1f - h);
                        }
                    }
                    // High fracture noise above 0.58 pushes the surface outward, eroding edges
                    // even away from the breaks.
                    bestSd += Mathf.Max(0f, broken - 0.58f) * 0.9f;
                    // Subtraction: inside a broken region the distance becomes at least the depth
                    // into that region, so the cut is always empty.
                    if (bsd < 0f) bestSd = Mathf.Max(bestSd, -bsd);   // broken-away regions are removed
                    int c2 = y * iw + x;
                    // A pixel counts as a hole if no part covers it or the cut removed it.
                    field[c2] = hsum == float.NegativeInfinity || bestSd > 0f ? -1f : hsum;
                    // Coverage ramps across about one pixel: bestSd 0 gives 0.5 and half a pixel
                    // inside gives 1.
                    cover[c2] = Mathf.Clamp01(0.5f - bestSd * ppu);
                    // Solid pixels within 0.5 units of a break take the CopperOld material.
                    mats[c2] = bsd < 0.5f && bestSd <= 0f ? (byte)CopperOld : (byte)bestMat;
                }
            });

            // Blurred height over defined cells only.
            var soft = Blur(field, iw, ih, 4);

            // Mix the blur with the sharp field and add mottling, fine cuts
            // and pits in some Voronoi cells.
            Parallel.For(0, ih, y =>
            {
                for (int x = 0; x < iw; x++)
                {
                    int c = y * iw + x;
                    // Holes stay -1 regardless of the blur, which can bleed values into them.
                    if (field[c] < -0.5f) { soft[c] = -1f; continue; }
                    float px = (x + 0.5f) * toU, py = (y + 0.5f) * toU;
                    float du = AquaArt.Fbm(px * 0.75f, py * 0.75f, seed + 41, 4) - 0.5f;
                    var cell = AquaArt.Voronoi(px, py, 0.75f, 0.9f, seed + 43);
                    // About 30 per cent of Voronoi cells get a pit, deepest at the cell's nearest
                    // point and gone by F1 0.34.
                    float pit = AquaArt.Hash01(cell.Ix, cell.Iy, seed + 45) < 0.3f
                        ? Sm(0.34f, 0.05f, cell.F1) * 0.32f : 0f;
                    float cut = AquaArt.Fbm(px * 3.4f, py * 3.4f, seed + 47, 3) - 0.5f;
                    // 72 per cent blurred and 28 per cent sharp height, plus broad mottling, fine
                    // cuts and pits.
                    soft[c] = soft[c] * 0.72f + field[c] * 0.28f + du * 0.3f + cut * 0.07f - pit * 0.45f;
                }
            });
            field = soft;

            {
                // Eye sockets: press the height down at both eyes.
                float ca = Mathf.Cos(0.1134464f), sa = Mathf.Sin(0.1134464f);
                for (int y = 0; y < ih; y++)
                    for (int x = 0; x < iw; x++)
                    {
                        // This pass runs serially; it maps pixels to units as Whole does and
                        // rotates them into statue space.
                        float ux = (x + 0.5f) * toU - width * 0.5f, uy = (y + 0.5f) * toU;
                        var s = new Vector2(ux * ca + uy * sa, -ux * sa + uy * ca);
                        // The nearer of the two eye ellipses, each 0.5 by 0.3 units, 0.78 either
                        // side of the centre line.
                        float dL = Mathf.Min(Ell(s, -0.78f, 26.25f, 0.5f, 0.3f), Ell(s, 0.78f, 26.25f, 0.5f, 0.3f));
                        // The dip eases in from 0.1 outside the eye to full 0.5 depth 0.14 inside,
                        // and only on defined cells.
                        if (dL < 0.1f && field[y * iw + x] > -0.5f)
                            field[y * iw + x] -= 0.5f * Sm(0.1f, -0.14f, dL);
                    }
            }

            // Rendering: material colour, lit by the height field's normals
            // and a coarse occlusion term.
            var img = new ArtImage(iw, ih, ppu);
            // Pivot at the bottom centre, the origin used for statue coordinates.
            img.PivotX = 0.5f; img.PivotY = 0f;
            var lightDir = new Vector3(-0.52f, 0.68f, 0.52f).normalized;
            for (int y = 0; y < ih; y++)
                for (int x = 0; x < iw; x++)
                {
                    int c = y * iw + x;
                    float cv = cover[c];
                    if (cv <= 0f) continue;
                    // Normals from the smoothed field; missing neighbours
                    // count as flat.
                    float h = field[c];
                    // Neighbours past the image edge fall back to the centre height.
                    float hl = x > 0 ? field[c - 1] : h, hr = x < iw - 1 ? field[c + 1] : h;
                    float hu = y > 0 ? field[c - iw] : h, hd = y < ih - 1 ? field[c + iw] : h;
                    // Hole neighbours also count as flat, so outline pixels do not get steep false
                    // normals.
                    if (hl < -0.5f) hl = h; if (hr < -0.5f) hr = h;
                    if (hu < -0.5f) hu = h; if (hd < -0.5f) hd = h;
                    // Central differences in height per unit, hence the ppu times 0.5 scale.
                    var normal = new Vector3((hl - hr) * ppu * 0.5f, (hu - hd) * ppu * 0.5f, 1f).normalized;
                    float shade = Mathf.Max(0f, Vector3.Dot(normal, lightDir));
                    float riseSum = 0f; int riseN = 0;
                    const int rv = 5;
                    // A 3 by 3 grid of samples 5 pixels apart, centre included, clamped at the
                    // borders.
                    for (int dy = -rv; dy <= rv; dy += 5)
                        for (int dx = -rv; dx <= rv; dx += 5)
                        {
                            int nx = Mathf.Clamp(x + dx, 0, iw - 1), ny = Mathf.Clamp(y + dy, 0, ih - 1);
                            float hgt = field[ny * iw + nx];
                            if (hgt > -0.5f) { riseSum += hgt; riseN++; }
                        }
                    // Occlusion falls by 1.5 times how far the local mean rises above this pixel:
                    // a mean 0.2 higher gives 0.7.
                    float ao = riseN > 0 ? Mathf.Clamp01(1f - (riseSum / riseN - h) * 1.5f) : 1f;
                    float ux2 = (x + 0.5f) * toU, uy2 = (y + 0.5f) * toU;
                    var copper = Surface(mats[c], ux2, uy2, seed);
                    // Light ranges from 0.08, facing away and fully occluded, to 1.2, facing the
                    // light and open.
                    float matLight = (0.2f + 1f * shade) * (0.4f + 0.6f * ao);
                    // Blue-green fill, strongest on facets whose normal points down the image,
                    // added at 22 per cent.
                    var cavity = new Color(0.10f, 0.26f, 0.32f) * (0.45f + 0.55f * Mathf.Max(0f, -normal.y * 0.7f + 0.4f));
                    copper = new Color(copper.r * matLight + cavity.r * 0.22f,
                                       copper.g * matLight + cavity.g * 0.22f,
                                       copper.b * matLight + cavity.b * 0.22f, 1f);
                    copper.a = cv;
                    // Darken the edges and the low spots.
                    if (cv < 0.98f || h < 0f)
                    {
                        // Partly covered pixels and those with negative height are dimmed to 60
                        // per cent, blue to 62.
                        copper.r *= 0.60f; copper.g *= 0.60f; copper.b *= 0.62f;
                    }
                    img.Px[c] = copper;
                }

            // Sand and algae go on before erosion, so the wear also covers them.
            Dress(img, width, seed);
            // Pixels are placed from the same left and bottom offsets in units used above.
            DeepRuin.Erode(img, -width * 0.5f, 0f, seed + 61, new DeepRuin.Wear
            {
                Edge = 0.2f, Cracks = 0.8f, Grime = 0.5f, Streaks = 0.6f,
                Barnacles = 0.12f, Sediment = 0.8f,
                Algae = Rgb(30, 58, 48), Stain = Rgb(14, 22, 24), Silt = Rgb(132, 128, 106), Raw = Rgb(150, 150, 136),
            });
            return img;
        }

        /// <summary>Separable box blur over defined cells only (skipping
        /// holes).</summary>
        static float[] Blur(float[] src, int w, int h, int r)
        {
            // Two passes, rows into tmp and then columns into dst, each averaging every second
            // cell in the radius, so r 4 averages 5 samples.
            var dst = new float[src.Length];
            var tmp = new float[src.Length];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float sum = 0f; int n = 0;
                    // Hole cells and off-image cells are skipped instead of counted, so edges keep
                    // their own height.
                    for (int dx = -r; dx <= r; dx += 2)
                    {
                        int X = x + dx; if (X < 0 || X >= w) continue;
                        float v = src[y * w + X];
                        if (v > -0.5f) { sum += v; n++; }
                    }
                    // A cell with no defined samples stays a hole.
                    tmp[y * w + x] = n > 0 ? sum / n : -1f;
                }
            });
            // The column pass reads only tmp, so its rows can also run in parallel.
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float sum = 0f; int n = 0;
                    for (int dy = -r; dy <= r; dy += 2)
                    {
                        int Y = y + dy; if (Y < 0 || Y >= h) continue;
                        float v = tmp[Y * w + x];
                        if (v > -0.5f) { sum += v; n++; }
                    }
                    dst[y * w + x] = n > 0 ? sum / n : -1f;
                }
            });
            return dst;
        }

        /// <summary>Sand banked against the base and algae streaks running
        /// down the statue.</summary>
        static void Dress(ArtImage img, float widthU, int seed)
        {
            float ppu = img.Ppu;
            int w = img.W, h = img.H;

            // sand drift along the base
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float ux = (x + 0.5f) / ppu - widthU * 0.5f, uy = (y + 0.5f) / ppu;
                    // Sand surface height: 3.6 at the centre falling as x squared, so about 2.0 at
                    // x ±10, bent by up to ±1 of noise.
                    float board = 3.6f - ux * ux * 0.016f + (AquaArt.Fbm(ux * 0.5f, 0.5f, seed + 51, 3) - 0.5f) * 2f;
                    // Only pixels below the sand line are covered.
                    if (uy >= board) continue;
                    float d = board - uy;
                    // Sand darkens with depth below its surface, reaching the dark tone 2.4 units
                    // down.
                    var c = Color.Lerp(Rgb(112, 108, 90), Rgb(56, 54, 48), Mathf.Clamp01(d / 2.4f));
                    c = AquaArt.Mul(c, 0.9f + 0.2f * AquaArt.Noise(ux * 5f, uy * 5f, seed + 53));
                    // Alpha goes from 0.5 at the surface line to full one pixel below.
                    c.a = Mathf.Clamp01(d * ppu + 0.5f);
                    img.Px[y * w + x] = Blend(img.Px[y * w + x], c);
                }

            // algae streaks, drawn only over solid pixels
            for (int i = 0; i < 9; i++)
            {
                // Nine streak starts spread 1.9 units apart from x -7, each jittered by up to one
                // unit.
                float sx0 = -7f + i * 1.9f + AquaArt.Hash01(i, 55, seed);
                float sy0 = 18f + AquaArt.Hash01(i, 56, seed) * 7f;
                float len = 3f + AquaArt.Hash01(i, 57, seed) * 6f;
                // 250 steps along each streak, running downward from its start by len units with a
                // sway that widens with t.
                for (float t = 0f; t < 1f; t += 0.004f)
                {
                    float sx = sx0 + Mathf.Sin(t * 8f + i) * 0.36f * t;
                    float sy = sy0 - len * t;
                    int px = Mathf.RoundToInt((sx + widthU * 0.5f) * ppu);
                    int py = Mathf.RoundToInt(sy * ppu);
                    // The two-pixel margin keeps the three-pixel stamp inside the image; streaks
                    // are drawn only over pixels with alpha 200 or more.
                    if (px < 2 || py < 2 || px >= w - 2 || py >= h - 2 || img.Px[py * w + px].a < 200) continue;
                    var c = Color.Lerp(Rgb(34, 66, 48), Rgb(20, 38, 30), t);
                    // Each step stamps three pixels in a row, overwriting colour and alpha.
                    for (int k = -1; k <= 1; k++)
                        img.Px[py * w + px + k] = c;
                }
            }
        }

        static Color32 Blend(Color32 under, Color over)
        {
            Color u = under;
            // Straight alpha-over for colour; the result's alpha is the larger of the two, never
            // less opaque than before.
            float a = over.a;
            return (Color32)new Color(u.r * (1 - a) + over.r * a, u.g * (1 - a) + over.g * a,
                u.b * (1 - a) + over.b * a, Mathf.Max(u.a, a));
        }

        /// <summary>
        /// Material codes: Figure uses 0 to 3 and Whole sets CopperOld for break edges.
        /// </summary>
        const int CopperOld = 4, Neck = 1, Trident = 2, Jag = 3;
        static UnityEngine.Color Surface(int mat, float x, float y, int seed)
        {
            // Shared noise g sets the tone between each material's dark and light colour.
            float g = AquaArt.Fbm(x * 0.55f, y * 0.55f, seed + 11, 4);
            UnityEngine.Color col;
            switch (mat)
            {
                case Neck: col = UnityEngine.Color.Lerp(Rgb(96, 112, 110), Rgb(150, 160, 150), g); break;
                // Trident noise is sharpened by the smooth step, giving patches that sit near one
                // colour or the other.
                case Trident: col = UnityEngine.Color.Lerp(Rgb(70, 122, 112), Rgb(166, 138, 72), Sm(0.42f, 0.62f, AquaArt.Fbm(x * 0.8f, y * 0.8f, seed + 13, 3))); break; // verdigris over bright hints
                case Jag: col = UnityEngine.Color.Lerp(Rgb(84, 94, 90), Rgb(128, 134, 122), g); break;
                case CopperOld: col = UnityEngine.Color.Lerp(Rgb(118, 120, 108), Rgb(160, 160, 142), g); break; // near the breaks
                default: col = UnityEngine.Color.Lerp(Rgb(92, 102, 98), Rgb(146, 148, 132), g); break;
            }
            // Hairline cracks along a noise contour.
            if (UnityEngine.Mathf.Abs(AquaArt.Fbm(x * 0.3f + 2f, y * 0.3f, seed + 15, 3) - 0.5f) < 0.004f)
                col = AquaArt.Mul(col, 0.8f);
            // Fine grain.
            float grain = AquaArt.Noise(x * 9f, y * 9f, seed + 17);
            // Grain multiplies the colour by 0.92 plus 0.14 times the noise value.
            col = AquaArt.Mul(col, 0.92f + 0.14f * grain);
            // Verdigris in patches.
            float verd = AquaArt.Fbm(x * 0.7f + 5f, y * 0.7f, seed + 19, 3)
                         + Sm(16f, 0f, y) * 0.26f;   // greener toward the base
            // Patches blend at most 55 per cent toward green.
            col = UnityEngine.Color.Lerp(col, Rgb(62, 104, 88), Sm(0.6f, 0.82f, verd) * 0.55f);
            // Crustose clumps.
            float bub = AquaArt.Noise(x * 3.1f, 0.3f, seed + 21);
            // Skipped on the trident, and the smooth step in y fades clumps out below y 8.
            if (bub > 0.62f && mat != Trident)
                col = UnityEngine.Color.Lerp(col, Rgb(66, 146, 128), Sm(0.62f, 0.8f, bub) * Sm(8f, 30f, y) * 0.5f);
            return col;
        }
    }
}
