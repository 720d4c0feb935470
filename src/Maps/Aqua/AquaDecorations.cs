/*
 * Creates one child sprite under a block for each decoration the layout returns for it. Plant
 * kinds and glowing kinds also get an AquaSway whose amplitude, speed and phase come from the
 * decoration's kind, underwater flag and seed. AquaSway records the object's local rotation on its
 * first frame and then adds a two-sine wobble to it every frame.
 */
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Bir blogun sus ogelerini olusturur; bitkiler ve parlayan ogeler sallanir.
    /// </summary>
    internal static class AquaDecorations
    {
        public static void Attach(Transform block, AquaMapDef map, int index)
        {
            foreach (var decor in AquaLayout.DecorFor(map, index))
            {
                var go = new GameObject("MitarelMod_AquaDecor_" + decor.Kind);
                go.transform.SetParent(block, false);
                go.transform.localPosition = new Vector3(decor.LocalX, decor.LocalY, 0f);
                go.transform.localRotation = Quaternion.Euler(0f, 0f, decor.LocalRotDeg);
                go.transform.localScale = Vector3.one * decor.Scale;
                var sprite = go.AddComponent<SpriteRenderer>();
                sprite.sprite = AquaSprites.Decor(decor.Kind, decor.Seed);
                sprite.sortingLayerName = "background";
                // Back decorations use order 0, and all others use order 5.
                sprite.sortingOrder = decor.Back ? 0 : 5;
                if (decor.Kind == DecorKind.Seagrass || decor.Kind == DecorKind.Kelp
                    || decor.Kind == DecorKind.Anemone || decor.Kind == DecorKind.SeaFan)
                {
                    var sway = go.AddComponent<AquaSway>();
                    // Kelp sways 7°, sea fans 2.5° and other plants 5°, cut to 45% above water;
                    // above-water kelp gets 7 × 0.45 = 3.15°. Above-water plants also move at
                    // twice the base speed.
                    float amp = decor.Kind == DecorKind.Kelp ? 7f
                        : decor.Kind == DecorKind.SeaFan ? 2.5f : 5f;
                    sway.Amp = amp * (decor.Underwater ? 1f : 0.45f);
                    sway.Speed = (decor.Underwater ? 1.1f : 2.2f) + AquaArt.Hash01(decor.Seed, 1, 5) * 0.6f;
                    sway.Phase = AquaArt.Hash01(decor.Seed, 2, 5) * 6.28f;
                }
                else if (decor.Kind == DecorKind.GlowDrip || decor.Kind == DecorKind.Lantern
                         || decor.Kind == DecorKind.SeaPen || decor.Kind == DecorKind.GlowCoral)
                {
                    var sway = go.AddComponent<AquaSway>();
                    // Lanterns use 6°, glow drips 4° and the rest 2.5°, all at a slower base speed
                    // than plants.
                    sway.Amp = decor.Kind == DecorKind.Lantern ? 6f
                        : decor.Kind == DecorKind.GlowDrip ? 4f : 2.5f;
                    sway.Speed = 0.6f + AquaArt.Hash01(decor.Seed, 1, 5) * 0.4f;
                    sway.Phase = AquaArt.Hash01(decor.Seed, 2, 5) * 6.28f;
                }
            }
        }
    }

    /// <summary>
    /// Nesneyi baslangic acisi etrafinda iki sinus dalgasiyla sallar.
    /// </summary>
    internal sealed class AquaSway : MonoBehaviour
    {
        public float Amp = 5f;
        public float Speed = 1.2f;
        public float Phase;
        Quaternion baseRot;
        bool init;

        /// <summary>
        /// The base rotation is captured on the first LateUpdate, so the sway is relative to
        /// whatever local rotation the object has at that point.
        /// </summary>
        void LateUpdate()
        {
            if (!init)
            {
                baseRot = transform.localRotation;
                init = true;
            }
            float t = Time.time;
            // A main sine plus one at 2.3 times the frequency and a quarter of the amplitude, so
            // the angle stays within ±1.25×Amp; Amp 5 gives at most ±6.25°.
            float angle = Mathf.Sin(t * Speed + Phase) * Amp
                + Mathf.Sin(t * Speed * 2.3f + Phase * 1.7f) * Amp * 0.25f;
            transform.localRotation = baseRot * Quaternion.Euler(0f, 0f, angle);
        }
    }
}
