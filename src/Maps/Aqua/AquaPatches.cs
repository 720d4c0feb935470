/*
 * Harmony patches that change base-game behaviour on aqua maps. A prefix on
 * MachoThrow2.shrinkPlatform digs the sand chunk under the player instead of running the original.
 * Another prefix skips KillZone splashes while AquaWater.Active. A prefix and finalizer pair hides
 * DestroyIfOutsideSceneBounds.DownEffect for one UpdateSim call and then puts it back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Kumlu zeminde platform küçültmek yerine zemine kazı yapılır.
    [HarmonyPatch(typeof(MachoThrow2), "shrinkPlatform")]
    internal static class Patch_MachoThrow_SandDig
    {
        /// <summary>
        /// These field refs read the private physics and body fields of the patched instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerPhysics> physicsRef =
            AccessTools.FieldRefAccess<MachoThrow2, PlayerPhysics>("physics");
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerBody> bodyRef =
            AccessTools.FieldRefAccess<MachoThrow2, PlayerBody>("body");
        /// <summary>
        /// Last simulation tick seen per thrower, keyed by HierarchyNumber.
        /// </summary>
        private static readonly Dictionary<int, int> lastDig = new();

        private static bool Prefix(MachoThrow2 __instance)
        {
            // Without sand, or without a sand chunk under the player, the original shrink runs
            // unchanged.
            if (!DeepSim.HasSand) return true;
            DeepSim.Chunk c = DeepSim.ChunkOf(physicsRef(__instance)?.getAttachedGround());
            if (c == null) return true;
            int id = __instance.HierarchyNumber;
            int stamp = Updater.SimulationTicks;
            // Aynı atımın birden çok fizik taklidi aynı kazıyı tekrarlamasın.
            if (!lastDig.TryGetValue(id, out int prev) ||
                Mathf.Abs(stamp - prev) > 30)
                DeepSim.Dig(c, bodyRef(__instance).position.x);
            // The stamp is stored on every call, even one that did not dig. Because of Abs, a jump
            // back of more than 30 ticks also digs again.
            lastDig[id] = stamp;
            // Returning false skips the original shrinkPlatform.
            return false;
        }
    }

    // Aqua haritasında su sıçraması efektleri bastırılır.
    [HarmonyPatch(typeof(KillZone), "SpawnWaterSplash")]
    internal static class Patch_KillZone_NoSplash_Aqua
    {
        internal static int DebugBlocked;
        private static bool Prefix()
        {
            if (!AquaWater.Active) return true;
            DebugBlocked++;
            // Returning false skips the original splash spawn, and DebugBlocked counts the skipped
            // calls.
            return false;
        }
    }

    [HarmonyPatch(typeof(DestroyIfOutsideSceneBounds), nameof(DestroyIfOutsideSceneBounds.UpdateSim))]
    internal static class Patch_OutsideBounds_NoSplash_Aqua
    {
        internal static int DebugBlocked;

        private static void Prefix(DestroyIfOutsideSceneBounds __instance, out GameObject __state)
        {
            __state = null;
            if (!AquaWater.Active || __instance.DownEffect == null) return;
            __state = __instance.DownEffect;
            // Clearing DownEffect for the call keeps UpdateSim from spawning it, and __state
            // carries the object to the finalizer.
            __instance.DownEffect = null;
        }

        private static Exception Finalizer(DestroyIfOutsideSceneBounds __instance,
            GameObject __state, Exception __exception)
        {
            // The finalizer runs even if UpdateSim throws, so the effect is always restored.
            // Returning __exception unchanged lets Harmony rethrow it.
            if (__state != null)
            {
                __instance.DownEffect = __state;
                if (__instance.IsDestroyed) DebugBlocked++; // sınır anı geçici olarak sessiz kaldı
            }
            return __exception;
        }
    }
}
