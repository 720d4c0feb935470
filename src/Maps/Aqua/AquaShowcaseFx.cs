/*
 * Restyles two abilities on Aqua maps through Harmony postfixes. After MachoThrow2 enters its
 * ability, the boulder dummy's sprite and the smoke colour are changed to match the Aqua block the
 * player stands on. A boulder ground passes on its own sprite instead. After a RocketEngine is
 * initialised on a DeepSim sand chunk, the sand field sinks at that x and bubbles spawn. Both
 * patches change only visuals and debug counters.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // Kaya atışı: kaya görünümü ve toz rengi, üzerinde durulan Aqua bloğunun stiline göre seçilir.
    [HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]
    internal static class Patch_MachoThrow_AquaRock
    {
        private static readonly AccessTools.FieldRef<MachoThrow2, SpriteRenderer> dummyRef =
            AccessTools.FieldRefAccess<MachoThrow2, SpriteRenderer>("boulderDummy");
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerPhysics> physicsRef =
            AccessTools.FieldRefAccess<MachoThrow2, PlayerPhysics>("physics");
        internal static string DebugLast;

        /// <summary>
        /// The attached ground comes from the player's physics. It is null while airborne, and then
        /// nothing changes.
        /// </summary>
        private static void Postfix(MachoThrow2 __instance)
        {
            AquaMapDef def = AquaMaps.Current;
            PlayerPhysics physics = physicsRef(__instance);
            StickyRoundedRectangle ground = physics?.getAttachedGround();
            SpriteRenderer dummy = dummyRef(__instance);
            // The existing dummy sprite is required because its width sizes the replacement
            // boulder sprite.
            if (def == null || ground == null || dummy == null || dummy.sprite == null) return;
            // AquaBuilder.Blocks and def.Blocks are parallel by index, so a ground found in the
            // list maps to its style.
            int idx = AquaBuilder.Blocks.IndexOf(ground);
            if (idx < 0 || idx >= def.Blocks.Length)
            {
                // Aqua bloğu değil: zemin bir kayaysa kaya onun görünümünü alır.
                SpriteRenderer gr = ground.GetComponent<SpriteRenderer>();
                if (gr != null && ground.CompareTag("boulder") && gr.sprite != null)
                {
                    dummy.sprite = gr.sprite;
                    dummy.color = gr.color;
                }
                return;
            }
            AquaStyle style = def.Blocks[idx].Style;
            dummy.sprite = AquaSprites.Boulder(style, dummy.sprite.bounds.size.x);
            // The dummy is set to white so the styled sprite is not tinted by the previous colour.
            dummy.color = Color.white;
            DebugLast = style.ToString();
            // The array is cloned before writing, so the original array object is never modified;
            // only the clone is assigned back.
            Color[] c = (Color[])__instance.boulderSmokeColors.Clone();
            // Only the entry indexed by the ground's platform type is replaced, so the array must
            // be longer than that enum value.
            c[(int)ground.platformType] = AquaGroundFx.Debris(style);
            __instance.boulderSmokeColors = c;
        }
    }

    // Roket motoru kum bloğuna kurulursa: kum çöker, baloncuklar çıkar.
    [HarmonyPatch(typeof(RocketEngine), "RocketEngineInit")]
    internal static class Patch_RocketEngine_Sand
    {
        /// <summary>
        /// Counts engines initialised on sand chunks.
        /// </summary>
        internal static int DebugOnSand;
        private static void Postfix(StickyRoundedRectangle srr, Vec2 position)
        {
            // A null chunk means this surface is not DeepSim sand, so the game's behaviour is left
            // alone.
            if (DeepSim.ChunkOf(srr) == null) return;
            DebugOnSand++;
            // The null-conditional calls skip each effect when its singleton does not exist.
            SandField.Instance?.Sink((float)position.x, 1.5f, 0.75f, 2.6f);
            AquaParticles.Instance?.Bubbles((Vector2)position, 10, 0.5f, 1.6f, 0.26f);
        }
    }

}
