/*
 * Procedural pixel art for the deep maps, returned as ArtImage values or as per-pixel colours.
 * Block routes each map block to a painter by its style, the map theme and its Part. RimDetail and
 * Interior are pure colour functions of local coordinates and a seed, so repeated calls with the
 * same arguments give the same colour. Most sprites stack Shape, Seg, Disc and Stroke calls on an
 * ArtCanvas, usually end with Outline, then call Image; later calls paint over earlier ones. A few
 * images instead fill ArtImage.Px directly, row by row. All variation comes from helpers fed a
 * seed and coordinates (R, Hash01, Noise, Fbm, Voronoi); no random generator is used here.
 */
using UnityEngine;
using static MiraVia.Maps.Aqua.AquaArt;

namespace MiraVia.Maps.Aqua
{
    /// Procedural pixel art for the deep maps: block fills, rims and interiors, sand
    /// chunks, cracks, decor, props, the mine and the backdrop pieces.
    internal static class DeepArt
    {
        /// <summary>
        /// Shorthand that forwards to AquaArt.C so the byte colour tables below stay compact; alpha
        /// defaults to fully opaque.
        /// </summary>
        private static Color32 C(int r, int g, int b, int a = 255) => AquaArt.C(r, g, b, a);
        /// <summary>
        /// Builds a float Color from 0–255 channels, e.g. Rgb(255, 128, 44) gives about (1, 0.502,
        /// 0.173). Alpha is already 0–1, not 0–255, so Rgb(80, 130, 150, 0.85f) in GlowDrip is 85%
        /// opaque.
        /// </summary>
        private static Color Rgb(int r, int g, int b, float a = 1f)
            => new Color(r / 255f, g / 255f, b / 255f, a);
        /// <summary>
        /// These private forwarders are members of this class, so C# name lookup finds them before
        /// the using static import of AquaArt; unqualified calls to C, Smooth and Mul in this file
        /// bind here.
        /// </summary>
        private static float Smooth(float a, float b, float x) => AquaArt.Smooth(a, b, x);
        private static Color Mul(Color c, float k) => AquaArt.Mul(c, k);
        /// <summary>
        /// Seeded hash used as a 0–1 fraction by every sprite painter. Callers offset the index (i
        /// + 10, i + 20, i + 100 …) so each property of an item reads its own hash; the fixed third
        /// argument 913 keeps R apart from direct Hash01 calls that use other salts.
        /// </summary>
        private static float R(int seed, int i) => AquaArt.Hash01(seed, i, 913);

        // ------------------------------------------------------- map architecture

        /// <summary>Whatever completes a block's architecture: sand ground, anchored cave
        /// rock, hull/frame/hangar/scaffold literals, court masonry, or strata.</summary>
        public static ArtImage Block(AquaMapDef map, int index, float maxPpu)
        {
            // The checks run in order and the first match wins. DeepSand always becomes a
            // SandChunk whatever the theme, then City ruins, Sub rust, any block with a non-zero
            // Part, and Station metal; everything else goes to AquaArt.Platform. A Sub-theme rust
            // block with a Part therefore goes to SubBlock, not DeepBones. Every branch seeds with
            // map.Seed * 31 + index, giving each block of a map its own seed.
            var b = map.Blocks[index];
            if (b.Style == AquaStyle.DeepSand) return SandChunk(b, maxPpu);
            if (map.Theme == DeepTheme.City && b.Style == AquaStyle.Ruins)
                return DeepSetPieces.CityBlock(b, map.Seed * 31 + index, maxPpu);
            if (map.Theme == DeepTheme.Sub && b.Style == AquaStyle.Rust)
                return DeepSetPieces.SubBlock(b, map.Seed * 31 + index, maxPpu,
                    b.H > 0.02f ? 1 : b.W >= 8f ? 0 : 2);
            if (b.Part != 0)
                return DeepBones.Block(b, map.Seed * 31 + index, maxPpu);
            if (map.Theme == DeepTheme.Station && b.Style == AquaStyle.Metal)
                return DeepHulls.StationBlock(b, map.Seed * 31 + index, maxPpu);
            return AquaArt.Platform(b.Style, b.W, b.H, b.R, map.Seed * 31 + index, maxPpu);
        }

        /// <summary>Per-style pattern laid on every block's rim.</summary>
        internal static Color RimDetail(AquaStyle style, Color col, float lx, float ly,
            float k, float lt, int seed)
        {
            // Takes the base rim colour col and returns it with a style pattern laid over it. lx
            // and ly are the block's local coordinates. Any style without a case passes col
            // through unchanged.
            switch (style)
            {
                case AquaStyle.Abyss: // phosphorescent motes along the wet edge
                    return Specks(col, lx, ly, seed + 611, 0.42f, 0.20f, 0.045f, Glow);
                case AquaStyle.Metal: // diagonal stripes
                    // The repeat period is 1/1.3 ≈ 0.77 units of lx + ly, and the lower half of
                    // each period is darkened 85% toward near-black, giving equal dark and light
                    // diagonal bands. For example, lx + ly = 0.2 gives 0.26, which falls in a dark
                    // band.
                    if (Mathf.Repeat((lx + ly) * 1.3f, 1f) < 0.5f) col = Color.Lerp(col, Rgb(34, 30, 28), 0.85f);
                    return col;
                case AquaStyle.Rust: // rust creep
                {
                    // The rust blend is 0 below an fbm value of 0.55, ramps to full at 0.8, and is
                    // capped at 60%, so only the higher noise patches turn orange.
                    float cr = Fbm(lx * 1.4f, ly * 1.4f, seed + 621, 3);
                    return Color.Lerp(col, Rgb(178, 88, 40), Smooth(0.55f, 0.8f, cr) * 0.6f);
                }
                case AquaStyle.Vent: // orange sparks along the crust
                    return Specks(col, lx, ly, seed + 631, 0.5f, 0.16f, 0.04f, Ember);
                case AquaStyle.Ruins: // mottled masonry
                    // The brightness factor is 0.92 plus 0.12 times the noise, so a noise value of
                    // 0.5 leaves the pixel at 98%.
                    return Mul(col, 0.92f + 0.12f * Noise(lx * 7f, ly * 7f, seed + 641));
                case AquaStyle.DeepSand: // grit dusting
                {
                    // Grit sits on a grid of 1/30-unit cells. Each cell whose hash exceeds 0.93 is
                    // darkened to 86% as a whole, so grains are square pixels rather than dots.
                    if (Hash01(Mathf.FloorToInt(lx * 30f), Mathf.FloorToInt(ly * 30f), seed + 651) > 0.93f)
                        return Mul(col, 0.86f);
                    return col;
                }
                default:
                    return col;
            }
        }

        /// <summary>Per-style deep interior painter (the caverns and wrecks).</summary>
        internal static Color Interior(AquaStyle style, float lx, float ly, float din,
            float w, float h, float r, int seed)
        {
            // Each style goes to its own painter, and the block size w, h, r is passed only to
            // painters that orient or fit patterns to the block. Sand and any style not listed
            // fall to the sandstone default.
            switch (style)
            {
                case AquaStyle.Abyss: return AbyssInterior(lx, ly, seed);
                case AquaStyle.Bone: return BoneInterior(lx, ly, w, h, seed);
                case AquaStyle.Rust: return RustInterior(lx, ly, seed);
                case AquaStyle.Metal: return MetalInterior(lx, ly, w, h, r, seed);
                case AquaStyle.Ruins: return RuinsInterior(lx, ly, seed);
                case AquaStyle.Vent: return VentInterior(lx, ly, h, r, seed);
                case AquaStyle.Tentacle: return TentacleInterior(lx, ly, w, h, r, seed);
                case AquaStyle.GhostWreck:
                    {   // drowned raider wood with a green sheen
                        // Planks from AquaArt is darkened to 78% and blended 30% toward
                        // grey-green, then sparse ghost-green specks go on top using a larger cell
                        // (1.1) than the abyss motes.
                        var p = Color.Lerp(Mul(Planks(lx, ly, w, h, r, seed), 0.78f), Rgb(70, 100, 80), 0.30f);
                        return Specks(p, lx, ly, seed + 851, 1.1f, 0.07f, 0.045f, Ghost);
                    }
                default: // sandstone
                    // Reuses the shore Sand strata, darkened to 68% and pulled 40% toward a flat
                    // grey, so deep sandstone keeps the shore layering in a dimmer tone.
                    return Color.Lerp(Mul(Strata(AquaStyle.Sand, lx, ly, seed), 0.68f), Rgb(116, 110, 98), 0.4f);
            }
        }

        /// <summary>Specks per cell: tiny round dots overriding (bioluminescence, glints).
        /// glow is the dot colour.</summary>
        private static Color Specks(Color col, float lx, float ly, int seed, float cell,
            float chance, float radius, Color glow)
        {
            // Voronoi cells of size `cell` with jitter 0.9. The code treats F1 as the distance to
            // the cell's feature point and (Ix, Iy) as the cell's identity. A cell carries a dot
            // only when its hash u is below `chance`. The salts seed + 1 and seed + 2 keep the
            // on/off hash separate from the size hash.
            var v = Voronoi(lx, ly, cell, 0.9f, seed);
            float u = Hash01(v.Ix, v.Iy, seed + 1);
            if (u >= chance) return col;
            // The dot radius varies from 0.7 to 1.3 times `radius`. For radius 0.045 and a hash of
            // 0.5: rr = 0.045. The core then goes from glow lightened 50% toward white at the
            // centre to plain glow at rr, and the halo fades out at 3.2 × rr = 0.144.
            float rr = radius * (0.7f + 0.6f * Hash01(v.Ix, v.Iy, seed + 2));
            if (v.F1 < rr) return Color.Lerp(glow, Color.white, Smooth(rr, 0f, v.F1) * 0.5f);
            float halo = rr * 3.2f;
            if (v.F1 < halo) return Color.Lerp(col, glow, 0.45f * Smooth(halo, rr, v.F1));
            return col;
        }

        /// <summary>Deep-sea caverns: navy rock with dark veins and cyan motes.</summary>
        private static Color AbyssInterior(float lx, float ly, int seed)
        {
            // Stones from AquaArt lays the base with the five AbyssStones tones and a near-black
            // navy mortar colour.
            var col = Stones(lx, ly, seed, 1.5f, AbyssStones, C(12, 16, 28), false);
            // a dark vein along stone seams
            float vein = Mathf.Abs(Fbm(lx * 0.35f + 7f, ly * 0.35f, seed + 631, 3) - 0.5f);
            if (vein < 0.018f) col = Color.Lerp(col, Rgb(20, 26, 44), 0.7f);
            // Cyan motes go on last so they also cover veins and mortar.
            return Specks(col, lx, ly, seed + 641, 0.85f, 0.10f, 0.045f, Glow);
        }

        /// <summary>
        /// Palette handed to Stones for the abyss rock. Its initializer needs only C, so its
        /// position among the static fields does not matter.
        /// </summary>
        private static readonly Color32[] AbyssStones =
        {
            C(54, 64, 90), C(46, 56, 80), C(62, 72, 98), C(40, 48, 72), C(50, 60, 86)
        };

        /// <summary>Fossil bone interiors: cream limestone with long bone grain and joints.</summary>
        private static Color BoneInterior(float lx, float ly, float w, float h, int seed)
        {
            // Base limestone blends from darker to lighter cream by low-frequency fbm.
            float n = Fbm(lx * 0.6f, ly * 0.6f, seed + 401, 3);
            var col = Color.Lerp(Rgb(212, 198, 168), Rgb(240, 232, 210), n);
            // along picks the block's longer axis, so u runs along the bone and v across it. For
            // example, w = 3, h = 1 gives u = lx.
            bool along = w >= h;
            float u = along ? lx : ly, v = along ? ly : lx;
            // grain running along the bone with a slow waver per strip
            float grain = Mathf.Sin(v * 14f + Fbm(u * 0.4f, v * 2f, seed + 403, 2) * 5f);
            col = Mul(col, 0.95f + 0.05f * grain);
            // knobbly joints dotting the surface
            var joint = Voronoi(lx, ly, 0.32f, 0.9f, seed + 405);
            if (Hash01(joint.Ix, joint.Iy, seed + 406) < 0.32f)
            {
                float rr = 0.04f + 0.035f * Hash01(joint.Ix, joint.Iy, seed + 407);
                if (joint.F1 < rr) col = Color.Lerp(col, Rgb(150, 128, 96), 0.7f);
            }
            // even darker marrow seams
            if (Mathf.Abs(Fbm(lx * 0.5f + 3f, ly * 0.5f, seed + 409, 3) - 0.5f) < 0.012f)
                col = Color.Lerp(col, Rgb(120, 100, 74), 0.6f);
            return col;
        }

