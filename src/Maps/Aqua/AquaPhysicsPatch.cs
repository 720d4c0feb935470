/*
 * Reshapes the game's deterministic physics while a water map is active and the body, gun or beam
 * in question sits below AquaWater.Surface. Most patches share one shape: a Prefix saves the stock
 * values into Harmony's __state and swaps in underwater values, and a Finalizer puts them back
 * whether or not the original threw, then returns the exception so it still propagates. Several
 * patches switch the shared AquaMaps.SceneWater to the abyss for one call and set it back to the
 * surface afterwards. Some prefixes return false and fully replace the stock step (vent lift, beam
 * update, beam raycast). The tick patch at the end moves the surface before each simulation tick,
 * so every patch in that tick reads the same surface.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using MiraVia.Shared;

namespace MiraVia.Maps.Aqua
{
    // The player and the loose items, through the physics the game already runs.
    [HarmonyPatch(typeof(PlayerPhysics), "AddGravityFactor")]
    static class Patch_PlayerPhysics_Gravity_Aqua
    {
        /// <summary>
        /// Counts gravity calls that were damped under water; the next line counts calls that took
        /// the vent path instead.
        /// </summary>
        internal static int DebugWetTicks;
        internal static int DebugVentTicks;

        /// <summary>
        /// Carries from Prefix to Finalizer whether gravity was changed, plus the player's own
        /// modifier and max fall speed to put back.
        /// </summary>
        internal struct State
        {
            public bool On;
            public Fix Mod;
            public Fix MaxFall;
        }

        static bool Prefix(PlayerPhysics __instance, out State __state)
        {
            // A default State has On false, so every early return below leaves the Finalizer with
            // nothing to restore.
            __state = default(State);
            if (!AquaWater.Active)
            {
                return true;
            }
            PlayerBody pb = __instance.GetPlayerBody();
            if (pb == null)
            {
                return true;
            }
            Vec2 pos = pb.position;
            // A position exactly on the surface counts as dry.
            if (pos.y >= AquaWater.Surface)
            {
                return true;
            }
            // Inside a vent column the stock gravity step is skipped entirely: sideways
            // self-imposed speed keeps 97% per call (10 becomes 9.7), and upward speed gains
            // VentLift but never passes VentMaxRise. On stays false, so nothing is restored.
            if (AquaVents.Inside(pos))
            {
                DebugVentTicks++;
                Vec2 sv = pb.selfImposedVelocity;
                pb.selfImposedVelocity = new Vec2(
                    sv.x * (Fix)0.97,
                    Fix.Min(sv.y + AquaTuning.VentLift, AquaTuning.VentMaxRise));
                return false;
            }
            DebugWetTicks++;
            // Saves the unscaled values before they are scaled, because the Finalizer writes these
            // exact numbers back.
            __state = new State
            {
                On = true,
                Mod = __instance.gravity_modifier,
                MaxFall = __instance.gravity_maxFallSpeed,
            };
            // Scaling lasts only for this call; for example, a modifier of 2 with a factor of 0.5
            // makes the stock step run with 1.
            __instance.gravity_modifier = __state.Mod * AquaTuning.Gravity;
            __instance.gravity_maxFallSpeed = __state.MaxFall * AquaTuning.MaxFall;
            // Returning true lets the stock AddGravityFactor run with the scaled values.
            return true;
        }

        // Put the player's own gravity back, also when the game's code throws.
        static Exception Finalizer(PlayerPhysics __instance, State __state, Exception __exception)
        {
            // On is set only on the wet path, so dry and vent calls leave the fields untouched.
            if (__state.On)
            {
                __instance.gravity_modifier = __state.Mod;
                __instance.gravity_maxFallSpeed = __state.MaxFall;
            }
            return __exception;
        }
    }

    // While these run on a water map, the scene's water line is the abyss.
    [HarmonyPatch]
    static class Patch_AquaAbyssScope
    {
        /// <summary>
        /// Every listed method runs with SceneWater set to the abyss instead of the water line.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(DestroyIfOutsideSceneBounds), "UpdateSim");
            yield return AccessTools.Method(typeof(Dash), "performDash");
            yield return AccessTools.Method(typeof(Dash), "UpdateSim");
            yield return AccessTools.Method(typeof(MeteorSmash), "UpdateSim");
            yield return AccessTools.Method(typeof(QuantumTunnel), "determinePlayerReleasePosition");
            yield return AccessTools.Method(typeof(RevivePositionIndicator), "UpdateSim");
            yield return AccessTools.Method(typeof(SceneBoundArrowController), "Update");
        }

        static void Prefix(out bool __state)
        {
            // Records whether the map was active at entry, so the Finalizer undoes only what this
            // Prefix actually changed.
            __state = AquaWater.Active;
            if (__state)
            {
                AquaMaps.SceneWater = AquaWater.Abyss;
            }
        }

        static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                // This sets the current surface rather than a saved earlier value of SceneWater.
                AquaMaps.SceneWater = AquaWater.Surface;
            }
            return __exception;
        }
    }

    // A meteor smash on a water map does not stop at the water layer.
    [HarmonyPatch(typeof(MeteorSmash), "Dash")]
    static class Patch_MeteorSmash_Dash_Aqua
    {
        static void Prefix(MeteorSmash __instance, out int __state)
        {
            // The value -1 marks that the mask was left alone.
            __state = -1;
            if (!AquaWater.Active)
            {
                return;
            }
            __state = (int)__instance.raycastMask;
            // Clears the Water layer's bit; for example, with Water on layer 4 (bit 16), a mask of
            // 23 becomes 7.
            __instance.raycastMask = (LayerMask)(__state & ~(1 << LayerMask.NameToLayer("Water")));
        }

        static Exception Finalizer(MeteorSmash __instance, int __state, Exception __exception)
        {
            if (__state != -1)
            {
                __instance.raycastMask = (LayerMask)__state;
            }
            return __exception;
        }
    }

    // Ray guns under water: a short range that ignores the water, and a fizzle where the ray ends.
    [HarmonyPatch]
    static class Patch_RayGuns_Aqua
    {
        /// <summary>
        /// Reflection lookups cached per concrete gun type and filled on first use; an entry is
        /// null where that type lacks the field.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        internal static int DebugUnderwaterShots;

        internal struct State
        {
            public bool On;
            public Fix MaxDist;
            public int Mask;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ShootScaleChange), "Shoot");
            yield return AccessTools.Method(typeof(ShootDuplicator), "Shoot");
            yield return AccessTools.Method(typeof(ShootQuantum), "Shoot");
        }

        static FieldInfo[] Fields(Type t)
        {
            FieldInfo[] f;
            if (!fields.TryGetValue(t, out f))
            {
                // Order is relied on elsewhere: index 0 is the range, 1 the collision mask and 2
                // the optional no-water mask.
                fields[t] = f = new[]
                {
                    AccessTools.Field(t, "maxDistance"),
                    AccessTools.Field(t, "collisionMask"),
                    AccessTools.Field(t, "collisionMaskNoWater"),
                };
            }
            return f;
        }

        static void Prefix(MonoBehaviour __instance, Vec2 firepointFIX, bool alreadyHitWater, out State __state)
        {
            // The output pair resets every call.
            __state = default(State);
            // Stock behaviour when off a water map, when this shot has already hit water, or when
            // it is fired at or above the surface.
            if (!AquaWater.Active || alreadyHitWater || firepointFIX.y >= AquaWater.Surface)
            {
                return;
            }
            FieldInfo[] f = Fields(__instance.GetType());
            // The range and the mask are required; the no-water mask is optional and derived below
            // when absent.
            if (f[0] == null || f[1] == null)
            {
                return;
            }
            __state.On = true;
            __state.MaxDist = (Fix)f[0].GetValue(__instance);
            __state.Mask = (int)(LayerMask)f[1].GetValue(__instance);
            f[0].SetValue(__instance, AquaWater.RayRange);
            int water = 1 << LayerMask.NameToLayer("Water");
            // Without a no-water field, the mask is derived by clearing the Water bit from the
            // saved collision mask.
            int noWater = f[2] != null ? (int)(LayerMask)f[2].GetValue(__instance) : __state.Mask & ~water;
            // LayerMask is a value type and the field write copies it in.
            f[1].SetValue(__instance, (LayerMask)(noWater & ~water));
            // The abyss stays in effect for the whole shot and is reset to the surface in the
            // Finalizer.
            AquaMaps.SceneWater = AquaWater.Abyss;
            DebugUnderwaterShots++;
        }

        /// <summary>
        /// Also takes the fire point and direction, so it can work out where the shortened ray
        /// ended.
        /// </summary>
        static Exception Finalizer(MonoBehaviour __instance, Vec2 firepointFIX, Vec2 directionFIX, State __state, Exception __exception)
        {
            if (__state.On)
            {
                FieldInfo[] f = Fields(__instance.GetType());
                // Restores the gun's own range and mask before anything else, so later shots start
                // from stock values.
                f[0].SetValue(__instance, __state.MaxDist);
                f[1].SetValue(__instance, (LayerMask)__state.Mask);
                AquaMaps.SceneWater = AquaWater.Surface;
                if (AquaRayFx.Instance != null)
                {
                    int water = 1 << LayerMask.NameToLayer("Water");
                    Vec2 dir = Vec2.NormalizedSafe(directionFIX);
                    // Recasts the same short ray against the saved mask minus water to learn
                    // whether the shot hit anything.
                    RaycastInformation hit = DetPhysics.Get().RaycastToClosest(
                        firepointFIX, dir, AquaWater.RayRange, (LayerMask)(__state.Mask & ~water));
                    // A fizzle is drawn only when nothing was hit, or when the hit lies within
                    // 0.05 of the range's end; with a range of 3, a hit at 2.97 still fizzles.
                    if (!hit || hit.nearDist >= AquaWater.RayRange - (Fix)0.05)
                    {
                        // Tinted by the gun that fired.
                        AquaRayFx.Instance.Fizzle((Vector2)firepointFIX, (Vector2)dir, (float)AquaWater.RayRange,
                            AquaRayFx.RayColor(__instance));
                    }
                }
            }
            return __exception;
        }
    }

    // A beam under water thins out over time and then stops.
    [HarmonyPatch(typeof(Beam), "UpdateBeam")]
    static class Patch_Beam_UpdateBeam_Aqua
    {
        internal static int DebugFizzled;
        internal static int DebugWetTicks;
        /// <summary>
        /// Last thinning factor worked out; it starts at full width.
        /// </summary>
        internal static Fix DebugLastThin = Fix.One;

        /// <summary>
        /// Delegates and field refs to Beam's private members are built once, so each tick avoids
        /// reflection lookups.
        /// </summary>
        static readonly Func<Beam, Vec2> firePos = AccessTools.MethodDelegate<Func<Beam, Vec2>>(AccessTools.Method(typeof(Beam), "FirePos"), null, true);
        static readonly Action<Beam> stop = AccessTools.MethodDelegate<Action<Beam>>(AccessTools.Method(typeof(Beam), "Stop"), null, true);
        static readonly AccessTools.FieldRef<Beam, Vec2> staffDir = AccessTools.FieldRefAccess<Beam, Vec2>("staffDir");
        static readonly AccessTools.FieldRef<Beam, PlayerBody> body = AccessTools.FieldRefAccess<Beam, PlayerBody>("body");
        static readonly AccessTools.FieldRef<Beam, Player> player = AccessTools.FieldRefAccess<Beam, Player>("player");
        static readonly AccessTools.FieldRef<Beam, DetPhysics.BeamColors> colors = AccessTools.FieldRefAccess<Beam, DetPhysics.BeamColors>("playerBeamColor");
        static readonly AccessTools.FieldRef<Beam, Fix> sinceStart = AccessTools.FieldRefAccess<Beam, Fix>("timeSinceBeamStart");
        static readonly AccessTools.FieldRef<Beam, StickyRoundedRectangle> ground = AccessTools.FieldRefAccess<Beam, StickyRoundedRectangle>("currentGround");
        static readonly AccessTools.FieldRef<Beam, int> beamIndex = AccessTools.FieldRefAccess<Beam, int>("beamIndex");
        /// <summary>
        /// Time each beam has spent under water, keyed by instance; an entry is dropped when the
        /// beam surfaces or fizzles, or through Forget and Clear.
        /// </summary>
        static readonly Dictionary<Beam, Fix> wetTime = new Dictionary<Beam, Fix>();

        internal static void Forget(Beam beam)
        {
            wetTime.Remove(beam);
        }

        internal static void Clear()
        {
            wetTime.Clear();
        }

        static bool Prefix(Beam __instance, Fix simDeltaTime)
        {
            if (!AquaWater.Active)
            {
                // Off water maps all timers are dropped, so a later water map starts with none.
                if (wetTime.Count > 0)
                {
                    wetTime.Clear();
                }
                return true;
            }
            Vec2 pos = firePos(__instance);
            if (pos.y >= AquaWater.Surface)
            {
                // Surfacing resets the timer, so a beam that dives again starts back at full
                // width.
                wetTime.Remove(__instance);
                return true;
            }
            Fix seen;
            // A beam new to the water finds no entry, and seen stays at its default of zero.
            wetTime.TryGetValue(__instance, out seen);
            seen = seen + simDeltaTime;
            wetTime[__instance] = seen;
            // Full width until seen reaches BeamLife minus BeamClose, then a linear fall to zero
            // at BeamLife; with BeamLife 2 and BeamClose 0.5, seen 1.75 gives 0.5.
            Fix thin = Fix.Min(Fix.One, (AquaTuning.BeamLife - seen) / AquaTuning.BeamClose);
            DebugLastThin = thin;
            DebugWetTicks++;
            // At or past BeamLife the beam index is set to -1, its timer is dropped and the beam
            // is stopped, and the stock update is skipped.
            if (thin <= Fix.Zero)
            {
                beamIndex(__instance) = -1;
                wetTime.Remove(__instance);
                DebugFizzled++;
                stop(__instance);
                return false;
            }

            Vec2 dir = staffDir(__instance);
            // Stands in for the stock update: it registers this tick's beam body with its scale
            // multiplied by thin, and copies the rest from Beam's private state.
            beamIndex(__instance) = DetPhysics.Get().AddBeamBody(new DetPhysics.BeamBody
            {
                position = pos + dir * __instance.beamOffset,
                direction = dir,
                scale = body(__instance).fixtrans.Scale * thin,
                colors = colors(__instance),
                timePassed = sinceStart(__instance),
                id = __instance.HierarchyNumber,
                ownerId = player(__instance).Id,
                ground = ground(__instance),
            });
            // Writes through the field ref so Beam's own timer advances; that timer becomes
            // timePassed, which the raycast patch feeds to AquaBeam.Reach.
            ref Fix timePassed = ref sinceStart(__instance);
            timePassed = timePassed + simDeltaTime;
            return false;
        }
    }

    // Under water a beam does not reflect: it ends at its first hit or at its reach.
    [HarmonyPatch(typeof(DetPhysics), "RaycastBeam", new Type[] { typeof(int) })]
    static class Patch_DetPhysics_RaycastBeam_Aqua
    {
        // Per-beam arrays indexed by the same beam index as beamBodies.
        static readonly AccessTools.FieldRef<DetPhysics, bool[]> reflected = AccessTools.FieldRefAccess<DetPhysics, bool[]>("beamIsReflected");
        static readonly AccessTools.FieldRef<DetPhysics, Fix[]> reflDist = AccessTools.FieldRefAccess<DetPhysics, Fix[]>("beamReflectionDistance");
        static readonly AccessTools.FieldRef<DetPhysics, FixTransform[]> hitRRs = AccessTools.FieldRefAccess<DetPhysics, FixTransform[]>("beamRaycastHitRRs");

        static bool Prefix(DetPhysics __instance, int ind)
        {
            if (!AquaWater.Active)
            {
                return true;
            }
            // A beam above the water surface is the stock trace.
            ref DetPhysics.BeamBody beam = ref __instance.beamBodies[ind];
            if (beam.position.y >= AquaWater.Surface)
            {
                return true;
            }
            Fix reach = AquaBeam.Reach(beam.timePassed);
            RaycastInformation first = __instance.RaycastToClosest(beam.position, beam.direction, reach, __instance.beamHitMask);
            // Stops at the first hit if it lies nearer than the reach, and otherwise runs out to
            // the reach.
            Fix dist = first && first.nearDist < reach ? first.nearDist : reach;
            // Clears the reflection flag and distance for this index.
            reflected(__instance)[ind] = false;
            reflDist(__instance)[ind] = Fix.Zero;
            // A hit transform is recorded only for a hit inside the reach; otherwise it is null.
            hitRRs(__instance)[ind] = first && first.nearDist < reach ? first.pp.fixTrans : null;
            beam.distance = dist;
            // Skips the stock trace for this beam.
            return false;
        }
    }

    // Drag, buoyancy and vent lift on loose bodies; their gravity scale is
    // stashed before the step and put back after it.
    [HarmonyPatch(typeof(DetPhysics), "Simulate")]
    static class Patch_DetPhysics_Simulate_Aqua
    {
        internal static int DebugLastWet;
        internal static int DebugEntries;
        internal static int DebugHeavyWet;
        internal static int DebugHeavyVent;

        /// <summary>
        /// List is 1 for circles, 2 for boxes and 3 for rounded rects; Id is the physics parent's
        /// instance id; Gravity is the scale before soaking.
        /// </summary>
        struct Wet { public int List; public int Id; public Fix Gravity; }

        static readonly List<Wet> wet = new List<Wet>();
        // Which bodies stand out of the water this tick, and which stood out
        // the one before.
        static HashSet<int> dryNow = new HashSet<int>();
        static HashSet<int> dryLast = new HashSet<int>();
        /// <summary>
        /// Layer indices, looked up on first use; -1 means not yet looked up.
        /// </summary>
        static int wall = -1;
        static int player = -1;

        static void Prefix(DetPhysics __instance)
        {
            // Cleared even when inactive, so the Finalizer never restores entries from an earlier
            // step.
            wet.Clear();
            // While time is stopped nothing is soaked and the dry sets are not swapped, so entry
            // detection resumes from the last running tick.
            if (!AquaWater.Active || GameTime.IsTimeStopped())
            {
                return;
            }

            // Swaps instead of allocating: this tick's set becomes last tick's, and the older set
            // is reused once it is emptied.
            HashSet<int> swap = dryLast;
            dryLast = dryNow;
            dryNow = swap;
            dryNow.Clear();

            if (wall < 0)
            {
                wall = LayerMask.NameToLayer("wall");
                player = LayerMask.NameToLayer("Player");
            }

            PhysicsBodyList<Circle> circles = __instance.circles;
            for (int i = 0; i < circles.Length; i++)
            {
                Soak(1, circles.physicsParents[i], ref circles.physicsBodies[i], circles.colliders[i].center);
            }
            PhysicsBodyList<Box> boxes = __instance.boxes;
            for (int i = 0; i < boxes.Length; i++)
            {
                Soak(2, boxes.physicsParents[i], ref boxes.physicsBodies[i], boxes.colliders[i].center);
            }
            PhysicsBodyList<RoundedRect> rounded = __instance.roundedRects;
            // Boulders: only a loose one whose parent is among the rounded
            // rects, so the body this writes back is the one Simulate integrates.
            var boulders = AquaHeavy.Boulders;
            // Runs backwards so that RemoveAt does not skip the next boulder.
            for (int i = boulders.Count - 1; i >= 0; i--)
            {
                Boulder b = boulders[i];
                if (b == null || b.IsDestroyed || b.hitbox == null || b.hitbox.IsDestroyed)
                {
                    boulders.RemoveAt(i);
                    continue;
                }
                // Held or not yet dropped boulders are skipped but stay in the list for later
                // ticks.
                if (!b.isActiveAndEnabled || b.body == null || b.body.IsBeingHeld() || !b.HasBeenDropped())
                {
                    continue;
                }
                int pid = b.hitbox.GetPhysicsParent().instanceId;
                if (!rounded.ContainsParent(pid))
                {
                    continue;
                }
                int j = rounded.ColliderIndex(pid);
                Soak(3, rounded.physicsParents[j], ref rounded.physicsBodies[j], rounded.colliders[j].box.center);
            }
            DebugLastWet = wet.Count;
        }

        static void Soak(int list, PhysicsParent pp, ref PhysicsBody body, Vec2 center)
        {
            // Skips immovable bodies (inverseMass at or below zero), composites and inactive
            // parents.
            if (body.inverseMass <= Fix.Zero || body.IsComposite() || !DetPhysics.IsActive(pp))
            {
                return;
            }
            if (pp.fixTrans == null)
            {
                return;
            }
            int layer = pp.fixTrans.gameObject.layer;
            // Heavy means a boulder, or a rock ball on the player layer; other bodies on the wall
            // or player layers are left alone.
            bool heavy = list == 3 || (layer == player && AquaHeavy.IsRockBall(pp));
            if (!heavy)
            {
                if (layer == wall || layer == player)
                {
                    return;
                }
            }

            // A centre at or above the surface counts as dry, and is recorded for the next tick's
            // entry check.
            if (center.y >= AquaWater.Surface)
            {
                dryNow.Add(pp.instanceId);
                return;
            }
            if (KrakenSim.FreshThrow(pp.instanceId))
            {
                return;
            }

            // Recorded before gravityScale changes, so the Finalizer puts back the value from
            // before soaking.
            wet.Add(new Wet { List = list, Id = pp.instanceId, Gravity = body.gravityScale });

            // An entry hit, taken once on the first wet tick.  Items lose part
            // of their motion; heavy bodies only their sideways share.
            if (dryLast.Contains(pp.instanceId))
            {
                // Applies only to a body that was dry last tick and is wet now; on a map's first
                // running tick dryLast is empty, so there is no entry hit.
                body.velocity = heavy ? new Vec2(body.velocity.x * AquaTuning.HeavyEntry, body.velocity.y)
                    : body.velocity * AquaTuning.WaterEntry;
                body.angularVelocity *= (Fix)0.5;
                DebugEntries++;
            }
            // Heavy bodies: damped across, damped rising, capped sinking.
            // Items: a drag that grows with speed.
            if (heavy)
            {
                // Upward speed is scaled by HeavyUp, while sinking is clamped at HeavySink; with
                // HeavySink 4, a speed of -6 becomes -4 and -2 stays -2.
                Fix hUp = body.velocity.y > Fix.Zero ? body.velocity.y * AquaTuning.HeavyUp
                    : Fix.Max(body.velocity.y, -AquaTuning.HeavySink);
                body.velocity = new Vec2(body.velocity.x * AquaTuning.HeavyAcross, hUp);
            }
            else
            {
                // Drag grows with squared speed up to MaxWaterDrag; with ItemDrag 0.98 and
                // WaterDrag 0.01, a speed of 3 gives a drag of 0.09 and a factor of 0.89, if the
                // cap is higher.
                Fix drag = Fix.Min(Vec2.SqrMagnitude(body.velocity) * AquaTuning.WaterDrag, AquaTuning.MaxWaterDrag);
                body.velocity = body.velocity * (AquaTuning.ItemDrag - drag);
            }
            body.angularVelocity *= AquaTuning.ItemDrag;
            // The scaled gravity lasts only for this Simulate step; the Finalizer puts back the
            // saved scale.
            body.gravityScale = body.gravityScale * (heavy ? AquaTuning.HeavyGravity : AquaTuning.Gravity);
            if (heavy)
            {
                DebugHeavyWet++;
            }
            if (CityGate.Draining)
            {
                body.velocity += CityGate.Pull(center, CityGateTuning.PullItem);
            }
            if (AquaVents.Inside(center))
            {
                if (heavy)
                {
                    DebugHeavyVent++;
                }
                Fix vUp = heavy ? AquaTuning.VentHeavyRise : AquaTuning.VentItemRise;
                Fix vMax = heavy ? AquaTuning.VentHeavyMaxRise : AquaTuning.VentMaxRise;
                // The sideways push is VentItemSpread times SpreadDir, which gives plus or minus
                // one away from the column centre; rise is capped at the matching maximum.
                body.velocity = new Vec2(
                    body.velocity.x + AquaTuning.VentItemSpread * (Fix)AquaVents.SpreadDir(center, pp.instanceId),
                    Fix.Min(body.velocity.y + vUp, vMax));
            }
        }

        // Put the stashed gravity back even when the step throws.
        static Exception Finalizer(DetPhysics __instance, Exception __exception)
        {
            // Each body is found again by parent id, because a Wet record keeps no index; one no
            // longer in its list gets -1 and is skipped.
            foreach (Wet s in wet)
            {
                if (s.List == 1)
                {
                    Restore(__instance.circles.ContainsParent(s.Id) ? __instance.circles.ColliderIndex(s.Id) : -1, __instance.circles.physicsBodies, s);
                }
                else if (s.List == 2)
                {
                    Restore(__instance.boxes.ContainsParent(s.Id) ? __instance.boxes.ColliderIndex(s.Id) : -1, __instance.boxes.physicsBodies, s);
                }
                else
                {
                    Restore(__instance.roundedRects.ContainsParent(s.Id) ? __instance.roundedRects.ColliderIndex(s.Id) : -1, __instance.roundedRects.physicsBodies, s);
                }
            }
            // Emptied so a later Finalizer cannot restore these entries twice.
            wet.Clear();
            return __exception;
        }

        static void Restore(int index, PhysicsBody[] bodies, Wet s)
        {
            // Guards against a missing array or an index outside it.
            if (index < 0 || bodies == null || index >= bodies.Length)
            {
                return;
            }
            bodies[index].gravityScale = s.Gravity;
        }
    }

    // Moves the water surface before each tick, when a gate holds it or a tide runs.
    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    static class Patch_Updater_Tick_Aqua
    {
        static void Prefix()
        {
            if (!AquaWater.Active)
            {
                return;
            }
            // A gate that holds the surface takes precedence over any tide.
            if (CityGate.HoldsSurface)
            {
                AquaMaps.SetSurface(CityGate.Surface);
                AquaBuilder.MoveWaterBox(CityGate.Surface);
                return;
            }
            if (!AquaTide.Active)
            {
                return;
            }
            // The surface comes from simulation time since the level loaded, so it follows the
            // simulation clock rather than frame time.
            Fix surface = AquaTide.SurfaceAt(Updater.SimTimeSinceLevelLoaded);
            // The display matches the physics: both read the same surface the tick is about to run.
            AquaMaps.SetSurface(surface);
            AquaBuilder.MoveWaterBox(surface);
        }
    }
}
