/*
 * Makes grounds rise into place from below while an Aqua map is active, by hooking
 * GameSessionHandler's Awake and Init with Harmony postfixes. AfterAwake rewrites the handler's
 * start positions and moves each ground there. AfterInit then clears the handler's random delays.
 * Both act only when AquaMaps.Current is set. VisualOffset is separate: it measures how far the
 * first active Aqua block is drawn from its defined home, and records debug values along the way.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Aqua haritalarında zemin parçaları hedef konumlarının Depth kadar altından başlayıp
    // yükselir; Init'te rastgele gecikmeler sıfırlanır, böylece hepsi birlikte çıkar.
    internal static class AquaArrival
    {
        /// <summary>
        /// The offset from the target to the start. The start is the target minus Vec2.up scaled by
        /// 64.
        /// </summary>
        public static readonly BoplFixedMath.Fix Depth = (Fix)64L;

        /// <summary>
        /// Every hook returns early when this is false, so other maps keep the game's own arrival.
        /// </summary>
        private static bool Ours { get { return AquaMaps.Current != null; } }

        /// <summary>
        /// Number of grounds moved in the last AfterAwake call.
        /// </summary>
        internal static int DebugArranged;
        /// <summary>
        /// Set once VisualOffset sees the probe more than 0.5 units away from home.
        /// </summary>
        internal static bool DebugSawArrival;
        /// <summary>
        /// Largest difference seen between a sand chunk's offset from its home and the probe's
        /// offset.
        /// </summary>
        internal static float DebugSpread;

        internal static void AfterAwake(GameSessionHandler gsh)
        {
            if (!Ours) return;
            // The field refs return the handler's own arrays, so writing into start changes the
            // handler's state directly.
            StickyRoundedRectangle[] g = groundsRef(gsh);
            Vec2[] start = startRef(gsh), target = targetRef(gsh);
            int n = 0;
            // start and target are read at index i, parallel to the grounds array, so they must be
            // at least as long as it.
            for (int i = 0; i < g.Length; i++)
            {
                // Null or destroyed grounds are skipped: their start is left as it was and they
                // are not counted.
                if (g[i] == null || g[i].IsDestroyed) continue;
                start[i] = target[i] - Vec2.up * Depth;
                // The ground itself is also moved to the lowered start, not just the stored start
                // value.
                g[i].GetComponent<FixTransform>().position = start[i];
                n++;
            }
            DebugArranged = n;
        }

        internal static void AfterInit(GameSessionHandler gsh)
        {
            if (!Ours) return;
            Fix[] delay = delayRef(gsh);
            // This runs as an Init postfix, so it overwrites whatever delays Init stored.
            for (int i = 0; i < delay.Length; i++) delay[i] = Fix.Zero;
        }

        // Yükseliş sırasında ilk etkin bloğun evine göre görsel sapması (hız animasyonu kapalıyken).
        private static StickyRoundedRectangle probe;
        /// <summary>
        /// The AnimateVelocity component of the cached probe.
        /// </summary>
        private static AnimateVelocity probeAv;
        /// <summary>
        /// The probe's home position, taken from the map definition's X and Y.
        /// </summary>
        private static Vector2 probeHome;
        /// <summary>
        /// Reuses the cached probe while it is alive and active. Otherwise it takes the first
        /// alive, active entry of AquaBuilder.Blocks and returns true only if that entry has
        /// AnimateVelocity. It does not try later blocks when that first one lacks the component.
        /// </summary>
        private static bool FindProbe()
        {
            if (probe != null && !probe.IsDestroyed && probe.gameObject.activeSelf) return probeAv != null;
            AquaMapDef def = AquaMaps.Current;
            if (def == null) return false;
            System.Collections.Generic.List<StickyRoundedRectangle> blocks = AquaBuilder.Blocks;
            // Bounded by both lengths, because the same index is used in def.Blocks for the home
            // position.
            for (int i = 0; i < blocks.Count && i < def.Blocks.Length; i++)
            {
                if (blocks[i] == null || blocks[i].IsDestroyed || !blocks[i].gameObject.activeSelf) continue;
                probe = blocks[i];
                probeAv = probe.GetComponent<AnimateVelocity>();
                probeHome = new Vector2(def.Blocks[i].X, def.Blocks[i].Y);
                return probeAv != null;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no probe or its velocity animation is enabled. Otherwise it
        /// returns the drawn y minus the home y: a home y of 4 with the block drawn at -20 gives
        /// -24.
        /// </summary>
        public static float VisualOffset()
        {
            if (!FindProbe() || probeAv.enabled) return 0f;
            float o = probe.transform.position.y - probeHome.y;
            // For each active chunk, it compares the chunk's own offset with o. With o = -24, a
            // chunk whose home y is 2 and which is drawn at -21 gives |-21 - 2 + 24| = 1.
            if (Mathf.Abs(o) > 0.5f)
            {
                DebugSawArrival = true;
                foreach (DeepSim.Chunk c in DeepSim.Chunks)
                    if (c.Go != null && c.Go.activeSelf)
                        DebugSpread = Mathf.Max(DebugSpread, Mathf.Abs(c.Go.transform.position.y - (float)c.Home.y - o));
            }
            return o;
        }
        /// <summary>
        /// Refs to the handler's non-public fields, looked up by name once when the class is
        /// initialized.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameSessionHandler, Vec2[]> startRef =
            AccessTools.FieldRefAccess<GameSessionHandler, Vec2[]>("startPositions");
        private static readonly AccessTools.FieldRef<GameSessionHandler, Vec2[]> targetRef =
            AccessTools.FieldRefAccess<GameSessionHandler, Vec2[]>("targetPositions");
        private static readonly AccessTools.FieldRef<GameSessionHandler, Fix[]> delayRef =
            AccessTools.FieldRefAccess<GameSessionHandler, Fix[]>("randomDelay");
        private static readonly AccessTools.FieldRef<GameSessionHandler, StickyRoundedRectangle[]> groundsRef =
            AccessTools.FieldRefAccess<GameSessionHandler, StickyRoundedRectangle[]>("grounds");
    }

    // Başlangıç konumları Awake'ten, gecikmeler Init'ten sonra ayarlanır.
    [HarmonyPatch(typeof(GameSessionHandler), "Awake")]
    internal static class Patch_GameSessionHandler_Awake_Arrival
    {
        private static void Postfix(GameSessionHandler __instance) { AquaArrival.AfterAwake(__instance); }
    }
    [HarmonyPatch(typeof(GameSessionHandler), "Init")]
    internal static class Patch_GameSessionHandler_Init_Arrival
    {
        private static void Postfix(GameSessionHandler __instance) { AquaArrival.AfterInit(__instance); }
    }
}
