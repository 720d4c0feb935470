using BoplFixedMath;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Timings, sizes and forces for Aqua Temple's live hazards.
    /// </summary>
    internal static class HazardTuning
    {
        // ── TIMING ───────────────────────────────────────────────────────────────

        /// <summary>Wait on a fresh round before anything may attack.</summary>
        public static readonly Fix FirstDelay = (Fix)14;

        /// <summary>Shortest quiet gap between two hazards.</summary>
        public static readonly Fix GapMin = (Fix)12;

        /// <summary>Longest quiet gap between two hazards.</summary>
        public static readonly Fix GapMax = (Fix)20;

        /// <summary>Wait before polling again when nothing may be started.</summary>
        public static readonly Fix Retry = Fix.One;

        /// <summary>A hit while this fresh turns the Crab away instead.</summary>
        public const int CrabBreak = 3;

        /// <summary>How long a short Trap stays.</summary>
        public static readonly Fix ShortStay = (Fix)3;

        /// <summary>How long a long Trap stays.</summary>
        public static readonly Fix LongStay = (Fix)6;

        // ── THE CRAB ─────────────────────────────────────────────────────────────

        /// <summary>How long the Crab shows itself before it hunts.</summary>
        public static readonly Fix CrabWarn = (Fix)2.4;

        /// <summary>How long the Crab may hunt one fighter.</summary>
        public static readonly Fix CrabTime = (Fix)6;

        /// <summary>How fast the Crab moves.</summary>
        public static readonly Fix CrabSpeed = (Fix)7;

        /// <summary>How close it needs to be to strike.</summary>
        public static readonly Fix CrabReach = (Fix)2;

        /// <summary>How hard the strike knocks the target away.</summary>
        public static readonly Fix CrabPush = (Fix)17;

        /// <summary>Closest the Crab comes while after a pocket.</summary>
        public static readonly Fix CrabGap = (Fix)0.7;

        /// <summary>The closest it gets to a fighter it is carrying.</summary>
        public static readonly Fix CrabCarry = (Fix)12;

        /// <summary>How fast it moves with a fighter caught inside.</summary>
        public static readonly Fix CrabHaul = (Fix)3;

        /// <summary>How high the Crab lifts a fighter it catches.</summary>
        public static readonly Fix CrabLift = (Fix)1.7;

        /// <summary>How hard it hurls them back out, into a hazard if there is one.</summary>
        public static readonly Fix CrabThrow = (Fix)26;

        // ── THE MORAY ────────────────────────────────────────────────────────────

        /// <summary>The Moray shows itself in the gap this long before it bites.</summary>
        public static readonly Fix MorayWarn = (Fix)2.8;

        /// <summary>How long it stays in the water.</summary>
        public static readonly Fix MorayTime = (Fix)1.5;

        /// <summary>How high above the wreck the bite starts.</summary>
        public static readonly Fix MorayFrom = (Fix)0.3;

        /// <summary>How high above the wreck a fighter stays safe from the bottom of the downward hit.</summary>
        public static readonly Fix MorayBite = (Fix)0.85;

        /// <summary>How wide the bite is.</summary>
        public static readonly Fix MorayWide = (Fix)1.4;

        /// <summary>How high off the wreck the bite reaches.</summary>
        public static readonly Fix MorayHigh = (Fix)5.4;

        // ── THE GIANT CLAM ───────────────────────────────────────────────────────

        /// <summary>How long the Giant Clam shows itself before it launches the gas cloud.</summary>
        public static readonly Fix GasWarn = (Fix)2.6;

        /// <summary>How long it lasts.</summary>
        public static readonly Fix GasTime = (Fix)0.6;

        /// <summary>How wide it is.</summary>
        public static readonly Fix GasWide = (Fix)2.6;

        /// <summary>How high above the wreck it reaches.</summary>
        public static readonly Fix GasHigh = (Fix)5;

        /// <summary>How hard it hurls a fighter it catches.</summary>
        public static readonly Fix GasLaunch = (Fix)34;

        // ── THE TREASURE CHEST ───────────────────────────────────────────────────

        /// <summary>How far the Treasure Chest surfaces above the wreck.</summary>
        public static readonly Fix ChestRise = (Fix)1.1;

        /// <summary>How long it waits for someone to shovel it.</summary>
        public static readonly Fix ChestStay = (Fix)18;

        /// <summary>How close a fighter must be to free it.</summary>
        public static readonly Fix ChestReach = (Fix)2.1;

        /// <summary>Shoveling distance for the Treasure Chest.</summary>
        public static readonly Fix ChestOpen = (Fix)1.9;

        /// <summary>How little time it waits before showing its Teeth.</summary>
        public static readonly Fix ChestGood = (Fix)0.72;

        /// <summary>How far the Teeth reach out.</summary>
        public static readonly Fix ChestLunge = (Fix)0.42;

        // ── THE WORM ─────────────────────────────────────────────────────────────

        /// <summary>How long the Worm shows itself before it attacks.</summary>
        public static readonly Fix WormWarn = (Fix)5;

        /// <summary>How long it aims at a fighter before it surfaces.</summary>
        public static readonly Fix WormAim = (Fix)2;

        /// <summary>How fast it closes.</summary>
        public static readonly Fix WormStart = (Fix)18;

        /// <summary>How fast it closes over the ground.</summary>
        public static readonly Fix WormSpeed = (Fix)7;

        /// <summary>How long it is up for.</summary>
        public static readonly Fix WormTime = (Fix)2.1;

        /// <summary>Where the mouth is when it shuts.</summary>
        public static readonly Fix WormFrom = (Fix)0.5;

        /// <summary>Where the mouth ends up above the ground.</summary>
        public static readonly Fix WormTo = (Fix)1.15;

        /// <summary>How wide the body is across the front.</summary>
        public static readonly Fix WormWide = (Fix)3.2;

        /// <summary>How far the worm reaches up above the wreck.</summary>
        public static readonly Fix WormHigh = (Fix)9;

        // ── THE GEYSER ───────────────────────────────────────────────────────────

        /// <summary>How long the Geyser builds up before it erupts.</summary>
        public static readonly Fix GeyserWarn = (Fix)2.8;

        /// <summary>How long the Geyser erupts.</summary>
        public static readonly Fix GeyserTime = (Fix)1.1;

        /// <summary>Time the sweet spot stays safe at the top.</summary>
        public static readonly Fix GeyserHot = (Fix)0.65;

        /// <summary>How wide the blast is.</summary>
        public static readonly Fix GeyserWide = (Fix)1.5;

        /// <summary>How high its final blast reaches.</summary>
        public static readonly Fix GeyserHigh = (Fix)14;

        // ── THE EEL ──────────────────────────────────────────────────────────────

        /// <summary>How long the Eel shows up as a warning.</summary>
        public static readonly Fix EyeWarn = (Fix)2.6;

        /// <summary>How long the Eel stays once it arrives.</summary>
        public static readonly Fix EyeTime = (Fix)5;

        /// <summary>The Eel pull range.</summary>
        public static readonly Fix EyeReach = (Fix)20;

        /// <summary>How hard it drags a fighter.</summary>
        public static readonly Fix EyePull = (Fix)3.4;

        /// <summary>How much of the pull a fighter riding out the water still gets.</summary>
        public static readonly Fix EyeFloatPull = (Fix)0.28;

        /// <summary>How close it must take someone before it swallows them.</summary>
        public static readonly Fix EyeSwallow = (Fix)1.5;

        // ── THE SHIPWRECK ───────────────────────────────────────────────────────

        /// <summary>Time before the Shipwreck can attack.</summary>
        public static readonly Fix ArmWarn = (Fix)2.4;

        /// <summary>How long the Shipwreck's attack lasts.</summary>
        public static readonly Fix ArmTime = (Fix)9;
    }
}
