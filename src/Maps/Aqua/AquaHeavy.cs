using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Boulders dropped while the aqua water is active are tracked for ground effects.
    /// Clear wipes state between sessions. A recycled Boulder's Drop re-Adds it.
    /// </summary>
    internal static class AquaHeavy
    {
        public static readonly List<Boulder> Boulders = new List<Boulder>();
        static readonly Dictionary<int, bool> rockBalls = new Dictionary<int, bool>();

        public static void Clear() { Boulders.Clear(); rockBalls.Clear(); }

        public static void Add(Boulder b)
        {
            // Only while aqua water is active. Duplicates are ignored, so re-adding on every drop
            // keeps one entry.
            if (!MiraVia.Shared.AquaWater.Active || b == null || Boulders.Contains(b)) return;
            Boulders.Add(b);
            var sr = b.GetComponent<SpriteRenderer>();
            // Background sprites get a sorting order of at most 5.
            if (sr != null && sr.sortingLayerName == "background")
                sr.sortingOrder = Mathf.Min(sr.sortingOrder, 5); // cap the background sorting order
        }

        /// <summary>Whether a body carries a BounceBall; cached per instance id.</summary>
        public static bool IsRockBall(PhysicsParent pp)
        {
            // The first answer sticks per instance id until Clear, even if a pooled id is reused.
            if (rockBalls.TryGetValue(pp.instanceId, out var v)) return v;
            v = pp.fixTrans != null && pp.fixTrans.GetComponent<BounceBall>() != null;
            rockBalls[pp.instanceId] = v;
            return v;
        }
    }

    /// <summary>Boulder state lives the drop cycle: re-Add on every Drop so recycled ones rejoin.</summary>
    [HarmonyPatch(typeof(Boulder), "Drop")]
    static class Patch_Boulder_Drop_Aqua
    {
        /// <summary>
        /// Runs after Drop, so every drop, recycled ones included, reaches Add.
        /// </summary>
        static void Postfix(Boulder __instance) => AquaHeavy.Add(__instance);
    }
}
