/*
 * Holds the aqua levels' gravity, drag, entry, vent, heavy and beam tuning as static readonly Fix
 * fields, set once when the class initializes.
 */
using BoplFixedMath;

namespace MiraVia.Maps.Aqua
{
    internal static class AquaTuning
    {
        /// <summary>
        /// Each value is a double cast to Fix, so what is stored is rounded to the fixed-point
        /// type's precision rather than being the exact literal.
        /// </summary>
        public static readonly Fix Gravity = (Fix)0.5;
        public static readonly Fix MaxFall = (Fix)0.6;
        public static readonly Fix ItemDrag = (Fix)0.992;
        public static readonly Fix WaterDrag = (Fix)0.00002;
        public static readonly Fix MaxWaterDrag = (Fix)0.07;
        public static readonly Fix WaterEntry = (Fix)0.75;
        public static readonly Fix VentLift = (Fix)1.9;
        public static readonly Fix VentMaxRise = (Fix)17;
        public static readonly Fix VentItemRise = (Fix)0.9;
        public static readonly Fix VentItemSpread = (Fix)0.07;
        public static readonly Fix HeavyGravity = (Fix)1.9;
        public static readonly Fix HeavyAcross = (Fix)0.95;
        public static readonly Fix HeavyUp = (Fix)0.92;
        public static readonly Fix HeavySink = (Fix)32;
        public static readonly Fix HeavyEntry = (Fix)0.45;
        public static readonly Fix VentHeavyRise = (Fix)3.2;
        public static readonly Fix VentHeavyMaxRise = (Fix)9;
        public static readonly Fix BeamLife = (Fix)2;
        public static readonly Fix BeamClose = (Fix)0.25;
    }
}
