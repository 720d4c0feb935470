using BoplFixedMath;

namespace MiraVia.Maps.Aqua
{
    /// <summary>The knobs of the fight, in one place.</summary>
    internal static class KrakenTuning
    {
        /// <summary>Mashes of escape to shake a grip. Enough to feel earned, few enough that they read.</summary>
        public const int EscapePresses = 5;

        /// <summary>At most this many fighters held at once.</summary>
        public const int MaxPlayerArms = 3;

        // Seconds before the first reach.
        public static readonly Fix FirstDelay = (Fix)2.5;
        /// <summary>The windup before each reach.</summary>
        public static readonly Fix Coil = (Fix)0.45;
        /// <summary>
        /// The Fix values are cast from double once, at class initialisation. The int consts are
        /// compiled into the code that reads them.
        /// </summary>
        public static readonly Fix ReachSpeed = (Fix)31;
        public static readonly Fix ReachMax = (Fix)1.1;
        /// <summary>Radians per second the reach turns toward its target.</summary>
        public static readonly Fix AimTurn = (Fix)11;
        /// <summary>
        /// The faster of the two reach speeds, 46 against ReachSpeed's 31.
        /// </summary>
        public static readonly Fix ItemReachSpeed = (Fix)46;
        /// <summary>
        /// The larger of the two grab values, 1.25 against GrabItem's 1.05.
        /// </summary>
        public static readonly Fix GrabPlayer = (Fix)1.25;
        public static readonly Fix GrabItem = (Fix)1.05;
        public static readonly Fix Lift = (Fix)0.6;
        public static readonly Fix Drag = (Fix)2.8;
        /// <summary>Units per second the held one is towed toward the mouth.</summary>
        public static readonly Fix DragSpeed = (Fix)4.5;
        public static readonly Fix Wiggle = (Fix)0.32;
        public static readonly Fix Tug = (Fix)0.9;
        public static readonly Fix EscapeGrace = (Fix)6;
        public static readonly Fix Examine = (Fix)0.35;
        public static readonly Fix Windup = (Fix)0.25;
        public static readonly Fix ThrowSpeed = (Fix)58;
        public static readonly Fix ThrowFree = (Fix)0.9;
        public static readonly Fix ShiftRange = (Fix)8;
        public static readonly Fix ShiftSpeed = (Fix)1.6;
        public static readonly Fix Rest = (Fix)2.2;
        /// <summary>The breather after an escape; longer than `Rest`.</summary>
        public static readonly Fix RestAfterEscape = (Fix)3.5;
        /// <summary>
        /// Equal to RestAfterEscape at 3.5, but nothing ties the two; changing one leaves the
        /// other.
        /// </summary>
        public static readonly Fix Stun = (Fix)3.5;
        public static readonly Fix StunReach = (Fix)2.4;
    }
}
