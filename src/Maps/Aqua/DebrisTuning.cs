/*
 * Fixed-point tuning values for debris pieces: hit points per area with lower and upper bounds for
 * wood and bone, damage amounts, push strengths, drag factors and far-distance limits. All are
 * static readonly, so they are fixed once the class initialises.
 */
using BoplFixedMath;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Enkaz parcalarinin can, hasar, itme ve surtunme ayarlari.
    /// </summary>
    internal static class DebrisTuning
    {
        public static readonly Fix WoodHpPerArea = (Fix)0.2;
        public static readonly Fix WoodHpMin = (Fix)2.5;
        public static readonly Fix WoodHpMax = (Fix)18;
        public static readonly Fix BoneHpPerArea = (Fix)0.17;
        public static readonly Fix BoneHpMin = (Fix)1.6;
        public static readonly Fix BoneHpMax = (Fix)9;
        public static readonly Fix BlastDamage = (Fix)2.2;
        public static readonly Fix BeamDps = (Fix)6;
        public static readonly Fix RayDamage = (Fix)0.8;
        public static readonly Fix ItemDamage = (Fix)0.035;
        public static readonly Fix RockFactor = (Fix)3;
        public static readonly Fix ItemMinSpeed = (Fix)7;
        public static readonly Fix FloatDrag = (Fix)0.45;
        public static readonly Fix SpinDrag = (Fix)0.012;
        public static readonly Fix BeamPush = (Fix)34;
        public static readonly Fix BlastPush = (Fix)15;
        public static readonly Fix FarX = (Fix)72;
        public static readonly Fix FarY = (Fix)40;
    }
}
