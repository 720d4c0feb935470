/*
 * Builds procedural deep-water art as ArtImage pixel buffers from an integer seed. Wreck and
 * StationBack draw onto an ArtCanvas with segments, discs, strokes and signed-distance shapes.
 * Each shape gets a colour callback that receives the point and its distance. StationBlock skips
 * the canvas and fills ArtImage.Px itself, choosing dome, strut or module texturing from the
 * block's size. Every noise and hash call adds a fixed offset to the seed, so each layer is keyed
 * separately. StationBack also passes its finished image through DeepRuin.Rust and DeepRuin.Erode.
 */
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>Derin su temasi: batik gemi enkazi, yipranmis istasyon bloklari
    /// ve arka plan istasyon kalintisi.</summary>
    internal static class DeepHulls
    {
        /// <summary>
        /// Outline colour for the wreck; it is passed to Outline only once, at the end of Wreck.
        /// </summary>
        private static readonly Color Ink = Rgb(10, 12, 16);

        /// <summary>
        /// Converts 0–255 channel values to Unity's 0–1 floats, while alpha is already given as
        /// 0–1; for example Rgb(10, 12, 16) gives roughly (0.039, 0.047, 0.063).
        /// </summary>
        private static Color Rgb(int r, int g, int b, float a = 1f)
            => new Color(r / 255f, g / 255f, b / 255f, a);

        /// <summary>
        /// Short alias for AquaArt.Smooth, used wherever a soft threshold blends two colours or
        /// curves.
        /// </summary>
        private static float Sm(float a, float b, float x) => AquaArt.Smooth(a, b, x);

        // ============================ GEMI ENKAZI ===========================
        public const float WreckTilt = 4.0f;
        /// <summary>
        /// Only its y is read here, in Wreck's Image call: (19 + -8) / 49 = 11/49 ≈ 0.224 of the
        /// image height.
        /// </summary>
        public static readonly Vector2 WreckPivot = new Vector2(0f, -8f);

        // Govdenin alt konturu.
        private static float Keel(float x)
            => -16.1f + (x > 0f ? 7.4f * Mathf.Pow(x / 26f, 2.4f) : 2.8f * Mathf.Pow(-x / 25f, 2.8f));
        // Guverte cizgisi.
        private static float DeckLine(float x)
            => Mathf.Lerp(Mathf.Lerp(5.4f, -0.8f, Sm(-15.5f, -13.5f, x)), 1.5f, Sm(14f, 16f, x));
        /// <summary>
        /// Intersects four half-planes by taking their maximum: above the keel, below the deck
        /// line, left of the stern and right of the bow. The result is negative inside the hull.
        /// For example, at x = 0 the keel sits at -16.1 (the x ≤ 0 branch adds 0), and at x = 26 it
        /// sits at -16.1 + 7.4 = -8.7.
        /// </summary>
        private static float WreckHull(float x, float y)
        {
            // The stern limit leans with height: 22.6 at y = -9 and 22.6 + 14 * 0.42 = 28.48 at y
            // = 5.
            float cl = 22.6f + (y + 9f) * 0.42f;     // kic siniri egik
            // The bow limit moves only slightly: -24.6 at y = -16 and -25.4 at y = 4.
            float br = -24.6f - (y + 16f) * 0.04f;   // pruva siniri hafif egik
            return Mathf.Max(Mathf.Max(Keel(x) - y, y - DeckLine(x)),
                             Mathf.Max(x - cl, br - x));
        }

        /// <summary>
        /// Returns a field that is negative inside the holes. Wreck negates it and takes the max
        /// with the hull, which cuts the holes out, and HullColor reads it again for lighting.
        /// </summary>
        private static float Holes(float x, float y, int seed)
        {
            // Noise term t is subtracted below, so larger t pushes points inside a hole and
            // roughens the edges. The |sin| part is never negative, so it can only widen the
            // holes, by up to 0.26.
            float t = 0.55f * (AquaArt.Fbm(x * 0.9f, y * 0.9f, seed + 3, 3) - 0.5f)
                    + 0.26f * Mathf.Abs(Mathf.Sin(x * 3.1f + y * 1.3f));
            // Each ellipse term is -1 at its centre and 0 on its rim. For example, a = 0 at (25.1,
            // -7.6), which is 4.6 to the right of the centre (20.5, -7.6).
            float a = new Vector2((x - 20.5f) / 4.6f, (y + 7.6f) / 3.4f).magnitude - 1f;
            float b = new Vector2((x + 12f) / 3.6f, (y + 16.4f) / 2f).magnitude - 1f;
            float c = new Vector2((x - 3.6f) / 3f, (y + 0.4f) / 2.2f).magnitude - 1f;
            float d = new Vector2((x + 24.5f) / 1.6f, (y + 2f) / 2.4f).magnitude - 1f;
            // Taking the min of the four ellipses joins them into one hole field; the 2.6 factor
            // steepens it before the noise is subtracted.
            float min = Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d));
            return (min * 2.6f) - t;
        }

        /// <summary>
        /// Draws masts and spars, then the lines hung from the mast, the deckhouse, the hull with
        /// its holes, the cargo, and finally the outline.
        /// </summary>
        public static ArtImage Wreck(int seed)
        {
            var cv = new ArtCanvas(58f, 49f, 30f, 0.5f, 0.3877551f);

            Color spine = Rgb(74, 54, 36, 1f);
            Color deck = Rgb(30, 26, 22, 1f);
            // A mast runs from y -2 up to 17.6 at x 4.5; the two short strokes after it start at
            // that top height, 17.6.
            cv.Seg(new Vector2(4.5f, -2f), new Vector2(4.5f, 17.6f), 0.52f, 0.36f, spine, 0.34f);
            cv.Seg(new Vector2(4.2f, 17.6f), new Vector2(4.05f, 19.4f), 0.2f, 0.03f, spine, 0.30f);   // anten "i"
            cv.Seg(new Vector2(4.7f, 17.6f), new Vector2(4.95f, 18.6f), 0.18f, 0.03f, spine, 0.30f);  // anten "j"
            cv.Seg(new Vector2(25f, 1f), new Vector2(29.4f, 7.2f), 0.34f, 0.16f, spine, 0.34f);
            cv.Seg(new Vector2(-17f, 4f), new Vector2(-17f, 15f), 0.30f, 0.20f, spine, 0.34f);

            // Three thin lines hang from the mast: two from (4.5, 13.4) toward each end of the
            // hull, and one from higher up toward the middle.
            cv.Seg(new Vector2(4.5f, 13.4f), new Vector2(-21f, 5f), 0.05f, 0.05f, deck, 0f);
            cv.Seg(new Vector2(4.5f, 13.4f), new Vector2(28.4f, 6f), 0.05f, 0.05f, deck, 0f);
            cv.Seg(new Vector2(4.5f, 16f), new Vector2(15f, 1.5f), 0.04f, 0.04f, deck, 0f);

            // Kaptan kosku
            cv.Shape(new Vector2(5.2f, 3.5f), new Vector2(16.6f, 13.6f), p =>
            {
                // cu runs from 0 at x ≤ 5.4 to 1 at x ≥ 16, so the roof line dl slopes from 12.9
                // down to 8.1.
                float cu = Mathf.Clamp01((p.x - 5.4f) / 10.6f);
                float dl = 12.9f - cu * 4.8f;
                // The lower edge da wavers around 5.2, combining a sine with noise, so the
                // deckhouse bottom is ragged.
                float da = 5.2f + 1.6f * Mathf.Sin(p.x * 1.3f) + 1.2f * AquaArt.Noise(p.x * 1.4f, 0.3f, seed + 7);
                // box is negative only between the wavy bottom da and the sloped roof dl.
                float box = Mathf.Max(p.y - dl, da - p.y);
                float vr = AquaArt.Voronoi(p.x, p.y, 2.2f, 0.9f, seed + 9).F1;
                // A point counts as an opening only when its 2.2-unit grid square passes the hash
                // test and it lies near a Voronoi feature point.
                bool opening = vr < 0.52f && AquaArt.Hash01(Mathf.FloorToInt(p.x / 2.2f),
                                                            Mathf.FloorToInt(p.y / 2.2f), seed + 11) < 0.5f;
                // The 0.4 - vr term cuts a hole only where vr < 0.4. For example, vr = 0.3 gives
                // 0.1, which is outside, while vr = 0.45 gives -0.05 and leaves the wall in place.
                // The -9 case never wins the max, so it changes nothing.
                return Mathf.Max(Mathf.Max(box, p.x - 16.2f), opening ? 0.4f - vr : -9f);
            }, (p, d) =>
            {
                float v = AquaArt.Fbm(p.x * 0.8f, p.y * 1.1f, seed + 13, 3);
                float facet = 0.88f + 0.12f * Mathf.Sin(p.x * 2.6f + v * 5f);
                Color c = AquaArt.Mul(Color.Lerp(Rgb(120, 130, 112), Rgb(166, 170, 146), v), facet);
                // A fixed alpha of 0.92 keeps the deckhouse slightly see-through.
                c.a = 0.92f;
                return c;
            });
            // Ana govde, delikleriyle birlikte.
            cv.Shape(new Vector2(-29f, -19f), new Vector2(29f, 8f),
                     p => Mathf.Max(WreckHull(p.x, p.y), -Holes(p.x, p.y, seed)),
                     (p, d) => HullColor(p, seed));

            // Cargo is drawn after the hull, and the outline is taken only after all drawing.
            WreckCargo(cv, seed);
            cv.Outline(Ink, 2f);

            return cv.Image(0.5f, (19f + WreckPivot.y) / 49f);
        }

        /// <summary>Govde rengi: dis kabukta kaynakli levhalar, yosun ve kabuklar;
        /// icte kirisler ve derinlikle koyulasan ton.</summary>
        private static Color HullColor(Vector2 p, int seed)
        {
            // depth grows toward the inside of the hull; because WreckHull is a max of
            // half-planes, this is a distance-like value rather than an exact distance.
            float depth = -WreckHull(p.x, p.y);   // >0 içeride
            // Inside a hole the clamp gives exp(0) = 1, and the value falls off with distance from
            // the holes. For example, Holes = 10 gives exp(-1) ≈ 0.37.
            float light = Mathf.Exp(-Mathf.Max(0f, Holes(p.x, p.y, seed)) * 0.10f);

            // The outer one-unit band is painted as plated shell; deeper points get the interior
            // beams below.
            if (depth < 1.0f)                     // kabuk
            {
                // Scaling height above the keel by 1.5 gives plate rows 1/1.5 ≈ 0.67 units tall. i
                // is the row index and f is the distance to the nearest row edge, in row units.
                // For example, 2.0 above the keel gives at = 3 and f = 0, which is a weld line.
                float at = (p.y - Keel(p.x)) * 1.5f;   // ~0.67 m
                int i = Mathf.FloorToInt(at);
                float f = Mathf.Min(at - i, 1f - (at - i));
                Color c = Color.Lerp(Rgb(96, 70, 46), Rgb(132, 100, 66), AquaArt.Hash01(i, 2, seed + 21));
                c = AquaArt.Mul(c, 0.84f + 0.30f * AquaArt.Fbm(p.x * 0.22f, p.y * 2.0f, seed + 23, 3));
                if (f < 0.07f) c = AquaArt.Mul(c, 0.50f);                    // plaka kaynagi
                // Vertical seams repeat every 1/0.28 ≈ 3.57 units, and the i * 0.37 shift staggers
                // them from one row to the next.
                if (Mathf.Repeat(p.x * 0.28f + i * 0.37f, 1f) < 0.012f) c = AquaArt.Mul(c, 0.55f); // dikis
                float n = AquaArt.Fbm(p.x * 0.5f, p.y * 0.5f + 3f, seed + 25, 3);
                c = Color.Lerp(c, Rgb(58, 96, 66), Sm(0.54f, 0.68f, n) * 0.75f);   // yosun
                var cell = AquaArt.Voronoi(p.x, p.y, 0.6f, 0.9f, seed + 27);
                // Barnacles appear only near the feature point (F1 < 0.15) of Voronoi cells whose
                // hash is below 0.2.
                if (AquaArt.Hash01(cell.Ix, cell.Iy, seed + 29) < 0.2f && cell.F1 < 0.15f)
                    c = Color.Lerp(c, Rgb(206, 200, 178), 0.8f);                    // beyaz kabuk
                // Shell shading ramps from 0.72 at the hull edge to full brightness at depth 0.5
                // and beyond.
                return AquaArt.Mul(c, 0.72f + 0.28f * Mathf.Clamp01(depth * 2f));
            }

            const float beamRow = 30f;
            const float beamPitch = 1.1f;
            // Interior rows are 1/1.1 ≈ 0.91 units apart; the +30 offset sets where row edges fall
            // and which hash index each row gets.
            float ah = (p.y + beamRow) * beamPitch;
            int ai = Mathf.FloorToInt(ah);
            float af = Mathf.Min(ah - ai, 1f - (ah - ai));
            Color o = Color.Lerp(Rgb(44, 32, 24), Rgb(62, 46, 32), AquaArt.Hash01(ai, 4, seed + 31));
            o = AquaArt.Mul(o, 0.84f + 0.30f * AquaArt.Fbm(p.x * 0.30f, p.y * 2.4f, seed + 33, 3));
            if (af < 0.06f) o = AquaArt.Mul(o, 0.50f);
            // s is the distance from the centre of a 3.4-unit column. The +40 shift moves where
            // the columns fall.
            float s = Mathf.Abs(Mathf.Repeat(p.x + 40f, 3.4f) - 1.7f);
            if (s < 0.32f)                        // kiris
            {
                // k follows a half-circle profile across the beam: at the centre k = 1 gives a
                // multiplier of 1.15, and at s = 0.32 k = 0 gives 0.55.
                float k = Mathf.Sqrt(1f - (s / 0.32f) * (s / 0.32f));
                o = AquaArt.Mul(Rgb(86, 62, 42), 0.55f + 0.60f * k);
            }
            // Darkening grows with depth and reaches its floor of 0.55 at depth 7 or more.
            float dent = Mathf.Clamp01(depth / 7f);
            o = AquaArt.Mul(o, Mathf.Lerp(1f, 0.55f, dent));
            // Points near holes (light near 1) are tinted up to 30% toward blue-green.
            return Color.Lerp(o, Rgb(58, 118, 128), light * 0.30f);
        }

        /// <summary>Enkazin yuku: variller, sandiklar, boru, merdiven ve isikli anemon.</summary>
        private static void WreckCargo(ArtCanvas cv, int seed)
        {
            // Draws a barrel in a frame rotated by tilt. The bounds of ±2s cover the rotated
            // shape, whose corner reaches about 1.27s.
            void tm(float x, float y, float s, float tilt)
            {
                float c = Mathf.Cos(tilt), sn = Mathf.Sin(tilt);
                cv.Shape(new Vector2(x - 2f * s, y - 2f * s), new Vector2(x + 2f * s, y + 2f * s), p =>
                {
                    float lu = (p.x - x) * c + (p.y - y) * sn, lv = -(p.x - x) * sn + (p.y - y) * c;
                    // The half-width bulges at mid-height: 0.835s at lv = 0, narrowing to about
                    // 0.725s at the ends, lv = ±1.02s.
                    float hw = 0.72f * s * (1f + 0.16f * Mathf.Cos(lv / s * 1.5f));
                    return Mathf.Max(Mathf.Abs(lu) - hw, Mathf.Abs(lv) - 1.02f * s);
                }, (p, d) =>
                {
                    float lu = (p.x - x) * c + (p.y - y) * sn, lv = -(p.x - x) * sn + (p.y - y) * c;
                    Color a = AquaArt.Mul(Rgb(110, 76, 44), 0.7f + 0.5f * Mathf.Cos(lu / s * 1.3f));
                    // Hoops sit at |lv| = 0.62s, with a band width of 0.09s.
                    if (Mathf.Abs(Mathf.Abs(lv) - 0.62f * s) < 0.09f * s) a = Rgb(62, 58, 58);
                    // Stave lines repeat every s/3 across the barrel.
                    if (Mathf.Repeat(lu / s * 3f + 5f, 1f) < 0.07f) a = AquaArt.Mul(a, 0.6f);
                    return a;
                });
            }

            // Draws a square crate of half-size s, measured with a Chebyshev distance. The ±1.6s
            // bounds cover its rotated corner at √2·s ≈ 1.41s.
            void tn(float x, float y, float s, float tilt)
            {
                float c = Mathf.Cos(tilt), sn = Mathf.Sin(tilt);
                cv.Shape(new Vector2(x - 1.6f * s, y - 1.6f * s), new Vector2(x + 1.6f * s, y + 1.6f * s), p =>
                {
                    float lu = (p.x - x) * c + (p.y - y) * sn, lv = -(p.x - x) * sn + (p.y - y) * c;
                    return Mathf.Max(Mathf.Abs(lu), Mathf.Abs(lv)) - s;
                }, (p, d) =>
                {
                    float lu = (p.x - x) * c + (p.y - y) * sn, lv = -(p.x - x) * sn + (p.y - y) * c;
                    Color a = AquaArt.Mul(Rgb(112, 84, 54), 0.8f + 0.3f * AquaArt.Noise(lu * 2f, lv * 9f, seed + 41));
                    // A rim within 0.14 of the edge and the two diagonals, where |lu| = |lv|, get
                    // the darker frame colour.
                    if (d > -0.14f || Mathf.Abs(Mathf.Abs(lu) - Mathf.Abs(lv)) < .09f) a = Rgb(70, 50, 32);
                    return a;
                });
            }

            tm(-13.2f, -11.9f, 1f, .06f);
            tm(-10.8f, -11.9f, 1f, -.05f);
            // The third barrel is turned 1.4 rad and set at y -10, above the two near-upright ones
            // at y -11.9.
            tm(-12f, -10f, .92f, 1.4f);
            tm(6f, -12.2f, .84f, 1.5f);
            tn(-5.6f, -12.1f, 1.05f, .02f);
            tn(-3.2f, -12.4f, .8f, .30f);
            tn(-15.4f,-6.1f, .84f, -.10f);

            Color steel = Rgb(40, 44, 46);
            cv.Seg(new Vector2(-8.4f, -6.1f), new Vector2(-3.4f, -5.7f), 0.5f, 0.32f, steel, .45f);
            cv.Seg(new Vector2(-3.5f, -5.7f), new Vector2(-3.1f, -5.68f), 0.42f, 0.42f, steel, .40f);
            cv.Disc(new Vector2(-7.4f, -6.5f), .62f, Rgb(92, 66, 42), .30f);
            cv.Disc(new Vector2(-4.7f, -6.5f), .54f, Rgb(92, 66, 42), .30f);
            Color deckCarbonSteel = Rgb(92, 68, 44);
            // These two rails are offset 1.1 in x, so each rung below, running from xx to xx +
            // 1.1, ends exactly on the right rail.
            cv.Seg(new Vector2(1.1f, -13.2f), new Vector2(3.1f, -2.6f), 0.11f, 0.11f, deckCarbonSteel, .30f);
            cv.Seg(new Vector2(2.2f, -13.2f), new Vector2(4.2f, -2.6f), 0.11f, 0.11f, deckCarbonSteel, .30f);
            for (int i = 1; i < 9; i++)   // merdiven
            {
                // Rungs use i = 1..8 out of 9 steps, so none sit at the rail ends. For example, i
                // = 1 gives y ≈ -12.02 and x ≈ 1.32.
                float fy = i / 9f; float yy = Mathf.Lerp(-13.2f, -2.6f, fy), xx = Mathf.Lerp(1.1f, 3.1f, fy);
                cv.Seg(new Vector2(xx, yy), new Vector2(xx + 1.1f, yy), 0.08f, 0.08f, deckCarbonSteel, .30f);
            }

            {
                Color eny = Rgb(30, 30, 30);
                cv.Seg(new Vector2(-14f, -2.1f), new Vector2(-14.3f, -3.6f), 0.04f, 0.04f, eny, 0f);
                // The wide disc has alpha 0.10 and glows around the small bright core drawn next,
                // at the same centre.
                cv.Disc(new Vector2(-14.3f, -4.1f), 1.6f, Rgb(120, 255, 170, 0.10f), 0f);  // anemon isigi
                cv.Disc(new Vector2(-14.3f, -4.1f), 0.42f, Rgb(170, 255, 190), 0.10f);
                // Sixteen small dots run down from y -2.4 in steps of 0.42, to -8.7, with x
                // wavering ±0.3 around 10.
                for (int i = 0; i < 16; i++)
                    cv.Disc(new Vector2(10f + Mathf.Sin(i * 0.5f) * 0.3f, -2.4f - i * 0.42f), 0.1f, eny, .30f);
            }
        }

        // ========================= ISTASYON BLOKLARI ========================
        /// <summary>Bir blok icin modul, destek ya da kubbe dokusu uretir; kenar
        /// RoundBox alpha sinirina hizalanir.</summary>
        public static ArtImage StationBlock(AquaBlock b, int seed, float maxPpu)
        {
            // Both sizes are clamped to at least 0.01, so a zero block still yields a valid image.
            float wm = Mathf.Max(b.W, .01f), wppu = Mathf.Max(b.H, .01f);
            // Each guarded half-size adds the corner radius plus a 0.3 margin so the anti-aliased
            // edge fits.
            float rr = b.R, guardedW = wm + rr + .3f, guardedH = wppu + rr + .3f;
            // ppu is the smallest of four limits; the two 4080 / (2 · guarded) terms keep each
            // side at or under 4080 pixels. For example, W = 10, H = 2, R = 1 and maxPpu = 100
            // give limits of about 180 and 618, so ppu = 100 unless MaxPpuFor is lower, and the
            // image is 2260 × 660.
            float ppu = Mathf.Min(new[] { maxPpu, 4080f / (2f * guardedW), 4080f / (2f * guardedH),
                                         AquaArt.MaxPpuFor(guardedW, guardedH) });
            int w = Mathf.CeilToInt(2f * guardedW * ppu), h = Mathf.CeilToInt(2f * guardedH * ppu);
            var img = new ArtImage(w, h, ppu);
            // Half-extents come from the rounded-up pixel counts, so the image stays centred even
            // after ceiling.
            float hx = w / ppu * 0.5f, hy = h / ppu * 0.5f;
            float HALF = wppu + rr;
            float E = wm + rr;
            // The airlock test uses the raw b.W and b.H, not the clamped values, and only the dome
            // path reads rr as its size.
            bool airlock = b.W < .02f && b.H < .02f;
            // For example, W = 3, H = 0.2, R = 0.5 gives HALF = 0.7, which is below 1.1, so the
            // block is drawn as a strut.
            bool strut = !airlock && Mathf.Min(E, HALF) < 1.1f;

            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Pixel centres are mapped to local units, with the origin at the image centre.
                float lx = (x + 0.5f) / ppu - hx, ly = (y + 0.5f) / ppu - hy;
                float d = AquaArt.RoundRectSd(lx, ly, wm, wppu, rr);
                // Pixels more than one pixel outside the rounded rectangle are skipped.
                if (d > 1f / ppu) continue;
                Color c = airlock ? Dome(lx, ly, rr, seed)
                        : strut ? Strut(lx, ly, E, HALF, seed)
                        : Module(lx, ly, E, HALF, seed);
                // The inner 0.08-unit band is blended toward a near-black edge.
                if (d > -0.08f) c = Color.Lerp(c, Rgb(10, 14, 18), Sm(-0.08f, -0.02f, d));
                // Alpha gives one pixel of anti-aliasing: d = 0 gives 0.5, d = -0.5/ppu gives 1,
                // and d = +0.5/ppu gives 0.
                c.a = Mathf.Clamp01(0.5f - d * ppu);
                img.Px[y * w + x] = c;
            }
            return img;
        }

        /// <summary>Yipranma: sizinti lekeleri, pas, yosun, gren ve kabuklar.</summary>
        private static Color Weather(Color c, float x, float y, int seed)
        {
            // Layers are applied in turn: stains, rust, streaks, grain, moss, then barnacles. Each
            // later layer blends over the earlier ones.
            float fl = AquaArt.Fbm(x * 0.8f, y * 0.8f, seed + 5, 4);
            c = Color.Lerp(c, Rgb(76, 64, 54), Sm(0.46f, 0.6f, fl) * 0.8f);
            float st = AquaArt.Fbm(x * 0.55f + 3f, y * 0.55f, seed + 9, 4);
            Color rust = Color.Lerp(Rgb(58, 34, 24), Rgb(112, 62, 36),
                                    AquaArt.Fbm(x * 2.6f, y * 2.6f, seed + 10, 3));
            c = Color.Lerp(c, rust, Sm(0.5f, 0.68f, st) * 0.8f);
            // The 0.12 scale on y stretches this noise vertically, so it forms run-down streaks.
            float bd = AquaArt.Fbm(x * 2.4f, y * 0.12f, seed + 12, 3);
            c = Color.Lerp(c, Rgb(58, 34, 24), Sm(0.54f, 0.72f, bd) * 0.7f);
            float ng = AquaArt.Noise(x * 8f, y * 8f, seed + 14);
            c = AquaArt.Mul(c, 0.86f + 0.24f * ng);
            float mo = AquaArt.Fbm(x * 1.1f + 4f, y * 1.1f, seed + 7, 3);   // yosun örtüsü
            c = Color.Lerp(c, Rgb(30, 50, 42), Sm(0.56f, 0.74f, mo) * 0.55f);
            var cell = AquaArt.Voronoi(x, y, 0.36f, 0.9f, seed + 16);
            // The barnacle threshold scales with the moss mask, so barnacles grow only where moss
            // is dense. Points with F1 < 0.04 get a dark centre, and points up to 0.1 get a
            // lighter ring.
            if (AquaArt.Hash01(cell.Ix, cell.Iy, seed + 17) < 0.14f * Sm(0.42f, 0.62f, mo) && cell.F1 < 0.1f)
                c = cell.F1 < 0.04f ? Rgb(26, 24, 22) : Rgb(112, 106, 92);
            return c;
        }

        /// <summary>
        /// Joins three hashed ellipses, using m = 9 as a large start value for the min, and then
        /// adds noise to the edge. col is written only when the function returns true. Offsets span
        /// ±0.8 · wide and ±0.65 · tall. bx runs from 0.5 to 1.7, and by is 0.6 to 1.1 times bx.
        /// </summary>
        private static bool Breach(float lx, float ly, float wide, float tall, int seed, ref Color col)
        {
            // uc elips birlesimi + gurultulu kenar
            float m = 9f;
            for (var k = 0; k < 3; k++)
            {
                float ox = (AquaArt.Hash01(k, 41, seed) - 0.5f) * wide * 1.6f;
                float oy = (AquaArt.Hash01(k, 42, seed) - 0.5f) * tall * 1.3f;
                float bx = 0.5f + AquaArt.Hash01(k, 43, seed) * 1.2f, by = bx * (0.6f + 0.5f * AquaArt.Hash01(k, 44, seed));
                m = Mathf.Min(m, new Vector2((lx - ox) / bx, (ly - oy) / by).magnitude - 1f);
            }
            float d = m + (AquaArt.Fbm(lx * 3.4f, ly * 3.4f, seed + 45, 3) - 0.5f) * 1.3f;
            if (d < 0f)
            {
                col = Rgb(9, 12, 14);
                // Faint bands repeat every 1/0.9 units in x inside the hole.
                if (Mathf.Abs(Mathf.Repeat(lx * 0.9f + 8f, 1f) - 0.5f) < 0.05f) col = Rgb(46, 34, 28); // karanlik ic duvar
                return true;
            }
            // A 0.1-wide band just outside the hole gets the rusty rim colour.
            if (d < 0.1f) { col = Rgb(120, 66, 36); return true; }       // pasli kenar
            return false;
        }

        /// <summary>Modul govdesi: silindirik golgeleme, halkalar, pencereler ve
        /// uclarda ikaz seritleri.</summary>
        private static Color Module(float lx, float ly, float wide, float tall, int seed)
        {
            // a runs along the module's longer axis and b across it, so the texture follows either
            // orientation.
            bool tr = wide >= tall;
            float a = tr ? lx : ly, b = tr ? ly : lx;
            float L = tr ? wide : tall, W = tr ? tall : wide;
            float t = Mathf.Clamp(b / W, -1f, 1f);
            // A cylinder profile: depth is 1 on the centre line and 0 at t = ±1, while the t lerp
            // makes the +b side lighter.
            float depth = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
            Color c = Color.Lerp(Rgb(52, 56, 58), Rgb(112, 112, 104), Mathf.Clamp01(t * 0.42f + 0.5f));
            c = AquaArt.Mul(c, 0.62f + 0.42f * depth);
            // Three lengthwise seam lines per unit of b/W, each 0.036 wide in that unit.
            if (Mathf.Abs(Mathf.Repeat(b / W * 3f + 9f, 1f) - 0.5f) < 0.018f) c = AquaArt.Mul(c, 0.55f);
            // Ring bays repeat every 3.2 along a; mul is the distance from the bay centre, so mul
            // > 1.36 is a 0.48-wide ring straddling each bay boundary.
            float lr = Mathf.Repeat(a + 40f, 3.2f), mul = Mathf.Abs(lr - 1.6f);
            if (mul > 1.36f) c = AquaArt.Mul(Rgb(96, 96, 92), 0.55f + 0.5f * depth);
            // Bolt dashes sit just inside each ring, at 1.2 < mul < 1.3.
            if (mul > 1.2f && mul < 1.3f && Mathf.Repeat(b * 3f + 9f, 1f) < 0.3f) c = Rgb(96, 84, 72);
            // The 0.08·W shift places the window band over b between -0.38W and 0.22W, off the
            // centre line.
            float along = b + W * 0.08f;
            int li = Mathf.FloorToInt((a + 40f) / 3.2f);
            bool win = Mathf.Abs(along) < W * 0.3f && Mathf.Abs(lr - 1.6f) < 1f && Mathf.Abs(a) < L - 0.9f;
            // core is slightly larger than win, so the difference forms a frame. Both keep clear
            // of the last 0.9 units at each end.
            bool core = Mathf.Abs(along) < W * 0.34f && Mathf.Abs(lr - 1.6f) < 1.06f && Mathf.Abs(a) < L - 0.9f;
            if (core) c = win ? Rgb(10, 14, 16) : Rgb(58, 40, 30);
            if (win)
            {
                // Only bays whose hash exceeds 0.35 can show a lit interior, cut into Voronoi
                // cells keyed by the bay index li.
                if (AquaArt.Hash01(li, 3, seed + 13) > 0.35f)
                {
                    var backingCell = AquaArt.Voronoi(lx * 1.3f, ly * 1.3f, 0.7f, 0.95f, seed + li);
                    if (AquaArt.Hash01(backingCell.Ix, backingCell.Iy, seed + 18) < 0.55f)
                    {
                        c = Color.Lerp(Rgb(20, 40, 46), Rgb(46, 76, 80), Mathf.Clamp01(along / (W * 0.3f) * 0.5f + 0.5f));
                        if (backingCell.F2 - backingCell.F1 < 0.05f) c = Rgb(92, 116, 116);
                    }
                }
            }
            else if (Mathf.Abs(a) > L - 0.7f)
                c = AquaArt.Mul(Mathf.Repeat(a + b, 0.7f) < 0.35f ? Rgb(118, 100, 44) : Rgb(32, 32, 32), 0.6f + 0.4f * depth);
            // Window cores and frames are left unweathered; every other point is weathered, and
            // Breach is applied last.
            if (!core) c = Weather(c, lx, ly, seed);
            Breach(lx, ly, wide, tall, seed, ref c);
            return c;
        }

        /// <summary>Kubbe: ust yarida camli radyal paneller, alt yarida metal taban.</summary>
        private static Color Dome(float lx, float ly, float r, int seed)
        {
            // u is the radius normalised by r and clamped to 1, and depth gives a hemisphere
            // shading.
            float u = Mathf.Clamp01(Mathf.Sqrt(lx * lx + ly * ly) / r);
            float depth = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
            // Above -0.28r, panels are indexed by angular sector (2.6 per radian) and radial ring
            // (1.5 per unit). Panels whose hash is below 0.3 get glass, and the rest stay dark.
            if (ly > -r * 0.28f)
            {
                Color c = Rgb(8, 16, 20);
                float ang = Mathf.Repeat(Mathf.Atan2(ly, lx) * 2.6f + 20f, 1f), rad = Mathf.Repeat(u * r * 1.5f, 1f);
                if (AquaArt.Hash01(Mathf.FloorToInt(Mathf.Atan2(ly, lx) * 2.6f + 20f) * 7 + Mathf.FloorToInt(u * r * 1.5f), 5, seed) < 0.3f)
                {
                    c = Color.Lerp(Rgb(16, 38, 42), Rgb(52, 84, 84), depth * 0.8f);  // cam
                    var dg = AquaArt.Voronoi(lx * 1.1f, ly * 1.1f, 0.6f, 0.95f, seed + 3);
                    if (dg.F2 - dg.F1 < 0.05f) c = Rgb(100, 122, 118);   // catlak
                }
                // Panel frames are the first 8% of each sector and ring; they are redrawn as
                // weathered metal, over any glass.
                if (ang < 0.08f || rad < 0.08f) c = Weather(Rgb(70, 66, 60), lx, ly, seed);   // cerceve
                return c;
            }
            return Weather(Color.Lerp(Rgb(48, 50, 52), Rgb(112, 110, 102), depth), lx, ly, seed);
        }

        /// <summary>Ince destek: dar prizma ve araliklarla halkalar.</summary>
        private static Color Strut(float lx, float ly, float wide, float tall, int seed)
        {
            // Unlike Module, ties go to the horizontal case here, because tall must strictly
            // exceed wide.
            bool tr = tall > wide;
            float L = tr ? ly : lx, b = tr ? lx : ly, W = tr ? wide : tall;
            float t = b / W;
            Color s = AquaArt.Mul(Rgb(84, 82, 78), 0.7f + 0.4f * (t * 0.5f + 0.5f));
            // Rings repeat every 1.4 along the strut, each 0.14 wide.
            if (Mathf.Repeat(L + 20f, 1.4f) < 0.14f) s = Rgb(96, 88, 78);
            return Weather(s, lx, ly, seed);
        }

        /// <summary>Arka plan: yikik istasyon kubbesi, kafes dugumleri arasinda borular,
        /// destekler ve yosunlar.</summary>
        public static ArtImage StationBack(int seed)
        {
            var cv = new ArtCanvas(124f, 56f, 20f, 0.5f, 0.5f);
            Color steel = Rgb(40, 40, 40), lit = Rgb(84, 80, 74);
            var node = new[] // kafes dugumleri
            {
                new Vector2(-25f, -6f), new Vector2(-2f, 6f), new Vector2(23f, -3f),
                new Vector2(-16f, 16f), new Vector2(14f, 18f), new Vector2(37f, 10f), new Vector2(-40f, 8f)
            };
            for (var i = 0; i < node.Length; i++)   // dugumlerden zemine inen destekler
            {
                var p = node[i];
                if (p.y <= -10f) continue;
                // drop shifts the foot of each leg by up to ±2.5. When the hash is above 0.4, a
                // second, shorter leg ends 55% of the way down to -17.
                float drop = (AquaArt.Hash01(i, 3, seed) - 0.5f) * 5f;
                cv.Seg(new Vector2(p.x - 1.6f, p.y - 1f), new Vector2(p.x - 2.4f + drop, -17f), 0.22f, 0.30f, steel, 0.4f);
                if (AquaArt.Hash01(i, 4, seed) > 0.4f)
                    cv.Seg(new Vector2(p.x + 1.6f, p.y - 1f), new Vector2(p.x + 2f + drop * 0.4f,
                                                                          Mathf.Lerp(p.y, -17f, 0.55f)), 0.22f, 0.26f, steel, 0.4f);
            }
            cv.Shape(new Vector2(-30f, -20f), new Vector2(30f, 12f), p =>
            {
                // An ellipse centred at (0, -17) with radii 25 and 22, scaled by 22 into a
                // distance-like value and cut off below y = -17.5.
                float ellipse = Mathf.Max((new Vector2(p.x / 25f, (p.y + 17f) / 22f).magnitude - 1f) * 22f,
                                          -17.5f - p.y);
                return ellipse;
            }, (p, d) =>
            {
                // sinkFace runs from 0 at y = -17 to 1 at the dome top, y = 5.
                float sinkFace = Mathf.Clamp01((p.y + 17f) / 22f);
                Color c = Color.Lerp(steel, lit, 0.2f + 0.5f * Mathf.Clamp01(1f - Mathf.Abs(p.x + 6f) / 22f));
                c = AquaArt.Mul(c, 0.86f + 0.2f * AquaArt.Noise(p.x * 0.8f, p.y * 0.8f, seed + 3));
                // kubbe panelleri
                float cellEdge = Mathf.Repeat(p.y * 0.42f + 8f, 1f);
                // Panel columns narrow as 1 - sinkFace² shrinks toward the top; the 0.3 floor
                // keeps the divisor from reaching zero. Rows repeat every 1/0.42 ≈ 2.38 units.
                float cellAx = Mathf.Repeat(p.x / Mathf.Max(0.3f, 1f - sinkFace * sinkFace) * 0.24f + 40f, 1f);
                if (cellEdge < 0.05f || cellAx < 0.04f) c = AquaArt.Mul(c, 0.6f);
                int cellY = Mathf.FloorToInt(p.y * 0.42f + 8f);
                int cellBayX = Mathf.FloorToInt(p.x / Mathf.Max(0.3f, 1f - sinkFace * sinkFace) * 0.24f + 40f);
                float cellHash = AquaArt.Hash01(cellY, cellBayX, seed + 5);
                // Panels whose hash is below 0.2 are drawn as dark gaps, except on the grid lines.
                if (cellHash < 0.2f && cellEdge > 0.06f && cellAx > 0.05f) return Rgb(10, 12, 14);
                // A recessed window sits in the middle of each panel below sinkFace 0.86.
                if (cellEdge > 0.36f && cellEdge < 0.68f && cellAx > 0.30f && cellAx < 0.74f && sinkFace < 0.86f)
                    return cellHash < 0.6f ? Rgb(14, 16, 18) : Rgb(24, 30, 32);
                return c;
            });
            cv.Shape(new Vector2(-13f, -17.2f), new Vector2(3f, -8f), p =>
            {
                // A half-ellipse centred at x = -5, 7.4 wide and 8 tall, standing on y = -17.2.
                float peak = Mathf.Max((new Vector2((p.x + 5f) / 7.4f, (p.y + 17.2f) / 8f).magnitude - 1f) * 7.4f,
                                       -17.2f - p.y);
                return peak;
            }, (p, d) =>
            {
                Color c = Color.Lerp(Rgb(14, 20, 22), Rgb(8, 10, 12), Mathf.Clamp01((p.y + 17.2f) / 8f));
                if (d > -0.35f) c = Rgb(92, 76, 44);
                // Above a line rising 0.16 per unit of x, horizontal slats repeat every 1/1.4
                // units.
                if (p.y > -12.4f + (p.x + 5f) * 0.16f && Mathf.Repeat(p.y * 1.4f, 1f) > 0.08f)
                    c = AquaArt.Mul(Rgb(66, 58, 50), 0.8f + 0.3f * Mathf.Repeat(p.x * 0.9f, 1f));
                return c;
            });
            cv.Seg(new Vector2(-8.6f, -15.6f), new Vector2(-1.4f, -14.8f), 1.2f, 1f, Rgb(84, 56, 34), 0.4f);
            cv.Seg(new Vector2(-6f, -14.2f), new Vector2(-4.4f, -14f), 0.45f, 0.45f, Rgb(72, 48, 30), .3f);
            cv.Disc(new Vector2(-2.2f, -14.8f), 0.42f, Rgb(16, 22, 24), .2f);              // pencere

            // dugumler arasi borular; tek indisliler ortadan kirik
            var nodePipes = new[,] { { 0, 1 }, { 1, 2 }, { 1, 3 }, { 1, 4 }, { 2, 5 }, { 0, 6 } };
            for (var k = 0; k < nodePipes.GetLength(0); k++)
            {
                var pa = node[nodePipes[k, 0]]; var pb = node[nodePipes[k, 1]];
                // Odd pairs (k = 1, 3, 5) are broken. One stub runs from each end to a sagging
                // point, at 42% lowered 2.4 and at 64% lowered 3.4, leaving a gap between them.
                if ((k & 1) == 1)
                {
                    var ma = Vector2.Lerp(pa, pb, 0.42f) + new Vector2(0f, -2.4f);
                    var mb = Vector2.Lerp(pa, pb, 0.64f) + new Vector2(0f, -3.4f);
                    Tube(cv, pa, ma, seed + k); Tube(cv, pb, mb, seed + k + 9);
                }
                else Tube(cv, pa, pb, seed + k);
            }

            cv.Seg(new Vector2(40f, -15.6f), new Vector2(45f, -14.9f), 2f, 2f, Rgb(62, 50, 42), .4f);
            cv.Seg(new Vector2(47f, -15.6f), new Vector2(47.4f, -11.4f), 2f, 2f, Rgb(70, 54, 42), .4f);
            cv.Seg(new Vector2(52f, -15.8f), new Vector2(57f, -15.2f), 1.8f, 1.8f, Rgb(52, 44, 40), .4f);

            // sol kule ve capraz baglari
            var beamL = new Vector2(-38f, 15f);
            cv.Seg(new Vector2(-47f, -17f), new Vector2(-45f, 6f), 0.5f, 0.3f, steel, .4f);
            cv.Seg(new Vector2(-45f, 6f), beamL, 0.3f, 0.16f, steel, .3f);
            for (var k = 0; k < 8; k++)
            {
                // Bracing steps up 2.8 per rung. The 0.24 x-shift per step follows the post's
                // lean: 2 units over 23 in height, times 2.8, is about 0.24. Each brace is 0.12
                // shorter than the one below.
                float py = -14f + k * 2.8f, px = -47f + k * 0.24f;
                cv.Seg(new Vector2(px - 1f + k * 0.06f, py), new Vector2(px + 1f - k * 0.06f, py + 2.8f), 0.07f, 0.07f, steel, 0f);
            }

            // sarkan yosunlar ve kablolar
            for (var i = 0; i < 14; i++)
            {
                // Fourteen strands are spaced 5 apart from x -34, with 0–3 of jitter. Each starts
                // between y -2 and 16 and hangs 3 to 10 units.
                float x = -34f + i * 5f + AquaArt.Hash01(i, 9, seed) * 3f, tail = -2f + AquaArt.Hash01(i, 10, seed) * 18f;
                var pts = new Vector2[7];
                float len = 3f + AquaArt.Hash01(i, 11, seed) * 7f;
                for (var k = 0; k < pts.Length; k++) pts[k] = new Vector2(x + Mathf.Sin(k * 0.8f + i) * .5f, tail - len * k / 6f);
                // i % 3 == 0 picks strands 0, 3, 6, 9 and 12 for the grey colour; the rest are
                // green.
                cv.Stroke(pts, 0.09f, 0.04f, i % 3 == 0 ? Rgb(26, 28, 28) : Rgb(26, 52, 40), 0f);
            }

            cv.Outline(Rgb(6, 8, 9), 1.2f);
            var img = cv.Image(0.5f, 0.5f);
            // -62 and -28 are half of the canvas sizes 124 and 56 given to the ArtCanvas
            // constructor.
            DeepRuin.Rust(img, -62f, -28f, seed + 21, 0.42f);
            DeepRuin.Erode(img, -62f, -28f, seed + 23, new DeepRuin.Wear { Edge = .5f, Cracks = .5f, Grime = .45f, Streaks = .6f,
                Barnacles = .08f, Sediment = .5f, Algae = Rgb(22, 40, 34), Stain = Rgb(12, 12, 12), Silt = Rgb(104, 98, 82), Raw = Rgb(120, 66, 38),
                Bites = new[] {
                    new DeepRuin.Bite(13f, 0f, 6.5f), new DeepRuin.Bite(19f, -7f, 4.6f), new DeepRuin.Bite(-15f, 1f, 3.6f),
                    new DeepRuin.Bite(-20f, -11f, 2.6f), new DeepRuin.Bite(3f, 3.6f, 2.8f), new DeepRuin.Bite(8f, -13f, 2.2f)
                } });
            return img;
        }

        /// <summary>Halkali ve ek yerleri koyu boru.</summary>
        private static void Tube(ArtCanvas cv, Vector2 a, Vector2 b, int seed)
        {
            // nor is dir turned 90 degrees, so ring segments cross the pipe at right angles.
            var dir = (b - a).normalized;
            var nor = new Vector2(-dir.y, dir.x);
            float len = (b - a).magnitude;
            cv.Seg(a, b, 1.25f, 1.25f, Rgb(58, 52, 46), .5f);
            // Rings fall at t = 1, 3.6, 6.2 and so on; joints sit 1.3 past each ring and are kept
            // only if they lie inside the pipe. For example, len = 10 gives rings at 1, 3.6, 6.2
            // and 8.8, and joints at 2.3, 4.9 and 7.5; 10.1 is dropped.
            for (float t = 1f; t < len; t += 2.6f)
            {
                var p = a + dir * t;
                cv.Seg(p - nor * 1.34f, p + nor * 1.34f, 0.15f, 0.15f, Rgb(84, 72, 60), .2f);
                var c = a + dir * (t + 1.3f);
                if (t + 1.3f < len) cv.Seg(c - dir * .34f, c + dir * .34f, .23f, .23f, Rgb(12, 14, 16), 0f);
            }
        }
    }
}
