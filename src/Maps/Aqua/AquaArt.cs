using UnityEngine;

namespace MiraVia.Maps.Aqua;

/// <summary>
/// Shared procedural painting for the Aqua map. Every platform is one CONTINUOUS image spanning it
/// end-to-end, generated from a noise-based signed distance field, so connected platforms share a
/// continuous boundary with no seams. One reusable renderer draws all styles, with per-map parameters.
/// </summary>
internal static class AquaArt
{
    // --- hashing / value noise ---
    internal static uint Hash(int x, int y, int seed)
    {
        // The multiplications are expected to wrap on int overflow, which needs the default
        // unchecked context; a checked build would throw here.
        int h = x * 374761393 + y * 668265263 + seed * 1442695041;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        // The constant is above int.MaxValue, so it needs an unchecked cast to compile.
        h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x85EBCA77); // -2048144777
        return (uint)(h ^ (int)((uint)h >> 15));
    }

    /// <summary>
    /// Keeps the low 24 bits, which a float holds exactly, so the result is in [0, 1) and never
    /// reaches 1: 0xFFFFFF gives 16777215/16777216.
    /// </summary>
    internal static float Hash01(int x, int y, int seed) => (Hash(x, y, seed) & 0xFFFFFF) / (float)0x1000000;

    internal static float Noise(float x, float y, int seed)
    {
        // Flooring rather than truncating keeps negative coordinates on the correct lattice cell:
        // x = -0.3 gives ix = -1 and fx = 0.7.
        int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
        float fx = x - ix, fy = y - iy;
        // Smoothstep fade gives zero slope at lattice lines, so the noise has no visible creases
        // there.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float a = Hash01(ix, iy, seed), b = Hash01(ix + 1, iy, seed);
        float c = Hash01(ix, iy + 1, seed), d = Hash01(ix + 1, iy + 1, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    internal static float Fbm(float x, float y, int seed, int octaves = 3)
    {
        float total = 0f, amp = 0.5f, max = 0f;
        for (int i = 0; i < octaves; i++)
        {
            // A different seed per octave keeps the octaves uncorrelated.
            total += Noise(x, y, seed + i * 101) * amp;
            max += amp;
            x *= 2.03f; y *= 2.03f; amp *= 0.5f;
        }
        // Normalising by the summed amplitudes keeps the result in 0..1 for any octave count; with
        // 3 octaves max = 0.875.
        return total / max;
    }

    // --- worley / voronoi, deterministic per cell ---
    internal struct Cell { public float F1, F2, Cx, Cy; public int Ix, Iy; }

    internal static Cell Voronoi(float x, float y, float size, float jitter, int seed)
    {
        // Only the 3×3 neighbourhood is searched. This finds the true nearest point only while
        // jitter ≤ 1, which keeps each feature point inside its own cell; callers use 0.8 to 0.9.
        float gx = x / size, gy = y / size;
        int cx = Mathf.FloorToInt(gx), cy = Mathf.FloorToInt(gy);
        // Large sentinels so the first candidate always becomes F1.
        Cell c = new Cell { F1 = 1e9f, F2 = 1e9f };
        for (int oy = -1; oy <= 1; oy++)
            for (int ox = -1; ox <= 1; ox++)
            {
                int ix = cx + ox, iy = cy + oy;
                float px = (ix + 0.5f + (Hash01(ix, iy, seed) - 0.5f) * jitter) * size;
                float py = (iy + 0.5f + (Hash01(ix, iy, seed + 7) - 0.5f) * jitter) * size;
                float dx = x - px, dy = y - py;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // A new nearest point pushes the old nearest down to F2.
                if (d < c.F1) { c.F2 = c.F1; c.F1 = d; c.Cx = px; c.Cy = py; c.Ix = ix; c.Iy = iy; }
                else if (d < c.F2) { c.F2 = d; }
            }
        return c;
    }

    internal static float Smooth(float a, float b, float x)
    {
        // Also used with a > b as a falling step: Smooth(0.10, 0.045, ew) rises to 1 as ew drops
        // below 0.045.
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Arguments must stay in 0..255, since the byte casts wrap instead of clamping.
    /// </summary>
    internal static Color32 C(int r, int g, int b, int a = 255) => new Color32((byte)r, (byte)g, (byte)b, (byte)a);
    /// <summary>
    /// Alpha is kept, and channels can exceed 1 when k &gt; 1.
    /// </summary>
    internal static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

    /// <summary>
    /// Depends on AquaStyle's declaration order: every style declared at or after Abyss counts as
    /// deep.
    /// </summary>
    internal static bool IsDeep(AquaStyle s) => s >= AquaStyle.Abyss;

    // signed distance to a rounded rectangle (negative inside)
    internal static float RoundRectSd(float x, float y, float w, float h, float r)
    {
        // w and h are half-extents of the core rectangle, and r grows it outward. At x = w + r, y
        // = 0 the result is 0, exactly on the boundary.
        float dxo = Mathf.Abs(x) - w, dyo = Mathf.Abs(y) - h;
        float outside = Mathf.Sqrt(Mathf.Max(dxo, 0f) * Mathf.Max(dxo, 0f) + Mathf.Max(dyo, 0f) * Mathf.Max(dyo, 0f));
        return outside + Mathf.Min(Mathf.Max(dxo, dyo), 0f) - r;
    }

    // position (m) along the rounded rectangle's outline, clockwise from the left end of the top edge
    internal static float Perimeter(float x, float y, float w, float h, float r)
    {
        // The clamped point plus the (dx, dy) offset decide which edge or corner region the point
        // falls in.
        float cx = Mathf.Clamp(x, -w, w), cy = Mathf.Clamp(y, -h, h);
        float dx = x - cx, dy = y - cy;
        if (Mathf.Abs(dx) < 1e-5f && Mathf.Abs(dy) < 1e-5f)
        {
            // inside the core rectangle: nudge toward the nearest side
            if (h - Mathf.Abs(y) <= w - Mathf.Abs(x)) { dy = y >= 0f ? 2e-5f : -2e-5f; dx = 0f; }
            else { dx = x >= 0f ? 2e-5f : -2e-5f; dy = 0f; }
        }
        float arc = Mathf.PI * 0.5f * r;
        bool offX = Mathf.Abs(dx) >= 1e-5f, offY = Mathf.Abs(dy) >= 1e-5f;
        // The branch order matters, because edge tests only check one axis. Example with w = 2, h
        // = 1, r = 0.5: the right edge starts at 4 + 0.785 = 4.785 m.
        if (!offX && dy > 0f) return cx + w;                                                                      // top edge
        if (offX && offY && dx > 0f && dy > 0f) return 2f * w + (Mathf.PI * 0.5f - Mathf.Atan2(dy, dx)) * r;       // top-right corner
        if (!offY && dx > 0f) return 2f * w + arc + (h - cy);                                                     // right edge
        if (offX && offY && dx > 0f && dy < 0f) return 2f * w + arc + 2f * h + Mathf.Atan2(-dy, dx) * r;           // bottom-right corner
        if (!offX && dy < 0f) return 2f * w + 2f * arc + 2f * h + (w - cx);                                       // bottom edge
        if (offX && offY && dx < 0f && dy < 0f) return 4f * w + 2f * arc + 2f * h + (Mathf.PI * 0.5f - Mathf.Atan2(-dy, -dx)) * r; // bottom-left corner
        if (!offY && dx < 0f) return 4f * w + 3f * arc + 2f * h + (cy + h);                                       // left edge
        // The top-left corner ends at 4w + 4h + 2πr, the same total as `per` in Platform, so
        // positions wrap back to 0.
        return 4f * w + 3f * arc + 4f * h + Mathf.Atan2(dy, -dx) * r;                                             // top-left corner
    }

    // ---- map-wide palette: one per Aqua mood, used for every platform and the tiles ----
    // Rims are deliberately SATURATED accent colours (that is what keeps the biomes distinct);
    // RimMax caps how thick the rim band may get.
    private sealed class Palette
    {
        public Color Outline, RimLight, Rim, RimDark, RimLine;
        public float RimMax = 0.78f;
        public float LobeLen = 1.05f, LobeAmp = 0.55f;  // bumpy rim: lobe size (bigger = fewer, rounder) and bump height
        public int LobeShape;                           // 0 round, 1 half, 2 flat-dome, 3 none, 4 sharp, 5 spiky
    }

    private static Palette PaletteOf(AquaStyle style)
    {
        switch (style)
        {
            case AquaStyle.Coral:
                return new Palette { Outline = C(74, 22, 44), RimLight = C(255, 178, 170), Rim = C(246, 118, 128), RimDark = C(190, 66, 92), RimLine = C(120, 34, 62), RimMax = 0.95f, LobeLen = 0.95f, LobeAmp = 0.62f, LobeShape = 1 };
            case AquaStyle.Moss:     return new Palette { Outline = C(14, 56, 52), RimLight = C(150, 244, 198), Rim = C(62, 202, 152), RimDark = C(28, 128, 104), RimLine = C(16, 86, 74), RimMax = 1f, LobeLen = 1.05f, LobeAmp = 0.75f, LobeShape = 0 };
            case AquaStyle.Sand: case AquaStyle.Seabed:
                                     return new Palette { Outline = C(92, 60, 30), RimLight = C(255, 241, 196), Rim = C(244, 214, 146), RimDark = C(206, 164, 96), RimLine = C(150, 108, 58), RimMax = 0.7f, LobeLen = 1.4f, LobeAmp = 0.5f, LobeShape = 2 };
            case AquaStyle.Wreck:    return new Palette { Outline = C(40, 24, 14), RimLight = C(150, 112, 74), Rim = C(112, 76, 46), RimDark = C(78, 50, 30), RimLine = C(46, 28, 16), RimMax = 0.3f, LobeLen = 2f, LobeAmp = 0f, LobeShape = 3 };
            case AquaStyle.Abyss:    return new Palette { Outline = C(6, 12, 22), RimLight = C(96, 176, 196), Rim = C(44, 100, 124), RimDark = C(24, 60, 84), RimLine = C(10, 30, 46), RimMax = 0.62f, LobeLen = 0.8f, LobeAmp = 0.7f, LobeShape = 4 };
            case AquaStyle.Bone:     return new Palette { Outline = C(58, 46, 34), RimLight = C(255, 251, 236), Rim = C(238, 228, 204), RimDark = C(204, 190, 158), RimLine = C(154, 136, 106), RimMax = 0.32f, LobeLen = 2f, LobeAmp = 0f, LobeShape = 3 };
            case AquaStyle.Rust:     return new Palette { Outline = C(28, 16, 10), RimLight = C(198, 124, 82), Rim = C(150, 80, 48), RimDark = C(104, 54, 32), RimLine = C(58, 28, 16), RimMax = 0.3f, LobeLen = 2f, LobeAmp = 0f, LobeShape = 3 };
            case AquaStyle.Metal:    return new Palette { Outline = C(18, 20, 24), RimLight = C(255, 222, 104), Rim = C(236, 184, 42), RimDark = C(184, 130, 22), RimLine = C(92, 64, 12), RimMax = 0.36f, LobeLen = 2f, LobeAmp = 0f, LobeShape = 3 };
            case AquaStyle.Ruins:    return new Palette { Outline = C(22, 28, 28), RimLight = C(176, 200, 184), Rim = C(122, 152, 138), RimDark = C(82, 110, 98), RimLine = C(44, 60, 54), RimMax = 0.34f, LobeLen = 0.9f, LobeAmp = 0.25f, LobeShape = 4 };
            case AquaStyle.Vent:     return new Palette { Outline = C(10, 6, 4), RimLight = C(116, 94, 84), Rim = C(64, 50, 44), RimDark = C(38, 28, 24), RimLine = C(20, 12, 8), RimMax = 0.5f, LobeLen = 0.75f, LobeAmp = 0.65f, LobeShape = 4 };
            case AquaStyle.Tentacle: return new Palette { Outline = C(38, 8, 28), RimLight = C(236, 128, 168), Rim = C(180, 64, 112), RimDark = C(124, 36, 82), RimLine = C(72, 18, 50), RimMax = 0.4f, LobeLen = 0.62f, LobeAmp = 0.3f, LobeShape = 5 };
            case AquaStyle.DeepSand:    return new Palette { Outline = C(38, 34, 32), RimLight = C(200, 190, 164), Rim = C(152, 142, 120), RimDark = C(112, 104, 88), RimLine = C(70, 64, 54), RimMax = 0.6f, LobeLen = 1.4f, LobeAmp = 0.5f, LobeShape = 2 };
            case AquaStyle.GhostWreck:  return new Palette { Outline = C(8, 16, 14), RimLight = C(150, 186, 146), Rim = C(98, 128, 98), RimDark = C(64, 84, 66), RimLine = C(30, 42, 32), RimMax = 0.3f, LobeLen = 2f, LobeAmp = 0f, LobeShape = 3 };
            default:                 return new Palette { Outline = C(14, 56, 52), RimLight = C(150, 244, 198), Rim = C(62, 202, 152), RimDark = C(28, 128, 104), RimLine = C(16, 86, 74), RimMax = 1f, LobeLen = 1.05f, LobeAmp = 0.75f, LobeShape = 0 };
        }
    }

    // Beveled-rim lobe envelope: 0 ROUND (rounded bumps), 1 HALF (flat-bottom domes),
    // 2 FLAT-DOME (wide scallops), 3 NONE (flat), 4 SHARP (pointed peaks), 5 SPIKY (low domes).
    private static float Lobe(int shape, float t, float jitter)
    {
        // t runs 0..1 across one lobe. Every shape is 0 at both ends, so adjacent lobes meet
        // without a step; jitter only scales the height.
        float tri = 1f - Mathf.Abs(2f * t - 1f);              // 0..1 triangle
        switch (shape)
        {
            case 0: return Mathf.Pow(tri, 1.7f) * (0.75f + 0.5f * jitter);                 // round: wide rounded bumps
            case 1: return Mathf.Sqrt(Mathf.Max(0f, 1f - (2f * t - 1f) * (2f * t - 1f))) * (0.7f + 0.45f * jitter); // half: flat-bottom domes
            case 2: return (0.5f - 0.5f * Mathf.Cos(t * Mathf.PI * 2f)) * (0.6f + 0.6f * jitter);                    // flat-dome: wide soft scallops
            case 4: return Mathf.Pow(tri, 0.75f) * (0.45f + 1f * jitter);                  // sharp: pointed spikes
            case 5: return Mathf.Sqrt(Mathf.Max(0f, 1f - (2f * t - 1f) * (2f * t - 1f))) * (0.35f + 0.3f * jitter);  // spiky: low domes
            default: return 0f;                                                            // none: flat
        }
    }

    // --- the main entry: render an arbitrary platform rectangle into one continuous image ---
    // Largest art density the pixel budget allows: padded footprint x ppu² ≲ 0.9M pixels.
    internal static float MaxPpuFor(float halfW, float halfH)
        => Mathf.Sqrt(900000f / Mathf.Max(1f, 4f * halfW * halfH));

    public static ArtImage Platform(AquaStyle style, float w, float h, float r, int seed, float maxPpu = 40f)
    {
        // Art footprint = platform + shading margin.
        float aw = w + r + 0.3f, ah = h + r + 0.3f;
        // The 4080 terms keep each image side at roughly 4080 px or less.
        float ppu = Mathf.Min(maxPpu, 4080f / (2f * aw), 4080f / (2f * ah), MaxPpuFor(aw, ah));
        int pw = Mathf.CeilToInt(2f * aw * ppu), ph = Mathf.CeilToInt(2f * ah * ppu);
        ArtImage art = new ArtImage(pw, ph, ppu);

        aw = pw / ppu * 0.5f; ah = ph / ppu * 0.5f;     // snap to actual image bounds
        Palette pal = PaletteOf(style);
        // rim band: 0.4× of the smaller half-extent plus the corner radius, clamped to 0.22 m .. the palette's RimMax
        float rim = Mathf.Clamp((Mathf.Min(w, h) + r) * 0.4f, 0.22f, pal.RimMax);
        // bumpy rim: lobes evenly around the FULL perimeter (4*w + 4*h + 2pi*r), so every edge and every corner gets the same density.
        float per = 4f * w + 4f * h + 2f * Mathf.PI * r;
        // A whole number of lobes tiles the perimeter exactly, with no short lobe at the seam. per
        // = 20 m with LobeLen 1.05 gives 19 lobes of about 1.053 m each.
        int lobes = Mathf.Max(4, Mathf.RoundToInt(per / pal.LobeLen));
        float lPer = per / lobes;
        float topY = h + r, rightX = w + r, texel = 1f / ppu;

        for (int py = 0; py < ph; py++)
        {
            // Pixel centres in metres with the origin at the platform centre; row 0 is the bottom
            // (lyT = -ah).
            float lyT = (py + 0.5f) / ppu - ah;
            for (int px = 0; px < pw; px++)
            {
                float lxT = (px + 0.5f) / ppu - aw;
                float din = -RoundRectSd(lxT, lyT, w, h, r); // depth inside the platform

                // One texel outside the shape is still painted so the edge can antialias.
                if (din < -texel) { continue; }              // outside the platform: transparent

                // Alpha equals din·ppu + 0.5 clamped: 0.5 exactly on the boundary, 1 half a texel
                // inside, 0 half a texel outside.
                float alpha = Mathf.Clamp01((-RoundRectSd(lxT, lyT, w, h, r)) * ppu + 0.5f); // art-edge AA

                // ---- edge shading (shared by every style) ----
                float u = Perimeter(lxT, lyT, w, h, r);          // perimeter position (m) — same metric as the bumps
                float v = u / lPer; int idx = Mathf.FloorToInt(v);
                float t = v - idx;
                // u can equal per, which gives idx = lobes; the modulo maps it back to lobe 0 so
                // the jitter matches across the seam.
                float jit = Hash01(idx % lobes, 3, seed);
                float bump = Lobe(pal.LobeShape, t, jit);                        // lobe envelope
                // At bump 0 the depth is rim·(1 − 0.45·LobeAmp), and at bump 1 it is rim·(1 +
                // 0.55·LobeAmp). For Moss (rim 1, amp 0.75) that is 0.66 to 1.41 m.
                float rimIn = rim * (1f - pal.LobeAmp * 0.45f + pal.LobeAmp * bump); // rim depth at this point of the lobe

                float tYf = Mathf.Clamp(lyT / topY, -1f, 1f); // -1 bottom .. 1 top

                Color c;
                // thin dark outline along the outer edge, then the rim band, then the interior fill
                if (din < 0.075f) { c = pal.Outline; }
                else if (din < rimIn)
                {
                    c = RimColor(style, pal, lxT, lyT, din, rimIn, t, tYf, seed);
                    // scalloped crest: a crisp dark outline band on the raised arc of the wavy rim
                    float crest = Smooth(rimIn - 0.07f, rimIn - 0.025f, din);
                    c = Color.Lerp(c, pal.RimLine, crest * 0.85f);
                }
                else
                {
                    c = Interior(style, lxT, lyT, din, w, h, r, topY, rightX, seed);
                    // The shadow is strongest right under the rim and gone 0.45 m further in,
                    // darkening the fill by up to 28%.
                    float shadow = 1f - Smooth(0f, 0.45f, din - rimIn);          // × rim shadow under the rim
                    c = Mul(c, 1f - 0.28f * shadow);
                }
                // Fades the outline into the next colour over 1.5 texels so the step is not a hard
                // pixel edge.
                if (din >= 0.075f && din < 0.075f + texel * 1.5f) { c = Color.Lerp(pal.Outline, c, (din - 0.075f) / (texel * 1.5f)); }

                // ---- top light / bottom shadow grade, INSIDE the platform (not chipped into the air) ----
                c = Mul(c, 0.88f + 0.16f * (tYf * 0.5f + 0.5f));

                // Alpha is set last so the colour blends above cannot alter coverage.
                c.a = alpha;
                // Row-major storage with stride pw.
                art.Px[py * pw + px] = c;
            }
        }
        return art;
    }

    // ---- rim color: a gradient from the bright top to a deep, shadowed underside ----
    private static Color RimColor(AquaStyle style, Palette pal, float lx, float ly, float din, float rimIn, float lt, float vt, int seed)
    {
        // The 0.05 floor prevents a zero or negative divisor when rimIn is close to the outline
        // width.
        float rt = Mathf.Clamp01((din - 0.075f) / Mathf.Max(0.05f, rimIn - 0.075f)); // 0 = outer edge ... 1 = inner interior edge
        // bright rim toward the outer edge on the top half; deepening toward the interior edge
        Color c = Color.Lerp(pal.Rim, pal.RimDark, Smooth(0.35f, 1f, rt) * 0.75f);
        // Only the upper half gets the highlight. The falling Smooth makes it strongest at the
        // outer edge and gone by rt = 0.45.
        if (vt > 0f) c = Color.Lerp(c, pal.RimLight, Smooth(0.45f, 0f, rt) * Smooth(-0.1f, 0.7f, vt) * 0.75f);
        // each lobe is a little brighter at its middle
        float sc = Mathf.Sin(lt * Mathf.PI);
        // sin(lt·π) is 0 at lobe ends and 1 mid-lobe, so the factor spans 0.9 to 1.04.
        c = Mul(c, 0.9f + 0.14f * sc);
        // gentle world noise on top of the gradient
        c = Mul(c, 0.93f + 0.14f * Fbm(lx * 2.2f, ly * 2.2f, seed + 11, 2));

        switch (style)
        {
            case AquaStyle.Coral:
            {
                // coral polyps: dark cups with a bright ring, scattered along the rim
                Cell p = Voronoi(lx, ly, 0.34f, 0.8f, seed + 21);
                // Only about 55% of cells hold a polyp.
                if (Hash01(p.Ix, p.Iy, seed + 22) < 0.55f)
                {
                    float rad = 0.06f + 0.03f * Hash01(p.Ix, p.Iy, seed + 23);
                    if (p.F1 < rad) c = Color.Lerp(c, pal.RimLine, 0.55f * (1f - p.F1 / rad));      // deep polyp cup
                    else if (p.F1 < rad + 0.035f) c = Color.Lerp(c, pal.RimLight, 0.5f);            // bright rim highlight
                }
                break;
            }
            case AquaStyle.Moss:
            {
                // thin dark line across the middle of each lobe
                if (Mathf.Abs(lt - 0.5f) < 0.035f && rt > 0.25f) c = Color.Lerp(c, pal.RimDark, 0.45f);
                break;
            }
            case AquaStyle.Sand: case AquaStyle.Seabed:
            {
                // tiny seashell sparkles (caustic-like glints)
                float gl = Hash01(Mathf.FloorToInt(lx * 30f), Mathf.FloorToInt(ly * 30f), seed + 31);
                if (gl > 0.93f) c = Mul(c, 0.86f);          // crisp dark shell pixel
                else if (gl < 0.05f) c = Color.Lerp(c, Color.white, 0.25f);
                break;
            }
            case AquaStyle.Wreck: case AquaStyle.GhostWreck:
            {
                // faint iron-hull plate grain
                float grain = Mathf.Sin(lx * 9f + Fbm(lx * 0.8f, ly * 3f, seed + 41, 2) * 6f);
                c = Mul(c, 0.94f + 0.06f * grain);
                break;
            }
            default:
                // deep-water rim details
                if (IsDeep(style)) c = DeepArt.RimDetail(style, c, lx, ly, rt, lt, seed);
                break;
        }
        return c;
    }

    // ---- interior: fill per style ----
    private static Color Interior(AquaStyle style, float lx, float ly, float din, float w, float h, float r, float tall, float wide, int seed)
    {
        switch (style)
        {
            case AquaStyle.Coral:
                return Stones(lx, ly, seed, 1.45f,
                    new[] { C(234, 216, 182), C(220, 198, 160), C(206, 182, 144), C(242, 228, 200), C(236, 186, 172) },
                    C(128, 94, 84), pores: true);
            case AquaStyle.Moss:
                Color m = Stones(lx, ly, seed, 1.6f,
                    new[] { C(112, 132, 152), C(96, 116, 140), C(128, 148, 168), C(86, 102, 124), C(104, 126, 132) },
                    C(38, 48, 64), pores: false);
                float mv = Fbm(lx * 0.45f, ly * 0.45f, seed + 61, 3);
                // Green moss patches begin where the noise exceeds 0.58 and reach full 60%
                // strength at 0.70.
                if (mv > 0.58f) m = Color.Lerp(m, new Color(0.30f, 0.62f, 0.46f), Smooth(0.58f, 0.70f, mv) * 0.6f);
                return m;
            case AquaStyle.Wreck:
                return Planks(lx, ly, w, h, r, seed);
            case AquaStyle.Sand: case AquaStyle.Seabed:
                return Strata(style, lx, ly, seed);
            default:
                return DeepArt.Interior(style, lx, ly, din, w, h, r, seed);
        }
    }

    // ================= platform painters =================

    // ---- Stones: Voronoi cobbles with shared-edge cracks (Coral + Moss; pores only on Coral) ----
    internal static Color Stones(float lx, float ly, int seed, float size, Color32[] pal, Color32 crack, bool pores)
    {
        // a gentle warp so cells read as organic stones, not as a crayon grid
        float wx = (Fbm(lx * 0.9f, ly * 0.9f, seed + 3, 2) - 0.5f) * 0.45f, wy = wx;
        Cell k = Voronoi(lx + wx, ly - wy, size, 0.85f, seed);
        int which = (int)(Hash(k.Ix, k.Iy, seed + 5) % (uint)pal.Length);
        Color c = pal[which];
        c = Mul(c, 0.9f + 0.18f * Hash01(k.Ix, k.Iy, seed + 9));        // per-stone value

        // light from upper-left: the cell interior catches the sun, the rim sits in shadow
        float dx = lx + wx - k.Cx, dy = ly - wy - k.Cy;
        // The 1e-4 avoids a divide by zero at the cell centre.
        float rd = Mathf.Sqrt(dx * dx + dy * dy) + 1e-4f;
        // The light vector (-0.55, 0.8) has length about 0.97, so lit stays within about ±0.97.
        float lit = (-dx * 0.55f + dy * 0.8f) / rd;
        // Shading grows with distance from the cell centre and reaches full strength at 0.6·size.
        c = Mul(c, 1f + 0.2f * lit * Mathf.Clamp01(rd / (size * 0.6f)));

        // shared-edge band across every stone: hairline crack + slim dark rim (F2-F1 ≈ 0 on edges)
        float ew = k.F2 - k.F1;
        // On a shared cell edge F2 − F1 is 0, and the crack colour is complete below 0.045.
        if (ew < 0.10f) c = Color.Lerp(c, crack, Smooth(0.10f, 0.045f, ew));
        else c = Mul(c, 0.86f + 0.14f * Smooth(0.10f, 0.34f, ew));      // interior rim shadow

        // micro surface grain so big flat stone faces aren't billboard-flat
        c = Mul(c, 0.95f + 0.1f * Noise(lx * 6f, ly * 6f, seed + 13));

        if (pores)
        {
            Cell p = Voronoi(lx, ly, 0.30f, 0.9f, seed + 17);
            if (Hash01(p.Ix, p.Iy, seed + 18) < 0.3f)
            {
                float rad = 0.035f + 0.04f * Hash01(p.Ix, p.Iy, seed + 19);
                if (p.F1 < rad) c = Color.Lerp(c, Mul(crack, 1.2f), 0.75f);       // dark pore
                else if (p.F1 < rad + 0.03f && p.Cy > ly) c = Mul(c, 1.08f);      // bright bottom lip
            }
        }
        return c;
    }

    // ---- Strata: wavy sediment layers with buried rock chunks (Sand; Seabed dimmer) ----
    internal static Color Strata(AquaStyle style, float lx, float ly, int seed)
    {
        Color32[] pal = { C(238, 200, 136), C(224, 178, 110), C(212, 162, 98), C(242, 214, 158), C(228, 188, 124) };
        // a gentle thickness drift keeps the layers wavy along their length
        float drift = (Fbm(lx * 0.35f, ly * 0.35f, seed + 71, 3) - 0.5f) * 1.1f + Mathf.Sin(lx * 0.6f + seed) * 0.12f;
        // Layers are 0.55 m thick before drift.
        float n = (ly + drift) / 0.55f;
        int band = Mathf.FloorToInt(n);
        float f = n - band;                              // position inside the band, 0 at its lower boundary
        // The double modulo keeps negative band indices non-negative; layer colours repeat every
        // 97 bands (about 53 m).
        Color c = pal[Hash((band % 97 + 97) % 97, 1, seed + 73) % (uint)pal.Length];
        if (style == AquaStyle.Seabed) c = Mul(c, 0.97f);
        // a darker line along each layer boundary
        if (f < 0.09f) c = Color.Lerp(c, C(176, 126, 74), 0.55f * (1f - f / 0.09f));
        // micro surface grain
        c = Mul(c, 0.94f + 0.12f * Noise(lx * 3f, ly * 7f, seed + 77));

        // buried rock chunks
        Cell rock = Voronoi(lx, ly, 1.05f, 0.9f, seed + 79);
        float which = Hash01(rock.Ix, rock.Iy, seed + 80);
        if (which < 0.24f)
        {
            float rad = 0.17f + 0.15f * Hash01(rock.Ix, rock.Iy, seed + 81);
            // Dividing x by 1.25 makes rocks 1.25× wider than tall.
            float ex = (lx - rock.Cx) / 1.25f;           // stretched 1.25× horizontally
            float ey = ly - rock.Cy;
            float ed = Mathf.Sqrt(ex * ex + ey * ey);
            if (ed < rad)
            {
                // Cell shares: under 0.1 grey (10%), under 0.18 brown (8%), otherwise pale (6%, up
                // to 0.24).
                Color rc = Mul(which < 0.1f ? C(150, 146, 140) : which < 0.18f ? C(178, 140, 104) : C(208, 204, 196),   // three rock tones
                    0.85f + 0.3f * Mathf.Clamp01((ey - ex * 0.4f) / rad * 0.5f + 0.5f));               // lit upper-left
                c = ed > rad - 0.03f ? Color.Lerp(rc, C(90, 70, 50), 0.6f) : rc;                       // rim shadow ring
            }
        }
        return c;
    }

    // ---- Planks: horizontal wooden planks, each its own tone, with staggered end seams,
    // bolts near each end seam, and vertical steel bands every 5.2 m.
    internal static Color Planks(float lx, float ly, float w, float h, float r, int seed)
    {
        // The 50 m offset sets the plank phase; changing it moves every seam.
        float s = (ly + 50f) / 0.85f;                   // 0.85 m planks
        int pl = Mathf.FloorToInt(s);
        float f = s - pl;                               // 0 at the bottom of the plank, 1 at the top

        Color32[] pal = { C(142, 94, 56), C(124, 80, 48), C(156, 106, 64), C(108, 70, 42), C(134, 90, 50) };
        Color c = pal[Hash(pl, 7, seed) % (uint)pal.Length];
        // wavy wood grain along the plank
        float grain = Mathf.Sin(lx * 3.1f + Fbm(lx * 0.5f, pl * 1.7f, seed + 91, 3) * 9f + pl * 2.3f);
        c = Mul(c, 0.92f + 0.08f * grain);
        c = Mul(c, 0.94f + 0.1f * Noise(lx * 9f, ly * 2f, seed + 93));

        if (f < 0.07f || f > 0.95f) c = Color.Lerp(c, C(48, 30, 18), 0.8f);       // dark seam between planks
        else if (f < 0.16f) c = Mul(c, 1.08f);

        // plank ends: each plank 3.6–5 m long, with its own end seam offset
        float lseg = 3.6f + 1.4f * Hash01(pl, 9, seed);
        // A per-plank random offset staggers end seams between rows.
        float tt = (lx + 50f + Hash01(pl, 11, seed) * lseg) / lseg;
        float t = tt - Mathf.Floor(tt);
        float dt = Mathf.Min(t, 1f - t) * lseg;                       // m to nearest end seam
        if (dt < 0.035f) c = Color.Lerp(c, C(48, 30, 18), 0.75f);     // seam: open gap between wood ends
        else if (dt < 0.32f)                                           // a bolt 0.17 m from each end
        {
            float xd = dt - 0.17f;
            // yd is the distance in metres from the plank's centre line.
            float yd = (f - 0.5f) * 0.85f;
            if (Mathf.Sqrt(xd * xd + yd * yd) < 0.06f) c = Color.Lerp(C(60, 58, 56), C(150, 146, 140), Mathf.Clamp01(0.5f - (xd + yd) * 6f));
        }

        // steel bands every 5.2 m across the deck
        float al = 5.2f, u = (lx + w * 0.37f) / al;
        float du = Mathf.Abs(u - Mathf.Round(u)) * al;                // m from the nearest band centre
        if (du < 0.2f)
        {
            Color st2 = Color.Lerp(C(74, 80, 86), C(96, 70, 52), Fbm(lx * 2f, ly * 2f, seed + 95, 2) * 0.8f);   // grey-brown metal
            st2 = Mul(st2, du > 0.15f ? 0.7f : 1f + 0.12f * (0.2f - du) / 0.2f);       // dark band edge, brighter toward the centre
            // The rivet pitch (0.9 m) differs from the plank pitch (0.85 m), so rivets drift
            // relative to planks.
            float sq = (ly + 50f) / 0.9f;
            float sw = sq - Mathf.Floor(sq) - 0.5f;
            if (du < 0.08f && Mathf.Abs(sw) < 0.09f) st2 = C(150, 152, 150);   // rivet highlight in the band centre
            c = st2;
        }
        return c;
    }
}
