/*
 * Generates the underwater decoration sprites and effect textures. Decor routes each DecorKind to
 * a builder and sends any kind not listed to DeepArt.Decor. Each builder draws strokes, segments,
 * discs and distance-field shapes on an ArtCanvas, outlines most of them in Ink, and returns
 * canvas.Image. Every random choice comes from R(seed, index), and index offsets such as i + 11 or
 * j + 300 keep the draws for different properties apart. The effect textures write pixels straight
 * into ArtImage.Px, with row i starting at i * width.
 */
using System;
using UnityEngine;

namespace MiraVia.Maps.Aqua;

internal static class AquaDecor
{
	/// <summary>
	/// Outline colour passed to every Outline call in this class.
	/// </summary>
	private static readonly Color Ink = Rgb(20, 30, 36);

	/// <summary>
	/// CoralBranch picks one of these five colours from the seed.
	/// </summary>
	private static readonly Color[] CoralColors = new Color[5]
	{
		Rgb(255, 104, 150),
		Rgb(255, 142, 72),
		Rgb(172, 104, 232),
		Rgb(250, 206, 82),
		Rgb(236, 74, 84)
	};

	/// <summary>
	/// Scales 0–255 channels to Unity's 0–1 range, so 255 gives 1.0 and 20 gives about 0.078; the
	/// three-argument Color constructor leaves alpha at 1.
	/// </summary>
	private static Color Rgb(int r, int g, int b)
	{
		return new Color(r / 255f, g / 255f, b / 255f);
	}

	/// <summary>
	/// Callers use the result as a fraction, scaling it by counts and ranges or comparing it with
	/// thresholds.
	/// </summary>
	private static float R(int seed, int i)
	{
		return AquaArt.Hash01(seed, i, 77);
	}

	/// <summary>
	/// Returns n points rising from a to a.y + height. Along the way x gains a linear lean, a
	/// quadratic bend and a sine wiggle, and all three are scaled by t, so point 0 is exactly a. n
	/// must be at least 2 because t divides by n - 1.
	/// </summary>
	private static Vector2[] Curve(Vector2 a, float height, float bend, float lean, int n, float wiggle, float phase)
	{
		Vector2[] points = new Vector2[n];
		for (int i = 0; i < n; i++)
		{
			float t = (float)i / (n - 1);
			float x = a.x + lean * t * height + bend * t * t * height + Mathf.Sin(t * 5.5f + phase) * wiggle * t;
			points[i] = new Vector2(x, a.y + t * height);
		}
		return points;
	}

	/// <summary>
	/// Kinds with no case here fall back to DeepArt.Decor.
	/// </summary>
	public static ArtImage Decor(DecorKind kind, int seed)
	{
		switch (kind)
		{
		case DecorKind.Seagrass:
			return Seagrass(seed);
		case DecorKind.Kelp:
			return Kelp(seed);
		case DecorKind.CoralBranch:
			return CoralBranch(seed);
		case DecorKind.SeaFan:
			return SeaFan(seed);
		case DecorKind.Anemone:
			return Anemone(seed);
		case DecorKind.Starfish:
			return Starfish(seed);
		case DecorKind.Shell:
			return Shell(seed);
		case DecorKind.Barnacles:
			return Barnacles(seed);
		case DecorKind.Sponge:
			return Sponge(seed);
		default:
			return DeepArt.Decor(kind, seed);
		}
	}

