/*
 * Builds the fixed layouts of the deep-sea maps: a sand floor cut into rounded blocks, hand-placed
 * rocks, wrecks and ruins, mines, vents, props, spawn points and a whale skeleton traced along a
 * curve. Short factory helpers turn terse arguments into blocks, mines, props and points, and
 * WithFloor, WithSpan and Concat put the sand blocks ahead of each map's own blocks. Everything is
 * computed once when Maps is initialized, from constants alone, so the helpers share no mutable
 * state and their call order does not matter. Sand spans x from -112 to 112, with its top at y
 * -17.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Maps is a static readonly field, so it is filled during type initialization; every helper it
    /// calls reads only const fields, which are compile-time values, so field declaration order
    /// cannot leave a helper seeing an unset value.
    /// </summary>
    internal static class DeepMapData
    {
        /// <summary>
        /// Surface level copied into every map below; each one uses this same value of 60.
        /// </summary>
        public const float Surface = 60f;

        /// <summary>
        /// Top of the sand in world y; SandFloor and WithSpan build up to this height, and M uses
        /// it as the default mine anchor.
        /// </summary>
        public const float SandTop = -17f;
        /// <summary>
        /// Target block width: the full floor is 224 wide (-112 to 112), and 224 / 7 gives exactly
        /// 32 blocks, the value of SandChunks.
        /// </summary>
        public const float SandPitch = 7f;
        /// <summary>
        /// Space left between neighbouring sand blocks; SandSpan takes half of it off each side of
        /// a block.
        /// </summary>
        public const float SandGap = 0.06f;
        /// <summary>
        /// Corner radius of each sand block; SandSpan subtracts it from both the half width and the
        /// half height so the rounding does not push a block past its slot or above its top.
        /// </summary>
        public const float SandR = 0.25f;
        /// <summary>
        /// Equals the half height SandSpan derives for the default top: (-17 - -28.2) / 2 = 5.6.
        /// </summary>
        public const float SandDepth = 5.6f;
        public const int SandChunks = 32;
        /// <summary>
        /// The sand edge lies 14.4 units beyond this value on each side.
        /// </summary>
        public const float CameraEdge = 97.6f;
        /// <summary>
        /// Outer x limit of the floor; SandSpan snaps span ends lying past ±69 out to this value.
        /// </summary>
        public const float SandEdge = 112f;
        /// <summary>
        /// Common bottom of every sand block whatever its top, so a higher top gives a taller block
        /// rather than a raised one.
        /// </summary>
        public const float SandBottom = -28.2f;

        /// <summary>
        /// Short aliases keep the map tables compact; Ghost names GhostWreck.
        /// </summary>
        private const AquaStyle Abyss = AquaStyle.Abyss;
        private const AquaStyle Bone = AquaStyle.Bone;
        private const AquaStyle Rust = AquaStyle.Rust;
        private const AquaStyle Metal = AquaStyle.Metal;
        private const AquaStyle Ruins = AquaStyle.Ruins;
        private const AquaStyle Vent = AquaStyle.Vent;
        private const AquaStyle Tentacle = AquaStyle.Tentacle;
        private const AquaStyle Ghost = AquaStyle.GhostWreck;

        /// <summary>
        /// Splits the stretch from x0 to x1 into equal DeepSand blocks whose tops sit at top and
        /// whose bottoms sit at SandBottom. The count comes from rounding the length to a whole
        /// number of SandPitch steps, then the pitch is recomputed so the blocks fill the stretch
        /// exactly; blocks are returned left to right.
        /// </summary>
        public static AquaBlock[] SandSpan(float x0, float x1, float top)
        {
            // A start at or left of -69 is pushed out to -SandEdge, and an end at or right of 69
            // to SandEdge, so a span meant to reach a side always runs past CameraEdge;
            // WithSpan(-58, 58) in the dark abyss map stays inside this threshold and is used as
            // given.
            if (x0 <= -69f) x0 = -SandEdge;
            if (x1 >= 69f) x1 = SandEdge;
            // Example: for -58..58 the length is 116, and 116 / 7 = 16.57 rounds to 17 blocks; the
            // Max keeps at least one block, so a 3-unit span (0.43 rounds to 0) still gets one.
            int count = Mathf.Max(1, Mathf.RoundToInt((x1 - x0) / SandPitch));
            // Recomputing the pitch makes count blocks cover exactly x0..x1: 116 / 17 ≈ 6.82 in
            // the example above, against 7 for the full floor.
            float pitch = (x1 - x0) / count;
            // Half the distance from top down to SandBottom; for SandTop this is 5.6, and each
            // block center lands at top - halfHeight = -22.6.
            float halfHeight = (top - SandBottom) * 0.5f;
            // Chosen so halfWidth + SandR + SandGap / 2 equals half the pitch: with pitch 7 this
            // is 3.5 - 0.03 - 0.25 = 3.22, leaving 0.06 between rounded neighbours.
            float halfWidth = pitch * 0.5f - SandGap * 0.5f - SandR;
            var blocks = new AquaBlock[count];
            for (int i = 0; i < count; i++)
            {
                // Centers sit in the middle of each slot, x0 + pitch * (i + 0.5); the half height
                // passed on is halfHeight - SandR, so adding back the SandR corner radius brings
                // the block's top to exactly top.
                blocks[i] = new AquaBlock(AquaStyle.DeepSand, x0 + pitch * (i + 0.5f),
                    top - halfHeight, halfWidth, halfHeight - SandR, SandR, 0f);
            }
            return blocks;
        }

        /// <summary>
        /// Full-width floor from -112 to 112 at SandTop: 32 blocks of pitch 7 and half width 3.22.
        /// </summary>
        public static AquaBlock[] SandFloor()
        {
            return SandSpan(-SandEdge, SandEdge, SandTop);
        }

        /// <summary>
        /// Returns a new array holding first followed by second; neither input is changed.
        /// </summary>
        private static AquaBlock[] Concat(AquaBlock[] first, List<AquaBlock> second)
        {
            var list = new List<AquaBlock>(first);
            list.AddRange(second);
            return list.ToArray();
        }

        /// <summary>
        /// Prepends a full SandFloor to the given blocks, so the floor blocks always come first in
        /// a map's array and the map's own blocks follow in the order written.
        /// </summary>
        private static AquaBlock[] WithFloor(params AquaBlock[] blocks)
        {
            var list = new List<AquaBlock>(SandFloor());
            list.AddRange(blocks);
            return list.ToArray();
        }

        /// <summary>
        /// Like WithFloor, but with sand only from x0 to x1, still at SandTop; ends past ±69 are
        /// widened to the full edge by SandSpan.
        /// </summary>
        private static AquaBlock[] WithSpan(float x0, float x1, params AquaBlock[] blocks)
        {
            var list = new List<AquaBlock>(SandSpan(x0, x1, SandTop));
            list.AddRange(blocks);
            return list.ToArray();
        }

        /// <summary>
        /// Makes a block whose second extent is fixed at 0.01, so halfLen and the radius r alone
        /// give it its size; rot is in degrees, as Whale passes angles through Rad2Deg.
        /// </summary>
        private static AquaBlock Cap(AquaStyle s, float x, float y, float halfLen, float r, float rot = 0f)
        {
            return new AquaBlock(s, x, y, halfLen, 0.01f, r, rot);
        }

        /// <summary>
        /// Parabola for the whale's backbone height: it peaks at y -5 when x is 4 and falls away on
        /// both sides; at x 15.6 it is -5 - 0.0062 * 11.6² ≈ -5.83.
        /// </summary>
        private static float Spine(float x)
        {
            return -5f - 0.0062f * (x - 4f) * (x - 4f);
        }

        /// <summary>
        /// Builds the whale skeleton as one list: vertebrae along Spine tagged part 1, seven ribs
        /// tagged part 2, then single bones tagged 3 to 7. The whale_fall map appends this list
        /// after its floor and rocks through Concat.
        /// </summary>
        private static List<AquaBlock> Whale()
        {
            var blocks = new List<AquaBlock>();
            float x = 15.6f;
            // Walks from the head at x 15.6 toward the tail and stops once x reaches -37 or below,
            // the point where scale has shrunk to its minimum.
            while (x > -37f)
            {
                // Scale stays 1 while x ≥ -4, then falls linearly to 0.42 at x -37; at x -20.5 the
                // fraction is 16.5 / 33 = 0.5, so scale is 0.71.
                float scale = Mathf.Lerp(1f, 0.42f, Mathf.Clamp01((-x - 4f) / 33f));
                // -0.0124 * (x - 4) is the slope of Spine, so each vertebra tilts along the
                // backbone's tangent; at x 15.6 the slope is -0.144, about -8.2 degrees.
                float angle = Mathf.Atan(-0.0124f * (x - 4f)) * Mathf.Rad2Deg;
                blocks.Add(Box(Bone, x, Spine(x), 1.02f * scale, 0.5f * scale, 0.4f * scale, angle).WithPart(1));
                // The step shrinks with scale, keeping smaller vertebrae closer together: 3.16 at
                // full scale, about 2.34 at scale 0.71.
                x -= 2.84f * scale + 0.32f;
            }
            // Seven ribs from x 13.6 down to -6.2, 3.3 apart, each hanging from 1.5 below the
            // spine to a bottom that rises 0.28 per rib from -14.9.
            for (int i = 0; i < 7; i++)
            {
                float ribX = 13.6f - i * 3.3f;
                float ribTop = Spine(ribX) - 1.5f;
                float ribBottom = -14.9f + i * 0.28f;
                // Half the rib length; the cap's halfLen is this minus its 0.44 radius so the
                // rounded ends reach ribTop and ribBottom. For the first rib, top ≈ -7.07 and
                // bottom -14.9 give half ≈ 3.91 and halfLen ≈ 3.47.
                float half = (ribTop - ribBottom) * 0.5f;
                // Rotated 83 degrees rather than 90, so each rib stands slightly off vertical, and
                // centred 0.5 left of ribX.
                blocks.Add(Cap(Bone, ribX - 0.5f, (ribTop + ribBottom) * 0.5f, half - 0.44f, 0.44f, 83f).WithPart(2));
            }
            // The remaining bones are placed by hand, one block for each part number from 3 to 7.
            blocks.Add(Box(Bone, 23.6f, -8.2f, 2.5f, 1.5f, 1.4f, -6f).WithPart(3));
            blocks.Add(Cap(Bone, 35.1f, -9.9f, 6.4f, 0.85f, -9f).WithPart(4));
            blocks.Add(Cap(Bone, 31.6f, -14.3f, 8.7f, 0.55f, 5f).WithPart(5));
            blocks.Add(Cap(Bone, 19.1f, -13.3f, 2.5f, 0.8f, -62f).WithPart(6));
            blocks.Add(Cap(Bone, -16f, -14.8f, 1.4f, 0.3f, 12f).WithPart(7));
            return blocks;
        }

        /// <summary>
        /// Argument order w, h, r, rot matches the AquaBlock constructor; rot is in degrees.
        /// </summary>
        private static AquaBlock Box(AquaStyle s, float x, float y, float w, float h, float r, float rot = 0f)
        {
            return new AquaBlock(s, x, y, w, h, r, rot);
        }

        /// <summary>
        /// Zero width and height leave the radius r as the only size, centred on x, y with no
        /// rotation.
        /// </summary>
        private static AquaBlock Ball(AquaStyle s, float x, float y, float r)
        {
            return new AquaBlock(s, x, y, 0f, 0f, r, 0f);
        }

        private static Vector2 V(float x, float y)
        {
            return new Vector2(x, y);
        }

        /// <summary>
        /// Mine at x, y anchored at anchorY, which is the sand top unless a map gives another
        /// height, as the minefield does with -3 for the two mines above its rust caps at y -4 with
        /// radius 1.
        /// </summary>
        private static AquaMine M(float x, float y, float anchorY = SandTop)
        {
            return new AquaMine(x, y, anchorY);
        }

        /// <summary>
        /// Prop placed by x alone; scale defaults to 1, rotation to 0 and flip to false.
        /// </summary>
        private static AquaProp P(PropKind k, float x, float scale = 1f, float rot = 0f, bool flip = false)
        {
            return new AquaProp(k, x, scale, rot, flip);
        }

        /// <summary>
        /// Ten deep map definitions, each with Deep set, Surface 60, its own Seed and Theme, some
        /// props and four spawn points. Blocks always begin with sand; Mines, Vents and the Kraken
        /// position are set only in the maps that list them. In the black smokers map each vent's x
        /// and y match the x and top (y + half height + radius) of one Vent box, e.g. -9.6 + 4.6 +
        /// 1 = -4, and a VentMound prop shares that x, so moving a chimney means moving all three.
        /// </summary>
        public static readonly AquaMapDef[] Maps =
        {
            new AquaMapDef
            {
                // Spawn points sit a couple of units above platform tops, e.g. V(-44, 13.6) over
                // the box at -44, 9 whose top is 9 + 0.9 + 1.5 = 11.4; moving or raising a
                // platform means moving its spawn point to match.
                Id = "mine_field", Name = "Mayın Tarlası", NameEn = "Minefield",
                Surface = Surface, Seed = 2101, Deep = true, Theme = DeepTheme.Mines,
                Blocks = WithFloor(
                    Cap(Rust, -31, -4, 5, 1, 4),
                    Cap(Rust, 31, -4, 5, 1, -4),
                    Box(Abyss, 0, 3, 5.5f, 0.9f, 1.5f),
                    Ball(Abyss, -17, 13, 2.4f),
                    Ball(Abyss, 17, 13, 2.4f),
                    Cap(Rust, 0, 21, 4, 0.9f),
                    Box(Abyss, -44, 9, 2.6f, 0.9f, 1.5f),
                    Box(Abyss, 44, 9, 2.6f, 0.9f, 1.5f)),
                Mines = new[]
                {
                    M(-40, -8), M(-21, -9), M(-10, -12), M(0, -6), M(10, -12),
                    M(21, -9), M(40, -8), M(-9, 11), M(9, 11),
                    M(-30, 10, -3), M(30, 10, -3)
                },
                Props = new[]
                {
                    P(PropKind.Anchor, -15, 0.9f, 12, false),
                    P(PropKind.Barrel, 26, 0.9f, 0, false),
                    P(PropKind.Helmet, -27, 0.8f, 0, false)
                },
                Spawns = new[] { V(-17, 17.6f), V(17, 17.6f), V(-44, 13.6f), V(44, 13.6f) }
            },

            new AquaMapDef
            {
                Id = "sunken_sub", Name = "Batık Denizaltı", NameEn = "Sunken Submarine",
                Surface = Surface, Seed = 2202, Deep = true, Theme = DeepTheme.Sub,
                Blocks = WithFloor(
                    // Kumdan yukarı fırlayan, yana yatmış gövde
                    Cap(Rust, -2, -9, 14, 2.6f, -5),
                    Box(Rust, 3, -3.6f, 2.2f, 1.6f, 0.8f, -5),
                    Cap(Rust, -30, -11.5f, 3.5f, 2f, 18),
                    Box(Abyss, -22, 7, 4, 0.8f, 1.4f),
                    Box(Abyss, 22, 5, 4, 0.8f, 1.4f),
                    Ball(Abyss, 0, 14, 2.4f),
                    Cap(Abyss, -41, 1, 3, 1.5f),
                    Cap(Abyss, 41, -3, 3, 1.5f),
                    Cap(Abyss, -12, 23, 3, 1.4f),
                    Cap(Abyss, 14, 22, 3, 1.4f)),
                Mines = new[] { M(30, -9), M(-40, -9), M(33, 11), M(-48, 4) },
                Props = new[]
                {
                    P(PropKind.Helmet, -14, 0.9f, 0, false),
                    P(PropKind.Barrel, 35, 0.9f, 0, true)
                },
                Spawns = new[] { V(-22, 11.2f), V(22, 9.2f), V(3, 1.2f), V(0, 18.6f) }
            },

            new AquaMapDef
            {
                Id = "whale_fall", Name = "Balina Mezarı", NameEn = "Whale Fall",
                Surface = Surface, Seed = 2303, Deep = true, Theme = DeepTheme.Whale,
                Blocks = Concat(WithFloor(
                    Box(Abyss, -38, 6, 4, 0.8f, 1.4f),
                    Box(Abyss, 34, 8, 3.5f, 0.8f, 1.4f),
                    Ball(Abyss, 2, 11, 2.2f),
                    Cap(Abyss, -16, 21, 3, 1.3f),
                    Cap(Abyss, 18, 22, 3, 1.3f)),
                    Whale()),
                Props = new[] { P(PropKind.Chest, -42, 0.9f, 0, false) },
                Spawns = new[] { V(-38, 10.2f), V(34, 12.2f), V(23.6f, -2.5f), V(2, 15.4f) }
            },

            new AquaMapDef
            {
                Id = "black_smokers", Name = "Kara Bacalar", NameEn = "Black Smokers",
                Surface = Surface, Seed = 2404, Deep = true, Theme = DeepTheme.Smokers,
                // Hidrotermal bacalar: 4 sütun
                Blocks = WithFloor(
                    Box(Vent, -31, -9.6f, 1.3f, 4.6f, 1),
                    Box(Vent, -12, -7.2f, 1.5f, 7.0f, 1),
                    Box(Vent, 12, -8.2f, 1.4f, 6.0f, 1),
                    Box(Vent, 31, -10.6f, 1.3f, 3.6f, 1),
                    Box(Abyss, -21, 9, 3.5f, 0.8f, 1.4f),
                    Box(Abyss, 21, 9, 3.5f, 0.8f, 1.4f),
                    Cap(Abyss, 0, 15, 3.5f, 1.5f),
                    Cap(Abyss, -41, 3, 3, 1.4f),
                    Cap(Abyss, 41, 3, 3, 1.4f),
                    Ball(Abyss, -24, 24, 2f),
                    Ball(Abyss, 24, 24, 2f)),
                Vents = new AquaVent[]
                {
                    new AquaVent(-31, -4f, 1.5f, 22),
                    new AquaVent(-12, 0.8f, 1.6f, 26),
                    new AquaVent(12, -1.2f, 1.5f, 24),
                    new AquaVent(31, -6f, 1.5f, 20)
                },
                Props = new[]
                {
                    P(PropKind.VentMound, -31, 1.0f, 0, false),
                    P(PropKind.VentMound, -12, 1.1f, 0, false),
                    P(PropKind.VentMound, 12, 1.05f, 0, false),
                    P(PropKind.VentMound, 31, 1.0f, 0, false)
                },
                Spawns = new[] { V(-21, 13.2f), V(21, 13.2f), V(-41, 6.6f), V(41, 6.6f) }
            },

            new AquaMapDef
            {
                Id = "angler_pit", Name = "Fener Balığı Kuyusu", NameEn = "Anglerfish Pit",
                Surface = Surface, Seed = 2505, Deep = true, Theme = DeepTheme.Angler,
                Blocks = WithFloor(
                    Box(Abyss, -25, 13, 6, 1, 2),
                    Box(Abyss, 25, 13, 6, 1, 2),
                    Box(Abyss, 0, 24, 5, 0.8f, 1.8f),
                    Cap(Abyss, -12, -3, 4, 1.6f),
                    Cap(Abyss, 12, -3, 4, 1.6f),
                    Cap(Abyss, 0, 6, 3, 1.4f),
                    Ball(Abyss, -38, -7, 2.6f),
                    Ball(Abyss, 38, -7, 2.6f),
                    Cap(Abyss, -42, 6, 2.6f, 1.3f),
                    Cap(Abyss, 42, 6, 2.6f, 1.3f)),
                Props = new[]
                {
                    P(PropKind.Chest, 0, 1.1f, 0, false),
                    P(PropKind.Helmet, 22, 0.8f, -10, false)
                },
                Spawns = new[] { V(-25, 18.2f), V(25, 18.2f), V(-12, 0.8f), V(12, 0.8f) }
            },

            new AquaMapDef
            {
                Id = "kraken_nest", Name = "Kraken Yuvası", NameEn = "Kraken's Nest",
                Surface = Surface, Seed = 2606, Deep = true, Theme = DeepTheme.Kraken,
                KrakenX = 0f, KrakenY = -14f,
                Blocks = WithFloor(
                    Cap(Ghost, -14.5f, -6.5f, 3.2f, 0.8f, 10f),
                    Cap(Ghost, 15f, -7.0f, 3f, 0.8f, -12f),
                    Box(Abyss, -26, 3, 4.2f, 0.8f, 1.4f),
                    Box(Abyss, 26, 3, 4.2f, 0.8f, 1.4f),
                    Cap(Abyss, 0, 13, 5f, 1.3f),
                    Ball(Abyss, -15, 20.5f, 2.2f),
                    Ball(Abyss, 15, 20.5f, 2.2f),
                    Cap(Abyss, -40, -5, 3.2f, 1.3f),
                    Cap(Abyss, 40, -5, 3.2f, 1.3f),
                    Box(Abyss, -42, 10, 2.6f, 0.8f, 1.4f),
                    Box(Abyss, 42, 10, 2.6f, 0.8f, 1.4f)),
                Props = new[]
                {
                    P(PropKind.Anchor, -24, 1.0f, -20, false),
                    P(PropKind.Barrel, 30, 0.85f, 0, false),
                    P(PropKind.Cannon, -32, 0.9f, 0, true),
                    P(PropKind.Helmet, 21, 0.8f, 15, false),
                    P(PropKind.Chest, 35, 0.9f, 0, false)
                },
                Spawns = new[] { V(-26, 7.6f), V(26, 7.6f), V(0, 16.8f), V(-42, 14.6f) }
            },

            new AquaMapDef
            {
                Id = "lost_city", Name = "Atlantis", NameEn = "Atlantis",
                Surface = Surface, Seed = 2707, Deep = true, Theme = DeepTheme.City,
                Blocks = WithFloor(
                    Box(Ruins, -6, -8.2f, 0.8f, 3.6f, 0.3f),
                    Box(Ruins, 6, -8.2f, 0.8f, 3.6f, 0.3f),
                    Box(Ruins, 0, -0.4f, 8.6f, 0.65f, 0.35f),
                    Cap(Ruins, -4.6f, 3.6f, 4, 0.45f, 22),
                    Cap(Ruins, 4.6f, 3.6f, 4, 0.45f, -22),
                    Box(Ruins, -25, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, -17, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, 17, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, 25, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, -21, -1, 6, 0.55f, 0.3f),
                    Box(Ruins, 21, -1, 6, 0.55f, 0.3f),
                    Ball(Ruins, -21, 4.6f, 2),
                    Ball(Ruins, 21, 4.6f, 2),
                    Box(Ruins, -12, 12.5f, 4.2f, 0.5f, 0.3f),
                    Box(Ruins, 12, 12.5f, 4.2f, 0.5f, 0.3f),
                    Box(Ruins, 0, 19, 2.6f, 0.5f, 0.3f),
                    Box(Ruins, -40, -6, 1.6f, 7, 0.4f),
                    Box(Ruins, 40, -6, 1.6f, 7, 0.4f),
                    Box(Ruins, -40, 3.4f, 3, 0.5f, 0.3f),
                    Box(Ruins, 40, 3.4f, 3, 0.5f, 0.3f),
                    // Yan uzantılar
                    Box(Ruins, -58, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, -50, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, -54, -1, 6, 0.55f, 0.3f),
                    Ball(Ruins, -54, 4.4f, 1.8f),
                    Box(Ruins, -72, -6, 1.6f, 7, 0.4f),
                    Box(Ruins, -72, 3.4f, 3, 0.5f, 0.3f),
                    Box(Ruins, -63, 10, 4, 0.5f, 0.3f),
                    Box(Ruins, -88, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, -82, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, -85, -1, 5, 0.55f, 0.3f),
                    Box(Ruins, 50, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, 58, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, 54, -1, 6, 0.55f, 0.3f),
                    Ball(Ruins, 54, 4.4f, 1.8f),
                    Box(Ruins, 72, -6, 1.6f, 7, 0.4f),
                    Box(Ruins, 72, 3.4f, 3, 0.5f, 0.3f),
                    Box(Ruins, 63, 10, 4, 0.5f, 0.3f),
                    Box(Ruins, 82, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, 88, -7.2f, 0.8f, 4.4f, 0.3f),
                    Box(Ruins, 85, -1, 5, 0.55f, 0.3f)),
                Props = new[]
                {
                    P(PropKind.Statue, -11, 1.15f, 0, false),
                    P(PropKind.Statue, 31, 0.9f, -8, true),
                    P(PropKind.Chest, 12, 0.85f, 0, false),
                    P(PropKind.Statue, -66, 1f, 0, false),
                    P(PropKind.Statue, 66, 1f, 6, true),
                    P(PropKind.Chest, -92, 0.85f, 0, false)
                },
                Spawns = new[] { V(-25, 1.8f), V(25, 1.8f), V(0, 22), V(-40, 7.2f) }
            },

            new AquaMapDef
            {
                Id = "ghost_ship", Name = "Hayalet Gemi", NameEn = "Ghost Ship",
                Surface = Surface, Seed = 2808, Deep = true, Theme = DeepTheme.Ghost,
                Blocks = WithFloor(
                    Box(Ghost, -1, -6.6f, 11, 0.35f, 0.5f, -4),
                    Box(Ghost, -17.6f, -2.8f, 4.4f, 0.4f, 0.5f, -4),
                    Box(Ghost, 15.4f, -4.8f, 3.8f, 0.4f, 0.5f, -4),
                    Cap(Ghost, 1, 3.4f, 6.8f, 0.42f, 88),
                    Box(Ghost, 1.4f, 12.4f, 2.2f, 0.32f, 0.4f),
                    Cap(Ghost, -6.5f, 7.6f, 4.2f, 0.28f, 9),
                    Cap(Ghost, -17.2f, 3.6f, 2.8f, 0.38f, 82),
                    Cap(Ghost, 23.4f, -2.3f, 3.2f, 0.3f, 26),
                    Ball(Abyss, -38, -4, 2.6f),
                    Box(Abyss, 37, 8, 3.5f, 0.8f, 1.4f),
                    Cap(Abyss, -36, 12, 3, 1.3f),
                    Cap(Abyss, 15, 19, 3.5f, 1.3f)),
                Mines = new[] { M(29, -9.5f), M(-28, -10), M(9, 3.5f, -6.45f) },
                Props = new[]
                {
                    P(PropKind.Cannon, -27, 0.9f, 0, false),
                    P(PropKind.Barrel, 27, 0.9f, 0, true),
                    P(PropKind.Chest, -43, 0.9f, 0, false)
                },
                Spawns = new[] { V(-20.6f, 0.6f), V(15.4f, -1.4f), V(1.4f, 15.5f), V(37, 12.6f) }
            },

            new AquaMapDef
            {
                Id = "abyss_station", Name = "Derin İstasyon", NameEn = "Abyss Station",
                Surface = Surface, Seed = 2909, Deep = true, Theme = DeepTheme.Station,
                Blocks = WithFloor(
                    Cap(Metal, -25, -6, 6, 2.2f),
                    Box(Metal, -29, -12.4f, 0.35f, 2.3f, SandR),
                    Box(Metal, -21, -12.4f, 0.35f, 2.3f, SandR),
                    Cap(Metal, 23, -3, 7, 2.2f),
                    Box(Metal, 18, -10.8f, 0.35f, 3.6f, SandR),
                    Box(Metal, 28, -10.8f, 0.35f, 3.6f, SandR),
                    Ball(Metal, -2, 6, 3),
                    Cap(Metal, -12, 0.6f, 3, 0.55f, 28),
                    Cap(Metal, -16, 16, 4, 1.6f),
                    Cap(Metal, 14, 18, 4.5f, 1.6f),
                    Ball(Metal, 37, 10, 2),
                    Box(Metal, -40, 8, 2.5f, 0.5f, 0.6f)),
                Mines = new[] { M(5, -10), M(41, -7) },
                Props = new[]
                {
                    P(PropKind.Helmet, 9, 0.85f, 0, false),
                    P(PropKind.Barrel, -37, 0.85f, 0, false)
                },
                Spawns = new[] { V(-25, -1.6f), V(23, 1.4f), V(-16, 19.8f), V(14, 21.8f) }
            },

            new AquaMapDef
            {
                Id = "dark_abyss", Name = "Karanlık Uçurum", NameEn = "Dark Abyss",
                Surface = Surface, Seed = 3010, Deep = true, Theme = DeepTheme.Abyss,
                Blocks = WithSpan(-58, 58,
                    Box(Abyss, -47, 1, 3, 13, 2.2f),
                    Box(Abyss, 47, 1, 3, 13, 2.2f),
                    Cap(Abyss, -35, -6, 3.2f, 1.2f, -6),
                    Cap(Abyss, 35, 4, 3.2f, 1.2f, 6),
                    Cap(Abyss, -34, 14, 3, 1.2f, 4),
                    Cap(Abyss, 35, 19, 2.6f, 1.2f),
                    Box(Abyss, 0, -7, 1.8f, 6.6f, 1.5f),
                    Ball(Abyss, 0, 5.6f, 2.4f),
                    Ball(Abyss, -17, 7, 2),
                    Ball(Abyss, 18, -1, 2),
                    Cap(Abyss, -14, 20, 3, 1.3f),
                    Cap(Abyss, 16, 25, 3, 1.3f)),
                Mines = new[] { M(-20, -8), M(24, 11) },
                Props = new[] { P(PropKind.Anchor, 28, 1.1f, -15, true) },
                Spawns = new[] { V(-35, -2.4f), V(35, 7.6f), V(-17, 11.2f), V(0, 10.2f) }
            }
        };
    }
}
