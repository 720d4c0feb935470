using System;
using System.Threading.Tasks;
using UnityEngine;
using static MiraVia.Maps.Aqua.AquaArt;

namespace MiraVia.Maps.Aqua
{
    /// <summary>The city gate: a ruined stone arch closed by a two-leaf door with a round seal, plus the
    /// dark space behind it, the seal's glow, a vortex, runes and split wood. Every surface is eroded.</summary>
    internal static class CityGateArt
    {
        /// <summary>Opening half-width.</summary>
        public const float DoorHalf = 3.3f;
        /// <summary>Top of the closed door.</summary>
        public const float DoorHeight = 11.3f;
        /// <summary>Height where the straight jambs meet the round head.</summary>
        public const float ArchY = 8f;
        public const float Ppu = 44f;

        private static Color Rgb(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);
        private static float Sm(float a, float b, float x) => Smooth(a, b, x);

        /// <summary>Signed distance to the opening: negative inside the arch, the round head riding on the
        /// jambs. <paramref name="grow"/> widens it. Below y = 0 the sill clips it.</summary>
        private static float Opening(float x, float y, float grow = 0)
        {
            // Below ArchY the distance is to the straight jambs; above it, to a circle centred at
            // (0, ArchY). The top of the opening is therefore ArchY + DoorHalf = 8 + 3.3 = 11.3,
            // which is DoorHeight.
            float d = y < ArchY ? Mathf.Abs(x) - (DoorHalf + grow) : new Vector2(x, y - ArchY).magnitude - (DoorHalf + grow);
            // Taking the max with -y makes every point below the sill count as outside.
            return Mathf.Max(d, -y);
        }

        /// <summary>Raster in gate-centred metres: <paramref name="f"/> is sampled at each pixel centre, and a
        /// pixel whose alpha comes back non-positive stays clear.</summary>
        private static ArtImage Image(float x0, float x1, float y0, float y1, float ppu, float pivotX, float pivotY,
                                      Fill f)
        {
            int w = Mathf.CeilToInt((x1 - x0) * ppu), h = Mathf.CeilToInt((y1 - y0) * ppu);
            var img = new ArtImage(w, h, ppu) { PivotX = pivotX, PivotY = pivotY };
            // Each iteration writes only its own row of Px, but f runs on many threads at once, so
            // a fill must not share mutable state.
            Parallel.For(0, h, py =>
            {
                for (int px = 0; px < w; px++)
                {
                    float x = x0 + (px + 0.5f) / ppu, y = y0 + (py + 0.5f) / ppu;
                    float alpha = 1f;
                    Color c = f(x, y, 0f, ref alpha);
                    // Pixels with non-positive alpha are never written and keep whatever the
                    // raster already holds.
                    if (alpha <= 0f) continue;
                    c.a = alpha;
                    img.Px[py * w + px] = c;
                }
            });
            return img;
        }

