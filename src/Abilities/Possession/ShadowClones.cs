/*
 * Answers two questions about players: who is in the fight, and whether two player numbers are on
 * the same side. It first looks once for a class with this same full name in another loaded
 * assembly and binds its Combatants and SameSide methods. Without such a class or method it falls
 * back to the game's player handler, using its full player list and a team comparison. The lookup
 * result stays in static delegates for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MiraVia.Abilities.Possession
{
    /// <summary>
    /// Baska bir derlemedeki ayni adli ShadowClones sinifina yansima ile baglanir; o yoksa
    /// PlayerHandler uzerinden oyuncu listesi ve takim karsilastirmasi kullanilir.
    /// </summary>
    internal static class ShadowClones
    {
        /// <summary>
        /// Set before searching, so the assembly scan happens at most once even if nothing is
        /// found; assemblies loaded afterwards are never seen.
        /// </summary>
        private static bool looked;
        private static Func<System.Collections.Generic.IEnumerable<Player>> combatants;
        private static Func<int, int, bool> sameSide;

        private static void Look()
        {
            if (looked) return;
            looked = true;
            var self = typeof(ShadowClones).Assembly;
            // The own assembly is skipped so the class never binds to itself.
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm == self) continue;
                System.Type t;
                // GetType can throw for some assemblies; those are skipped.
                try { t = asm.GetType("MiraVia.Abilities.Possession.ShadowClones", false); } catch (System.Exception) { continue; }
                if (t == null) continue;
                var comb = t.GetMethod("Combatants", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, System.Type.EmptyTypes, null);
                // Only a parameterless static method whose return type fits IEnumerable<Player> is
                // accepted. CreateDelegate with throwOnBindFailure false returns null when it
                // can't bind directly, and a reflective Invoke wrapper is used instead.
                if (comb != null && typeof(System.Collections.Generic.IEnumerable<Player>).IsAssignableFrom(comb.ReturnType))
                    combatants = (Func<System.Collections.Generic.IEnumerable<Player>>)System.Delegate.CreateDelegate(typeof(Func<System.Collections.Generic.IEnumerable<Player>>), comb, false)
                        ?? (() => comb.Invoke(null, null) as System.Collections.Generic.IEnumerable<Player>);
                var sm = t.GetMethod("SameSide", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(int), typeof(int) }, null);
                if (sm != null && sm.ReturnType == typeof(bool))
                    sameSide = (Func<int, int, bool>)System.Delegate.CreateDelegate(typeof(Func<int, int, bool>), sm, false)
                        ?? ((a, b) => (bool)sm.Invoke(null, new object[] { a, b }));
                // The first assembly with a matching type ends the search, whether or not either
                // method was found there.
                return;
            }
        }

        public static System.Collections.Generic.IEnumerable<Player> Combatants()
        {
            Look();
            // A null result from the other class also falls back to the local player list.
            if (combatants != null) { var r = combatants(); if (r != null) return r; }
            var handler = PlayerHandler.Get();
            // No handler gives an empty sequence rather than null.
            return handler == null ? System.Linq.Enumerable.Empty<Player>() : handler.PlayerList();
        }

        public static bool SameSide(int a, int b)
        {
            Look();
            // A bound method's answer is taken as is, with no local checks.
            if (sameSide != null) return sameSide(a, b);
            if (a == b) return true;
            var h = PlayerHandler.Get();
            var A = h?.GetPlayer(a); var B = h?.GetPlayer(b);
            // Both players must exist. For example, players 1 and 2 with equal Team give true and
            // an unknown id gives false, while the same id twice gives true even if unknown.
            return A != null && B != null && A.Team == B.Team;
        }
    }
}
