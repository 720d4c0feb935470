using System;
using UnityEngine;

namespace MiraVia.Maps.Aqua;

internal static class AquaDecor
{
	private static readonly Color Ink = Rgb(20, 30, 36);

	private static readonly Color[] CoralColors = new Color[5]
	{
		Rgb(255, 104, 150),
		Rgb(255, 142, 72),
		Rgb(172, 104, 232),
		Rgb(250, 206, 82),
		Rgb(236, 74, 84)
	};

	private static Color Rgb(int r, int g, int b)
	{
		// The three-argument Color leaves alpha at 1.
		return new Color((float)r / 255f, (float)g / 255f, (float)b / 255f);
	}

	private static float R(int seed, int i)
	{
		return AquaArt.Hash01(seed, i, 77);
	}

	private static Vector2[] Curve(Vector2 a, float height, float bend, float lean, int n, float wiggle, float phase)
	{
		Vector2[] array = new Vector2[n];
		for (int i = 0; i < n; i++)
		{
			// n must be at least 2, otherwise this divides by zero. t runs from 0 to 1 and scales
			// every sideways term, so the first point sits exactly on a.
			float num = (float)i / (float)(n - 1);
			// Example: with height 1, lean 0.3 and bend 0.6, at t = 1 x is offset by 0.9 plus the
			// wiggle.
			float num2 = a.x + lean * num * height + bend * num * num * height + Mathf.Sin(num * 5.5f + phase) * wiggle * num;
			array[i] = new Vector2(num2, a.y + num * height);
		}
		return array;
	}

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
		// Kinds not drawn here fall through to DeepArt.
		default:
			return DeepArt.Decor(kind, seed);
		}
	}

	private static ArtImage Seagrass(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(2.2f, 2f, 48f, 0.5f, 0f);
		Color[] array = new Color[4]
		{
			Rgb(58, 186, 118),
			Rgb(40, 156, 100),
			Rgb(92, 206, 132),
			Rgb(70, 170, 90)
		};
		// 4 to 6 blades. Phase i keeps neighbouring blades from waving in step.
		int num = 4 + (int)(R(seed, 0) * 3f);
		for (int i = 0; i < num; i++)
		{
			float num2 = (R(seed, i + 1) - 0.5f) * 0.9f;
			float num3 = 0.9f + R(seed, i + 11) * 0.8f;
			float num4 = num2 * 0.5f + (R(seed, i + 21) - 0.5f) * 0.5f;
			Vector2[] points = Curve(new Vector2(num2, 0.05f), num3, num4 * 0.6f, num4 * 0.3f, 7, 0.06f, (float)i);
			artCanvas.Stroke(points, 0.1f, 0.02f, array[i % array.Length], 0.25f);
		}
		artCanvas.Outline(Ink, 1.6f);
		return artCanvas.Image(0.5f, 0.06f);
	}

	private static ArtImage Kelp(int seed)
	{
		float num = 3.2f + R(seed, 0) * 1.8f;
		ArtCanvas artCanvas = new ArtCanvas(2.4f, num + 0.6f, 40f, 0.5f, 0f);
		Vector2[] array = Curve(new Vector2(0f, 0.05f), num, (R(seed, 1) - 0.5f) * 0.25f, 0f, 12, 0.18f, seed);
		Color color = Rgb(132, 170, 58);
		Color color2 = Rgb(104, 146, 48);
		for (int i = 1; i < array.Length; i++)
		{
			// Only odd points carry leaves, the last point always does, and with 12 points that is
			// 1, 3, 5, 7, 9 and 11.
			if (i % 2 == 0 && i < array.Length - 1)
			{
				continue;
			}
			// i % 4 == 1 puts leaves on the right (1, 5, 9) and the rest on the left (3, 7, 11),
			// so sides alternate.
			float num2 = ((i % 4 != 1) ? (-1f) : 1f);
			Vector2 vector = array[i];
			float num3 = 0.55f + R(seed, i + 5) * 0.35f;
			Vector2 vector2 = vector + new Vector2(num2 * num3 * 0.75f, num3 * 0.75f);
			Vector2 vector3 = Vector2.Lerp(vector, vector2, 0.5f) + new Vector2(num2 * 0.08f, -0.05f);
			artCanvas.Stroke(new Vector2[3] { vector, vector3, vector2 }, 0.05f, 0.03f, ((i % 3 != 0) ? color : color2), 0.2f);
			artCanvas.Seg(vector, Vector2.Lerp(vector, vector2, 0.85f), 0.14f, 0.06f, (i % 3 != 0) ? color : color2, 0.25f);
		}
		// Drawn after the leaves so the stalk covers their bases.
		artCanvas.Stroke(array, 0.07f, 0.045f, Rgb(110, 116, 40), 0.25f);
		for (int j = 2; j < array.Length - 1; j += 3)
		{
			artCanvas.Disc(array[j] + new Vector2(0.06f, 0.02f), 0.1f, Rgb(170, 150, 56), 0.35f);
		}
		artCanvas.Seg(array[array.Length - 1], array[array.Length - 1] + new Vector2(0.15f, 0.35f), 0.12f, 0.04f, color, 0.2f);
		artCanvas.Outline(Ink, 1.5f);
		return artCanvas.Image(0.5f, 0.02f);
	}

	private static void Branch(ArtCanvas cv, Vector2 a, float ang, float len, float r, int depth, int seed, ref int k, Color col)
	{
		Vector2 vector = a + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * len;
		cv.Seg(a, vector, r, r * 0.8f, col, 0.25f);
		if (depth <= 0)
		{
			cv.Disc(vector, r * 1.15f, col * 1.12f, 0.3f);
			return;
		}
		// k is one counter shared down the recursion, so each draw uses a fresh hash index.
		// Reordering the calls changes every coral produced for a given seed.
		int num = 2 + ((R(seed, k++) < 0.3f) ? 1 : 0);
		for (int i = 0; i < num; i++)
		{
			// Children fan out symmetrically. The offsets are -0.5 and +0.5 for two, or -1, 0 and
			// +1 for three, times a spread of 0.5 to 0.75 radians.
			float num2 = ((float)i - (float)(num - 1) * 0.5f) * (0.5f + R(seed, k++) * 0.25f);
			Branch(cv, vector, ang + num2, len * (0.7f + R(seed, k++) * 0.2f), r * 0.78f, depth - 1, seed, ref k, col);
		}
	}

	private static ArtImage CoralBranch(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(2.6f, 2.4f, 48f, 0.5f, 0f);
		// The modulo folds a hash of exactly 1 (index 5) back to 0.
		Color col = CoralColors[(int)(R(seed, 0) * (float)CoralColors.Length) % CoralColors.Length];
		int k = 1;
		// Depth 3 gives four segment levels. The radius shrinks by 0.78 per level, from 0.13 to
		// about 0.062 at the tips.
		Branch(artCanvas, new Vector2(0f, 0.05f), 1.57079637f + (R(seed, 3) - 0.5f) * 0.3f, 0.55f, 0.13f, 3, seed, ref k, col);
		artCanvas.Outline(Ink, 1.6f);
		return artCanvas.Image(0.5f, 0.04f);
	}

	private static ArtImage SeaFan(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(2.6f, 2.3f, 48f, 0.5f, 0f);
		Color color = ((R(seed, 0) < 0.5f) ? Rgb(190, 82, 196) : Rgb(250, 120, 70));
		Vector2 vector = new Vector2(0f, 0.1f);
		int num = 9;
		Vector2[] array = new Vector2[num];
		for (int i = 0; i < num; i++)
		{
			float num2 = (float)i / (float)(num - 1);
			float num3 = Mathf.Lerp(0.35f, (float)Math.PI - 0.35f, num2);
			float num4 = 1.55f + (R(seed, i + 1) - 0.5f) * 0.3f;
			array[i] = vector + new Vector2(Mathf.Cos(num3), Mathf.Sin(num3) * 1.05f) * num4;
			artCanvas.Seg(vector, array[i], 0.06f, 0.035f, color, 0.2f);
		}
		for (int j = 1; j <= 4; j++)
		{
			// Web rings sit at 1/4.6 to 4/4.6 (about 0.22 to 0.87) of each rib, so none reaches
			// the tips.
			float num5 = (float)j / 4.6f;
			for (int k = 0; k < num - 1; k++)
			{
				artCanvas.Seg(Vector2.Lerp(vector, array[k], num5), Vector2.Lerp(vector, array[k + 1], num5), 0.03f, 0.03f, color * 0.95f, 0.1f);
			}
		}
		artCanvas.Seg(vector, vector + new Vector2(0f, 0.3f), 0.12f, 0.09f, color * 0.85f, 0.2f);
		artCanvas.Outline(Ink, 1.4f);
		return artCanvas.Image(0.5f, 0.05f);
	}

	private static ArtImage Anemone(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(2f, 1.8f, 48f, 0.5f, 0f);
		Color color = ((R(seed, 0) < 0.5f) ? Rgb(255, 136, 186) : Rgb(110, 214, 198));
		Color color2 = color * 1.18f;
		// Multiplying a Color scales alpha too, so alpha is reset to 1. The same holds wherever a
		// scaled colour gets a = 1.
		color2.a = 1f;
		// 11 to 16 tentacles, so num - 1 is never zero.
		int num = 11 + (int)(R(seed, 1) * 6f);
		for (int i = 0; i < num; i++)
		{
			float num2 = (float)i / (float)(num - 1);
			float num3 = Mathf.Lerp(0.25f, (float)Math.PI - 0.25f, num2) + (R(seed, i + 3) - 0.5f) * 0.2f;
			Vector2 vector = new Vector2(Mathf.Cos(num3) * 0.3f, 0.55f);
			Vector2 vector2 = new Vector2(Mathf.Cos(num3), Mathf.Sin(num3) * 1.2f);
			float num4 = 0.55f + R(seed, i + 30) * 0.35f;
			Vector2 vector3 = vector + vector2 * num4 * 0.55f + new Vector2(0f, 0.15f);
			Vector2 vector4 = vector + vector2 * num4 + new Vector2(Mathf.Sin(num3 * 3f + (float)seed) * 0.12f, 0.12f);
			artCanvas.Stroke(new Vector2[3] { vector, vector3, vector4 }, 0.07f, 0.045f, color, 0.25f);
			artCanvas.Disc(vector4, 0.06f, color2, 0.3f);
		}
		artCanvas.Seg(new Vector2(0f, 0.08f), new Vector2(0f, 0.5f), 0.32f, 0.36f, color * 0.82f, 0.25f);
		artCanvas.Outline(Ink, 1.5f);
		return artCanvas.Image(0.5f, 0.05f);
	}

	private static ArtImage Starfish(int seed)
	{
		ArtCanvas cv = new ArtCanvas(1.2f, 1.2f, 56f, 0.5f, 0.5f);
		// One hash picks the colour: below 0.4 orange, below 0.75 red, otherwise purple.
		Color col = ((R(seed, 0) < 0.4f) ? Rgb(255, 132, 60) : ((!(R(seed, 0) < 0.75f)) ? Rgb(170, 100, 230) : Rgb(236, 72, 92)));
		float rot = R(seed, 1) * 6.28f;
		// The radius swings between 0.17 and 0.49. |cos(2.5θ)| repeats every 2π/5, which gives
		// five arms, and the ±0.6 box holds the longest one.
		cv.Shape(new Vector2(-0.6f, -0.6f), new Vector2(0.6f, 0.6f), (Vector2 p) => p.magnitude - (0.17f + 0.32f * Mathf.Pow(Mathf.Abs(Mathf.Cos((Mathf.Atan2(p.y, p.x) - rot) * 2.5f)), 2.2f)), delegate(Vector2 p, float d)
		{
			Color color = col * (1f + 0.25f * (p.y * 0.8f - p.x * 0.5f));
			// Speckles hash cells 1/14 unit wide, and the d test keeps them off the outline band.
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
			Vector2 vector = p - root;
			float num = Mathf.Atan2(vector.y, vector.x);
			// Outside the 0.15..π-0.15 wedge above the root the field returns 1, an outside value,
			// which gives the shell a straight base.
			if (num < 0.15f || num > (float)Math.PI - 0.15f)
			{
				return 1f;
			}
			// sin(9θ) adds nine ribs to the rim.
			float num2 = 0.68f + 0.04f * Mathf.Abs(Mathf.Sin(num * 9f));
			return vector.magnitude - num2;
		}, delegate(Vector2 p, float d)
		{
			Vector2 vector = p - root;
			float f = Mathf.Abs(Mathf.Sin(Mathf.Atan2(vector.y, vector.x) * 9f));
			Color color = col * (0.86f + 0.16f * f + 0.1f * vector.y);
			color.a = 1f;
			return color;
		});
		cv.Disc(root + new Vector2(0f, 0.02f), 0.1f, col * 0.9f, 0.2f);
		cv.Outline(Ink, 1.4f);
		return cv.Image(0.5f, 0.1f);
	}

	private static ArtImage Barnacles(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(1.6f, 0.9f, 56f, 0.5f, 0f);
		int num = 4 + (int)(R(seed, 0) * 4f);
		for (int i = 0; i < num; i++)
		{
			float num2 = (R(seed, i + 1) - 0.5f) * 1.1f;
			float num3 = 0.28f + R(seed, i + 9) * 0.25f;
			float num4 = 0.16f + R(seed, i + 19) * 0.08f;
			Color color = Rgb(214, 210, 198) * (0.9f + R(seed, i + 29) * 0.15f);
			color.a = 1f;
			artCanvas.Seg(new Vector2(num2, 0.06f), new Vector2(num2, 0.06f + num3), num4, num4 * 0.62f, color, 0.3f);
			artCanvas.Disc(new Vector2(num2, 0.06f + num3), num4 * 0.42f, Rgb(70, 64, 60), 0f);
		}
		artCanvas.Outline(Ink, 1.3f);
		return artCanvas.Image(0.5f, 0.08f);
	}

	private static ArtImage Sponge(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(1.6f, 1.8f, 48f, 0.5f, 0f);
		Color color = ((R(seed, 0) < 0.6f) ? Rgb(250, 206, 72) : Rgb(255, 140, 64));
		// 2 to 4 tubes, spaced 0.32 apart around x = 0 with small jitter.
		int num = 2 + (int)(R(seed, 1) * 3f);
		for (int i = 0; i < num; i++)
		{
			float num2 = ((float)i - (float)(num - 1) * 0.5f) * 0.32f + (R(seed, i + 3) - 0.5f) * 0.1f;
			float num3 = 0.7f + R(seed, i + 7) * 0.7f;
			float num4 = (R(seed, i + 11) - 0.5f) * 0.3f;
			Vector2 vector = new Vector2(num2, 0.05f);
			Vector2 vector2 = new Vector2(num2 + num4, num3);
			artCanvas.Seg(vector, vector2, 0.15f, 0.17f, color, 0.25f);
			artCanvas.Disc(vector2, 0.12f, color * 0.6f, 0f);
		}
		artCanvas.Outline(Ink, 1.4f);
		return artCanvas.Image(0.5f, 0.04f);
	}

	public static ArtImage Gradient(Color top, Color bottom, int h = 256)
	{
		ArtImage artImage = new ArtImage(4, h, 1f);
		for (int i = 0; i < h; i++)
		{
			// h must be at least 2. Row 0 gets bottom and row h - 1 gets top.
			float num = (float)i / (float)(h - 1);
			Color32 color = Color.Lerp(bottom, top, num);
			for (int j = 0; j < 4; j++)
			{
				artImage.Px[i * 4 + j] = color;
			}
		}
		return artImage;
	}

	public static ArtImage LightRay()
	{
		ArtImage artImage = new ArtImage(64, 512, 32f);
		artImage.PivotY = 1f;
		for (int i = 0; i < 512; i++)
		{
			float num = Mathf.Pow((float)i / 511f, 1.6f);
			for (int j = 0; j < 64; j++)
			{
				float num2 = ((float)j + 0.5f) / 64f * 2f - 1f;
				// Gaussian across the width (about 0.02 of the row value at the edges) times a row
				// ramp that reaches 1 on row 511.
				float num3 = Mathf.Exp((0f - num2) * num2 * 4f) * num;
				artImage.Px[i * 64 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(num3 * 255f));
			}
		}
		return artImage;
	}

	public static ArtImage ReefStrip(int seed, float widthU, float heightU, float ppu)
	{
		ArtCanvas artCanvas = new ArtCanvas(widthU, heightU, ppu, 0.5f, 0f);
		Color body = Color.white;
		float num = widthU * 0.5f;
		// One mound per 7 units of width, so widths under 3.5 give no mounds. Offsets 100, 200 and
		// so on keep the hash streams apart only while counts stay below 100.
		int num2 = Mathf.RoundToInt(widthU / 7f);
		for (int i = 0; i < num2; i++)
		{
			// Each mound sits at a random spot within its own slot.
			float cx = 0f - num + ((float)i + R(seed, i)) * (widthU / (float)num2);
			float rx = 3f + R(seed, i + 100) * 4f;
			float ry = heightU * (0.25f + R(seed, i + 200) * 0.35f);
			// cx, rx and ry are declared inside the loop, so each closure captures its own mound's
			// values.
			artCanvas.Shape(new Vector2(cx - rx, 0f), new Vector2(cx + rx, ry), delegate(Vector2 p)
			{
				float num5 = (p.x - cx) / rx;
				float num6 = p.y / ry;
				// Scaled ellipse field that approximates distance near the edge.
				return (Mathf.Sqrt(num5 * num5 + num6 * num6) - 1f) * Mathf.Min(rx, ry);
			}, (Vector2 p, float d) => body);
		}
		int num3 = Mathf.RoundToInt(widthU / 2.2f);
		for (int j = 0; j < num3; j++)
		{
			float num4 = 0f - num + R(seed, j + 300) * widthU;
			float num5 = heightU * (0.15f + R(seed, j + 400) * 0.3f);
			float r = 0.5f + R(seed, j + 500) * 1.1f;
			artCanvas.Disc(new Vector2(num4, num5), r, body, 0f);
			if (R(seed, j + 600) < 0.35f)
			{
				Vector2[] points = Curve(new Vector2(num4, num5), heightU * (0.35f + R(seed, j + 700) * 0.4f), (R(seed, j + 800) - 0.5f) * 0.2f, 0f, 8, 0.4f, (float)j);
				artCanvas.Stroke(points, 0.22f, 0.1f, body, 0f);
			}
		}
		return artCanvas.Image(0.5f, 0f);
	}

	public static ArtImage Caustics(int seed)
	{
		ArtImage artImage = new ArtImage(256, 256, 64f);
		// Pixels per cell: 256 / 6.
		float num = 42.666668f;
		for (int i = 0; i < 256; i++)
		{
			for (int j = 0; j < 256; j++)
			{
				float num2 = (float)j / num;
				float num3 = (float)i / num;
				int num4 = Mathf.FloorToInt(num2);
				int num5 = Mathf.FloorToInt(num3);
				float num6 = 1E+09f;
				float num7 = 1E+09f;
				for (int k = -1; k <= 1; k++)
				{
					for (int l = -1; l <= 1; l++)
					{
						int num8 = num4 + l;
						int num9 = num5 + k;
						// Wrapping cell coordinates into 0..5 (the +6 handles the -1 neighbour of
						// cell 0) makes the feature points repeat every 6 cells. 256 / 42.666668
						// is exactly 6 cells, so the texture tiles without a seam.
						int num10 = (num8 % 6 + 6) % 6;
						int num11 = (num9 % 6 + 6) % 6;
						// Jitter is at most ±0.4 of a cell while the hash stays in 0..1. Each
						// point therefore stays inside its own cell, and the 3x3 neighbourhood
						// always holds the nearest two.
						float num12 = (float)num8 + 0.5f + (AquaArt.Hash01(num10, num11, seed) - 0.5f) * 0.8f;
						float num13 = (float)num9 + 0.5f + (AquaArt.Hash01(num10, num11, seed + 5) - 0.5f) * 0.8f;
						float num14 = Mathf.Sqrt((num2 - num12) * (num2 - num12) + (num3 - num13) * (num3 - num13));
						if (num14 < num6)
						{
							num7 = num6;
							num6 = num14;
						}
						else if (num14 < num7)
						{
							num7 = num14;
						}
					}
				}
				// The gap between the nearest and second-nearest distance is zero on the border
				// between two cells, and the alpha depends only on this gap.
				float num15 = num7 - num6;
				float num16 = Mathf.Pow(1f - AquaArt.Smooth(0f, 0.22f, num15), 2f);
				artImage.Px[i * 256 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(num16 * 255f));
			}
		}
		return artImage;
	}

	public static ArtImage Bubble()
	{
		ArtImage artImage = new ArtImage(48, 48, 96f);
		for (int i = 0; i < 48; i++)
		{
			for (int j = 0; j < 48; j++)
			{
				float num = ((float)j + 0.5f) / 48f * 2f - 1f;
				float num2 = ((float)i + 0.5f) / 48f * 2f - 1f;
				float num3 = Mathf.Sqrt(num * num + num2 * num2);
				// A ring ±0.12 around radius 0.85, cut at radius 1. The interior gets a faint 0.12
				// fill and a highlight offset by 0.38 on both axes.
				float num4 = Mathf.Clamp01(1f - Mathf.Abs(num3 - 0.85f) / 0.12f) * ((num3 < 1f) ? 1f : 0f);
				float num5 = ((num3 < 0.85f) ? 0.12f : 0f);
				float num6 = num + 0.38f;
				float num7 = num2 - 0.38f;
				float num8 = Mathf.Clamp01(1f - Mathf.Sqrt(num6 * num6 + num7 * num7) / 0.2f);
				float num9 = Mathf.Clamp01(num4 * 0.85f + num5 + num8);
				artImage.Px[i * 48 + j] = new Color32(235, 250, byte.MaxValue, (byte)(num9 * 255f));
			}
		}
		return artImage;
	}

	public static ArtImage Dot()
	{
		ArtImage artImage = new ArtImage(16, 16, 32f);
		for (int i = 0; i < 16; i++)
		{
			for (int j = 0; j < 16; j++)
			{
				float num = ((float)j + 0.5f) / 16f * 2f - 1f;
				float num2 = ((float)i + 0.5f) / 16f * 2f - 1f;
				float num3 = Mathf.Clamp01(1f - Mathf.Sqrt(num * num + num2 * num2));
				artImage.Px[i * 16 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(num3 * num3 * 255f));
			}
		}
		return artImage;
	}

	public static ArtImage Fish(int seed)
	{
		ArtCanvas cv = new ArtCanvas(1.6f, 0.8f, 48f, 0.5f, 0.5f);
		float fat = 0.24f + R(seed, 0) * 0.08f;
		cv.Shape(new Vector2(-0.8f, -0.4f), new Vector2(0.8f, 0.4f), delegate(Vector2 p)
		{
			// Body ellipse with semi-axes 0.6 and fat. The factor 0.3 scales its field before
			// joining it to the tail.
			float num = Mathf.Sqrt(p.x * p.x / 0.36f + p.y * p.y / (fat * fat)) - 1f;
			float num2 = p.x + 0.62f;
			// The tail is a wedge widening behind x = -0.62 and cut off 0.3 further back. Min
			// joins it to the body.
			float num3 = Mathf.Max(Mathf.Abs(p.y) - (0.05f - num2 * 0.75f), num2 - 0.02f);
			num3 = Mathf.Max(num3, 0f - num2 - 0.3f);
			return Mathf.Min(num * 0.3f, num3);
		}, (Vector2 p, float d) => Color.white);
		return cv.Image(0.5f, 0.5f);
	}

	public static ArtImage Droplet()
	{
		ArtImage artImage = new ArtImage(48, 72, 48f);
		for (int i = 0; i < 72; i++)
		{
			for (int j = 0; j < 48; j++)
			{
				float num = ((float)j + 0.5f) / 48f * 2f - 1f;
				float num2 = ((float)i + 0.5f) / 72f * 2f - 1f;
				float num3 = (num2 + 0.25f) / 0.75f;
				// Half-width profile: a rounded bottom below num3 = 0, then a straight taper to a
				// point at num2 = 0.5.
				float num4 = ((num3 < 0f) ? Mathf.Sqrt(Mathf.Max(0f, 1f - num3 * num3 * 1.8f)) : (Mathf.Max(0f, 1f - num3) * 0.95f));
				float num5 = Mathf.Abs(num) - num4 * 0.9f;
				// Pixels more than 0.02 outside the outline keep their initial value.
				if (!(num5 > 0.02f) && !(num2 < -1f))
				{
					float num6 = Mathf.Clamp01(1f + num5 / 0.22f);
					float num7 = 0.18f + 0.55f * num6;
					float num8 = num + 0.25f;
					float num9 = num2 + 0.05f;
					float num10 = Mathf.Clamp01(1f - Mathf.Sqrt(num8 * num8 * 4f + num9 * num9) / 0.3f);
					byte b = (byte)(205f + 50f * num10);
					// Min keeps green within a byte when b reaches 255.
					artImage.Px[i * 48 + j] = new Color32(b, (byte)Mathf.Min(255, b + 20), byte.MaxValue, (byte)(Mathf.Clamp01(num7 + num10 * 0.6f) * 255f));
				}
			}
		}
		return artImage;
	}

	public static ArtImage SurfaceBand()
	{
		ArtImage artImage = new ArtImage(4, 64, 32f);
		artImage.PivotY = 1f;
		for (int i = 0; i < 64; i++)
		{
			float num = (float)i / 63f;
			// Sharp peak at the last row that falls to about 0.4 three rows below it (0.048 / 0.05
			// squared ≈ 0.92, and e^-0.92 ≈ 0.40).
			float num2 = Mathf.Exp(0f - Mathf.Pow((1f - num) / 0.05f, 2f));
			// A broad cubic glow is added, reaching 0.55 at the last row.
			float num3 = Mathf.Pow(num, 3f) * 0.55f;
			float num4 = Mathf.Clamp01(num2 + num3);
			Color color = Color.Lerp(new Color(0.55f, 0.95f, 1f), Color.white, num2);
			for (int j = 0; j < 4; j++)
			{
				artImage.Px[i * 4 + j] = new Color32((byte)(color.r * 255f), (byte)(color.g * 255f), (byte)(color.b * 255f), (byte)(num4 * 255f));
			}
		}
		return artImage;
	}

	public static ArtImage VentRock(int seed)
	{
		ArtCanvas artCanvas = new ArtCanvas(3.2f, 1.6f, 48f, 0.5f, 0f);
		Color rock = Rgb(104, 118, 132);
		artCanvas.Shape(new Vector2(-1.6f, 0f), new Vector2(1.6f, 1.4f), delegate(Vector2 p)
		{
			float num = p.x / 1.45f;
			float num2 = p.y / 1.05f;
			float a = Mathf.Sqrt(num * num + num2 * num2) - 1f;
			// A small ellipse centred at (0, 1) is subtracted from the rock body by Max(a, -b),
			// carving the vent mouth.
			float num3 = Mathf.Sqrt(p.x * p.x / 0.2f + (p.y - 1f) * (p.y - 1f) / 0.06f) - 1f;
			return Mathf.Max(a, (0f - num3) * 0.3f);
		}, delegate(Vector2 p, float d)
		{
			Color color = rock * (0.85f + 0.25f * p.y + 0.1f * AquaArt.Noise(p.x * 6f, p.y * 6f, seed));
			color.a = 1f;
			return color;
		});
		artCanvas.Disc(new Vector2(-0.8f, 0.45f), 0.18f, Rgb(214, 210, 198), 0.3f);
		artCanvas.Disc(new Vector2(0.9f, 0.35f), 0.14f, Rgb(214, 210, 198), 0.3f);
		artCanvas.Outline(Ink, 1.5f);
		return artCanvas.Image(0.5f, 0.1f);
	}
}