        /// <summary>The arch itself: a stone ring around the opening, banded into drums, shaded at its
        /// edges, mossy and eroded.</summary>
        public static ArtImage Frame(int seed)
        {
            // The bounds cover the ring at its widest, 3.3 + 1.15 + 0.15 ≈ 4.6 m. The pivot 0.2 /
            // 13.3 ≈ 0.01504 puts the sprite origin on the sill at y = 0.
            ArtImage img = Image(-4.9f, 4.9f, -0.2f, 13.1f, Ppu, 0.5f, 0.015037594f, (float x, float y, float d, ref float a) =>
            {
                float stone = Opening(x, y, 1.15f + (Fbm(x * 0.9f, y * 0.9f, seed, 3) - 0.5f) * 0.3f);
                float opening = Opening(x, y, 0.02f);
                // Beyond 0.03 m the edge ramp below is already zero, since 0.5 - 0.03 × 44 =
                // -0.82.
                if (stone > 0.03f || opening < -0.03f) { a = 0f; return Color.clear; }
                // Multiplying by Ppu turns metres into pixels, so both edges fade over about one
                // pixel.
                a = Mathf.Clamp01(Mathf.Min(0.5f - stone * Ppu, 0.5f + opening * Ppu));
                float stack = Fbm(x * 0.8f, y * 0.8f, seed + 2, 4);
                Color stoneC = Color.Lerp(Rgb(64, 72, 70), Rgb(136, 138, 124), stack);
                // A band is the last 0.03 of each period: every 1 / 0.8 = 1.25 m up the jambs, and
                // every 1 / 2.6 radian around the head.
                bool drum = Mathf.Abs(Mathf.Repeat(y > ArchY ? Mathf.Atan2(y - ArchY, x) * 2.6f : y * 0.8f, 1f) - 0.5f) > 0.47f;
                if (drum) stoneC = Mul(stoneC, 0.55f);
                float margin = opening;
                // These checks run in order. A shadowed groove lies 0.1 to 0.2 m from the opening,
                // with a brighter lip inside it.
                if (margin > 0.1f && margin < 0.2f) stoneC = Mul(stoneC, 0.62f);
                if (margin < 0.1f) stoneC = Mul(stoneC, 1.14f);
                if (stone > -0.14f) stoneC = Mul(stoneC, 0.7f);
                float vein = Fbm(x * 0.7f + 3f, y * 0.7f, seed + 4, 3) + Sm(6f, 0f, y) * 0.2f;
                stoneC = Color.Lerp(stoneC, Rgb(48, 92, 74), Sm(0.56f, 0.76f, vein) * 0.6f);
                // The noise takes no y, so the moss falls in vertical streaks that thin towards
                // the floor.
                if (Noise(x * 2.4f, 0.3f, seed + 6) > 0.66f) stoneC = Color.Lerp(stoneC, Rgb(60, 136, 118), 0.3f * Sm(1f, 10f, y));
                stoneC = Mul(stoneC, 0.9f + 0.16f * Noise(x * 8f, y * 8f, seed + 7));
                return stoneC;
            });
            // Wear is applied to the finished raster, after the fill has set its alpha.
            Erode(img, seed);
            return img;
        }

        private static void Erode(ArtImage img, int seed)
        {
            DeepRuin.Erode(img, 0f, 0f, seed + 41, new DeepRuin.Wear
            {
                Edge = 0.1f, Cracks = 0.6f, Grime = 0.5f, Streaks = 0.5f, Barnacles = 0.08f, Sediment = 0.4f,
                Algae = Rgb(30, 58, 48), Stain = Rgb(14, 22, 24), Silt = Rgb(132, 128, 106),
                Raw = Rgb(150, 150, 136)
            });
        }

        /// <summary>One door leaf, the left or right half of the opening up to <see cref="DoorHeight"/>;
        /// the pivot is the hinge on the outer edge. The seam down the middle is dark and the rim against
        /// the arch is shaded.</summary>
        public static ArtImage Leaf(bool left, int seed)
        {
            float x0 = left ? -DoorHalf : 0f, x1 = left ? 0f : DoorHalf;
            // The pivot sits on each leaf's outer edge, x = -3.3 for the left leaf and x = 3.3 for
            // the right one.
            ArtImage img = Image(x0, x1, 0f, DoorHeight, Ppu, left ? 0f : 1f, 0f, (float x, float y, float d, ref float a) =>
            {
                float rim = Opening(x, y, 0.02f);
                if (rim > 0.03f) { a = 0f; return Color.clear; }
                a = Mathf.Clamp01(0.5f - rim * Ppu);
                Color c = DoorColor(x, y, seed);
                // Each leaf keeps 0.05 m (about 2 px) of the dark seam along its inner edge.
                if (Mathf.Abs(x) < 0.05f) c = Rgb(6, 8, 10);
                if (rim > -0.09f) c = Mul(c, 0.5f);
                return c;
            });
            SandHazardArt.Sculpt(img, 0.9f, 0.22f, 0.5f, 0.2f);
            return img;
        }

