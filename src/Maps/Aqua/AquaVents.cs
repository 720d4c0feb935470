using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using MiraVia.Shared;

namespace MiraVia.Maps.Aqua
{
    // The air vents, and what keeps them where they are.
    //
    // A vent moves with the block it sits on. Its offset is held in that block's
    // own frame, and each tick this works out where the offset lands.
    internal static class AquaVents
    {
        private sealed class Host
        {
            public StickyRoundedRectangle Platform;
            public FixTransform Ft;
            public Vec2 Local;
            public Vector2 LocalF;
        }

        private static Host[] hosts = new Host[0];
        private static Vec2[] baseNow = new Vec2[0];
        private static bool[] on = new bool[0];
        private static int lastTick = int.MinValue;
        private static AquaMapDef setupFor;

        // Finds the block each vent sits on. A vent with no block close enough
        // keeps the position it was laid with.
        public static void Setup(AquaMapDef map, List<StickyRoundedRectangle> blocks)
        {
            setupFor = map;
            int n = map.Vents.Length;
            hosts = new Host[n];
            baseNow = new Vec2[n];
            on = new bool[n];
            // This makes the first Refresh after setup run even within the same tick.
            lastTick = int.MinValue;
            for (int i = 0; i < n; i++)
            {
                AquaVent v = map.Vents[i];
                int host = -1;
                // The host is the block whose edge lies nearest to the vent's foot,
                // taken in that block's own frame and above its centre.
                float bestDist = 0.7f;
                Vector2 bestLocal = Vector2.zero;
                for (int b = 0; b < map.Blocks.Length && b < blocks.Count; b++)
                {
                    AquaBlock ab = map.Blocks[b];
                    // Turning by minus the block's angle takes the vent's foot into the block's
                    // own frame. With Rot 90 and the foot straight above the centre at offset (0,
                    // 1), this gives (1, 0).
                    float br = -ab.Rot * Mathf.Deg2Rad;
                    float bx = v.X - ab.X, by = v.Bottom - ab.Y;
                    var lc = new Vector2(
                        bx * Mathf.Cos(br) - by * Mathf.Sin(br),
                        bx * Mathf.Sin(br) + by * Mathf.Cos(br));
                    // Only the block's upper half in its own frame can host, so the foot in the
                    // example above, with y at 0, is passed over.
                    if (lc.y <= 0f) continue;
                    // The distance is taken unsigned, so a foot just inside the edge counts like
                    // one just outside. Sizes are floored at 0.01.
                    float d = Mathf.Abs(AquaArt.RoundRectSd(lc.x, lc.y,
                        Mathf.Max(ab.W, 0.01f), Mathf.Max(ab.H, 0.01f), ab.R));
                    if (d < bestDist && blocks[b] != null)
                    {
                        bestDist = d;
                        host = b;
                        bestLocal = lc;
                    }
                }
                if (host < 0)
                {
                    continue;
                }
                hosts[i] = new Host
                {
                    Platform = blocks[host],
                    Ft = blocks[host].GetComponent<FixTransform>(),
                    Local = new Vec2((Fix)bestLocal.x, (Fix)bestLocal.y),
                    LocalF = bestLocal,
                };
            }
        }

        private static bool Alive(Host h)
        {
            return h != null && h.Platform != null
                && !h.Platform.IsDestroyed
                && h.Platform.gameObject.activeInHierarchy
                && h.Ft != null;
        }

        // One refresh per tick, so a held vent costs one read however many
        // physics and FX queries ask inside that tick.
        private static void Refresh(AquaMapDef map)
        {
            int t = Updater.SimulationTicks;
            if (t == lastTick)
            {
                return;
            }
            lastTick = t;
            for (int i = 0; i < map.Vents.Length && i < hosts.Length; i++)
            {
                Host h = hosts[i];
                if (h == null)
                {
                    baseNow[i] = new Vec2((Fix)map.Vents[i].X, (Fix)map.Vents[i].Bottom);
                    on[i] = true;
                    continue;
                }
                on[i] = Alive(h);
                if (!on[i])
                {
                    continue;
                }
                // The stored local point is scaled, turned by the host's right vector and added to
                // its position. With right (0, 1), scale 1 and local (1, 0.5), the base is the
                // position plus (-0.5, 1).
                baseNow[i] = h.Ft.position + Vec2.ComplexMul(h.Ft.right, h.Local * h.Ft.Scale);
            }
        }

