/*
 * Builds a custom map inside the loaded level by cloning one of the level's own rounded-rectangle
 * platforms as the template for every map block and, on deep maps, for each mine's physics body,
 * then retiring all original platforms. Each clone's mass and moment of inertia are scaled from
 * the template's values by area and extent ratios. Once the bodies exist, Build hands the block
 * list to the simulation, debris and vent setup, copies team spawns, switches off the vanilla
 * water and background visuals, resizes the water hit box and creates the scene overlays. Blocks
 * and WaterBox are static state that later code reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;
using AccessTools = HarmonyLib.AccessTools;

namespace MiraVia.Maps.Aqua
{
    /// <summary>
    /// Aqua haritasini kurar: temel platformu sablon alip bloklari ve mayin
    /// govdelerini olusturur, temel platformlari kaldirir, dogma noktalarini
    /// ayarlar ve vanilla su/gokyuzu gorsellerini kapatir.
    /// </summary>
    internal static class AquaBuilder
    {
        /// <summary>
        /// The level's water hit box, looked up and resized in SetupVanillaWater. It is null when
        /// the scene has no such object or the object has no DPhysicsBox.
        /// </summary>
        public static DPhysicsBox WaterBox;
        /// <summary>
        /// Wall-clock milliseconds the last Build took, measured from its first line to just before
        /// logging.
        /// </summary>
        public static long LastBuildMs;

        /// <summary>
        /// Centres the box WaterBoxHalf below surface, so its top edge sits on the surface; surface
        /// 0 gives centre y -60. Does nothing when no box is set or it was destroyed.
        /// </summary>
        internal static void MoveWaterBox(Fix surface)
        {
            if (WaterBox == null || WaterBox.IsDestroyed) return;
            var pos = new Vec2(Fix.Zero, surface - WaterBoxHalf);
            var transform = WaterBox.GetComponent<FixTransform>();
            if (transform != null)
            {
                // Until the box's init has been called, the private position field is also written
                // directly, in addition to the setter below.
                if (!WaterBox.initHasBeenCalled) posRef(transform) = pos;
                transform.position = pos;
            }
        }

        /// <summary>
        /// Sorting order given to DeepSand block sprites.
        /// </summary>
        public const int SandOrder = 6;

        /// <summary>
        /// Holds one entry per map block in map.Blocks order, so Blocks[p] belongs to
        /// map.Blocks[p]; AttachProps relies on this pairing. Build clears it first.
        /// </summary>
        public static readonly List<StickyRoundedRectangle> Blocks =
            new List<StickyRoundedRectangle>();

        /// <summary>
        /// Factor applied to both the template's mass and its moment of inertia for every mine
        /// body.
        /// </summary>
        static readonly Fix MineMass = (Fix)0.35;
        /// <summary>
        /// Half height of the resized water box, also the offset from the surface to the box
        /// centre.
        /// </summary>
        static readonly Fix WaterBoxHalf = (Fix)60;

        // FixTransform alanlari reflection uzerinden, kutle acik atamayla yazilir.
        static readonly AccessTools.FieldRef<FixTransform, Vec2> posRef =
            AccessTools.FieldRefAccess<FixTransform, Vec2>("_position");
        static readonly AccessTools.FieldRef<BoplBody, Fix> massRef =
            AccessTools.FieldRefAccess<BoplBody, Fix>("mass");
        static readonly AccessTools.FieldRef<FixTransform, Fix> rotRef =
            AccessTools.FieldRefAccess<FixTransform, Fix>("_rotation");
        static readonly AccessTools.FieldRef<FixTransform, Vec2> upRef =
            AccessTools.FieldRefAccess<FixTransform, Vec2>("_up");
        static readonly AccessTools.FieldRef<FixTransform, Vec2> rightRef =
            AccessTools.FieldRefAccess<FixTransform, Vec2>("_right");

        // Hiyerarsi siralari: blok*32 + bilesen indeksi
        const int HierarchyBase = 61_000_000;

        /// <summary>
        /// Order matters: the template is measured before it is deactivated, all clones are made
        /// before Retire destroys every original platform including the template, and the block
        /// list exists before the systems that take it are set up. Throws when the level holds no
        /// platform; a platform whose name starts with "smallCapsule" is preferred as the template,
        /// otherwise the first one found is used.
        /// </summary>
        public static void Build(GameSessionHandler gsh, AquaMapDef map)
        {
            var clock = Stopwatch.StartNew();
            Blocks.Clear();
            AquaSprites.EnsureDrawn(map);

            var level = gsh.Level;
            var templates = level.GetComponentsInChildren<StickyRoundedRectangle>(true);
            if (templates.Length == 0) throw new Exception("temel sahnede platform yok");
            var template = templates.FirstOrDefault(
                               p => p.name.StartsWith("smallCapsule")) ?? templates[0];

            var tBox = template.GetComponent<DPhysicsRoundedRect>();
            var tBody = template.GetComponent<BoplBody>();
            Vec2 tExt = tBox.CalcExtents();
            Fix tRad = tBox.radius;
            // tArea0 and tSpan are the reference sizes: each block's mass scales by its area over
            // tArea0, and its inertia also scales by its span over tSpan.
            Fix tArea0 = tBox.PlatformArea(tExt.x, tExt.y, tRad);
            Fix tMass = massRef(tBody);
            Fix tMoi = tBody.momentOfInertia;
            // Squared diagonal of the extents grown by the radius; extents (2,1) with radius 0.5
            // give 2.5² + 1.5² = 8.5.
            Fix tSpan = (tExt.x + tRad) * (tExt.x + tRad) + (tExt.y + tRad) * (tExt.y + tRad);
            // Because the template is now inactive, every clone starts inactive and is only
            // activated after it is fully configured.
            template.gameObject.SetActive(false);

            for (int i = 0; i < map.Blocks.Length; i++)
                Blocks.Add(CreateBlock(template, level.transform, map, i,
                    tArea0, tMass, tMoi, tSpan));
            // Mayinlarin fizik govdeleri ("boulder" etiketli)
            var mineBodies = new List<StickyRoundedRectangle>();
            // Mine bodies exist only on deep maps; otherwise the empty list is passed on to
            // DeepSim.
            if (map.Deep)
                for (int i = 0; i < map.Mines.Length; i++)
                    mineBodies.Add(CreateMineBody(template, level.transform, map, i, tMass, tMoi));
            // Every platform found earlier is retired, the template included; the clones are
            // separate objects and stay.
            foreach (var p in templates)
                Retire(p.gameObject);
            DeepSim.Setup(map, Blocks, mineBodies);
            AquaDebris.Setup(map, Blocks);
            AquaVents.Setup(map, Blocks);
            if (map.Deep) AttachProps(map);
            // Copies only as many spawns as both arrays hold. Extra map spawns are ignored, and
            // any further team spawns keep their old values.
            for (int t = 0; t < gsh.teamSpawns.Length && t < map.Spawns.Length; t++)
                gsh.teamSpawns[t] = new Vec2((Fix)map.Spawns[t].x, (Fix)map.Spawns[t].y);
            SetupVanillaWater(gsh.gameObject.scene);
            HideSky(gsh.gameObject.scene);
            AquaScene.Create(map);
            // The deep scene is also created on non-deep maps when DeepSim reports sand.
            if (map.Deep || DeepSim.HasSand) DeepScene.Create(map);
            // The sand field and overlays need the AquaScene instance as parent, so they are
            // skipped when none was created.
            if (AquaScene.Instance != null)
            {
                SandField.Create(map, AquaScene.Instance.transform);
                AquaDebrisLook.Attach(AquaScene.Instance.gameObject);
                if (DeepSim.HasSand)
                    SandHazardLook.Attach(AquaScene.Instance.gameObject, map);
            }
            LastBuildMs = clock.ElapsedMilliseconds;
            Plugin.Log.LogInfo("Aqua haritasi kuruldu: " + map.Name + " (" + map.Id + "), "
                + Blocks.Count + " blok, " + LastBuildMs + " ms");
        }

        /// <summary>
        /// Clones the template for one map block, strips child sprite animators and WaterWaves,
        /// then applies the block's sprite, pose, size and scaled physics. It also gives every
        /// MonoUpdatable a distinct hierarchy number and attaches decorations before activating the
        /// clone.
        /// </summary>
        static StickyRoundedRectangle CreateBlock(StickyRoundedRectangle template, Transform parent,
            AquaMapDef map, int index,
            Fix tArea, Fix tMass, Fix tMoi, Fix tSpan)
        {
            var block = map.Blocks[index];
            var part = UnityEngine.Object.Instantiate(template.gameObject, parent);
            part.name = "MitarelMod_Aqua_" + index + "_" + block.Style;

            foreach (var anim in part.GetComponentsInChildren<SpriteAnimator>(true))
                if (anim != null && anim.gameObject != part) UnityEngine.Object.DestroyImmediate(anim.gameObject);
            var sway = part.GetComponent<WaterWaves>();
            if (sway != null) UnityEngine.Object.DestroyImmediate(sway);

            var render = part.GetComponent<SpriteRenderer>();
            render.sprite = AquaSprites.Block(map, index);
            render.flipX = false;
            render.flipY = false;
            if (block.Style == AquaStyle.DeepSand) render.sortingOrder = SandOrder;

            var pos = new Vec2((Fix)block.X, (Fix)block.Y);
            // Converts degrees to radians. For Rot 90 this gives π/2, so right = (0,1) and up =
            // (-1,0).
            var angle = (Fix)block.Rot * Fix.Pi / (Fix)180f;
            var right = new Vec2(Fix.Cos(angle), Fix.Sin(angle));
            var transform = part.GetComponent<FixTransform>();
            // The private fields are written together so that position, rotation, right and up
            // agree. The Unity transform is set too, so the drawn pose matches the fixed-point
            // one.
            posRef(transform) = pos;
            rotRef(transform) = angle;
            rightRef(transform) = right;
            upRef(transform) = new Vec2(-right.y, right.x);
            transform.position = pos;
            part.transform.SetPositionAndRotation((Vector3)pos, Quaternion.AngleAxis(block.Rot, Vector3.forward));
            part.transform.localScale = Vector3.one;

            var box = part.GetComponent<DPhysicsRoundedRect>();
            // Width and height are floored at 0.01, so a zero or negative size never reaches the
            // box.
            Fix width = (Fix)Mathf.Max(block.W, 0.01f), height = (Fix)Mathf.Max(block.H, 0.01f), radius = (Fix)block.R;
            box.SetExtents(new Vec2(width, height));
            box.radius = radius;
            var body = part.GetComponent<BoplBody>();
            Fix area = box.PlatformArea(width, height, radius);
            // DeepSand blocks get a fixed multiplier of 400. Other blocks use their area ratio
            // capped at 6, so a block with twice the template's area gets 2 and one with ten times
            // the area gets 6.
            Fix man = block.Style == AquaStyle.DeepSand ? (Fix)400f : Fix.Min(area / tArea, (Fix)6f);
            massRef(body) = tMass * man;
            Fix span = (width + radius) * (width + radius) + (height + radius) * (height + radius);
            // Inertia is the mass multiplier times the span ratio capped at 40. With a multiplier
            // of 2 and a span ratio of 3, the block gets 6 times the template's inertia.
            body.momentOfInertia = tMoi * man * Fix.Min(span / tSpan, (Fix)40f);

            var rect = part.GetComponent<StickyRoundedRectangle>();
            rect.platformType = PlatformType.cylinder;
            int sub = 0;
            // Each block owns 32 consecutive numbers from HierarchyBase + index*32; the third
            // updatable of block 2 gets 61_000_066. Numbers stay distinct only while a block has
            // at most 32 updatables.
            foreach (var updatable in part.GetComponentsInChildren<MonoUpdatable>(true))
                updatable.HierarchyNumber = HierarchyBase + index * 32 + sub++;
            AquaDecorations.Attach(part.transform, map, index);
            part.SetActive(true);
            return rect;
        }

        /// <summary>
        /// Cloned like a block, but shaped as a circle of MineRadius through near-zero extents. It
        /// gets fixed MineMass scaling and the "boulder" tag, its hierarchy numbers follow all
        /// block ranges, and its renderer and cameras are disabled after activation.
        /// </summary>
        static StickyRoundedRectangle CreateMineBody(StickyRoundedRectangle template, Transform parent,
            AquaMapDef map, int index, Fix tMass, Fix tMoi)
        {
            var mine = map.Mines[index];
            var part = UnityEngine.Object.Instantiate(template.gameObject, parent);
            part.name = "MitarelMod_DeepMine_" + index;
            foreach (var anim in part.GetComponentsInChildren<SpriteAnimator>(true))
                if (anim != null && anim.gameObject != part) UnityEngine.Object.DestroyImmediate(anim.gameObject);
            var sway = part.GetComponent<WaterWaves>();
            if (sway != null) UnityEngine.Object.DestroyImmediate(sway);
            var render = part.GetComponent<SpriteRenderer>();
            render.sprite = AquaSprites.Mine;
            var pos = new Vec2((Fix)mine.X, (Fix)mine.Y);
            var transform = part.GetComponent<FixTransform>();
            posRef(transform) = pos;
            rotRef(transform) = Fix.Zero;
            rightRef(transform) = Vec2.right;
            upRef(transform) = Vec2.up;
            transform.position = pos;
            part.transform.SetPositionAndRotation((Vector3)pos, Quaternion.identity);
            part.transform.localScale = Vector3.one;
            var box = part.GetComponent<DPhysicsRoundedRect>();
            box.SetExtents(new Vec2((Fix)0.01, (Fix)0.01));
            box.radius = DeepTuning.MineRadius;
            var body = part.GetComponent<BoplBody>();
            massRef(body) = tMass * MineMass;
            body.momentOfInertia = tMoi * MineMass;
            part.tag = "boulder";
            var rect = part.GetComponent<StickyRoundedRectangle>();
            rect.platformType = PlatformType.rectangle;
            int sub = 0;
            foreach (var updatable in part.GetComponentsInChildren<MonoUpdatable>(true))
                updatable.HierarchyNumber = HierarchyBase + (map.Blocks.Length + index) * 32 + sub++;
            part.SetActive(true);
            // fizik govdesi gorunmez kalir
            render.enabled = false;
            foreach (var cam in part.GetComponentsInChildren<Camera>(true))
                cam.enabled = false;
            return rect;
        }

        /// <summary>
        /// Gives each prop a sprite child on the DeepSand block nearest to it in X; on a tie the
        /// first block wins because the comparison is strict. Props are skipped when the map has no
        /// DeepSand block.
        /// </summary>
        static void AttachProps(AquaMapDef map)
        {
            foreach (var prop in map.Props)
            {
                // Prop, X ekseninde en yakin derin kum blogunun altina baglanir
                StickyRoundedRectangle host = null;
                float best = float.MaxValue;
                // Bounded by both counts, so Blocks[p] always has a matching map entry.
                for (int p = 0; p < Blocks.Count && p < map.Blocks.Length; p++)
                {
                    if (map.Blocks[p].Style != AquaStyle.DeepSand) continue;
                    float distance = Mathf.Abs(map.Blocks[p].X - prop.X);
                    if (distance < best) { best = distance; host = Blocks[p]; }
                }
                if (host == null) continue;
                var go = new GameObject("MitarelMod_DeepProp_" + prop.Kind);
                go.transform.SetParent(host.transform, false);
                var top = host.transform.position;
                // The offset is taken from the host's world position. For an unrotated, unit-scale
                // host, the prop lands at world X prop.X and 0.12 below SandTop.
                go.transform.localPosition = new Vector3(prop.X - top.x, DeepMapData.SandTop - top.y - 0.12f, 0);
                go.transform.localRotation = Quaternion.Euler(0, 0, prop.Rot);
                go.transform.localScale = Vector3.one * prop.Scale;
                var sprite = go.AddComponent<SpriteRenderer>();
                // The seed differs per kind: map.Seed + kind*7.
                sprite.sprite = AquaSprites.Prop(prop.Kind, map.Seed + (int)prop.Kind * 7);
                sprite.flipX = prop.Flip;
                sprite.sortingLayerName = "background";
                sprite.sortingOrder = 4;
            }
        }

        /// <summary>
        /// Under every root named "BG", disables all renderers and stops its particle systems,
        /// clearing particles already emitted.
        /// </summary>
        static void HideSky(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
                if (root.name == "BG")
                {
                    foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                        renderer.enabled = false;
                    foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
                        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
        }

        /// <summary>
        /// Deactivates the object and flags each MonoUpdatable and FixTransform under it as
        /// destroyed at once, since Destroy only takes effect later in the frame.
        /// </summary>
        static void Retire(GameObject go)
        {
            if (go == null) return;
            go.SetActive(false);
            foreach (var updatable in go.GetComponentsInChildren<MonoUpdatable>(true))
                updatable.IsDestroyed = true;
            foreach (var fixTransform in go.GetComponentsInChildren<FixTransform>(true))
                fixTransform.IsDestroyed = true;
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Resolves a slash-separated path: the first segment must match a root's name, and each
        /// later segment is looked up one child level at a time. Every root with that name is
        /// tried, and the first full match is returned; otherwise the method returns null.
        /// </summary>
        static Transform Find(Scene scene, string path)
        {
            var parts = path.Split('/');
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root.name != parts[0]) continue;
                Transform current = root.transform;
                for (int i = 1; i < parts.Length && current != null; i++)
                    current = current.Find(parts[i]);
                if (current != null) return current;
            }
            return null;
        }

        /// <summary>
        /// Each lookup is optional: missing objects or components are simply skipped.
        /// </summary>
        static void SetupVanillaWater(Scene scene)
        {
            var water = Find(scene, "BG/LevelWater/ReflectiveWater");
            if (water != null && water.GetComponent<SpriteRenderer>() != null)
                water.GetComponent<SpriteRenderer>().enabled = false;
            var refl = Find(scene, "BG/ReflectiveCamera");
            if (refl != null && refl.GetComponent<Camera>() != null)
                refl.GetComponent<Camera>().enabled = false;
            var wmask = Find(scene, "BG/LevelWater/Water2D PlayerMask");
            if (wmask != null && wmask.GetComponent<SpriteMask>() != null)
                wmask.GetComponent<SpriteMask>().enabled = false;
            var wtex = Find(scene, "BG/LevelWater/WaterTextureMask");
            if (wtex != null && wtex.GetComponent<SpriteRenderer>() != null)
                wtex.GetComponent<SpriteRenderer>().enabled = false;
            var grad = Find(scene, "BG/Background/Water/WaterGradient");
            if (grad != null && grad.GetComponent<SpriteRenderer>() != null)
                grad.GetComponent<SpriteRenderer>().enabled = false;
            var waves = Find(scene, "BG/WaveEffects");
            if (waves != null) waves.gameObject.SetActive(false);

            // WaterBox is reset first, so a box from an earlier build does not survive when this
            // scene lacks one.
            WaterBox = null;
            var box = Find(scene, "BG/LevelWater/WaterHitBox");
            if (box != null)
            {
                WaterBox = box.GetComponent<DPhysicsBox>();
                if (WaterBox != null)
                {
                    // Resized to 200 wide with WaterBoxHalf as its height, then moved to the
                    // current water surface.
                    WaterBox.SetExtents(new Vec2((Fix)200f, WaterBoxHalf));
                    MoveWaterBox(MiraVia.Shared.AquaWater.Surface);
                }
            }
        }
    }
}