        /// <summary>Rust interiors: corroded iron plating (a denser, darker kin of the shore rust).</summary>
        private static Color RustInterior(float lx, float ly, int seed)
        {
            // rivet courses with offset seams
            float row = (ly + 50f) / 1.5f;
            // Courses are 1.5 units tall. rr is the course index and rs the 0–1 position inside
            // it; for example ly = 1 gives row 34, rr = 34, rs = 0.
            int rr = Mathf.FloorToInt(row);
            float rs = row - rr;
            // Odd courses shift by 1.7, half the 3.4-unit plate width, so vertical seams stagger
            // like brickwork. cc and cs index the plate and the position across it.
            float cols = (lx + 50f + ((rr & 1) == 0 ? 0f : 1.7f)) / 3.4f;
            int cc = Mathf.FloorToInt(cols);
            float cs = cols - cc;
            // The plate tone comes from a hash of (cc, rr), so a whole plate shares one shade.
            var col = Color.Lerp(Rgb(84, 80, 80), Rgb(104, 94, 88), Hash01(cc, rr, seed + 501));
            float rust = Fbm(lx * 0.35f, ly * 0.35f, seed + 503, 4);
            // Broad rust patches blend up to 85% toward orange-brown where the coarse fbm passes
            // 0.5–0.75.
            col = Color.Lerp(col, Rgb(152, 78, 38), Smooth(0.50f, 0.75f, rust) * 0.85f);
            // The fbm is scaled 3× in x but only 0.25× in y, so its streaks run vertically. Values
            // above 0.62 also pull toward dark rust by (rough − 0.62) × 1.5.
            float rough = Fbm(lx * 3f, ly * 0.25f, seed + 505, 2);
            col = Mul(col, 0.9f + 0.18f * rough);
            if (rough > 0.62f) col = Color.Lerp(col, Rgb(124, 58, 28), (rough - 0.62f) * 1.5f);
            // seams and rivets
            float hdist = Mathf.Min(rs, 1f - rs) * 1.5f;
            // Multiplying the fractional distance to the nearest seam by the course height (1.5)
            // and plate width (3.4) converts it back to world units. The 0.05 seam width is
            // therefore the same on both axes.
            float vdist = Mathf.Min(cs, 1f - cs) * 3.4f;
            if (hdist < 0.05f || vdist < 0.05f) col = Color.Lerp(col, Rgb(34, 26, 22), 0.75f);
            else if (hdist < 0.10f && rs < 0.5f) col = Mul(col, 1.12f); // lip above each seam
            // rivet heads on the lower course seam
            if (hdist > 0.08f && hdist < 0.24f)
            {
                // Rivets repeat every 0.55 units along x and sit 0.16 units from the nearest
                // horizontal seam, with radius √0.0049 = 0.07. Because hdist is symmetric about a
                // seam, the band holds on both sides of it. The (du − dv) ramp lightens one side
                // of each head.
                float du = Mathf.Repeat(lx + 50f, 0.55f) - 0.275f;
                float dv = hdist - 0.16f;
                if (du * du + dv * dv < 0.0049f)
                    col = Color.Lerp(Rgb(156, 146, 136), Rgb(58, 48, 44),
                        Mathf.Clamp01((du - dv) * 7f + 0.5f));
            }
            return col;
        }

