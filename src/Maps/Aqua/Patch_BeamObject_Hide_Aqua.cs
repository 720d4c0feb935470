/*
 * Runs after every BeamObject.SetDimensions call. It records the beam's visual width by beamId,
 * and while aqua water is active and the beam's base lies below the surface, it turns the beam's
 * sprites off and stops its flare particles. The hidden set tracks which beams are off, so sprites
 * are only toggled on a change of side. Clear restores every hidden beam and empties both
 * collections.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Tabani su yuzeyinin altinda kalan lazer demetlerinin gorsellerini gizler,
    /// yuzeye cikinca geri acar; her demetin gorsel genisligini kaydeder.
    /// </summary>
    [HarmonyPatch(typeof(BeamObject), "SetDimensions")]
    internal static class Patch_BeamObject_Hide_Aqua
    {
        /// <summary>
        /// Keyed by beamId and overwritten on every SetDimensions call.
        /// </summary>
        internal static readonly Dictionary<int, float> Widths = new Dictionary<int, float>();
        static readonly HashSet<BeamObject> hidden = new HashSet<BeamObject>();

        /// <summary>
        /// Counts hidden beams that still exist, are active in the hierarchy and have their white
        /// sprite disabled.
        /// </summary>
        internal static int DebugHidden
        {
            get
            {
                int count = 0;
                foreach (var o in hidden)
                    if (o != null && o.gameObject.activeInHierarchy
                        && o.beamEffect != null && !o.beamEffect.white.enabled) count++;
                return count;
            }
        }

        internal static void Clear()
        {
            // Beams are re-enabled before the set is emptied, otherwise they would stay invisible.
            foreach (var o in hidden) if (o != null) Set(o, true);
            hidden.Clear();
            Widths.Clear();
        }

        static void Set(BeamObject o, bool on)
        {
            var effect = o.beamEffect;
            if (effect == null) return;
            foreach (var sprite in new[] { effect.white, effect.yellow, effect.orange,
                                           effect.red, effect.additiveGlow })
                if (sprite != null) sprite.enabled = on;
            if (!on)
            {
                if (effect.particleFlareTOP != null) effect.particleFlareTOP.Stop();
                if (effect.particleFlareBOT != null) effect.particleFlareBOT.Stop();
            }
        }

        static void Postfix(BeamObject __instance, Vec2 basePos, Fix width,
                            Fix age, AnimationCurveFixed scaleAnim)
        {
            // Gorsel genislik = width * baseWidth01 * scaleAnim * 2
            Widths[__instance.beamId] = (float)(width * __instance.baseWidth01
                * scaleAnim.Evaluate(age) * (Fix)2f);
            // Removes entries whose beam objects were destroyed.
            hidden.RemoveWhere(o => o == null);
            bool underwater = MiraVia.Shared.AquaWater.Active
                              && basePos.y < MiraVia.Shared.AquaWater.Surface;
            // The results of Add and Remove gate the toggling, so sprites change only when a beam
            // crosses the surface.
            if (underwater) { if (hidden.Add(__instance)) Set(__instance, false); }
            else if (hidden.Remove(__instance)) Set(__instance, true);
        }
    }
}
