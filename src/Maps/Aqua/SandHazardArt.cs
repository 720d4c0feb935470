/*
 * Builds sprite images for sand-area hazards by sampling shape functions over a grid of world-unit
 * points. Each public factory gives a small painter object its seed or flags and hands that
 * painter's Draw to Paint. Paint calls Draw at every pixel centre and stores the returned colour
 * with the returned coverage as alpha. Most factories then pass the result to Sculpt, which turns
 * the silhouette into a height field and relights every opaque pixel. The painters describe shapes
 * as signed distances that are negative inside, join them with Min, cut with Max, and use the
 * value near zero for ink outlines and soft edges.
 */
using MiraVia.Maps.Aqua;
using System.Threading.Tasks;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{



/// <summary>
/// Holds no mutable static state; each factory call allocates its own painter and image, so calls
/// with different seeds do not affect each other.
/// </summary>
internal static class SandHazardArt
{
    /// <summary>
    /// Maps 0–255 channel values to Unity's 0–1 range, so Rgb(255, 0, 0) gives (1, 0, 0, 1); alpha
    /// defaults to fully opaque.
    /// </summary>
    private static Color Rgb(int r, int g, int b, float a = 1f) => new Color(r / 255f, g / 255f, b / 255f, a);
    /// <summary>
    /// Scales the point so the ellipse becomes a unit circle, then multiplies the radial offset by
    /// the smaller radius. For the crab shell (rx 0.72, ry 0.36 at (0, 0.5)), the centre gives
    /// −0.36 and the point (0, 0.86) gives 0; the value is exact only when rx equals ry.
    /// </summary>
    private static float Ellipse(float x,float y,float cx,float cy,float rx,float ry)=> (new Vector2((x-cx)/rx,(y-cy)/ry).magnitude-1f)*Mathf.Min(rx,ry);
    private static float Sm(float a,float b,float x)=>AquaArt.Smooth(a,b,x);

    /// <summary>
    /// Outline colour that most painters blend in over a thin band just inside the zero distance.
    /// </summary>
    static readonly Color Ink = Rgb(10, 8, 11);

    /// <summary>
    /// hw, below and above are world units around the origin, and ppu is pixels per unit. For the
    /// crab, 1.65, 0.05 and 1.4 at 88 ppu give 291 × 128 pixels, with the pivot at 0.05 / 1.45 ≈
    /// 0.034 of the height.
    /// </summary>
    static ArtImage Paint(float hw, float below, float above, float ppu, Painter f)
    {
        // For the worm, 6.2 × 2 × 56 = 694.4 rounds up to 695 columns, and (0.2 + 14.2) × 56 =
        // 806.4 rounds up to 807 rows.
        int iw = Mathf.CeilToInt(hw * 2f * ppu), ih = Mathf.CeilToInt((below + above) * ppu);
        // Marks the row fraction where world y = 0 lies, so the origin each painter draws around
        // becomes the sprite's pivot.
        var img = new ArtImage(iw, ih, ppu) { PivotY = below / (below + above) };
        // Rows run concurrently. Each row writes only its own indices of Px, and the painters only
        // read their fields, so the iterations never write to the same data.
        Parallel.For(0, ih, y =>
        {
            for (int x = 0; x < iw; x++)
            {
                // Samples the pixel centre: column 0 maps to x = −hw + 0.5 / ppu, and world y
                // rises with the row index starting just above −below.
                float px = (x + 0.5f) / ppu - hw, py = (y + 0.5f) / ppu - below;
                // Coverage starts at zero, so a painter that returns early produces no write at
                // all.
                Color c = Color.clear; float a = 0f;
                f(px, py, ref c, ref a);
                // Pixels with no coverage keep whatever value the ArtImage constructor left in Px.
                if (a <= 0f) continue;
                // Coverage replaces the painter colour's alpha, so painters express transparency
                // only through f.
                c.a = a;
                img.Px[y * iw + x] = c;
            }
        });
        return img;
    }
    /// <summary>
    /// Projects p onto segment a–b, clamps the parameter to the segment, and subtracts r. The 1e-5
    /// floor avoids dividing by zero when a equals b. Example: a (0,0), b (1,0), r 0.1, p (0.5,0.3)
    /// gives t 0.5, a distance of 0.3 and a result of 0.2.
    /// </summary>
    static float Capsule(Vector2 p,Vector2 a,Vector2 b,float r){var ab=b-a;float t=Mathf.Clamp01(Vector2.Dot(p-a,ab)/Mathf.Max(1e-5f,ab.sqrMagnitude));return (p-(a+ab*t)).magnitude-r;}
    /// <summary>
    /// Like Capsule, but the radius is interpolated by the same clamped parameter, giving a
    /// cone-like stroke from ra at a to rb at b; the value is a distance only approximately when
    /// the radii differ much.
    /// </summary>
    static float Taper(Vector2 p,Vector2 a,Vector2 b,float ra,float rb){var ab=b-a;float t=Mathf.Clamp01(Vector2.Dot(p-a,ab)/Mathf.Max(1e-5f,ab.sqrMagnitude));return (p-(a+ab*t)).magnitude-Mathf.Lerp(ra,rb,t);}

    /// <summary>
    /// Two-pass chamfer distance transform in pixels, using 1 for straight steps and 1.41 for
    /// diagonal steps.
    /// </summary>
    static float[] EdgeDistance(ArtImage img)
    {
        int w=img.W,h=img.H;
        var d=new float[w*h];
        // Pixels under half alpha are the zero-distance seeds; every other pixel starts at a large
        // sentinel that any real path replaces.
        for(int i=0;i<d.Length;i++)d[i]=img.Px[i].a<128?0f:1e6f;
        // The forward pass in scan order pulls distances from the left, upper-left, upper and
        // upper-right neighbours, which have already been finalised for this pass. Next to a
        // transparent column, the opaque pixels get 1, 2, 3 and so on.
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){int i=y*w+x;if(d[i]==0f)continue;float v=d[i];if(x>0)v=Mathf.Min(v,d[i-1]+1);if(y>0)v=Mathf.Min(v,d[i-w]+1);if(x>0&&y>0)v=Mathf.Min(v,d[i-w-1]+1.41f);if(x<w-1&&y>0)v=Mathf.Min(v,d[i-w+1]+1.41f);d[i]=v;}
        // The backward pass mirrors the forward one from the opposite corner, so distances also
        // propagate from the right and from below. The image border is not a seed, and an image
        // with no transparent pixel keeps the sentinel everywhere.
        for(int y=h-1;y>=0;y--)for(int x=w-1;x>=0;x--){int i=y*w+x;if(d[i]==0f)continue;float v=d[i];if(x<w-1)v=Mathf.Min(v,d[i+1]+1);if(y<h-1)v=Mathf.Min(v,d[i+w]+1);if(x<w-1&&y<h-1)v=Mathf.Min(v,d[i+w+1]+1.41f);if(x>0&&y<h-1)v=Mathf.Min(v,d[i+w-1]+1.41f);d[i]=v;}
        return d;
    }

    /// <summary>
    /// Shades the painted image as a rounded surface: a height field built from the
    /// distance to the silhouette's edge plus the paint's own tone, lit directionally
    /// with a specular highlight and a cold rim light.
    /// </summary>
    internal static void Sculpt(ArtImage img, float round, float wet = 0.5f, float detail = 0.5f, float cold = 0.28f)
    {
        int w = img.W, h = img.H;
        var d = EdgeDistance(img);
        // Converts round from world units to pixels, with a floor of 1 so the division below never
        // uses zero; the crab gets 0.34 × 88 ≈ 29.9 px.
        float r = Mathf.Max(1f, round * img.Ppu);
        var height = new float[w * h];
        for (int i = 0; i < height.Length; i++)
        {
            float t = Mathf.Clamp01(d[i] / r);
            Color32 c = img.Px[i];
            // Luminance-style weighting of the painted colour, so brighter paint is raised
            // slightly and painted patterns show up as relief.
            float tone = (c.r * 0.3f + c.g * 0.6f + c.b * 0.1f) / 255f;
            // Quarter-circle profile: t = 0 at the edge gives 0, t = 0.5 gives about 0.87 r, and
            // from t = 1 inward it is flat at r. The tone term adds at most detail × ppu × 0.12
            // pixels, which is about 6.3 px for the crab.
            height[i] = Mathf.Sqrt(1f - (1f - t) * (1f - t)) * r + tone * detail * img.Ppu * 0.12f; // round, domed thickness
        }
        // The loop reads colour and alpha from this copy while writing Px in parallel, so no pixel
        // reads a neighbour that has already been relit.
        var src = (Color32[])img.Px.Clone();
        Vector3 light = new Vector3(-0.42f, 0.74f, 0.52f).normalized;
        // Half vector between the light and a viewer looking along +z, used for the Blinn-style
        // highlight below.
        Vector3 half = (light + Vector3.forward).normalized;
        // Skips the outer ring of pixels because central differences need all four neighbours;
        // those pixels keep their painted colour.
        Parallel.For(1, h - 1, y =>
        {
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                if (src[i].a == 0) continue;
                float hx = height[i + 1] - height[i - 1], hy = height[i + w] - height[i - w];
                // The z of 2 damps the slope. A flat region gives (0, 0, 1), which makes diff
                // about 0.52 and lit about 0.95 × form.
                Vector3 nrm = new Vector3(-hx, -hy, 2f).normalized;
                float diff = Mathf.Max(0f, Vector3.Dot(nrm, light));
                float spec = Mathf.Pow(Mathf.Max(0f, Vector3.Dot(nrm, half)), 42f);
                // Grows as the normal tilts away from the viewer. The second factor is zero for
                // normals pointing down more steeply than y ≈ −0.71, so the cold rim light favours
                // upper and side edges.
                float rim = Mathf.Pow(1f - Mathf.Clamp01(nrm.z), 2.2f) * Mathf.Clamp01(nrm.y * 0.7f + 0.5f);
                // Darkens to 0.62 at the silhouette and reaches full brightness 0.55 r inside,
                // about 16 px in for the crab.
                float form = Mathf.Lerp(0.62f, 1f, Mathf.Clamp01(d[i] / (r * 0.55f)));
                Color c = src[i];
                float a = c.a;
                float lit = (0.42f + 1.02f * diff) * form;
                c = new Color(c.r * lit, c.g * lit, c.b * lit);
                // The specular and rim terms are added and can push channels above 1; Unity clamps
                // them when the Color is stored back into the Color32 array.
                c += new Color(0.86f, 0.95f, 1f) * (spec * wet);
                c += new Color(0.14f, 0.30f, 0.36f) * (rim * cold);
                // Restores the original alpha, because the colour rebuilt on the previous lines
                // defaults to opaque.
                c.a = a;
                img.Px[i] = c;
            }
        });
    }

    /// <summary>
    /// Blends a sandy crust mottling into the colour, by the given amount.
    /// </summary>
    static Color Crust(Color c, float x, float y, int seed, float amount)
    {
        // The low-frequency field chooses where crust appears, and the high-frequency noise
        // roughens its border and picks the shade between the two sand tones.
        float field = AquaArt.Fbm(x * 1.7f, y * 1.7f, seed, 4);
        float fine = AquaArt.Noise(x * 16f, y * 16f, seed + 3);
        // With amount 0 the mask is 0 and the colour is returned unchanged.
        float mask = Sm(0.56f, 0.72f, field + (fine - 0.5f) * 0.18f) * amount;
        return Color.Lerp(c, Color.Lerp(Rgb(96, 88, 72), Rgb(150, 138, 112), fine), mask);
    }

    /// <summary>
    /// Sand crab: four legs per side, a plated shell with a scalloped rim, a split
    /// rostrum, eye stalks and dark pupils with a glint. Mirrored about x = 0.
    /// </summary>
    private sealed class CrabPainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // Legs, rostrum, eye stalks and pupils are evaluated at |x|, so each one is drawn once
            // and mirrored.
            float ax = Mathf.Abs(x);
            var p = new Vector2(ax, y);
            // four legs per side
            float claw = 9f;
            for (int k = 0; k < 4; k++)
            {
                // Each leg runs from a hip at (fk, 0.36) to a knee and then down to a tip at y
                // 0.02. Leg 0 goes knee (0.66, 0.42), tip (0.86, 0.02); leg 3 goes knee (1.38,
                // 0.33), tip (1.58, 0.02), which stays inside the 1.65 half width.
                float fk = 0.3f + k * 0.14f, rk = 0.36f + k * 0.1f;
                var kb = new Vector2(fk + rk, 0.42f - k * 0.03f);
                var tip = new Vector2(fk + rk + 0.2f, 0.02f);
                claw = Mathf.Min(claw, Mathf.Min(Taper(p, new Vector2(fk, 0.36f), kb, 0.05f, 0.04f),
                                                  Taper(p, kb, tip, 0.04f, 0.012f)));
            }
            float body = Ellipse(x, y, 0f, 0.5f, 0.72f, 0.36f);
            // The Max with 0 keeps only outward bumps. Because 13 is odd, sin(13θ) equals sin(13(π
            // − θ)), so the bumps stay mirror-symmetric even though this line uses the signed x.
            body -= Mathf.Max(0f, Mathf.Sin(Mathf.Atan2(y - 0.5f, x) * 13f)) * 0.055f * Sm(0.25f, 0.75f, ax); // scalloped rim
            // Two tapered segments that rise outward to (0.86, 0.84) and then hook back to (0.72,
            // 1); mirroring gives the two prongs.
            float rost = Mathf.Min(Taper(p, new Vector2(0.56f, 0.56f), new Vector2(0.86f, 0.84f), 0.075f, 0.09f),
                                   Taper(p, new Vector2(0.86f, 0.84f), new Vector2(0.72f, 1f), 0.09f, 0.08f));
            float stalk = Ellipse(ax, y, 0.7f, 1.12f, 0.24f, 0.2f);
            Vector2 k0 = new Vector2(0.72f, 1.42f), k1 = new Vector2(0.68f, 1.1f);
            var scoop = Taper(p, k0, k1, 0.075f, 0.018f);
            // Max with the negated scoop subtracts the tapered shape from the stalk ellipse,
            // hollowing out its upper inner side.
            stalk = Mathf.Max(stalk, -scoop);
            // Union of a thin vertical capsule and a small disc at (0.19, 1.03) per side.
            float pupil = Mathf.Min(Capsule(p, new Vector2(0.15f, 0.78f), new Vector2(0.19f, 1f), 0.024f),
                                    new Vector2(ax - 0.19f, y - 1.03f).magnitude - 0.062f);
            float d = Mathf.Min(Mathf.Min(claw, body), Mathf.Min(Mathf.Min(rost, stalk), pupil));
            // The 0.04 margin lets pixels just outside the shape still get the outline and the
            // soft coverage edge.
            if (d > 0.04f) return;
            float n = AquaArt.Fbm(x * 3.2f, y * 3.2f, seed, 4);
            // Base colour for every covered part, including the outline margin; later steps
            // override it by region.
            c = Color.Lerp(Rgb(96, 40, 30), Rgb(204, 90, 54), n); // red-orange
            if (body < 0f)
            {
                var cell = AquaArt.Voronoi(x * 7f, y * 7f, 1f, 0.85f, seed);
                if (cell.F2 - cell.F1 < 0.06f) c = AquaArt.Mul(c, 0.55f);           // fissures between plates
                // A per-cell hash chooses which plates get the lighter tint, so the tint changes
                // from plate to plate rather than pixel to pixel.
                c = Color.Lerp(c, Rgb(186, 110, 70), Sm(0.72f, 0.9f, AquaArt.Hash01(cell.Ix, cell.Iy, seed + 2)) * 0.4f);
                c = SandHazardArt.Crust(c, x, y, seed + 4, 0.75f);
                var chip = AquaArt.Voronoi(x * 5f, y * 5f, 1f, 0.8f, seed + 7);     // lighter flake facets
                if (chip.F1 < 0.15f && AquaArt.Hash01(chip.Ix, chip.Iy, seed + 8) > 0.72f)
                    c = Color.Lerp(Rgb(190, 186, 170), Rgb(120, 116, 104), chip.F1 / 0.15f);
            }
            // ivory towards the top of the stalks and rostrum
            if (stalk < 0f || rost < 0f) c = Color.Lerp(c, Rgb(214, 170, 130), Sm(1.02f, 1.34f, y) * 0.8f);
            // Leg colouring applies only where the shell distance is positive, so the shell covers
            // the leg roots.
            if (claw < 0f && body > 0f)                                              // legs outside the shell
                c = Color.Lerp(Rgb(44, 22, 22), Rgb(120, 56, 40), n);
            if (pupil < 0f)
            {
                c = Rgb(8, 6, 8);
                if (new Vector2(ax - 0.17f, y - 1.05f).magnitude < 0.02f) c = Rgb(240, 236, 220);
            }
            // Blends fully to Ink at d = 0 and beyond, across a 0.03-unit band inside the surface.
            if (d > -0.03f) c = Color.Lerp(c, Ink, Sm(-0.03f, 0f, d));
            // Coverage is 0.5 at d = 0.02 and falls to zero by d ≈ 0.0257. The ink band therefore
            // extends about 0.02 units past the shape before fading.
            f = Mathf.Clamp01(0.5f - (d - 0.02f) * 88f);
        }
    }

    public static ArtImage Crab(int seed)
    {
        var painter = new CrabPainter();
        painter.seed = seed;
        ArtImage img = Paint(1.65f, 0.05f, 1.4f, 88f, painter.Draw);
        // Crab sculpting uses a 0.34-unit dome, strong wetness and moderate paint detail.
        Sculpt(img, 0.34f, 0.7f, 0.6f, 0.28f);
        return img;
    }

    /// <summary>
    /// Centreline x of the moray's body at height y: a gentle S-curve that fades in
    /// above the tail.
    /// </summary>
    static float Spine(float y) => Mathf.Sin(y * 0.72f + 0.4f) * 0.62f * Sm(0f, 3f, y);

    /// <summary>
    /// Moray eel, tail down at the origin: a body that bends along the spine, a blunt
    /// head with snout and lower jaw, an open red mouth lined with teeth, and an amber eye.
    /// </summary>
    private sealed class MorayPainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // body: along the spine, tapering towards the head
            float r = Mathf.Lerp(1.12f, 0.9f, Mathf.Clamp01(y / 6f));
            // A band around the spine curve, capped at y = 6.5 so the body ends just above the
            // neck.
            float body = Mathf.Max(Mathf.Abs(x - Spine(y)) - r, y - 6.1f - 0.4f);
            // head
            float sp0 = Spine(6.1f);
            // Head coordinates are measured from the spine point at the neck, so the head follows
            // the curve. head.x is not mirrored, so the head faces +x.
            var head = new Vector2(x - sp0, y - 6.1f);
            float skull = Ellipse(head.x, head.y, 0.1f, 1.05f, 1.55f, 0.92f);
            float snout = Taper(head, new Vector2(0.4f, 1f), new Vector2(2.75f, 0.9f), 0.78f, 0.3f);
            float shape = Mathf.Min(skull, snout);
            float lower = Taper(head, new Vector2(-0.3f, -0.05f), new Vector2(2.3f, -1.28f), 0.62f, 0.2f);
            // open mouth between the upper edge and the lower jaw
            float lowe = 0.68f + 0.1f * head.x;
            // Lower mouth edge, falling from −0.1 at head.x 0 to −1.35 at 2.5, so the gap between
            // the edges widens towards the snout.
            float ma = -0.1f - 0.5f*head.x;
            float fan = Ellipse(head.x, head.y, 0.3f, 0.32f, 1.3f, 0.86f);
            // Intersects the mouth ellipse with the band between the two edges.
            fan = Mathf.Max(fan, Mathf.Max(head.y - lowe, ma - head.y));
            float d = Mathf.Min(body, Mathf.Min(shape, lower));
            // The mouth joins the union, so its interior is painted even where it extends past the
            // jaws.
            d = Mathf.Min(d,fan);
            if (d > 0.08f) return;
            // x is warped by noise and scaled more than y, which makes the scale cells irregular
            // and taller than they are wide.
            var cellB = AquaArt.Voronoi(x * 1.7f + 0.3f * AquaArt.Noise(y, x, seed), y * 1.1f, 1f, 0.8f, seed + 2);
            float edgeB = cellB.F2 - cellB.F1; float n= AquaArt.Fbm(x * 1.6f, y * 1.6f, seed, 4);
            c = Color.Lerp(Rgb(24, 32, 20), Rgb(58, 66, 34), n);                          // muted green
            c = Color.Lerp(c, Rgb(132, 118, 66), Sm(0.11f, 0.03f, edgeB) * 0.8f);         // lighter cell borders
            // (x − Spine(y)) / r runs from −1 to 1 across the body, so this ramp selects the +x
            // flank.
            float underside = Sm(0.25f, 1f, (x - Spine(y)) / r);
            // head.y < 0 means y < 6.1, which limits the pale belly to the body below the neck.
            if (body < 0f && head.y < 0f)                                                   // pale underbelly
                c = Color.Lerp(c, Rgb(186, 176, 124), underside * 0.65f);
            // Marks only pixels where the noise is within 0.01 of 0.5, which traces thin wandering
            // lines across the hide.
            if (Mathf.Abs(AquaArt.Fbm(x * 0.8f, y * 0.8f, seed + 9, 3) - 0.5f) < 0.010f)
                c = Color.Lerp(c, Rgb(150, 110, 96), 0.7f);
            if (fan<0f)
            {
                // mouth interior, darker towards the throat
                {
                    // 0 at head.x 1.6 and beyond, reaching 1 at head.x −0.1, so the mouth darkens
                    // towards the back.
                    float fd = Mathf.Clamp01((1.6f - head.x) / 1.7f);
                    c = Color.Lerp(Rgb(150, 44, 58), Rgb(14, 2, 6), fd);
                    if (Mathf.Sin(head.y * 16f + head.x * 3f) > 0.72f) c = AquaArt.Mul(c, 0.78f);
                }
            }
            // teeth along both jaw edges
            float at3 = Mathf.Abs(Mathf.Repeat(head.x * 2.7f, 1f) - 0.5f)*2f;
            // Per-tooth height scale from a hash of the tooth's slot index, so every pixel in one
            // slot shares the same height.
            float bal=0.5f*(0.5f+0.5f* AquaArt.Hash01(Mathf.FloorToInt(head.x * 2.7f), 1, seed + 5));
            // du is the distance below the upper edge and dl the distance above the lower edge;
            // both are positive only between the edges.
            float du = lowe - head.y, dl = head.y - ma;
            // A pixel is a tooth when it lies within a triangle hanging from an edge, with lower
            // teeth 0.8 as tall, and only for head.x between 0.25 and 2.75.
            if (head.x > 0.25f && head.x < 2.75f && ((du > 0f && du < (1f - at3) * bal) || (dl > 0f && dl < (1f - at3) * bal * 0.8f)))
                c = Color.Lerp(Rgb(250, 246, 226), Rgb(176, 160, 124), Mathf.Clamp01(Mathf.Min(du, dl < 0f ? 9f : dl) * 2f));
            // Eye centred at (0.25, 1.38) in head space: pupil inside 0.13, iris to 0.27, dark rim
            // to 0.34.
            float cf = new Vector2(head.x - 0.25f, head.y - 1.38f).magnitude;
            if (cf < 0.27f)
            {
                if (cf < 0.13f) c = Rgb(5, 3, 4);                                         // pupil
                else c = Color.Lerp(Rgb(248, 214, 74), Rgb(150, 90, 22), Sm(0.13f, 0.27f, cf)); // amber iris
                if (new Vector2(head.x - 0.2f, head.y - 1.44f).magnitude < 0.04f) c = Color.white; // glint
            }
            else if (cf < 0.34f) c = Rgb(10, 12, 8); // dark rim around the eye
            if (d > -0.05f) c = Color.Lerp(c, Ink, Sm(-0.05f, 0f, d));
            // Full coverage up to d ≈ 0.022, zero from d ≈ 0.038.
            f = Mathf.Clamp01(0.5f - (d - 0.03f) * 64f);
        }
    }

    public static ArtImage Moray(int seed)
    {
        var painter = new MorayPainter();
        painter.seed = seed;
        // Produces 512 × 596 pixels, with the pivot about 0.011 of the height above the bottom.
        ArtImage img = Paint(4f, 0.1f, 9.2f, 64f, painter.Draw);
        // The 0.85-unit dome is about 54 px at 64 ppu, which gives the thick body a broad
        // rounding.
        Sculpt(img, 0.85f, 0.85f, 0.45f, 0.28f);
        return img;
    }

    /// <summary>
    /// Wooden chest of planks with metal bands, moss and nicks: the domed lid, or the
    /// box body with its clasp.
    /// </summary>
    private sealed class ChestPainter
    {
        public bool lid;
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            float box = 1.6f;
            // Lid: a half-ellipse above y = 0 that reaches about 1.22 high, clipped to |x| ≤ 1.6.
            // Body: a rectangle with |x| ≤ 1.6 and y from −0.02 to 1.22.
            float d = lid
                ? Mathf.Max(Mathf.Abs(x) - box, Mathf.Max(-y, new Vector2(x / box, y / 1.15f).magnitude - 1.06f))
                : Mathf.Max(Mathf.Abs(x) - box, Mathf.Abs(y - 0.6f) - 0.62f);
            if (d > 0.06f) return;
            // Grain stripes run across x and are bent by noise so they do not line up.
            float grain = 0.86f + 0.2f * Mathf.Sin(x * 30f + AquaArt.Fbm(x * 1.6f, y * 7f, seed, 3) * 11f);
            // Planks are 1/3 unit tall on the lid and 0.4 on the body, with a slight wave along x.
            float yy = y * (lid ? 3f : 2.5f) + 0.02f * Mathf.Sin(x * 3f);
            int plank = Mathf.FloorToInt(yy);
            // Distance from the middle of the plank, from 0 to 0.5. The seam test on the next line
            // darkens the outer 10% of each plank.
            float edgeC = Mathf.Abs(Mathf.Repeat(yy, 1f) - 0.5f);
            c = AquaArt.Mul(Color.Lerp(Rgb(72, 48, 30), Rgb(146, 102, 62),
                    AquaArt.Fbm(x * 0.8f, y * 2f + plank, seed + 3, 3)), grain);
            // Each plank gets its own brightness from a hash of its index, so neighbouring planks
            // differ.
            c = AquaArt.Mul(c, 0.84f + 0.3f * AquaArt.Hash01(plank, 3, seed));
            if (edgeC > 0.45f) c = AquaArt.Mul(c, 0.38f);                  // dark seams between planks
            // A single fixed knot centred at (−0.7, 0.7), squashed into an ellipse.
            float knot = new Vector2((x + 0.7f) * 2f, (y - 0.7f) * 3f).magnitude;
            if (knot < 0.3f) c = AquaArt.Mul(c, 0.7f + 0.3f * Mathf.Sin(knot * 40f));
            // Distance to the vertical lines at x = ±1.02; bands cover 0.2 on each side of them.
            float rim = Mathf.Abs(Mathf.Abs(x) - 1.02f);                    // metal bands
            if (rim < 0.20f)
            {
                float ten = AquaArt.Fbm(x * 4f, y * 4f, seed + 7, 3);
                c = Color.Lerp(Rgb(46, 44, 42), Rgb(150, 86, 40), Sm(0.42f, 0.66f, ten));
                // Rivets sit near the band's centre line, repeating every 1 / 2.4 units in y.
                if (Mathf.Abs(Mathf.Repeat(y * 2.4f, 1f) - 0.5f) < 0.10f && rim < 0.08f)
                    c = Rgb(170, 150, 110);                                                // rivets
                if (rim > 0.17f) c = AquaArt.Mul(c, 0.5f);
            }
            // The clasp covers |x| < 0.3 and y from 0.66 to 1.3, and only on the body.
            if (!lid && Mathf.Max(Mathf.Abs(x) - 0.30f, Mathf.Abs(y - 0.98f) - 0.32f) < 0f)
            {
                // clasp with its keyhole
                c = Color.Lerp(Rgb(120, 92, 46), Rgb(214, 172, 84), AquaArt.Fbm(x * 5f, y * 5f, seed + 9, 2));
                if (new Vector2(x, y - 1.02f).magnitude < 0.1f || (Mathf.Abs(x) < 0.04f && y < 1f && y > 0.78f))
                    c = Rgb(10, 6, 6);
            }
            float moss = AquaArt.Fbm(x * 1.5f, y * 1.5f, seed + 11, 4);     // moss
            if (moss > 0.62f)
                c = Color.Lerp(c, Rgb(44, 84, 62), Sm(0.62f, 0.74f, moss) * 0.7f);
            var nick = AquaArt.Voronoi(x * 4.2f, y * 4.2f, 1f, 0.8f, seed + 13);
            if (nick.F1 < 0.17f && AquaArt.Hash01(nick.Ix, nick.Iy, seed + 14) > 0.8f)
                c = Color.Lerp(Rgb(206, 198, 176), Rgb(110, 104, 92), nick.F1 / 0.17f);
            // The lid gets a light, even crust. On the body the amount depends on height through
            // Sm(0.7, 0, y), so the crust changes from bottom to top.
            c = SandHazardArt.Crust(c, x, y - 0.3f, seed + 15, lid ? 0.25f : 0.5f * Sm(0.7f, 0f, y));
            // The outline band starts 0.06 inside and is fully Ink from 0.015 inside the shape
            // outward.
            if (d > -0.06f) c = Color.Lerp(c, Ink, Sm(-0.06f, -0.015f, d));
            // Coverage is 0.5 exactly at the shape edge and zero about 0.007 units outside it.
            f = Mathf.Clamp01(0.5f - d * 72f);
        }
    }

    /// <summary>lid:true — the domed lid; lid:false — the box body with its clasp.</summary>
    public static ArtImage Chest(bool lid, int seed)
    {
        var painter = new ChestPainter();
        painter.lid = lid;
        painter.seed = seed;
        ArtImage img = Paint(1.9f, lid ? 0.05f : 0.1f, lid ? 1.45f : 1.4f, 72f, painter.Draw);
        // Low wetness (0.3) keeps the highlight on the wood weak.
        Sculpt(img, 0.5f, 0.3f, 0.5f, 0.28f);
        return img;
    }

    /// <summary>What shows inside an opened chest: a red throat for a mimic, otherwise a
    /// golden glow.</summary>
    private sealed class ChestInsidePainter
    {
        public bool mimic;
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // Distance scaled so that 1 is a circle of radius 1.4; pixels up to 2% beyond it are
            // still drawn.
            var dd = new Vector2(x / 1.4f, y / 1.4f).magnitude;
            if (dd - 1f > 0.02f) return;
            if (mimic)
            {
                float ed = new Vector2(x / 1.4f, (y - 0.3f) / 1.1f).magnitude;
                // Elliptical gradient centred at (0, 0.3): darkest at the centre, red outward.
                c = Color.Lerp(Rgb(6, 1, 3), Rgb(150, 26, 44), Sm(0.2f, 1f, ed));
                // swirling folds around the throat
                float fang = Mathf.Sin(Mathf.Atan2(y - 0.3f, x) * 9f + ed * 8f);
                c = AquaArt.Mul(c, 0.72f + 0.38f * (fang * 0.5f + 0.5f));
            }
            else
            {
                c = Color.Lerp(Rgb(255, 214, 96), Rgb(255, 250, 200), Sm(1.2f, 0.1f, y));
                var q = AquaArt.Voronoi(x * 3.4f, y * 3.4f, 1f, 0.9f, seed);
                // Brightens with the distance to the nearest Voronoi feature, with a factor from
                // 0.8 to 1.1.
                c = AquaArt.Mul(c, 0.8f + 0.3f * Mathf.Clamp01(q.F1 * 2f));
            }
            // Full coverage with no soft ramp, so the disc has a hard edge. ChestInside also skips
            // Sculpt, so this image stays flat.
            f = 1f;
        }
    }

    public static ArtImage ChestInside(bool mimic, int seed)
    {
        var painter = new ChestInsidePainter();
        painter.mimic = mimic;
        painter.seed = seed;
        return Paint(1.5f, 0.05f, 1.5f, 56f, painter.Draw);
    }

    /// <summary>One row of the mimic's teeth; upper turns the row to hang downward.</summary>
    private sealed class TeethPainter
    {
        public bool upper;
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // Rounds x / 0.6 to the nearest integer, giving each tooth a 0.6-unit slot; tx is the
            // offset within it, from −0.5 to 0.5.
            int idx = Mathf.FloorToInt(x / 0.6f + 0.5f);
            float tx = x / 0.6f - idx;
            bool u = upper;
            // The hash row key differs for upper and lower, so the two rows get different tooth
            // heights from the same seed.
            float h = 0.62f + 0.34f * AquaArt.Hash01(idx, u ? 3 : 5, seed);
            float off = (AquaArt.Hash01(idx, 7, seed) - 0.5f) * 0.3f;
            // Height above the base: the lower row grows up from y = 0, and the upper row hangs
            // down from y = 0.95.
            float tip = u ? (0.95f - y) : y;
            // Half width of 0.42 slot units at the base, narrowing linearly to 0 at the tooth's
            // height, which gives a triangle.
            float half = 0.42f * (1f - Mathf.Clamp01(tip / h));
            // The offset grows with tip, so each tooth leans by its hashed amount towards its
            // point.
            float dAmt = Mathf.Abs(tx - off * tip) - half;
            // Clips to the band 0 ≤ tip ≤ h, then multiplies by 0.6 so that slot units become
            // world units for the outline and coverage.
            dAmt = Mathf.Max(dAmt,Mathf.Max(-tip,tip-h))*0.6f;
            // At |x| = 1.55 the outermost slots (index ±3) are cut part-way through.
            dAmt = Mathf.Max(dAmt, Mathf.Abs(x) - 1.55f);           // limit the row's width
            if (dAmt > 0.03f) return;
            c = Color.Lerp(Rgb(146, 116, 66), Rgb(246, 236, 200), Mathf.Clamp01(tip / h + 0.2f));
            if (Mathf.Sin(tip * 30f + idx) > 0.86f) c = AquaArt.Mul(c, 0.82f);
            if (dAmt > -0.025f) c = Color.Lerp(c, Ink, Sm(-0.025f, 0f, dAmt));
            f = Mathf.Clamp01(0.5f - dAmt * 72f);
        }
    }

    public static ArtImage ChestTeeth(bool upper, int seed)
    {
        var painter = new TeethPainter();
        painter.upper = upper;
        painter.seed = seed;
        ArtImage img = Paint(1.7f, 0.1f, 1.05f, 72f, painter.Draw);
        // The small 0.14-unit dome (about 10 px) rounds each tooth, and the low cold value keeps
        // the rim light faint.
        Sculpt(img, 0.14f, 0.8f, 0.3f, 0.1f);
        return img;
    }

    /// <summary>A pair of glowing eyes with slit pupils.</summary>
    static void PaintEyes(float x, float y, ref Color c, ref float f)
    {
        // Mirrors the two eyes about x = 0, with centres at x = ±0.72.
        float ex = Mathf.Abs(x) - 0.72f;
        // Adding ex × 0.34 tilts each eye so that its outer end sits lower.
        float ey = y + ex * 0.34f;
        float e = new Vector2(ex / 0.46f, ey / 0.27f).magnitude;
        // e below 1 is the eye itself, and 1 to 1.5 is the glow ring.
        if (e >= 1.5f) return;
        c = Color.Lerp(Rgb(255, 246, 150), Rgb(240, 90, 24), Sm(0.2f, 1f, e));
        if (Mathf.Abs(ex) - 0.05f < 0f && e < 1f) c = Rgb(6, 2, 2);     // slit pupil
        // The glow's coverage falls from 0.4 at e = 1 to 0 at e = 1.5.
        f = e < 1f ? 1f : (1.5f - e) * 0.8f;
        // Runs after the pupil test, so the ring always ends up as flat orange.
        if (e >= 1f) c = Rgb(255, 80, 20);                               // glow around the eye
    }

    public static ArtImage ChestEyes()
    {
        return Paint(1.25f, 0.5f, 0.5f, 64f, PaintEyes);
    }

    /// <summary>The mimic's tongue, forked at the tip.</summary>
    private sealed class TonguePainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // Half width 0.5, shrinking by up to 60% through Sm(2.3, 3, y) near the tip.
            float hw = 0.5f * (1f - Sm(2.3f, 3f, y) * 0.6f);
            float d = y - 2.9f;
            // Below y = 2.6 this is −1, which has no effect. Above it, the notch is positive where
            // |x| < 0.14 + 0.5 (y − 2.6), which widens to 0.29 at the tip y = 2.9.
            float tongue = d > -0.3f ? 0.14f - Mathf.Abs(x) + (d + 0.3f) * 0.5f : -1f; // fork notch at the tip
            // Inside the notch, dd is forced to at least 0.02, where coverage is already zero, so
            // the fork is cut out. d caps the tongue's top at y = 2.9.
            float dd = Mathf.Max(Mathf.Abs(x) - hw, Mathf.Max(d, tongue > 0f ? 0.02f : -1f));
            if (dd > 0.03f) return;
            c = Color.Lerp(Rgb(120, 22, 44), Rgb(226, 88, 112), AquaArt.Fbm(x * 3f, y * 3f, seed, 3));
            if (Mathf.Abs(x) < 0.03f) c = AquaArt.Mul(c, 0.55f);  // a seam down the middle
            // irregular taste buds
            if (AquaArt.Voronoi(x * 8f, y * 8f, 1f, 0.8f, seed + 3).F1 < 0.1f)
                c = Color.Lerp(c, Rgb(250, 150, 164), 0.5f);
            // The outline here is a dark red rather than Ink.
            if (dd > -0.035f) c = Color.Lerp(c, Rgb(50, 6, 16), Sm(-0.035f, 0f, dd));
            // Coverage is zero about 0.008 units outside the edge.
            f = Mathf.Clamp01(0.5f - dd * 60f);
        }
    }

    public static ArtImage ChestTongue(int seed)
    {
        var painter = new TonguePainter();
        painter.seed = seed;
        ArtImage img = Paint(0.62f, 0.05f, 3f, 60f, painter.Draw);
        Sculpt(img, 0.32f, 1f, 0.4f, 0.1f);
        return img;
    }

    /// <summary>
    /// Ringed, segmented hide: bands bowed by x relative to the half width, shaded
    /// round within each band with dark grooves between them. t is the position
    /// within the current band.
    /// </summary>
    static void Rings(float x, float y, float half, int seed, out Color c, out float t)
    {
        // Parabolic bow: 0 at the centre line and 0.34 at x = ±half, so band boundaries curve.
        float bow = 0.34f * (x / half) * (x / half);
        // Bands are 1.42 units tall; t is the fraction through the current band.
        float band = (y + bow) / 1.42f;
        int index = Mathf.FloorToInt(band);
        t = band - index;
        float tone = AquaArt.Fbm(x * 0.7f, y * 0.9f, seed, 4);
        float fleck = AquaArt.Fbm(x * 2.6f, y * 2.6f, seed + 2, 3);
        c = Color.Lerp(Rgb(36, 28, 30), Rgb(112, 92, 80), tone);
        // 0 at band boundaries and 1 at mid-band, so the shading factor runs from 0.42 to 1.2.
        float swell = Mathf.Sin(t * Mathf.PI);
        c = AquaArt.Mul(c, 0.42f + 0.78f * swell);
        float streak = Mathf.Sin(x * 7f + AquaArt.Noise(x, y * 2f, seed + 4) * 7f);
        c = AquaArt.Mul(c, 0.92f + 0.1f * streak * swell);
        c = Color.Lerp(c, Rgb(150, 124, 106), Sm(0.6f, 0.78f, fleck) * 0.5f * swell);
        // swell < 0.3 covers t within about 0.097 of a boundary (asin 0.3 / π), which forms the
        // groove.
        if (swell < 0.3f) c = Color.Lerp(Rgb(70, 16, 22), c, Sm(0.05f, 0.3f, swell)); // groove between bands
        c = Crust(c, x, y, seed + 7, 0.55f);
    }

    /// <summary>Three tapered segments through four points, ending in a fine tip.</summary>
    static float Curve(Vector2 p, Vector2 a, Vector2 b, Vector2 c, Vector2 d, float ra, float rb, float rc)
        => Mathf.Min(Taper(p, a, b, ra, rb), Mathf.Min(Taper(p, b, c, rb, rc), Taper(p, c, d, rc, 0.015f)));

    /// <summary>
    /// Giant worm rising from the sand: a ringed body, curved horns with spikes on
    /// both sides, a crest behind the head, and a round mouth with three rows of teeth.
    /// </summary>
    private sealed class WormPainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            var p = new Vector2(x, y);
            // Half width widens from 2.75 at y = 0 to 3.45 at y = 8.7 and above.
            float half = Mathf.Lerp(2.75f, 3.45f, Mathf.Clamp01(y / 8.7f));
            // Same band formula as Rings, so the outline bulges in step with the shaded bands.
            float ring = Mathf.Repeat((y + 0.34f * (x / half) * (x / half)) / 1.42f, 1f);
            // Each band bulges the outline by up to 0.24 at mid-band; the body is capped at y =
            // 9.2.
            float body = Mathf.Max(Mathf.Abs(x) - half - Mathf.Sin(ring * Mathf.PI) * 0.24f, y - 8.7f - 0.5f);
            float ax = Mathf.Abs(x);
            var q = new Vector2(ax, y);
            // Horns are evaluated at |x| and mirrored, while the crest below uses the signed
            // point, so it curls to one side.
            float horn = Curve(q, new Vector2(3.15f, 8.8f), new Vector2(4.9f, 10.4f), new Vector2(5.2f, 12f), new Vector2(4.05f, 13.2f), 1.05f, 0.78f, 0.44f);
            float crest = Curve(p, new Vector2(0f, 9.5f), new Vector2(-0.55f, 11.4f), new Vector2(-0.2f, 12.799999f), new Vector2(0.6f, 13.75f), 1.5f, 1.02f, 0.5f);
            float rim = Ellipse(x, y, 0f, 9f, 4.55f, 1.72f);
            float mouth = Ellipse(x, y, 0f, 9.12f, 3.8f, 1.22f);
            // spikes along the inside of the horns
            float spikes = 9f;
            for (int k = 0; k < 5; k++)
            {
                // Spikes sit at u = 0.14, 0.31, 0.48, 0.65 and 0.82 along a two-segment path up
                // the inner side of each horn.
                float u = 0.14f + k * 0.17f;
                Vector2 b = u < 0.5f
                    ? Vector2.Lerp(new Vector2(3.5f, 9.7f), new Vector2(4.55f, 11f), u * 2f)
                    : Vector2.Lerp(new Vector2(4.55f, 11f), new Vector2(4.5f, 12.6f), (u - 0.5f) * 2f);
                // Each spike points inward and slightly down from its base, tapering from 0.13 to
                // 0.01.
                spikes = Mathf.Min(spikes, Taper(q, b, b + new Vector2(-0.62f, -0.2f), 0.13f, 0.01f));
            }
            float front = Mathf.Min(Mathf.Min(body, rim), Mathf.Min(horn, spikes));
            // The crest is drawn only where no front part is within the margin.
            if (front > 0.09f && crest > 0.09f) return;
            bool inFront = front <= 0.09f;
            // Front parts take priority wherever they are near, so the crest's outline and colour
            // never cover them.
            float d = inFront ? front : crest;
            // Rings gives the base hide for every pixel, including horns and crest; the later
            // steps override it by region.
            Rings(x, y, half, seed, out Color hide, out _);
            c = hide;
            if (y > 9.3f)
            {
                // fleshier tone on the horns
                float w = AquaArt.Fbm(x * 1.3f, y * 1.3f, seed + 13, 3);
                Color flesh = Color.Lerp(Rgb(66, 26, 32), Rgb(158, 96, 92), w);
                if (Mathf.Abs(AquaArt.Fbm(x * 0.8f, y * 0.8f, seed + 14, 3) - 0.5f) < 0.012f)
                    flesh = Rgb(58, 8, 16);
                // The flesh tone is blended by distance to the horn, so pixels near or inside a
                // horn take on most of it.
                c = Color.Lerp(hide, flesh, Sm(0.5f, -0.2f, horn + 0.25f) * 0.75f);
            }
            // Darkens the crest wherever it shows, and also where it overlaps front parts above y
            // = 10.4 outside the rim and horns.
            if (!inFront || (crest < 0f && y > 10.4f && rim > 0f && horn > 0f))   // crest sits behind, in shadow
                c = AquaArt.Mul(Color.Lerp(hide, Rgb(58, 24, 30), 0.6f), 0.5f);
            if (spikes < 0f)
                c = Color.Lerp(Rgb(236, 222, 186), Rgb(120, 92, 60), Mathf.Clamp01(spikes * -9f));
            // Short dark dashes every 1 / 2.7 units in y, inside 0.3 of the body edge.
            if (body > -0.3f && body < 0f && Mathf.Abs(Mathf.Repeat(y * 2.7f, 1f) - 0.5f) < 0.07f)
                c = Rgb(14, 10, 10);
            if (mouth < 0f)
            {
                float mx = x / 3.8f;
                // Same centre (9.12) and radii as mouth, so mr is 0 at the centre and 1 on the
                // mouth's edge.
                float my = (y - 8.7f - 0.42f) / 1.22f;
                float mr = Mathf.Sqrt(mx * mx + my * my);
                float mang = Mathf.Atan2(my, mx);
                c = Color.Lerp(Rgb(3, 0, 2), Rgb(120, 18, 34), Sm(0.28f, 1f, mr));
                float fold = Mathf.Sin(mang * 21f + mr * 5f);
                c = AquaArt.Mul(c, 0.8f + 0.26f * fold);
                // three rows of teeth pointing inward, the outer row drawn last
                for (int row = 2; row >= 0; row--)
                {
                    // Row 2 sits on the mouth edge (mr 1.0), row 1 at 0.72 and row 0 at 0.44, with
                    // teeth 0.38, 0.30 and 0.22 long and 17, 14 and 11 teeth per row.
                    float edge = 0.44f + row * 0.28f;
                    float len = 0.22f + row * 0.08f;
                    int count = 11 + row * 3;
                    // Atan2 spans −π to π, so dividing by 6.2832 (2π) and multiplying by count
                    // gives slot numbers from −count/2 to count/2; the row offset staggers the
                    // rows.
                    float slot = mang / 6.2832f * count + row * 0.37f;
                    int tooth = Mathf.FloorToInt(slot);
                    float rnd = AquaArt.Hash01(tooth, row, seed + 21);
                    float toothLen = len * (0.65f + 0.5f * rnd);
                    float across = Mathf.Abs(slot - tooth - 0.5f - (rnd - 0.5f) * 0.3f) * 2f;
                    // Positive depth means inside the row's circle, so teeth extend from their row
                    // edge towards the centre.
                    float depth = edge - mr;
                    float along = Mathf.Clamp01(depth / toothLen);
                    // Triangle test: allowed width shrinks from 0.92 at the root to 0 at the
                    // tooth's length. Row 0 is painted last in the loop, so it covers where rows
                    // overlap.
                    if (depth > 0f && depth < toothLen && across < (1f - along) * 0.92f)
                    {
                        Color tc = Color.Lerp(Rgb(96, 66, 44), Rgb(246, 236, 204), Sm(0f, 0.6f, along));
                        // Row 0 is darkest (×0.44) and row 2 brightest (×1).
                        c = AquaArt.Mul(tc, Mathf.Lerp(0.44f, 1f, row / 2f) * (0.84f + 0.2f * (1f - across)));
                    }
                }
            }
            if (d > -0.08f) c = Color.Lerp(c, Ink, Sm(-0.08f, -0.01f, d));
            // Full coverage up to d ≈ 0.021, zero from d ≈ 0.039.
            f = Mathf.Clamp01(0.5f - (d - 0.03f) * 56f);
        }
    }

    public static ArtImage Worm(int seed)
    {
        var painter = new WormPainter();
        painter.seed = seed;
        // Produces 695 × 807 pixels. The Sculpt call uses a 2-unit dome, 112 px at 56 ppu, for a
        // broad rounding.
        ArtImage img = Paint(6.2f, 0.2f, 14.2f, 56f, painter.Draw);
        Sculpt(img, 2f, 0.7f, 0.8f, 0.34f);
        return img;
    }

    /// <summary>
    /// A ringed hump of the worm's back breaking the sand, with five spines along the top.
    /// </summary>
    private sealed class WormBackPainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // The hump is an ellipse centred below the sand line, with its top at y ≈ 1.35.
            float eye = Ellipse(x, y, 0f, -0.25f, 2.1f, 1.6f);
            float sh = 9f;
            for (int i = -2; i <= 2; i++)
            {
                // Spine bases run from x = −1.48 to 1.48 along a parabola, with top 1.3 in the
                // middle and about 0.64 at the ends.
                float bx = i * 0.74f, top = 1.3f - bx * bx * 0.3f;
                float hx = AquaArt.Hash01(i + 3, 2, seed);
                // Each spine leans out as x grows (tip x = 1.2 bx − 0.2), and its length varies
                // with a per-spine hash.
                sh = Mathf.Min(sh, Taper(new Vector2(x, y), new Vector2(bx, top - 0.22f), new Vector2(bx * 1.2f - 0.2f, top + 0.42f + hx * 0.28f), 0.17f, 0.012f));
            }
            float dd = Mathf.Max(Mathf.Min(eye, sh), -y);   // cut flat at the sand line
            if (dd > 0.05f) return;
            // Swaps the axes passed to Rings, so the bands run vertically across the hump and are
            // bowed by height.
            Rings(y * 0.9f, x * 1.1f + 3f, 2.3f, seed, out c, out _);
            // The spine colour is used only outside the hump or within 0.1 of its edge, so spine
            // roots blend into the hide.
            if (sh < 0f && eye > -0.1f)
                c = Color.Lerp(Rgb(60, 46, 40), Rgb(226, 212, 176), Mathf.Clamp01((y - 1f) * 1.4f));
            if (dd > -0.05f) c = Color.Lerp(c, Ink, Sm(-0.05f, 0f, dd));
            f = Mathf.Clamp01(0.5f - dd * 56f);
        }
    }

    public static ArtImage WormBack(int seed)
    {
        var painter = new WormBackPainter();
        painter.seed = seed;
        ArtImage img = Paint(2.3f, 0.1f, 2.1f, 56f, painter.Draw);
        Sculpt(img, 0.8f, 0.6f, 0.7f, 0.28f);
        return img;
    }

    /// <summary>
    /// A giant round eye: a rough stone socket ring around a golden, radially streaked
    /// iris that darkens towards its edge, with one soft glint.
    /// </summary>
    private sealed class EyePainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            float r = new Vector2(x, y).magnitude;
            // The socket ring ends at 5.24, and the extra margin lets its soft edge fade out.
            if (r > 5.26f) return;

            // t is 1 at radius 4.4, just past the iris boundary at 4.35.
            float t = r / 4.4f;
            float qa = Mathf.Atan2(y, x);

            if (r > 4.35f) { // socket ring
                // 26 ridges around the ring, with their phase warped by noise.
                float n = Mathf.Sin(qa * 26f + AquaArt.Noise(qa * 2f, r, seed + 2) * 6f);
                c = Color.Lerp(Rgb(40, 28, 26), Rgb(92, 66, 56), n * 0.5f + 0.5f);
                c = SandHazardArt.Crust(c, x, y, seed + 5, 0.6f);
                if (r > 5.1400003f) c = Color.Lerp(c, Ink, Sm(5.1400003f, 5.2400002f, r));
                // Full coverage up to r ≈ 5.222, zero at 5.24.
                f = Mathf.Clamp01((5.2400002f - r) * 56f);
            } else { // iris
                c = Color.Lerp(Rgb(208, 164, 44), Rgb(150, 66, 24), Sm(0.15f, 0.95f, t));
                // 58 radial streaks, with phase warped by noise in angle and radius.
                float m = 0.5f + 0.5f * Mathf.Sin(qa * 58f + AquaArt.Noise(qa * 4f, t * 3f, seed) * 9f);
                c = Color.Lerp(c, Rgb(236, 206, 104), m * (1f - t) * 0.5f);
                c = Color.Lerp(c, Rgb(120, 42, 14), (1f - m) * Sm(0.35f, 0.9f, t) * 0.55f);
                // Thin red veins where the noise is near 0.5, only in the outer part of the iris
                // (t > 0.42).
                if (Mathf.Abs(AquaArt.Fbm(x * 0.7f, y * 0.7f, seed + 4, 4) - 0.5f) < 0.016f && t > 0.42f)
                    c = Color.Lerp(c, Rgb(150, 8, 18), 0.9f * Sm(0.42f, 0.7f, t));
                c = Color.Lerp(c, Rgb(26, 6, 6), Sm(0.84f, 1f, t));
                // single soft glint
                float g = Sm(0.3f, 0.05f, (new Vector2(x, y) - new Vector2(-1.6f, 2f)).magnitude / 4.4f);
                c = Color.Lerp(c, Color.white, g * 0.85f);
                f = 1f;
            }
        }
    }

    public static ArtImage Eye(int seed)
    {
        var painter = new EyePainter();
        painter.seed = seed;
        // Produces a 594 × 594 image with the pivot at mid-height.
        return Paint(5.3f, 5.3f, 5.3f, 56f, painter.Draw);
    }

    /// <summary>The eye's vertical slit pupil.</summary>
    static void PaintSlit(float x, float y, ref Color c, ref float f)
    {
        // Half width 0.86 at y = 0, closing to zero at |y| = √11.2 ≈ 3.35; the 0.7 power blunts
        // the ends.
        float w = 0.86f * Mathf.Pow(Mathf.Max(0f, 1f - y * y / 11.2f), 0.7f);
        float d = Mathf.Abs(x) - w;
        if (d > 0.03f) return;
        c = Rgb(6, 3, 6);
        f = Mathf.Clamp01(0.5f - d * 44f);
    }

    public static ArtImage EyeSlit()
    {
        return Paint(1f, 3.4f, 3.4f, 44f, PaintSlit);
    }

    /// <summary>A soft white oval glow with a smooth falloff.</summary>
    static void PaintHotSpot(float x, float y, ref Color c, ref float f)
    {
        // Normalised so that 1 is the oval edge, 3.2 wide and 0.8 tall each side.
        float r = new Vector2(x / 3.2f, y / 0.8f).magnitude;
        if (r >= 1f) return;
        c = Color.white;
        float k = 1f - r;
        // Smoothstep of k: 1 at the centre and 0 at the edge; r = 0.5 gives 0.5.
        f = k * k * (3f - 2f * k);
    }

    public static ArtImage HotSpot()
    {
        return Paint(3.2f, 0.8f, 0.8f, 32f, PaintHotSpot);
    }

    /// <summary>A crack in the seabed: a dark wavering slit with branching cracks near
    /// its middle and a faint glow along it.</summary>
    private sealed class FissurePainter
    {
        public int seed;

        internal void Draw(float x, float y, ref Color c, ref float f)
        {
            // Runs from 0 at the centre to 1 at the ends, |x| = 4.
            float a = Mathf.Abs(x) / 4f;
            // The noise takes only x as its varying input, so the wobble is a function of x alone.
            float w = (AquaArt.Fbm(x * 1.1f, 0.5f, seed, 3) - 0.5f) * 0.46f;
            float yc = y + 0.16f + w;
            float d = Mathf.Abs(yc);
            // Slit half width 0.182 at the centre, shrinking to 0.012 at the ends.
            float wd = 0.17f * (1f - a) * (1f - a) + 0.012f;
            var cw = AquaArt.Voronoi(x * 1.5f, y * 3f, 1f, 0.8f, seed + 2);
            float crack = (cw.F2 - cw.F1) / 3f;
            // Weight for the branch cracks, set from how close the pixel is to the middle in x and
            // to the line in y.
            float spots = Mathf.Clamp01(1f - a * 1.15f) * Sm(0.72f, 0.1f, Mathf.Abs(y + 0.16f));
            // Where spots is 0 the crack term is offset by 0.2 and stays positive, so branches
            // appear only where spots is high enough.
            float inner = Mathf.Min(d - wd, crack - 0.012f * spots + (1f - spots) * 0.2f);
            float glow = Mathf.Exp(-d * d / 0.05f) * (1f - a) * (1f - a);
            if (inner >= 0f && glow < 0.02f) return;
            // The dark fill reaches full coverage about 0.021 units inside.
            if (inner < 0f) { c = new Color(0.08f, 0.05f, 0.05f, 1f); f = Mathf.Clamp01(-inner * 48f); }
            else { c = Color.white; f = glow * 0.75f; }
        }
    }

    public static ArtImage Fissure(int seed)
    {
        var painter = new FissurePainter();
        painter.seed = seed;
        return Paint(4f, 0.9f, 0.5f, 48f, painter.Draw);
    }

    /// <summary>
    /// Painters leave c and f unchanged for empty points, so Paint sees coverage 0 and writes
    /// nothing there.
    /// </summary>
    delegate void Painter(float x, float y, ref Color c, ref float f);
}
}