	private static ArtImage Seagrass(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(2.2f, 2f, 48f, 0.5f, 0f);
		Color[] palette = new Color[4]
		{
			Rgb(58, 186, 118),
			Rgb(40, 156, 100),
			Rgb(92, 206, 132),
			Rgb(70, 170, 90)
		};
		// Truncating R * 3 yields 0 to 2, so a clump has 4 to 6 blades.
		int blades = 4 + (int)(R(seed, 0) * 3f);
		for (int i = 0; i < blades; i++)
		{
			float x = (R(seed, i + 1) - 0.5f) * 0.9f;
			float height = 0.9f + R(seed, i + 11) * 0.8f;
			// Lean follows x, so blades near the clump's edges tilt outward, plus up to ±0.25 of
			// random lean.
			float lean = x * 0.5f + (R(seed, i + 21) - 0.5f) * 0.5f;
			// Using i as the phase offsets each blade's wiggle.
			Vector2[] points = Curve(new Vector2(x, 0.05f), height, lean * 0.6f, lean * 0.3f, 7, 0.06f, i);
			canvas.Stroke(points, 0.1f, 0.02f, palette[i % palette.Length], 0.25f);
		}
		canvas.Outline(Ink, 1.6f);
		return canvas.Image(0.5f, 0.06f);
	}

	private static ArtImage Kelp(int seed)
	{
		// The stalk is 3.2 to 5.0 units tall, and the canvas adds 0.6 units of headroom for the
		// leaves and the top frond.
		float height = 3.2f + R(seed, 0) * 1.8f;
		ArtCanvas canvas = new ArtCanvas(2.4f, height + 0.6f, 40f, 0.5f, 0f);
		Vector2[] points = Curve(new Vector2(0f, 0.05f), height, (R(seed, 1) - 0.5f) * 0.25f, 0f, 12, 0.18f, seed);
		Color leafColor = Rgb(132, 170, 58);
		Color darkLeafColor = Rgb(104, 146, 48);
		for (int i = 1; i < points.Length; i++)
		{
			// With 12 points, leaves sprout at indices 1, 3, 5, 7, 9 and 11: odd indices plus the
			// last point.
			if (i % 2 == 0 && i < points.Length - 1)
			{
				continue;
			}
			// Leaves at 1, 5 and 9 point right and leaves at 3, 7 and 11 point left, so they
			// alternate up the stalk.
			float side = ((i % 4 != 1) ? (-1f) : 1f);
			Vector2 root = points[i];
			float length = 0.55f + R(seed, i + 5) * 0.35f;
			Vector2 tip = root + new Vector2(side * length * 0.75f, length * 0.75f);
			Vector2 mid = Vector2.Lerp(root, tip, 0.5f) + new Vector2(side * 0.08f, -0.05f);
			// Leaves at indices 3 and 9 take the darker green.
			canvas.Stroke(new Vector2[3] { root, mid, tip }, 0.05f, 0.03f, ((i % 3 != 0) ? leafColor : darkLeafColor), 0.2f);
			canvas.Seg(root, Vector2.Lerp(root, tip, 0.85f), 0.14f, 0.06f, (i % 3 != 0) ? leafColor : darkLeafColor, 0.25f);
		}
		canvas.Stroke(points, 0.07f, 0.045f, Rgb(110, 116, 40), 0.25f);
		// Bulbs sit beside points 2, 5 and 8.
		for (int j = 2; j < points.Length - 1; j += 3)
		{
			canvas.Disc(points[j] + new Vector2(0.06f, 0.02f), 0.1f, Rgb(170, 150, 56), 0.35f);
		}
		canvas.Seg(points[points.Length - 1], points[points.Length - 1] + new Vector2(0.15f, 0.35f), 0.12f, 0.04f, leafColor, 0.2f);
		canvas.Outline(Ink, 1.5f);
		return canvas.Image(0.5f, 0.02f);
	}

	/// <summary>
	/// Draws one limb from a along ang, then recurses until depth reaches 0, where a brightened
	/// disc caps the tip. The ref counter k is shared by the whole tree, so every R draw uses a
	/// fresh index; if k were passed by value, sibling subtrees would repeat the same values.
	/// </summary>
	private static void Branch(ArtCanvas cv, Vector2 a, float ang, float len, float r, int depth, int seed, ref int k, Color col)
	{
		Vector2 tip = a + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * len;
		cv.Seg(a, tip, r, r * 0.8f, col, 0.25f);
		if (depth <= 0)
		{
			cv.Disc(tip, r * 1.15f, col * 1.12f, 0.3f);
			return;
		}
		// Two children, or three when the draw falls below 0.3.
		int children = 2 + ((R(seed, k++) < 0.3f) ? 1 : 0);
		for (int i = 0; i < children; i++)
		{
			// Fans the children symmetrically around the parent angle. With two children and a
			// spread of 0.6 rad, the offsets are −0.3 and +0.3.
			float offset = (i - (children - 1) * 0.5f) * (0.5f + R(seed, k++) * 0.25f);
			// Each child is 70–90% as long as its parent and 78% as thick.
			Branch(cv, tip, ang + offset, len * (0.7f + R(seed, k++) * 0.2f), r * 0.78f, depth - 1, seed, ref k, col);
		}
	}

