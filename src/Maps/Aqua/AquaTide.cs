/*
 * Gives the water surface height for a map, either a fixed level or a sine wave around it when
 * tide is set.
 */
using BoplFixedMath;

namespace MiraVia.Maps.Aqua
{
    internal static class AquaTide
    {
        public static Fix BaseSurface;
        static Fix amp;
        static Fix period;

        public static bool Active => amp > Fix.Zero;

        public static void Reset(AquaMapDef map)
        {
            amp = map != null ? (Fix)map.Tide : Fix.Zero;
            // Period is floored at 4. Tide 1 with period 8 at time 2 gives BaseSurface + sin(π/2)
            // = BaseSurface + 1.
            period = map != null ? (Fix)UnityEngine.Mathf.Max(4f, map.TidePeriod) : Fix.One;
            BaseSurface = map != null ? (Fix)map.Surface : Fix.Zero;
        }

        public static Fix SurfaceAt(Fix time)
        {
            if (!(amp > Fix.Zero))
                return BaseSurface;
            return BaseSurface + amp * Fix.Sin(time * Fix.PiTimes2 / period);
        }
    }

}
