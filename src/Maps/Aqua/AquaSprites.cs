using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Procedural art turned into Unity sprites, cached per block and
    /// per piece.
    /// </summary>
    internal static class AquaSprites
    {
        // Sprites are textures in memory - pool them. Converting per object
        // leaked a sprite every time something was hidden.
        private static readonly Dictionary<string, Sprite> decor = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Sprite> blocks = new Dictionary<string, Sprite>();
        private static readonly List<string> blockMaps = new List<string>();

        /// <summary>
        /// Worker and main thread must pass the same value or a prewarmed image would differ from
        /// an on-demand one.
        /// </summary>
        internal const float BlockPpu = 64f;

        // Art already drawn on the worker thread, waiting for its sprite.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ArtImage>
            ready = new System.Collections.Concurrent.ConcurrentDictionary<string, ArtImage>();

        /// <summary>
        /// Id of the map being prewarmed, or null once EnsureDrawn has taken over. The worker
        /// thread reads it without a lock.
        /// </summary>
        private static string warming;
        internal static int DebugPrewarmHits;

        /// <summary>
        /// Draw all the map's artwork on a worker thread while the loader
        /// scene is still up, so the first frames in the water are free of
        /// pixel work. Only the CPU-side paint moves - sprite creation has to
        /// stay on the main thread. Drawing is deterministic, so a sprite
        /// built by a worker is exactly the one the main thread would build.
        /// If the player gets here first, the worker notices and stops.
        /// </summary>
        public static void Prewarm(AquaMapDef map)
        {
            if (map == null || warming == map.Id)
                return;
            warming = map.Id;
            // Piece keys such as p_hz_fissure do not carry the seed, so art left over from
            // another map's warm-up must not be handed out for this one.
            ready.Clear();

            // Order = rough arrival order in the dive.
            var jobs = new List<KeyValuePair<string, Func<ArtImage>>>();
            for (int b = 0; b < map.Blocks.Length; b++)
            {
                string key = BlockKey(map, b);
                // Sand blocks are cached through Cached and live in decor; all other blocks live
                // in blocks. Both dictionaries are checked.
                if (blocks.ContainsKey(key) || decor.ContainsKey(key)) continue;
                // A for loop variable is shared across iterations, so each lambda needs its own
                // copy or every job would draw the last index.
                int index = b;
                jobs.Add(new KeyValuePair<string, Func<ArtImage>>(
                    key, () => DeepArt.Block(map, index, BlockPpu)));
                foreach (var d in AquaLayout.DecorFor(map, b))
                {
                    var dd = d;
                    // Must match the key built in Decor. The job key adds "d_" because Decor takes
                    // "d_"+key from ready but stores the sprite under the bare key.
                    string dk = dd.Kind + "_" + dd.Seed;
                    DecorKind kind = dd.Kind;
                    int ds = dd.Seed;
                    if (!decor.ContainsKey(dk))
                        jobs.Add(new KeyValuePair<string, Func<ArtImage>>("d_" + dk, () => AquaDecor.Decor(kind, ds)));
                }
            }
            // Every artwork as well - the player starts at the beach and
            // there it draws the sky, deep set pieces and hazards.
            foreach (var pj in PieceJobs(map))
                if (!decor.ContainsKey(pj.Key)) jobs.Add(pj);

            // Captured so the worker compares against this call's map. warming changes when
            // another map is prewarmed, or becomes null in EnsureDrawn.
            string id = map.Id;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (var job in jobs)
                {
                    // Checked only between jobs: a job already running finishes and may still
                    // store its image after another Prewarm or EnsureDrawn has taken over.
                    if (warming != id) return;
                    // A failed job is logged and skipped; Take later draws that piece on the main
                    // thread.
                    try { if (!ready.ContainsKey(job.Key)) ready[job.Key] = job.Value(); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Aqua resmi onceden cizilemedi: " + ex.Message); }
                }
            });
        }

        /// <summary>
        /// Render every piece of the level on all cores at once, blocking.
        /// Pieces drawn in the background are taken over; the rest are
        /// drawn here in parallel and stored exactly as Take would have.
        /// </summary>
        public static void EnsureDrawn(AquaMapDef map)
        {
            // Decor is not queued here. Decor draws it on demand unless the worker finished it
            // first.
            var jobs = new List<KeyValuePair<string, Func<ArtImage>>>();
            for (int b = 0; b < map.Blocks.Length; b++)
            {
                string key = BlockKey(map, b);
                if (blocks.ContainsKey(key) || decor.ContainsKey(key) || ready.ContainsKey(key))
                    continue;
                int index = b;
                jobs.Add(new KeyValuePair<string, Func<ArtImage>>(
                    key, () => DeepArt.Block(map, index, BlockPpu)));
            }
            foreach (var pj in PieceJobs(map))
                if (!decor.ContainsKey(pj.Key) && !ready.ContainsKey(pj.Key)) jobs.Add(pj);
            // Nothing to draw: returns without stopping a worker that is still running.
            if (jobs.Count == 0) return;
            // Set before the parallel work so the worker quits after its current job instead of
            // competing for cores. That one job may still land in ready, which the concurrent
            // dictionary allows.
            warming = null;               // stop the background worker
            // Blocks this thread until every job is done. Jobs run on pool threads as well as the
            // caller, so drawing code must not touch Unity objects; only ToSprite, called later on
            // the main thread, does. A failed job leaves its key absent, so Take draws it again on
            // demand.
            System.Threading.Tasks.Parallel.ForEach(jobs, job =>
            {
                try { ready[job.Key] = job.Value(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Aqua resmi cizilemedi: " + ex.Message); }
            });
        }

        private static ArtImage Take(string key, Func<ArtImage> make)
        {
            // TryRemove hands each image out once and frees it. A null entry falls back to drawing
            // it here.
            if (ready.TryRemove(key, out ArtImage img) && img != null)
            {
                DebugPrewarmHits++;
                return img;
            }
            return make();
        }

        public static Sprite ToSprite(ArtImage img, string name,
            FilterMode filter = FilterMode.Bilinear,
            TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from freeing a cached
            // sprite that only the dictionary holds. So evicted sprites must be destroyed by hand.
            // Must run on the main thread.
            var tex = new Texture2D(img.W, img.H, TextureFormat.RGBA32, false)
            {
                name = "MitarelMod_" + name,
                wrapMode = wrap,
                filterMode = filter,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // Px holds W*H pixels in rows, with y = 0 as the bottom row.
            tex.SetPixels32(img.Px);
            tex.Apply(false, false);
            var spr = Sprite.Create(tex, new Rect(0, 0, img.W, img.H), new Vector2(img.PivotX, img.PivotY), img.Ppu,
                0, SpriteMeshType.FullRect);
            spr.name = "MitarelMod_" + name;
            spr.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return spr;
        }

        /// <summary>Sand blocks are keyed by their shape, not their index, so expeditions share art.</summary>
        private static string BlockKey(AquaMapDef map, int index)
        {
            var b = map.Blocks[index];
            // X, Y and W are rounded to tenths. For example, X = 12.34 gives 123, so blocks within
            // 0.05 of each other share art. No map id is included, so this key is never evicted.
            if (b.Style == AquaStyle.DeepSand)
                return string.Format("sand_{0}_{1}_{2}", Mathf.RoundToInt(b.X * 10f),
                    Mathf.RoundToInt(b.Y * 10f), Mathf.RoundToInt(b.W * 10f));
            return string.Format("{0}_{1}", map.Id, index);
        }

        public static Sprite Block(AquaMapDef map, int index)
        {
            var b = map.Blocks[index];
            string key = BlockKey(map, index);

            // Wide sand only ever appears once (the beach), so it never enters
            // the per-map cache to evict.
            if (b.Style == AquaStyle.DeepSand)
                return Cached(key, () => Take(key, () => DeepArt.Block(map, index, BlockPpu)));

            if (blocks.TryGetValue(key, out var s) && s != null) return s;

            // Blocks are keyed per map, so the cache grows with every new
            // expedition seed. Only the two most recent maps are ever in play;
            // drop the rest or the mod eats memory the longer the game runs.
            if (!blockMaps.Contains(map.Id))
            {
                blockMaps.Add(map.Id);
                // Adding a new id makes the count at most 3, so this runs once. For example, [A,
                // B] plus C drops A.
                while (blockMaps.Count > 2)
                {
                    string old = blockMaps[0];
                    blockMaps.RemoveAt(0);
                    // Keys are collected first because removing from a Dictionary while
                    // enumerating it throws.
                    var drop = new List<string>();
                    foreach (var kv in blocks)
                        if (kv.Key.StartsWith(old + "_")) drop.Add(kv.Key);
                    foreach (var k in drop)
                    {
                        if (blocks[k] != null)
                        {
                            // Destroy is deferred to the end of the frame. Removing the entry
                            // alone would leave the texture alive, since it is marked not to
                            // unload.
                            UnityEngine.Object.Destroy(blocks[k].texture);
                            UnityEngine.Object.Destroy(blocks[k]);
                        }
                        blocks.Remove(k);
                    }
                }
            }
            s = ToSprite(Take(key, () => DeepArt.Block(map, index, BlockPpu)), key);
            blocks[key] = s;
            return s;
        }

        public static Sprite Decor(DecorKind kind, int seed)
        {
            string key = kind + "_" + seed;
            if (decor.TryGetValue(key, out var s) && s != null) return s;
            s = ToSprite(Take("d_" + key, () => AquaDecor.Decor(kind, seed)), key);
            decor[key] = s;
            return s;
        }

        /// <summary>
        /// Every entry in decor shares one key space and is never evicted. filter and wrap only
        /// count on first creation; later calls get the existing sprite whatever they pass.
        /// </summary>
        private static Sprite Cached(string key, Func<ArtImage> make,
            FilterMode filter = FilterMode.Bilinear,
            TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            if (decor.TryGetValue(key, out var s) && s != null) return s;
            s = ToSprite(make(), key, filter, wrap);
            decor[key] = s;
            return s;
        }

        // The things which are not blocks or decor of a map.
        public static Sprite WaterGradient => Cached("water_grad", () =>
            AquaDecor.Gradient(new Color(0.34f, 0.80f, 0.88f), new Color(0.05f, 0.24f, 0.44f), 256));

        public static Sprite SkyFill => Cached("sky_fill", AquaSkyArt.Sky);
        public static Sprite SkySun => Cached("sky_sun", AquaSkyArt.Sun);
        public static Sprite SkyCloud(int i)
        {
            // The key and seed must match PieceJobs. For example, i = 2 gives p_sky_cloud2 with
            // seed 4174.
            return Piece("sky_cloud" + i, () => AquaSkyArt.Cloud(4100 + i * 37));
        }
        public static Sprite SkyIsland(int i)
        {
            return Piece("sky_island" + i, () => AquaSkyArt.Island(i, 4300 + i));
        }
        public static Sprite SkyGull => Cached("sky_gull", AquaSkyArt.Gull);
        public static Sprite HazardCrab => Piece("hz_crab", () => SandHazardArt.Crab(4601));
        public static Sprite HazardChestTeeth(bool upper)
        {
            // Concatenating a bool gives "True" or "False", so the key becomes
            // p_hz_chestteethTrue, as queued in PieceJobs.
            return Piece("hz_chestteeth" + upper, () => SandHazardArt.ChestTeeth(upper, 4613));
        }
        public static Sprite HazardChestEyes => Piece("hz_chesteyes", SandHazardArt.ChestEyes);
        public static Sprite HazardTongue => Piece("hz_tongue", () => SandHazardArt.ChestTongue(4615));
        public static Sprite HazardWormBack => Piece("hz_wormback", () => SandHazardArt.WormBack(4617));
        public static Sprite HazardFissure => Piece("hz_fissure", () => SandHazardArt.Fissure(4619));
        public static Sprite HazardMoray => Piece("hz_moray", () => SandHazardArt.Moray(4603));
        public static Sprite HazardChest(bool lid) { return Piece("hz_chest" + lid, () => SandHazardArt.Chest(lid, 4605)); }
        public static Sprite HazardChestInside(bool mimic)
        {
            return Piece("hz_chestin" + mimic, () => SandHazardArt.ChestInside(mimic, 4607));
        }
        public static Sprite HazardWorm => Piece("hz_worm", () => SandHazardArt.Worm(4609));
        public static Sprite HazardEye => Piece("hz_eye", () => SandHazardArt.Eye(4611));
        /// <summary>
        /// Built through Cached, not Piece, so these are never taken from the background work.
        /// </summary>
        public static Sprite HazardEyeSlit => Cached("hz_eyeslit", SandHazardArt.EyeSlit);
        public static Sprite HazardHotSpot => Cached("hz_hot", SandHazardArt.HotSpot);

        /// <summary>
        /// The small model uses the same floor layers at half the width, only
        /// smoother - a stretched full-size sprite would show every pixel.
        /// </summary>
        public static Sprite Boulder(AquaStyle style, float worldWidth)
        {
            // The key ignores worldWidth, so the first caller's width fixes the art for that
            // style.
            return Cached("boulder_" + style, () =>
                AquaSkyArt.MiniPlatform(style, worldWidth, 4500 + (int)style * 11));
        }

        public static Sprite WoodSplits(int seed)
        {
            return Cached("wood_splits_" + seed, () => CityGateArt.WoodSplits(4700 + seed));
        }

        // Dry air, high above the last water.
        public static Sprite DryGradient => Cached("dry_grad", () =>
            AquaDecor.Gradient(new Color(0.21f, 0.15f, 0.09f), new Color(0.045f, 0.035f, 0.03f), 256));

        public static Sprite TintGradient => Cached("tint_grad", () =>
            AquaDecor.Gradient(new Color(0.08f, 0.55f, 0.70f, 0.12f), new Color(0.03f, 0.20f, 0.40f, 0.42f), 256));

        public static Sprite LightRay => Cached("ray", AquaDecor.LightRay);
        public static Sprite Bubble => Cached("bubble", AquaDecor.Bubble);
        public static Sprite Dot => Cached("dot", AquaDecor.Dot);
        public static Sprite Shard(bool bone, int i)
        {
            // Keyed per variant only, so every wall chip of one color shares
            // a sprite instead of caching three shades of the same rock.
            return Cached("shard_" + (bone ? "b" : "w") + i,
                () => DeepArt.Shard(bone, i));
        }
        public static Sprite Droplet => Cached("droplet", AquaDecor.Droplet);
        public static Sprite SurfaceBand => Cached("surface_band", AquaDecor.SurfaceBand);

        /// <summary>
        /// A caustic tile every platform shares, repeated across the shore so
        /// the floor always has light on it.
        /// </summary>
        public static Sprite Caustics => Cached("caustics", () => AquaDecor.Caustics(7), FilterMode.Bilinear, TextureWrapMode.Repeat);
        public static Sprite Fish(int i)
        {
            return Cached("fish_" + i, () => AquaDecor.Fish(i));
        }
        public static Sprite VentRock => Cached("vent_rock", () => AquaDecor.VentRock(3));
        /// <summary>One continuous coastline strip per depth.</summary>
        public static Sprite Reef(int seed, bool near)
        {
            return Cached("reef_" + seed + (near ? "n" : "f"), () =>
                AquaDecor.ReefStrip(seed + (near ? 50 : 0), near ? 150f : 180f, near ? 9f : 13f, near ? 8f : 6f));
        }
        public static Sprite Prop(PropKind kind, int seed)
        {
            return Cached("prop_" + kind + "_" + seed, () => DeepArt.Prop(kind, seed));
        }

        // --- everything drawn just once per map, not per block/decor ---
        public static Sprite Piece(string key, Func<ArtImage> make,
            TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            // The decor key and the ready key are both "p_"+key, matching the keys PieceJobs
            // yields.
            return Cached("p_" + key, () => Take("p_" + key, make), FilterMode.Bilinear, wrap);
        }

        /// <summary>
        /// Everything the abyss floor and its guests are painted with, as
        /// background jobs. Kraken pieces are included only on a kraken
        /// expedition - every other run is spared drawing something it will
        /// never show.
        /// </summary>
        static IEnumerable<KeyValuePair<string, Func<ArtImage>>> PieceJobs(AquaMapDef map)
        {
            if (map.HasKraken)
            {
                yield return new KeyValuePair<string, Func<ArtImage>>("p_kraken_body_" + map.Seed, () => KrakenArt.Body(map.Seed));
                // The seed is map.Seed + 5 because KrakenSkin adds 5 to its argument.
                yield return new KeyValuePair<string, Func<ArtImage>>("p_kraken_skin_" + map.Seed, () => KrakenArt.ArmSkin(map.Seed + 5));
            }
            foreach (var pj in DeepSetPieces.Jobs(map)) yield return pj;
            yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_fissure", () => SandHazardArt.Fissure(4619));
            if (map.Deep)
            {
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_worm", () => SandHazardArt.Worm(4609));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_wormback", () => SandHazardArt.WormBack(4617));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_eye", () => SandHazardArt.Eye(4611));
                // The kraken's body is off the deep sand, but the arm can
                // still be drawn later - the skin would otherwise stall on the
                // first hazard frame. Kraken seeds already queue it above;
                // this covers the rest.
                if (!map.HasKraken)
                    yield return new KeyValuePair<string, Func<ArtImage>>("p_kraken_skin_" + map.Seed, () => KrakenArt.ArmSkin(map.Seed + 5));
            }
            else
            {
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_moray", () => SandHazardArt.Moray(4603));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_crab", () => SandHazardArt.Crab(4601));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chestFalse", () => SandHazardArt.Chest(false, 4605));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chestTrue", () => SandHazardArt.Chest(true, 4605));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chestinTrue", () => SandHazardArt.ChestInside(true, 4607));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chestinFalse", () => SandHazardArt.ChestInside(false, 4607));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chestteethTrue", () => SandHazardArt.ChestTeeth(true, 4613));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chestteethFalse", () => SandHazardArt.ChestTeeth(false, 4613));
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_chesteyes", SandHazardArt.ChestEyes);
                yield return new KeyValuePair<string, Func<ArtImage>>("p_hz_tongue", () => SandHazardArt.ChestTongue(4615));
                // The sky, too. The player starts at the beach, and the first
                // rendered frame paints every sky layer. Nothing references
                // them until then.
                for (int i = 0; i < 4; i++)
                { int k = i; yield return new KeyValuePair<string, Func<ArtImage>>("p_sky_cloud" + k, () => AquaSkyArt.Cloud(4100 + k * 37)); }
                for (int i = 0; i < 2; i++)
                { int k = i; yield return new KeyValuePair<string, Func<ArtImage>>("p_sky_island" + k, () => AquaSkyArt.Island(k, 4300 + k)); }
            }
        }

        public static Sprite KrakenBody(int seed)
        {
            return Piece("kraken_body_" + seed, () => KrakenArt.Body(seed));
        }
        public static Sprite KrakenSkin(int seed)
        {
            return Piece("kraken_skin_" + seed, () => KrakenArt.ArmSkin(seed + 5), TextureWrapMode.Repeat);
        }
        public static Sprite KrakenEyeBall => Piece("kraken_eyeball", () => KrakenArt.Eye(3));
        public static Sprite KrakenPupil => Piece("kraken_pupil", KrakenArt.Pupil);
        public static Sprite KrakenLid => Piece("kraken_lid", () => KrakenArt.Lid(5));
        public static Sprite KrakenMaw => Piece("kraken_maw", KrakenArt.Maw);
        public static Sprite Mine => Cached("mine", () => DeepArt.Mine(1));
        public static Sprite Chain => Cached("chain", DeepArt.ChainTile, FilterMode.Bilinear, TextureWrapMode.Repeat);
        public static Sprite Sinker => Cached("sinker", () => DeepArt.Sinker(1));
        public static Sprite Puff(int i) { return Cached("puff_" + i, () => DeepArt.Puff(31 + i * 7)); }
        public static Sprite Grain => Cached("grain", () =>
        {
            // 32 px at 32 ppu is one world unit. Alpha is (1-d)*5: opaque out to d = 0.8, half at
            // d = 0.9, zero at the rim.
            var img = new ArtImage(32, 32, 32f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Mathf.Sqrt(Mathf.Pow((x + .5f) / 32f * 2f - 1f, 2f) + Mathf.Pow((y + .5f) / 32f * 2f - 1f, 2f));
                    float a = Mathf.Clamp01((1f - d) * 5f);
                    // Lit from the top left. The top-left corner gives 0.75+0.35*1.1 = 1.135,
                    // clamped to 1; the bottom-right gives 0.365.
                    float v = Mathf.Clamp01(0.75f + 0.35f * (((y + .5f) / 32f * 2f - 1f) * 0.7f - ((x + .5f) / 32f * 2f - 1f) * 0.4f));
                    img.Px[y * 32 + x] = new Color32((byte)(255 * v), (byte)(255 * v), (byte)(255 * v), (byte)(a * 255));
                }
            return img;
        });
        public static Sprite GlowEye => Cached("glow_eye", DeepArt.GlowEye);
        public static Sprite KrakenEye => Cached("kraken_eye", DeepArt.KrakenEye);
        public static Sprite DeepVignette => Cached("deep_vignette", DeepArt.DeepVignette);
        public static Sprite DeepGradient => Cached("deep_grad", () =>
            AquaDecor.Gradient(new Color(0.028f, 0.09f, 0.15f), new Color(0.003f, 0.008f, 0.018f), 256));
        /// <summary>Vertical fog - clear near the surface, opaque at the bed.</summary>
        public static Sprite Haze => Cached("deep_haze", () =>
            AquaDecor.Gradient(new Color(1, 1, 1, 0f), new Color(1, 1, 1, 1f), 256));
        public static Sprite DeepTint => Cached("deep_tint", () =>
            AquaDecor.Gradient(new Color(0.02f, 0.10f, 0.18f, 0.04f), new Color(0.00f, 0.02f, 0.05f, 0.18f), 256));
        public static Sprite Spires(int seed, bool near)
        {
            return Cached("spires_" + seed + (near ? "n" : "f"),
                () => DeepArt.Spires(seed + (near ? 50 : 0), near ? 150f : 170f, near ? 20f : 28f, near ? 5f : 4f));
        }

        public static Sprite SandCracks(int seed)
        {
            return Cached("sand_cracks_" + seed, () => DeepArt.SandCracks(seed, 7f));
        }

        // --- sea life ---
        public static Sprite Angler => Cached("c_angler", SeaLifeArt.Angler);
        public static Sprite Squid => Cached("c_squid", () => SeaLifeArt.Squid(4));
        public static Sprite Shark => Cached("c_shark", SeaLifeArt.Shark);
        public static Sprite Whale => Cached("c_whale", SeaLifeArt.Whale);
        public static Sprite Gulper => Cached("c_gulper", SeaLifeArt.Gulper);
        public static Sprite SerpentHead => Cached("c_serpent_head", SeaLifeArt.SerpentHead);
        public static Sprite SerpentSegment => Cached("c_serpent_seg", SeaLifeArt.SerpentSegment);
        public static Sprite Jelly(int seed) { return Cached("c_jelly_" + seed, () => SeaLifeArt.Jelly(seed)); }
        public static Sprite ColorFish(int kind) { return Cached("c_fish_" + kind, () => SeaLifeArt.ColorFish(kind)); }
        public static Sprite Dolphin => Cached("c_dolphin", SeaLifeArt.Dolphin);
        public static Sprite Turtle => Cached("c_turtle", SeaLifeArt.Turtle);
        public static Sprite Manta => Cached("c_manta", SeaLifeArt.Manta);

        public static Sprite Vignette => Cached("vignette", () =>
        {
            // 256x144 at 16 ppu is 16 by 9 world units.
            var img = new ArtImage(256, 144, 16f);
            for (int y = 0; y < 144; y++)
                for (int x = 0; x < 256; x++)
                {
                    float nx = (x + .5f) / 256f * 2f - 1f, ny = (y + .5f) / 144f * 2f - 1f;
                    // Zero inside an elliptical radius of 0.45 and full at 1.2. At mid right edge
                    // it gives 0.593, about 0.64 after smoothstep, so alpha is about 139. At the
                    // corners it gives 1, so alpha is 216.
                    float v = Mathf.Clamp01((Mathf.Sqrt(nx * nx * 0.8f + ny * ny * 1.1f) - 0.45f) / 0.75f);
                    v = v * v * (3f - 2f * v);
                    // Rows run from the bottom, so the darker blue sits at the bottom and the
                    // lighter one at the top.
                    float k = Mathf.Clamp01(ny * 0.5f + 0.5f);
                    var col = Color.Lerp(new Color(0.02f, 0.16f, 0.30f), new Color(0.10f, 0.42f, 0.55f), k);
                    img.Px[y * 256 + x] = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), (byte)(v * 0.85f * 255f));
                }
            return img;
        }, FilterMode.Bilinear, TextureWrapMode.Clamp);
    }
}
