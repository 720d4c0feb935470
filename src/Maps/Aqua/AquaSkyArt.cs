/*
 * Procedurally paints the Aqua maps' backdrop and prop images into ArtImage pixel buffers: a sky
 * gradient, a sun, cloud clusters, sandbar islands with palms, a gull and shaded boulders. Most
 * methods allocate their own ArtImage and visit every pixel in row-major order (index y * width +
 * x). Each pixel centre is mapped into a local coordinate frame, and colour and alpha are derived
 * from distance fields, noise and hashes from AquaArt. Boulder combines the RockSd outline with
 * the per-style Pattern texture, and Island hands its trees to Palm. No state is shared between
 * calls.
 */
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Shared sky / clouds / gull images for both Aqua maps.
    internal static class AquaSkyArt
    {
        /// <summary>
        /// Converts 0–255 channel values to Unity's 0–1 Color range; alpha is already given as 0–1.
        /// </summary>
        private static Color Rgb(int r, int g, int b, float a = 1f)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        /// <summary>
        /// Short alias for AquaArt.Smooth, called below with its edges in either order.
        /// </summary>
        private static float Sm(float a, float b, float x)
        {
            return AquaArt.Smooth(a, b, x);
        }

        // 4x512 vertical gradient: deep blue top -> pale blue -> cream low.
        public static ArtImage Sky()
        {
            // Only 4 columns wide because every column is identical; the whole gradient runs along
            // the 512 rows.
            var img = new ArtImage(4, 512, 1f);
            var deep = Rgb(34, 118, 226);
            var mid = Rgb(92, 182, 244);
            var horizon = Rgb(176, 226, 246);
            var cream = Rgb(250, 238, 206);
            for (int y = 0; y < 512; y++)
            {
                // ny runs from 0 at row 0 to exactly 1 at row 511.
                float ny = y / 511f;
                // Three chained blends with overlapping ranges (0–0.09, 0.06–0.42, 0.40–1) start
                // each band before the previous one ends, so cream at row 0 turns into deep blue
                // at row 511 without flat seams.
                var c = Color.Lerp(cream, horizon, Sm(0f, 0.09f, ny));
                c = Color.Lerp(c, mid, Sm(0.06f, 0.42f, ny));
                c = Color.Lerp(c, deep, Sm(0.40f, 1f, ny));
                for (int x = 0; x < 4; x++)
                {
                    img.Px[y * 4 + x] = c;
                }
            }

            return img;
        }

        // Soft daylight sun disc.
        public static ArtImage Sun()
        {
            const int S = 256;
            var img = new ArtImage(S, S, 16f);
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Pixel centres map into -1..1 on both axes, so r is 0 in the middle and about
                    // 1.41 in the corners.
                    float ux = (x + 0.5f) / S * 2f - 1f, uy = (y + 0.5f) / S * 2f - 1f;
                    float r = Mathf.Sqrt(ux * ux + uy * uy);
                    // Edges are passed high-to-low, so this solid-disc term falls away across the
                    // narrow band r = 0.17 to 0.2.
                    float disc = Sm(0.2f, 0.17f, r);
                    // The halo and ray terms both reach zero at r = 1, so the corners outside the
                    // inscribed circle end up with alpha 0.
                    float halo = Mathf.Pow(Mathf.Clamp01(1f - r), 2.6f) * 0.62f;
                    float ray = Mathf.Atan2(uy, ux);
                    // Twelve brightness lobes around the centre, bent by a slower five-fold sine
                    // so the rays are irregular, and faded with the cube of (1 - r).
                    float rays = (0.5f + 0.5f * Mathf.Sin(ray * 12f + Mathf.Sin(ray * 5f) * 2f))
                                 * Mathf.Pow(Mathf.Clamp01(1f - r), 3f) * 0.20f;
                    float a = Mathf.Clamp01(disc + halo + rays);
                    // Colour moves from warm yellow toward white as the disc and part of the halo
                    // grow, so the centre is white and the fringe warm.
                    var c = Color.Lerp(Rgb(255, 232, 170), Color.white,
                                       Mathf.Clamp01(disc + halo * 0.6f));
                    c.a = a;
                    img.Px[y * S + x] = c;
                }
            }

            return img;
        }

        // 624x144 puffy cloud cluster (SDF union of warped circles).
        public static ArtImage Cloud(int seed)
        {
            // 52 x 12 world units at 12 pixels per unit gives 624 x 144 pixels.
            const int W = 52 * 12, H = 12 * 12;
            var img = new ArtImage(W, H, 12f) { PivotY = 0f };
            // Seven plus the floor of five times the hash; a hash of 0.5 gives 9 circles.
            int n = 7 + (int)(AquaArt.Hash01(seed, 1, 77) * 5f);
            var cxs = new float[n];
            var cys = new float[n];
            var rrs = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Centres spread evenly over u = -1..1, and arch = 1 - u² peaks in the middle, so
                // central circles are larger and higher: at u = 0 the radius is 6.2–8.0 and the
                // centre height 3.8–5.2, shrinking toward 2.6 and 1.2 at the ends.
                float u = (i + 0.5f) / n * 2f - 1f;
                cxs[i] = u * 18f + (AquaArt.Hash01(seed, i, 78) - 0.5f) * 4f;
                float arch = 1f - u * u;
                rrs[i] = 2.6f + arch * 3.6f + AquaArt.Hash01(seed, i, 79) * 1.8f;
                cys[i] = 1.2f + arch * 2.6f + AquaArt.Hash01(seed, i, 80) * 1.4f;
            }
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Pixel centres become world units with x in -26..26 and y in 0..12, the same
                    // frame as the circle centres.
                    float wx = (x + 0.5f) / 12f - 26f, wy = (y + 0.5f) / 12f;
                    // One fbm value per pixel, centred on 0.5 and scaled by 3.4, is added to the
                    // distance below so the circle outlines turn lumpy.
                    float warp = (AquaArt.Fbm(wx * 0.22f, wy * 0.22f, seed + 5, 4) - 0.5f) * 3.4f;
                    float sc = float.MaxValue;
                    float tops = 0f;
                    for (int i = 0; i < n; i++)
                    {
                        float dxp = wx - cxs[i], dyp = wy - cys[i];
                        // sc keeps the smallest signed circle distance, negative inside any
                        // circle, which forms the union of all circles.
                        sc = Mathf.Min(sc, Mathf.Sqrt(dxp * dxp + dyp * dyp) - rrs[i]);
                        // Each circle adds a highlight cone centred 1.2 units lower in x and 1.6
                        // units higher in y than the circle, reaching zero at radius + 0.8;
                        // overlaps stack and are clamped later.
                        tops += Mathf.Clamp01(1f - Mathf.Sqrt((dxp + 1.2f) * (dxp + 1.2f) + (dyp - 1.6f) * (dyp - 1.6f))
                                              / (rrs[i] + 0.8f));
                    }

                    sc += warp;
                    // ground is positive below about wy = 0.7, and taking the max with sc cuts the
                    // cluster off with a flat, slightly warped base.
                    float ground = 0.7f + warp * 0.2f - wy;
                    float shape = Mathf.Max(sc, ground);
                    // Pixels more than 1.6 outside the warped shape are not written.
                    if (shape > 1.6f)
                    {
                        continue;
                    }

                    // Alpha ramps over shape values from 1.6 down to -0.6, a soft edge about two
                    // world units wide, and is capped at 0.96 below.
                    float a = Sm(1.6f, -0.6f, shape);
                    float top = Mathf.Clamp01(tops * 0.9f);
                    // Lower rows get a blue-grey underside tint, weakened where the top highlight
                    // is strong.
                    float shade = Sm(3.4f, 0.8f, wy);
                    var c = Color.Lerp(Rgb(198, 222, 244), Color.white, top);
                    c = Color.Lerp(c, Rgb(160, 196, 232), shade * (1f - top * 0.6f));
                    c = AquaArt.Mul(c, 0.97f + 0.05f * AquaArt.Noise(wx * 0.9f, wy * 1.6f, seed + 9));
                    c.a = a * 0.96f;
                    img.Px[y * W + x] = c;
                }
            }

            return img;
        }

        // Sandbars: dome with fbm ridge and a few palm trees.
        public static ArtImage Island(int index, int seed)
        {
            // Index 0 gives a 26-unit half-width, 9-unit tall sandbar and any other index 15 by 6;
            // at 14 pixels per unit that is 728 x 126 or 420 x 84 pixels.
            float hw = index == 0 ? 26f : 15f, top = index == 0 ? 9f : 6f;
            const int Ppu = 14;
            int W = Mathf.CeilToInt(hw * 2f * Ppu), H = Mathf.CeilToInt(top * Ppu);
            var img = new ArtImage(W, H, 14f) { PivotY = 0f };
            var sand = index == 0 ? Rgb(112, 170, 178) : Rgb(138, 190, 200);
            var deep = index == 0 ? Rgb(70, 138, 138) : Rgb(104, 164, 172);
            for (int x = 0; x < W; x++)
            {
                float ux = (x + 0.5f) / Ppu - hw;
                float dn = Mathf.Abs(ux) / hw;
                // Column height: a dome of top * 0.62 at the centre (5.58 units for index 0)
                // falling to 0 at the edges, plus fbm noise whose strength also fades to zero at
                // the ends.
                float ridge = Mathf.Pow(Mathf.Max(0f, 1f - dn * dn), 1.4f) * top * 0.62f
                              + (AquaArt.Fbm(ux * 0.3f, 0.5f, seed, 3) - 0.5f) * 1.5f * (1f - dn);
                for (int y = 0; y < H; y++)
                {
                    float uy = (y + 0.5f) / Ppu;
                    // shield is how far the ridge lies above this pixel; rows more than one pixel
                    // above it are skipped.
                    float shield = ridge - uy;
                    if (shield < -1f / Ppu)
                    {
                        continue;
                    }

                    var c = Color.Lerp(deep, sand, Mathf.Clamp01(uy / (top * 0.7f)));
                    c = AquaArt.Mul(c, 0.96f + 0.1f * AquaArt.Fbm(ux * 0.8f, uy * 0.8f, seed + 2, 2));
                    // Multiplying by Ppu turns the distance into pixels, so alpha goes from 0 to 1
                    // across the single pixel straddling the ridge line.
                    c.a = Mathf.Clamp01(shield * Ppu + 0.5f);
                    img.Px[y * W + x] = c;
                }
            }

            int palms = index == 0 ? 6 : 3;
            for (int i = 0; i < palms; i++)
            {
                // Palms stay within about ±0.55 of the half-width, away from the thin tips.
                float px = (AquaArt.Hash01(seed, i, 61) - 0.5f) * hw * 1.1f;
                float dn = Mathf.Abs(px) / hw;
                // Same dome as the ridge but without noise, lowered by 0.2 so the trunk base
                // starts inside the sand.
                float py = Mathf.Pow(Mathf.Max(0f, 1f - dn * dn), 1.4f) * top * 0.62f - 0.2f;
                float trunkH = 2.2f + AquaArt.Hash01(seed, i, 62) * 1.6f;
                float lean = (AquaArt.Hash01(seed, i, 63) - 0.5f) * 1.8f;
                Palm(img, Ppu, hw, px, py, trunkH, lean, deep);
            }

            return img;
        }

        /// <summary>
        /// x is measured from the island centre (hence the + hw offset) and y from row 0, both in
        /// world units.
        /// </summary>
        private static void Palm(ArtImage img, float ppu, float hw, float x, float y, float h,
            float lean, Color col)
        {
            var dark = (Color32)AquaArt.Mul(col, 0.82f);
            void Dot(float wx, float wy, float r)
            {
                // With r = 0.09 at 14 pixels per unit, rr is 2, a disc 5 pixels wide; dots past
                // the image border are clipped and the colour overwrites rather than blends.
                int cx = Mathf.RoundToInt((wx + hw) * ppu), cy = Mathf.RoundToInt(wy * ppu);
                int rr = Mathf.CeilToInt(r * ppu);
                for (int yy = -rr; yy <= rr; yy++)
                {
                    for (int xx = -rr; xx <= rr; xx++)
                    {
                        int px2 = cx + xx, py2 = cy + yy;
                        if (px2 < 0 || py2 < 0 || px2 >= img.W || py2 >= img.H)
                        {
                            continue;
                        }

                        if (xx * xx + yy * yy <= rr * rr)
                        {
                            img.Px[py2 * img.W + px2] = dark;
                        }
                    }
                }
            }

            for (float t = 0f; t <= 1f; t += 0.03f)
            {
                // The x offset grows with t², so a nonzero lean bends the trunk toward the crown
                // at x + lean.
                Dot(x + lean * t * t, y + h * t, 0.09f);
            }

            float topX = x + lean, topY = y + h;
            for (int i = 0; i < 6; i++)
            {
                // Six fronds fan between -1.5 and +1.5 radians from vertical; sin gives the
                // sideways reach, cos the rise, -t² the droop, and the dot radius tapers to 40% at
                // the tip.
                float ang = (i / 5f - 0.5f) * 3f;
                float len = 1.5f;
                for (float t = 0f; t <= 1f; t += 0.06f)
                {
                    Dot(topX + Mathf.Sin(ang) * len * t,
                        topY + Mathf.Cos(ang) * len * t - t * t * 1f,
                        0.09f * (1f - t * 0.6f));
                }
            }
        }

        // 96x40 white swept wings against the sky.
        public static ArtImage Gull()
        {
            const int W = 96, H = 40;
            var img = new ArtImage(W, H, 32f);
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W * 2f - 1f, v = (y + 0.5f) / H;
                    float au = Mathf.Abs(u);
                    // The wing centreline sits at v = 0.28 at the body, arches to about 0.71 near
                    // |u| = 0.54 and drops to about 0.37 at the tips.
                    float wing = 0.28f + 0.5f * Mathf.Sin(au * 2.9f) * (1f - au * 0.25f);
                    float thick = 0.1f * (1f - au) + 0.015f;
                    float line = Mathf.Abs(v - wing) - thick;
                    // One pixel row is 1/40 in v, so the factor 40 makes the edge ramp one pixel
                    // wide.
                    float a = Mathf.Clamp01(0.5f - line * 40f);
                    if (a <= 0f)
                    {
                        continue;
                    }

                    var c = Rgb(248, 250, 252);
                    c = Color.Lerp(c, Rgb(70, 90, 110), Sm(0.7f, 1f, au));
                    c.a = a;
                    img.Px[y * W + x] = c;
                }
            }

            return img;
        }

        /// <summary>
        /// Approximate signed distance to a lumpy rock in -1..1 space, negative inside: a 0.86 base
        /// radius perturbed by 3-, 5- and 9-lobe sines with seed-dependent phases, so the radius
        /// stays within 0.86 ± 0.093.
        /// </summary>
        private static float RockSd(float x, float y, int seed)
        {
            float a = Mathf.Atan2(y, x);
            float r = Mathf.Sqrt(x * x + y * y);
            float rk = 0.86f + 0.045f * Mathf.Sin(a * 3f + seed)
                       + 0.03f * Mathf.Sin(a * 5f + seed * 2f)
                       + 0.018f * Mathf.Sin(a * 9f + seed * 3f);
            return r - rk;
        }

        private static Color Pattern(AquaStyle style, float x, float y, float d, int seed)
        {
            // n is a shared fbm value that varies the base tone in every branch.
            float n = AquaArt.Fbm(x * 3f, y * 3f, seed, 3);
            switch (style)
            {
                case AquaStyle.Coral:
                {
                    var c = Color.Lerp(Rgb(236, 138, 134), Rgb(250, 190, 176), n);
                    var cell = AquaArt.Voronoi(x * 4f, y * 4f, 1f, 0.9f, seed + 3);
                    return cell.F1 < 0.20f ? AquaArt.Mul(c, 0.62f) : c;
                }
                case AquaStyle.Moss:
                {
                    var stone = Color.Lerp(Rgb(84, 104, 118), Rgb(116, 138, 148), n);
                    // Moss coverage rises with y, its border wobbled by noise, blending stone into
                    // green over roughly y = -0.25..0.2.
                    float up = Sm(-0.25f, 0.2f, y + (n - 0.5f) * 0.5f);
                    return Color.Lerp(stone, Rgb(84, 158, 104), up);
                }
                case AquaStyle.Wreck:
                case AquaStyle.GhostWreck:
                {
                    // The fractional part repeats 4.2 times per unit along y, sheared by 0.22 x,
                    // and the first 8% of each period becomes a dark gap at 42% brightness.
                    float plank = Mathf.Repeat((y + x * 0.22f) * 4.2f, 1f);
                    var w = style == AquaStyle.Wreck
                        ? Color.Lerp(Rgb(112, 76, 46), Rgb(150, 106, 66), n)
                        : Color.Lerp(Rgb(96, 104, 92), Rgb(136, 144, 128), n);
                    w = AquaArt.Mul(w, 0.92f + 0.14f * Mathf.Sin(x * 34f + n * 7f));
                    if (plank < 0.08f)
                    {
                        return AquaArt.Mul(w, 0.42f);
                    }

                    var nail = AquaArt.Voronoi(x * 2.4f, y * 2.4f, 1f, 0.8f, seed + 4);
                    return nail.F1 < 0.05f ? Rgb(170, 150, 120) : w;
                }
                case AquaStyle.Rust:
                // Rust and Metal share this branch and give the same result.
                case AquaStyle.Metal:
                {
                    var m = Color.Lerp(Rgb(84, 92, 102), Rgb(122, 128, 134), n);
                    float rust = Sm(0.42f, 0.66f, AquaArt.Fbm(x * 2.6f, y * 2.6f, seed + 8, 3));
                    m = Color.Lerp(m, Color.Lerp(Rgb(126, 62, 30), Rgb(178, 96, 44), n), rust);
                    // Bolt lines are vertical strips where the fractional part of 2.2x + 0.3 lies
                    // within 0.03 of 0.5.
                    bool bolt = Mathf.Abs(Mathf.Repeat(x * 2.2f + 0.3f, 1f) - 0.5f) < 0.03f;
                    return bolt ? AquaArt.Mul(m, 0.5f) : m;
                }
                case AquaStyle.Bone:
                {
                    var b = Color.Lerp(Rgb(214, 204, 178), Rgb(238, 232, 212), n);
                    var cell = AquaArt.Voronoi(x * 7f, y * 7f, 1f, 0.9f, seed + 6);
                    return cell.F1 < 0.13f ? AquaArt.Mul(b, 0.74f) : b;
                }
                case AquaStyle.Ruins:
                {
                    var r = Color.Lerp(Rgb(120, 126, 124), Rgb(170, 172, 160), n);
                    bool seam = Mathf.Abs(Mathf.Repeat(y * 2.4f, 1f) - 0.5f) < 0.035f;
                    return seam ? AquaArt.Mul(r, 0.55f) : r;
                }
                case AquaStyle.Vent:
                {
                    var k = Color.Lerp(Rgb(30, 26, 28), Rgb(58, 48, 46), n);
                    var c = AquaArt.Voronoi(x * 3f, y * 3f, 1f, 0.9f, seed + 7);
                    bool crack = c.F2 - c.F1 < 0.05f;
                    return crack ? Color.Lerp(Rgb(255, 170, 60), Rgb(226, 70, 24), n) : k;
                }
                case AquaStyle.Abyss:
                {
                    var k = Color.Lerp(Rgb(26, 30, 44), Rgb(52, 58, 76), n);
                    var c = AquaArt.Voronoi(x * 3.4f, y * 3.4f, 1f, 0.9f, seed + 2);
                    if (c.F2 - c.F1 < 0.04f)
                    {
                        return AquaArt.Mul(k, 0.5f);
                    }

                    // Spots need both a small F1 and a cell whose index hash is below 0.4.
                    bool spot = c.F1 < 0.05f && AquaArt.Hash01(c.Ix, c.Iy, seed) < 0.4f;
                    return spot ? Rgb(120, 240, 230) : k;
                }
                case AquaStyle.Tentacle:
                {
                    return Color.Lerp(KrakenArt.SkinDark, KrakenArt.SkinLight, n);
                }
                // DeepSand and every style not listed above end up here.
                default:
                {
                    var sand = style == AquaStyle.DeepSand
                        ? Color.Lerp(Rgb(132, 124, 108), Rgb(174, 164, 142), n)
                        : Color.Lerp(Rgb(214, 188, 134), Rgb(240, 222, 170), n);
                    var c = AquaArt.Voronoi(x * 5f, y * 5f, 1f, 0.9f, seed + 5);
                    if (c.F1 < 0.10f && AquaArt.Hash01(c.Ix, c.Iy, seed + 1) < 0.3f)
                    {
                        return AquaArt.Mul(sand, 0.7f); // pebbles
                    }

                    // A sine along y, nudged by noise, adds faint ripples of ±3% brightness.
                    return AquaArt.Mul(sand, 0.96f + 0.06f * Mathf.Sin((y + n * 0.2f) * 24f));
                }
            }
        }

        // Shared mini platform.
        public static ArtImage MiniPlatform(AquaStyle style, float worldWidth, int seed)
        {
            // Half the width minus a small margin, never below 0.3: a width of 2 gives 0.96, and
            // 0.5 is raised from 0.21 to 0.3.
            return AquaArt.Platform(style, 0.01f, 0.01f, Mathf.Max(0.3f, worldWidth * 0.5f - 0.04f),
                seed, 72f);
        }

        public static ArtImage Boulder(AquaStyle style, int size, float ppu, int seed)
        {
            var img = new ArtImage(size, size, ppu);
            // One pixel spans 2/size in -1..1 space, so aa equals 1.2 pixels; anything farther
            // outside the rock is skipped.
            float aa = 2.4f / size;
            var light = new Vector2(-0.4f, 0.9f).normalized;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f, v = (y + 0.5f) / size * 2f - 1f;
                    float d = RockSd(u, v, seed);
                    if (d > aa)
                    {
                        continue;
                    }

                    var c = Pattern(style, u, v, d, seed);
                    const float eps = 0.02f;
                    // Central differences of the distance field give the surface direction; a zero
                    // gradient falls back to Vector2.up.
                    var n = new Vector2(RockSd(u + eps, v, seed) - RockSd(u - eps, v, seed),
                                        RockSd(u, v + eps, seed) - RockSd(u, v - eps, seed));
                    n = n.sqrMagnitude > 1e-8f ? n.normalized : Vector2.up;
                    // w is 1 at the rim and 0 deeper than 0.3125 inside, so directional light
                    // shapes only the rounded edge and the interior gets a flat 0.86.
                    float w = Mathf.Clamp01(1f + d * 3.2f);
                    float shade = 0.72f + 0.42f * Vector2.Dot(n, light) * w + 0.14f * (1f - w);
                    c = AquaArt.Mul(c, shade);
                    // A dark outline covers the outer 0.075 of the rock, fading in between d =
                    // -0.075 and -0.04.
                    if (d > -0.075f)
                    {
                        c = Color.Lerp(c, Rgb(14, 12, 16), Sm(-0.075f, -0.04f, d));
                    }

                    // Alpha falls from 1 to 0 across one aa width centred on d = 0.
                    c.a = Mathf.Clamp01(0.5f - d / aa);
                    img.Px[y * size + x] = c;
                }
            }

            return img;
        }
    }
}
