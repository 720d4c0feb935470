/*
 * Renders one map block as a procedural bone picture and returns it as an image. Block sizes a
 * canvas from the block's half extents plus its R padding and adds part-specific margins. It then
 * dispatches on Part to one drawing routine, which paints ivory shapes from signed distance
 * helpers, strokes, segments and discs. Weather then marks only the light bone pixels, and the ink
 * outline is added before the image is taken. All colours are fixed opaque constants shared by
 * every part.
 */
using System;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Bone art for map blocks, drawn as outlined, weathered shapes.
    internal static class DeepBones
    {
        /// <summary>
        /// Part codes matched against AquaBlock.Part; Block draws a pelvis for any value not
        /// handled by an earlier case.
        /// </summary>
        public const int Vertebra = 1;
        public const int Rib = 2;
        public const int Cranium = 3;
        public const int Rostrum = 4;
        public const int Mandible = 5;
        public const int Flipper = 6;
        public const int Pelvis = 7;

        /// <summary>
        /// Light and shaded bone tones that Lit blends between; Hollow fills holes and is dark
        /// enough (red about 0.10) that Weather skips it.
        /// </summary>
        private static readonly Color Ivory = Rgb(208, 196, 168);
        private static readonly Color Shade = Rgb(150, 134, 106);
        private static readonly Color Hollow = Rgb(26, 24, 26);
        private static readonly Color Ink = Rgb(16, 16, 20);

        private static Color Rgb(int r, int g, int b)
        {
            // Converts 0–255 channels to Unity's 0–1 floats, always fully opaque.
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        private static float Sm(float a, float b, float x)
        {
            return AquaArt.Smooth(a, b, x);
        }

        /// <summary>
        /// Approximate signed distance to an axis-aligned ellipse: the normalised radius minus one,
        /// scaled by the smaller radius. It is negative inside, 0 one rx right of the centre, and
        /// exactly minus min(rx, ry) at the centre.
        /// </summary>
        private static float Ell(Vector2 p, float cx, float cy, float rx, float ry)
        {
            float dx = (p.x - cx) / rx;
            float dy = (p.y - cy) / ry;
            return ((Mathf.Sqrt(dx * dx + dy * dy) - 1f) * Mathf.Min(rx, ry));
        }

        /// <summary>
        /// Signed distance to a capsule whose radius changes linearly from ra at a to rb at b. p is
        /// projected onto the segment, the parameter is clamped to 0–1, and the lerped radius is
        /// subtracted from the distance to that nearest point.
        /// </summary>
        private static float Seg(Vector2 p, Vector2 a, Vector2 b, float ra, float rb)
        {
            Vector2 c = b - a;
            // The 1e-6 floor keeps a zero-length segment from dividing by zero; t is then 0 and
            // the result is a disc of radius ra around a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, c) / Mathf.Max(1e-6f, c.sqrMagnitude));
            return (p - (a + c * t)).magnitude - Mathf.Lerp(ra, rb, t);
        }

        public static ArtImage Block(AquaBlock b, int seed, float maxPpu)
        {
            // Half sizes are floored at 0.01, so a zero or negative block size still yields a
            // canvas; R is added on every side as padding.
            float hw = Mathf.Max(b.W, 0.01f);
            float hh = Mathf.Max(b.H, 0.01f);
            float pad = b.R;
            float shapeHw = hw + pad;
            float shapeHh = hh + pad;
            // Extra margin beyond the shape for parts that spill past it; Rib, Rostrum, Mandible
            // and Flipper keep the 0.5 by 1.4 default.
            float clipHw = 0.5f;
            float clipHh = 1.4f;
            switch (b.Part)
            {
                case Vertebra:
                    clipHw = 0.5f;
                    // The vertebra's spine tip reaches 2.4k + 0.13k above the shape, and its
                    // processes reach 0.55k below it. Scaling this margin by the same k = shapeHh
                    // / 0.9 that DrawVertebra uses keeps those parts on the canvas.
                    clipHh = 2.9f * (shapeHh / 0.9f);
                    break;
                case Cranium:
                    clipHw = 0.6f;
                    clipHh = 1.9f;
                    break;
                case Pelvis:
                    clipHh = 0.7f;
                    break;
            }

            // Resolution is capped at 48 pixels per unit, whatever maxPpu is.
            float ppu = Mathf.Min(maxPpu, 48f);
            // Canvas size example: a 1 by 0.5 block with R 0.2 and the default margins gives
            // 2*(1.2+0.5) = 3.4 wide and 2*(0.7+1.4) = 4.2 tall.
            ArtCanvas cv = new ArtCanvas(2f * (shapeHw + clipHw), 2f * (shapeHh + clipHh), ppu, 0.5f, 0.5f);
            switch (b.Part)
            {
                case Vertebra:
                    DrawVertebra(cv, shapeHw, shapeHh, seed);
                    break;
                case Rib:
                    DrawRib(cv, shapeHw, pad, seed);
                    break;
                case Cranium:
                    DrawCranium(cv, shapeHw, shapeHh, seed);
                    break;
                case Rostrum:
                    DrawRostrum(cv, shapeHw, pad, seed);
                    break;
                case Mandible:
                    DrawMandible(cv, shapeHw, pad, seed);
                    break;
                case Flipper:
                    DrawFlipper(cv, shapeHw, pad, seed);
                    break;
                default:
                    DrawPelvis(cv, shapeHw, pad, seed);
                    break;
            }

            Weather(cv, seed);
            cv.Outline(Ink, 1.7f);
            return cv.Image(0.5f, 0.5f);
        }

        // Grain, streaks and marrow cells written over already drawn bones, limited to pixels
        // the bone actually covers.
        private static void Weather(ArtCanvas cv, int seed)
        {
            // xx / Ppu converts pixels to canvas units, so the wear pattern keeps its scale at any
            // resolution.
            for (int yy = 0; yy < cv.H; yy++)
            {
                for (int xx = 0; xx < cv.W; xx++)
                {
                    Color col = cv.C[yy * cv.W + xx];
                    // Transparent pixels and pixels whose red is under 0.2 are left alone. This
                    // spares the Hollow holes and the deep parts of the cranium's openings.
                    if (col.a <= 0f || col.r < 0.2f)
                    {
                        continue;
                    }

                    float px = xx / cv.Ppu;
                    float py = yy / cv.Ppu;
                    float grain = AquaArt.Fbm(px * 0.8f, py * 0.8f, seed + 3, 3);
                    // Base multiplier from low-frequency grain; grain 0.5 gives 0.99.
                    float mul = 0.84f + 0.30f * grain;
                    // Horizontal streaks come from a sine in y warped by noise, changing
                    // brightness by at most 3 percent.
                    float streak = Mathf.Sin(py * 19f + AquaArt.Fbm(px * 0.5f, py * 2f, seed + 5, 2) * 6f);
                    mul *= 0.97f + 0.03f * streak;
                    AquaArt.Cell cell = AquaArt.Voronoi(px, py, 0.28f, 0.9f, seed + 7);
                    // Pits: cells whose hash is under 0.3 get a dark spot, at 66 percent
                    // brightness, where the distance to the cell point is under 0.03 to 0.06.
                    if (AquaArt.Hash01(cell.Ix, cell.Iy, seed + 9) < 0.3f &&
                        cell.F1 < 0.03f + 0.03f * AquaArt.Hash01(cell.Ix, cell.Iy, seed + 11))
                    {
                        mul *= 0.66f;
                    }

                    // Cracks: pixels where a noise field sits within 0.0035 of 0.5 form thin
                    // contour lines, darkened to 74 percent.
                    if (Mathf.Abs(AquaArt.Fbm(px * 0.55f + 3f, py * 0.55f, seed + 13, 3) - 0.5f) < 0.0035f)
                    {
                        mul *= 0.74f;
                    }

                    // Marrow stain: where a third noise field climbs from 0.56 to 0.72, the pixel
                    // blends up to 30 percent toward a dull olive tone carrying the same
                    // multiplier. Alpha is kept.
                    float marrow = Sm(0.56f, 0.72f, AquaArt.Fbm(px * 0.5f + 7f, py * 0.5f, seed + 15, 3));
                    Color scarred = new Color(col.r * mul, col.g * mul, col.b * mul, col.a);
                    cv.C[yy * cv.W + xx] = Color.Lerp(scarred, new Color(0.42f * mul, 0.42f * mul, 0.30f * mul, col.a),
                        marrow * 0.3f);
                }
            }
        }

        // Top light shared by every bone.
        private static Color Lit(Vector2 p, float up, float span)
        {
            // p.y = up gives a mid tone, up + span gives full Ivory, and up - span gives full
            // Shade; the 0.1 floor guards tiny spans.
            float light = Mathf.Clamp01((p.y - up) / Mathf.Max(0.1f, span) * 0.5f + 0.5f);
            return Color.Lerp(Shade, Ivory, light);
        }

        private static void DrawVertebra(ArtCanvas cv, float hw, float hh, int seed)
        {
            // k scales every detail from a reference half height of 0.9, matching the margin that
            // Block gives vertebrae.
            float k = hh / 0.9f;
            float by = hh;
            float anchor = -0.9f * k;
            // The spine is drawn first so the body covers its base. It runs from just below the
            // top edge up and left to a tip 2.4k higher, narrowing from 0.42k to 0.13k.
            cv.Seg(new Vector2(0.12f * k, by - 0.2f * k), new Vector2(anchor, by + 2.4f * k), 0.42f * k, 0.13f * k,
                Ivory, 0.3f);
            // Two transverse processes slant down and outward past the body's corners, in the
            // shaded tone.
            cv.Seg(new Vector2(-0.2f * k, -hh * 0.5f), new Vector2(-hw - 0.15f * k, -hh - 0.55f * k), 0.24f * k,
                0.1f * k, Shade, 0.3f);
            cv.Seg(new Vector2(0.2f * k, -hh * 0.5f), new Vector2(hw + 0.15f * k, -hh - 0.55f * k), 0.24f * k, 0.1f * k,
                Shade, 0.3f);
            cv.Shape(new Vector2(-hw, -hh), new Vector2(hw, hh), p =>
            {
                // The half height shrinks to 0.84 hh at the centre and returns to hh at the ends,
                // giving a waisted body. The max of the two box terms is the box's signed
                // distance.
                float taper = 0.84f + 0.16f * Mathf.Pow(Mathf.Abs(p.x) / hw, 2.4f);
                float hy = hh * taper;
                return Mathf.Max(Mathf.Abs(p.x) - hw, Mathf.Abs(p.y) - hy);
            }, (p, d) =>
            {
                Color col = Lit(p, 0f, hh);
                float ax = Mathf.Abs(p.x) / hw;
                // A darker band at 76–84 percent of the half width on each side marks the end
                // plates.
                if (ax > 0.76f && ax < 0.84f)
                {
                    col = AquaArt.Mul(col, 0.72f);
                }

                return col;
            });
            // The canal disc is drawn last so it shows over the spine's base.
            cv.Disc(new Vector2(0f, by + 0.06f * k), 0.17f * k, Hollow, 0f);
        }

        private static void DrawRib(ArtCanvas cv, float halfLen, float r, int seed)
        {
            // Scales the arch height by 0.72 plus a quarter of a seeded hash, so the curve varies
            // with the seed.
            float sign = 0.72f + 0.25f * AquaArt.Hash01(seed, 2, 9);
            Vector2[] path = new Vector2[22];
            for (int i = 0; i < 22; i++)
            {
                float t = i / 21f;
                float x = Mathf.Lerp(-halfLen + 0.2f, halfLen - 0.3f, t);
                // Raising t to 0.8 moves the peak to about t 0.42. y runs from -0.45*sign at both
                // ends up to 0.55*sign at the top.
                float y = sign * (Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f)) - 0.45f);
                path[i] = new Vector2(x, y);
            }

            // The rib thickens from 0.56r at the first point to 1.04r at the last, where the head
            // is attached.
            cv.Stroke(path, r * 0.56f, r * 1.04f, Ivory, 0.34f);
            Vector2 end = path[21];
            // The head is a neck rising up and right to a round knob, plus a shaded process going
            // down and right, all from the last path point.
            cv.Seg(end, end + new Vector2(0.42f, 0.42f), r * 0.72f, r * 0.42f, Ivory, 0.3f);
            cv.Disc(end + new Vector2(0.5f, 0.5f), r * 0.55f, Ivory, 0.35f);
            cv.Seg(end, end + new Vector2(0.55f, -0.30f), r * 0.6f, r * 0.34f, Shade, 0.3f);
        }

        // Skull: a dome with a crest, a snout reaching right, a cheek ridge and a neck knob,
        // with an eye socket, the foramen magnum and a nasal opening.
        private static void DrawCranium(ArtCanvas cv, float hw, float hh, int seed)
        {
            // Union, by the min of their distances, of a dome, a back crest, a tapering snout
            // capsule, a low cheek ridge and a neck knob.
            Func<Vector2, float> skull = p =>
            {
                float dome = Ell(p, -1.1f, 0.25f, 3.1f, 2.5f);
                float crest = Ell(p, -2.5f, 1.5f, 1.5f, 1.6f);
                float sinusc = Seg(p, new Vector2(0.8f, 0.3f), new Vector2(hw + 0.45f, -0.25f), 1.95f, 0.95f);
                float ridge = Seg(p, new Vector2(-1.9f, -1.85f), new Vector2(2.4f, -1.6f), 0.42f, 0.34f);
                float neck = Ell(p, -hw + 0.2f, -1.05f, 0.72f, 0.66f);
                return Mathf.Min(Mathf.Min(Mathf.Min(dome, crest), sinusc), Mathf.Min(ridge, neck));
            };
            cv.Shape(new Vector2(-hw - 1f, -hh - 1f), new Vector2(hw + 1f, hh + 1f), skull, (p, d) =>
            {
                // Holes are tested in the order eye, foramen, nasal, and the first hit wins, so
                // any overlap resolves to the eye.
                float eye = Ell(p, 1.55f, -0.72f, 0.96f, 0.82f);
                if (eye < 0f)
                {
                    // The blend never passes 0.7, so red stays under about 0.195 and Weather
                    // leaves the whole socket unmarked.
                    return Color.Lerp(Hollow, Rgb(60, 54, 48), Sm(-0.2f, 0f, eye) * 0.7f);
                }

                float foramen = Ell(p, -1.05f, -0.55f, 1.4f, 0.92f);
                if (foramen < 0f)
                {
                    // Red shades from 40/255 in the middle to 84/255 at the rim; only the outer
                    // part, where red passes 0.2, gets weathered.
                    return Color.Lerp(Rgb(40, 36, 34), Rgb(84, 74, 62), Sm(-0.25f, 0f, foramen));
                }

                float nasal = Ell(p, 1.1f, 1.55f, 0.72f, 0.30f);
                if (nasal < 0f)
                {
                    return Hollow;
                }

                Color col = Lit(p, 0f, hh);
                // A wavy suture near x 0.1, drawn only above y -0.6.
                float suture = Mathf.Abs(p.x - 0.1f - 0.5f * Mathf.Sin(p.y * 2.2f) -
                    0.12f * Mathf.Sin(p.y * 7f));
                if (suture < 0.035f && p.y > -0.6f)
                {
                    col = AquaArt.Mul(col, 0.62f);
                }

                float brow = Mathf.Abs(p.y - 0.9f - 0.2f * Mathf.Sin(p.x * 3f));
                if (brow < 0.03f && p.x < -0.4f)
                {
                    col = AquaArt.Mul(col, 0.70f);
                }

                // Thin bright rims just outside the eye (distance under 0.14) and the foramen
                // (under 0.12).
                if (eye < 0.14f)
                {
                    col = AquaArt.Mul(col, 1.14f);
                }

                if (foramen < 0.12f)
                {
                    col = AquaArt.Mul(col, 1.1f);
                }

                return col;
            });
        }

        private static void DrawRostrum(ArtCanvas cv, float halfLen, float r, int seed)
        {
            cv.Shape(new Vector2(-halfLen, -2f), new Vector2(halfLen, 2f), p =>
            {
                // t goes from 0 at the left end to 1 at the right. The centreline arches 0.42 up
                // at the middle, and the half thickness narrows from 1.3r to 0.26r toward the tip.
                float t = Mathf.Clamp01((p.x + halfLen) / (2f * halfLen));
                float arc = 0.42f * Mathf.Sin(Mathf.PI * t) - 0.10f;
                float ry = Mathf.Lerp(r * 1.30f, r * 0.26f, Mathf.Pow(t, 1.15f));
                // The max cuts the band flat at ±halfLen; the value is not a true distance, but
                // its sign is right.
                return Mathf.Max(Mathf.Abs(p.y - arc) - ry, Mathf.Abs(p.x) - halfLen);
            }, (p, d) =>
            {
                float t = Mathf.Clamp01((p.x + halfLen) / (2f * halfLen));
                float arc = 0.42f * Mathf.Sin(Mathf.PI * t) - 0.10f;
                // Light is measured from the centreline with span r, so the upper half is lighter
                // along the whole curve.
                Color col = Lit(p, arc, r);
                if (Mathf.Abs(p.y - arc) < 0.05f)
                {
                    col = AquaArt.Mul(col, 0.55f);
                }

                // Marks repeat every 1/0.9, about 1.11 units, are about 0.056 wide, and appear
                // only on the upper side.
                if (Mathf.Repeat(p.x * 0.9f, 1f) < 0.05f && p.y > arc + 0.12f)
                {
                    col = AquaArt.Mul(col, 0.72f);
                }

                return col;
            });
        }

        private static void DrawMandible(ArtCanvas cv, float halfLen, float r, int seed)
        {
            Vector2[] path = new Vector2[26];
            for (int i = 0; i < 26; i++)
            {
                float t = i / 25f;
                float x = Mathf.Lerp(-halfLen + 0.3f, halfLen - 0.2f, t);
                // y is -0.4 at both ends and 0.4 in the middle; the stroke thins from 1.15r at the
                // back to 0.62r at the tip.
                float y = 0.8f * (Mathf.Sin(Mathf.PI * t) - 0.5f);
                path[i] = new Vector2(x, y);
            }

            cv.Stroke(path, r * 1.15f, r * 0.62f, Ivory, 0.32f);
            Vector2 condyle = path[3];
            cv.Seg(condyle, condyle + new Vector2(0.5f, 1f), r * 0.9f, r * 0.34f, Ivory, 0.3f);
            cv.Disc(path[0], r * 1.08f, Ivory, 0.30f);
            // Six small shaded dots at points 6, 9, 12, 15, 18 and 21, each just above the
            // centreline.
            for (int i = 6; i < 24; i += 3)
            {
                cv.Disc(path[i] + new Vector2(0f, 0.08f), 0.06f, Shade, 0f);
            }
        }

        private static void DrawFlipper(ArtCanvas cv, float halfLen, float r, int seed)
        {
            float x0 = -halfLen + 0.2f;
            // The limb spans x0 to x0 + len, leaving 0.2 at each end. The upper bone ends at 26
            // percent of that span and the paired bones at 52 percent.
            float len = 2f * halfLen - 0.4f;
            float prox = x0 + len * 0.26f;
            cv.Disc(new Vector2(x0, 0f), r * 0.82f, Ivory, 0.3f);
            cv.Seg(new Vector2(x0, 0f), new Vector2(prox, 0f), r * 0.74f, r * 0.62f, Ivory, 0.32f);
            float dist = x0 + len * 0.52f;
            cv.Seg(new Vector2(prox + 0.14f, 0.30f), new Vector2(dist, 0.42f), r * 0.32f, r * 0.27f, Ivory, 0.3f);
            cv.Seg(new Vector2(prox + 0.14f, -0.30f), new Vector2(dist, -0.42f), r * 0.36f, r * 0.30f, Shade, 0.3f);
            for (int n = -1; n <= 1; n++)
            {
                cv.Disc(new Vector2(dist + 0.30f, n * 0.42f), 0.20f, Ivory, 0.25f);
            }

            for (int i = 0; i < 4; i++)
            {
                // Digits sit at y -0.62, -0.20, 0.22 and 0.64, with skew -0.15 to 0.15 fanning
                // them out; the middle two get six bones and the outer two get four.
                float fy = -0.62f + i * 0.42f;
                float skew = (i - 1.5f) * 0.10f;
                int phs = (i == 1 || i == 2) ? 6 : 4;
                // Splits the length left after the wrist, less 0.5, into six, so six-bone digits
                // reach near the tip; each bone covers 68 percent of its cell.
                float cell = (x0 + len - dist - 0.5f) / 6f;
                for (int s = 0; s < phs; s++)
                {
                    float cx = dist + 0.56f + (s + 0.5f) * cell;
                    float cy = fy + skew * (s + 1) * 1.3f;
                    float w = 0.17f - 0.018f * s;
                    // Even bones are Ivory and odd ones use Lit at their height; for example, cy
                    // 0.64 gives light 0.82.
                    cv.Seg(new Vector2(cx - cell * 0.34f, cy),
                        new Vector2(cx + cell * 0.34f, cy + skew * 0.5f), w, w * 0.88f,
                        s % 2 == 0 ? Ivory : Lit(new Vector2(0f, cy), 0f, 1f), 0.25f);
                }
            }
        }

        private static void DrawPelvis(ArtCanvas cv, float halfLen, float r, int seed)
        {
            Vector2[] path = new Vector2[12];
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                float x = Mathf.Lerp(-halfLen + 0.2f, halfLen - 0.2f, t);
                // Since 3.1 is just under pi, y goes from -0.15 up to about 0.2 near the middle
                // and back to about -0.135 at the end.
                float y = 0.35f * Mathf.Sin(t * 3.1f) - 0.15f;
                path[i] = new Vector2(x, y);
            }

            cv.Stroke(path, r * 0.9f, r * 0.5f, Ivory, 0.3f);
            cv.Disc(path[0], r * 0.95f, Ivory, 0.30f);
        }
    }
}