	private static ArtImage CoralBranch(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(2.6f, 2.4f, 48f, 0.5f, 0f);
		// The modulo keeps the index within the five colours even if R returns 1.
		Color col = CoralColors[(int)(R(seed, 0) * CoralColors.Length) % CoralColors.Length];
		int k = 1;
		// 1.5708 rad is straight up, and the trunk tilts by up to ±0.15 rad. Depth 3 gives four
		// levels of limbs.
		Branch(canvas, new Vector2(0f, 0.05f), 1.57079637f + (R(seed, 3) - 0.5f) * 0.3f, 0.55f, 0.13f, 3, seed, ref k, col);
		canvas.Outline(Ink, 1.6f);
		return canvas.Image(0.5f, 0.04f);
	}

	private static ArtImage SeaFan(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(2.6f, 2.3f, 48f, 0.5f, 0f);
		Color col = ((R(seed, 0) < 0.5f) ? Rgb(190, 82, 196) : Rgb(250, 120, 70));
		Vector2 root = new Vector2(0f, 0.1f);
		int ribs = 9;
		Vector2[] tips = new Vector2[ribs];
		for (int i = 0; i < ribs; i++)
		{
			float t = (float)i / (ribs - 1);
			// The nine ribs are spaced evenly from 0.35 rad to π − 0.35, so they open upward.
			// Multiplying by 1.05 stretches them slightly in height.
			float angle = Mathf.Lerp(0.35f, (float)Math.PI - 0.35f, t);
			float length = 1.55f + (R(seed, i + 1) - 0.5f) * 0.3f;
			tips[i] = root + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 1.05f) * length;
			canvas.Seg(root, tips[i], 0.06f, 0.035f, col, 0.2f);
		}
		// Four cross rings join neighbouring ribs at 1/4.6 to 4/4.6 (about 0.22–0.87) of each
		// rib's length, so no ring reaches the rib tips.
		for (int j = 1; j <= 4; j++)
		{
			float along = j / 4.6f;
			for (int k = 0; k < ribs - 1; k++)
			{
				canvas.Seg(Vector2.Lerp(root, tips[k], along), Vector2.Lerp(root, tips[k + 1], along), 0.03f, 0.03f, col * 0.95f, 0.1f);
			}
		}
		canvas.Seg(root, root + new Vector2(0f, 0.3f), 0.12f, 0.09f, col * 0.85f, 0.2f);
		canvas.Outline(Ink, 1.4f);
		return canvas.Image(0.5f, 0.05f);
	}

	private static ArtImage Anemone(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(2f, 1.8f, 48f, 0.5f, 0f);
		Color col = ((R(seed, 0) < 0.5f) ? Rgb(255, 136, 186) : Rgb(110, 214, 198));
		Color tipColor = col * 1.18f;
		// Multiplying a Color scales alpha as well, so alpha is reset to 1 here.
		tipColor.a = 1f;
		// 11 to 16 tentacles, so tentacles - 1 is never zero.
		int tentacles = 11 + (int)(R(seed, 1) * 6f);
		for (int i = 0; i < tentacles; i++)
		{
			float t = (float)i / (tentacles - 1);
			// Tentacles spread evenly between 0.25 rad and π − 0.25, each jittered by up to ±0.1
			// rad.
			float angle = Mathf.Lerp(0.25f, (float)Math.PI - 0.25f, t) + (R(seed, i + 3) - 0.5f) * 0.2f;
			// Roots sit at height 0.55, along the top of the body column drawn below.
			Vector2 root = new Vector2(Mathf.Cos(angle) * 0.3f, 0.55f);
			Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 1.2f);
			float length = 0.55f + R(seed, i + 30) * 0.35f;
			Vector2 mid = root + dir * length * 0.55f + new Vector2(0f, 0.15f);
			Vector2 tip = root + dir * length + new Vector2(Mathf.Sin(angle * 3f + seed) * 0.12f, 0.12f);
			canvas.Stroke(new Vector2[3] { root, mid, tip }, 0.07f, 0.045f, col, 0.25f);
			canvas.Disc(tip, 0.06f, tipColor, 0.3f);
		}
		canvas.Seg(new Vector2(0f, 0.08f), new Vector2(0f, 0.5f), 0.32f, 0.36f, col * 0.82f, 0.25f);
		canvas.Outline(Ink, 1.5f);
		return canvas.Image(0.5f, 0.05f);
	}

	private static ArtImage Starfish(int seed)
	{
		ArtCanvas cv = new ArtCanvas(1.2f, 1.2f, 56f, 0.5f, 0.5f);
		// Both comparisons read the same R(seed, 0): below 0.4 gives orange, 0.4 to 0.75 gives
		// red, and above that gives purple.
		Color col = ((R(seed, 0) < 0.4f) ? Rgb(255, 132, 60) : ((!(R(seed, 0) < 0.75f)) ? Rgb(170, 100, 230) : Rgb(236, 72, 92)));
		float rot = R(seed, 1) * 6.28f;
		// The distance is negative inside the shape. |cos(2.5φ)| repeats every 2π/5, so the radius
		// peaks five times, giving five arms that reach 0.49 at their tips and 0.17 between arms.
		// rot turns the star.
		cv.Shape(new Vector2(-0.6f, -0.6f), new Vector2(0.6f, 0.6f), (Vector2 p) => p.magnitude - (0.17f + 0.32f * Mathf.Pow(Mathf.Abs(Mathf.Cos((Mathf.Atan2(p.y, p.x) - rot) * 2.5f)), 2.2f)), delegate(Vector2 p, float d)
		{
			// Shading brightens toward the upper left.
			Color color = col * (1f + 0.25f * (p.y * 0.8f - p.x * 0.5f));
			// The star is split into 1/14-unit cells, and about 18% of them are whitened. Only
			// points deeper than 0.04 inside are affected, so the spots stay off the outline.
			if (AquaArt.Hash01(Mathf.FloorToInt(p.x * 14f), Mathf.FloorToInt(p.y * 14f), seed) > 0.82f && d < -0.04f)
			{
				color = Color.Lerp(color, Color.white, 0.35f);
			}
			color.a = 1f;
			return color;
		});
		cv.Outline(Ink, 1.4f);
		return cv.Image(0.5f, 0.3f);
	}

	private static ArtImage Shell(int seed)
	{
		ArtCanvas cv = new ArtCanvas(1.1f, 0.9f, 60f, 0.5f, 0f);
		Color col = ((R(seed, 0) < 0.5f) ? Rgb(250, 228, 204) : Rgb(250, 190, 186));
		Vector2 root = new Vector2(0f, 0.08f);
		cv.Shape(new Vector2(-0.55f, 0f), new Vector2(0.55f, 0.85f), delegate(Vector2 p)
		{
			Vector2 fromRoot = p - root;
			float angle = Mathf.Atan2(fromRoot.y, fromRoot.x);
			// Angles within 0.15 rad of horizontal return a positive distance, which trims off the
			// lower sides of the fan.
			if (angle < 0.15f || angle > (float)Math.PI - 0.15f)
			{
				return 1f;
			}
			// The rim radius runs from 0.68 to 0.72, and |sin(9·angle)| repeats every π/9, giving
			// about nine scallops across the fan.
			float rim = 0.68f + 0.04f * Mathf.Abs(Mathf.Sin(angle * 9f));
			return fromRoot.magnitude - rim;
		}, delegate(Vector2 p, float d)
		{
			Vector2 fromRoot = p - root;
			// The ribs use the same frequency as the scallops, so the shading lines up with the
			// rim.
			float f = Mathf.Abs(Mathf.Sin(Mathf.Atan2(fromRoot.y, fromRoot.x) * 9f));
			Color color = col * (0.86f + 0.16f * f + 0.1f * fromRoot.y);
			color.a = 1f;
			return color;
		});
		cv.Disc(root + new Vector2(0f, 0.02f), 0.1f, col * 0.9f, 0.2f);
		cv.Outline(Ink, 1.4f);
		return cv.Image(0.5f, 0.1f);
	}

	private static ArtImage Barnacles(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(1.6f, 0.9f, 56f, 0.5f, 0f);
		// 4 to 7 barnacles.
		int barnacles = 4 + (int)(R(seed, 0) * 4f);
		for (int i = 0; i < barnacles; i++)
		{
			float x = (R(seed, i + 1) - 0.5f) * 1.1f;
			float height = 0.28f + R(seed, i + 9) * 0.25f;
			float radius = 0.16f + R(seed, i + 19) * 0.08f;
			Color shellColor = Rgb(214, 210, 198) * (0.9f + R(seed, i + 29) * 0.15f);
			shellColor.a = 1f;
			canvas.Seg(new Vector2(x, 0.06f), new Vector2(x, 0.06f + height), radius, radius * 0.62f, shellColor, 0.3f);
			// A dark disc on top of each cone forms its opening.
			canvas.Disc(new Vector2(x, 0.06f + height), radius * 0.42f, Rgb(70, 64, 60), 0f);
		}
		canvas.Outline(Ink, 1.3f);
		return canvas.Image(0.5f, 0.08f);
	}

	private static ArtImage Sponge(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(1.6f, 1.8f, 48f, 0.5f, 0f);
		Color col = ((R(seed, 0) < 0.6f) ? Rgb(250, 206, 72) : Rgb(255, 140, 64));
		int tubes = 2 + (int)(R(seed, 1) * 3f);
		for (int i = 0; i < tubes; i++)
		{
			// Tubes are centred about x = 0 and spaced 0.32 apart: three tubes sit at −0.32, 0 and
			// 0.32, each jittered by up to ±0.05.
			float x = (i - (tubes - 1) * 0.5f) * 0.32f + (R(seed, i + 3) - 0.5f) * 0.1f;
			float height = 0.7f + R(seed, i + 7) * 0.7f;
			float lean = (R(seed, i + 11) - 0.5f) * 0.3f;
			Vector2 root = new Vector2(x, 0.05f);
			Vector2 tip = new Vector2(x + lean, height);
			canvas.Seg(root, tip, 0.15f, 0.17f, col, 0.25f);
			canvas.Disc(tip, 0.12f, col * 0.6f, 0f);
		}
		canvas.Outline(Ink, 1.4f);
		return canvas.Image(0.5f, 0.04f);
	}

	public static ArtImage Gradient(Color top, Color bottom, int h = 256)
	{
		// A strip 4 pixels wide. Row 0 takes bottom and the last row takes top; h must be at least
		// 2.
		ArtImage image = new ArtImage(4, h, 1f);
		for (int i = 0; i < h; i++)
		{
			float t = (float)i / (h - 1);
			Color32 rowColor = Color.Lerp(bottom, top, t);
			for (int j = 0; j < 4; j++)
			{
				image.Px[i * 4 + j] = rowColor;
			}
		}
		return image;
	}

	public static ArtImage LightRay()
	{
		ArtImage image = new ArtImage(64, 512, 32f);
		image.PivotY = 1f;
		for (int i = 0; i < 512; i++)
		{
			// Alpha rises with the row index as i^1.6, so row 0 has alpha 0 and row 511 has full
			// strength.
			float ramp = Mathf.Pow(i / 511f, 1.6f);
			for (int j = 0; j < 64; j++)
			{
				float x = (j + 0.5f) / 64f * 2f - 1f;
				// A Gaussian across the width is 1 at the centre and about 0.018 at the edges (x =
				// ±1).
				float alpha = Mathf.Exp((0f - x) * x * 4f) * ramp;
				image.Px[i * 64 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(alpha * 255f));
			}
		}
		return image;
	}

	public static ArtImage ReefStrip(int seed, float widthU, float heightU, float ppu)
	{
		ArtCanvas canvas = new ArtCanvas(widthU, heightU, ppu, 0.5f, 0f);
		Color body = Color.white;
		float halfWidth = widthU * 0.5f;
		// Mounds are placed one per slot of width widthU / mounds. For widthU 28 that gives 4
		// slots of 7 units, with each centre placed at a random point within its slot.
		int mounds = Mathf.RoundToInt(widthU / 7f);
		for (int i = 0; i < mounds; i++)
		{
			float cx = 0f - halfWidth + (i + R(seed, i)) * (widthU / mounds);
			float rx = 3f + R(seed, i + 100) * 4f;
			float ry = heightU * (0.25f + R(seed, i + 200) * 0.35f);
			canvas.Shape(new Vector2(cx - rx, 0f), new Vector2(cx + rx, ry), delegate(Vector2 p)
			{
				float dx = (p.x - cx) / rx;
				float dy = p.y / ry;
				// Scaling by the smaller radius makes the ellipse's normalised distance roughly a
				// distance in units.
				return (Mathf.Sqrt(dx * dx + dy * dy) - 1f) * Mathf.Min(rx, ry);
			}, (Vector2 p, float d) => body);
		}
		// widthU 28 gives 13 bumps; 28 / 2.2 is about 12.7, which rounds to 13.
		int bumps = Mathf.RoundToInt(widthU / 2.2f);
		for (int j = 0; j < bumps; j++)
		{
			float x = 0f - halfWidth + R(seed, j + 300) * widthU;
			float y = heightU * (0.15f + R(seed, j + 400) * 0.3f);
			float r = 0.5f + R(seed, j + 500) * 1.1f;
			canvas.Disc(new Vector2(x, y), r, body, 0f);
			// About 35% of the bumps also grow a wiggling stalk.
			if (R(seed, j + 600) < 0.35f)
			{
				Vector2[] points = Curve(new Vector2(x, y), heightU * (0.35f + R(seed, j + 700) * 0.4f), (R(seed, j + 800) - 0.5f) * 0.2f, 0f, 8, 0.4f, j);
				canvas.Stroke(points, 0.22f, 0.1f, body, 0f);
			}
		}
		return canvas.Image(0.5f, 0f);
	}

	public static ArtImage Caustics(int seed)
	{
		ArtImage image = new ArtImage(256, 256, 64f);
		// 256 / 42.67 gives 6 cells per side.
		float pixelsPerCell = 42.666668f;
		for (int i = 0; i < 256; i++)
		{
			for (int j = 0; j < 256; j++)
			{
				float x = j / pixelsPerCell;
				float y = i / pixelsPerCell;
				int cellX = Mathf.FloorToInt(x);
				int cellY = Mathf.FloorToInt(y);
				float nearest = 1E+09f;
				float secondNearest = 1E+09f;
				for (int k = -1; k <= 1; k++)
				{
					for (int l = -1; l <= 1; l++)
					{
						int nx = cellX + l;
						int ny = cellY + k;
						// Feature points are hashed from cell indices wrapped modulo 6, so the
						// texture tiles. The extra + 6 maps a neighbour index of −1 to 5.
						int wx = (nx % 6 + 6) % 6;
						int wy = (ny % 6 + 6) % 6;
						// The ±0.4 jitter keeps each feature point inside its own cell.
						float px = nx + 0.5f + (AquaArt.Hash01(wx, wy, seed) - 0.5f) * 0.8f;
						float py = ny + 0.5f + (AquaArt.Hash01(wx, wy, seed + 5) - 0.5f) * 0.8f;
						float dist = Mathf.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
						if (dist < nearest)
						{
							secondNearest = nearest;
							nearest = dist;
						}
						else if (dist < secondNearest)
						{
							secondNearest = dist;
						}
					}
				}
				// The gap between the nearest and second-nearest feature points shrinks near cell
				// borders, and alpha is driven from it to form the caustic lines.
				float gap = secondNearest - nearest;
				float alpha = Mathf.Pow(1f - AquaArt.Smooth(0f, 0.22f, gap), 2f);
				image.Px[i * 256 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(alpha * 255f));
			}
		}
		return image;
	}

	public static ArtImage Bubble()
	{
		ArtImage image = new ArtImage(48, 48, 96f);
		for (int i = 0; i < 48; i++)
		{
			for (int j = 0; j < 48; j++)
			{
				float x = (j + 0.5f) / 48f * 2f - 1f;
				float y = (i + 0.5f) / 48f * 2f - 1f;
				float radius = Mathf.Sqrt(x * x + y * y);
				// The ring peaks at radius 0.85, falls off over 0.12 on each side, and is cut off
				// at radius 1.
				float ring = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.85f) / 0.12f) * ((radius < 1f) ? 1f : 0f);
				float fill = ((radius < 0.85f) ? 0.12f : 0f);
				float hx = x + 0.38f;
				float hy = y - 0.38f;
				// A highlight spot of radius 0.2 sits at (−0.38, 0.38).
				float highlight = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / 0.2f);
				float alpha = Mathf.Clamp01(ring * 0.85f + fill + highlight);
				image.Px[i * 48 + j] = new Color32(235, 250, byte.MaxValue, (byte)(alpha * 255f));
			}
		}
		return image;
	}

	public static ArtImage Dot()
	{
		ArtImage image = new ArtImage(16, 16, 32f);
		for (int i = 0; i < 16; i++)
		{
			for (int j = 0; j < 16; j++)
			{
				float x = (j + 0.5f) / 16f * 2f - 1f;
				float y = (i + 0.5f) / 16f * 2f - 1f;
				// Squaring the falloff gives alpha near 255 at the centre and about 63 at radius
				// 0.5.
				float falloff = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));
				image.Px[i * 16 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(falloff * falloff * 255f));
			}
		}
		return image;
	}

	public static ArtImage Fish(int seed)
	{
		ArtCanvas cv = new ArtCanvas(1.6f, 0.8f, 48f, 0.5f, 0.5f);
		float fat = 0.24f + R(seed, 0) * 0.08f;
		cv.Shape(new Vector2(-0.8f, -0.4f), new Vector2(0.8f, 0.4f), delegate(Vector2 p)
		{
			// The body is an ellipse with half-width 0.6 and half-height fat; its value is scaled
			// by 0.3 before the union with the tail.
			float body = Mathf.Sqrt(p.x * p.x / 0.36f + p.y * p.y / (fat * fat)) - 1f;
			float tailX = p.x + 0.62f;
			// The tail is a wedge that widens as tailX goes negative, cut at p.x ≈ −0.6. The next
			// line bounds it at p.x = −0.92.
			float tail = Mathf.Max(Mathf.Abs(p.y) - (0.05f - tailX * 0.75f), tailX - 0.02f);
			tail = Mathf.Max(tail, 0f - tailX - 0.3f);
			return Mathf.Min(body * 0.3f, tail);
		}, (Vector2 p, float d) => Color.white);
		return cv.Image(0.5f, 0.5f);
	}

	public static ArtImage Droplet()
	{
		ArtImage image = new ArtImage(48, 72, 48f);
		for (int i = 0; i < 72; i++)
		{
			for (int j = 0; j < 48; j++)
			{
				float x = (j + 0.5f) / 48f * 2f - 1f;
				float y = (i + 0.5f) / 72f * 2f - 1f;
				// v is 0 at y = −0.25 and 1 at y = 0.5.
				float v = (y + 0.25f) / 0.75f;
				// Half-width profile: a rounded bottom below v = 0, then a straight taper to a
				// point at y = 0.5.
				float halfWidth = ((v < 0f) ? Mathf.Sqrt(Mathf.Max(0f, 1f - v * v * 1.8f)) : (Mathf.Max(0f, 1f - v) * 0.95f));
				float outside = Mathf.Abs(x) - halfWidth * 0.9f;
				if (!(outside > 0.02f) && !(y < -1f))
				{
					// fade is 1 at the edge and 0 once a pixel is 0.22 inside it. This gives an
					// alpha of 0.73 at the rim and 0.18 in the interior.
					float fade = Mathf.Clamp01(1f + outside / 0.22f);
					float baseAlpha = 0.18f + 0.55f * fade;
					float hx = x + 0.25f;
					float hy = y + 0.05f;
					float highlight = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx * 4f + hy * hy) / 0.3f);
					// The green channel is 20 above red, capped at 255.
					byte b = (byte)(205f + 50f * highlight);
					image.Px[i * 48 + j] = new Color32(b, (byte)Mathf.Min(255, b + 20), byte.MaxValue, (byte)(Mathf.Clamp01(baseAlpha + highlight * 0.6f) * 255f));
				}
			}
		}
		return image;
	}

	public static ArtImage SurfaceBand()
	{
		ArtImage image = new ArtImage(4, 64, 32f);
		image.PivotY = 1f;
		for (int i = 0; i < 64; i++)
		{
			float t = i / 63f;
			// A narrow Gaussian peaks at the last row (t = 1). Together with the cubic glow, it
			// clamps to full alpha there.
			float peak = Mathf.Exp(0f - Mathf.Pow((1f - t) / 0.05f, 2f));
			float glow = Mathf.Pow(t, 3f) * 0.55f;
			float alpha = Mathf.Clamp01(peak + glow);
			// Rows near the peak go white; the rest stay pale cyan.
			Color rowColor = Color.Lerp(new Color(0.55f, 0.95f, 1f), Color.white, peak);
			for (int j = 0; j < 4; j++)
			{
				image.Px[i * 4 + j] = new Color32((byte)(rowColor.r * 255f), (byte)(rowColor.g * 255f), (byte)(rowColor.b * 255f), (byte)(alpha * 255f));
			}
		}
		return image;
	}

	public static ArtImage VentRock(int seed)
	{
		ArtCanvas canvas = new ArtCanvas(3.2f, 1.6f, 48f, 0.5f, 0f);
		Color rock = Rgb(104, 118, 132);
		canvas.Shape(new Vector2(-1.6f, 0f), new Vector2(1.6f, 1.4f), delegate(Vector2 p)
		{
			float dx = p.x / 1.45f;
			float dy = p.y / 1.05f;
			float a = Mathf.Sqrt(dx * dx + dy * dy) - 1f;
			float b = Mathf.Sqrt(p.x * p.x / 0.2f + (p.y - 1f) * (p.y - 1f) / 0.06f) - 1f;
			// max(a, −b·0.3) carves a smaller ellipse centred at (0, 1) out of the main mound,
			// leaving a notch in its top.
			return Mathf.Max(a, (0f - b) * 0.3f);
		}, delegate(Vector2 p, float d)
		{
			Color color = rock * (0.85f + 0.25f * p.y + 0.1f * AquaArt.Noise(p.x * 6f, p.y * 6f, seed));
			color.a = 1f;
			return color;
		});
		// The two discs use the same shell colour as Barnacles.
		canvas.Disc(new Vector2(-0.8f, 0.45f), 0.18f, Rgb(214, 210, 198), 0.3f);
		canvas.Disc(new Vector2(0.9f, 0.35f), 0.14f, Rgb(214, 210, 198), 0.3f);
		canvas.Outline(Ink, 1.5f);
		return canvas.Image(0.5f, 0.1f);
	}
}
