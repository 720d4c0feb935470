/*
 * Places decoration along the outline of each rounded-rectangle map block and answers distance
 * questions about blocks. BoundaryAt turns a distance along an outline into a point and its
 * outward normal. DecorFor walks that outline at even spacing and rotates each normal by the
 * block's Rot to tell floors from ceilings. It then uses the style tables (Pick, PickHanging,
 * Spacing, IsBack) and AquaArt hashes salted with the map seed, block index and sample index to
 * choose what goes there. Overlaps and Clearance move points into a block's own frame with Rotate
 * and measure them with AquaArt.RoundRectSd.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    internal static class AquaLayout
    {
        // s: çevre boyunca mesafe. p: sınır noktası, n: dış normal.
        internal static void BoundaryAt(float s, float w, float h, float r,
            out Vector2 p, out Vector2 n)
        {
            // Each corner is a quarter circle of radius r. The outline runs clockwise from the
            // top-left: top edge, top-right arc, right edge, bottom-right arc, bottom edge,
            // bottom-left arc, left edge, top-left arc. The straight edges are 2w and 2h long and
            // sit r outside the inner rectangle.
            float arc = 0.5f * Mathf.PI * r;
            float[] seg = { 2 * w, arc, 2 * h, arc, 2 * w, arc, 2 * h, arc };
            float tp = 0f;
            foreach (float d in seg) tp += d;
            // Wraps s into [0, tp) even when s is negative, so shifted positions before the start
            // or past the end still land on the outline; with tp = 15.14, s = -1 becomes 14.14.
            s = ((s % tp) + tp) % tp;
            int i = 0;
            // Subtracts whole segments until s fits, and the i < 7 cap keeps any rounding leftover
            // on the last arc. A value exactly equal to a segment's length stays on that segment
            // with k = 1. Example with w=2, h=1, r=0.5: the segments are 4, 0.785, 2, 0.785 and so
            // on, and s = 5 passes the top edge and the first arc, leaving 0.215 on the right
            // edge.
            while (i < 7 && s > seg[i]) { s -= seg[i]; i++; }
            // k is the 0..1 fraction along the segment. A zero-length segment (arcs when r = 0, or
            // w or h of 0) gets k = 0 instead of a division by zero. In the example, k = 0.215 / 2
            // = 0.1075, giving p = (2.5, 0.785) with a rightward normal.
            float k = seg[i] > 1e-5f ? s / seg[i] : 0f;
            switch (i)
            {
                case 0: n = Vector2.up;    p = new Vector2(-w + 2 * w * k, h + r); return;
                case 2: n = Vector2.right; p = new Vector2( w + r, h - 2 * h * k); return;
                case 4: n = Vector2.down;  p = new Vector2( w - 2 * w * k, -h - r); return;
                case 6: n = Vector2.left;  p = new Vector2(-w - r, -h + 2 * h * k); return;
                default:
                    // Arcs sweep clockwise by 90 degrees from a0 around the matching inner corner.
                    // The normal is the radius direction and p lies r out along it. Halfway round
                    // the top-right arc (k = 0.5, r = 0.5, w=2, h=1) the angle is 45 degrees and p
                    // is about (2.354, 1.354).
                    var (center, a0) = i switch
                    {
                        1 => (new Vector2(w, h), 90f),
                        3 => (new Vector2(w, -h), 0f),
                        5 => (new Vector2(-w, -h), -90f),
                        _ => (new Vector2(-w, h), 180f)
                    };
                    float a = (a0 - 90f * k) * Mathf.Deg2Rad;
                    n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    p = center + n * r;
                    return;
            }
        }

        /// <summary>
        /// Rotates v counterclockwise by deg degrees with the standard 2D rotation matrix; s and z
        /// hold the cosine and sine. A negative deg undoes a rotation, which is how Overlaps and
        /// Clearance enter a block's frame.
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float deg)
        {
            float c = deg * Mathf.Deg2Rad, s = Mathf.Cos(c), z = Mathf.Sin(c);
            return new Vector2(v.x * s - v.y * z, v.x * z + v.y * s);
        }

        // Parça desenleri (AquaStyle) → dekor türleri. wet = su yüzeyinin altında mı.
        private static DecorKind Pick(AquaStyle style, bool wet, float roll)
        {
            // Each chain compares roll against rising cutoffs, so a kind's share is the width of
            // its band: underwater Coral with roll 0.5 falls in 0.40..0.55 and yields SeaFan. Only
            // Coral, Sand, Moss and Wreck look at wet. Seabed and any style not listed use the
            // default table.
            switch (style)
            {
                case AquaStyle.Coral:
                    if (!wet)
                    {
                        if (roll < 0.40f) return DecorKind.Shell;
                        if (roll < 0.70f) return DecorKind.Starfish;
                        return DecorKind.Barnacles;
                    }
                    return roll < 0.40f ? DecorKind.CoralBranch
                        : roll < 0.55f ? DecorKind.SeaFan
                        : roll < 0.75f ? DecorKind.Anemone
                        : roll < 0.90f ? DecorKind.Sponge : DecorKind.Starfish;
                case AquaStyle.Sand:
                    if (!wet)
                    {
                        if (roll < 0.45f) return DecorKind.Seagrass;
                        if (roll < 0.80f) return DecorKind.Shell;
                        return DecorKind.Starfish;
                    }
                    return roll < 0.50f ? DecorKind.Seagrass
                        : roll < 0.65f ? DecorKind.Starfish
                        : roll < 0.80f ? DecorKind.Shell
                        : roll < 0.90f ? DecorKind.CoralBranch : DecorKind.Anemone;
                case AquaStyle.Moss:
                    if (!wet) return roll < 0.6f ? DecorKind.Seagrass : DecorKind.Barnacles;
                    if (roll < 0.35f) return DecorKind.Kelp;
                    return roll < 0.70f ? DecorKind.Seagrass
                        : roll < 0.85f ? DecorKind.Anemone : DecorKind.Barnacles;
                case AquaStyle.Wreck:
                    if (!wet) return roll < 0.70f ? DecorKind.Barnacles : DecorKind.Shell;
                    return roll < 0.45f ? DecorKind.Barnacles
                        : roll < 0.75f ? DecorKind.Seagrass : DecorKind.Anemone;
                case AquaStyle.Abyss:
                    return roll < 0.30f ? DecorKind.GlowCoral
                        : roll < 0.45f ? DecorKind.SeaPen
                        : roll < 0.60f ? DecorKind.GlassSponge
                        : roll < 0.75f ? DecorKind.Barnacles
                        : roll < 0.87f ? DecorKind.Crystal : DecorKind.Starfish;
                case AquaStyle.Bone:
                    return roll < 0.45f ? DecorKind.Barnacles
                        : roll < 0.70f ? DecorKind.GlowCoral
                        : roll < 0.85f ? DecorKind.Shell : DecorKind.Anemone;
                case AquaStyle.Rust:
                case AquaStyle.Metal:
                    return roll < 0.50f ? DecorKind.Barnacles
                        : roll < 0.70f ? DecorKind.GlowCoral
                        : roll < 0.85f ? DecorKind.Anemone : DecorKind.SeaPen;
                case AquaStyle.Ruins:
                    return roll < 0.25f ? DecorKind.GlassSponge
                        : roll < 0.45f ? DecorKind.SeaPen
                        : roll < 0.65f ? DecorKind.Crystal
                        : roll < 0.80f ? DecorKind.GlowCoral : DecorKind.Barnacles;
                case AquaStyle.Vent:
                    return roll < 0.65f ? DecorKind.TubeWorms
                        : roll < 0.85f ? DecorKind.Barnacles : DecorKind.Crystal;
                case AquaStyle.DeepSand:
                    if (roll < 0.12f) return DecorKind.TubeWorms;
                    if (roll < 0.30f) return DecorKind.SeaPen;
                    if (roll < 0.45f) return DecorKind.GlassSponge;
                    if (roll < 0.60f) return DecorKind.BonePile;
                    if (roll < 0.72f) return DecorKind.Starfish;
                    return roll < 0.82f ? DecorKind.Shell : DecorKind.GlowCoral;
                case AquaStyle.GhostWreck:
                    return roll < 0.5f ? DecorKind.Barnacles
                        : roll < 0.75f ? DecorKind.Anemone : DecorKind.GlowCoral;
                default:
                    return roll < 0.35f ? DecorKind.Seagrass : roll < 0.55f ? DecorKind.Kelp
                        : roll < 0.70f ? DecorKind.CoralBranch : roll < 0.80f ? DecorKind.Starfish
                        : roll < 0.90f ? DecorKind.Shell : DecorKind.Anemone;
            }
        }

        // Aşağı bakan yüzeylerdeki sarkıtlar (yalnız derin stiller).
        private static DecorKind? PickHanging(AquaStyle style, float roll)
        {
            switch (style)
            {
                case AquaStyle.Abyss:
                case AquaStyle.Ruins:
                case AquaStyle.Vent:
                    // Null means nothing hangs at this spot, so these gates set how often a
                    // downward surface gets a piece; on these three styles a roll of 0.55 or more
                    // leaves it bare.
                    return roll < 0.55f ? DecorKind.GlowDrip : null;
                case AquaStyle.GhostWreck:
                    return roll < 0.3f ? DecorKind.Lantern
                        : roll < 0.55f ? DecorKind.GlowDrip : null;
                case AquaStyle.Bone:
                case AquaStyle.Rust:
                case AquaStyle.Metal:
                    return roll < 0.3f ? DecorKind.GlowDrip : null;
                default:
                    return null;
            }
        }

        internal static bool IsHanging(DecorKind k) =>
            k == DecorKind.GlowDrip || k == DecorKind.Lantern;

        // Stile göre çevre boyunca dekor aralığı.
        private static float Spacing(AquaStyle style) => style switch
        {
            AquaStyle.Coral => 1.7f,
            AquaStyle.Sand => 2.6f,
            AquaStyle.Moss => 2.1f,
            AquaStyle.Wreck => 3.2f,
            AquaStyle.DeepSand => 3.1f,
            AquaStyle.Abyss => 2.4f,
            AquaStyle.Ruins => 3.0f,
            AquaStyle.Rust or AquaStyle.Metal or AquaStyle.GhostWreck => 3.2f,
            AquaStyle.Vent => 1.6f,
            _ => 2.2f,
        };

        /// <summary>
        /// Kinds listed here are set 0.32 into the surface instead of 0.06, tilt only 40% as far as
        /// the surface normal in DecorFor, and carry Back = true.
        /// </summary>
        internal static bool IsBack(DecorKind k) =>
            k == DecorKind.Seagrass ||
            k == DecorKind.Kelp || k == DecorKind.CoralBranch || k == DecorKind.SeaFan ||
            k == DecorKind.Sponge || k == DecorKind.TubeWorms ||
            k == DecorKind.GlowCoral || k == DecorKind.SeaPen ||
            k == DecorKind.GlassSponge || k == DecorKind.Crystal;

        /// <summary>
        /// Kelp's 4.5 equals the literal height DecorFor uses when it keeps kelp below the water
        /// line.
        /// </summary>
        internal static float TallOf(DecorKind k) => k switch
        {
            DecorKind.Kelp => 4.5f,
            DecorKind.SeaFan or DecorKind.CoralBranch => 2.2f,
            _ => 1.5f,
        };

        /// <summary>
        /// Positions come from BoundaryAt in the block's own unrotated frame. Angles are first
        /// worked out in world terms and then have block.Rot subtracted, so every placement is
        /// local to the block.
        /// </summary>
        public static List<DecorPlacement> DecorFor(AquaMapDef map, int blockIndex)
        {
            var placements = new List<DecorPlacement>();
            var block = map.Blocks[blockIndex];
            // Tentacle blocks and blocks whose Part is not 0 get an empty list.
            if (block.Style == AquaStyle.Tentacle || block.Part != 0) return placements;
            // DeepSand outside a deep map falls back to Seabed, which Pick and Spacing handle
            // through their default branches.
            var style = block.Style == AquaStyle.DeepSand && !map.Deep ? AquaStyle.Seabed : block.Style;
            // Same outline length BoundaryAt computes. With W=4, H=1, R=0.5 and Coral: perim = 16
            // + 4 + 3.14 = 23.14, and 23.14 / 1.7 = 13.6, giving 13 pieces. Max keeps at least one
            // piece on tiny blocks.
            float perim = 4 * block.W + 4 * block.H + 2 * Mathf.PI * block.R;
            float spacing = Spacing(style);
            int count = Mathf.Max(1, Mathf.FloorToInt(perim / spacing));
            // salt ties every hash to this map seed and block index. The second Hash01 argument
            // picks a separate stream per decision: 1 jitter, 2 skip, 3 kind, 4 scale, 5 seed, 6
            // hanging kind, 7 hanging scale.
            int salt = map.Seed * 131 + blockIndex * 17;
            for (int i = 0; i < count; i++)
            {
                // Çevre boyunca düzgün aralık + karmaşa (merdiven görünmesin).
                float jitter = (AquaArt.Hash01(i, 1, salt) - 0.5f) * spacing * 0.6f;
                // Each piece sits at the middle of its equal slice of the outline, shifted by
                // (hash − 0.5)·0.6·spacing. For a hash in 0..1 that shift is at most ±0.3 spacing,
                // and BoundaryAt wraps any shift past either end.
                BoundaryAt((i + 0.5f) * perim / count + jitter, block.W, block.H, block.R, out var q, out var n);
                var world = Rotate(n, block.Rot); // dünya yönü (parçaya göre)
                // Aşağı bakan yüzey: derin stillerde sarkıt.
                if (world.y <= -0.7f && AquaArt.IsDeep(style))
                {
                    var hk = PickHanging(style, AquaArt.Hash01(i, 6, salt));
                    if (hk is { } hkind)
                    {
                        var hp = q - n * 0.08f; // yüzeyin biraz içine
                        // The hanging piece is pushed slightly inside the surface. LocalRotDeg =
                        // −block.Rot cancels the block's turn, so the piece's world angle is 0
                        // once the block's Rot is applied on top.
                        placements.Add(new DecorPlacement
                        {
                            Kind = hkind, LocalX = hp.x, LocalY = hp.y, LocalRotDeg = -block.Rot,
                            Scale = 0.9f + 0.5f * AquaArt.Hash01(i, 7, salt),
                            Seed = (int)(AquaArt.Hash(i, 5, salt) & 0x7FFF),
                            Underwater = true, Back = false,
                        });
                    }
                    continue;
                }
                // Only surfaces facing within about 56.6 degrees of straight up (world.y ≥ 0.55)
                // get floor decor. Hash stream 2 leaves a further share bare whenever its value is
                // under 0.22.
                if (world.y < 0.55f || AquaArt.Hash01(i, 2, salt) < 0.22f) continue;
                var scene = new Vector2(block.X, block.Y) + Rotate(q, block.Rot);
                // Uses the scene position because Surface is a scene height. A point less than 0.3
                // below the surface counts as dry.
                bool under = scene.y < map.Surface - 0.3f;
                var kind = Pick(style, under, AquaArt.Hash01(i, 3, salt));
                // Kelp is 4.5 tall, so its top must stay at least 0.5 below the surface. With
                // Surface 10, a base at 5 (top 9.5) keeps kelp, while a base at 5.1 swaps it for
                // Seagrass; dry kelp becomes Shell.
                if (kind == DecorKind.Kelp && (!under || scene.y + 4.5f > map.Surface - 0.5f))
                {
                    // Yosun suyun dışına taşmasın.
                    kind = under ? DecorKind.Seagrass : DecorKind.Shell;
                }
                bool back = IsBack(kind);
                // Back kinds sink 0.32 into the block and front kinds 0.06, along the inward
                // direction −n.
                float depth = back ? 0.32f : 0.06f;
                var p = q - n * depth;
                // Subtracting 90 makes an upward normal give 0 degrees, so floor pieces stand
                // upright, while a wall facing right gives −90. Back kinds take only 40% of that
                // tilt.
                float away = Mathf.Atan2(world.y, world.x) * Mathf.Rad2Deg - 90f;
                float rot = back ? away * 0.4f : away;
                // Scale ranges for a hash in 0..1: kelp 1.05–1.45, deep styles 0.85–1.3, all
                // others 1.3–1.9.
                float scale = kind == DecorKind.Kelp ? 1.05f + 0.4f * AquaArt.Hash01(i, 4, salt)
                    : AquaArt.IsDeep(style) ? 0.85f + 0.45f * AquaArt.Hash01(i, 4, salt)
                    : 1.3f + 0.6f * AquaArt.Hash01(i, 4, salt);
                // The Seed mask keeps the low 15 bits, so it is always in 0..32767 and never
                // negative.
                placements.Add(new DecorPlacement
                {
                    Kind = kind,
                    LocalX = p.x,
                    LocalY = p.y,
                    LocalRotDeg = rot - block.Rot,
                    Scale = scale,
                    Seed = (int)(AquaArt.Hash(i, 5, salt) & 0x7FFF),
                    Underwater = under,
                    Back = back,
                });
            }
            return placements;
        }

        // a'nın sınırı, b'nin gap kadar şişirilmiş alanına değiyor mu.
        public static bool Overlaps(AquaBlock a, AquaBlock b, float gap)
        {
            float perim = 4 * a.W + 4 * a.H + 2 * Mathf.PI * a.R;
            // Uses at least 24 samples, otherwise about one every 0.2 units of outline; the
            // 23.14-long example gives ceil(115.7) = 116 samples.
            int samples = Mathf.Max(24, Mathf.CeilToInt(perim / 0.2f));
            for (int i = 0; i < samples; i++)
            {
                BoundaryAt(i * perim / samples, a.W, a.H, a.R, out var q, out _);
                // a'nın yerel noktasını b'nin yerel uzayına taşı (döndürme+öteleme).
                var local = Rotate(new Vector2(a.X, a.Y) + Rotate(q, a.Rot) - new Vector2(b.X, b.Y), -b.Rot);
                // Returns at the first sample whose RoundRectSd against b's W, H and R, measured
                // in b's frame, is below gap.
                if (AquaArt.RoundRectSd(local.x, local.y, b.W, b.H, b.R) < gap) return true;
            }
            return false;
        }

        // Bir noktanın TÜM parçalara en yakın uzaklığı.
        public static float Clearance(AquaMapDef map, Vector2 p)
        {
            // Starts at 1e9, so a map with no blocks returns 1e9. Otherwise the result is the
            // smallest RoundRectSd from p to any block, each measured in that block's own frame.
            float d = 1e9f;
            foreach (var b in map.Blocks)
            {
                var local = Rotate(p - new Vector2(b.X, b.Y), -b.Rot);
                d = Mathf.Min(d, AquaArt.RoundRectSd(local.x, local.y, b.W, b.H, b.R));
            }
            return d;
        }
    }
}
