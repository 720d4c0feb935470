// Crushed depth: the facility's machinery working over what drifted in. Each
// gun's effect method gets a Harmony prefix that hands a ray hitting an
// AquaMaps mine to DeepSim and passes everything else to the game untouched.
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Maps.Aqua {
  // --- The deep arsenal ------------------------------------------------------
  // One prefix per gun effect. A ray that DeepSim takes on a mine is handled
  // here, with its effect or sound; everything else (other targets, every
  // other gun) falls through to the game untouched.
  [HarmonyPatch(typeof(ShootScaleChange), "ApplyScaleChange")]
  internal static class Patch_ScaleChange_Mine_Deep {
    /// <summary>
    /// Priority 600 runs this ahead of prefixes at the default 400; returning false skips the
    /// game's method.
    /// </summary>
    [HarmonyPriority(600)]
    private static bool Prefix(ShootScaleChange __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction) {
      if (!DeepSim.Active || hit.pp.fixTrans == null) return true;
      bool shrink = __instance.ScaleChangerPrefab != null && __instance.ScaleChangerPrefab.multiplier > Fix.Zero;
      if (!DeepSim.RayHit(hit.pp.fixTrans, shrink ? DeepSim.Ray.Shrink : DeepSim.Ray.Grow, direction)) return true;
      // The original is skipped, so the ray visual has to be drawn here.
      __instance.spawnRayCastEffect((Vector2)firepoint, (Vector2)direction, (float)hit.nearDist, true, false);
      // The sound plays only when the hit object is itself a mine.
      if (DeepSim.MineOf(hit.pp.fixTrans.gameObject) != null) AudioManager.Get()?.Play(shrink ? "grow" : "shrink");
      return false;
    }
  }

  [HarmonyPatch(typeof(ShootDuplicator), "ApplyDuplicationEffect")]
  internal static class Patch_Duplicator_Mine_Deep {
    [HarmonyPriority(600)]
    private static bool Prefix(RaycastInformation hit, Vec2 dir, bool forceSingleClone) {
      if (!DeepSim.Active || hit.pp.fixTrans == null || !DeepSim.RayHit(hit.pp.fixTrans, DeepSim.Ray.Clone, dir, forceSingleClone)) return true;
      if (DeepSim.MineOf(hit.pp.fixTrans.gameObject) != null) AudioManager.Get()?.PlayWithRandomPitchVariation("fireDuplicatorOnPlatform", 0.2f);
      return false;
    }
  }

  [HarmonyPatch(typeof(ShootQuantum), "BlinkObject")]
  internal static class Patch_Quantum_Mine_Deep {
    [HarmonyPriority(600)]
    private static bool Prefix(ShootQuantum __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction, Vec2 normal, ref bool hasFired) {
      if (!DeepSim.Active || hit.pp.fixTrans == null || !DeepSim.RayHit(hit.pp.fixTrans, DeepSim.Ray.Quantum, direction)) return true;
      __instance.spawnRayCastEffect((Vector2)firepoint, (Vector2)direction, (float)hit.nearDist, true, normal, false);
      // The original never runs, so the shot is marked as fired through the ref here.
      hasFired = true;
      return false;
    }
  }

  // A black hole touching an AquaMaps mine swallows it through DeepSim;
  // every other collision goes to the game.
  [HarmonyPatch(typeof(BlackHole), "OnCollide")]
  internal static class Patch_BlackHole_Mine_Deep {
    private static bool Prefix(BlackHole __instance, CollisionInformation collision) {
      if (!DeepSim.Active) return true;
      FixTransform trans = collision.colliderPP.fixTrans;
      DeepSim.Mine mine = trans != null ? DeepSim.MineOf(trans.gameObject) : null;
      if (mine == null) return true;

      // Without a behaviour collider the swallow uses an inverse mass of one.
      DeepSim.Swallow(mine, __instance,
          collision.colliderPP.monobehaviourCollider != null ? collision.colliderPP.monobehaviourCollider.inverseMass : Fix.One);
      return false;
    }
  }

  // --- Ruin ------------------------------------------------------------------
  // Weathering applied to the pixels themselves. Erosion runs off the
  // distance to the nearest edge.
  internal static class DeepRuin {
    private static float Sm(float a, float b, float x) => AquaArt.Smooth(a, b, x);

    // Distance to the nearest transparent pixel, 10 per orthogonal step.
    private static ushort[] Distance(ArtImage img) {
      int W = img.W, H = img.H;
      var d = new ushort[W * H];
      // Alpha below 128 seeds the distance, although Erode only skips pixels whose alpha is
      // exactly 0.
      for (int i = 0; i < d.Length; i++) d[i] = img.Px[i].a < 128 ? (ushort)0 : (ushort)20000;
      for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
          int i = y * W + x; if (d[i] == 0) continue;
          int n0 = x > 0 ? d[i - 1] + 10 : 10, n1 = y > 0 ? d[i - W] + 10 : 10;
          d[i] = (ushort)Mathf.Min(d[i], Mathf.Min(n0, n1));
        }
      for (int y = H - 1; y >= 0; y--)
        for (int x = W - 1; x >= 0; x--) {
          int i = y * W + x; if (d[i] == 0) continue;
          int n0 = x < W - 1 ? d[i + 1] + 10 : 10, n1 = y < H - 1 ? d[i + W] + 10 : 10;
          d[i] = (ushort)Mathf.Min(d[i], Mathf.Min(n0, n1));
        }
      return d;
    }

    // A bite: a round hole punched clean through the image.
    internal struct Bite {
      public Vector2 At; public float R;
      public Bite(float x, float y, float r) { At = new Vector2(x, y); R = r; }
    }
    // Weathering recipe.
    internal sealed class Wear {
      public float Edge = 0.5f, Cracks = 1f, Grime = 0.6f, Streaks = 0.5f,
                   Barnacles = 0.3f, Sediment = 0.6f;
      public Bite[] Bites;
      public Color Algae = new Color(0.13f, 0.24f, 0.2f), Stain = new Color(0.05f, 0.06f, 0.07f),
                   Silt = new Color(0.52f, 0.5f, 0.42f), Raw = new Color(0.6f, 0.6f, 0.54f);
    }

    public static void Erode(ArtImage img, float ox, float oy, int seed, Wear wear) {
      int W = img.W, H = img.H; float ppu = img.Ppu;
      ushort[] dist = Distance(img);
      System.Threading.Tasks.Parallel.For(0, H, y => {
        for (int x = 0; x < W; x++) {
          int i = y * W + x; var c = img.Px[i]; if (c.a == 0) continue;
          // Noise is sampled at the pixel centre in world space, so the pattern follows placement
          // rather than the image.
          float lx = ox + (x + 0.5f) / ppu, ly = oy + (y + 0.5f) / ppu;
          float n = AquaArt.Fbm(lx * 0.42f, ly * 0.42f, seed, 4);
          float f = AquaArt.Fbm(lx * 1.7f, ly * 1.7f, seed + 1, 3);
          // Converts to world units: 30 (three steps) at 100 pixels per unit gives 0.03.
          float depth = dist[i] / 10f / ppu;
          // With Edge 0.5, n 0.6 and f 0.5 this is 0.24, so pixels within 0.24 units of an edge
          // are erased. Low noise clamps to 0 and nothing erodes.
          float bite = wear.Edge * Mathf.Max(0, (n - 0.44f) * 3f + (f - 0.5f) * 1.1f);
          // Close enough to the edge where the noise bites: eroded away.
          if (depth < bite) { img.Px[i] = default; continue; }

          float raw = 0f;
          if (wear.Bites != null) {
            bool punched = false;
            // The outline rides the erosion noise too, so the cut isn't a clean circle.
            foreach (var b in wear.Bites) {
              // f scales the radius between 0.62 and 1.48 times R.
              float r = (new Vector2(lx, ly) - b.At).magnitude - b.R * (0.62f + 0.86f * f);
              if (r < 0) { punched = true; break; }                            // exact through-hole
              raw = Mathf.Max(raw, Sm(b.R * 0.3f, 0, r));                      // bare-metal rim
            }
            if (punched) { img.Px[i] = default; continue; }
          }
          Color p = c;
          p = Color.Lerp(p, wear.Raw, raw * 0.55f * (0.5f + f * 0.6f));
          if (wear.Cracks > 0f) {
            var cell = AquaArt.Voronoi(lx + (f - 0.5f) * 1.4f, ly + (n - 0.5f) * 1.4f, 3.4f, 0.9f, seed + 3);
            float line = cell.F2 - cell.F1;
            p = Color.Lerp(p, wear.Stain, Sm(0.1f * wear.Cracks, 0, line) * Sm(0.4f, 0.56f, n) * 0.9f);
          }
          // Long vertical run-down stains, then algae patches.
          float m = AquaArt.Fbm(lx * 1.25f, ly * 0.07f, seed + 5, 3);
          p = Color.Lerp(p, wear.Stain, Sm(0.5f, 0.74f, m) * wear.Streaks);
          float a = AquaArt.Fbm(lx * 0.75f + 9f, ly * 0.75f, seed + 7, 4);
          p = Color.Lerp(p, wear.Algae, Sm(0.44f, 0.68f, a) * wear.Grime);
          // Silt banks only along horizontal bottoms - settled dust, not
          // vertical-run streaking.
          int below = Mathf.Min(H - 1 - y, Mathf.RoundToInt(0.5f * ppu));
          // Silt needs a nearly clear pixel up to half a unit below; the bottom row has nothing
          // below and gets none.
          if (wear.Sediment > 0f && below > 0 && img.Px[(y + below) * W + x].a < 60)
            p = Color.Lerp(p, wear.Silt, Sm(0.3f, 0.6f, f + (1f - depth / 0.5f) * 0.3f) * wear.Sediment);
          if (wear.Barnacles > 0f) {
            var bc = AquaArt.Voronoi(lx, ly, 0.42f, 0.9f, seed + 9);
            float h = AquaArt.Hash01(bc.Ix, bc.Iy, seed + 11);
            if (h < wear.Barnacles * Sm(0.34f, 0.6f, a)) {
              // Below 1 the pixel is inside a barnacle and below 0.42 it is the dark core. The
              // 0.01 floor keeps tiny Barnacles values from dividing toward infinity.
              float size = bc.F1 / (0.09f + 0.1f * h / Mathf.Max(0.01f, wear.Barnacles));
              if (size < 1f)
                p = size < 0.42f ? AquaArt.Mul(wear.Stain, 0.8f)
                  : Color.Lerp(p, wear.Silt, 0.7f * (1f - size * 0.5f));
            }
          }
          // The lerps also blend alpha, so the original coverage is restored.
          p.a = c.a / 255f;
          img.Px[i] = p;
        }
      });
      // Soot toward bare rims.
      var d2 = Distance(img);
      Color soot = new Color(0.03f, 0.04f, 0.05f);
      for (int i = 0; i < d2.Length; i++)
        if (d2[i] != 0 && img.Px[i].a != 0 && d2[i] <= 16) {
          Color p = img.Px[i]; float a = p.a;
          p = Color.Lerp(p, soot, 0.8f);
          p.a = a; img.Px[i] = p;
        }
    }

    // Rust at two scales: vertical run-down streaks and flaking plate patches.
    public static void Rust(ArtImage img, float ox, float oy, int seed, float amount) {
      int W = img.W, H = img.H; float ppu = img.Ppu;
      System.Threading.Tasks.Parallel.For(0, H, y => {
        for (int x = 0; x < W; x++) {
          int i = y * W + x; var c = img.Px[i]; if (c.a == 0) continue;
          float lx = ox + (x + 0.5f) / ppu, ly = oy + (y + 0.5f) / ppu;
          // The stain lives on long vertical run-down streaks AND irregular
          // plate patches (two noises + max), so it doesn't strobe into thin
          // parallel bars on fine geometry.
          float streaks = AquaArt.Fbm(lx * 2.1f, ly * 0.1f, seed, 3);    // long, thin vertical pour lines
          float patchy = AquaArt.Fbm(lx * 0.5f, ly * 0.5f, seed + 2, 4); // broad irregular blotches
          // Taking the max lets either pattern carry rust alone; patches peak at 0.85.
          float f = Mathf.Max(Sm(0.5f, 0.72f, streaks), Sm(0.46f, 0.66f, patchy) * 0.85f) * amount;
          Color p = c;
          Color rust = Color.Lerp(new Color(0.2f, 0.11f, 0.07f), new Color(0.42f, 0.23f, 0.12f), AquaArt.Fbm(lx * 3f, ly * 3f, seed + 4, 2));
          // amount may push f past 1.
          p = Color.Lerp(p, rust, Mathf.Clamp01(f));
          p.a = c.a / 255f;
          img.Px[i] = p;
        }
      });
    }
  }
}