        /// <summary>The colour of the door at (x, y): weathered stone with a brace panel, cracks along the
        /// edges and the round seal with its glyph ring and gold tablets, streaked with lime.</summary>
        private static Color DoorColor(float x, float y, int seed)
        {
            float rock = Fbm(x * 0.9f, y * 0.9f, seed, 4);
            Color stone = Color.Lerp(Rgb(34, 44, 44), Rgb(86, 88, 70), rock);
            // The leaf's brace panel.
            float d = Mathf.Max(Mathf.Abs(Mathf.Abs(x) - 1.68f) - 1.2f, Mathf.Abs(y - 1.9f) - 1.3f);
            if (d < 0f) stone = Mul(stone, d > -0.12f ? 0.6f : 1.08f);
            // Cracks along the outer edges, repeating up the leaf.
            float grain = Mathf.Repeat(y * 1.05f, 1f) - 0.5f;
            // One round crack, 0.1 m across, every 1 / 1.05 m up each outer edge.
            float crack = new Vector2(Mathf.Abs(x) - 3.02f, grain).magnitude;
            if (crack < 0.1f) stone = Color.Lerp(Rgb(132, 110, 66), Rgb(66, 58, 44), crack / 0.1f);
            Vector2 p = new Vector2(x, y - 6.1f);
            float rq = p.magnitude, th = Mathf.Atan2(p.y, p.x);
            // The seal is centred 6.1 m up. The bands run outward: gold ring (1.56 to 1.72), glyph
            // ring (1.72 to 2.5), outer rim (2.5 to 2.85).
            if (rq < 2.85f)
            {
                stone = Color.Lerp(Rgb(40, 50, 48), Rgb(92, 96, 76), Fbm(x * 1.4f, y * 1.4f, seed + 3, 3));
                if (rq > 2.5f) stone = Color.Lerp(Rgb(166, 130, 62), Rgb(84, 118, 96), Fbm(x * 2f, y * 2f, seed + 4, 3));
                else if (rq > 1.72f)
                {
                    float cell = Mathf.Abs(Mathf.Repeat(th * 3.5f, 1f) - 0.5f);
                    if (Mathf.Abs(rq - 2.1f) < 0.26f && cell < 0.28f && (Mathf.Abs(Mathf.Sin(th * 22f)) > 0.6f || cell < 0.07f))
                        stone = Mul(stone, 0.42f);
                }
                else if (rq > 1.56f) stone = Rgb(150, 118, 58);
                // The tablets: two posts either side of the seal window, and the lintel above it.
                float postL = Mathf.Abs(x) - 0.12f, postR = Mathf.Min(postL, Mathf.Abs(Mathf.Abs(x) - 0.72f) - 0.1f);
                // The tablets are tested after the bands, so they paint over them.
                if (p.y > 0.15f && p.y < 1.2f && rq < 1.5f && postR < 0f) stone = Rgb(170, 138, 70);
                if (p.y > -1.2f && p.y < 0.3f && postL < 0f) stone = Rgb(170, 138, 70);
                if (Mathf.Abs(p.y - 0.2f) < 0.1f && Mathf.Abs(x) < 0.8f) stone = Rgb(170, 138, 70);
            }
            // Lime streaks running down, fading out towards the floor.
            float sigil = Noise(x * DoorHalf, 0.2f, seed + 8);
            stone = Color.Lerp(stone, Rgb(60, 142, 122), Sm(0.54f, 0.74f, sigil) * 0.42f * Sm(1.5f, 10f, y));
            if (Mathf.Abs(Fbm(x * 0.5f + 4f, y * 0.5f, seed + 9, 3) - 0.5f) < 0.006f) stone = Mul(stone, 0.42f);
            return Mul(stone, 0.9f + 0.16f * Noise(x * 9f, y * 9f, seed + 10));
        }

        /// <summary>What lies behind the opening: a gradient from brown at the floor to black, with faint
        /// steps near the bottom.</summary>
        public static ArtImage Void(int seed) =>
            Image(-DoorHalf - 0.1f, DoorHalf + 0.1f, 0f, DoorHeight + 0.1f, 32f, 0.5f, 0f, (float x, float y, float d, ref float a) =>
            {
                // The wider grow lets the void reach under the leaf and arch edges, so no gap
                // shows at their rims.
                if (Opening(x, y, 0.06f) > 0.02f) { a = 0f; return Color.clear; }
                float t = Mathf.Clamp01(y / 9f);
                Color c = Color.Lerp(Rgb(70, 48, 20), Rgb(3, 3, 5), Sm(0f, 0.8f, t + Mathf.Abs(x) * 0.12f));
                // The spacing follows (1 - y/7)² × 8. Steps crowd near the floor, e.g. y ≈ 0.45
                // and 0.94 for the first two, and widen upward.
                float line = Mathf.Pow(Mathf.Max(0.01f, 1f - y / 7f), 2f) * 8f;
                // The steps narrow by 0.3 m per metre of height.
                if (y < 7f && Mathf.Repeat(line, 1f) < 0.16f && Mathf.Abs(x) < 3.2f - y * 0.3f)
                    c = Color.Lerp(c, Rgb(120, 92, 48), 0.5f * (1f - t));
                a = 1f;
                return c;
            });

