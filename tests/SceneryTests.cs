/*
 * Drives the coral_garden and mine_field maps through the plugin host, frame by frame, and checks
 * the scenery, sound and effects the mod adds against the match. On coral_garden it covers the
 * level rising into place, the surface line and sheet, and the muffling and splashes when a player
 * or item crosses the water. On mine_field it covers the deep map's dark and sand, and the beam
 * effects. Separate tests check by reflection that every sprite and creature painter leaves
 * visible pixels, that mod sounds go through a pooled set of sources scaled by the game's volumes,
 * and that clips are read from 16-bit WAV files or else synthesised. Each scene test clears
 * EngineLoop's errors first and requires them to stay empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using MiraVia.Maps.Aqua;
using MiraVia.Shared;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.PluginHost;

namespace MiraVia.Tests
{
    /// <summary>
    /// Shares the game collection with the other test classes, so xUnit runs them one after
    /// another; they all drive one loaded game and its static state.
    /// </summary>
    [Collection("game")]
    public class SceneryTests
    {
        /// <summary>
        /// Finds the first live component of type T whose object has the given name; First throws
        /// if none exists, so a missing object fails the test right here.
        /// </summary>
        static T Named<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().First(c => c.name == name);

        // Takes the player off its ground and puts it at y with a fall speed.
        static void Drop(int id, float x, float y, float vy)
        {
            SlimeController s = Slime(id);
            s.playerPhysics.UnGround(false, false);
            s.body.position = new Vec2((Fix)x, (Fix)y);
            // Only the self-imposed velocity is set; any external velocity the body already has is
            // left as it was.
            s.body.selfImposedVelocity = new Vec2(Fix.Zero, (Fix)vy);
        }

        [Fact]
        public void ShallowSceneRunsAndFollowsTheMatch()
        {
            EngineLoop.Errors.Clear();
            PluginHost.LoadMap("coral_garden");
            // Block 33 is read before any frame runs, so start is its height while the level is
            // still lowered.
            Transform block = AquaBuilder.Blocks[33].transform;
            float start = block.position.y;
            PluginHost.Frames(3);
            AquaScene scene = AquaScene.Instance;
            Assert.NotNull(scene);
            // The level rises from below into place.
            Assert.True(AquaArrival.DebugArranged > 0);
            Assert.True(block.position.y > start);
            PluginHost.Frames(90);
            // After 93 frames in all, the block should sit 64 units above where it started, within
            // half a unit, so the rise has finished.
            Assert.InRange(block.position.y, start + 64f - 0.5f, start + 64f + 0.5f);

            float s = (float)AquaWater.Surface;
            LineRenderer surf = Named<LineRenderer>("MitarelMod_Aqua_SurfaceLine");
            Vector3 line = surf.GetPosition(0);
            // The first point of the drawn surface line must lie within one unit of the simulated
            // surface height.
            Assert.InRange(line.y, s - 1f, s + 1f);
            // The sheet has two vertices a surface point, the top one on the line, and two triangles between neighbours.
            Mesh sheet = Named<MeshFilter>("MitarelMod_Aqua_SurfaceSheet").sharedMesh;
            Assert.Equal(2 * surf.positionCount, sheet.vertices.Length);
            Assert.Equal(line, sheet.vertices[0]);
            // With 50 surface points that would be 100 vertices and 49 gaps of six indices each,
            // 294 in all.
            Assert.Equal(6 * (surf.positionCount - 1), sheet.triangles.Length);
            Vector3 ray = Named<SpriteRenderer>("MitarelMod_Aqua_Ray0").transform.position;
            // The first ray sprite is anchored at the surface height, to three decimal places.
            Assert.Equal(s, ray.y, 3);
            Assert.True(Named<SpriteRenderer>("MitarelMod_Aqua_CausticsA").size.x > 10f);
            Assert.True(Named<SpriteRenderer>("MitarelMod_Aqua_SkyFill").transform.localScale.y > 0.01f);
            Assert.True(scene.GetComponent<AquaFauna>().DebugFish > 0);
            // Near the surface and the vents the loops are heard.
            AudioSource[] loops = scene.GetComponents<AudioSource>();
            Assert.Contains(loops, a => a.clip == AquaSounds.Pool && a.loop && a.isPlaying && a.volume > 0f);
            Assert.Contains(loops, a => a.clip == AquaSounds.Bubble && a.loop && a.isPlaying && a.volume > 0f);
            // Above water nothing is muffled: Under is 0 and the cutoff is at 22000.
            Assert.Equal(0f, scene.Under);
            Assert.Equal(22000f, scene.Cutoff);

            // Player 1 dives through the surface.
            Drop(1, 26f, s + 2f, -20f);
            // The loop would stop once Under reaches 1, but the next assertion expects 0.5, so the
            // 40-frame cap is what ends it.
            for (int i = 0; i < 40 && scene.Under < 1f; i++) PluginHost.Frames(1);
            // The splash strength recorded for the dive must exceed 1.5.
            Assert.True(AquaScene.DebugLastSplash > 1.5f);
            Assert.Equal(0.5f, scene.Under);
            Assert.True(scene.Cutoff < 22000f);
            Assert.True(Named<SpriteRenderer>("MitarelMod_Aqua_Vignette").color.a > 0f);
            Assert.NotEmpty(Named<MeshFilter>("MitarelMod_Particles_Drops").sharedMesh.vertices);
            // The pool is captured once here; the SplashOut check further down reads these same
            // sources.
            AudioSource[] pool = ModSources();
            Assert.Contains(pool, a => a.clip == AquaSounds.SplashIn && a.isPlaying && a.volume > 0f);
            Assert.Contains(scene.GetComponents<AudioSource>(), a => a.clip == AquaSounds.Ambience && a.volume > 0f);

            // An item falls through the surface.
            int items = AquaScene.DebugItemSplashes;
            // A bare object on the item layer with a body and a circle collider counts as an item;
            // it starts 1.5 above the surface at x = -26 and is thrown down at 25.
            var item = new GameObject("Item") { layer = LayerMask.NameToLayer("item") };
            item.AddComponent<FixTransform>().position = new Vec2((Fix)(-26L), (Fix)(s + 1.5f));
            item.AddComponent<BoplBody>();
            item.AddComponent<DPhysicsCircle>();
            item.GetComponent<BoplBody>().velocity = new Vec2(Fix.Zero, (Fix)(-25L));
            PluginHost.Frames(20);
            Assert.True(AquaScene.DebugItemSplashes > items);

            // Out again: the muffling lifts.
            Drop(1, 26f, s + 3f, 10f);
            PluginHost.Frames(20);
            // Twenty frames after the player rises above the surface, Under and the cutoff are
            // back at their dry values.
            Assert.Equal(0f, scene.Under);
            Assert.Equal(22000f, scene.Cutoff);
            Assert.Contains(pool, a => a.clip == AquaSounds.SplashOut);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void OnlyTheLocalPlayerIsHeardAndFarCrossingsDoNotSplash()
        {
            EngineLoop.Errors.Clear();
            PluginHost.LoadMap("coral_garden");
            PluginHost.Frames(90);
            float s = (float)AquaWater.Surface;
            // The pool loop is picked out before anything changes, so its volume can be read again
            // after the players move.
            AudioSource loop = AquaScene.Instance.GetComponents<AudioSource>().First(a => a.clip == AquaSounds.Pool);
            Assert.True(loop.volume > 0f);
            Player near = PlayerHandler.Get().GetPlayer(1);
            // The local flag is restored in finally, so a failing assertion cannot leave player 1
            // non-local for the tests that follow.
            try
            {
                // Player 1 stays near the surface but is not local; the local player 2 sinks far below it.
                near.IsLocalPlayer = false;
                // The value is zeroed first, so the later check proves no splash was recorded
                // during these 120 frames.
                AquaScene.DebugLastSplash = 0f;
                Drop(2, 26f, s - 8f, 0f);
                PluginHost.Frames(120);
                // The loop follows only the local player, which is now deep, so the loop falls
                // silent.
                Assert.Equal(0f, loop.volume);
                // The jump from above to deep below crossed no surface near it: no splash, yet it is under.
                Assert.Equal(0f, AquaScene.DebugLastSplash);
                Assert.Equal(1f, AquaScene.Instance.Under);
            }
            finally { near.IsLocalPlayer = true; }
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void DeepSceneDarkAndSandFollowTheMatch()
        {
            EngineLoop.Errors.Clear();
            PluginHost.LoadMap("mine_field");
            PluginHost.Frames(90);
            DeepScene deep = DeepScene.Instance;
            Assert.NotNull(deep);
            // One mine is drawn for each mine in the current map's definition.
            Assert.Equal(AquaMaps.Current.Mines.Length, deep.DebugMines);
            Assert.True(deep.DebugBeasts + deep.DebugMotes > 0);
            Vector2 mine = (Vector2)DeepSim.Mines[0].At;
            // A mine sprite must sit within one unit of the first simulated mine's position.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<SpriteRenderer>(), r => r.name == "MitarelMod_Deep_Mine"
                && ((Vector2)r.transform.position - mine).magnitude < 1f);
            Assert.True(Named<SpriteRenderer>("MitarelMod_Deep_Backdrop").transform.localScale.x > 0.01f);
            // Down here there is no pool loop, and the deep ambience is heard.
            AudioSource[] sources = AquaScene.Instance.GetComponents<AudioSource>();
            Assert.DoesNotContain(sources, a => a.clip == AquaSounds.Pool);
            Assert.Contains(sources, a => a.clip == DeepSounds.Ambience && a.volume > 0f);

            // The dark is lifted around the player.
            DeepDark dark = DeepDark.Instance;
            Assert.NotNull(dark);
            // The darkness value at the player is below the mean, and the mesh's vertex alphas
            // differ, so the dark is not one flat sheet.
            Assert.True(dark.DebugAtPlayer < dark.DebugAverage);
            byte[] alpha = dark.GetComponent<MeshFilter>().sharedMesh.colors32.Select(c => c.a).ToArray();
            Assert.True(alpha.Min() < alpha.Max());

            // Player 1 lands hard on the sand floor, then walks on it.
            float before = SandField.HeightAt(-52f);
            // The counters are read before the drop, so each check needs a rise whatever earlier
            // tests left behind.
            int landings = AquaGroundFx.DebugLandings, dents = SandField.DebugDents, grains = AquaGroundFx.DebugSteps;
            // Falling from y = -12 at speed 25, the player meets the sand at x = -52, the point
            // where the height was sampled.
            Drop(1, -52f, -12f, -25f);
            PluginHost.Frames(30);
            Assert.True(AquaGroundFx.DebugLandings > landings);
            Assert.True(SandField.DebugDents > dents);
            Assert.True(SandField.HeightAt(-52f) < before);
            PlayerHandler.Get().GetPlayer(1).MoveInput = new Vec2(Fix.One, Fix.Zero);
            PluginHost.Frames(30);
            // Input is reset so the player stops walking before the beam part and the tests that
            // follow.
            PlayerHandler.Get().GetPlayer(1).MoveInput = Vec2.zero;
            Assert.True(AquaGroundFx.DebugSteps > grains);

            // A beam fired under water tapers and fizzles.
            int tapers = AquaRayFx.DebugTapers;
            // Player 2's beam is entered directly, with no aim set.
            Slime(2).AddAbility<Beam>().OnEnterAbility();
            PluginHost.Frames(20);
            Assert.True(AquaRayFx.DebugTapers > tapers);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// A sprite counts as painted when it exists and at least one pixel of its texture has an
        /// alpha above zero.
        /// </summary>
        static bool Painted(Sprite sp) => sp != null && sp.texture.GetPixels32().Any(c => c.a > 0);

        [Fact]
        public void EverySpriteIsDrawnWithPaint()
        {
            // Every public static painter that returns a Sprite and takes only simple arguments is
            // called with each combination of argument values.
            foreach (MethodInfo m in typeof(AquaSprites).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] ps = m.GetParameters();
                // Painters that need a map definition, an image or an image factory are skipped
                // here; blocks are checked further down through real map definitions.
                if (m.ReturnType != typeof(Sprite) || ps.Any(p => p.ParameterType == typeof(AquaMapDef) || p.ParameterType == typeof(ArtImage)
                    || p.ParameterType == typeof(Func<ArtImage>))) continue;
                // Starts from a single empty argument list, which the loop widens into the
                // cartesian product.
                IEnumerable<object[]> args = new[] { new object[0] };
                foreach (ParameterInfo p in ps)
                {
                    Type t = p.ParameterType;
                    // Each kind and variant; one seed.
                    object[] domain = t == typeof(bool) ? new object[] { false, true } : t == typeof(float) ? new object[] { 2f }
                        : t.IsEnum ? Enum.GetValues(t).Cast<object>().ToArray() : p.Name == "seed" ? new object[] { 0 } : new object[] { 0, 1, 2, 3, 4 };
                    // Each existing list is extended by every value of this parameter, so a
                    // painter taking (int, bool) is called 5 × 2 = 10 times.
                    args = args.SelectMany(a => domain.Select(d => a.Append(d).ToArray())).ToArray();
                }
                foreach (object[] a in args)
                    Assert.True(Painted((Sprite)m.Invoke(null, a)), m.Name + "(" + string.Join(", ", a) + ")");
            }
            // Every creature is whole: painted above and below its middle row.
            foreach (MethodInfo m in typeof(SeaLifeArt).GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.ReturnType == typeof(ArtImage)))
            {
                // Each creature painter gets 0, boxed as an int, for every parameter.
                var img = (ArtImage)m.Invoke(null, m.GetParameters().Select(_ => (object)0).ToArray());
                // Px is read row by row. With W = 8 and H = 16, the first 64 pixels are rows 0 to
                // 7, and skipping 72 pixels starts at row 9, so the middle row 8 is left out of
                // both checks.
                Assert.True(img.Px.Take(img.W * (img.H / 2)).Any(c => c.a > 0) && img.Px.Skip(img.W * (img.H / 2 + 1)).Any(c => c.a > 0), m.Name);
            }
            // One block of every style, from the maps that have it.
            foreach (AquaStyle style in Enum.GetValues(typeof(AquaStyle)))
            {
                // The first map that uses the style is taken; a style that no map uses is skipped.
                AquaMapDef map = AquaMaps.All.FirstOrDefault(d => d.Blocks.Any(b => b.Style == style));
                if (map == null) continue;
                // The block index is that of the first block with this style in that map.
                Assert.True(Painted(AquaSprites.Block(map, Array.FindIndex(map.Blocks, b => b.Style == style))), style.ToString());
            }
        }

        /// <summary>
        /// Returns the largest absolute sample of the clip, read as clip.samples values from offset
        /// 0, and 0 for an empty clip.
        /// </summary>
        static float Peak(AudioClip clip)
        {
            var d = new float[clip.samples];
            clip.GetData(d, 0);
            return d.Length == 0 ? 0f : d.Max(Math.Abs);
        }

        /// <summary>
        /// Mod sound sources are recognised by their object name.
        /// </summary>
        static AudioSource[] ModSources() =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(a => a.name == "MitarelMod_ModAudio").ToArray();

        [Fact]
        public void SoundPlaysThroughPooledSourcesAtTheGamesVolume()
        {
            AudioManager aum = AudioManager.Get();
            // Harmony gives a by-ref accessor to the manager's private master volume, so the test
            // can set it and put it back.
            var master = HarmonyLib.AccessTools.FieldRefAccess<AudioManager, float>("currentMasterVolume");
            float sfx = aum.sfxVolume, was = master(aum);
            // Both volumes are restored in finally, so later tests hear the game's own settings.
            try
            {
                aum.sfxVolume = 0.5f;
                master(aum) = 0.8f;
                ModAudio.Play(AquaSounds.Bubble, 0.5f, 2f);
                AudioSource[] pool = ModSources();
                // The pool holds ten sources.
                Assert.Equal(10, pool.Length);
                AudioSource one = Assert.Single(pool, a => a.clip == AquaSounds.Bubble && a.isPlaying);
                // The expected 0.2 is 0.5 requested × 0.5 sfx × 0.8 master; the pitch check allows
                // 3 percent either side of the requested 2.
                Assert.Equal(0.2f, one.volume, 4);
                Assert.InRange(one.pitch, 1.94f, 2.06f);
                ModAudio.Play(AquaSounds.SplashOut, 5f);
                // Volume 5 would give 5 × 0.4 = 2, yet 1 is expected, so the test expects the
                // volume to be capped.
                Assert.Contains(pool, a => a.clip == AquaSounds.SplashOut && a.volume == 1f);
                // Ten sounds later the first source is taken again.
                for (int i = 0; i < 9; i++) ModAudio.Play(AquaSounds.SplashOut);
                // Bubble took source 0 and the first SplashOut took source 1; nine more fill
                // sources 2 to 9 and wrap to 0, so every source now holds SplashOut.
                Assert.All(pool, a => Assert.Equal(AquaSounds.SplashOut, a.clip));
                // Playing null must leave every source untouched.
                ModAudio.Play(null);
                Assert.All(pool, a => Assert.Equal(AquaSounds.SplashOut, a.clip));

                // A destroyed pool is built again.
                UnityEngine.Object.Destroy(pool[0].gameObject);
                // The next play after a source is destroyed must bring back a pool with that clip
                // playing.
                ModAudio.Play(DeepSounds.Beep);
                Assert.Contains(ModSources(), a => a.clip == DeepSounds.Beep && a.isPlaying);
            }
            finally
            {
                aum.sfxVolume = sfx;
                master(aum) = was;
            }
        }

        [Fact]
        public void ClipsLoadFromTheSoundsFolderElseAreSynthesised()
        {
            // The test files are written to the sounds folder the loader reads from, and deleted
            // in finally.
            string dir = Path.Combine(Plugin.PluginDir, "sounds");
            // Without their files the others are synthesised, at a peak of 0.9.
            Assert.Equal("Mitarel_su_giris", AquaSounds.SplashIn.name);
            foreach (AudioClip c in new[] { AquaSounds.SplashIn, AquaSounds.SplashOut, AquaSounds.Ambience, AquaSounds.Bubble })
                Assert.Equal(0.9f, Peak(c), 3);
            // Every public static clip on DeepSounds is read by reflection and must also peak at
            // 0.9.
            foreach (PropertyInfo p in typeof(DeepSounds).GetProperties(BindingFlags.Public | BindingFlags.Static))
                Assert.True(Math.Abs(Peak((AudioClip)p.GetValue(null)) - 0.9f) < 0.001f, p.Name);

            string stereo = Path.Combine(dir, "test_stereo.wav"), eight = Path.Combine(dir, "test_8bit.wav");
            try
            {
                // A stereo 16-bit file at 22050 Hz after an odd-sized chunk, its data cut short: mixed down to mono.
                var w = new BinaryWriter(File.Create(stereo));
                w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
                // A LIST chunk with a declared size of 3 is followed by 4 bytes: three of data and
                // the pad byte that keeps the next chunk on an even offset.
                w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[4]);
                // PCM format 1, two channels, 22050 Hz, a byte rate of 88200 = 22050 × 4, a block
                // align of 4, and 16 bits.
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(22050); w.Write(88200); w.Write((short)4); w.Write((short)16);
                // The data chunk declares 4000 bytes, but only three 4-byte frames follow.
                w.Write("data".ToCharArray()); w.Write(4000);
                // Each frame's left sample is 16384, half of full scale, and its right sample is
                // 0, so the mono mix is 0.25.
                for (int i = 0; i < 3; i++) { w.Write((short)16384); w.Write((short)0); }
                w.Close();
                AudioClip clip = ModAudio.LoadWavIfExists("test_stereo.wav");
                // Only the three whole frames that were written become samples.
                Assert.Equal(3, clip.samples);
                Assert.Equal(1, clip.channels);
                Assert.Equal(22050, clip.frequency);
                Assert.Equal(0.25f, Peak(clip));
                // Only 16-bit is read.
                File.WriteAllBytes(eight, File.ReadAllBytes(stereo).Select((b, i) => i == 46 ? (byte)8 : b).ToArray());
                Assert.Null(ModAudio.LoadWavIfExists("test_8bit.wav"));
            }
            finally
            {
                File.Delete(stereo);
                File.Delete(eight);
            }
            // The log length before the calls lets the last check look only at text added since.
            string log = PluginHost.Log.ToString();
            Assert.Null(ModAudio.LoadWavIfExists("test_missing.wav"));
            // LoadWavIfExists passes over a missing file silently, while LoadWav returns null and
            // logs its message.
            Assert.DoesNotContain("test_missing.wav", PluginHost.Log.ToString());
            Assert.Null(ModAudio.LoadWav("test_missing.wav"));
            Assert.Contains("Ses dosyasi yok", PluginHost.Log.ToString().Substring(log.Length));
        }
    }
}
