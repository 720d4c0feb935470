/*
 * Hooks the deep-water simulation into the game's tick, physics, collision and player movement
 * through Harmony, each hook acting only while a DeepSim flag is set. DeepSim ticks after each
 * simulation tick, DeepSim and then AquaDebris run before physics simulates, and the sand hooks
 * mute neighbours around movement checks, hop grounded players and skip some collision tests.
 */
using System;
using HarmonyLib;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_Tick_Deep
    {
        private static void Postfix(Fix deltaTime)
        { if (DeepSim.Active) DeepSim.Tick(deltaTime); }
    }

    [HarmonyPatch(typeof(DetPhysics), "Simulate")]
    internal static class Patch_DetPhysics_Simulate_Deep
    {
        private static void Prefix(DetPhysics __instance)
        {
            if (DeepSim.Active)
            {
                DeepSim.BeforePhysics(__instance);
                AquaDebris.BeforePhysics(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(BounceBall), "OnCollide")]
    internal static class Patch_BounceBall_OnCollide_Deep
    {
        private static void Postfix(CollisionInformation collision)
        { if (DeepSim.Active) DeepSim.RockCollided(collision); }
    }

    // ---------- Kum yürüyüşü (derin harita) ----------
    [HarmonyPatch(typeof(StickyRoundedRectangle), "maxMovementAllowed")]
    internal static class Patch_Sticky_SandWalk_Deep
    {
        private static bool Prefix(StickyRoundedRectangle __instance,
            out bool __state)
        {
            // __state tells the finalizer whether MuteNeighbours reported a mute; HasSand is
            // checked first, so MuteNeighbours is never called without sand.
            __state = DeepSim.HasSand && DeepSim.MuteNeighbours(__instance);
            return true;
        }
        /// <summary>
        /// Harmony runs finalizers even when the original throws, so Unmute follows every mute;
        /// returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state) DeepSim.Unmute();
            return __exception;
        }
    }
    [HarmonyPatch(typeof(PlayerPhysics), "Move")]
    internal static class Patch_PlayerPhysics_Move_Deep
    {
        private static readonly AccessTools.FieldRef<PlayerPhysics,
            PlayerBody> bodyRef = AccessTools.FieldRefAccess<PlayerPhysics,
            PlayerBody>("body");
        private static void Prefix(PlayerPhysics __instance)
        {
            if (!DeepSim.HasSand || !__instance.IsGrounded()) return;
            DeepSim.Hop(__instance, bodyRef(__instance));
        }
    }

    [HarmonyPatch(typeof(PhysTools), "CollisionTest", new[] {
        typeof(RoundedRect), typeof(RoundedRect), typeof(CollisionManifold) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    internal static class Patch_PhysTools_SandGhost
    {
        private static bool Prefix(RoundedRect __0, RoundedRect __1,
            ref bool __result)
        {
            // Returning true runs the original test; otherwise the result is forced to false and
            // the original is skipped, so rects with different GhostRect values never collide
            // while SandIsGhost is set.
            if (!DeepSim.SandIsGhost || DeepSim.GhostRect(__0) == DeepSim.GhostRect(__1))
                return true;
            __result = false;
            return false;
        }
    }
}