        /// <summary>A glow mask of the seal: its glyph ring, the two rims and a soft halo.</summary>
        public static ArtImage SealGlow(int seed) =>
            Image(-3.2f, 3.2f, -3.2f, 3.2f, 40f, 0.5f, 0.5f, (float x, float y, float d, ref float a) =>
            {
                float rq = new Vector2(x, y).magnitude;
                float th = Mathf.Atan2(y, x);
                float cell = Mathf.Abs(Mathf.Repeat(th * 3.5f, 1f) - 0.5f);
                // This test must stay identical to the glyph test in DoorColor; otherwise the glow
                // mask drifts off the painted glyphs. Its two rim peaks at radii 2.68 and 1.64
                // fall inside the door's outer band (2.5 to 2.85) and its gold ring (1.56 to
                // 1.72).
                float glyph = Mathf.Abs(rq - 2.1f) < 0.26f && cell < 0.28f && (Mathf.Abs(Mathf.Sin(th * 22f)) > 0.6f || cell < 0.07f) ? 1f : 0f;
                float mark = Mathf.Exp(-Mathf.Pow((rq - 2.68f) / 0.1f, 2f)) + Mathf.Exp(-Mathf.Pow((rq - 1.64f) / 0.06f, 2f));
                float ring = Mathf.Exp(-Mathf.Pow((rq - 2.1f) / 0.72f, 2f)) * 0.28f;
                a = Mathf.Clamp01(glyph + mark + ring);
                return Color.white;
            });

        /// <summary>A spiral vortex mask, 44 m across, fading out at the rim and the centre.</summary>
        public static ArtImage Vortex(int seed) =>
            Image(-22f, 22f, -22f, 22f, 12f, 0.5f, 0.5f, (float x, float y, float d, ref float a) =>
            {
                float rq = Mathf.Max(0.01f, new Vector2(x, y).magnitude);
                if (rq >= 22f) { a = 0f; return Color.clear; }
                float th = Mathf.Atan2(y, x), u = rq / 22f;
                float drift = Fbm(x * 0.12f, y * 0.12f, seed + 71, 3) * 1.6f;
                // A log spiral with three arms; the crack term adds seven finer arms.
                float coil = Mathf.Sin(th * 3f + Mathf.Log(rq + 1f) * 6.4f + drift);
                float crack = Mathf.Sin(th * 7f + Mathf.Log(rq + 1f) * 9f + drift * 2f);
                float g = Sm(0.15f, 0.95f, coil) + Sm(0.55f, 1f, crack) * 0.35f;
                // This is zero inside u = 0.06 (about 1.3 m) and full by u = 0.2. The swapped
                // bounds fade it out from u = 0.45 to the rim.
                float fade = Sm(1f, 0.45f, u) * Sm(0.06f, 0.2f, u);
                a = Mathf.Clamp01(g * fade);
                return Color.white;
            });