        // Is this point inside any vent column this tick.
        // A vent with no host uses the rectangle it was laid with.
        public static bool Inside(Vec2 p)
        {
            AquaMapDef map = AquaMaps.Current;
            if (map == null || map.Vents.Length == 0 || p.y >= AquaWater.Surface + Fix.One)
            {
                return false;
            }
            if (setupFor != map || hosts.Length != map.Vents.Length)
            {
                // Set up for another map.
                return false;
            }
            Refresh(map);
            for (int i = 0; i < map.Vents.Length; i++)
            {
                if (!on[i])
                {
                    continue;
                }
                AquaVent v = map.Vents[i];
                Vec2 b = baseNow[i];
                if (p.y < b.y - Fix.One)
                {
                    continue;
                }
                // A NaN Top leaves the column open up to one unit above the surface. The height is
                // Top minus Bottom as laid, so the top rides with a moving base.
                if (!float.IsNaN(v.Top) && p.y >= b.y + (Fix)(v.Top - v.Bottom))
                {
                    continue;
                }
                if (Fix.Abs(p.x - b.x) <= (Fix)v.HalfWidth)
                {
                    return true;
                }
            }
            return false;
        }

        // Which way a vent pushes a body sideways: away from the column's centre.
        // One dead centre goes by its id: -1 where odd, +1 where even.
        public static int SpreadDir(Vec2 p, int id)
        {
            AquaMapDef map = AquaMaps.Current;
            if (map == null || setupFor != map || hosts.Length != map.Vents.Length)
            {
                return 0;
            }
            Refresh(map);
            for (int i = 0; i < map.Vents.Length; i++)
            {
                if (!on[i])
                {
                    continue;
                }
                AquaVent v = map.Vents[i];
                Vec2 b = baseNow[i];
                if (p.y < b.y - Fix.One)
                {
                    continue;
                }
                if (Fix.Abs(p.x - b.x) > (Fix)v.HalfWidth)
                {
                    continue;
                }
                if (!float.IsNaN(v.Top) && p.y >= b.y + (Fix)(v.Top - v.Bottom))
                {
                    continue;
                }
                Fix dx = p.x - b.x;
                if (dx > Fix.Zero)
                {
                    return 1;
                }
                if (dx < Fix.Zero)
                {
                    return -1;
                }
                // A body dead on a column's centre gets its side from its id, so bodies stacked
                // there part both ways.
                return (id & 1) != 0 ? -1 : 1;
            }
            return 0;
        }

        // Debug read of a vent's base, refreshed on the spot.
        internal static bool DebugBase(int i, out Vec2 at)
        {
            at = Vec2.zero;
            AquaMapDef map = AquaMaps.Current;
            if (map == null || i >= map.Vents.Length || setupFor != map)
            {
                return false;
            }
            // Clearing the tick mark makes this Refresh run now, and the next query in this tick
            // runs it again.
            lastTick = int.MinValue;
            Refresh(map);
            at = baseNow[i];
            return on[i];
        }

        // Where the mouth should be drawn this frame: the vent's point on the
        // host's transform.
        public static bool VisualBase(int i, out Vector2 at)
        {
            at = Vector2.zero;
            AquaMapDef map = AquaMaps.Current;
            if (map == null || i >= map.Vents.Length)
            {
                return false;
            }
            // Hosts set up for another map are ignored, and the laid position is used.
            Host h = i < hosts.Length && setupFor == map ? hosts[i] : null;
            if (h == null)
            {
                at = new Vector2(map.Vents[i].X, map.Vents[i].Bottom);
                return true;
            }
            if (!Alive(h))
            {
                return false;
            }
            // This is drawn through the Unity transform with the float point, while physics reads
            // the FixTransform.
            at = h.Platform.transform.TransformPoint(h.LocalF);
            return true;
        }

        // The block a vent sits on, and the vent's point in that block's frame.
        public static Transform HostOf(int i, out Vector2 local)
        {
            local = Vector2.zero;
            Host h = i < hosts.Length ? hosts[i] : null;
            if (h == null || h.Platform == null)
            {
                return null;
            }
            local = h.LocalF;
            return h.Platform.transform;
        }
    }
}
