/*
 * Holds the water state for the current map: whether water is on, the surface and bottom heights,
 * and an optional ray-hit callback. It also answers whether a point lies under the surface. Mirror
 * pushes these values into static fields of any same-named class in other loaded assemblies, which
 * are found by reflection on the first call and cached. It writes only when a value has changed
 * since its last push, so it can be called often.
 */
using System;
using System.Reflection;
using BoplFixedMath;

namespace MiraVia.Shared
{
    /// <summary>
    /// Su durumu. Başka derlemelerdeki aynı adlı sınıfların alanları Mirror ile bu değerlere eşitlenir.
    /// </summary>
    internal static class AquaWater
    {
        /// <summary>
        /// Mirrored to the other classes along with the state fields.
        /// </summary>
        public static Func<FixTransform, bool> RayHitHook;

        /// <summary>Su haritası etkin mi</summary>
        public static bool Active;

        /// <summary>Su yüzeyi yüksekliği</summary>
        public static Fix Surface = (Fix)(-11.22f);

        /// <summary>Dip yüksekliği</summary>
        public static Fix Abyss = (Fix)(-27L);

        public static readonly Fix RayRange = (Fix)7;

        public static readonly Fix BeamRange = (Fix)8;

        /// <summary>
        /// Only counts as under the surface while Active. For example, with Surface −11.22, y = −12
        /// is in water and y = −11 is not, and nothing is in water when Active is false.
        /// </summary>
        public static bool InWater(Vec2 p) { return Active && p.y < Surface; }
        public static bool InWater(Fix y) { return Active && y < Surface; }

        /// <summary>
        /// Field handles on one other assembly's class. A null handle means that field was missing,
        /// had another type or was readonly, and it is skipped.
        /// </summary>
        private sealed class Copy
        {
            public FieldInfo Active, Surface, Abyss, Hook;
        }

        private static System.Collections.Generic.List<Copy> copies;
        private static bool lastActive;
        /// <summary>
        /// These start at Fix.MinValue so the first Mirror call sees a change and writes, unless
        /// the live values happen to match these starting ones.
        /// </summary>
        private static Fix lastSurface = Fix.MinValue, lastAbyss = Fix.MinValue;
        private static Func<FixTransform, bool> lastHook;

        public static void Mirror()
        {
            // Copies are searched for only once; assemblies loaded later are not added.
            if (copies == null) FindCopies();
            if (copies.Count == 0) return;
            if (Active == lastActive && Surface == lastSurface && Abyss == lastAbyss && RayHitHook == lastHook) return;
            // The last-pushed values are recorded before writing, so a write that throws is not
            // retried until some value changes again.
            lastActive = Active; lastSurface = Surface; lastAbyss = Abyss; lastHook = RayHitHook;
            foreach (var c in copies)
            {
                // A failure on one copy is swallowed so the other copies still get written.
                try
                {
                    if (c.Active != null) c.Active.SetValue(null, Active);
                    if (c.Surface != null) c.Surface.SetValue(null, Surface);
                    if (c.Abyss != null) c.Abyss.SetValue(null, Abyss);
                    if (c.Hook != null) c.Hook.SetValue(null, RayHitHook);
                }
                catch (Exception) { }
            }
        }

        private static void FindCopies()
        {
            const BindingFlags S = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            copies = new System.Collections.Generic.List<Copy>();
            var self = typeof(AquaWater);
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm == self.Assembly) continue;
                Type t;
                // GetType can throw for some assemblies; those are skipped.
                try { t = asm.GetType(self.FullName, false); } catch (Exception) { continue; }
                if (t == null) continue;
                copies.Add(new Copy
                {
                    Active = Field(t, "Active", typeof(bool), S),
                    Surface = Field(t, "Surface", typeof(Fix), S),
                    Abyss = Field(t, "Abyss", typeof(Fix), S),
                    Hook = Field(t, "RayHitHook", typeof(Func<FixTransform, bool>), S)
                });
            }
        }

        private static FieldInfo Field(Type t, string name, Type type, BindingFlags flags)
        {
            var f = t.GetField(name, flags);
            // Returns the field only when it exists with exactly the expected type and isn't
            // readonly.
            return (f != null && f.FieldType == type && !f.IsInitOnly) ? f : null;
        }
    }
}