        /// <summary>One rune as a glow mask: four strokes snapped to a small grid.</summary>
        public static ArtImage Rune(int i)
        {
            // Seeding from i alone makes each rune index always draw the same glyph.
            int seed = 7100 + i * 13;
            var from = new Vector2[4]; var to = new Vector2[4];
            for (int k = 0; k < 4; k++)
            {
                float ax = Hash01(k, i, seed) - 0.5f, ay = Hash01(k + 5, i, seed) - 0.5f;
                float cx = Hash01(k + 9, i, seed) - 0.5f, cy = Hash01(k + 13, i, seed) - 0.5f;
                // For hash values in [0, 1], endpoints snap to a 0.2 m grid with x within ±0.2 and
                // y within ±0.4, which the ±0.52 raster covers with the glow.
                from[k] = new Vector2(Mathf.Round(ax * 2f) * 0.2f, Mathf.Round(ay * 3f) * 0.2f);
                to[k] = new Vector2(Mathf.Round(cx * 2f) * 0.2f, Mathf.Round(cy * 3f) * 0.2f);
            }
            return Image(-0.52f, 0.52f, -0.52f, 0.52f, 56f, 0.5f, 0.5f, (float x, float y, float d, ref float a) =>
            {
                float best = 9f;
                var p = new Vector2(x, y);
                for (int k = 0; k < 4; k++)
                {
                    var s = to[k] - from[k];
                    // The 1e-5 floor keeps a stroke whose ends coincide from dividing by zero; it
                    // draws as a dot.
                    float u = Mathf.Clamp01(Vector2.Dot(p - from[k], s) / Mathf.Max(1e-5f, s.sqrMagnitude));
                    best = Mathf.Min(best, (p - (from[k] + s * u)).magnitude);
                }
                // This gives a 0.045 m core with a one-pixel edge, plus a Gaussian halo.
                a = Mathf.Clamp01((0.045f - best) * 56f + 0.5f) + Mathf.Exp(-best * best / 0.02f) * 0.5f;
                return Color.white;
            });
        }

        /// <summary>Strips of lit wood between the splits (8 m × 2 m).</summary>
        public static ArtImage WoodSplits(int seed)
        {
            const float w = 8f, h = 2f, ppu = 36f;
            var tex = new ArtImage(Mathf.CeilToInt(w * ppu), Mathf.CeilToInt(h * ppu), ppu);
            int count = 8;
            var cx = new float[count]; var cy = new float[count]; var len = new float[count]; var wide = new float[count];
            for (int i = 0; i < count; i++)
            {
                cx[i] = (Hash01(i, 1, seed) - 0.5f) * w * 0.85f;
                cy[i] = (Hash01(i, 2, seed) - 0.5f) * h * 0.8f;
                len[i] = 0.9f + Hash01(i, 3, seed) * 1.9f;
                // The half-width is greatest at the middle of a split and tapers to zero at its
                // ends, where t = ±1.
                wide[i] = 0.035f + Hash01(i, 4, seed) * 0.05f;
            }
            Parallel.For(0, tex.H, py =>
            {
                for (int px = 0; px < tex.W; px++)
                {
                    float x = (px + 0.5f) / ppu - w / 2f, y = (py + 0.5f) / ppu - h / 2f;
                    float d = 9f, u = 0f;
                    for (int i = 0; i < count; i++)
                    {
                        float t = (x - cx[i]) / len[i];
                        if (Mathf.Abs(t) >= 1f) continue;
                        float s = (Fbm(x * 0.9f, i * 3.1f, seed + 5, 3) - 0.5f) * 0.3f;
                        float half = wide[i] * (1f - t * t);
                        float dd = Mathf.Abs(y - cy[i] - s) - half;
                        // The nearest split wins, and u keeps its half-width so wider splits light
                        // more wood.
                        if (dd < d) { d = dd; u = half; }
                    }
                    if (d > 0.075f) continue;
                    Color c; float a;
                    if (d < 0f)
                    {
                        c = Rgb(26, 16, 12);
                        a = Mathf.Clamp01(-d * ppu + 0.6f);
                    }
                    else
                    {
                        float grain = Noise(x * 9f, y * 26f, seed + 7);
                        c = Color.Lerp(Rgb(176, 134, 88), Rgb(214, 176, 124), grain);
                        // Outside a split, lit wood fades out over 0.075 m.
                        a = Mathf.Clamp01(1f - d / 0.075f) * 0.85f * Sm(0.25f, 0.55f, grain + u * 3f);
                    }
                    c.a = a;
                    tex.Px[py * tex.W + px] = c;
                }
            });
            return tex;
        }

        /// <summary>
        /// Every call passes 0 for d.
        /// </summary>
        private delegate Color Fill(float x, float y, float d, ref float alpha);
    }
}
