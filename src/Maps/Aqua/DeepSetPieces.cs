/*
 * Paints the deep-sea set pieces as ArtImage bitmaps, each driven by a seed: a ghost ship hull and
 * its rigging, sunken-city skylines, streets and an acropolis, rounded city and submarine blocks,
 * and a propeller. Some pieces loop over every pixel. They evaluate a signed distance at the pixel
 * centre, skip pixels more than about a pixel outside, shade the rest with colour helpers such as
 * HullColor, Marble or SubHull, and set alpha from the distance for a soft edge. The other pieces
 * compose ArtCanvas shapes, outline them and take the Image. Most city pieces then pass through
 * DeepRuin.Erode with a Wear preset whose bites usually come from Ragged. Jobs maps a map
 * definition to named factories that all capture the map's seed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Ghost ship, sunken city and propeller set pieces.
    internal static class DeepSetPieces
    {
        internal static readonly Vector2 ShipC = new Vector2(-1f, -9f);
        internal const float ShipTilt = -4f;
        // Hull cross section in ship space (x toward the bow).
        const float HullX0 = -25.5f, HullX1 = 26.5f, HullY0 = -8f, HullY1 = 9.6f;

        /// <summary>
        /// Converts 0–255 channel values to Unity's 0–1 floats, opaque unless an alpha is given;
        /// Rgb(255, 51, 0) gives (1, 0.2, 0, 1).
        /// </summary>
        static Color Rgb(int r, int g, int b, int a = 255) => new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        /// <summary>
        /// Shorthand that forwards to AquaArt.Smooth with the same argument order.
        /// </summary>
        static float S(float a, float b, float x) => AquaArt.Smooth(a, b, x);

        /// <summary>
        /// Rasterises the hull cross section at 36 pixels per ship unit over the HullX0..HullX1 by
        /// HullY0..HullY1 rectangle. Each pixel is painted as the stern tower ellipse, the box tank
        /// or plain planking, in that order of preference, then darkened toward the keel and given
        /// an antialiased alpha.
        /// </summary>
        public static ArtImage ShipHull(int seed)
        {
            // The bounds are 52 units wide and 17.6 tall, so the image is ceil(52 × 36) = 1872 by
            // ceil(17.6 × 36) = 634 pixels.
            float wide = HullX1 - HullX0, tall = HullY1 - HullY0;
            int w = Mathf.CeilToInt(wide * 36f), h = Mathf.CeilToInt(tall * 36f);
            // The pivot fractions 25.5/52 and 8/17.6 put the pivot on ship-space (0, 0), because
            // the bounds start at x = −25.5 and y = −8.
            var img = new ArtImage(w, h, 36f) { PivotX = 25.5f / wide, PivotY = 8f / tall };
            Color dark = Rgb(12, 14, 12);
            Color glow = Rgb(150, 255, 176);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixel centre to ship space. Column 0 maps to x = −25.5 + 0.5/36 ≈ −25.486.
                    // Row 0 is the lowest y, so rows grow upward.
                    float lx = HullX0 + (x + 0.5f) / 36f, ly = HullY0 + (y + 0.5f) / 36f;
                    float d = HullSd(lx, ly);
                    // A box from x −24.9 to −23.4 and y −6.9 to −1.2, built as the max of four
                    // half-plane distances, so it is negative only inside.
                    float tank1 = Mathf.Max(Mathf.Max(-24.9f - lx, lx + 23.4f), Mathf.Max(-6.9f - ly, ly + 1.2f));
                    float tank2 = new Vector2((lx - 24.6f) / 1.05f, (ly - 6.3f) / 1.6f).magnitude - 1f;
                    // The box counts as the tank only where it is nearer its own edge than the
                    // hull is, and no more than 0.02 outside the box.
                    bool tankInside = tank1 < d && tank1 < 0.02f;
                    // The ellipse is painted as the tower only where it is inside and the hull
                    // distance is above −0.05. That is its part that sticks out past the hull or
                    // lies on the hull rim.
                    bool towerInside = tank2 < 0 && d > -0.05f;
                    // Union of hull, box and ellipse by taking the smallest distance. This
                    // combined value decides coverage, rim and alpha below.
                    float sd = Mathf.Min(d, Mathf.Min(tank1, tank2 * 1.05f));
                    // Pixels more than 1.5 pixels outside the union are left as the image was
                    // created.
                    if (sd > 1.5f / 36f) continue;
                    Color c;
                    if (towerInside)
                    {
                        // Shading runs lighter upward and toward the stern side of the ellipse; at
                        // the centre (24.6, 6.3) g is exactly 0.5.
                        float g = Mathf.Clamp01(0.5f + (ly - 6.3f) * 0.3f - (lx - 24.6f) * 0.2f);
                        c = Color.Lerp(Rgb(48, 44, 36), Rgb(150, 140, 112), g);
                        // Distance to the nearer of two small glowing points inside the tower.
                        float core = Mathf.Min(new Vector2(lx - 24.9f, ly - 6.9f).magnitude, new Vector2(lx - 24.25f, ly - 6.85f).magnitude);
                        c = Color.Lerp(c, glow, AquaArt.Smooth(0.2f, 0.08f, core));
                        // A slanted dark band near y = 5.9 whose height shifts by 0.1 per unit of
                        // x, at most 60% strength.
                        c = Color.Lerp(c, Rgb(20, 18, 14), AquaArt.Smooth(0.25f, 0.1f, Mathf.Abs(ly - 5.9f + (lx - 24.6f) * 0.1f)) * 0.6f);
                    }
                    else if (tankInside)
                    {
                        // Noise with x scaled five times as much as y, so its streaks vary quickly
                        // across and slowly up the tank.
                        float bn = AquaArt.Fbm(lx * 2f, ly * 0.4f, seed + 5, 2);
                        c = Color.Lerp(Rgb(40, 36, 30), Rgb(70, 62, 50), bn);
                        // Two metal straps, each 0.36 units tall, around y = −3.5 and y = −5.6.
                        if (Mathf.Abs(ly + 3.5f) < 0.18f || Mathf.Abs(ly + 5.6f) < 0.18f) c = Rgb(50, 52, 50);
                    }
                    else c = HullColor(lx, ly, seed, glow);
                    // The deck and keel at this x bound the vertical gradient below.
                    float deck = DeckTop(lx);
                    float keel = Keel(lx);
                    // Darker toward the keel.
                    float t = Mathf.Clamp01((ly - keel) / Mathf.Max(0.1f, deck - keel));
                    // t runs 0 at the keel to 1 at the deck, so the multiplier goes from 0.55 to
                    // 1.1; halfway up it is 0.825. The Max(0.1, …) keeps the divisor away from
                    // zero where deck and keel meet.
                    c = AquaArt.Mul(c, 0.55f + 0.55f * t);
                    // An extra grey-green tint weighted by 0.55 that only reaches up to 1.6 units
                    // above the keel.
                    c = Color.Lerp(c, Rgb(36, 40, 38), AquaArt.Smooth(1.6f, 0f, ly - keel) * 0.55f);
                    // Darkens a thin rim along the last 0.08 units inside the combined outline.
                    if (sd > -0.08f) c = Color.Lerp(c, dark, AquaArt.Smooth(-0.08f, -0.02f, sd));
                    // sd × 36 is the distance in pixels. On the edge alpha is 0.5, half a pixel
                    // inside it is 1, and half a pixel outside it is 0.
                    c.a = Mathf.Clamp01(0.5f - sd * 36f);
                    // Row-major storage with rows of w pixels.
                    img.Px[y * w + x] = c;
                }
            return img;
        }
        // Top of the deck: raised at the stern, lower amidships, rising again at the bow.
        static float DeckTop(float x) => Mathf.Lerp(Mathf.Lerp(3.95f, 8.35f, AquaArt.Smooth(-12.6f, -14.4f, x)),
            6.1f, AquaArt.Smooth(10.5f, 12.3f, x)) + 0.6f * AquaArt.Smooth(-21f, -24f, x) + 0.9f * AquaArt.Smooth(19f, 23.5f, x);
        /// <summary>
        /// The keel sits at −7.5 amidships and curves up toward both ends. It rises 3.3 by x =
        /// −23.8 at the stern (power 2.6) and 7.2 by x = 23.2 at the bow (power 2.2), and stays
        /// flat beyond those points. At x = 11.6 the lift is 0.5^2.2 × 7.2 ≈ 1.57, so the keel is
        /// about −5.93.
        /// </summary>
        static float Keel(float x) => -7.5f + (x < 0 ? Mathf.Pow(Mathf.Min(1f, -x / 23.8f), 2.6f) * 3.3f
            : Mathf.Pow(Mathf.Min(1f, x / 23.2f), 2.2f) * 7.2f);
        /// <summary>
        /// The bow edge rakes forward from x = 22.9 low down to 24.6 higher up.
        /// </summary>
        static float BowX(float y) => 22.9f + 1.7f * AquaArt.Smooth(-2f, 6.5f, y);
        /// <summary>
        /// The stern edge leans back from −23.8 to −24.4 as y goes from 0 to 8.
        /// </summary>
        static float SternX(float y) => -23.8f - 0.6f * AquaArt.Smooth(0f, 8f, y);
        // Signed distance of the hull cross section.
        static float HullSd(float x, float y) => Mathf.Max(
            Mathf.Max(Keel(x) - y, y - DeckTop(x)), Mathf.Max(SternX(y) - x, x - BowX(y)));
        /// <summary>
        /// Builds the planked side of the hull in order: weathered wood, per-plank shade, gaps and
        /// butt joints, green growth, wales, gunports, stern windows, a torn hole and barnacles.
        /// Later features overwrite earlier ones at the same point.
        /// </summary>
        static Color HullColor(float x, float y, int seed, Color glow)
        {
            float deck = DeckTop(x);
            float keel = Keel(x);
            // The keel-to-deck span is split into 15 planks that follow the hull's curve; the Max
            // keeps the span at least 0.5.
            float span = Mathf.Max(0.5f, deck - keel);
            // u16 maps the keel to 0 and the deck to 15. A point halfway up gives 7.5, so it is
            // plank 7 with fraction v = 0.5.
            float u16 = (y - keel) / span * 15f;
            int plank = Mathf.FloorToInt(u16);
            float v = u16 - plank;
            // The noise y coordinate jumps by 3.1 per plank, so each plank samples its own strip
            // of weathering.
            float weathering = AquaArt.Fbm(x * 0.35f, plank * 3.1f + v * 0.6f, seed, 3);
            Color c = Color.Lerp(Rgb(56, 52, 44), Rgb(96, 88, 72), weathering);
            c = AquaArt.Mul(c, 0.9f + 0.12f * AquaArt.Hash01(plank, 1, seed));   // every plank is its own shade
            if (v < 0.07f) c = AquaArt.Mul(c, 0.45f);                            // plank edges are gaps
            // Joints repeat every 6.3 units along a plank. A per-plank hash shifts them by up to 6
            // units, which staggers them between neighbouring planks.
            if (Mathf.Repeat(x + AquaArt.Hash01(plank, 2, seed) * 6f, 6.3f) < 0.07f) c = AquaArt.Mul(c, 0.5f); // butt joints
            float green = AquaArt.Fbm(x * 0.22f, y * 0.4f, seed + 11, 3);
            // Growth only shows where the noise passes about 0.55 and never tints more than 55%.
            c = Color.Lerp(c, Rgb(52, 84, 62), AquaArt.Smooth(0.55f, 0.75f, green) * 0.55f);  // growth on the hull
            // Wales: thicker planks that run the length of the hull.
            foreach (float wy in new[] { -0.9f, 2.6f })
            {
                // Each wale rises with the deck by 15% of the deck's height above 3.95. At the
                // stern, where the deck reaches 8.35, it shifts up 0.66.
                float wh = Mathf.Abs(y - (wy + (deck - 3.95f) * 0.15f));
                // The half of the wale above its centre line gets full weight and the half below
                // gets half weight, which suggests a lit upper face.
                if (wh < 0.32f) c = Color.Lerp(Rgb(40, 34, 28), Rgb(78, 66, 52), AquaArt.Smooth(0.32f, 0f, wh) * (y > wy ? 1f : 0.5f));
            }
            // Gunports: dark squares, some with a cannon, some faintly lit.
            if (x > -18.5f && x < 16f && Mathf.Abs(y - 0.7f) < 0.5f)
            {
                // The ports repeat every 3.3 units. px is the offset from the middle of each 3.3
                // cell, so each port is 1 unit wide.
                float px = Mathf.Repeat(x + 18.5f, 3.3f) - 1.65f;
                if (Mathf.Abs(px) < 0.5f)
                {
                    // gp is the port's index from the left, used as a hash key so each port keeps
                    // the same contents for a given seed.
                    int gp = Mathf.FloorToInt((x + 18.5f) / 3.3f);
                    // A frame 0.09 wide in light wood surrounds a near-black opening.
                    c = Mathf.Min(0.5f - Mathf.Abs(px), 0.5f - Mathf.Abs(y - 0.7f)) < 0.09f ? Rgb(70, 60, 46) : Rgb(6, 7, 8);
                    // Ports hashing below 0.55 get a round grey muzzle. Of the remaining ports,
                    // those whose second hash is below 0.4 get a faint glow.
                    if (AquaArt.Hash01(gp, 4, seed) < 0.55f)
                    {
                        // Scaling px by 1.2 makes the muzzle slightly narrower than it is tall.
                        float g = new Vector2(px * 1.2f, y - 0.7f).magnitude;
                        if (g < 0.3f) c = Color.Lerp(Rgb(40, 44, 46), Rgb(96, 104, 106), AquaArt.Smooth(0.3f, 0.05f, g));
                    }
                    else if (AquaArt.Hash01(gp, 5, seed) < 0.4f) c = Color.Lerp(c, glow, 0.25f);
                }
            }
            // Stern windows, lit from inside.
            if (x < -15.6f && x > -22.6f && y > 5.3f && y < 7.4f)
            {
                // wx is the offset from each cell's middle and wy the offset from y = 6.25.
                float wx = Mathf.Repeat(x + 22.6f, 2.35f) - 1.17f;
                float wy = y - 6.25f;
                // The window shape is straight-sided with half width 0.5 below wy = 0.35, with a
                // round head of radius 0.5 above it; fr < 1 is inside.
                float fr = wy > 0.35f ? new Vector2(wx / 0.5f, (wy - 0.35f) / 0.5f).magnitude : Mathf.Abs(wx) / 0.5f;
                if (fr < 1f && wy > -0.65f)
                {
                    // The outer 18% and a sill below wy = −0.52 are wood. The glass blends from
                    // green to the glow colour as it rises.
                    c = fr > 0.82f || wy < -0.52f ? Rgb(70, 60, 46)
                        : Color.Lerp(Rgb(60, 150, 90), glow, AquaArt.Smooth(-0.6f, 0.6f, wy) * 0.6f + 0.3f);
                    // Glazing bars through the middle of each window, vertically and across just
                    // above centre.
                    if (Mathf.Abs(wx) < 0.04f || Mathf.Abs(wy - 0.1f) < 0.04f) c = Rgb(50, 44, 34);
                }
            }
            // A ragged hole in the side of the hull.
            float ex = x + 3.5f, ey = y + 2.6f;
            // The hole is centred on (−3.5, −2.6). Its radius of 2.5 is jittered by up to ±0.6
            // with the angle around the centre, which makes the rim ragged. The Noise value is
            // recentred on 0.5 and doubled before scaling.
            float er = 2.5f + 0.6f * (AquaArt.Noise(Mathf.Atan2(ey, ex) * 2.2f, 1.3f, seed + 17) - 0.5f) * 2f;
            // Weighting y by 1.4 squashes the hole vertically.
            float er2 = Mathf.Sqrt(ex * ex + ey * ey * 1.4f);
            if (er2 < er)
            {
                // Slanted ribs every 1.4 units show through the hole over a near-black interior.
                float line = Mathf.Abs(Mathf.Repeat(x + 0.4f * y, 1.4f) - 0.7f);
                c = line < 0.18f ? Color.Lerp(Rgb(30, 28, 24), Rgb(58, 52, 42), AquaArt.Smooth(0.18f, 0f, line)) : Rgb(8, 9, 10);
                // A 0.25-wide band just inside the radius is painted as pale splintered wood.
                if (er2 > er - 0.25f) c = Rgb(110, 98, 78);
            }
            // Barnacles on the underside.
            if (y < keel + 1.8f)
            {
                // Only the strip within 1.8 units above the keel gets barnacles. Cells whose hash
                // is below 0.35 show a pale dome where F1 is under 0.13.
                var cell = AquaArt.Voronoi(x, y, 0.34f, 0.9f, seed + 23);
                if (AquaArt.Hash01(cell.Ix, cell.Iy, seed + 24) < 0.35f && cell.F1 < 0.13f)
                    c = Color.Lerp(Rgb(150, 150, 140), Rgb(200, 200, 188), AquaArt.Smooth(0.13f, 0.03f, cell.F1));
            }
            return c;
        }
        // Masts, rigging and the sails. Sails keep a partial alpha.
        public static ArtImage ShipRigging(int seed)
        {
            // The pivot fractions are 25/43 and 8/23, the same values passed to Image at the end.
            var cv = new ArtCanvas(43f, 23f, 28f, 0.5813953f, 0.3478261f);
            // The rope colour carries alpha 230, so the shrouds stay slightly see-through.
            Color wood = Rgb(62, 54, 44), rope = Rgb(40, 38, 32, 230);
            // Shrouds from the main masthead.
            foreach (var top in new[] { new Vector2(-6f, -5.4f), new Vector2(-3.5f, -5.5f), new Vector2(5.5f, -6.1f), new Vector2(8f, -6.3f) })
                cv.Seg(new Vector2(1f, 10.6f), top, 0.05f, 0.05f, rope, 0f);
            // Shrouds of the foremast.
            foreach (var bt in new[] { new Vector2(-21.4f, -1.4f), new Vector2(-13.6f, -2f) })
                cv.Seg(new Vector2(-16.9f, 6.6f), bt, 0.045f, 0.045f, rope, 0f);
            // Eight ratlines between the first two main shrouds. Rung i joins the points a
            // fraction i/9 of the way down each shroud from the masthead at (1, 10.6).
            for (int i = 1; i < 9; i++)
            {
                float f = i / 9f;
                var bot = Vector2.Lerp(new Vector2(1f, 10.6f), new Vector2(-6f, -5.4f), f);
                var top = Vector2.Lerp(new Vector2(1f, 10.6f), new Vector2(-3.5f, -5.5f), f);
                cv.Seg(bot, top, 0.03f, 0.03f, rope, 0f);
            }
            // A short yard across the foremast near its head.
            cv.Seg(new Vector2(-19.6f, 5.1f), new Vector2(-14.6f, 5.7f), 0.18f, 0.15f, wood, 0.25f);   // yard
            // The mainmast, from below the deck line up to 11.6, drawn after the shrouds.
            cv.Seg(new Vector2(1f, -6f), new Vector2(1f, 11.6f), 0.45f, 0.36f, wood, 0.35f);           // main
            cv.Seg(new Vector2(-17.25f, -2.2f), new Vector2(-16.85f, 7.2f), 0.4f, 0.32f, wood, 0.35f); // fore
            // The broken third mast, cut off at y = 0.2 and finished by the jagged top below.
            var yard = new[] { new Vector2(13.6f, -4f), new Vector2(13.6f, 0.2f) };
            cv.Seg(yard[0], yard[1], 0.42f, 0.4f, wood, 0.35f);
            // Broken top of the stump.
            cv.Shape(new Vector2(13f, 0f), new Vector2(14.3f, 1.4f), p =>
            {
                // The stump's height above 0.2 varies between 0.2 and 0.7 with |sin|, which gives
                // a splintered break.
                float thick = 0.2f + 0.5f * Mathf.Abs(Mathf.Sin(p.x * 9f + 1f));
                // A vertical slab 0.8 wide around x = 13.6, capped by that jagged top.
                return Mathf.Max(Mathf.Abs(p.x - 13.6f) - 0.4f, p.y - (0.2f + thick));
            }, (p, d) => Color.Lerp(Rgb(100, 88, 70), wood, 0.4f));
            // Three iron bands around the mainmast at y = −1, 3 and 7.
            foreach (float cy in new[] { -1f, 3f, 7f })
                cv.Seg(new Vector2(0.5f, cy), new Vector2(1.5f, cy), 0.07f, 0.07f, Rgb(46, 48, 48), 0f);
            // Mainsail: shredded, with holes torn through it.
            cv.Shape(new Vector2(-11f, 0.5f), new Vector2(-2f, 8.4f), p =>
            {
                // Despite the name, this is the sail's upper edge, sloping from 6.6 to 7.9 across
                // its width.
                float foot = Mathf.Lerp(6.75f, 8.05f, Mathf.InverseLerp(-10.6f, -2.4f, p.x)) - 0.15f;
                // The lower edge is ragged, from noise plus a sine along x.
                float keep = 1.3f + 1.2f * AquaArt.Noise(p.x * 1.4f, 0.5f, seed + 3) + 0.6f * Mathf.Sin(p.x * 2.6f);
                // The sail lies between the ragged lower line and the upper edge, and from x −10.4
                // to −2.6.
                float d = Mathf.Max(Mathf.Max(p.y - foot, keep - p.y), Mathf.Max(-10.4f - p.x, p.x + 2.6f));
                // Cells whose hash falls below 0.22 cut a round hole of radius 0.35–0.6 around
                // their point. Max(d, radius − F1) turns the inside of that radius into outside.
                var hole = AquaArt.Voronoi(p.x, p.y, 1.6f, 0.8f, seed + 9);
                if (AquaArt.Hash01(hole.Ix, hole.Iy, seed + 10) < 0.22f)
                    d = Mathf.Max(d, 0.35f + 0.25f * AquaArt.Hash01(hole.Ix, hole.Iy, seed + 12) - hole.F1);
                return d;
            }, (p, d) =>
            {
                // Soft vertical folds from a sine whose phase wobbles with height.
                var cool = 0.5f + 0.5f * Mathf.Sin(p.x * 3.1f + Mathf.Sin(p.y * 0.8f) * 1.5f);
                // Alphas between 120 and 160 keep the mainsail partly transparent, as the method's
                // comment says.
                return Color.Lerp(Color.Lerp(Rgb(120, 140, 126, 120), Rgb(176, 196, 178, 150), cool),
                    Rgb(70, 90, 80, 160), AquaArt.Fbm(p.x * 0.6f, p.y * 0.6f, seed + 4, 2) * 0.5f);
            });
            // A torn foresail whose lower edge drops from 5.4 at x = −19.2 to 1.6 at x = −15.4,
            // wavering with a sine.
            cv.Shape(new Vector2(-19.5f, 1f), new Vector2(-15f, 5.6f), p =>
            {
                float keep = Mathf.Lerp(5.4f, 1.6f, Mathf.InverseLerp(-19.2f, -15.4f, p.x)) + 0.4f * Mathf.Sin(p.x * 4f);
                return Mathf.Max(Mathf.Max(p.y - 5.4f, 1.6f - p.y + (p.x + 19.2f) * 0.1f), Mathf.Max(-19.2f - p.x, p.y - keep));
            }, (p, d) => Rgb(130, 148, 132, 120));
            // Hanging rope ends.
            for (int k = 0; k < 3; k++)
            {
                // The three ends start at x −10.2, −6.6 and −3.0, each 0.5 higher than the last.
                var start = new Vector2(-10.2f + k * 3.6f, 7f + k * 0.5f);
                var pts = new Vector2[8];
                // Eight points 0.55 apart hang 3.85 units down, swaying ±0.35 sideways. The offset
                // k makes each rope sway differently.
                for (int v = 0; v < pts.Length; v++) pts[v] = start + new Vector2(Mathf.Sin(v * 0.7f + k) * 0.35f, -v * 0.55f);
                cv.Stroke(pts, 0.05f, 0.035f, rope, 0f);
            }
            // A tattered black flag with a skull.
            cv.Shape(new Vector2(1.2f, HullY1), new Vector2(4.4f, 11.6f), p =>
            {
                // The flag's free edge flaps around x = 3.4 with two sines of different frequency.
                float w = 3.4f + 0.5f * Mathf.Sin(p.y * 7f) + 0.25f * Mathf.Sin(p.y * 17f);
                float meet = 0.18f * Mathf.Sin(p.x * 2.4f);
                // The flag runs from x = 1.3 to the flapping edge, between y ≈ 9.9 and 11.4, with
                // both edges waving together by meet.
                return Mathf.Max(Mathf.Max(1.3f - p.x, p.x - w), Mathf.Max(9.9f + meet - p.y, p.y - 11.4f - meet));
            }, (p, d) =>
            {
                // The flag's dark cloth has alpha 235; the skull and bones drawn over it are
                // opaque.
                var c = Rgb(16, 16, 18, 235);
                // Skull coordinates are centred on (2.4, 10.75).
                var e = new Vector2(p.x - 2.4f, p.y - 10.75f);
                // The skull is an ellipse with radii 0.32 across and 0.36 up; em < 1 is inside.
                float em = new Vector2(e.x / 0.32f, e.y / 0.36f).magnitude * 1f;
                if (em < 1f) c = Rgb(210, 208, 196);
                // Two eye sockets at ±0.12 from centre, 0.05 up, radius 0.08.
                if (Mathf.Min(new Vector2(e.x + 0.12f, e.y - 0.05f).magnitude,
                    new Vector2(e.x - 0.12f, e.y - 0.05f).magnitude) < 0.08f) c = Rgb(16, 16, 18);
                // Crossed bones.
                float t = Mathf.Abs(e.x - e.y * 1.1f), u = Mathf.Abs(e.x + e.y * 1.1f);
                // The bones are two diagonals of slope ±1/1.1, kept only below the skull, outside
                // it and within 0.55 across.
                if (t < 0.06f || u < 0.06f) if (Mathf.Abs(e.x) < 0.55f && em > 1f && e.y < -0.15f) c = Rgb(210, 208, 196);
                return c;
            });
            // The outline is applied after every shape, so it traces the combined silhouette.
            cv.Outline(Rgb(10, 12, 10), 1.2f);
            return cv.Image(0.5813953f, 0.3478261f);
        }
        // Far skyline of the sunken city.
        public static ArtImage CityFar(int seed)
        {
            // 1520 by 288 pixels at 8 per unit covers 190 by 36 units, with the pivot at bottom
            // centre.
            var img = new ArtImage(Mathf.CeilToInt(1520f), Mathf.CeilToInt(288f), 8f) { PivotX = 0.5f, PivotY = 0f };
            // Buildings across 190 units, capped at 36 − 4 = 32 tall, heights drawn from 5 to 30
            // before the centre boost.
            var towns = Skyline(seed, 190f, 36f, 0.9f, 5f, 30f);
            for (int y = 0; y < img.H; y++)
                for (int x = 0; x < img.W; x++)
                {
                    // px spans −95 to 95 and py spans 0 to 36 in skyline units.
                    float px = (x + 0.5f) / 8f - 95f, py = (y + 0.5f) / 8f;
                    // The closest building
                    float d = 1e9f; int hold = -1;
                    for (int k = 0; k < towns.Count; k++)
                    {
                        float s = towns[k].Sd(px, py);
                        if (s < d) { d = s; hold = k; }
                    }
                    // 0.125 units is one pixel at 8 pixels per unit.
                    if (d > 0.125f) continue;
                    // Colour runs from deep blue at the base to lighter blue at the top of the
                    // image.
                    Color c = Color.Lerp(Rgb(14, 40, 54), Rgb(26, 66, 80), Mathf.Clamp01(py / 36f));
                    // k = 0.22 keeps the far windows faint.
                    c = Window(c, px, py, towns[hold], seed, 0.22f);
                    // The edge alpha is scaled by 0.92, so the far layer never becomes fully
                    // opaque.
                    c.a = Mathf.Clamp01(0.5f - d * 8f) * 0.92f;
                    img.Px[y * img.W + x] = c;
                }
            // The Erode origin (−95, 0) matches the px, py origin used above. Sixteen bites with
            // radii 2.4–7 are placed between y = 1 and 28.8, which is 0.8 of the height.
            DeepRuin.Erode(img, -95, 0, seed + 31, new DeepRuin.Wear
            {
                Edge = 1.1f, Cracks = 0, Grime = 0.3f, Streaks = 0.35f, Barnacles = 0, Sediment = 0.25f,
                Algae = Rgb(10, 30, 34), Stain = Rgb(8, 22, 30), Silt = Rgb(40, 70, 76), Raw = Rgb(30, 60, 70),
                Bites = Ragged(seed + 33, -95, 190, 1f, 28.800001f, 16, 2.4f, 7f),
            });
            return img;
        }
        // Bites scattered over a strip, weighted toward its top.
        static DeepRuin.Bite[] Ragged(int seed, float x0, float w, float y0, float y1, int n, float rMin, float rMax)
        {
            // Each bite reads three hashes keyed by index and salts 71, 72 and 73, so positions
            // and sizes are independent but repeatable for a seed.
            var bites = new DeepRuin.Bite[n];
            for (int i = 0; i < n; i++)
            {
                // The square root pushes u toward 1; a hash of 0.25 gives u = 0.5. Bites therefore
                // gather toward y1.
                float u = Mathf.Sqrt(AquaArt.Hash01(i, 71, seed));
                bites[i] = new DeepRuin.Bite(x0 + AquaArt.Hash01(i, 72, seed) * w,
                    Mathf.Lerp(y0, y1, u), Mathf.Lerp(rMin, rMax, AquaArt.Hash01(i, 73, seed)));
            }
            return bites;
        }

        public static ArtImage CityMid(int seed)
        {
            // Middle city layer, 160 units wide with the pivot at bottom centre. Walls, temples
            // and spires are drawn in that order, then the result is eroded.
            var cv = new ArtCanvas(160f, 32f, 12f, 0.5f, 0f);
            Color stone = Rgb(30, 62, 72), lit = Rgb(56, 104, 112), rune = Rgb(70, 128, 124);
            // Ruined walls on both sides, with arched openings.
            foreach (float side in new[] { -1f, 1f })
            {
                // The left wall spans −78 to −34 and the right wall 34 to 78, leaving the middle
                // open.
                float wx0 = side < 0 ? -78f : 34f, wx1 = side < 0 ? -34f : 78f;
                cv.Shape(new Vector2(wx0, 0f), new Vector2(wx1, 13f), p =>
                {
                    // A coping band 1.6 thick from y = 10.8 to 12.4 along the whole wall.
                    float wall = Mathf.Max(Mathf.Abs(p.y - 11.6f) - 0.8f, Mathf.Max(wx0 - p.x, p.x - wx1));
                    // u is the offset from the middle of each 5.5-unit bay.
                    float u = Mathf.Repeat(p.x - wx0, 5.5f) - 2.75f;
                    // Piers up to 12.4 with round-headed openings cut out: half width 2, springing
                    // at 7.6, so their crowns reach 9.6.
                    float teeth = Mathf.Max(-(p.y < 7.6f ? Mathf.Abs(u) - 2f : new Vector2(u, p.y - 7.6f).magnitude - 2f),
                        Mathf.Max(p.y - 12.4f, Mathf.Max(wx0 - p.x, p.x - wx1)));
                    return Mathf.Min(wall, teeth);
                }, (p, d) => Color.Lerp(stone, lit, Mathf.Clamp01(p.y / 13f) * 0.6f));
            }
            // Two temple fronts.
            foreach (float tx in new[] { -52f, 50f })
            {
                // Half width 11 and column tops at 12 are shared by both temples.
                float tw = 11f, colTop = 12f;
                cv.Shape(new Vector2(tx - tw - 1, 0), new Vector2(tx + tw + 1, colTop + 6f), p =>
                {
                    // Three steps 0.7 tall up to 2.1, each inset 0.5 from the one below. The
                    // bottom step reaches 11.8 from the centre and the top step 10.8.
                    float course = Mathf.Max(Mathf.Abs(p.x - tx) - tw - 0.8f + Mathf.Floor(p.y / 0.7f) * 0.5f, p.y - 2.1f);
                    // Columns 1.1 wide every 3.1 units, standing between the steps and colTop.
                    float band = Mathf.Max(Mathf.Abs(Mathf.Repeat(p.x - tx + tw, 3.1f) - 1.55f) - 0.55f,
                        Mathf.Max(Mathf.Abs(p.x - tx) - tw, Mathf.Max(2.1f - p.y, p.y - colTop)));
                    // A slab 1.8 tall over the columns, from 12 to 13.8.
                    float abacus = Mathf.Max(Mathf.Abs(p.x - tx) - tw - 0.4f, Mathf.Abs(p.y - colTop - 0.9f) - 0.9f);
                    // A pediment above 13.7 rising with slope 0.38 toward the centre. Its apex
                    // would reach 13.8 + 11.6 × 0.38 ≈ 18.2.
                    float gable = Mathf.Max(p.y - (colTop + 1.8f + (tw + 0.6f - Mathf.Abs(p.x - tx)) * 0.38f),
                        Mathf.Max(colTop + 1.7f - p.y, Mathf.Abs(p.x - tx) - tw - 0.6f));
                    return Mathf.Min(Mathf.Min(course, band), Mathf.Min(abacus, gable));
                }, (p, d) =>
                {
                    var c = Color.Lerp(stone, lit, Mathf.Clamp01(p.y / 18f) * 0.7f);
                    if (Mathf.Abs(p.y - 12.9f) < 0.12f) c = Color.Lerp(c, rune, 0.7f);
                    return c;
                });
            }
            // Tapering spires.
            foreach (float cx in new[] { -64f, -30f, 18f, 66f })
            {
                // Spire height 14 to 22 from a hash of the spire's x.
                float ch = 14f + AquaArt.Hash01((int)cx, 3, seed) * 8f;
                cv.Shape(new Vector2(cx - 2f, 0), new Vector2(cx + 2f, ch + 4f), p =>
                {
                    float taper = Mathf.Clamp01(p.y / (ch + 3.5f));
                    // Half width shrinks from 1.5 at the base to 0.15 at the tip, at ch + 3.5.
                    return Mathf.Max(Mathf.Abs(p.x - cx) - 1.5f * (1f - taper * 0.9f), p.y - ch - 3.5f);
                }, (p, d) => Color.Lerp(stone, rune, AquaArt.Smooth(ch * 0.55f, ch + 3f, p.y) * 0.6f));
            }
            var img = cv.Image(0.5f, 0f);
            // The Erode origin −80 is the left edge of the 160-unit canvas. Twenty bites with
            // radii 2–5.5 fall between y = 3 and 27.52, which is 0.86 of the height.
            DeepRuin.Erode(img, -80f, 0, seed + 41, new DeepRuin.Wear
            {
                Edge = 0.8f, Cracks = 0.7f, Grime = 0.5f, Streaks = 0.55f, Barnacles = 0.05f, Sediment = 0.5f,
                Algae = Rgb(12, 36, 36), Stain = Rgb(6, 18, 24), Silt = Rgb(72, 96, 92), Raw = Rgb(56, 86, 90),
                Bites = Ragged(seed + 43, -80f, 160f, 3f, 27.52f, 20, 2f, 5.5f),
            });
            return img;
        }

        public static ArtImage CityStreet(int seed)
        {
            // The pivot fraction equals 17.4/34.4, so the canvas bottom sits 17.4 below the pivot,
            // just under the ground at −17.3.
            var cv = new ArtCanvas(216f, 34.4f, 15f, 0.5f, 0.5058139f); // pivot at the street
            // Two rows of buildings on each side of the street.
            for (int layer = 0; layer < 2; layer++)                                  // back row, then front row
                for (int side = -1; side <= 1; side += 2)
                {
                    // Rows start 28 (back) or 32 (front) units from the centre on each side, which
                    // leaves the middle as the street.
                    float x = layer == 0 ? 28f : 32f;
                    // Buildings are added outward until x reaches 106 or 40 have been placed on
                    // that side.
                    for (int guard = 0; x < 106f && guard < 40; guard++)
                    {
                        // h is a unique hash key per building: even on the left, odd on the right,
                        // plus 100 for the front row.
                        int h = guard * 2 + (side > 0 ? 1 : 0) + layer * 100;
                        // Back-row kinds range over 0–4. Front-row kinds range over 0–5, where 5
                        // falls to the spire case in Building.
                        int kind = Mathf.FloorToInt(AquaArt.Hash01(h, 3, seed) * (layer == 0 ? 5 : 6));
                        if (layer == 1 && guard == 0) kind = 3;   // the front row starts with a keep
                        // Back buildings are 13–21 wide and 18–30 tall; front ones are 9–17 wide
                        // and 9–18 tall.
                        float wide = (layer == 0 ? 13f : 9f) + AquaArt.Hash01(h, 5, seed) * 8f;
                        float tall = (layer == 0 ? 18f : 9f) + AquaArt.Hash01(h, 7, seed) * (layer == 0 ? 12f : 9f);
                        // Centres are mirrored by side. Each building gets its own seed from h,
                        // and the back row is drawn darker (0.2 against 0.33).
                        Building(cv, kind, side * (x + wide * 0.5f), -17.3f, wide, tall, seed + h * 13, layer == 0 ? 0.2f : 0.33f);
                        // The back row sits almost touching (gap 0.3). Front gaps are 0.8–2.8.
                        x += wide + (layer == 0 ? 0.3f : 0.8f + AquaArt.Hash01(h, 9, seed) * 2f);
                    }
                }
            cv.Outline(Rgb(14, 20, 22), 1.1f);
            var img = cv.Image(0.5f, 0.5058139f);
            // The Erode origin is the canvas corner at (−108, −17.4). Twelve bites with radii
            // 1.6–3.6 fall between y = 0 and 13.
            DeepRuin.Erode(img, -108, -17.4f, seed + 61, new DeepRuin.Wear
            {
                Edge = 0.3f, Cracks = 0.9f, Grime = 0.55f, Streaks = 0.6f, Barnacles = 0.08f, Sediment = 0.7f,
                Algae = Rgb(26, 54, 46), Stain = Rgb(12, 20, 22), Silt = Rgb(104, 104, 90), Raw = Rgb(128, 132, 122),
                Bites = Ragged(seed + 63, -108, 216, 0, 13, 12, 1.6f, 3.6f),
            });
            return img;
        }
        // One building along the street, in marble with block courses.
        // Each kind has its own profile.
        static void Building(ArtCanvas cv, int kind, float cx, float ground, float wide, float tall,
            int seed, float bright)
        {
            // The shape bounds run from 0.6 beyond each side at ground level to tall + 6 above it.
            // Every kind draws inside this box.
            float hw = wide * 0.5f;
            var peak = new Vector2(cx - hw - 0.6f, ground);
            var topCorner = new Vector2(cx + hw + 0.6f, ground + tall + 6f);
            // Shared marble shader. Brightness rises by 0.2 over the first 26 units above ground.
            // Mortar lines cut courses 1.4 tall into blocks 2.2 long, with alternate courses
            // offset by 1.1, and darken to 68%.
            Func<Vector2, float, Color> shade = (p, d) =>
            {
                float rise = Mathf.Clamp01((p.y - ground) / 26f);
                var c = Marble(p, seed, bright + 0.2f * rise);
                float ry = Mathf.Repeat(p.y, 1.4f);
                float rx = Mathf.Repeat(p.x + Mathf.FloorToInt(p.y / 1.4f) % 2 * 1.1f, 2.2f);
                if (ry < 0.07f || rx < 0.07f) c = AquaArt.Mul(c, 0.68f);
                return c;
            };
            switch (kind)
            {
                case 0: // house: stepped base, columns, eaves and a pitched roof
                {
                    // Wall height is capped at 18 above ground, whatever tall is.
                    float wall = ground + Mathf.Min(tall, 18f);
                    cv.Shape(peak, topCorner, p =>
                    {
                        float a = Mathf.Abs(p.x - cx);
                        // A stepped base of three 0.7-unit steps up to 2.1, each inset 0.5.
                        float body = Mathf.Max(a - hw + Mathf.Floor((p.y - ground) / 0.7f) * 0.5f, p.y - ground - 2.1f);
                        // Columns 1 unit wide every 2.6, inset 0.6 from the sides, standing from
                        // the base to the wall top.
                        float win = Mathf.Max(Mathf.Abs(Mathf.Repeat(p.x - cx + hw, 2.6f) - 1.3f) - 0.5f,
                            Mathf.Max(a - hw + 0.6f, Mathf.Max(ground + 2.1f - p.y, p.y - wall)));
                        // An eaves slab 1.4 tall resting on the wall top.
                        float eaves = Mathf.Max(a - hw + 0.2f, Mathf.Abs(p.y - wall - 0.7f) - 0.7f);
                        // A low gable of slope 0.4 from wall + 1.3 upward.
                        float gable = Mathf.Max(p.y - (wall + 1.4f + (hw - a) * 0.4f), Mathf.Max(wall + 1.3f - p.y, a - hw));
                        return Mathf.Min(Mathf.Min(body, win), Mathf.Min(eaves, gable));
                    }, shade);
                    break;
                }
                case 1: // domed hall with an arched door and windows
                {
                    // The walls rise to 55% of tall; the dome sits on them.
                    float wall = ground + tall * 0.55f;
                    cv.Shape(peak, topCorner, p =>
                    {
                        float a = Mathf.Abs(p.x - cx);
                        float storey = Mathf.Max(a - hw + 0.5f, Mathf.Max(ground - p.y, p.y - wall));
                        // A half-ellipse dome with radii hw − 0.8 and 0.9 × hw. It is scaled by
                        // 0.8 × hw to approximate distance units.
                        float gable = Mathf.Max(new Vector2(a / (hw - 0.8f), (p.y - wall) / (hw * 0.9f)).magnitude - 1f,
                            wall - p.y) * (hw * 0.8f);
                        // An arched door of half width 1.5 springing at 3.4 above ground.
                        float roll = p.y < ground + 3.4f ? a - 1.5f : new Vector2(a, p.y - ground - 3.4f).magnitude - 1.5f;
                        // Windows 1 unit wide every 3 units, 2.2 tall, centred 2.2 below the wall
                        // top.
                        float bay = Mathf.Max(Mathf.Abs(Mathf.Repeat(p.x - cx + 1.5f, 3f) - 1.5f) - 0.5f,
                            Mathf.Abs(p.y - wall + 2.2f) - 1.1f);
                        // The union of storey and dome, with door and windows subtracted.
                        return Mathf.Max(Mathf.Min(storey, gable), Mathf.Max(-roll, -bay));
                    }, shade);
                    break;
                }
                case 2: // tapering tower with a crenellated cap and a split down its middle
                {
                    float top = ground + tall + 3f;
                    cv.Shape(peak, topCorner, p =>
                    {
                        // taper goes from 0 at the ground to 1 at the top, shrinking the half
                        // width from 0.7 × hw to 0.42 × hw.
                        float taper = Mathf.Clamp01((p.y - ground) / (top - ground));
                        float w = Mathf.Lerp(hw * 0.7f, hw * 0.42f, taper), a = Mathf.Abs(p.x - cx);
                        float body = Mathf.Max(a - w, Mathf.Max(ground - p.y, p.y - top));
                        // A cap 0.3 wider than the shaft, 1 unit thick, with 0.8-tall merlons on
                        // alternate 0.8-unit stretches of world x.
                        float cap = Mathf.Max(a - w - 0.3f, Mathf.Max(top - 1f - p.y,
                            p.y - top - (Mathf.Repeat(p.x, 1.6f) < 0.8f ? 0.8f : 0f)));
                        // Slots 0.56 wide and 1.8 long every 4 units down the centreline,
                        // subtracted to form the split.
                        float quoin = Mathf.Max(a - 0.28f, Mathf.Abs(Mathf.Repeat(p.y - ground, 4f) - 2f) - 0.9f);
                        return Mathf.Max(Mathf.Min(body, cap), -quoin);
                    }, shade);
                    break;
                }
                case 3: // keep: a block with two rows of arches
                {
                    // The keep is at most 15 tall. mid is its halfway height.
                    float top = ground + UnityEngine.Mathf.Min(tall, 15f), mid = (ground + top) * 0.5f;
                    cv.Shape(peak, topCorner, p =>
                    {
                        float body = Mathf.Max(Mathf.Abs(p.x - cx) - hw, Mathf.Max(ground - p.y, p.y - top));
                        float u = Mathf.Repeat(p.x - cx + hw, 3.4f) - 1.7f;
                        // Lower arches 2.4 wide every 3.4 units, springing 2.6 below mid and
                        // starting 0.4 above ground.
                        float slit = p.y < mid - 2.6f ? Mathf.Abs(u) - 1.2f : new Vector2(u, p.y - mid + 2.6f).magnitude - 1.2f;
                        slit = Mathf.Max(slit, ground + 0.4f - p.y);
                        // Upper openings of half width 0.9 springing 2.6 below the top, only above
                        // mid + 0.8.
                        float merlon = p.y < top - 2.6f ? Mathf.Abs(u) - 0.9f : new Vector2(u, p.y - top + 2.6f).magnitude - 0.9f;
                        merlon = Mathf.Max(merlon, mid + 0.8f - p.y);
                        return Mathf.Max(body, Mathf.Max(-slit, -merlon));
                    }, shade);
                    break;
                }
                case 4: // stepped block
                    // Steps are 1.6 tall, each inset hw / max(5, tall / 1.6). For tall = 16 each
                    // step insets hw/10, so the ninth step is 0.9 × hw narrower.
                    cv.Shape(peak, topCorner, p =>
                    {
                        float rise = p.y - ground;
                        float step = Mathf.Floor(rise / 1.6f);
                        return Mathf.Max(Mathf.Abs(p.x - cx) - hw + step * (hw / Mathf.Max(5f, tall / 1.6f)),
                            Mathf.Max(-rise, rise - tall));
                    }, shade);
                    break;
                default: // spire over a low crenellated wall
                {
                    // A central spire of half width 1.5 to 0.7, pointed by the a × 1.4 term, over
                    // a wall 3 tall with 0.6-tall merlons every 3 units.
                    float top = ground + tall + 2f;
                    cv.Shape(peak, topCorner, p =>
                    {
                        float a = Mathf.Abs(p.x - cx);
                        float rise = Mathf.Clamp01((p.y - ground) / (top - ground));
                        float body = Mathf.Max(a - Mathf.Lerp(1.5f, 0.7f, rise),
                            Mathf.Max(ground - p.y, p.y - top + a * 1.4f));
                        float wall = Mathf.Max(a - hw, Mathf.Max(ground - p.y, p.y - ground - 3f - (Mathf.Repeat(p.x, 3f) < 1.5f ? 0.6f : 0)));
                        return Mathf.Min(body, wall);
                    }, shade);
                    break;
                }
            }
        }
        // The ruined acropolis shrine on its hill.
        public static ArtImage Acropolis(int seed)
        {
            // The pivot fraction equals 17.4/19.4, so the canvas spans y −17.4 to 2 around the
            // pivot.
            var cv = new ArtCanvas(64f, 19.4f, 22f, 0.5f, 0.8969072f);
            Color glow = Rgb(60, 112, 108);
            // Stepped base.
            cv.Shape(new Vector2(-10f, -17.4f), new Vector2(10f, -15.4f), p => Mathf.Max(Mathf.Abs(p.x) - 9.4f +
                Mathf.Floor((p.y + 17.4f) / 0.55f) * 0.7f, Mathf.Max(-17.4f - p.y, p.y + 15.7f)),
                (p, d) => Marble(p, seed, 0.62f));
            // The shrine body is 10.2 wide and stands from −15.8 to −1.4 on the stepped base.
            cv.Shape(new Vector2(-5.6f, -15.8f), new Vector2(5.6f, -1.2f), p =>
                Mathf.Max(Mathf.Abs(p.x) - 5.1f, Mathf.Max(-15.8f - p.y, p.y + 1.4f)),
                (p, d) =>
                {
                    var c = Marble(p, seed, 0.48f);
                    float course = Mathf.Repeat(p.y, 1.1f);
                    // Blocks 1.8 long in courses 1.1 tall, alternate courses offset 0.9, with
                    // joints darkened to 60%.
                    float brick = Mathf.Repeat(p.x + Mathf.FloorToInt(p.y / 1.1f) % 2 * 0.9f, 1.8f);
                    if (course < 0.06f || brick < 0.06f) c = AquaArt.Mul(c, 0.6f);
                    // An arched doorway of half width 1.7 springing at −9, so its crown is at
                    // −7.3, down to −15.6.
                    float doorTop = p.y < -9f ? Mathf.Abs(p.x) - 1.7f : new Vector2(p.x, p.y + 9f).magnitude - 1.7f;
                    doorTop = Mathf.Max(doorTop, -15.6f - p.y);
                    // The doorway fills with dark teal that glows slightly near its edges and more
                    // toward its top.
                    if (doorTop < 0) c = Color.Lerp(Rgb(20, 70, 70), glow,
                        AquaArt.Smooth(-1.7f, 0, -doorTop * 0.6f - 1.2f) * 0f + AquaArt.Smooth(1.6f, 0, -doorTop) * 0.25f +
                        AquaArt.Smooth(-15.6f, -10f, p.y) * 0.35f);
                    else if (doorTop < 0.3f) c = Color.Lerp(c, Rgb(200, 170, 90), 0.75f);
                    // A frieze 0.6 tall at y = −3 with glowing stripes and flecks.
                    if (Mathf.Abs(p.y + 3f) < 0.3f)
                    {
                        float tile = Mathf.Repeat(p.x * 2.2f, 1f);
                        c = Color.Lerp(c, glow, tile < 0.18f || Mathf.Abs(Mathf.Sin(p.x * 9f)) > 0.94f ? 0.75f : 0.1f);
                    }
                    return c;
                });
            // Side arcades at x = ±21, each 8.4 wide, with arches 2.1 wide every 2.8 springing at
            // −8.5.
            foreach (float gx in new[] { -21f, 21f })
                cv.Shape(new Vector2(gx - 5f, -16.8f), new Vector2(gx + 5f, -1.9f), p =>
                {
                    float wall = Mathf.Max(Mathf.Abs(p.x - gx) - 4.2f, Mathf.Max(-16.8f - p.y, p.y + 2f));
                    float u = Mathf.Repeat(p.x - gx + 4.2f, 2.8f) - 1.4f;
                    float vault = p.y < -8.5f ? Mathf.Abs(u) - 1.05f : new Vector2(u, p.y + 8.5f).magnitude - 1.05f;
                    vault = Mathf.Max(vault, -16.4f - p.y);
                    return Mathf.Max(wall, -vault);
                }, (p, d) =>
                {
                    var c = Marble(p, seed + 7, 0.45f);
                    if (Mathf.Abs(p.y + 4.2f) < 0.16f) c = Color.Lerp(c, glow, 0.5f); // a glowing band
                    return c;
                });
            // Two fallen blocks.
            cv.Seg(new Vector2(-14.5f, -16.6f), new Vector2(-10.6f, -16.9f), 0.5f, 0.5f, Rgb(150, 148, 138), 0.3f);
            // A fallen block lying to the right of the shrine, matching the left one drawn just
            // before it.
            cv.Seg(new Vector2(11.2f, -16.7f), new Vector2(13.6f, -16.5f), 0.45f, 0.45f, Rgb(150, 148, 138), 0.3f);
            cv.Outline(Rgb(14, 20, 22), 1.3f);
            var img = cv.Image(0.5f, 0.8969072f);
            // The Erode origin is the canvas's lower-left corner at (−32, −17.4). The eight bites
            // are placed by hand near the arcade and shrine tops.
            DeepRuin.Erode(img, -32, -17.4f, seed + 51, new DeepRuin.Wear
            {
                Edge = 0.5f, Cracks = 1f, Grime = 0.62f, Streaks = 0.6f, Barnacles = 0.1f, Sediment = 0.7f,
                Algae = Rgb(30, 60, 50), Stain = Rgb(14, 22, 24), Silt = Rgb(120, 118, 100), Raw = Rgb(150, 152, 140),
                Bites = new[] { new DeepRuin.Bite(-23.4f, -2.6f, 2.8f), new DeepRuin.Bite(-18, -3.4f, 1.9f),
                    new DeepRuin.Bite(22.6f, -3, 3f), new DeepRuin.Bite(16.8f, -6, 1.6f), new DeepRuin.Bite(4.6f, -1.8f, 2.4f),
                    new DeepRuin.Bite(-4.8f, -4.2f, 1.3f), new DeepRuin.Bite(26, -11, 1.5f), new DeepRuin.Bite(-26.5f, -10, 1.4f) },
            });
            return img;
        }
        // Veined marble with patches of green growth, scaled by brightness.
        static Color Marble(Vector2 p, int seed, float bright)
        {
            // Three noise layers are blended. The first mixes two pale stones. The second draws
            // dark veins where its value lies near 0.5. The third adds green growth where it
            // passes about 0.6, at most half strength.
            var stone = Color.Lerp(Color.Lerp(Color.Lerp(Rgb(176, 178, 170), Rgb(214, 212, 200),
                AquaArt.Fbm(p.x * 0.3f, p.y * 0.3f, seed + 2, 2)), Rgb(120, 126, 124),
                AquaArt.Smooth(0.05f, 0f, Mathf.Abs(AquaArt.Fbm(p.x * 0.7f + p.y * 0.3f, p.y * 0.7f, seed, 3) - 0.5f)) * 0.6f),
                Rgb(70, 110, 96), AquaArt.Smooth(0.6f, 0.78f, AquaArt.Fbm(p.x * 0.25f, p.y * 0.5f, seed + 5, 3)) * 0.5f);
            // bright scales the whole colour. Callers pass values from about 0.45 up to about 1.
            return AquaArt.Mul(stone, bright);
        }

        // A row of irregular buildings, hashed from the seed.
        // Heights are greatest toward the centre.
        static List<Bld> Skyline(int seed, float w, float h, float scale, float minH, float maxH)
        {
            // Walks left to right from −w/2 and adds one building per step until x passes w/2.
            // Index i keys every hash, so the same seed gives the same row.
            var list = new List<Bld>();
            float x = -w * 0.5f;
            for (int i = 0; x < w * 0.5f; i++)
            {
                float r = AquaArt.Hash01(i, 1, seed);
                // Kind thresholds on one hash: below 0.32 gives 0, below 0.5 gives 1, below 0.72
                // gives 2, below 0.88 gives 3, otherwise 4.
                int kind = r < 0.32f ? 0 : r < 0.5f ? 1 : r < 0.72f ? 2 : r < 0.88f ? 3 : 4;
                // A base half width per kind (5, 6, 0.9 or 2.2), scaled by 0.7–1.5 and by scale.
                float wd = (kind == 1 ? 5f : kind == 3 ? 6f : kind == 4 ? 0.9f : 2.2f) *
                    (0.7f + AquaArt.Hash01(i, 2, seed) * 0.8f) * scale;
                // The power 1.6 skews heights toward minH. Kind 3 is cut to 35% and kind 2 to 70%.
                float hh = Mathf.Lerp(minH, maxH, Mathf.Pow(AquaArt.Hash01(i, 3, seed), 1.6f)) * (kind == 3 ? 0.35f : kind == 2 ? 0.7f : 1f);
                // A Gaussian boost of up to ×1.6 at x = 0. At x = 30 it is 1 + 0.6 / e ≈ 1.22.
                hh *= 1f + 0.6f * Mathf.Exp(-(x * x) / 900f); // tallest towards the centre
                // x is the left edge and W a half width, so the centre is x + wd. Height is capped
                // at h − 4.
                list.Add(new Bld { Kind = kind, X = x + wd, W = wd, H = Mathf.Min(hh, h - 4f) });
                // Advances by the full width plus a gap of 0–3.
                x += wd * 2f + AquaArt.Hash01(i, 4, seed) * 3f;
            }
            return list;
        }
        // Pale lit windows and seams on some buildings.
        static Color Window(Color c, float x, float y, Bld b, int seed, float k)
        {
            // Only kinds 0 and 2 get window grids. The cells are 0.9 by 1.3 and each has a 0.35 by
            // 0.55 pane that lights when its hash is below 0.18.
            if (b.Kind == 0 || b.Kind == 2)
            {
                float px = Mathf.Repeat(x - b.X + 0.3f, 0.9f), py = Mathf.Repeat(y, 1.3f);
                int gx = Mathf.FloorToInt((x - b.X) / 0.9f), gy = Mathf.FloorToInt(y / 1.3f);
                // Adding (int)(b.X × 10) to the row key gives each building its own lighting
                // pattern.
                if (px < 0.35f && py < 0.55f && AquaArt.Hash01(gx, gy + (int)(b.X * 10), seed) < 0.18f)
                    return Color.Lerp(c, Rgb(120, 255, 226), 0.75f * k);
            }
            // A narrow lit seam down the middle
            if (b.Kind == 0 && Mathf.Abs(x - b.X) < 0.08f) return Color.Lerp(c, Rgb(110, 255, 230), 0.4f * k);
            // Kind 1 gets lit lines every H/6, matching the six steps its Sd uses.
            if (b.Kind == 1 && Mathf.Abs(Mathf.Repeat(y, b.H / 6f)) < 0.12f) return Color.Lerp(c, Rgb(110, 255, 230), 0.3f * k);
            return c;
        }
        // Render one city block, rounded to its own outline.
        public static ArtImage CityBlock(AquaBlock b, int seed, float maxPpu)
        {
            // Sizes are clamped to at least 0.01. The image spans ±(w + r + 0.3) in each axis, so
            // w and h act as half extents.
            float w = Mathf.Max(b.W, 0.01f), h = Mathf.Max(b.H, 0.01f), r = b.R;
            float ew = w + r + 0.3f, eh = h + r + 0.3f;
            // Pixels per unit is the smallest of the caller's limit, AquaArt.MaxPpuFor, and the
            // value that keeps each side at 4080 pixels or less. With h = 10 and r = 0.5, eh =
            // 10.8 and that cap is 4080 / 21.6 ≈ 189.
            float ppu = Mathf.Min(new[] { maxPpu, 4080f / (2f * ew), 4080f / (2f * eh), AquaArt.MaxPpuFor(ew, eh) });
            int iw = Mathf.CeilToInt(2f * ew * ppu), ih = Mathf.CeilToInt(2f * eh * ppu);
            var img = new ArtImage(iw, ih, ppu);
            // Extents are recomputed from the rounded-up pixel counts, so pixel centres stay
            // symmetric about the block's centre.
            ew = iw / ppu * 0.5f; eh = ih / ppu * 0.5f;
            // orbs, flat roofs, columns, towers, pillars
            int kind = b.W <= 0.01f && b.H <= 0.01f ? 4
                : b.H <= 0.02f ? 3
                : b.H > b.W * 2.5f ? (b.W >= 1.4f ? 1 : 0)
                : 2;
            // The outer half extents, radius included, are passed to the painters as their wide
            // and tall.
            float cy = h + r, cx = w + r;
            Color gold = Rgb(110, 255, 230);
            for (int y = 0; y < ih; y++)
                for (int x = 0; x < iw; x++)
                {
                    float px = (x + 0.5f) / ppu - ew, py = (y + 0.5f) / ppu - eh;
                    float d = AquaArt.RoundRectSd(px, py, w, h, r);
                    // Pixels more than one pixel outside the rounded rectangle are skipped.
                    if (d > 1f / ppu) continue;
                    Color c = kind switch
                    {
                        0 => Column(px, py, cx, cy, seed, gold),          // tapered column
                        1 => Tower(px, py, cx, cy, seed, gold),           // square tower
                        3 => Roof(px, py, cx, cy, seed),                  // low roof
                        4 => Orb(px, py, r, seed, gold),                  // orb
                        _ => Entablature(px, py, cx, cy, seed, gold),     // squat pillar
                    };
                    // The same dark rim and half-pixel alpha ramp as ShipHull, in this image's
                    // pixels per unit.
                    if (d > -0.07f) c = Color.Lerp(c, Rgb(20, 24, 24), AquaArt.Smooth(-0.07f, -0.02f, d));
                    c.a = Mathf.Clamp01(0.5f - d * ppu);
                    img.Px[y * iw + x] = c;
                }
            return img;
        }
        // A stone column: vertical flutes, rounding and a gold collar.
        static Color Column(float x, float y, float wide, float tall, int seed, Color glow)
        {
            // nx runs from −1 to 1 across the column's outer half width.
            float nx = x / wide;
            Color c = Marble(new Vector2(x * 2f, y), seed, 1f);
            // The cosine gives 4.5 flute cycles across the width, dimming the grooves to 72%.
            float flute = 0.86f + 0.14f * Mathf.Cos(nx * Mathf.PI * 4.5f);
            // Cylinder shading from 0.62 at the sides to 1 in the middle. The −0.15 × nx term
            // lights the left side a little more.
            float round = 0.62f + 0.38f * Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx)) - 0.15f * nx;
            // Flutes only appear on the shaft, between 0.8 above the bottom and 1 below the top.
            c = AquaArt.Mul(c, round * (y > -tall + 0.8f && y < tall - 1f ? flute : 1f));
            if (y > tall - 1f) // a capital under a gold collar
            {
                // t is the depth into the capital, from 0 at its start. Dark lines sit at t < 0.12
                // and 0.45–0.55.
                float t = y - (tall - 1f);
                c = AquaArt.Mul(c, t < 0.12f || t > 0.45f && t < 0.55f ? 0.65f : 1.05f);
                // Two ringed volutes at ±0.72 of the width, 0.62 below the top.
                foreach (float bx in new[] { -wide * 0.72f, wide * 0.72f })
                {
                    float g = new Vector2(x - bx, y - (tall - 0.62f)).magnitude;
                    if (g < 0.3f) c = AquaArt.Mul(c, 0.75f + 0.3f * Mathf.Sin(g * 30f));
                }
                // The top 0.15 of the capital is tinted gold.
                c = Color.Lerp(c, Rgb(210, 176, 92), t > 0.85f ? 0.55f : 0f);
            }
            else if (y < -tall + 0.8f)
            {
                float t = y + tall;
                // Two thin dark mouldings in the base, near 0.15 and 0.4 above the bottom.
                c = AquaArt.Mul(c, Mathf.Abs(t - 0.4f) < 0.06f || Mathf.Abs(t - 0.15f) < 0.05f ? 0.6f : 0.95f);
            }
            // A glowing ring at a quarter of the half height below the centre.
            if (Mathf.Abs(y - (-tall * 0.25f)) < 0.09f) c = Color.Lerp(c, glow, 0.8f);
            var cell = AquaArt.Voronoi(x * 1.5f, y * 0.6f, 1.1f, 0.9f, seed + 31);
            // Voronoi borders, where F2 − F1 is small, crack on the cells whose hash falls below
            // 0.3.
            if (cell.F2 - cell.F1 < 0.025f && AquaArt.Hash01(cell.Ix, cell.Iy, seed + 32) < 0.3f)
                c = AquaArt.Mul(c, 0.55f);                                   // soft veining crack
            return c;
        }
        // A square tower with regular blocks and a lit lamp band.
        static Color Tower(float x, float y, float wide, float tall, int seed, Color glow)
        {
            Color c = Marble(new Vector2(x, y), seed + 3, 0.92f);
            // Courses 0.9 tall of blocks 1.2 long, with alternate courses offset 0.6.
            float bh = Mathf.Repeat(y, 0.9f), br = Mathf.FloorToInt(y / 0.9f);
            float bw = Mathf.Repeat(x + (br % 2) * 0.6f, 1.2f);
            if (bh < 0.05f || bw < 0.05f) c = AquaArt.Mul(c, 0.62f);
            float rnd = x / wide;
            // Cylinder shading from 0.7 at the sides to 1 in the middle.
            c = AquaArt.Mul(c, 0.7f + 0.3f * Mathf.Sqrt(Mathf.Max(0f, 1f - rnd * rnd)));
            // A lamp band with one lit slit
            float band = Mathf.Repeat(y, 3.2f);
            if (Mathf.Abs(x) < 0.32f && band > 1.2f && band < 2.5f)
                c = band > 2.3f || Mathf.Abs(x) > 0.24f ? Rgb(200, 170, 90) : Color.Lerp(Rgb(30, 90, 90), glow, 0.65f);
            // Two glowing vertical lines at ±70% of the width.
            if (Mathf.Abs(Mathf.Abs(x) - wide * 0.7f) < 0.05f) c = Color.Lerp(c, glow, 0.55f);
            return c;
        }
        // A squat pillar with a base, a capital and a cornice.
        static Color Entablature(float x, float y, float wide, float tall, int seed, Color glow)
        {
            Color c = Marble(new Vector2(x, y * 2f), seed + 5, 1f);
            // t runs from 0 at the bottom to 1 at the top of the outer height. It selects base,
            // capital, shaft or cornice.
            float t = (y + tall) / (2f * tall);
            if (t > 0.78f)
            {
                c = AquaArt.Mul(c, 1.08f);                                   // cornice
                if (t < 0.86f && Mathf.Repeat(x * 3f, 1f) < 0.45f) c = AquaArt.Mul(c, 0.62f);
                if (t > 0.94f) c = Color.Lerp(c, Rgb(214, 180, 96), 0.6f);   // gold top
            }
            else if (t > 0.36f) // shaft with a glowing pattern
            {
                // u runs from 0 to 1 up the shaft.
                float u = (t - 0.36f) / 0.42f;
                float fx = Mathf.Repeat(x * 1.6f, 1f);
                // Top and bottom borders, two vertical strokes and a crossbar form a glowing
                // pattern that repeats every 1/1.6 = 0.625 units in x.
                bool flute = u < 0.14f || u > 0.86f || (fx < 0.12f && u < 0.75f) || (fx > 0.5f && fx < 0.62f && u > 0.25f)
                    || (u > 0.4f && u < 0.52f && fx > 0.12f && fx < 0.62f);
                c = AquaArt.Mul(c, 0.82f);
                if (flute) c = Color.Lerp(c, glow, 0.6f);
            }
            else if (t < 0.08f || (t > 0.3f && t < 0.36f)) c = AquaArt.Mul(c, 0.7f); // base, capital
            // Brightness rises from 0.8 at the bottom to 1.05 at the top.
            c = AquaArt.Mul(c, 0.8f + 0.25f * t);
            return c;
        }
        /// <summary>
        /// Tile ridges every 1/1.8 units, brightest at their middles. A gold strip lies above 45%
        /// of the height and the part below −55% is darker.
        /// </summary>
        static Color Roof(float x, float y, float wide, float tall, int seed)
        {
            float band = Mathf.Abs(Mathf.Repeat(x * 1.8f, 1f) - 0.5f) * 2f;
            Color c = Color.Lerp(Rgb(60, 130, 112), Rgb(104, 176, 150), 1f - band * band);
            c = Color.Lerp(c, Rgb(40, 84, 74), AquaArt.Fbm(x * 0.8f, y * 2f, seed + 9, 2) * 0.4f);
            if (y > tall * 0.45f) c = Color.Lerp(c, Rgb(220, 188, 100), 0.75f);
            else if (y < -tall * 0.55f) c = AquaArt.Mul(c, 0.7f);
            return c;
        }

        // A lit golden sphere with glowing meridians and parallels.
        static Color Orb(float x, float y, float r, int seed, Color glow)
        {
            // u is the position over the radius. z is the height of a unit hemisphere there,
            // giving a normal that faces the viewer.
            var u = new Vector2(x, y) / r;
            float rr = Mathf.Clamp01(u.magnitude);
            float z = Mathf.Sqrt(Mathf.Max(0f, 1f - rr * rr));
            var n = new Vector3(u.x, u.y, z);                            // surface normal, z out of the screen
            // Light from the upper left, toward the viewer.
            var light = new Vector3(-0.4f, 0.7f, 0.6f).normalized;
            float lit = Mathf.Max(0f, Vector3.Dot(n, light));
            Color c = Color.Lerp(Rgb(120, 66, 26), Rgb(236, 180, 92), lit);
            // The highlight uses the half vector between the light and +z with exponent 40, which
            // gives a small, tight glint.
            float specular = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(n, (light + Vector3.forward).normalized)), 40f);
            c = Color.Lerp(c, Color.white, specular * 0.8f);             // a glint
            // Parallels and meridians on the ball.
            float lat = Mathf.Asin(Mathf.Clamp(u.y, -1f, 1f));
            // The Max keeps the denominator positive at the rim, so lon stays within ±90°.
            float lon = Mathf.Atan2(u.x, Mathf.Max(0.001f, z));
            if (Mathf.Abs(Mathf.Repeat(lat * 3f / Mathf.PI * 2f, 1f) - 0.5f) < 0.06f
                || Mathf.Abs(Mathf.Repeat(lon * 4f / Mathf.PI, 1f) - 0.5f) < 0.05f)
                c = Color.Lerp(c, glow, 0.7f * (0.4f + 0.6f * z));
            // Limb darkening from 1 in the middle to 0.55 at the edge.
            return AquaArt.Mul(c, 0.55f + 0.45f * z);                    // darker toward the edge
        }
        // Corroded sheet metal blocks for the submarine theme.
        public static ArtImage SubBlock(AquaBlock b, int seed, float maxPpu, int kind)
        {
            // Uses the same sizing and pixel loop as CityBlock, but the caller picks the painter
            // with kind: 0 hull, 1 tower, anything else torpedo.
            float w = Mathf.Max(b.W, 0.01f), h = Mathf.Max(b.H, 0.01f), r = b.R;
            float ew = w + r + 0.3f, eh = h + r + 0.3f;
            float ppu = Mathf.Min(new[] { maxPpu, 4080f / (2f * ew), 4080f / (2f * eh), AquaArt.MaxPpuFor(ew, eh) });
            int iw = Mathf.CeilToInt(2f * ew * ppu), ih = Mathf.CeilToInt(2f * eh * ppu);
            var img = new ArtImage(iw, ih, ppu);
            ew = iw / ppu * 0.5f; eh = ih / ppu * 0.5f;
            float cy = h + r, cx = w + r;
            for (int y = 0; y < ih; y++)
                for (int x = 0; x < iw; x++)
                {
                    float px = (x + 0.5f) / ppu - ew, py = (y + 0.5f) / ppu - eh;
                    float d = AquaArt.RoundRectSd(px, py, w, h, r);
                    if (d > 1f / ppu) continue;
                    Color c = kind switch
                    {
                        0 => SubHull(px, py, cx, cy, seed),     // hull section
                        1 => SubTower(px, py, cx, cy, seed),    // tower frame
                        _ => Torpedo(px, py, cx, cy, seed),     // torpedo
                    };
                    // Rounded shading, a little brighter on top.
                    float rim = Mathf.Clamp(py / cy, -1f, 1f);
                    // Cylinder shading around a horizontal axis, 12% brighter at the top and
                    // darker at the bottom. At rim = 0.5 the factor is 0.55 + 0.45 × 0.866 + 0.06
                    // ≈ 1.0.
                    c = AquaArt.Mul(c, 0.55f + 0.45f * Mathf.Sqrt(Mathf.Max(0f, 1f - rim * rim)) + 0.12f * rim);
                    if (d > -0.07f) c = Color.Lerp(c, Rgb(14, 14, 14), AquaArt.Smooth(-0.07f, -0.02f, d));
                    c.a = Mathf.Clamp01(0.5f - d * ppu);
                    img.Px[y * iw + x] = c;
                }
            return img;
        }
        // Orange corrosion, patchy runs of it rather than an even dusting.
        static Color Rust(Color c, float lx, float ly, int seed, float amount)
        {
            // Noise read along x only, so rust runs in vertical streaks.
            float run = AquaArt.Noise(lx * 3.1f, 0.3f, seed + 41);
            // Streaks only show where run passes about 0.62. The ly × 0.15 term favours low areas.
            float patchy = AquaArt.Smooth(0.62f, 0.8f, run) * AquaArt.Smooth(0.5f, -0.6f,
                AquaArt.Fbm(lx * 0.4f, ly * 1.6f, seed + 43, 2) - 0.5f + ly * 0.15f);   // commonest low down
            c = Color.Lerp(c, Rgb(130, 62, 30), patchy * 0.55f * amount);
            // A second blotchy layer, where noise passes about 0.6, at half strength. amount
            // scales both layers.
            c = Color.Lerp(c, Rgb(110, 58, 34), AquaArt.Smooth(0.6f, 0.78f, AquaArt.Fbm(lx * 0.7f, ly * 0.7f, seed + 47, 3)) * 0.5f * amount);
            return c;
        }
        // A submarine hull section with a red keel band, seams, rivets and portholes.
        static Color SubHull(float lx, float ly, float wide, float tall, int seed)
        {
            // v normalises height to about −1 at the bottom and 1 at the top.
            float v = ly / tall;
            Color c = Color.Lerp(Rgb(48, 56, 58), Rgb(64, 72, 72), AquaArt.Fbm(lx * 0.25f, ly * 0.8f, seed, 2));
            // A wavy red keel band below v ≈ −0.38.
            if (v < -0.38f + 0.04f * Mathf.Sin(lx * 1.3f)) // keel band
                c = Color.Lerp(Rgb(112, 46, 38), Rgb(90, 40, 34), AquaArt.Fbm(lx * 0.5f, ly, seed + 3, 2));
            // Vertical seams every 2.4 units and horizontal seams at v = 0.36 and −0.12, darkened
            // to 62%.
            if (Mathf.Repeat(lx + 1.2f, 2.4f) < 0.05f || Mathf.Abs(v - 0.36f) < 0.025f || Mathf.Abs(v + 0.12f) < 0.02f) // seams
                c = AquaArt.Mul(c, 0.62f);
            // Rivets every 0.3 along the horizontal seams, brightened by 25%.
            float bx = Mathf.Repeat(lx + 1.2f, 0.3f) - 0.15f; // rivets
            if ((Mathf.Abs(v - 0.36f) < 0.06f || Mathf.Abs(v + 0.12f) < 0.06f) && Mathf.Abs(bx) < 0.05f) c = AquaArt.Mul(c, 1.25f);
            // A row of portholes, a few still lit.
            if (Mathf.Abs(lx) < wide - 3f)
            {
                // Portholes every 3.2 units at 12% of the height above the centre, only where |lx|
                // < wide − 3.
                float ex = Mathf.Repeat(lx + 1.6f, 3.2f) - 1.6f, ey = ly - tall * 0.12f;
                float disc = new Vector2(ex, ey).magnitude;
                // The porthole index is the hash key; holes hashing below 0.22 show warm light.
                int hole = Mathf.FloorToInt((lx + 1.6f) / 3.2f);
                if (disc < 0.36f)
                {
                    // A brass rim from radius 0.27 to 0.36, darkening outward.
                    if (disc > 0.27f) c = Color.Lerp(Rgb(150, 116, 60), Rgb(90, 70, 40), (disc - 0.27f) / 0.09f); // brass rim
                    else c = AquaArt.Hash01(hole, 9, seed) < 0.22f
                        ? Color.Lerp(Rgb(255, 214, 120), Rgb(160, 120, 50), disc / 0.27f)              // still lit
                        : Color.Lerp(Rgb(20, 28, 32), Rgb(60, 80, 90), AquaArt.Smooth(0.27f, 0f, disc) * AquaArt.Smooth(0.1f, 0.25f, ey + 0.1f));
                }
            }
            // End seams at wide − 0.9 × tall from the centre on both sides.
            if (Mathf.Abs(Mathf.Abs(lx) - (wide - tall * 0.9f)) < 0.07f) c = AquaArt.Mul(c, 0.6f);              // end seams
            c = Rust(c, lx, ly, seed, 1f);
            // Barnacles only on the lowest part, below v = −0.55.
            if (v < -0.55f) // barnacled foot
            {
                var cell = AquaArt.Voronoi(lx, ly, 0.3f, 0.9f, seed + 51);
                if (AquaArt.Hash01(cell.Ix, cell.Iy, seed + 52) < 0.4f && cell.F1 < 0.11f)
                    c = Color.Lerp(Rgb(150, 150, 140), Rgb(196, 196, 186), AquaArt.Smooth(0.11f, 0.02f, cell.F1));
            }
            return c;
        }
        // A framed tower section with a row of small windows and a flaking white band.
        static Color SubTower(float lx, float ly, float wide, float tall, int seed)
        {
            // A noisy grey base, then a frame grid, a window row and a white band over it, with
            // rust last.
            Color c = Color.Lerp(Rgb(50, 58, 60), Rgb(68, 76, 76), AquaArt.Fbm(lx * 0.4f, ly * 0.4f, seed + 5, 2));
            // Repeat is never negative here, so only the first 0.04 of each 1.2 by 1.8 cell
            // darkens.
            if (Mathf.Abs(Mathf.Repeat(ly + 0.6f, 1.2f)) < 0.04f || Mathf.Abs(Mathf.Repeat(lx + 0.9f, 1.8f)) < 0.04f)
                c = AquaArt.Mul(c, 0.62f);                   // the frame's grid
            // Windows 0.56 wide every 0.9 units, between tall − 1.15 and tall − 0.55. Those
            // hashing below 0.25 are lit.
            if (ly > tall - 1.15f && ly < tall - 0.55f && Mathf.Abs(Mathf.Repeat(lx + 0.45f, 0.9f) - 0.45f) < 0.28f)
                c = AquaArt.Hash01(Mathf.FloorToInt((lx + 0.45f) / 0.9f), 3, seed) < 0.25f ? Rgb(230, 196, 110) : Rgb(22, 30, 34); // windows, some still lit
            // A white band 0.44 tall at 15% below the centre, across 55% of the half width,
            // flaking where the noise is high.
            if (Mathf.Abs(ly + tall * 0.15f) < 0.22f && Mathf.Abs(lx) < wide * 0.55f)
                c = Color.Lerp(c, Rgb(200, 200, 190), 0.55f * AquaArt.Smooth(0.65f, 0.4f, AquaArt.Noise(lx * 2f, ly * 4f, seed + 7))); // a flaking white band
            return Rust(c, lx, ly, seed + 9, 1.2f);
        }
        // A torpedo with frame rings and a red nose.
        static Color Torpedo(float lx, float ly, float wide, float tall, int seed)
        {
            // Green-grey plating with rings every 1.6 units.
            Color c = Color.Lerp(Rgb(70, 84, 74), Rgb(96, 110, 96), AquaArt.Fbm(lx * 0.5f, ly, seed + 13, 2));
            if (Mathf.Abs(Mathf.Repeat(lx, 1.6f) - 0.8f) < 0.05f) c = AquaArt.Mul(c, 0.6f);   // frame rings
            // The last 1.4 × tall of length toward +x is painted as a red nose.
            if (lx > wide - tall * 1.4f) c = Color.Lerp(Rgb(120, 44, 36), Rgb(150, 60, 46), AquaArt.Fbm(lx, ly, seed + 17, 2)); // red nose
            // A darker centre strip in the tail at the −x end.
            if (lx < -wide + tall * 1.1f && Mathf.Abs(ly) < tall * 0.25f) c = AquaArt.Mul(c, 0.7f); // the tail
            return Rust(c, lx, ly, seed + 19, 0.8f);
        }
        // A loose brass propeller on its broken shaft, with a rusted plate beside it.
        public static ArtImage SubPropeller(int seed)
        {
            // A small piece at 40 pixels per unit; the pivot is shared with Image at the end.
            var cv = new ArtCanvas(5.6f, 6.4f, 40f, 0.62f, 0.5f);
            Color brass = Rgb(150, 112, 56);
            // A rusted plate.
            cv.Shape(new Vector2(-3.4f, -3.1f), new Vector2(-1.2f, 3.1f), p =>
            {
                // The plate's half width is 0.32 − 0.04 × |y|, narrowing toward its ends, and it
                // reaches ±2.9.
                float blade = Mathf.Max(Mathf.Abs(p.x + 2.3f) - 0.32f + Mathf.Abs(p.y) * 0.04f, Mathf.Abs(p.y) - 2.9f);
                return blade;
            }, (p, d) => Rust(Color.Lerp(Rgb(50, 56, 58), Rgb(70, 76, 76), 0.5f + p.y * 0.1f), p.x, p.y, seed + 23, 1f));
            // The shaft runs from x = −1.4 to 2.1 along y = 0.
            cv.Seg(new Vector2(-1.4f, 0f), new Vector2(2.1f, 0f), 0.22f, 0.26f, Rgb(70, 72, 70), 0.3f); // the shaft
            // Four blades, one bent out of line.
            for (int i = 0; i < 4; i++)
            {
                // The blade angles are 25°, 115°, 233° and 295°. The third is turned 28° past its
                // even spacing.
                float a = (i * 90f + 25f + (i == 2 ? 28f : 0f)) * Mathf.Deg2Rad;
                // Scaling x by 0.45 foreshortens the blades, so the propeller reads as seen at an
                // angle.
                var dir = new Vector2(Mathf.Cos(a) * 0.45f, Mathf.Sin(a));
                // Each blade runs 2.3 units from the hub centre at (−0.6, 0).
                cv.Seg(new Vector2(-0.6f, 0f), new Vector2(-0.6f, 0f) + dir * 2.3f, 0.32f, 0.5f, brass, 0.35f);
            }
            // The hub is centred on the point every blade starts from.
            cv.Disc(new Vector2(-0.6f, 0f), 0.38f, Rgb(120, 90, 46), 0.2f);                           // hub
            cv.Outline(Rgb(14, 14, 12), 1.2f);
            return cv.Image(0.62f, 0.5f);
        }
        // Everything the deep set is drawn from
        public static IEnumerable<KeyValuePair<string, Func<ArtImage>>> Jobs(AquaMapDef map)
        {
            // Each factory closes over this seed. Nothing is painted until a factory is invoked.
            int seed = map.Seed;
            // The shipwreck hull is yielded for that map id even when the map is not deep.
            if (map.Id == "shipwreck") yield return new KeyValuePair<string, Func<ArtImage>>("p_wreck_hull", () => DeepHulls.Wreck(seed));
            // Deep theme pieces only follow for deep maps.
            if (!map.Deep) yield break;
            // The theme checks are separate ifs, so at most one theme's group is yielded for a
            // given theme value.
            if (map.Theme == DeepTheme.Station)
                yield return new KeyValuePair<string, Func<ArtImage>>("p_station_back", () => DeepHulls.StationBack(seed));
            if (map.Theme == DeepTheme.Ghost)
            {
                yield return new KeyValuePair<string, Func<ArtImage>>("p_ship_hull", () => ShipHull(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_ship_rigging", () => ShipRigging(seed));
            }
            if (map.Theme == DeepTheme.Sub)
                yield return new KeyValuePair<string, Func<ArtImage>>("p_sub_propeller", () => SubPropeller(seed));
            if (map.Theme == DeepTheme.City)
            {
                // The city theme yields twelve entries: four painted in this class, two statue
                // pieces and six gate pieces.
                yield return new KeyValuePair<string, Func<ArtImage>>("p_city_far", () => CityFar(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_city_mid", () => CityMid(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_city_acropolis", () => Acropolis(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_city_street", () => CityStreet(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_city_statue", () => DeepStatue.Poseidon(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_city_statue_head", () => DeepStatue.Head(seed));
                // The city gate
                yield return new KeyValuePair<string, Func<ArtImage>>("p_gate_frame", () => CityGateArt.Frame(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_gate_leaf_l", () => CityGateArt.Leaf(true, seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_gate_leaf_r", () => CityGateArt.Leaf(false, seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_gate_void", () => CityGateArt.Void(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_gate_seal", () => CityGateArt.SealGlow(seed));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_gate_vortex", () => CityGateArt.Vortex(seed));
            }
        }

        // A skyline building: its kind, centre, half width and height.
        sealed class Bld
        {
            /// <summary>
            /// Kind 0–4 as chosen in Skyline; Sd treats any value other than 1–4 as kind 0.
            /// </summary>
            public int Kind;
            /// <summary>
            /// Horizontal centre of the building.
            /// </summary>
            public float X;
            /// <summary>
            /// Half width.
            /// </summary>
            public float W;
            /// <summary>
            /// Height above the ground line at y = 0.
            /// </summary>
            public float H;

            /// <summary>
            /// Approximate signed distance, negative inside. Every kind is cut off below y = 0 by
            /// the −y term.
            /// </summary>
            public float Sd(float x, float y)
            {
                float ax = Mathf.Abs(x - X);
                switch (Kind)
                {
                    case 1: // stepped
                    {
                        // Six steps, each 1/6 of W narrower. The step starting at y = H/2 has half
                        // width W/2.
                        float step = W * (1f - Mathf.Floor(y / (H / 6f)) / 6f);
                        return Mathf.Max(ax - step, Mathf.Max(-y, y - H));
                    }
                    case 2: // domed
                    {
                        // The walls rise to 45% of H.
                        float body = Mathf.Max(ax - W, Mathf.Max(-y, y - H * 0.45f));
                        // A dome ellipse with radii W and 0.55 × H on the walls, scaled by 0.8 × W
                        // into rough distance units.
                        float dome = new Vector2(ax / W, (y - H * 0.45f) / (H * 0.55f)).magnitude - 1f;
                        return Mathf.Min(body, dome * W * 0.8f);
                    }
                    case 3: // broken top
                        // A flat-topped block whose top is notched down by up to 0.8 along x.
                        return Mathf.Max(ax - W, Mathf.Max(-y, y - H + Mathf.Abs(Mathf.Sin(x * 1.3f)) * 0.8f));
                    case 4: // tapered
                        // Narrows linearly to 40% of W at the top.
                        return Mathf.Max(ax - W * (1f - y / H * 0.6f), Mathf.Max(-y, y - H));
                    default: // block with a spire
                        // A block up to H, then a spire narrowing to a point 2.5 × W above it.
                        return Mathf.Max(y > H ? ax - W * Mathf.Max(0f, 1f - (y - H) / (W * 2.5f)) : ax - W,
                            Mathf.Max(-y, y - H - W * 2.5f));
                }
            }
        }
    }
}
