using BoplFixedMath;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Maps.Aqua;

// Falling-water beam: grows quickly out to AquaWater.BeamRange.
internal static class AquaBeam
{
    /// <summary>
    /// Reach goes from 15% at t = 0 to 50% at 0.175 s and to full range at 0.35 s or later.
    /// </summary>
    public static readonly Fix Grow = (Fix)0.35;

    // current reach of the falling-water beam: BeamRange scaled by growth over Grow seconds (at least 15%)
    public static Fix Reach(Fix timePassed) => AquaWater.BeamRange * Fix.Clamp(timePassed / Grow, (Fix)0.15, Fix.One);
}

// Forget the beam's tracked state whenever the ability is entered, stopped or exited.
[HarmonyPatch]
internal static class Patch_Beam_Lifetime_Aqua
{
    /// <summary>
    /// The ExitAbility overload taking AbilityExitInfo is picked explicitly by its parameter list.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Beam), "OnEnterAbility");
        yield return AccessTools.Method(typeof(Beam), "Stop");
        yield return AccessTools.Method(typeof(Beam), "ExitAbility", new[] { typeof(AbilityExitInfo) });
    }
    /// <summary>
    /// A prefix clears the tracked state before each original method runs.
    /// </summary>
    static void Prefix(Beam __instance) => Patch_Beam_UpdateBeam_Aqua.Forget(__instance);
}
