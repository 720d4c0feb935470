/*
 * Replaces Beam.UpdateGlowEffects while aqua water is active and the fire point lies below the
 * surface. In that case it raycasts from the beam's offset tip along the staff direction up to
 * BeamRange and calls the private UpdateGlowEffect with the resulting length. It then hides the
 * reflection glow object, records debug values and returns false so the original method is
 * skipped. In every other case it returns true, and the original runs.
 */
using System;
using AccessTools = HarmonyLib.AccessTools;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Su altindan atilan lazerde glow'u ilk engele (ya da menzile) kadar uzatir
    /// ve su yansimasini kapatir. Normal haritalarda orijinal metot calisir.
    /// </summary>
    [HarmonyPatch(typeof(Beam), "UpdateGlowEffects")]
    internal static class Patch_Beam_Glow_Aqua
    {
        /// <summary>
        /// These delegates and field refs are bound once to private Beam members and then reused on
        /// every call.
        /// </summary>
        static readonly Func<Beam, Vec2> firePos = AccessTools.MethodDelegate<Func<Beam, Vec2>>(
            AccessTools.Method(typeof(Beam), "FirePos"));
        static readonly AccessTools.FieldRef<Beam, Vec2> staffDir =
            AccessTools.FieldRefAccess<Beam, Vec2>("staffDir");
        static readonly AccessTools.FieldRef<Beam, SpriteRenderer> glowRef =
            AccessTools.FieldRefAccess<Beam, SpriteRenderer>("preGlowRen");
        static readonly AccessTools.FieldRef<Beam, SpriteRenderer> reflRef =
            AccessTools.FieldRefAccess<Beam, SpriteRenderer>("preGlowRen_refl");
        static readonly Action<Beam, SpriteRenderer, Vector2, Vector2, float> update =
            AccessTools.MethodDelegate<Action<Beam, SpriteRenderer, Vector2, Vector2, float>>(
                AccessTools.Method(typeof(Beam), "UpdateGlowEffect"));

        // test cercevesi icin son su isigi
        internal static Vector2 DebugDir;
        internal static float DebugLength;
        internal static int DebugTicks;

        static bool Prefix(Beam __instance)
        {
            if (!MiraVia.Shared.AquaWater.Active) return true;
            Vec2 origin = firePos(__instance);
            // yuzeyin ustunden atilan lazerde orijinal metot calisir
            if (origin.y >= MiraVia.Shared.AquaWater.Surface) return true;
            var det = DetPhysics.Get();
            Vec2 dir = staffDir(__instance);
            // The ray starts beamOffset along the staff direction from the fire position.
            Vec2 end = origin + dir * __instance.beamOffset;
            // glow ilk engele ya da menzile kadar uzar
            Fix range = MiraVia.Shared.AquaWater.BeamRange;
            var near = det.RaycastToClosest(end, dir, range, det.beamHitMask);
            // The nearest hit distance is used when the hit lies closer than the range; with range
            // 30, a hit at 12 gives 12, and no hit gives 30.
            Fix length = (bool)near && near.nearDist < range ? near.nearDist : range;
            update(__instance, glowRef(__instance), (Vector2)end, (Vector2)dir, (float)length);
            // su yansimasini kapat
            var refl = reflRef(__instance);
            // The reflection object is only switched off here; this method never turns it back on.
            if (refl != null && refl.gameObject.activeSelf) refl.gameObject.SetActive(false);
            DebugDir = (Vector2)dir;
            DebugLength = (float)length;
            // Counts the underwater calls this prefix has handled.
            DebugTicks++;
            return false;
        }
    }
}
