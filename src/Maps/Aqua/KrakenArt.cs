using System;
using UnityEngine;
using static MiraVia.Maps.Aqua.AquaArt;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// The kraken's art: a standing dark-red body with two sockets for the eyes, the glowing
    /// eyes themselves, their pupils and lids, the open maw, and the tileable skin of an arm.
    /// </summary>
    internal static class KrakenArt
    {
        /// <summary>Deep skin, the shadows of the figure.</summary>
        internal static readonly Color SkinDark = Rgb(34, 8, 18);
        /// <summary>The flesh itself, the dark red most of it is made of.</summary>
        internal static readonly Color SkinMid = Rgb(78, 16, 28);
        /// <summary>The blotches and the sockets' rims.</summary>
        internal static readonly Color SkinLight = Rgb(132, 38, 42);
        /// <summary>The pale underside colour.</summary>
        internal static readonly Color Belly = Rgb(184, 122, 112);
        /// <summary>The dark edge and recess colour.</summary>
        internal static readonly Color Ink = Rgb(10, 3, 6);

        /// <summary>Plain 8-bit RGB for the hex in the design. Writing a sunken shadow as
        /// 0.353,0.039,0.039 told nobody anything.</summary>
        private static Color Rgb(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>Half-width of the figure.</summary>
        internal const float BodyHalfW = 8.2f;
        /// <summary>How far the figure reaches below its origin on the floor.</summary>
        internal const float BodyBelow = 2.8f;
        /// <summary>Top of the head.</summary>
        internal const float BodyAbove = 20.5f;

        /// <summary>Eye centres in figure space.</summary>
        internal static readonly Vector2 EyeL = new Vector2(-3.25f, 4.9f);
        internal static readonly Vector2 EyeR = new Vector2(3.25f, 4.9f);
        /// <summary>Radius of each eye.</summary>
        internal const float EyeRadius = 1.3f;

        // --- The body, as a signed distance in figure units (+y up, origin at the floor) ---

        private static float SdEllipse(Vector2 p, Vector2 c, Vector2 r)
        {
            Vector2 q = new Vector2((p.x - c.x) / r.x, (p.y - c.y) / r.y);
            // Exact only for a circle. Off the short axis it underestimates: with radii (6.1,
            // 3.9), a point twice the x radius out gives (2 - 1) * 3.9 = 3.9, where the true gap
            // is 6.1.
            return (q.magnitude - 1f) * Mathf.Min(r.x, r.y);
        }

        private static float SMin(float a, float b, float k)
        {
            // Polynomial smooth minimum. Once a and b differ by k or more it returns the smaller.
            // At a == b it dips k/4 below both, 0.35 for k = 1.4, and that dip is the fillet.
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>Three soft shapes: a squat bulb, a head that leans a touch and narrows as
        /// it rises, and a low flat-topped root swell, smoothly joined. Positive outside.</summary>
        internal static float BodySd(Vector2 p)
        {
            float bulb = SdEllipse(p, new Vector2(0f, 4.5f), new Vector2(6.1f, 3.9f));
            // The head's centre drifts 0.05 right per unit of height. Above y = 17.5 its
            // half-width narrows 0.45 per unit, to 5.65 at the top, y = 20.5.
            float head = SdEllipse(p, new Vector2(0.6f + 0.05f * (p.y - 13.0f), 13.2f),
                new Vector2(7.0f - Mathf.Max(0f, p.y - 17.5f) * 0.45f, 6.6f));
            float root = SdEllipse(p, new Vector2(0f, 0.9f), new Vector2(5.8f, 2.2f));
            // Bulb and head are filleted over 1.4 units, then the root over 1.7.
            return SMin(SMin(bulb, head, 1.4f), root, 1.7f);
        }

        /// <summary>
        /// Skin at one point in figure space: a noised dark gradient, a slow cell pattern in
        /// it, a few large pale blotches and some sparse pale pores. Out comes the blotch
        /// mask, for a little relief.
        /// </summary>
        private static Color SkinAt(float x, float y, int seed, out float bump)
        {
            float n = Fbm(x * 0.42f, y * 0.42f, seed, 4);
            // Noise at 0.8 or more gives full SkinMid; at 0 or less, SkinDark.
            Color flesh = Color.Lerp(SkinDark, SkinMid, Mathf.Clamp01(n * 1.25f));

            // A slow cellular pattern in the flesh.
            Cell c = Voronoi(x, y, 1.2f, 0.85f, seed + 3);
            // F2 - F1 is small near cell borders: edge is 1 where it is 0.02 or less and 0 from
            // 0.16.
            float edge = Smooth(0.16f, 0.02f, c.F2 - c.F1);
            flesh = Color.Lerp(flesh, SkinDark * 0.85f, edge * 0.28f);

            // Two or three large pale blotches, soft.
            Cell blob = Voronoi(x, y, 0.32f, 0.8f, seed + 7);
            float t = blob.F1 / 0.32f;
            // Only cells hashing under 0.55 carry a blotch; elsewhere bump stays 0. Inside one it
            // is full up to t = 0.10 and gone by 0.55.
            bump = Smooth(0.55f, 0.10f, t) * (Hash01(blob.Ix, blob.Iy, seed + 9) < 0.55f ? 1f : 0f);
            flesh = Color.Lerp(flesh, SkinLight, bump * 0.35f);

            // A few sparse pale pores, for the waxy look.
            Cell pore = Voronoi(x, y, 1.6f, 0.9f, seed + 11);
            // pd is the distance measured in a per-cell pore size: full colour at pd <= 0.6, none
            // from 1.
            float pd = pore.F1 / (0.20f + 0.16f * Hash01(pore.Ix, pore.Iy, seed + 15));
            // Only cells hashing under 0.30 show a pore.
            if (Hash01(pore.Ix, pore.Iy, seed + 13) < 0.30f)
            {
                flesh = Color.Lerp(flesh, Rgb(232, 196, 186), Smooth(1f, 0.6f, pd) * 0.7f);
            }
            return flesh;
        }

        // -------------------------------------------------------------------
        // The body, a standing sculpt.
        // -------------------------------------------------------------------

        /// <summary>
        /// The figure, grown from the floor. PivotY is where the floor is - that is what it
        /// stands on. Shading, banding, wisps, pores and the eye sockets are all worked out
        /// here, per pixel, from the same distance field the lighting comes from.
        /// </summary>
        public static ArtImage Body(int seed)
        {
            // 16.4 by 23.3 units at 40 pixels per unit, about 656 by 932 pixels.
            const float W = BodyHalfW * 2f;
            const float H = BodyAbove + BodyBelow;
            int w = Mathf.CeilToInt(W * 40f);
            int h = Mathf.CeilToInt(H * 40f);

            ArtImage img = new ArtImage(w, h, 40f);
            img.PivotX = 0.5f;
            // 2.8 / 23.3, about 0.12: figure y = 0, the floor, lands on the pivot.
            img.PivotY = BodyBelow / H;

            Vector3 light = new Vector3(-0.35f, 0.78f, 0.52f).normalized;

            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    // Pixel centre into figure units; x spans -8.2..8.2, y spans -2.8..20.5.
                    Vector2 p = new Vector2((px + 0.5f) / 40f - BodyHalfW, (py + 0.5f) / 40f - BodyBelow);
                    float sd = BodySd(p);
                    // 0.0375 is 1.5 pixels outside the edge, past where the alpha below reaches
                    // zero, so no visible pixel is skipped.
                    if (sd > 0.0375f) { continue; }

                    // Central differences 0.06 units (2.4 pixels) apart. Since the field is
                    // positive outside, the gradient points away from the body.
                    float eps = 0.06f;
                    float dx = BodySd(p + new Vector2(eps, 0f)) - BodySd(p - new Vector2(eps, 0f));
                    float dy = BodySd(p + new Vector2(0f, eps)) - BodySd(p - new Vector2(0f, eps));
                    Vector2 n2 = new Vector2(dx, dy);
                    // The gradient can vanish where shapes balance; fall back to up rather than
                    // normalise a zero vector.
                    n2 = n2.sqrMagnitude > 1e-8f ? n2.normalized : Vector2.up;

                    // Round in depth as well: the surface's height comes from how far inside
                    // it is.
                    float rim = Mathf.Clamp01(-sd / (3.2f));
                    // A circular profile. The outline gives rz 0, 3.2 units inside gives rz 1, and
                    // half way gives sqrt(0.75), about 0.87. rxy keeps N at unit length.
                    float rz = Mathf.Sqrt(rim * (2f - rim));
                    float rxy = Mathf.Sqrt(Mathf.Max(0f, 1f - rz * rz));
                    Vector3 N = new Vector3(n2.x * rxy, n2.y * rxy, rz);

                    Color flesh = SkinAt(p.x, p.y, seed, out float bump);

                    // Faint banding across the upper body.
                    if (p.y > 8.5f)
                    {
                        float band = Mathf.Sin(p.y * 2.1f + Mathf.Sin(p.x * 0.45f) * 2.2f);
                        // max(0, band) means the bands only darken, by at most 7%.
                        flesh = Mul(flesh, 1f - 0.07f * Mathf.Max(0f, band));
                    }

                    // A paler underside toward the floor.
                    float under = Smooth(BodyBelow, 0.2f, p.y);
                    flesh = Color.Lerp(flesh, Color.Lerp(SkinMid, Belly, 0.55f), under * 0.55f);

                    float diff = Mathf.Max(0f, Vector3.Dot(N, light));
                    // A floor of 0.34 keeps the shadow side readable; facing the light gives 1.2,
                    // brighter than the base colour.
                    float lit = 0.34f + 0.86f * diff;
                    flesh = Mul(flesh, lit);
                    // Half vector for a viewer along +z. Blotches (bump 1) shine at 1.1 against
                    // 0.5 elsewhere.
                    Vector3 half = (light + Vector3.forward).normalized;
                    float spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(N, half)), 28f)
                                 * (0.5f + bump * 0.6f);
                    flesh = Color.Lerp(flesh, Rgb(255, 210, 205), spec * 0.45f);
                    flesh = Mul(flesh, 0.7f + 0.3f * rz);   // the silhouette turns away

                    // One pale wisp on each side.
                    float wL = Mathf.Abs(p.x + 2.4f + (p.y - 13.0f) * 0.52f
                                         + Mathf.Sin(p.y * 1.4f) * 0.3f);
                    float wR = Mathf.Abs(p.x - 3.4f - (p.y - 15.0f) * 0.36f
                                         + Mathf.Sin(p.y * 1.9f) * 0.24f);
                    // Each wisp is a wavy slanted line, 0.11 and 0.09 units half-wide, shown only
                    // inside its own y window.
                    if (wL < 0.11f && p.y > 9.0f && p.y < 17.0f)
                    {
                        flesh = Color.Lerp(flesh, Rgb(196, 150, 140), 0.6f * Smooth(0.11f, 0.03f, wL));
                    }
                    if (wR < 0.09f && p.y > 12.5f && p.y < 19.0f)
                    {
                        flesh = Color.Lerp(flesh, Rgb(190, 140, 130), 0.55f * Smooth(0.09f, 0.02f, wR));
                    }

                    // A few coarse surface cells, quiet and up on the body, away from the eyes.
                    Cell pore = Voronoi(p.x, p.y, 0.8f, 0.85f, seed + 41);
                    if (p.y > 7f && Hash01(pore.Ix, pore.Iy, seed + 43) < 0.22f
                        && pore.F1 < 0.20f)
                    {
                        // Lighter above the cell's centre, from 0.9 up to 1.4 a third of a unit
                        // above, so each pore reads as raised.
                        float pore5 = Mathf.Clamp01((p.y - pore.Cy) * 3f);
                        flesh = Mul(Color.Lerp(flesh, Rgb(150, 132, 112), 0.5f), 0.9f + 0.5f * pore5);
                    }

                    // Each eye's pedestal: a soft shadow ring and a pale top rim, so the
                    // eyes sit in sockets instead of floating on the skin.
                    foreach (Vector2 e in new[] { EyeL, EyeR })
                    {
                        float side = e.x < 0f ? 1f : -1f;
                        float rx = p.x - e.x;
                        // An ellipse 2.0 by 0.62 centred 1.118 above the eye, tilted 0.42 per unit
                        // so its outer end sits lower. side mirrors the tilt for the right eye.
                        float ry = p.y - (e.y + 1.118f) + rx * side * -0.42f;
                        float sd2 = new Vector2(rx / 2.0f, ry / 0.62f).magnitude - 1f;
                        if (sd2 < 0f)
                        {
                            // Dark under the ellipse's middle and bright along its top: 0.72 at ry
                            // <= -0.4, up to 1.42 at ry >= 0.6.
                            flesh = Mul(Color.Lerp(flesh, SkinLight, 0.3f),
                                0.72f + 0.7f * Mathf.Clamp01(ry + 0.4f));
                        }
                    }

                    // And the socket shadow the glowing eye itself sits in, so the eye
                    // reads as set into the body instead of painted on top of it.
                    foreach (Vector2 e in new[] { EyeL, EyeR })
                    {
                        float d2 = (p - e).magnitude;
                        // The socket is 1.55 eye radii wide (2.015 = 1.3 * 1.55); 1.404 and 1.625
                        // are 1.08 and 1.25 radii. ringX is 1 inside 1.404 and gone by 2.015. rimD
                        // peaks near 1.625 and is zero at both ends.
                        float in2 = 2.015f;
                        if (d2 < in2)
                        {
                            float ringX = Smooth(in2, 1.404f, d2);
                            float rimD = Smooth(1.404f, 1.625f, d2)
                                       * Smooth(in2, 1.625f, d2);
                            flesh = Color.Lerp(flesh, SkinDark * 0.6f, ringX * 0.55f);
                            // Rim light only on the upper side: the factor is 0 from 0.625 units
                            // below the eye's centre and full from 0.625 above.
                            flesh = Color.Lerp(flesh, SkinLight,
                                rimD * 0.4f * Mathf.Clamp01((p.y - e.y) * 0.8f + 0.5f));
                        }
                    }

                    if (sd > -0.09f)
                    {
                        // Ink over the inner 0.09 units of the edge, solid from 0.02 inside
                        // outward.
                        flesh = Color.Lerp(flesh, Ink, Smooth(-0.09f, -0.02f, sd));
                    }

                    // Alpha ramps across one pixel at 40 px per unit: 1 at sd <= -0.0125, 0 at sd
                    // >= 0.0125.
                    flesh.a = Mathf.Clamp01(0.5f - sd * 40f);
                    img.Px[py * w + px] = (Color32)flesh;
                }
            }
            return img;
        }

        // -------------------------------------------------------------------
        // The eyes. One tile each: a glowing golden iris with a dark rim and a
        // highlight; the pupil and the lid are separate images.
        // -------------------------------------------------------------------

        /// <summary>
        /// An eye: radial golden fibres darkening to a red crown, a dark rim, and a
        /// highlight toward the upper left. Occupies EyeRadius.
        /// </summary>
        public static ArtImage Eye(int seed)
        {
            float R = EyeRadius;
            // 2.6 units at 72 px per unit is 187.2, rounded up to 188 pixels square.
            int w = Mathf.CeilToInt(R * 2f * 72f);
            ArtImage img = new ArtImage(w, w, 72f);
            for (int py = 0; py < w; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    Vector2 p = new Vector2((px + 0.5f) / 72f - R, (py + 0.5f) / 72f - R);
                    float r = p.magnitude;
                    // Keep one pixel past R for the alpha ramp below.
                    if (r > R + 1.0f / 72f) { continue; }

                    float rn = r / R;
                    float ang = Mathf.Atan2(p.y, p.x);

                    // The iris: a ring of radial fibres between the bright core and the
                    // deep dark crown, ragged where a smooth ring would read as paint.
                    float gv = 0.5f + 0.5f * Mathf.Sin(ang * 34f + Noise(ang * 3f, rn * 4f, seed) * 6f);
                    Color ring = Color.Lerp(Rgb(190, 96, 18), Rgb(255, 196, 60), gv * 0.6f + (1f - rn) * 0.3f);
                    ring = Color.Lerp(ring, Rgb(120, 20, 14), Smooth(0.45f, 0.95f, rn) * 0.8f);

                    // A ragged colour break now and then, instead of a perfect band.
                    if (Mathf.Abs(Fbm(p.x * 2.4f, p.y * 2.4f, seed + 4, 3) - 0.5f) < 0.02f && rn > 0.5f)
                    {
                        ring = Color.Lerp(ring, Rgb(150, 10, 16), 0.8f);
                    }

                    // Almost black toward the rim.
                    ring = Color.Lerp(ring, Rgb(30, 14, 8), Smooth(0.86f, 1.0f, rn));

                    // A light on the glass.
                    float spot = Smooth(0.32f, 0.08f, ((p - new Vector2(-0.42f, 0.48f) * R) / R).magnitude);
                    ring = Color.Lerp(ring, Color.white, spot * 0.85f);

                    // Hard out at the rim.
                    ring.a = Mathf.Clamp01((R - r) * 72f + 0.5f);
                    img.Px[py * w + px] = (Color32)ring;
                }
            }
            return img;
        }

        /// <summary>
        /// The pupil: a wide, flat rounded slit with soft edges, drawn dark.
        /// </summary>
        public static ArtImage Pupil()
        {
            float halfW = 0.75f;
            float halfH = 0.34f;
            int w = Mathf.CeilToInt(halfW * 2f * 72f);
            int h = Mathf.CeilToInt(halfH * 2f * 72f);
            ArtImage img = new ArtImage(w, h, 72f);
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    Vector2 p = new Vector2((px + 0.5f) / 72f - halfW, (py + 0.5f) / 72f - halfH);
                    // Rounded at the ends: a round box profile vertically.
                    float halfHere = halfH * (0.55f + 0.45f * Mathf.Abs(p.x) / halfW);
                    // The length stops 0.6 of the local half-height short of halfW, putting the
                    // tips about 0.57 from centre.
                    float sd = Mathf.Max(Mathf.Abs(p.x) - halfW + halfHere * 0.6f, Mathf.Abs(p.y) - halfHere);
                    float a = Mathf.Clamp01(0.5f - sd * 72f);
                    if (a <= 0f) { continue; }
                    // At most 30% toward the blue-grey, more toward the top.
                    Color c = Color.Lerp(Rgb(6, 4, 10), Rgb(30, 40, 60), Mathf.Clamp01(p.y / halfH * 0.5f + 0.3f) * 0.3f);
                    c.a = a;
                    img.Px[py * w + px] = (Color32)c;
                }
            }
            return img;
        }

        /// <summary>
        /// A lid: a disc of skin, lighter toward the top and darkening into a recess at its
        /// rim. Pivoted at its top edge.
        /// </summary>
        public static ArtImage Lid(int seed)
        {
            // 1.12 eye radii (1.456 = 1.3 * 1.12).
            float R = 1.456f;      // a rim clear of the eye
            int w = Mathf.CeilToInt(R * 2f * 48f);
            ArtImage img = new ArtImage(w, w, 48f);
            img.PivotX = 0.5f;
            img.PivotY = 1f;
            for (int py = 0; py < w; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    Vector2 p = new Vector2((px + 0.5f) / 48f - R, (py + 0.5f) / 48f - R);
                    float r = p.magnitude;
                    if (r > R + 1.0f / 48f) { continue; }
                    // Shifted 20 units in x, so it samples skin at x 18.1..21.9, clear of the
                    // body's -8.2..8.2.
                    Color c = SkinAt(p.x * EyeRadius + 20f, p.y * EyeRadius, seed, out _);
                    // 0.75 at the bottom edge up to 1.1 at the top.
                    c = Mul(c, 0.75f + 0.35f * Mathf.Clamp01(p.y / R * 0.5f + 0.5f));
                    // Recess from 82% of R out to the rim, at most 90% ink.
                    c = Color.Lerp(c, Ink, Smooth(R * 0.82f, R, r) * 0.9f);   // recess shadow
                    c.a = Mathf.Clamp01((R - r) * 48f + 0.5f);
                    img.Px[py * w + px] = (Color32)c;
                }
            }
            return img;
        }

        /// <summary>
        /// The open mouth: a dark oval ringed with pale diamond teeth, with a hole and a
        /// throat at its centre.
        /// </summary>
        public static ArtImage Maw()
        {
            const float Mh = 1.9f, Ch = 1.5f;
            // 213 by 168 pixels at 56 per unit.
            int w = Mathf.CeilToInt(Mh * 2f * 56f), h = Mathf.CeilToInt(Ch * 2f * 56f);
            ArtImage img = new ArtImage(w, h, 56f);
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    Vector2 p = new Vector2((px + 0.5f) / 56f - Mh, (py + 0.5f) / 56f - Ch);
                    // Normalised ellipse radius: 1 on the outline.
                    float r = new Vector2(p.x / Mh, p.y / Ch).magnitude;
                    if (r > 1.02f) { continue; }
                    Color c = Color.Lerp(Rgb(40, 4, 10), Rgb(110, 20, 30), Smooth(1f, 0.5f, r) * 0.5f);
                    c = Color.Lerp(c, Rgb(8, 0, 2), Smooth(0.5f, 0f, r));
                    // A cross-hatch maw: diamonds of pale over the dark.
                    float ang = Mathf.Atan2(p.y / Ch, p.x / Mh);
                    float rr = Mathf.Repeat(r * 2.6f, 1f);
                    // 2.6 rings across the radius. h2 is a triangle wave in angle, shifted half a
                    // period every ring so the teeth stagger.
                    float h2 = Mathf.Abs(Mathf.Repeat(ang * 3.2f + Mathf.Floor(r * 2.6f) * 0.5f, 1f) - 0.5f) * 2f;
                    // A tooth where the position within its ring passes 0.26 + 0.62 * h2; none
                    // inside r = 0.34.
                    if (r > 0.34f && rr > 0.26f + h2 * 0.62f)
                    {
                        c = Color.Lerp(Rgb(236, 226, 196), Rgb(150, 120, 96), r);
                    }
                    // The hole at the centre, and the throat below it.
                    float holeR = new Vector2(p.x / 0.62f, (p.y - 0.25f) / 0.62f).magnitude;
                    // A disc of radius 0.62 centred 0.25 up, cut below y = -0.15. A wedge 0.36
                    // wide at that cut, closing to a point at y = 0.25, is left out.
                    float inHole = p.y > -0.15f && holeR < 1f && (p.y >= 0.25f || Mathf.Abs(p.x) >= 0.18f * (1f - (p.y + 0.15f) / 0.4f)) ? 1f : 0f;
                    // Throat: an ellipse 0.5 by 0.4 centred 0.42 down, only below y = -0.2.
                    float throat = new Vector2(p.x / 0.5f, (p.y + 0.42f) / 0.4f).magnitude < 1f && p.y < -0.2f ? 1f : 0f;
                    if (inHole > 0f || throat > 0f)
                    {
                        float deep = Mathf.Clamp01(0.5f + p.y * 0.5f - p.x * 0.3f);
                        c = Color.Lerp(Rgb(20, 14, 10), Rgb(96, 74, 50), deep);
                    }
                    // (1.02 - r) * 53.2: opaque up to r of about 1.0012 and clear at 1.02, about
                    // one pixel along the x axis.
                    c.a = Mathf.Clamp01((1.02f - r) * Mh * 56f * 0.5f);
                    img.Px[py * w + px] = (Color32)c;
                }
            }
            return img;
        }

        // -------------------------------------------------------------------
        // An arm. A tileable strip: u runs along the arm and wraps around a
        // circle in the skin's noise so the tiling is seamless; v runs across
        // it, shaded round, with suckers on the pale side and a dark outline
        // along both edges.
        // -------------------------------------------------------------------

        /// <summary>
        /// An arm's skin: seamless along its length, shaded round across it, with a pale
        /// strip of suckers on one side and a dark outline at both edges.
        /// </summary>
        public static ArtImage ArmSkin(int seed)
        {
            const int w = 256, h = 128;
            // 4 by 2 units at 64 pixels per unit.
            ArtImage img = new ArtImage(w, h, 64f);
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    float u = (px + 0.5f) / w;               // 0..1 along the arm
                    float v = (py + 0.5f) / h;               // 0..1 across it

                    float ang = u * Mathf.PI * 2f;
                    // u walks a circle of radius EyeRadius around (7, 0) in noise space. u = 0 and
                    // u = 1 sample the same skin, so the strip tiles along its length.
                    float cu = Mathf.Cos(ang) * EyeRadius + 7f;
                    float cv = Mathf.Sin(ang) * EyeRadius + v * 1.8f;
                    Color c = SkinAt(cu * 2f, cv * 2f, seed, out float bump);
                    // Radial shading for the roundness: ring profile across the stroke,
                    // darker toward the rim; and a highlight toward the lit top.
                    float across = v * 2f - 1f;
                    float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - across * across));
                    // Round across the strip and brighter toward v = 0.
                    float shade = Mathf.Clamp01(0.45f + 0.55f * (ring * 0.7f + (-across) * 0.55f));
                    c = Mul(c, 0.4f + 0.8f * shade);
                    // Highlight centred at across = -0.35 (v = 0.325), zero a third either side.
                    float band = Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(across + 0.35f) * 3f), 3f)
                                 * (0.35f + bump * 0.4f);
                    c = Color.Lerp(c, Rgb(255, 205, 200), band * 0.35f);

                    // A strip of paler skin along one side, carrying the suckers.
                    float pale = Smooth(0.52f, 0.64f, v);
                    if (pale > 0f)
                    {
                        Color p = Color.Lerp(Belly, Rgb(236, 190, 176),
                                Fbm(cu * 3f, cv * 3f, seed + 21, 2) * 0.5f);
                        p = Mul(p, 0.7f + 0.3f * shade);
                        // Suckers: two staggered rows of cups, each with a dark centre.
                        const float sv = 0.73f, tv = 0.9f, rr = 0.082f;
                        for (int k = 0; k < 2; k++)
                        {
                            float s = k == 0 ? sv : tv;
                            float at = k == 0 ? 0f : 0.125f;
                            // A period of 0.25 gives four cups per tile and divides 1, so cups
                            // wrap seamlessly; the second row is shifted half a period. Doubling
                            // puts u on v's scale (4 units against 2), keeping cups round.
                            float cdx = (Mathf.Repeat(u - at, 0.25f) - 0.125f) * 2f;
                            float cdy = v - s;
                            float d = Mathf.Sqrt(cdx * cdx + cdy * cdy) / rr;
                            if (d < 1.15f)
                            {
                                Color rim = Color.Lerp(Rgb(240, 200, 186), Rgb(250, 222, 210),
                                    Mathf.Clamp01(-cdy / rr * 0.5f + 0.5f));
                                Color ink = Color.Lerp(Rgb(150, 70, 74), Rgb(196, 112, 110), d);
                                // The inside of the cup, its pale rim, a dark centre and a
                                // darker outer edge.
                                Color st = d < 0.62f ? ink : rim;
                                if (d < 0.18f) { st = Rgb(90, 30, 40); }
                                if (d > 0.95f) { st = Color.Lerp(st, Rgb(120, 60, 60), (d - 0.95f) / 0.2f); }
                                // Cups fade in from d = 1.15 and are solid by about 0.98.
                                p = Color.Lerp(p, st, Mathf.Clamp01((1.15f - d) * 6f));
                            }
                        }
                        c = Color.Lerp(c, p, pale);
                    }

                    // A dark outline along both long edges, which also fade out in alpha.
                    float eU = Mathf.Min(v, 1f - v);
                    // eU is the distance to the nearer long edge: solid ink at 0.02, gone by 0.07.
                    c = Color.Lerp(c, Ink, Smooth(0.07f, 0.02f, eU));

                    // Alpha reaches 1 at eU of about 0.0087, roughly 1.1 pixels in from each edge.
                    c.a = Mathf.Clamp01(eU * h * 0.9f);
                    img.Px[py * w + px] = (Color32)c;
                }
            }
            return img;
        }

    }
}
