/*
 * Rasterises procedural shapes into a W×H colour buffer with a transparent background. World
 * positions map to pixels through Ppu plus an origin offset. Seg, Stroke, Disc and Shape each scan
 * a padded bounding box, turn a pixel's distance to the shape edge into a roughly one-pixel
 * coverage ramp, and blend the colour in through Over. Outline is a post-pass that reads a
 * snapshot of everything drawn so far, so it must run after the shapes it should surround. Image
 * copies the finished buffer out.
 */
using System;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    // A tiny rasteriser for procedural art. Sizes are in world units scaled by pixels-per-unit.
    // The background stays fully transparent, and shapes are alpha-blended over each other with
    // an anti-aliased edge.
    internal sealed class ArtCanvas
    {
        public readonly int W, H;
        public readonly float Ppu;
        public readonly Color[] C;
        private readonly float ox, oy;

        /// <summary>
        /// The origin fractions place world (0,0) inside the buffer. For example, widthU 2 at ppu
        /// 32 gives W = 64 and ox = 32, so world x = 0 lands mid-width. Each side is at least 4
        /// pixels.
        /// </summary>
        public ArtCanvas(float widthU, float heightU, float ppu, float originX01 = 0.5f, float originY01 = 0f)
        {
            Ppu = ppu;
            W = Mathf.Max(4, Mathf.CeilToInt(widthU * ppu));
            H = Mathf.Max(4, Mathf.CeilToInt(heightU * ppu));
            C = new Color[W * H];
            ox = W * originX01;
            oy = H * originY01;
        }

        /// <summary>
        /// Non-premultiplied "over" blend with a coverage factor. On an empty pixel (d.a = 0) with
        /// a = 0.5, oa is 0.5 and the colour comes out as col unchanged. Off-buffer pixels and zero
        /// coverage are ignored.
        /// </summary>
        void Over(int x, int y, Color col, float a)
        {
            if (x < 0 || y < 0 || x >= W || y >= H || a <= 0f) return;
            a = Mathf.Clamp01(a) * col.a;
            ref Color d = ref C[y * W + x];
            float oa = a + d.a * (1f - a);
            // Returning here avoids dividing by zero when both the source and the destination are
            // transparent.
            if (oa <= 0f) return;
            d = new Color((col.r * a + d.r * d.a * (1f - a)) / oa,
                          (col.g * a + d.g * d.a * (1f - a)) / oa,
                          (col.b * a + d.b * d.a * (1f - a)) / oa, oa);
        }

        // capsule segment with a 1px anti-aliased rim
        public void Seg(Vector2 a, Vector2 b, float ra, float rb, Color col, float shade = .18f)
        {
            float minX = Mathf.Min(a.x - ra, b.x - rb), maxX = Mathf.Max(a.x + ra, b.x + rb);
            float minY = Mathf.Min(a.y - ra, b.y - rb), maxY = Mathf.Max(a.y + ra, b.y + rb);
            // The one-pixel pad on each side leaves room for the anti-aliased rim.
            int x0 = Mathf.FloorToInt(minX * Ppu + ox) - 1, x1 = Mathf.CeilToInt(maxX * Ppu + ox) + 1;
            int y0 = Mathf.FloorToInt(minY * Ppu + oy) - 1, y1 = Mathf.CeilToInt(maxY * Ppu + oy) + 1;
            // If a equals b, den keeps the division finite, s becomes 0, and the segment draws as
            // a disc of radius ra at a.
            Vector2 ab = b - a; float den = Mathf.Max(1e-8f, ab.sqrMagnitude);
            Vector2 nrm = new Vector2(-ab.y, ab.x).normalized;
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(H - 1, y1); y++)
            for (int x = Mathf.Max(0, x0); x <= Mathf.Min(W - 1, x1); x++)
            {
                Vector2 p = new Vector2((x + .5f - ox) / Ppu, (y + .5f - oy) / Ppu);
                float s = Mathf.Clamp01(Vector2.Dot(p - a, ab) / den);
                Vector2 cl = a + ab * s;
                float rr = Mathf.Lerp(ra, rb, s);
                float d = (p - cl).magnitude;
                // A pixel centre exactly on the edge gets 0.5 coverage, and one pixel further in
                // reaches full coverage.
                float cov = (rr - d) * Ppu + .5f;
                if (cov <= 0f) continue;
                // se is the signed offset across the axis in radius units, so one flank is
                // brightened and the other darkened by shade.
                float se = rr > 1e-4f ? Vector2.Dot(p - cl, nrm) / rr : 0f;
                // Multiplying a Color also scales alpha, so alpha is restored to keep transparency
                // independent of shading.
                Color col2 = col * (1f + shade * se); col2.a = col.a;
                Over(x, y, col2, cov);
            }
        }

        public void Stroke(Vector2[] pts, float r0, float r1, Color col, float shade = .18f)
        {
            // The radius tapers by point index rather than arc length. With 3 points the joints
            // get t = 0, 0.5 and 1. Fewer than 2 points draw nothing.
            for (int i = 0; i < pts.Length - 1; i++)
            {
                float t0 = (float)i / (pts.Length - 1), t1 = (float)(i + 1) / (pts.Length - 1);
                Seg(pts[i], pts[i + 1], Mathf.Lerp(r0, r1, t0), Mathf.Lerp(r0, r1, t1), col, shade);
            }
        }

        public void Disc(Vector2 c, float r, Color col, float shade = .2f)
        {
            int x0 = Mathf.FloorToInt((c.x - r) * Ppu + ox) - 1, x1 = Mathf.CeilToInt((c.x + r) * Ppu + ox) + 1;
            int y0 = Mathf.FloorToInt((c.y - r) * Ppu + oy) - 1, y1 = Mathf.CeilToInt((c.y + r) * Ppu + oy) + 1;
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(H - 1, y1); y++)
            for (int x = Mathf.Max(0, x0); x <= Mathf.Min(W - 1, x1); x++)
            {
                Vector2 p = new Vector2((x + .5f - ox) / Ppu, (y + .5f - oy) / Ppu) - c;
                float d = p.magnitude;
                float cov = (r - d) * Ppu + .5f; if (cov <= 0f) continue;
                // With a positive shade this brightens the upper-left, since sh grows with p.y and
                // with negative p.x.
                float sh = r > 1e-4f ? (p.y * .8f - p.x * .5f) / r : 0f;
                Color col2 = col * (1f + shade * sh); col2.a = col.a;
                Over(x, y, col2, cov);
            }
        }

        // signed-distance fill: the caller supplies the distance function and the colour per pixel
        public void Shape(Vector2 min, Vector2 max, Func<Vector2, float> sdf, Func<Vector2, float, Color> fill)
        {
            int x0 = Mathf.FloorToInt(min.x * Ppu + ox) - 1, x1 = Mathf.CeilToInt(max.x * Ppu + ox) + 1;
            int y0 = Mathf.FloorToInt(min.y * Ppu + oy) - 1, y1 = Mathf.CeilToInt(max.y * Ppu + oy) + 1;
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(H - 1, y1); y++)
            for (int x = Mathf.Max(0, x0); x <= Mathf.Min(W - 1, x1); x++)
            {
                Vector2 p = new Vector2((x + .5f - ox) / Ppu, (y + .5f - oy) / Ppu);
                float d = sdf(p);
                float cov = -d * Ppu + .5f; if (cov <= 0f) continue;
                Over(x, y, fill(p, d), cov);
            }
        }

        // optional outline pass: a ring around everything drawn so far
        public void Outline(Color ink, float px)
        {
            // Reading from a snapshot stops freshly added ink from spreading into neighbouring
            // pixels on the same pass.
            Color[] src = (Color[])C.Clone();
            int R = Mathf.CeilToInt(px) + 1;
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Nearly opaque pixels keep their colour, so ink only appears in gaps and around
                // the edges.
                if (src[y * W + x].a >= .99f) continue;
                float maxA = 0f;
                for (int dy = -R; dy <= R; dy++)
                {
                    int yy = y + dy; if (yy < 0 || yy >= H) continue;
                    for (int dx = -R; dx <= R; dx++)
                    {
                        int xx = x + dx; if (xx < 0 || xx >= W) continue;
                        float a = src[yy * W + xx].a; if (a <= .02f) continue;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy);
                        // With px = 2, a neighbour at distance 2 contributes 0.5 of its alpha. The
                        // strongest neighbour wins.
                        float cov = Mathf.Clamp01(px + .5f - dist) * a;
                        if (cov > maxA) maxA = cov;
                    }
                }
                if (maxA <= 0f) continue;
                Color d = src[y * W + x];
                // Ink is composited beneath the existing pixel, so partly transparent edges keep
                // their own colour on top.
                float oa = d.a + maxA * (1f - d.a);
                C[y * W + x] = new Color((d.r * d.a + ink.r * maxA * (1 - d.a)) / oa,
                                         (d.g * d.a + ink.g * maxA * (1 - d.a)) / oa,
                                         (d.b * d.a + ink.b * maxA * (1 - d.a)) / oa, oa);
            }
        }

        public ArtImage Image(float pivotX01, float pivotY01)
        {
            var img = new ArtImage(W, H, Ppu) { PivotX = pivotX01, PivotY = pivotY01 };
            // Pixels are copied element by element, so drawing on the canvas afterwards does not
            // change the returned image.
            for (int i = 0; i < C.Length; i++) img.Px[i] = C[i];
            return img;
        }
    }
}
