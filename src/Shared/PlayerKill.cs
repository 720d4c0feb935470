/*
 * Finds a player's SlimeController and kills it, reading non-public fields of SlimeController and
 * Player through Harmony field refs. SlimeOf locates the controller. CanKillNow and ActiveForm
 * check whether the main body or an ability form is currently live. Kill first exits each active
 * form with isDead and then calls killPlayer. It stops as soon as it sees a change showing the
 * death, a revive or a clone loss has already happened.
 */
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Shared
{
    // Oyuncu öldürme yardımcıları: ölüm, aktif yetenek formlarının ExitAbility'si dahil,
    // oyunun kendi PlayerCollision.killPlayer yolundan gider.
    internal static class PlayerKill
    {
        private static readonly AccessTools.FieldRef<SlimeController, System.Collections.Generic.List<AbilityMonoBehaviour>> abilitiesRef
            = AccessTools.FieldRefAccess<SlimeController, System.Collections.Generic.List<AbilityMonoBehaviour>>("abilities");
        private static readonly AccessTools.FieldRef<Player, SlimeController> setterRef
            = AccessTools.FieldRefAccess<Player, SlimeController>("positionSetterLastFrame");
        private static readonly AccessTools.FieldRef<Player, SlimeController> setterNowRef
            = AccessTools.FieldRefAccess<Player, SlimeController>("positionSetterThisFrame");

        /// <summary>
        /// Prefers this frame's position setter, then last frame's. Failing both, it scans every
        /// SlimeController for one whose playerNumber equals the player's Id. Returns null if none
        /// is found.
        /// </summary>
        public static SlimeController SlimeOf(Player player)
        {
            if (player == null) return null;
            SlimeController slime = setterNowRef(player);
            if (slime == null || slime.IsDestroyed) slime = setterRef(player);
            if (slime != null && !slime.IsDestroyed) return slime;
            foreach (SlimeController sc in UnityEngine.Object.FindObjectsOfType<SlimeController>())
                if (sc != null && !sc.IsDestroyed && sc.playerNumber == player.Id) return sc;
            return null;
        }

        // Öldürülebilir mi: ana gövde aktif YA DA aktif bir yetenek formu var.
        public static bool CanKillNow(SlimeController slime)
        {
            if (slime == null || slime.IsDestroyed) return false;
            // An active main body is enough, whatever the ability forms are doing.
            if (slime.gameObject.activeInHierarchy) return true;
            var abs = abilitiesRef(slime);
            if (abs == null) return false;
            // A form counts only if it is active and carries an IAbilityComponent.
            foreach (AbilityMonoBehaviour ab in abs)
                if (ab != null && !ab.IsDestroyed && ab.gameObject.activeInHierarchy
                    && ab.GetComponent<IAbilityComponent>() != null) return true;
            return false;
        }

        // Ana gövde pasifken aktif olan yetenek formu (yoksa null).
        public static AbilityMonoBehaviour ActiveForm(SlimeController slime)
        {
            // Also returns null when the main body is active, so null means either that no form is
            // live or that the body is.
            if (slime == null || slime.IsDestroyed || slime.gameObject.activeInHierarchy) return null;
            var abs = abilitiesRef(slime);
            if (abs == null) return null;
            foreach (AbilityMonoBehaviour ab in abs)
                if (ab != null && !ab.IsDestroyed && ab.gameObject.activeInHierarchy
                    && ab.GetComponent<IAbilityComponent>() != null) return ab;
            return null;
        }

        // Aktif formlar isDead ile çıkarılır, ardından ana gövde öldürülür; bu sırada ölüm
        // gerçekleşmişse (dirilme/klon dahil) durur.
        public static void Kill(SlimeController slime, Player player, int killerId, bool spawnEffect)
        {
            if (slime == null || slime.IsDestroyed || player == null) return;
            // Snapshots taken before any exit. Died treats any change to them as proof that a
            // kill, revive or clone loss already happened during an ExitAbility.
            int alive = player.playersAndClonesStillAlive;
            ReviveStatus extra = player.ExtraLife;
            bool Died() { return slime == null || slime.IsDestroyed
                || player.playersAndClonesStillAlive != alive || player.ExtraLife != extra; }  // dirilme/klon

            var abs = abilitiesRef(slime);
            if (abs != null)
            {
                // Iterates over a copy because ExitAbility may change the abilities list.
                foreach (AbilityMonoBehaviour ab in new System.Collections.Generic.List<AbilityMonoBehaviour>(abs))
                {
                    // Checked before each form, so no second death is applied after one has
                    // already happened.
                    if (Died()) return;
                    if (ab == null || ab.IsDestroyed || !ab.gameObject.activeInHierarchy) continue;
                    IAbilityComponent iab = ab.GetComponent<IAbilityComponent>();
                    if (iab == null) continue;
                    FixTransform ft = ab.GetComponent<FixTransform>();
                    // The exit position is the form's FixTransform position, or the player's
                    // position if the form has none.
                    iab.ExitAbility(new AbilityExitInfo
                    {
                        isDead = true, killerId = killerId,
                        position = ft != null ? ft.position : player.Position,
                        causeOfDeath = CauseOfDeath.Generic
                    });
                }
            }
            // Checked again so killPlayer is not called if exiting a form already caused the
            // death.
            if (Died()) return;
            // If there is no active collision, nothing more happens.
            PlayerCollision pc = slime.GetActivePlayerCollision();
            if (pc != null && !pc.IsDestroyed)
                pc.killPlayer(killerId, spawnEffect, spawnRemains: true, cod: CauseOfDeath.Generic);
        }
    }
}
