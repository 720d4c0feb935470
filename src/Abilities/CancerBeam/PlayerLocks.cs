/*
 * Holds players in place by fixed-point position. While a player has an entry, every Tick writes
 * the stored position back into the body, the transform and the player record and clears both
 * velocities, and a Harmony prefix skips that slime's own simulation step. An entry lasts only a
 * short countdown, so callers keep a player held by calling Hold again each step. Release,
 * ResetAll, running out, death or a destroyed slime remove the entry. The countdown pauses while
 * game time is stopped, but pinning goes on.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Fix-tabanlı oyuncu kilidi: kilitli oyuncunun Fix pozisyonu her adımda sabitlenir ve hızı sıfırlanır.
    /// Zaman durdurma sırasında kilit süresi işlemez.
    /// </summary>
    internal static class PlayerLocks
    {
        /// <summary>
        /// One held player: the slime to pin, the position to pin it to, the remaining time in game
        /// seconds, and the flags reported by Stunned and Hidden.
        /// </summary>
        private sealed class Lock
        {
            public SlimeController Slime;
            public Vec2 At;
            public Fix Left;
            public bool Stun;
            public bool Hidden;
        }

        /// <summary>
        /// Keyed by player number, with at most one entry per player, so a repeated Hold updates
        /// the existing entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Lock> locks = new System.Collections.Generic.Dictionary<int, Lock>();
        public static bool Any { get { return locks.Count > 0; } }

        public static bool Locked(int playerId) { return locks.ContainsKey(playerId); }
        public static bool Stunned(int playerId) { Lock l; return locks.TryGetValue(playerId, out l) && l.Stun; }
        public static bool Hidden(int playerId) { Lock l; return locks.TryGetValue(playerId, out l) && l.Hidden; }

        public static void Hold(int playerId, SlimeController slime, Vec2 at, bool hidden = false)
        {
            if (slime == null || slime.IsDestroyed) return;
            Lock l;
            if (!locks.TryGetValue(playerId, out l)) locks[playerId] = l = new Lock();
            // The countdown is raised to at least two fixed steps but never lowered. For example,
            // a fresh entry starts at 0 and becomes 2 × FixedTimeStep, so two Ticks of that length
            // end it unless Hold runs again in between.
            l.Slime = slime; l.At = at; l.Left = Fix.Max(l.Left, (Fix)2L * GameTime.FixedTimeStep);
            // Each Hold clears the stun flag and replaces the hidden flag with the argument.
            l.Stun = false; l.Hidden = hidden;
            // Pins at once, so the held position applies in this step rather than on the next
            // Tick.
            Pin(l);
        }

        public static void Release(int playerId) { locks.Remove(playerId); }

        /// <summary>
        /// Writes the target into the physics body, the Unity transform and the player record so
        /// all three agree, and zeroes both velocity parts so no motion is left in the body when
        /// the entry ends.
        /// </summary>
        private static void Pin(Lock l)
        {
            var s = l.Slime;
            if (s == null || s.IsDestroyed || s.body == null) return;
            // pozisyonu ve hızı geri bas
            s.body.position = l.At;
            s.body.selfImposedVelocity = Vec2.zero;
            s.body.externalVelocity = Vec2.zero;
            s.transform.position = (UnityEngine.Vector2)l.At;
            var p = PlayerHandler.Get()?.GetPlayer(s.playerNumber);
            if (p != null) p.Position = l.At; // oyuncu konumu da sabit
        }

        /// <summary>
        /// Call once per simulation step with that step's length.
        /// </summary>
        public static void Tick(Fix dt)
        {
            if (locks.Count == 0) return;
            bool timeStopped = GameTime.IsTimeStopped();
            // Keys are copied into a reused list because entries are removed inside the loop, and
            // sorted so players are handled in ascending player number.
            keys.Clear();
            keys.AddRange(locks.Keys);
            keys.Sort();
            foreach (var key in keys)
            {
                var l = locks[key];
                var player = PlayerHandler.Get().GetPlayer(key);
                // Dead or missing players and destroyed slimes are dropped without being pinned.
                if (player == null || !player.IsAlive || l.Slime == null || l.Slime.IsDestroyed)
                {
                    locks.Remove(key);
                    continue;
                }
                // While time is stopped the countdown stays put, yet the player is still pinned
                // below.
                if (!timeStopped) l.Left -= dt;
                if (l.Left <= Fix.Zero)
                {
                    locks.Remove(key);
                    continue;
                }
                Pin(l);
            }
        }

        internal static int DebugStuns;

        public static void ResetAll() { locks.Clear(); } // maç sınırı
        private static readonly System.Collections.Generic.List<int> keys = new System.Collections.Generic.List<int>(); // allocation yok
    }

    // Fix-kilitli oyuncunun slime'ı fizik güncellemesi yapmasın
    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.UpdateSim))]
    internal static class Patch_Slime_Locked
    {
        [HarmonyPriority(600)]
        private static bool Prefix(SlimeController __instance)
        {
            // Returning false skips UpdateSim for a held player; the Any check avoids the
            // dictionary lookup when nothing is held.
            return !PlayerLocks.Any || !PlayerLocks.Locked(__instance.playerNumber);
        }
    }
}