        private static float SegD(float px, float py, float ax, float ay, float bx, float by)
        {
            // Distance from p to segment a–b: project p onto the segment, clamp t to [0, 1], then
            // measure to that point. The Max(1e-6) guard stops a division by zero when a equals b,
            // and the result becomes the distance to a. For example, p = (0, 1) and a segment from
            // (−1, 0) to (1, 0) give t = 0.5 and distance 1.
            float vx = bx - ax, vy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * vx + (py - ay) * vy)
                / Mathf.Max(1e-6f, vx * vx + vy * vy));
            float dx = px - (ax + vx * t), dy = py - (ay + vy * t);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Rune glyph from stroke bits (1 vertical, 2 crossbar, 4 ring, 8 slash,
        /// 16 base bar, 32 chevron) as a distance field over the tile [-0.5,0.5]^2.</summary>
        private static float Glyph(float u, float v, uint bits)
        {
            // d starts at 9 as a no-stroke sentinel, and each set bit takes the minimum with its
            // stroke's distance. Only the low six bits are read. If none of them is set, d stays
            // above 8 and the fallback ring of radius 0.2 is drawn, so every tile shows a glyph.
            // For example, bits = 5 gives the vertical bar plus the 0.24 ring.
            const float hw = 0.3f;
            float d = 9f;
            if ((bits & 1u) != 0) d = Mathf.Min(d, SegD(u, v, 0f, -hw, 0f, hw));
            if ((bits & 2u) != 0) d = Mathf.Min(d, SegD(u, v, -hw - 0.05f, 0.18f, 0.05f + hw, 0.18f));
            // A ring is the absolute difference between the radius and 0.24, so the stroke is
            // centred on that circle.
            if ((bits & 4u) != 0) d = Mathf.Min(d, Mathf.Abs(Mathf.Sqrt(u * u + v * v) - 0.24f));
            if ((bits & 8u) != 0) d = Mathf.Min(d, SegD(u, v, -0.3f, -0.28f, 0.3f, 0.28f));
            if ((bits & 16u) != 0) d = Mathf.Min(d, SegD(u, v, -0.3f, -0.25f, 0.3f, -0.25f));
            if ((bits & 32u) != 0)
            {
                d = Mathf.Min(d, SegD(u, v, -0.32f, 0.30f, 0f, -0.05f));
                d = Mathf.Min(d, SegD(u, v, 0f, -0.05f, 0.32f, 0.30f));
            }
            if (d > 8f) d = Mathf.Abs(Mathf.Sqrt(u * u + v * v) - 0.2f);
            return d;
        }

        /// <summary>Buried city masonry: moss-green, lichen-ringed stone with rune etches.</summary>
        private static Color RuinsInterior(float lx, float ly, int seed)
        {
            // Courses are 1 unit tall and stones 2 units wide. Odd courses shift by 1, half a
            // stone.
            float row = (ly + 50f) / 1f;       // courses, mortar gaps between
            int rr = Mathf.FloorToInt(row);
            float rs = row - rr;
            float at = (lx + 50f + ((rr & 1) == 0 ? 0f : 1f)) / 2f;
            int cc = Mathf.FloorToInt(at);
            float cs = at - cc;
            var col = Color.Lerp(Rgb(110, 122, 114), Rgb(138, 148, 136), Hash01(cc, rr, seed + 661));
            col = Mul(col, 0.92f + 0.12f * Fbm(lx * 1.2f, ly * 1.2f, seed + 663, 3));
            // v and h are the distances to the vertical and horizontal seams, scaled back to units
            // (×2, ×1), and mortar is the nearer of the two. Within 0.05 of a seam the pixel is
            // mortar. In the 0.05–0.14 bevel it brightens to 110% in the upper half of a course
            // when the horizontal seam is nearer, and darkens to 90% otherwise.
            float v = Mathf.Min(cs, 1f - cs) * 2f;
            float h = Mathf.Min(rs, 1f - rs) * 1f;
            float mortar = Mathf.Min(v, h);
            if (mortar < 0.05f) col = Color.Lerp(col, Rgb(38, 46, 44), 0.8f);
            else if (mortar < 0.14f) col = Mul(col, rs > 0.5f && h < v ? 1.1f : 0.9f);
            // Lichen appears only where the fbm passes 0.6 and is capped at a 55% blend.
            float lich = Fbm(lx * 0.5f, ly * 0.5f, seed + 665, 3);
            if (lich > 0.6f) col = Color.Lerp(col, Rgb(66, 108, 88), Smooth(0.6f, 0.72f, lich) * 0.55f);
            // a faint rune etched on some stones (brighter teal, on the lit face)
            if (Hash01(cc, rr, seed + 667) < 0.22f && mortar > 0.12f)
            {
                // u spans −1..1 and vv spans −0.5..0.5 units across the stone. The glyph strokes
                // stay within about ±0.32, so a rune sits in the stone's middle.
                float u = (cs - 0.5f) * 2f, vv = (rs - 0.5f) * 1f;
                // The rune bits and the earlier 22% choice both hash (cc, rr), so a stone keeps
                // the same rune on every pixel. The mortar > 0.12 test keeps runes off the seams
                // and most of the bevel.
                float d = Glyph(u, vv, Hash(cc, rr, seed + 669));
                // The stroke core within 0.045 is overwritten with light teal. Out to 0.14 a soft
                // glow fades in at up to 40%.
                if (d < 0.045f) col = Color.Lerp(Rune, Color.white, 0.25f);
                else if (d < 0.14f) col = Color.Lerp(col, Rune, 0.40f * Smooth(0.14f, 0.045f, d));
            }
            return col;
        }

        /// <summary>Metal interiors: grey plating in panels with seams, rivets, stains and a
        /// gilded porthole on some panels.</summary>
        private static Color MetalInterior(float lx, float ly, float w, float h, float r, int seed)
        {
            // As in the bone painter, u runs along the longer axis. L and W are that axis's extent
            // and the other axis's extent, each plus r; they bound the porthole and scale the
            // shading.
            bool along = w >= h;
            float u = along ? lx : ly, v = along ? ly : lx;
            float L = (along ? w : h) + r;
            float W = (along ? h : w) + r;
            // panels running along the long axis
            float at = (u + 50f) / 2.4f;
            // Panels are 2.4 units long along u. ri is the panel index and ri2 the 0–1 position
            // inside it.
            int ri = Mathf.FloorToInt(at);
            float ri2 = at - ri;
            // The hash uses a constant 3 in place of a row index, so a panel's tone depends only
            // on ri and stays uniform across the block's width.
            var col = Color.Lerp(Rgb(166, 174, 182), Rgb(188, 196, 204), Hash01(ri, 3, seed + 651));
            col = Mul(col, 0.94f + 0.08f * Noise(lx * 4f, ly * 4f, seed + 653));
            // curved shading across the short axis
            float side = v / Mathf.Max(0.3f, W);
            // side = v / W runs from about −1 to 1 across the block; Max(0.3) guards very thin
            // blocks. The factor 1.04 − 0.26·side² + 0.10·side gives 1.04 on the mid line, 0.88 at
            // side = 1 and 0.68 at side = −1, so the +v edge stays brighter.
            col = Mul(col, 1.04f - 0.26f * side * side + 0.10f * side);
            // across is the distance to the nearest panel seam in units. Seams are 0.04 wide.
            // Rivets sit 0.15 from each seam, every 0.5 units along v, with radius √0.003 ≈ 0.055.
            float across = Mathf.Min(ri2, 1f - ri2) * 2.4f;
            if (across < 0.04f) col = Color.Lerp(col, Rgb(58, 62, 70), 0.8f);
            else if (across > 0.10f && across < 0.20f)
            {
                // rivets beside each seam
                float du = Mathf.Repeat(v + 50f, 0.5f) - 0.25f;
                float dv = across - 0.15f;
                if (du * du + dv * dv < 0.003f) col = Rgb(214, 218, 222);
            }
            // rust and verdigris stains
            float stain = Fbm(lx * 0.6f, ly * 0.6f, seed + 655, 3);
            // Rust and then verdigris are blended in only where their own fbm passes about 0.62
            // and 0.66, capped at 60% and 50%.
            col = Color.Lerp(col, Rgb(150, 92, 52), Smooth(0.62f, 0.8f, stain) * 0.6f);
            float patch = Fbm(lx * 0.9f + 4f, ly * 0.9f, seed + 657, 3);
            col = Color.Lerp(col, Rgb(70, 104, 80), Smooth(0.66f, 0.8f, patch) * 0.5f);
            // a gilded porthole on panels that fit inside the block
            float sw = Mathf.Min(0.5f, W * 0.42f);
            // ub is the centre of panel ri along u. A porthole is drawn only when sw > 0.2, which
            // needs W above about 0.476, and when the panel centre plus the radius stays 0.35
            // inside L. For example, W = 1 gives sw = 0.42; with L = 6 and ub = 1.2, 1.62 < 5.65,
            // so a porthole is drawn.
            float ub = (ri + 0.5f) * 2.4f - 50f;
            if (sw > 0.2f && Mathf.Abs(ub) + sw < L - 0.35f)
            {
                // dv is measured from v = 0, so every porthole sits on the block's mid line,
                // centred in its panel.
                float du = (ri2 - 0.5f) * 2.4f;
                float dv = Mathf.Sqrt(du * du + v * v);
                if (dv < sw)
                {
                    // One in four portholes by hash (below 0.25) gets dark glass; the rest blend
                    // warm light to orange across v. A glint of radius 0.35·sw sits up and to the
                    // −u side, offset (−0.35, +0.40)·sw from the centre. The porthole returns
                    // early, so it replaces the stains rather than mixing with them.
                    var gilt = Hash01(ri, 9, seed + 659) < 0.25f
                        ? Rgb(28, 38, 50) : Color.Lerp(WarmLight, Rgb(255, 164, 70),
                            Mathf.Clamp01((sw - v) / (2f * sw)));
                    float glint = Mathf.Clamp01(1f - Mathf.Sqrt((du + sw * 0.35f) * (du + sw * 0.35f)
                        + (v - sw * 0.40f) * (v - sw * 0.40f)) / (sw * 0.35f));
                    return Color.Lerp(gilt, Color.white, glint * 0.6f);
                }
                // A brass rim 0.11 units wide shades from light to dark brown toward its outer
                // edge.
                if (dv < sw + 0.11f)
                    return Color.Lerp(Rgb(176, 142, 74), Rgb(70, 54, 26), Mathf.Clamp01((dv - sw) / 0.11f));
            }
            return col;
        }

        /// <summary>Black smoker interiors: mineral crust cells with glowing seams between them.</summary>
        private static Color VentInterior(float lx, float ly, float h, float r, int seed)
        {
            // col_ is the block's vertical extent plus r. hot is 0 at ly / col_ = −0.6 and 1 at 1,
            // so the crust warms toward the top. The Max(0.5) guards short blocks.
            float col_ = h + r;
            float hot = Smooth(-0.6f, 1f, ly / Mathf.Max(0.5f, col_));   // the upper chimney runs hot
            // domain-jittered crust cells with glowing seams between them
            float jx = (Fbm(lx * 0.8f, ly * 0.8f, seed + 701, 2) - 0.5f) * 0.5f;
            // jx shifts x by +jx and y by −jx before the Voronoi lookup, so cell borders wobble.
            // The same shifted point is reused for du and dv, keeping the cell shading consistent
            // with the wobbled cells.
            var v = Voronoi(lx + jx, ly - jx, 0.85f, 0.85f, seed + 703);
            var col = Color.Lerp(Rgb(30, 26, 26), Rgb(54, 46, 44), Hash01(v.Ix, v.Iy, seed + 705));
            // du, dv is the vector from the cell's centre (Cx, Cy) to the shifted pixel. dd gets
            // 1e-4 added so the division in the next step never meets zero.
            float du = lx + jx - v.Cx, dv = ly - jx - v.Cy;
            float dd = Mathf.Sqrt(du * du + dv * dv) + 1e-4f;
            // The normalised term (−0.5·du + 0.8·dv) / dd brightens the side of each cell that
            // faces −x, +y and darkens the opposite side by up to about ±20%. Clamp01(dd / 0.5)
            // fades the effect to nothing at the cell centre.
            col = Mul(col, 1f + 0.22f * (-du * 0.5f + dv * 0.8f) / dd * Mathf.Clamp01(dd / 0.5f));
            // F2 − F1 is small only near the border between two cells. Below 0.055 the seam glows
            // from dark red toward ember and yellow as hot rises. Up to 0.20 a faint orange halo
            // is scaled by hot, so the cool lower part shows little glow.
            float node = v.F2 - v.F1;
            if (node < 0.055f)
                col = Color.Lerp(Rgb(70, 30, 16), Color.Lerp(Ember, Rgb(255, 220, 120), hot * 0.6f), Mathf.Clamp01(0.35f + hot));
            else if (node < 0.20f)
                col = Color.Lerp(col, Rgb(220, 70, 20), Smooth(0.2f, 0.055f, node) * 0.5f * hot);
            // Pale mineral frosting appears only where hot exceeds 0.5 and the fbm exceeds 0.62.
            float fret = Fbm(lx * 1.3f, ly * 1.3f, seed + 707, 3);
            if (fret > 0.62f && hot > 0.5f)
                col = Color.Lerp(col, Rgb(214, 200, 150), Smooth(0.62f, 0.75f, fret) * 0.5f);
            return col;
        }

        /// <summary>Kraken flesh interiors: pink to purple shading, dark flecks, a row of
        /// suckers on the underside and a pale band higher up.</summary>
        private static Color TentacleInterior(float lx, float ly, float w, float h, float r, int seed)
        {
            // Unlike the metal painter, L here is the shorter axis's extent plus r. tt = v / L
            // runs across the tentacle and is negative on the underside.
            bool along = w >= h;
            float u = along ? lx : ly, v = along ? ly : lx;
            float L = (along ? h : w) + r;
            float tt = v / Mathf.Max(0.3f, L);
            // The flesh shades from pink at tt ≤ −0.55 to deep purple at tt ≥ 0.45.
            var col = Color.Lerp(Rgb(222, 128, 158), Rgb(136, 40, 94), Smooth(-0.55f, 0.45f, tt));
            float fleck = Fbm(lx * 0.9f, ly * 0.9f, seed + 801, 3);
            // Flecks are kept off the underside (tt ≤ −0.25), which stays clean for the suckers.
            if (tt > -0.25f && fleck > 0.6f)
                col = Color.Lerp(col, Rgb(84, 20, 60), Smooth(0.6f, 0.75f, fleck) * 0.7f);
            col = Mul(col, 0.94f + 0.1f * Noise(lx * 5f, ly * 5f, seed + 803));
            // Suckers are drawn only where tt < −0.05. Their size p is L × 0.3 clamped to
            // 0.16–0.4, they repeat every 2.6p along u, and their row is centred at v = −0.55L.
            // For example, L = 1 gives p = 0.3, a spacing of 0.78, a dark core to 0.135, a pale
            // ring to 0.3 and a dark rim to 0.35.
            if (tt < -0.05f)
            {
                float p = Mathf.Clamp(L * 0.3f, 0.16f, 0.4f);      // sucker pitch along
                float du = Mathf.Repeat(u + 50f, p * 2.6f) - p * 1.3f;
                float dv = v + L * 0.55f;
                float d = Mathf.Sqrt(du * du + dv * dv);
                if (d < p)
                    col = d < p * 0.45f ? Rgb(120, 40, 70)
                        : Color.Lerp(Rgb(252, 198, 208), Rgb(214, 140, 160), d / p);
                else if (d < p + 0.05f) col = Rgb(110, 34, 64);
            }
            // a pale band higher up
            float ring = Smooth(0.25f, 0.55f, tt) * Smooth(0.85f, 0.55f, tt);
            // The product of the two ramps rises from tt = 0.25, peaks at 0.55 and falls to zero
            // at 0.85, so the pale band is at most a 25% blend.
            return Color.Lerp(col, Rgb(255, 190, 220), ring * 0.25f);
        }

        /// <summary>Y of the sediment surface for an x: gentle dune wobble plus noise.</summary>
        internal static float SandSurface(float wx, float top)
        {
            // The surface depends only on wx and top, not on the block, so two chunks with the
            // same top meet without a step. The three sine terms together move it at most ±0.195
            // from top, and the noise term adds 0.10 × (Noise − 0.5).
            return top
                + 0.10f * Mathf.Sin(wx * 0.8f)
                + 0.06f * Mathf.Sin(wx * 2.1f + 1.3f)
                + 0.10f * (Noise(wx * 0.9f, 0.5f, 9137) - 0.5f)
                + 0.035f * Mathf.Sin(wx * 6.3f + Mathf.Sin(wx * 0.37f) * 3f);
        }

        /// <summary>A sediment chunk for a sand block: its top follows SandSurface; pixels
        /// at up to 40/u, or 8/u for blocks lying far out.</summary>
        public static ArtImage SandChunk(AquaBlock b, float maxPpu)
        {
            // half is the collider half-width W + R plus two 0.03 margins, and the image spans
            // ±half around b.X.
            float half = b.W + b.R + 0.030f + 0.030f;   // collider plus outward slack
            // A block whose inner edge lies at |x| ≥ 97.6 drops to 8 px/u, otherwise 40; maxPpu
            // caps both. For example, b.X = 110 with half = 5 gives 105, so the block is drawn
            // coarse.
            bool wide = Mathf.Abs(b.X) - half >= 97.6f; // far out: coarse pixels
            float ppu = Mathf.Min(maxPpu, wide ? 8f : 40f);
            // top is the collider's upper edge. bottom is floored at −26.9. The image extends 0.5
            // above top so dune crests rising above the collider still fit.
            float top = b.Y + b.H + b.R, bottom = Mathf.Max(b.Y - b.H - b.R, -26.9f);
            // For example, W = 2 and R = 0.5 give half = 2.56, and at 40 px/u w = ceil(204.8) =
            // 205.
            int w = Mathf.CeilToInt(2f * half * ppu), h = Mathf.CeilToInt((top + 0.5f - bottom) * ppu);
            var img = new ArtImage(w, h, ppu);
            img.PivotX = 0.5f;
            img.PivotY = (b.Y - bottom) / (top + 0.5f - bottom);
            float aa = 1f / ppu;
            for (int x = 0; x < w; x++)
            {
                // Sampling at pixel centres, measured from the image's middle, matches PivotX =
                // 0.5.
                float wx = b.X + ((x + 0.5f) - w * 0.5f) / ppu;
                // SandSurface is evaluated once per column because it depends only on wx.
                float surf = SandSurface(wx, top);
                for (int y = 0; y < h; y++)
                {
                    float wy = b.Y + ((y + 0.5f) - img.PivotY * h) / ppu;
                    // d is the depth below the dune line. Pixels more than one pixel above the
                    // line are skipped and left as the image was created.
                    float d = surf - wy;                // +: below the surface
                    if (d < -aa) continue;
                    var col = SandColor(wx, wy, d);
                    // The alpha gives a one-pixel soft edge: d = 0 gives 0.5, half a pixel below
                    // gives 1, and half a pixel above gives 0.
                    col.a = Mathf.Clamp01(0.5f + d * ppu);
                    // Px is row-major: index = y × w + x.
                    img.Px[y * w + x] = col;
                }
            }
            return img;
        }

        private static Color SandColor(float wx, float wy, float d)
        {
            // The early returns come first: a dark band 0.07 deep at the top, then a separate
            // darkening for the core below 3.4. The layered sediment colouring below only runs
            // between them.
            if (d < 0.07f) return Rgb(26, 24, 26);           // wet seam at the top
            if (d > 3.4f)                                     // deep compacted core: dark grey
            {
                float n = Noise(wx * 0.6f, wy * 0.6f, 9151);
                // Below 3.4 the core runs from dark grey to near-black by depth 7, with ±6% noise
                // around a 0.98 base.
                return Mul(Color.Lerp(Rgb(56, 52, 50), Rgb(14, 14, 18), Smooth(3.4f, 7f, d)),
                    0.92f + 0.12f * n);
            }
            var calm = Fbm(wx * 0.5f, wy * 0.5f, 9151, 3);
            // Base sand blends between two beiges by broad fbm.
            var col = Color.Lerp(Rgb(150, 140, 120), Rgb(182, 172, 148), calm);
            // The dry crust is full (55% blend) at 0.1 below the surface and fades out by 0.5.
            if (d < 0.5f) col = Color.Lerp(col, Rgb(212, 204, 180), Smooth(0.5f, 0.1f, d) * 0.55f); // dry crust
            if (d < 1.2f)
            {
                // Ripples only in the top 1.2 units. The d term tilts them with depth, and the
                // inner sine bends them along x.
                float current = Mathf.Sin(wx * 5.5f + Mathf.Sin(wx * 0.7f) * 2f + d * 3.0f);
                col = Mul(col, 0.95f + 0.06f * current);
            }
            // deep ramps from 0 at 0.3 to 1 at 4.2. It darkens the sand here and later dims the
            // light grains and the debris.
            float deep = Smooth(0.3f, 4.2f, d);               // darkening with depth
            col = Color.Lerp(col, Rgb(56, 52, 50), deep);
            col = Color.Lerp(col, Rgb(14, 14, 18), Smooth(4f, 7f, d));
            // Faint horizontal layering: a ±4% sine on wy whose phase drifts with low-frequency
            // fbm along x.
            col = Mul(col, 0.96f + 0.04f * Mathf.Sin((wy + Fbm(wx * 0.2f, 0.3f, 9161, 2) * 1.5f) * 4.2f));
            // Grains sit on a 1/28-unit grid. Cells above 0.94 darken to 84%; cells below 0.04
            // lighten up to 18%, less with depth.
            float gr = Hash01(Mathf.FloorToInt(wx * 28f), Mathf.FloorToInt(wy * 28f), 9171);
            if (gr > 0.94f) col = Mul(col, 0.84f);
            else if (gr < 0.04f) col = Color.Lerp(col, Color.white, 0.18f * (1f - deep));
            // buried debris: plates and shell shards as slightly recessed discs
            var pc = Voronoi(wx, wy, 1.3f, 0.9f, 9181);
            float kind = Hash01(pc.Ix, pc.Iy, 9182);
            if (kind < 0.16f && d > 0.22f)
            {
                float r = 0.12f + 0.12f * Hash01(pc.Ix, pc.Iy, 9183);
                // Dividing the x offset by 1.3 stretches each disc 1.3 times wider than tall. Its
                // radius r is 0.12–0.24.
                float du = (wx - pc.Cx) / 1.3f, dv = wy - pc.Cy;
                float dd = Mathf.Sqrt(du * du + dv * dv);
                if (dd < r)
                {
                    // kind also picks the material: grey plate below 0.06, pale shell up to 0.11,
                    // brown from 0.11 to 0.16.
                    var wood = kind < 0.06f ? Rgb(120, 118, 116) // iron plate
                        : kind < 0.11f ? Rgb(210, 200, 184) : Rgb(150, 132, 112);
                    // The debris colour darkens with depth by up to 85%. Its outer 0.03 becomes a
                    // dark rim. Inside, the (dv − 0.4du) ramp lights one side, so each disc reads
                    // as a shallow dish.
                    wood = Color.Lerp(wood, Rgb(30, 28, 30), deep * 0.85f);
                    col = dd > r - 0.03f
                        ? Color.Lerp(wood, Rgb(30, 26, 24), 0.6f)        // cracks and seams
                        : Mul(wood, 0.9f + 0.25f * Mathf.Clamp01((dv - du * 0.4f) / r * 0.5f + 0.5f)); // lit dish
                }
            }
            // Glowing motes only in the top 1.6 units.
            if (d < 1.6f) col = Specks(col, wx, wy, 9191, 0.8f, 0.05f, 0.035f, Glow);
            return col;
        }

        // ------------------------------------------------------------------ bones

        /// <summary>A jagged rib from the fossil beds.</summary>
        public static ArtImage Shard(bool bone, int seed)
        {
            // The canvas is 1.1 × 1.1 units at 40 px/u, pivoted at its centre. The angle spans
            // 0–3.1 rad, nearly a half turn, which covers every direction because the shape is
            // symmetric end to end. Bones are shorter (0.26–0.38) and wider (0.13); other shards
            // are a fixed 0.48 long and 0.07–0.11 wide.
            var b = new ArtCanvas(1.1f, 1.1f, 40f, 0.5f, 0.5f);
            float ang = R(seed, 1) * 3.1f;
            Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)), nor = new Vector2(-dir.y, dir.x);
            float len = bone ? 0.26f + 0.12f * R(seed, 2) : 0.48f;
            float wide = bone ? 0.13f : 0.07f + 0.04f * R(seed, 3);
            // Shape takes a bounding box, a distance that is negative inside, and a colour
            // function. Here the Max of the length cap and the width band keeps their
            // intersection.
            b.Shape(new Vector2(-0.55f, -0.55f), new Vector2(0.55f, 0.55f), p =>
            {
                float s = Vector2.Dot(p, dir), t = Vector2.Dot(p, nor);
                // tap is 1 at the middle and 0 at the ends. The width is full while tap × 1.6 ≥ 1,
                // i.e. for |s| ≤ 0.375 × len, then narrows to a quarter at the tips. The two small
                // sines in wob make the edges jagged.
                float tap = 1f - Mathf.Abs(s / len);
                float wob = 0.020f * Mathf.Sin(s * 41f + seed) + 0.015f * Mathf.Sin(s * 83f);
                return Mathf.Max(Mathf.Abs(s) - len,
                    Mathf.Abs(t + wob) - wide * (0.25f + 0.75f * Mathf.Clamp01(tap * 1.6f)));
            }, (p, _) =>
            {
                // The colour is a near-white grey of 0.86–1.0 in fine stripes across the shard,
                // each stripe bent by a slower sine along it.
                float edge = 0.86f + 0.14f * Mathf.Sin(Vector2.Dot(p, nor) * 70f
                    + 2f * Mathf.Sin(Vector2.Dot(p, dir) * 13f));
                return new Color(edge, edge, edge, 1f);
            });
            // Shard's outline uses its own mid-grey, not the Ink used by the other sprites.
            b.Outline(new Color(0.2f, 0.2f, 0.22f, 1f), 1.2f);
            return b.Image(0.5f, 0.5f);
        }

        /// <summary>Cracks scored into a sand mound: three branching cracks running down
        /// and a jagged seam along the top.</summary>
        public static ArtImage SandCracks(int seed, float widthU)
        {
            // The canvas is pivoted at the top centre (0.5, 1), so cracks start near y = 0 and run
            // downward into negative y.
            var cv = new ArtCanvas(widthU, 2.4f, 32f, 0.5f, 1f);
            var col = Color.white;
            int pairs = 3;
            for (int q = 0; q < pairs; q++)
            {
                // The three cracks start at −0.28, 0 and +0.28 of the width, each jittered by up
                // to ±0.4 units, just below the top.
                var at = new Vector2(
                    (q - 1) * widthU * 0.28f + (R(seed, q) - 0.5f) * 0.8f,
                    -0.05f);
                // Each crack heads straight down (−π/2) give or take 0.6 rad.
                float ang = -Mathf.PI * 0.5f + (R(seed, q + 10) - 0.5f) * 1.2f;
                Crack(cv, at, ang, 0.13f, 7, seed + q * 31);
            }
            // a jagged seam running along the top
            var pos = new Vector2(-widthU * 0.45f, -0.08f);
            // Ten segments, each 0.09 of the width, run from −0.45w to +0.45w. Each new point
            // drops between 0.06 and 0.28 below the top.
            for (int k = 0; k < 10; k++)
            {
                var next = new Vector2(pos.x + widthU * 0.09f, -0.06f - R(seed, 40 + k) * 0.22f);
                cv.Seg(pos, next, 0.06f, 0.05f, col, 0f);
                pos = next;
            }
            return cv.Image(0.5f, 1f);
        }

        private static void Crack(ArtCanvas cv, Vector2 p, float ang, float rad, int steps, int seed)
        {
            // Each step draws a segment 0.22–0.47 long, shrinks the radius to 86% and turns by up
            // to ±0.45 rad. Starting from 0.13 over 7 steps, the last radius is about 0.13 × 0.86⁶
            // ≈ 0.053. The rad > 0.025 test mainly ends deep forks.
            for (int i = 0; i < steps && rad > 0.025f; i++)
            {
                float len = 0.22f + R(seed, i) * 0.25f;
                var q = p + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * len;
                cv.Seg(p, q, rad, rad * 0.85f, Color.white, 0f);
                // A fork happens on 30% of steps. It turns ±0.8 rad with 60% of the radius and
                // steps − i − 2 steps; when that count is zero or less its loop does not run, so
                // the recursion ends. The seed offset 97 × (i + 1) gives each fork its own hash
                // sequence.
                if (R(seed, i + 50) < 0.3f) // fork
                    Crack(cv, q, ang + (R(seed, i + 60) < 0.5f ? -0.8f : 0.8f),
                        rad * 0.6f, steps - i - 2, seed + 97 * (i + 1));
                p = q;
                rad *= 0.86f;
                ang += (R(seed, i + 80) - 0.5f) * 0.9f;
            }
        }

        // ------------------------------------------------------------------ decor

        public static ArtImage Decor(DecorKind kind, int seed)
        {
            // Decor kinds without a case fall back to TubeWorms.
            switch (kind)
            {
                case DecorKind.TubeWorms: return TubeWorms(seed);
                case DecorKind.GlowCoral: return GlowCoral(seed);
                case DecorKind.SeaPen: return SeaPen(seed);
                case DecorKind.GlassSponge: return GlassSponge(seed);
                case DecorKind.BonePile: return BonePile(seed);
                case DecorKind.Crystal: return Crystal(seed);
                case DecorKind.GlowDrip: return GlowDrip(seed);
                case DecorKind.Lantern: return Lantern(seed);
                default: return TubeWorms(seed);
            }
        }

        /// <summary>Tubeworms: bundles on the floor, white tubes tipped red.</summary>
        private static ArtImage TubeWorms(int seed)
        {
            // n = 4 + (int)(R × 3), so 4 to 6 tubes for R below 1.
            var b = new ArtCanvas(2.4f, 2.6f, 64f, 0.5f, 0f);
            int n = 4 + (int)(R(seed, 0) * 3f);
            for (int i = 0; i < n; i++)
            {
                // Tubes are spaced 0.30 apart around x = 0 with ±0.075 jitter. Each is 0.9–2.0
                // tall and its top leans up to ±0.2.
                float x = (i - (n - 1) * 0.5f) * 0.30f + (R(seed, i + 10) - 0.5f) * 0.15f;
                float h = 0.9f + R(seed, i + 20) * 1.1f;
                float lean = (R(seed, i + 30) - 0.5f) * 0.4f;
                var bot = new Vector2(x, 0.05f);
                var top = new Vector2(x + lean, h);
                b.Seg(bot, top, 0.12f, 0.10f, Rgb(232, 226, 210), 0.3f);
                // Three thin bands at the quarter points of each tube, drawn after the tube so
                // they sit on top of it.
                for (int k = 1; k < 4; k++) // annulations
                    b.Seg(Vector2.Lerp(bot, top, k / 4f) + new Vector2(-0.1f, 0f),
                        Vector2.Lerp(bot, top, k / 4f) + new Vector2(0.1f, 0.02f),
                        0.018f, 0.018f, Rgb(180, 170, 150), 0f);
                // A red plume and a lighter inner disc cap each tube. They are drawn after its
                // bands, and later tubes paint over earlier plumes.
                b.Disc(top + new Vector2(0f, 0.12f), 0.19f, Rgb(212, 34, 48), 0.35f);
                b.Disc(top + new Vector2(0.05f, 0.2f), 0.12f, Rgb(255, 86, 86), 0.3f);
            }
            // Outline runs after every shape, so the ink traces the combined silhouette rather
            // than each part.
            b.Outline(Ink, 1.5f);
            return b.Image(0.5f, 0.04f);
        }

        /// <summary>Glowing sea-fan coral: a bifurcating structure, violet or teal;
        /// branch angles and lengths vary per seed like a real fan skeleton.</summary>
        private static void Branch(ArtCanvas cv, Vector2 a, float ang, float len, float rad,
            int depth, int seed, ref int k, Color stem, Color tip)
        {
            // Each call draws one limb tapering to 78% of its radius. At depth 0 it adds a glowing
            // tip (a halo disc and a white-lightened core) and stops; otherwise it spawns two
            // children. k is passed by ref and advanced on every draw, so each child reads fresh
            // hashes. Depth 3 gives 15 limbs and 8 tips.
            var b = a + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * len;
            cv.Seg(a, b, rad, rad * 0.78f, stem, 0.25f);
            if (depth == 0)
            {
                cv.Disc(b, rad * 1.5f + 0.04f, tip, 0.10f);
                cv.Disc(b, rad * 0.7f, Color.Lerp(tip, Color.white, 0.6f), 0f);
                return;
            }
            for (int s = 0; s < 2; s++)
            {
                // Children spread 0.32–0.64 rad to either side, with 66–82% of the parent's length
                // and 74% of its radius.
                float spread = (s == 0 ? -1f : 1f) * (0.32f + R(seed, k++) * 0.32f);
                Branch(cv, b, ang + spread, len * (0.66f + R(seed, k++) * 0.16f),
                    rad * 0.74f, depth - 1, seed, ref k, stem, tip);
            }
        }

        private static ArtImage GlowCoral(int seed)
        {
            var cv = new ArtCanvas(2.8f, 2.6f, 64f, 0.5f, 0f);
            int k = 0;
            // 40% of seeds by hash give violet stems and tips; the rest use teal stems with the
            // shared Glow tips.
            bool violet = R(seed, 99) < 0.4f;
            var stem = violet ? Rgb(84, 56, 120) : Rgb(48, 90, 116);
            var tip = violet ? Rgb(226, 150, 255) : Glow;
            Branch(cv, new Vector2(0f, 0.05f), Mathf.PI * 0.5f + (R(seed, 1) - 0.5f) * 0.3f,
                0.75f, 0.11f, 3, seed, ref k, stem, tip);
            cv.Outline(Ink, 1.3f);
            return cv.Image(0.5f, 0.04f);
        }

        private static ArtImage SeaPen(int seed)
        {
            var cv = new ArtCanvas(1.6f, 2.6f, 64f, 0.5f, 0f);
            // The stalk is 1.6–2.3 tall and its tip tilts up to ±0.15.
            float h = 1.6f + R(seed, 0) * 0.7f;
            float tilt = (R(seed, 1) - 0.5f) * 0.3f;
            var bot = new Vector2(0f, 0.04f);
            var tip = new Vector2(tilt, h);
            Color stem = Rgb(150, 92, 176), fan = Rgb(196, 140, 226);
            cv.Seg(bot, tip, 0.07f, 0.05f, stem, 0.2f);
            // Polyp pairs run from i = 3 to 13 (t ≈ 0.21–0.93). Their reach follows a sine that is
            // widest mid-stalk. Every third pair (i = 3, 6, 9, 12) gets pink buds at the ends.
            for (int i = 3; i < 14; i++) // leafy polyps along both sides
            {
                float t = i / 14f;
                var p = Vector2.Lerp(bot, tip, t);
                float w = 0.32f * Mathf.Sin(t * Mathf.PI) + 0.06f;
                cv.Seg(p, p + new Vector2(-w, 0.12f), 0.035f, 0.02f, fan, 0f);
                cv.Seg(p, p + new Vector2(w, 0.12f), 0.035f, 0.02f, fan, 0f);
                if (i % 3 == 0) cv.Disc(p + new Vector2(-w, 0.12f), 0.035f, Rgb(255, 200, 255), 0f);
                if (i % 3 == 0) cv.Disc(p + new Vector2(w, 0.12f), 0.035f, Rgb(255, 200, 255), 0f);
            }
            cv.Outline(Ink, 1.2f);
            return cv.Image(0.5f, 0.03f);
        }

        private static ArtImage GlassSponge(int seed)
        {
            var cv = new ArtCanvas(1.8f, 2.8f, 64f, 0.5f, 0f);
            float hgt = 1.8f + R(seed, 0) * 0.7f;
            var pale = Rgb(214, 228, 222);
            // The wall radius is 0.18 at the base and about 0.60 at its widest (y ≈ 0.7 × height),
            // then eases back to about 0.57 near the mouth. The Max with the y terms caps the vase
            // at 0 and at its height.
            cv.Shape(new Vector2(-0.9f, 0f), new Vector2(0.9f, hgt), p =>
            {
                float y = Mathf.Clamp01(p.y / hgt);
                float rad = 0.18f + 0.42f * Mathf.Sin(Mathf.Min(1f, y * 1.15f) * Mathf.PI * 0.62f);
                // vase: a tube wall, a capped mouth
                return Mathf.Max(Mathf.Abs(p.x) - rad, Mathf.Max(-p.y, p.y - hgt));
            }, (p, d) =>
            {
                // lattice of strands
                float a = Mathf.Repeat(p.x * 6f + p.y * 2f, 1f);
                float b = Mathf.Repeat(p.y * 6f - p.x * 2f, 1f);
                float grid = Mathf.Min(Mathf.Min(a, 1f - a), Mathf.Min(b, 1f - b));
                var c = pale;
                c.a = grid < 0.14f || d > -0.07f ? 0.95f : 0.35f;
                return c;
            });
            cv.Outline(Ink, 1.2f);
            return cv.Image(0.5f, 0.03f);
        }

        /// <summary>Bone pile: three knobbed ribs and a skull, facing right.</summary>
        private static ArtImage BonePile(int seed)
        {
            // Each rib is a segment with two knob discs at each end. The ribs' mid heights step up
            // by 0.05, so later ribs sit higher. The skull is drawn last, over any rib near x =
            // 0.55.
            var b = new ArtCanvas(2.6f, 1.4f, 64f, 0.5f, 0f);
            var bone = Rgb(232, 222, 196);
            for (int i = 0; i < 3; i++) // ribs
            {
                float x = (i - 1) * 0.6f + (R(seed, i) - 0.5f) * 0.3f;
                float lean = (R(seed, i + 5) - 0.5f) * 0.9f;
                var d = new Vector2(Mathf.Cos(lean), Mathf.Sin(lean)) * (0.35f + R(seed, i + 9) * 0.2f);
                var m = new Vector2(x, 0.16f + i * 0.05f);
                b.Seg(m - d, m + d, 0.06f, 0.06f, bone, 0.2f);
                b.Disc(m - d + new Vector2(0f, 0.04f), 0.08f, bone, 0.2f);
                b.Disc(m - d - new Vector2(0f, 0.04f), 0.08f, bone, 0.2f);
                b.Disc(m + d + new Vector2(0f, 0.04f), 0.08f, bone, 0.2f);
                b.Disc(m + d - new Vector2(0f, 0.04f), 0.08f, bone, 0.2f);
            }
            // skull nose-down (facing right)
            var head = new Vector2(0.55f, 0.30f);
            b.Disc(head, 0.26f, bone, 0.25f);
            // The snout runs from the skull toward +x, and a dark eye disc sits just above the
            // skull's centre.
            b.Seg(head + new Vector2(0.1f, -0.12f), head + new Vector2(0.48f, -0.18f), 0.08f, 0.04f, bone, 0.2f);
            b.Disc(head + new Vector2(0.06f, 0.05f), 0.09f, Rgb(40, 36, 30), 0f);
            b.Outline(Ink, 1.3f);
            return b.Image(0.5f, 0.08f);
        }

        private static ArtImage Crystal(int seed)
        {
            // violet is picked by a 50% hash. n = 3 to 5 prisms. The lean grows with cx, so outer
            // prisms fan outward. dir is (sin, cos), so a lean of 0 points straight up.
            var b = new ArtCanvas(2f, 2.4f, 64f, 0.5f, 0f);
            bool violet = R(seed, 7) < 0.5f;
            var baseC = violet ? Rgb(150, 96, 230) : Rgb(64, 196, 210);
            int n = 3 + (int)(R(seed, 0) * 3f);
            for (int i = 0; i < n; i++)
            {
                float cx = (i - (n - 1) * 0.5f) * 0.28f;
                float lean = cx * 0.9f + (R(seed, i + 1) - 0.5f) * 0.4f;
                float len = 0.8f + R(seed, i + 11) * 0.9f;
                float half = 0.12f + R(seed, i + 21) * 0.06f;
                Vector2 dir = new Vector2(Mathf.Sin(lean), Mathf.Cos(lean)), nrm = new Vector2(dir.y, -dir.x);
                var root = new Vector2(cx * 0.6f, 0.05f);
                // Each prism's bounding box spans its root and tip x with a 0.3 margin, and
                // vertically from −0.1 to len + 0.2.
                b.Shape(new Vector2(Mathf.Min(root.x, root.x + dir.x * len) - 0.3f, -0.1f),
                    new Vector2(Mathf.Max(root.x, root.x + dir.x * len) + 0.3f, len + 0.2f), p =>
                    {
                        var q = p - root;
                        float s = Vector2.Dot(q, dir), t = Vector2.Dot(q, nrm);
                        // The width is constant, then tapers to a point over the last 1.6 × half.
                        // For example, half = 0.15 and len = 1.2 start the taper at s = 0.96, and
                        // at s = 1.08 wd = 0.075.
                        float wd = s < len - half * 1.6f ? half : half * Mathf.Max(0f, (len - s) / (half * 1.6f));
                        return Mathf.Max(Mathf.Abs(t) - wd, Mathf.Max(-s, s - len));
                    }, (p, d) =>
                    {
                        // The +nrm face is brightened to 125% and the other to 85%. Pixels within
                        // 0.05 of the edge lighten up to 45%, and alpha is 0.92 so overlapping
                        // prisms show through.
                        var c = Vector2.Dot(p - root, nrm) > 0f ? Mul(baseC, 1.25f) : Mul(baseC, 0.85f);
                        c = Color.Lerp(c, Color.white, Smooth(-0.05f, 0f, d) * 0.45f);
                        c.a = 0.92f;
                        return c;
                    });
            }
            b.Outline(Ink, 1.3f);
            return b.Image(0.5f, 0.04f);
        }

        /// <summary>Dripping glow: thin hanging strands strung with glowing beads.</summary>
        private static ArtImage GlowDrip(int seed)
        {
            // The canvas is pivoted at the top, so strands hang into negative y. There are 3–5
            // strands, each dropping 0.8–2.5 units, and each is an 8-point polyline swaying ±0.06.
            var cv = new ArtCanvas(1.8f, 2.8f, 64f, 0.5f, 1f);
            int n = 3 + (int)(R(seed, 0) * 3f);
            for (int c = 0; c < n; c++)
            {
                float col_ = (c - (n - 1) * 0.5f) * 0.28f + (R(seed, c + 3) - 0.5f) * 0.1f;
                float drop = 0.8f + R(seed, c + 13) * 1.7f;
                var pts = new Vector2[8];
                for (int i = 0; i < pts.Length; i++)
                {
                    float t = i / (float)(pts.Length - 1);
                    pts[i] = new Vector2(col_ + Mathf.Sin(t * 3f + c) * 0.06f, -0.02f - t * drop);
                }
                cv.Stroke(pts, 0.025f, 0.015f, Rgb(80, 130, 150, 0.85f), 0f);
                // The bead count is 3 + (int)(drop × 2.5), from 5 at drop 0.8 up to 9. Beads snap
                // to the nearest polyline vertex, and the last bead sits at the strand's end with
                // a larger radius (0.075).
                int beads = 3 + (int)(drop * 2.5f);
                for (int i = 1; i <= beads; i++)
                {
                    float t = i / (float)beads;
                    var p = pts[Mathf.Min(pts.Length - 1, Mathf.RoundToInt(t * (pts.Length - 1)))];
                    float rr = i == beads ? 0.075f : 0.035f + 0.02f * R(seed, c * 20 + i);
                    // A 25%-alpha halo at 2.2 times the bead radius is drawn before the bright
                    // core so the core stays on top.
                    cv.Disc(p, rr * 2.2f, new Color(Glow.r, Glow.g, Glow.b, 0.25f), 0f); // halo
                    cv.Disc(p, rr, Color.Lerp(Glow, Color.white, 0.4f), 0f);
                }
            }
            return cv.Image(0.5f, 1f);
        }

        /// <summary>Ghost wreck lantern: an iron lamp on a chain with a pale flame.</summary>
        private static ArtImage Lantern(int seed)
        {
            // The canvas is pivoted at the top. Four chain discs hang from y = −0.08 down to
            // −0.47, and the box is centred at y = −1.05.
            var cv = new ArtCanvas(1.2f, 2.2f, 64f, 0.5f, 1f);
            var iron = Rgb(40, 44, 40);
            for (int i = 0; i < 4; i++) cv.Disc(new Vector2(0f, -0.08f - i * 0.13f), 0.05f, iron, 0.2f); // chain
            var box = new Vector2(0f, -1.05f);
            // flame glow
            cv.Disc(box, 0.62f, new Color(Ghost.r, Ghost.g, Ghost.b, 0.18f), 0f);
            // flame inside the frame
            cv.Shape(new Vector2(-0.35f, -1.50f), new Vector2(0.35f, -0.6f), p =>
                Mathf.Max(Mathf.Abs(p.x) - (0.24f - (p.y + 1.05f) * 0.08f),
                    Mathf.Abs(p.y + 1.05f) - 0.38f),
                (p, d) => Color.Lerp(Ghost, Color.white,
                    0.35f + 0.30f * Mathf.Clamp01(-(p.y + 1.05f))));
            // frame: top and bottom bars with struts
            cv.Seg(new Vector2(-0.3f, -0.66f), new Vector2(0.3f, -0.66f), 0.06f, 0.06f, iron, 0.2f);
            // The bottom bar and the struts are drawn after the flame, so the iron frame overlaps
            // it.
            cv.Seg(new Vector2(-0.32f, -1.45f), new Vector2(0.32f, -1.45f), 0.07f, 0.07f, iron, 0.2f);
            cv.Seg(new Vector2(0f, -0.66f), new Vector2(0f, -1.45f), 0.03f, 0.03f, iron, 0f);
            cv.Seg(new Vector2(-0.24f, -0.66f), new Vector2(-0.3f, -1.45f), 0.035f, 0.035f, iron, 0f);
            cv.Seg(new Vector2(0.24f, -0.66f), new Vector2(0.3f, -1.45f), 0.035f, 0.035f, iron, 0f);
            // The cap disc sits at y = −0.56 where the chain meets the frame.
            cv.Disc(new Vector2(0f, -0.56f), 0.13f, iron, 0.2f);
            cv.Outline(Ink, 1.2f);
            return cv.Image(0.5f, 1f);
        }

        // ------------------------------------------------------------------ props

        public static ArtImage Prop(PropKind kind, int seed)
        {
            switch (kind)
            {
                case PropKind.Anchor: return Anchor(seed);
                case PropKind.Statue: return Statue(seed);
                case PropKind.Chest: return Chest(seed);
                case PropKind.Helmet: return Helmet(seed);
                case PropKind.Barrel: return Barrel(seed);
                case PropKind.VentMound: return VentMound(seed);
                default: return Cannon(seed);
            }
        }

        /// <summary>An anchor driven into the seabed: corroded shank, stock and ring, and a
        /// curved arm ending in two flukes.</summary>
        private static ArtImage Anchor(int seed)
        {
            // Metal samples rust fbm at a point. Shapes call it per pixel, but Seg and Stroke
            // receive a single colour sampled at head or tail, so the shank, stock and arm are
            // flat while the ring and flukes show rust patches.
            var cv = new ArtCanvas(4.4f, 3.6f, 48f, 0.5f, 0f);
            Color iron = Rgb(78, 66, 60), rust = Rgb(140, 74, 40);
            Color Metal(Vector2 p) => Color.Lerp(iron, rust, Smooth(0.45f, 0.7f, Fbm(p.x * 2f, p.y * 2f, seed, 3)));
            var head = new Vector2(-0.4f, 3.0f);
            var tail = new Vector2(0.3f, 0.55f);
            cv.Seg(head, tail, 0.16f, 0.20f, Metal(head), 0.3f);
            cv.Seg(head + new Vector2(-0.75f, -0.4f), head + new Vector2(0.75f, -0.2f), 0.12f, 0.12f, Metal(head), 0.3f);
            var ring = head + new Vector2(-0.05f, 0.25f);
            // The ring is an annulus of radius 0.26 and thickness 0.12. Its lambda parameter is
            // named _ but is used as the point.
            cv.Shape(ring - Vector2.one * 0.4f, ring + Vector2.one * 0.4f,
                _ => Mathf.Abs((_ - ring).magnitude - 0.26f) - 0.06f, (p, _) => Metal(p));
            // the arm: a gentle arc below the shank
            var arm = new Vector2[9];
            // Nine points on an arc of radius 1.25 centred at (0.35, 1.70), from −2.6 to −0.5 rad,
            // so the arm dips to about y = 0.45 and both ends rise.
            for (int i = 0; i < arm.Length; i++)
            {
                float ang = Mathf.Lerp(-2.6f, -0.5f, i / (float)(arm.Length - 1));
                arm[i] = tail + new Vector2(0.05f, 1.15f) + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 1.25f;
            }
            cv.Stroke(arm, 0.17f, 0.17f, Metal(tail), 0.3f);
            // Each fluke is a diamond |x| + 0.8|y| ≤ 0.36 cut off below q.y = −0.05, leaving only
            // its upper part, placed at the two arm ends.
            foreach (var ep in new[] { arm[0], arm[arm.Length - 1] }) // flukes: little barbs
            {
                var e = ep;
                cv.Shape(e - Vector2.one * 0.5f, e + Vector2.one * 0.5f, p =>
                {   // fluke wedge
                    var q = p - e;
                    return Mathf.Max(Mathf.Abs(q.x) + Mathf.Abs(q.y) * 0.8f - 0.36f, -q.y - 0.05f);
                }, (p, d) => Metal(p));
            }
            cv.Outline(Ink, 1.5f);
            return cv.Image(0.5f, 0.1f);
        }

        /// <summary>An eroded, weed-grown stone statue with glowing eye sockets.</summary>
        private static ArtImage Statue(int seed)
        {
            var cv = new ArtCanvas(3.6f, 4.0f, 48f, 0.5f, 0f);
            var stone = Rgb(124, 136, 128);
            // The Min unites the head ellipse (half-axes √1.5 ≈ 1.22 by √2.4 ≈ 1.55, centred at y
            // = 1.7) with the slab (2.1 wide, 0.84 tall at y = 3.05). The Max with −p.y + 0.05
            // cuts everything below y = 0.05.
            cv.Shape(new Vector2(-1.6f, 0f), new Vector2(1.6f, 3.8f), p =>
            {   // a head ellipse and a slab above it, cut flat at the base
                float head = Mathf.Sqrt(p.x * p.x / 1.5f + (p.y - 1.7f) * (p.y - 1.7f) / 2.4f) - 1f;
                float body = Mathf.Max(Mathf.Abs(p.x) - 1.05f, Mathf.Abs(p.y - 3.05f) - 0.42f);
                return Mathf.Max(Mathf.Min(head * 1.2f, body), -p.y + 0.05f);
            }, (p, _) =>
            {
                // Stone brightness varies by fbm and rises by up to 0.1 toward the top.
                var c = Mul(stone, 0.85f + 0.25f * Fbm(p.x * 1.5f, p.y * 1.5f, seed + 3, 3)
                    + 0.1f * p.y / 3.8f);
                var lich = Fbm(p.x * 0.9f + 2f, p.y * 0.9f, seed + 5, 3);
                c = Color.Lerp(c, Rgb(70, 112, 90), Smooth(0.58f, 0.7f, lich) * 0.6f);    // barnacles and weed
                foreach (float ex in new[] { -0.42f, 0.42f })                             // dark eye sockets
                {
                    // The eye sockets are ellipses at x = ±0.42, y = 2.05, with half-axes √0.06 ≈
                    // 0.245 wide and √0.012 ≈ 0.11 tall. Inside, the colour runs from dark stone
                    // at the rim to a 70% rune glow at the centre.
                    float d = Mathf.Sqrt((p.x - ex) * (p.x - ex) / 0.06f + (p.y - 2.05f) * (p.y - 2.05f) / 0.012f);
                    if (d < 1f) c = Color.Lerp(Rgb(30, 36, 34), Rune, Smooth(0.6f, 0f, d) * 0.7f);
                }
                // The nose ridge widens downward by 0.08 per unit below y = 2. Its +x half is
                // darkened and its −x half lightened.
                if (Mathf.Abs(p.x) < 0.12f + (2.0f - p.y) * 0.08f && p.y > 1.35f && p.y < 1.95f)
                    c = Mul(c, p.x > 0f ? 0.8f : 1.1f);                                   // nose ridge shading
                if (Mathf.Abs(p.y - 1.05f) < 0.05f && Mathf.Abs(p.x) < 0.38f)
                    c = Rgb(44, 50, 48);                                                  // mouth line
                if (Mathf.Abs(p.y - 3.05f) < 0.43f && Mathf.Repeat(p.x * 2.5f, 1f) < 0.12f)
                    c = Mul(c, 0.75f);                                                    // grooves in the upper slab
                return c;
            });
            cv.Outline(Ink, 1.5f);
            return cv.Image(0.5f, 0.12f);
        }

        /// <summary>A gilded chest, lid split open over a hoard the sea has not taken.</summary>
        private static ArtImage Chest(int seed)
        {
            // The body box spans x ±1 and y 0.02–0.92, with wood grain from a noise-bent sine and
            // gilt straps at |x| = 0.6.
            var cv = new ArtCanvas(2.8f, 2.2f, 56f, 0.5f, 0f);
            var wood = Rgb(108, 66, 38);
            var band = Rgb(170, 140, 60);
            var coin = Rgb(255, 214, 90);
            cv.Shape(new Vector2(-1.1f, 0f), new Vector2(1.1f, 0.95f),
                p => Mathf.Max(Mathf.Abs(p.x) - 1.0f, Mathf.Abs(p.y - 0.47f) - 0.45f),
                (p, _) =>
                {
                    var c = Mul(wood, 0.9f + 0.15f * Mathf.Sin(p.y * 22f + Noise(p.x * 3f, p.y, seed) * 4f));
                    if (Mathf.Abs(Mathf.Abs(p.x) - 0.6f) < 0.08f) c = band;  // straps
                    return c;
                });
            // lid flung open at the back: a quad rotated ~32deg about the back hinge
            var hinge = new Vector2(-1.0f, 0.95f);
            const float lid = 0.55f;
            // The lid is a 2 × 0.4 box in a frame rotated 0.55 rad (about 31.5°) about the back
            // top corner (−1, 0.95). Its far end reaches about (0.71, 2.0), inside the 2.10 bound.
            var dir = new Vector2(Mathf.Cos(lid), Mathf.Sin(lid));
            var nrm = new Vector2(-dir.y, dir.x);
            cv.Shape(new Vector2(-1.2f, 0.80f), new Vector2(1.2f, 2.10f), p =>
            {
                var q = p - hinge;
                float s = Vector2.Dot(q, dir), t = Vector2.Dot(q, nrm);
                return Mathf.Max(Mathf.Abs(s - 1.0f) - 1.0f, Mathf.Abs(t - 0.20f) - 0.20f);
            }, (_, c) => Mul(wood, 0.8f)); // inside of the lid, shadowed
            // the spilled hoard over the lip
            for (int i = 0; i < 9; i++)
            {
                var p = new Vector2(-0.75f + i * 0.19f, 0.98f + 0.08f * Mathf.Sin(i * 2.3f));
                cv.Disc(p, 0.12f, coin, 0.4f);
            }
            cv.Disc(new Vector2(0.2f, 1.12f), 0.07f, Color.white, 0f);
            cv.Outline(Ink, 1.5f);
            return cv.Image(0.5f, 0.08f);
        }

        /// <summary>A brass diving helmet: a weed-stained dome on a neck ring, with a round
        /// faceplate and a small side port.</summary>
        private static ArtImage Helmet(int seed)
        {
            // The dome is a circle of radius 0.95 at (0, 1.05), joined by a Min to a neck band 2
            // wide and 0.36 tall at the bottom.
            var cv = new ArtCanvas(2.4f, 2.4f, 56f, 0.5f, 0f);
            var brass = Rgb(196, 150, 70);
            var dark = Rgb(110, 80, 34);
            var at = new Vector2(0f, 1.05f);
            cv.Shape(new Vector2(-1.1f, 0f), new Vector2(1.1f, 2.2f), p =>
            {   // dome joined to a neck ring
                float dome = (p - at).magnitude - 0.95f;
                float neck = Mathf.Max(Mathf.Abs(p.x) - 1.0f, Mathf.Abs(p.y - 0.18f) - 0.18f);
                return Mathf.Min(dome, neck);
            }, (p, _) =>
            {
                // Shading brightens up and toward −x from the dome's centre. Weed patches are
                // blended in where the fbm passes 0.6.
                var c = Color.Lerp(dark, brass, Mathf.Clamp01(0.6f + (p - at).y * 0.4f - (p - at).x * 0.2f));
                var lich = Fbm(p.x * 2f, p.y * 2f, seed + 9, 3);
                return Color.Lerp(c, Rgb(70, 120, 96), Smooth(0.6f, 0.75f, lich) * 0.6f);
            });
            // the faceplate and the side port
            cv.Disc(at + new Vector2(0.15f, 0.05f), 0.42f, Rgb(90, 70, 30), 0.2f);
            cv.Disc(at + new Vector2(0.15f, 0.05f), 0.33f, Rgb(20, 40, 50), 0f);      // glass: a dark look-in
            cv.Disc(at + new Vector2(0.05f, 0.15f), 0.10f, Rgb(160, 210, 220), 0f);   // lit corner of the pane
            cv.Disc(at + new Vector2(-0.68f, 0.10f), 0.2f, Rgb(90, 70, 30), 0.2f);    // side port
            cv.Disc(at + new Vector2(-0.68f, 0.10f), 0.13f, Rgb(20, 40, 50), 0f);
            cv.Outline(Ink, 1.5f);
            return cv.Image(0.5f, 0.06f);
        }

        /// <summary>An oak barrel on its side, iron-banded, its end showing.</summary>
        private static ArtImage Barrel(int seed)
        {
            var cv = new ArtCanvas(2.4f, 1.6f, 56f, 0.5f, 0f);
            var wood = Rgb(120, 78, 44);
            var iron = Rgb(70, 66, 62);
            cv.Shape(new Vector2(-1.1f, 0f), new Vector2(1.1f, 1.5f), p =>
            {   // staves taper toward the ends
                // halfH is 0.62 at the middle and 0.50 at x = ±1, so the barrel bulges at its
                // centre.
                float halfH = 0.62f - 0.12f * (p.x / 1f) * (p.x / 1f);
                return Mathf.Max(Mathf.Abs(p.x) - 1f, Mathf.Abs(p.y - 0.66f) - halfH);
            }, (p, _) =>
            {
                var c = Mul(wood, 0.88f + 0.18f * Mathf.Clamp01((p.y - 0.2f) / 0.9f));   // lit crown of staves
                // Stave seams every 0.2 units of height and iron bands at |x| = 0.62 override the
                // wood shading.
                if (Mathf.Repeat(p.y * 5f, 1f) < 0.08f) c = Mul(c, 0.7f); // stave seams
                if (Mathf.Abs(Mathf.Abs(p.x) - 0.62f) < 0.07f) c = iron;    // iron bands
                return c;
            });
            // the barrel's end
            cv.Disc(new Vector2(1f, 0.66f), 0.5f, Mul(wood, 0.75f), 0.1f);
            cv.Disc(new Vector2(1f, 0.66f), 0.36f, Mul(wood, 0.6f), 0f);
            cv.Outline(Ink, 1.4f);
            return cv.Image(0.5f, 0.12f);
        }

        /// <summary>A vent mound: a wavy dome of glowing mineral crust.</summary>
        private static ArtImage VentMound(int seed)
        {
            var cv = new ArtCanvas(5f, 2.8f, 40f, 0.5f, 0f);
            // An ellipse with half-axes 2.3 × 2.4 and a rim wobbling up to ±0.14, its distance
            // scaled by 1.6 before Shape uses it.
            cv.Shape(new Vector2(-2.5f, 0f), new Vector2(2.5f, 2.7f), p =>
            {
                float e = p.x / 2.3f, a = p.y / 2.4f;
                float wav = 0.08f * Mathf.Sin(p.x * 5f + seed) + 0.06f * Mathf.Sin(p.x * 11f);
                return (Mathf.Sqrt(e * e + a * a) - 1f - wav) * 1.6f;
            }, (p, d) =>
            {
                // Reuses VentInterior with local y = p.y − 1.6, h = 1.4 and r = 0.5, so hot =
                // Smooth(−0.6, 1, (p.y − 1.6) / 1.9). At p.y = 0 that is about −0.84, which gives
                // hot = 0, so the base stays cool and the seams glow toward the top.
                var rock = VentInterior(p.x * 0.8f, p.y - 1.6f, 1.4f, 0.5f, seed + 3);
                return Mul(rock, 0.85f + 0.2f * Mathf.Clamp01(p.y / 2.4f));
            });
            cv.Outline(Ink, 1.5f);
            return cv.Image(0.5f, 0.25f);
        }

        /// <summary>A buried cannon: iron barrel lying in the sand with a breech ring, a
        /// strut and a patch of rust.</summary>
        private static ArtImage Cannon(int seed)
        {
            // The barrel runs from muzzle to breech with radii 0.42 and 0.30 at its two ends. The
            // ring, the dark bore disc and the muzzle disc are drawn over it in that order.
            var cv = new ArtCanvas(3.6f, 1.4f, 48f, 0.5f, 0f);
            var iron = Rgb(60, 62, 64);
            Vector2 muzzle = new Vector2(-1.3f, 0.55f), breech = new Vector2(1.5f, 0.5f);
            cv.Seg(muzzle, breech, 0.42f, 0.30f, iron, 0.35f);              // barrel
            cv.Seg(breech - new Vector2(0.12f, 0f), breech + new Vector2(0.06f, 0f),
                0.38f, 0.38f, Mul(iron, 1.1f), 0.3f);                       // breech ring
            cv.Disc(breech + new Vector2(0.08f, 0f), 0.17f, Rgb(16, 16, 18), 0f);   // bore
            cv.Disc(muzzle - new Vector2(0.3f, 0f), 0.22f, iron, 0.3f);     // muzzle end
            // a light upright strut
            cv.Seg(new Vector2(-0.6f, 0.95f), new Vector2(-0.6f, 0.15f), 0.07f, 0.07f,
                Mul(iron, 1.2f), 0f);
            // a rust patch on the barrel's top side
            var rust = Rgb(140, 72, 36);
            // The rust patch is 60% opaque, so the barrel shows through it.
            cv.Disc(new Vector2(0.2f, 0.75f), 0.18f, new Color(rust.r, rust.g, rust.b, 0.6f), 0f);
            cv.Outline(Ink, 1.4f);
            return cv.Image(0.5f, 0.10f);
        }

        /// <summary>A horned sea mine: rusting iron sphere lit from the upper left, seven
        /// horns and a red lamp on top.</summary>
        public static ArtImage Mine(int seed)
        {
            // The horns are drawn first: each runs from radius 0.95 to 1.52, and the 1.12 shell
            // later covers their inner 0.17. With the first angle at π/2, one horn points straight
            // up; the lamp discs drawn last sit on its base.
            var cv = new ArtCanvas(3.6f, 3.6f, 48f, 0.5f, 0.5f);
            var iron = Rgb(58, 62, 68);
            // horns before the shell (shell paints over their sockets)
            var verdigris = Rgb(150, 150, 146);
            for (int i = 0; i < 7; i++)
            {
                float ang = Mathf.PI * 0.5f + i * Mathf.PI * 2f / 7f;
                var d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                cv.Seg(d * 0.95f, d * 1.52f, 0.14f, 0.10f, verdigris, 0.3f);
                cv.Disc(d * 1.52f, 0.11f, Rgb(70, 66, 62), 0.2f);
            }
            // the shell: iron sphere lit from the upper left, with a patchy rust creep
            cv.Shape(new Vector2(-1.2f, -1.2f), new Vector2(1.2f, 1.2f),
                p => p.magnitude - 1.12f, (p, _) =>
            {
                // domed lightens toward +y and −x. A specular spot of radius 0.32 at (−0.38, 0.45)
                // is added with squared falloff, at most 50% white.
                float domed = Mathf.Clamp01(0.55f + (p.y * 0.55f - p.x * 0.35f) / 1.12f);
                var c = Color.Lerp(Mul(iron, 0.55f), Mul(iron, 1.45f), domed);
                var rust = Fbm(p.x * 1.6f, p.y * 1.6f, seed + 3, 4);
                c = Color.Lerp(c, Rgb(146, 74, 38), Smooth(0.52f, 0.72f, rust) * 0.75f);
                // The seam band |y + 0.1| < 0.1 is darkened to 70%, and crimp marks 0.05 wide
                // repeat every 0.25 units along it.
                if (Mathf.Abs(p.y + 0.1f) < 0.1f)            // crimped seam around the shell
                    c = Color.Lerp(Mul(c, 0.7f), Rgb(110, 110, 104), Mathf.Repeat(p.x * 4f, 1f) < 0.2f ? 0.6f : 0f);
                float hot = Mathf.Clamp01(1f - (p - new Vector2(-0.38f, 0.45f)).magnitude / 0.32f);
                return Color.Lerp(c, Color.white, hot * hot * 0.5f);
            });
            cv.Disc(new Vector2(0f, 1.0f), 0.2f, Rgb(40, 38, 36), 0.2f);  // lamp bezel
            cv.Disc(new Vector2(0f, 1.04f), 0.12f, Rgb(120, 20, 20), 0.2f);
            cv.Outline(Ink, 2f);
            return cv.Image(0.5f, 0.5f);
        }

        /// <summary>A single chain link (32×56 px at 64 px/u).</summary>
        public static ArtImage ChainTile()
        {
            // The tile is 32 × 56 px at 64 px/u, i.e. 0.5 × 0.875 units. fx is centred
            // horizontally and fy counts up from row 0.
            int w = 32, h = 56;
            var img = new ArtImage(w, h, 64f);
            float ux = w / 64f, vy = h / 64f;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float fx = (x + 0.5f) / 64f - ux * 0.5f, fy = (y + 0.5f) / 64f;
                // The oval band follows an ellipse with half-axes √0.0289 = 0.17 and √0.0676 =
                // 0.26, centred at fy = 0.2625. The rod is a bar of half-width 0.045 spanning fy
                // 0.5–0.9, which reaches the tile's top edge.
                float lateral = fx * fx / 0.0289f + (fy - vy * 0.3f) * (fy - vy * 0.3f) / 0.0676f;
                float ring = Mathf.Abs(Mathf.Sqrt(lateral) - 1f) * 0.2f;       // oval band
                float rod = Mathf.Max(Mathf.Abs(fx) - 0.045f, Mathf.Abs(fy - vy * 0.8f) - 0.2f);
                float d = Mathf.Min(ring - 0.045f, rod);
                // alpha = 0.5 − d × 64 gives a one-pixel soft edge at 64 px/u, and pixels at zero
                // alpha are skipped.
                float a = Mathf.Clamp01(0.5f - d * 64f);
                if (a <= 0f) continue;
                // Shading goes from dark at the right to lighter at the left.
                float shade = Mathf.Clamp01(0.5f - fx * 3f);                   // lit from the left
                var col = Color.Lerp(Rgb(40, 38, 36), Rgb(118, 100, 88), shade);
                col.a = a;
                img.Px[y * w + x] = col;
            }
            return img;
        }

        /// <summary>A concrete sinker with a carry ring.</summary>
        public static ArtImage Sinker(int seed)
        {
            var cv = new ArtCanvas(1.8f, 1.2f, 48f, 0.5f, 0f);
            // The block narrows from a half-width of 0.7 at y = 0 to about 0.62 at its top (y =
            // 0.70). The carry ring is an annulus of radius 0.14 at y = 0.86.
            cv.Shape(new Vector2(-0.8f, 0f), new Vector2(0.8f, 0.8f), p =>
                Mathf.Max(Mathf.Abs(p.x) - 0.7f + p.y * 0.12f, Mathf.Abs(p.y - 0.36f) - 0.34f),
                (p, _) => Mul(Rgb(96, 98, 96), 0.85f + 0.25f * Fbm(p.x * 3f, p.y * 3f, seed, 3)));
            var ring = new Vector2(0f, 0.86f);       // the carry ring on top
            cv.Shape(ring - Vector2.one * 0.25f, ring + Vector2.one * 0.25f,
                p => Mathf.Abs((p - ring).magnitude - 0.14f) - 0.045f, (p, _) => Rgb(70, 60, 54));
            cv.Outline(Ink, 1.4f);
            return cv.Image(0.5f, 0.1f);
        }

        /// <summary>Backdrop silhouette in white: leaning spires, arches and mounds along
        /// the base.</summary>
        public static ArtImage Spires(int seed, float widthU, float heightU, float ppu)
        {
            var cv = new ArtCanvas(widthU, heightU, ppu, 0.5f, 0f);
            var white = Color.white;
            float half = widthU * 0.5f;
            // n = round(widthU / 9), so widthU = 90 gives 10 spires. Below 4.5, n is 0 and neither
            // the spire loop nor the mound loop runs, leaving only the arch.
            int n = Mathf.RoundToInt(widthU / 9f);
            for (int i = 0; i < n; i++)
            {
                // Each spire sits at a random position inside its own slot of width widthU / n.
                // Its height is 0.35–0.95 of heightU, its base half-width is 1.5–4, and it leans
                // by up to 0.125 units per unit of height.
                float x = -half + (i + R(seed, i)) * (widthU / n);
                float hgt = heightU * (0.35f + R(seed, i + 100) * 0.6f);
                float w0 = 1.5f + R(seed, i + 200) * 2.5f;
                float lean = (R(seed, i + 300) - 0.5f) * 0.25f;
                cv.Shape(new Vector2(x - w0 - 2f, 0f), new Vector2(x + w0 + 2f, hgt), p =>
                {
                    float u = Mathf.Clamp01(p.y / hgt);
                    float cx = x + lean * p.y + Mathf.Sin(p.y * 0.7f + i) * 0.4f;
                    // The half-width shrinks toward about 0.15 near the top, with a ripple that
                    // fades with height. For example, at the base it is w0 + 0.15 + 0.25 × sin(i ×
                    // 3).
                    float rr = w0 * (1f - u) * (1f - u * 0.2f) + 0.15f
                        + 0.25f * Mathf.Sin(p.y * 2.3f + i * 3f) * (1f - u);
                    return Mathf.Abs(p.x - cx) - rr;
                }, (p, _) => white);
            }
            // There is at least one arch, and one per 40 units of width. Each is an elliptical
            // band with rx 5–8 and ry 0.4–0.7 of heightU, about 1.8 units thick, and only its
            // upper half falls inside the y ≥ 0 bounds.
            int arches = Mathf.Max(1, Mathf.RoundToInt(widthU / 40f));
            for (int i = 0; i < arches; i++)
            {
                float cx = -half + (i + 0.3f + R(seed, i + 500) * 0.4f) * (widthU / arches);
                float rx = 5f + R(seed, i + 600) * 3f;
                float ry = heightU * (0.4f + R(seed, i + 700) * 0.3f);
                cv.Shape(new Vector2(cx - rx - 2f, 0f), new Vector2(cx + rx + 2f, ry + 2f),
                    p => { float a = (p.x - cx) / rx, b = p.y / ry;
                           return Mathf.Abs(Mathf.Sqrt(a * a + b * b) - 1f) * Mathf.Min(rx, ry) - 0.9f; },
                    (p, _) => white);
            }
            for (int i = 0; i < n * 2; i++) // mounds along the base
            {
                // 2n mounds of radius 1.2–3.7 are centred on the base line, so only their upper
                // halves are visible.
                float x = -half + R(seed, i + 800) * widthU;
                float rr = 1.2f + R(seed, i + 900) * 2.5f;
                cv.Disc(new Vector2(x, 0f), rr, white, 0f);
            }
            return cv.Image(0.5f, 0f);
        }

        /// <summary>Soft white puff (64×64).</summary>
        public static ArtImage Puff(int seed)
        {
            // The image is 64 × 64 px at 32 px/u, i.e. 2 × 2 units, with px and py running from −1
            // to 1.
            var img = new ArtImage(64, 64, 32f);
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float px = (x + 0.5f) / 64f * 2f - 1f, py = (y + 0.5f) / 64f * 2f - 1f;
                float r = Mathf.Sqrt(px * px + py * py);
                float nz = Fbm(px * 2.2f + 5f, py * 2.2f + 5f, seed, 3);
                // The radial falloff is shifted by noise, then smoothstepped. For example, r = 0
                // with nz = 0.5 gives alpha 1, while r = 0.8 with nz = 0.5 gives 0.07, which
                // smoothsteps to about 0.014.
                float a = Mathf.Clamp01((1f - r) * 1.6f - 0.25f + (nz - 0.5f) * 0.9f);
                a = a * a * (3f - 2f * a);
                // The byte cast truncates, so alpha 1 maps to 255 and anything below 1/255 to 0.
                img.Px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
            return img;
        }

        /// <summary>Glowing eye: an almond with a hot centre and soft green halo.</summary>
        public static ArtImage GlowEye()
        {
            var img = new ArtImage(64, 40, 64f);
            for (int y = 0; y < 40; y++)
            for (int x = 0; x < 64; x++)
            {
                float px = (x + 0.5f) / 64f * 2f - 1f, py = (y + 0.5f) / 40f * 2f - 1f;
                // The almond is inside where |py| < 0.95 × (1 − px²). Outside it, alpha is an
                // elliptical halo of at most 0.35 that uses the same colour.
                float dd = Mathf.Abs(py) - (1f - px * px) * 0.95f; // almond
                float halo = Mathf.Clamp01(1f - Mathf.Sqrt(px * px * 0.6f + py * py * 0.9f)) * 0.35f;
                float a = dd < 0f ? 1f : halo;
                // The colour goes from warm white at the centre to green toward the left and right
                // tips. The pupil slit |px| < 0.13 × (1 − py²) is painted near-black.
                Color c = Color.Lerp(Rgb(210, 255, 140), Rgb(255, 255, 220), Mathf.Clamp01(1f - Mathf.Abs(px) * 1.4f));
                if (dd < 0f && Mathf.Abs(px) < 0.13f * (1f - py * py)) c = Rgb(20, 30, 10); // pupil slit
                img.Px[y * 64 + x] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f),
                    (byte)(Mathf.Clamp01(a) * 255f));
            }
            return img;
        }

        /// <summary>Kraken eye: amber almond iris with a dark slit, dark rim and a glint,
        /// inside a ringed purple halo.</summary>
        public static ArtImage KrakenEye()
        {
            // The image is 320 × 200 px at 32 px/u, i.e. 10 × 6.25 units, with u and v running
            // from −1 to 1.
            var img = new ArtImage(320, 200, 32f);
            for (int y = 0; y < 200; y++)
            for (int x = 0; x < 320; x++)
            {
                float u = (x + 0.5f) / 320f * 2f - 1f, v = (y + 0.5f) / 200f * 2f - 1f;
                float dd = Mathf.Sqrt(u * u + v * v * 1.2f);
                // The iris is inside where |v| < 0.82 × (1 − u²). Inside, it grades from amber to
                // orange outward, with angular noise streaks, the slit, a dark rim in the last
                // 0.08 before the edge, and a glint at (−0.25, 0.3).
                float outside = Mathf.Abs(v) - (1f - u * u) * 0.82f;
                Color c; float a;
                if (outside < 0f)
                {
                    float f = Mathf.Sqrt(u * u * 1.6f + v * v * 2.2f);
                    c = Color.Lerp(Rgb(255, 196, 60), Rgb(200, 80, 20), Smooth(0.15f, 0.75f, f));
                    float ang = Mathf.Atan2(v, u);
                    c = AquaArt.Mul(c, 0.85f + 0.2f * Noise(ang * 9f, f * 6f, 77));
                    // slit
                    if (Mathf.Abs(v) < 0.11f * (1f - Mathf.Pow(Mathf.Abs(u) / 0.7f, 2f)) && Mathf.Abs(u) < 0.7f)
                        c = Rgb(8, 6, 4);
                    // dark rim
                    float rut = Smooth(-0.08f, 0f, outside);
                    c = Color.Lerp(c, Rgb(60, 20, 30), rut * 0.8f);
                    // glinting highlight
                    float hl = Mathf.Clamp01(1f - Mathf.Sqrt((u + 0.25f) * (u + 0.25f) * 6f + (v - 0.3f) * (v - 0.3f) * 30f));
                    c = Color.Lerp(c, Color.white, hl * 0.7f);
                    a = 1f;
                }
                else
                {
                    // Outside the iris, rings come from sin(dd × 26) bent by noise. Alpha is full
                    // out to dd = 0.6 and fades to 0 at dd = 1, so the corners are clear.
                    float halo = Mathf.Sin(dd * 26f + Noise(u * 4f, v * 4f, 79) * 6f);
                    c = AquaArt.Mul(Rgb(54, 22, 48), 0.8f + 0.25f * halo);
                    a = Mathf.Clamp01((1f - dd) * 2.5f);
                }
                img.Px[y * 320 + x] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f),
                    (byte)(Mathf.Clamp01(a) * 255f));
            }
            return img;
        }

        /// <summary>Gradient vignette used by the deep backdrop.</summary>
        public static ArtImage DeepVignette()
        {
            // The image is 256 × 144 px at 16 px/u, i.e. 16 × 9 units.
            var img = new ArtImage(256, 144, 16f);
            for (int y = 0; y < 144; y++)
            for (int x = 0; x < 256; x++)
            {
                float u = (x + 0.5f) / 256f * 2f - 1f, v = (y + 0.5f) / 144f * 2f - 1f;
                // Alpha is 0 inside the ellipse value 0.38, reaches 1 at 1.18, is smoothstepped,
                // and is capped at 93% when written. For example, the centre is clear, while the
                // corner (value ≈ 1.34) is 237 of 255.
                float a = Mathf.Clamp01((Mathf.Sqrt(u * u * 0.75f + v * v * 1.05f) - 0.38f) / 0.8f);
                a = a * a * (3f - 2f * a);
                // The tint goes from nearly black on row 0 (the bottom, as row order runs in
                // SandChunk) to a dark blue on the top row.
                Color c = Color.Lerp(new Color(0f, 0.02f, 0.05f), new Color(0.02f, 0.08f, 0.14f),
                    Mathf.Clamp01(v * 0.5f + 0.5f));
                img.Px[y * 256 + x] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f),
                    (byte)(c.b * 255f), (byte)(a * 0.93f * 255f));
            }
            return img;
        }

        // palette
        internal static readonly Color Glow = Rgb(120, 246, 255);
        /// <summary>
        /// Shared palette. Glow, Ember, Rune, Ghost and WarmLight are internal so painters in other
        /// classes can use them. Ink is the outline colour for every Outline call in this class
        /// except Shard's.
        /// </summary>
        internal static readonly Color Ember = Rgb(255, 128, 44);
        internal static readonly Color Rune = Rgb(96, 236, 220);
        internal static readonly Color Ghost = Rgb(150, 255, 176);
        internal static readonly Color WarmLight = Rgb(255, 214, 128);
        private static readonly Color Ink = Rgb(10, 14, 20);
    }
}
