/*
 * Turns a missile that enters the water into a dud and makes a stopping rocket engine near the
 * water hiss, but only while the water is active. Check marks the missile once. It slows the
 * missile's body, hides its flame, stops its smoke, plays a sound and calls Hiss for bubbles and
 * dust. The Harmony prefixes then skip the missile's UpdateSim, its Update and its non-water
 * collisions for as long as it stays in the dud set. Both sets keep their entries until Clear
 * empties them.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // A wet bomb and a guttering booster.
    internal static class AquaFire
    {
        /// <summary>
        /// A missile in this set skips its own simulation, its Update and its ordinary collision
        /// handling.
        /// </summary>
        static readonly HashSet<Missile> duds = new HashSet<Missile>();
        static readonly HashSet<RocketEngine> hissed = new HashSet<RocketEngine>();
        static readonly AccessTools.FieldRef<Missile, BoplBody> bodyRef = AccessTools.FieldRefAccess<Missile, BoplBody>("body");
        static readonly AccessTools.FieldRef<Missile, ParticleSystem> smokeRef = AccessTools.FieldRefAccess<Missile, ParticleSystem>("particleSmoke");

        internal static int DebugMissiles;
        internal static int DebugEngines;

        public static void Clear()
        {
            duds.Clear();
            hissed.Clear();
        }

        public static bool IsDud(Missile m)
        {
            return duds.Contains(m);
        }

        // True once the missile has met the water here.
        public static bool Check(Missile m)
        {
            // A missile already marked returns at once, so its body is damped only once and later
            // frames still skip its UpdateSim.
            if (duds.Contains(m)) return true;
            BoplBody body = bodyRef(m);
            // A body that is missing, destroyed, not yet set up or out of the water returns false,
            // so the original UpdateSim runs as normal.
            if (body == null || body.IsDestroyed || !body.HasBeenInitialized || !MiraVia.Shared.AquaWater.InWater(body.position)) return false;

            duds.Add(m);
            DebugMissiles++;

            // The charge doesn't touch anyone; the warhead stays behind in the water.
            PhysicsUtil.EditBody(m.GetComponent<IPhysicsCollider>(), delegate (ref PhysicsBody b)
            {
                // A velocity of (10, 0) becomes (1, 0), and gravity at 0.2 lets the warhead sink
                // slowly.
                b.velocity = b.velocity * DudKeep;
                b.gravityScale = DudGravity;
            });
            // The flame is hidden only when it is on its own object, so the missile itself stays
            // active.
            if (m.flameAnimator != null && m.flameAnimator.gameObject != m.gameObject) m.flameAnimator.gameObject.SetActive(false);
            ParticleSystem smoke = smokeRef(m);
            if (smoke != null) smoke.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmitting);
            AudioManager.Get()?.Play("endEngine");

            Hiss((Vector2)body.position, 1f);
            return true;
        }

        static void Hiss(Vector2 at, float strength)
        {
            MiraVia.Shared.ModAudio.Play(DeepSounds.Fizz, 0.35f * strength, UnityEngine.Random.Range(0.85f, 1.1f));
            AquaParticles fx = AquaParticles.Instance;
            if (fx == null) return;
            // Strength 1 gives 12 bubbles, and 0.8 gives RoundToInt(9.6) = 10.
            fx.Bubbles(at, Mathf.RoundToInt(12f * strength), 0.5f, 2.4f, 0.26f);
            for (int i = 0; i < 4; i++)
                fx.Emit(AquaParticles.Kind.Dust, at + UnityEngine.Random.insideUnitCircle * 0.4f, UnityEngine.Random.insideUnitCircle * 0.8f + Vector2.up * 0.8f,
                    UnityEngine.Random.Range(0.5f, 0.9f), UnityEngine.Random.Range(1f, 1.8f), new Color(0.9f, 0.95f, 1f, 0.18f), float.NegativeInfinity, 0.7f);
        }

        static readonly Fix DudKeep = (Fix)0.1;
        static readonly Fix DudGravity = (Fix)0.2;

        // First frame in the water that it's gone cool.
        public static void EngineDoused(RocketEngine e)
        {
            // HashSet.Add returns false for an engine already in the set, so each engine hisses
            // once until Clear.
            if (!hissed.Add(e)) return;
            DebugEngines++;
            Hiss(e.transform.position, 0.8f);
        }
    }

    // Past the water the charge has stopped, and its flame goes out.
    [HarmonyPatch(typeof(Missile), "UpdateSim")]
    internal static class Patch_Missile_UpdateSim_Aqua
    {
        static bool Prefix(Missile __instance)
        {
            // A false result makes Harmony skip the original UpdateSim.
            return !MiraVia.Shared.AquaWater.Active || !AquaFire.Check(__instance);
        }
    }

    // A missile that hits the water doesn't explode on it.
    [HarmonyPatch(typeof(Missile), "OnCollide")]
    internal static class Patch_Missile_OnCollide_Aqua
    {
        /// <summary>
        /// -2 means the layer has not been looked up yet. It differs from the -1 that NameToLayer
        /// returns for a missing name.
        /// </summary>
        static int water = -2;

        static bool Prefix(Missile __instance, CollisionInformation collision)
        {
            if (!MiraVia.Shared.AquaWater.Active) return true;
            if (water == -2) water = LayerMask.NameToLayer("Water");
            // Hits on anything other than water go ahead unless the missile is already a dud.
            if (collision.layer != water) return !AquaFire.IsDud(__instance);

            // Damage already done stands; the charge fouls first.
            AquaFire.Check(__instance);
            // A water hit is always swallowed, even when Check returns false because the body is
            // not yet in the water.
            return false;
        }
    }

    // The liquid's art belongs in it.
    [HarmonyPatch(typeof(BlackHole), "Init")]
    internal static class Patch_BlackHole_Init_Aqua
    {
        static void Postfix(BlackHole __instance)
        {
            // Adding 100 to the sorting order draws the black hole's sprite above the liquid's
            // art.
            if (MiraVia.Shared.AquaWater.Active && __instance.spriteRen != null) __instance.spriteRen.sortingOrder += 100;
        }
    }

    // It settles on the bottom, and the flare does not burn it.
    [HarmonyPatch(typeof(Missile), "Update")]
    internal static class Patch_Missile_Update_Aqua
    {
        static bool Prefix(Missile __instance)
        {
            return !MiraVia.Shared.AquaWater.Active || !AquaFire.IsDud(__instance);
        }
    }

    // A booster that goes out at or under the water hisses once.
    [HarmonyPatch(typeof(RocketEngine), "UpdateSim")]
    internal static class Patch_RocketEngine_Aqua
    {
        static readonly AccessTools.FieldRef<RocketEngine, bool> stopping = AccessTools.FieldRefAccess<RocketEngine, bool>("inStoppingAnimation");

        static void Postfix(RocketEngine __instance)
        {
            if (!MiraVia.Shared.AquaWater.Active || !stopping(__instance)) return;
            // The margin of 1 above the surface also counts engines that stop just over the water.
            if (__instance.transform.position.y < (float)MiraVia.Shared.AquaWater.Surface + 1f) AquaFire.EngineDoused(__instance);
        }
    }
}
