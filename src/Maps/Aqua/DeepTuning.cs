using BoplFixedMath; // Fix

namespace MiraVia.Maps.Aqua {
    internal static class DeepTuning {
        public const int DigsToOpen = 3;
        public const int CloneCount = 5;
        public const int FreeMax = 20;
        /// <summary>
        /// Fix cannot be a const, so these are static readonly and each double literal is converted
        /// once, when the class is first used.
        /// </summary>
        public static readonly Fix RockBreakSpeed = (Fix)9;
        public static readonly Fix CrackTime     = (Fix)0.7;

        public static readonly Fix SandRefill = (Fix)9;       // dig/s restored off the vent
        public static readonly Fix SandRetry  = (Fix)0.5;     // /s try to open near the vent

        public static readonly Fix SeamReach  = (Fix)1.4;     // how close to a seam centre counts as on it

        public static readonly Fix MineRadius     = (Fix)1.15;  // item-to-item
        public static readonly Fix MineTouch      = (Fix)0.25;  // extra reach for touching a sphere
        public static readonly Fix PlayerRadius   = (Fix)0.76;  // player-to-item
        public static readonly Fix MineItemTouch  = (Fix)0.3;   // extra reach sending a player item
        public static readonly Fix MineBlastScale = (Fix)1.35;  // explosion size
        public static readonly Fix MineRespawn    = (Fix)14;    // seconds to climb back
        public static readonly Fix MineRise       = (Fix)2.5;   // climb speed
        public static readonly Fix MineChainRadius = (Fix)12;
        public static readonly Fix MineChainDelay  = (Fix)0.22;
        public static readonly Fix MineSpring      = (Fix)0.45;
        public static readonly Fix MineDamp        = (Fix)0.93;
        public static readonly Fix MineSlack       = (Fix)6;
        public static readonly Fix MineThrowGrace  = (Fix)0.7;  // a thrown sphere can't blow up on the spot

        public static readonly Fix DigHeal = (Fix)18;          // dig/s back on an honest pickup

        public static readonly Fix CloneKick = (Fix)7;         // star out, forward kick
        public static readonly Fix FreeDamp  = (Fix)0.975;     // sphere air drag
        public static readonly Fix FreeFall  = (Fix)0.5;       // gravity on a sphere in the open
        public static readonly Fix FreeArm   = (Fix)0.6;       // grace before a player-thrown sphere can be grabbed again

        /// <summary>
        /// FreeWarn and FreeGone are separate values, so changing the lifetime does not change the
        /// warning or the trailing countdown.
        /// </summary>
        public static readonly Fix FreeLife  = (Fix)30;   // seconds in the open
        public static readonly Fix FreeWarn  = (Fix)2;    // flash before it goes
        public static readonly Fix FreeGone  = (Fix)2;    // gone and still counting down

        /// <summary>
        /// From scale 1, growing gives 1.45, then about 2.10. Shrinking gives 0.65, then about
        /// 0.42. All four stay within ScaleMin and ScaleMax.
        /// </summary>
        public static readonly Fix GrowBy    = (Fix)1.45;      // next sphere scale
        public static readonly Fix ShrinkBy  = (Fix)0.65;      // next sphere scale
        public static readonly Fix ScaleMin  = (Fix)0.4;
        public static readonly Fix ScaleMax  = (Fix)2.4;
        public static readonly Fix ScaleSpeed = (Fix)2.5;      // to scale/s
        public static readonly Fix PhaseTime = (Fix)3;         // the warning before a phase change
    }
}
