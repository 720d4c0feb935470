/*
 * Hooks the game's session and level-loading code so extra underwater levels, numbered after the
 * vanilla ones, can be picked, loaded and built. The session patches widen the played-level bag,
 * and they swap in or prewarm an aqua level when one is chosen. The transpilers reroute scene
 * loads through AquaMaps.LoadLevelScene. The GameSessionHandler.Awake prefix consumes
 * AquaMaps.Pending, applies it and builds the map. Two Updater patches advance the beam player
 * locks each simulation tick and reset them before each level load.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiraVia.Maps.Aqua
{

    [HarmonyPatch(typeof(GameSession), "Init")]
    internal static class Patch_GameSession_Init_Aqua
    {
        /// <summary>
        /// Resolved once so the postfix can read the private static bag and also replace the array
        /// itself.
        /// </summary>
        static readonly AccessTools.FieldRef<bool[]> bagRef =
            AccessTools.StaticFieldRefAccess<bool[]>(AccessTools.Field(typeof(GameSession), "playedLevelsBag"));

        static void Postfix()
        {
            var bag = bagRef();
            // Aqua levels use indices from VanillaCount upward, so the bag needs a slot for every
            // vanilla and aqua level. A shorter bag is swapped for a larger copy that keeps its
            // flags, while a null bag or one that is already long enough is left alone.
            int want = AquaMaps.VanillaCount + AquaMaps.Count;
            if (bag != null && bag.Length < want)
            {
                var grown = new bool[want];
                Array.Copy(bag, grown, bag.Length);
                bagRef() = grown;
            }
        }
    }

    [HarmonyPatch(typeof(GameSession), "RandomBagLevel")]
    internal static class Patch_GameSession_RandomBagLevel_Aqua
    {
        static void Postfix(ref int __result)
        {
            // A level drawn from the bag may be exchanged for a random aqua level, which is also
            // forced as the current level. Any aqua result then has its sprites prewarmed; its
            // entry in AquaMaps.All is the level number minus VanillaCount.
            if (AquaMaps.WantsReplace(__result))
            {
                __result = AquaMaps.RandomAquaLevel();
                AquaMaps.ForceCurrentLevel(__result);
            }
            if (AquaMaps.IsAquaLevel(__result))
                AquaSprites.Prewarm(AquaMaps.All[__result - AquaMaps.VanillaCount]);
        }
    }

    [HarmonyPatch(typeof(GameSession), "SetCurrentLevel")]
    internal static class Patch_GameSession_SetCurrentLevel_Aqua
    {
        static void Postfix(byte nextLevel)
        {
            if (AquaMaps.IsAquaLevel(nextLevel))
                AquaSprites.Prewarm(AquaMaps.All[nextLevel - AquaMaps.VanillaCount]);
        }
    }

    
    [HarmonyPatch(typeof(GameSessionHandler), "LoadNextLevelScene")]
    internal static class Patch_GameSessionHandler_LoadNextLevelScene_Aqua
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Only the LoadScene(int, LoadSceneMode) overload matches, and the replacement takes
            // the same parameters, so the arguments already on the stack fit it unchanged.
            var target = AccessTools.Method(typeof(SceneManager), nameof(SceneManager.LoadScene),
                new[] { typeof(int), typeof(LoadSceneMode) });
            var mine = AccessTools.Method(typeof(AquaMaps), nameof(AquaMaps.LoadLevelScene),
                new[] { typeof(int), typeof(LoadSceneMode) });
            int replaced = 0;
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Call && ins.operand as System.Reflection.MethodInfo == target)
                {
                    ins.operand = mine;
                    replaced++;
                }
                yield return ins;
            }
            if (replaced == 0)
                Plugin.Log.LogWarning("Aqua: LoadNextLevelScene icinde LoadScene bulunamadi (oyun guncellenmis olabilir)");
        }
    }

    [HarmonyPatch(typeof(CharacterSelectHandler_online), "ForceStartGame")]
    internal static class Patch_CharacterSelectOnline_Aqua
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var target = AccessTools.Method(typeof(SceneManager), nameof(SceneManager.LoadScene),
                new[] { typeof(int) });
            var mine = AccessTools.Method(typeof(AquaMaps), nameof(AquaMaps.LoadLevelScene),
                new[] { typeof(int) });
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Call && ins.operand as System.Reflection.MethodInfo == target)
                    ins.operand = mine;
                yield return ins;
            }
        }
    }

    [HarmonyPatch(typeof(GameSessionHandler), "Awake")]
    internal static class Patch_GameSessionHandler_Awake_Aqua
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(GameSessionHandler __instance)
        {
            // Pending is cleared as soon as it is read so it cannot carry into a later load, and
            // it only counts when the loading scene has build index 6.
            var map = AquaMaps.Pending;
            AquaMaps.Pending = null;
            if (map != null && __instance.gameObject.scene.buildIndex != 6)
                map = null;
            // With nothing pending, offline non-replay play in an aqua-only or depths-only mode
            // picks a random aqua level itself, but only in build index 6 while the current level
            // is still 0.
            if (map == null && (AquaMaps.OnlyAquaMaps || AquaMaps.OnlyDepthsMaps) && !GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay)
            {
                if (__instance.gameObject.scene.buildIndex == 6 && GameSession.CurrentLevel() == 0)
                {
                    int picked = AquaMaps.RandomAquaLevel();
                    AquaMaps.ForceCurrentLevel(picked);
                    map = AquaMaps.All[picked - AquaMaps.VanillaCount];
                }
            }
            // Apply and the three Clear calls run even for a null map, so beam and simulation
            // state is reset on every level. A failing Build is logged instead of escaping Awake.
            AquaMaps.Apply(map);
            Patch_Beam_UpdateBeam_Aqua.Clear();
            Patch_BeamObject_Hide_Aqua.Clear();
            DeepSim.Clear();
            if (map == null)
                return;
            try { AquaBuilder.Build(__instance, map); }
            catch (Exception e) { Plugin.Log.LogError("Aqua haritasi kurulamadi: " + e); }
        }
    }

    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_Tick_AquaLocks
    {
        static void Postfix(Fix deltaTime)
        {
            MiraVia.Abilities.CancerBeam.PlayerLocks.Tick(deltaTime);
        }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_Updater_PreLevelLoad_AquaLocks
    {
        static void Postfix()
        {
            MiraVia.Abilities.CancerBeam.PlayerLocks.ResetAll();
        }
    }

}
