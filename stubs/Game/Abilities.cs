// Stand-in for the game: abilities, projectiles and pickups; not the real game, a plain replacement that lets the mod run.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public interface IAbilityComponent
{
    void ExitAbility(AbilityExitInfo info);
}

public struct AbilityExitInfo
{
    public bool isDead;
    public int killerId;
    public Vec2 position;
    public CauseOfDeath causeOfDeath;
}

public class AbilityMonoBehaviour : MonoUpdatable
{
    protected SlimeController slime;
    protected Player player;
    protected PlayerBody body;
    protected PlayerPhysics physics;

    internal void SetOwner(SlimeController s, Player p)
    {
        slime = s;
        player = p;
        body = s.body;
        physics = s.playerPhysics;
    }

    public virtual void OnEnterAbility() { }

    protected Vec2 Aim()
    {
        Vec2 input = player.InputVector();
        return input == Vec2.zero ? Vec2.right : Vec2.NormalizedSafe(input);
    }

}

public class BeamEffect : MonoBehaviour
{
    public SpriteRenderer white, yellow, orange, red, additiveGlow;
    public ParticleSystem particleFlareTOP, particleFlareBOT;
}

public class BeamObject : MonoBehaviour
{
    public BeamEffect beamEffect;
    public int beamId;
    public Fix baseWidth01 = (Fix)0.5;

    public void SetDimensions(Vec2 basePos, Vec2 direction, Fix distance, Fix width, Fix age, AnimationCurveFixed scaleAnim)
    {
        transform.position = (Vector3)(basePos + direction * distance * (Fix)0.5);
        transform.rotation = Quaternion.AngleAxis(Mathf.Atan2((float)direction.y, (float)direction.x) * Mathf.Rad2Deg, Vector3.forward);
        transform.localScale = new Vector3((float)distance, (float)(width * baseWidth01 * scaleAnim.Evaluate(age) * (Fix)2L), 1f);
    }
}

public class BeamHitAnim : MonoBehaviour { }

public class Beam : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix beamOffset = (Fix)0.5;
    public Fix duration = (Fix)3L;
    public Fix beamWidth = Fix.One;
    public AnimationCurveFixed scaleAnim = new AnimationCurveFixed();
    private Vec2 staffDir;
    private DetPhysics.BeamColors playerBeamColor;
    private Fix timeSinceBeamStart;
    private StickyRoundedRectangle currentGround;
    private int beamIndex = -1;
    private SpriteRenderer preGlowRen;
    private SpriteRenderer preGlowRen_refl;
    BeamObject beamObject;
    bool firing;

    public override void OnEnterAbility()
    {
        staffDir = Aim();
        timeSinceBeamStart = Fix.Zero;
        currentGround = physics.getAttachedGround();
        if (preGlowRen == null)
        {
            preGlowRen = new GameObject("preGlow").AddComponent<SpriteRenderer>();
            preGlowRen_refl = new GameObject("preGlow_refl").AddComponent<SpriteRenderer>();
            preGlowRen.transform.SetParent(transform, false);
            preGlowRen_refl.transform.SetParent(transform, false);
            var beamGo = new GameObject("BeamObject");
            beamGo.transform.SetParent(transform, false);
            var fx = beamGo.AddComponent<BeamEffect>();
            fx.white = beamGo.AddComponent<SpriteRenderer>();
            beamObject = beamGo.AddComponent<BeamObject>();
            beamObject.beamEffect = fx;
            beamObject.beamId = HierarchyNumber;
        }
        preGlowRen_refl.gameObject.SetActive(true);
        firing = true;
    }

    Vec2 FirePos() => body.position;

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!firing) return;
        if (timeSinceBeamStart >= duration) Stop();
        else UpdateBeam(simDeltaTime);
    }

    public void UpdateBeam(Fix simDeltaTime)
    {
        beamIndex = DetPhysics.Get().AddBeamBody(new DetPhysics.BeamBody
        {
            position = FirePos() + staffDir * beamOffset,
            direction = staffDir,
            scale = body.fixtrans.Scale,
            colors = playerBeamColor,
            timePassed = timeSinceBeamStart,
            id = HierarchyNumber,
            ownerId = player.Id,
            ground = currentGround,
        });
        timeSinceBeamStart = timeSinceBeamStart + simDeltaTime;
    }

    void Update()
    {
        if (!firing) return;
        UpdateGlowEffects();
        DetPhysics det = DetPhysics.Get();
        if (beamIndex >= 0 && beamIndex < det.beamBodies.Length)
            beamObject.SetDimensions(det.beamBodies[beamIndex].position, staffDir, det.beamBodies[beamIndex].distance, beamWidth, timeSinceBeamStart, scaleAnim);
    }

    void UpdateGlowEffects()
    {
        Vec2 from = FirePos() + staffDir * beamOffset;
        UpdateGlowEffect(preGlowRen, (Vector2)from, (Vector2)staffDir, 2f);
        UpdateGlowEffect(preGlowRen_refl, new Vector2((float)from.x, 2f * (float)Constants.WATER_HEIGHT - (float)from.y), new Vector2((float)staffDir.x, -(float)staffDir.y), 2f);
    }

    void UpdateGlowEffect(SpriteRenderer ren, Vector2 start, Vector2 dir, float length)
    {
        ren.transform.position = start + dir * (length / 2f);
        ren.transform.rotation = Quaternion.AngleAxis(Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg, Vector3.forward);
        ren.transform.localScale = new Vector3(length, 1f, 1f);
    }

    void Stop()
    {
        firing = false;
        beamIndex = -1;
    }

    public void ExitAbility(AbilityExitInfo info)
    {
        Stop();
        gameObject.SetActive(false);
    }
}

public class Explosion : MonoUpdatable
{
    public int PlayerOwnerId;
    public Fix radius = (Fix)3L;
    public Fix lifetime = (Fix)0.3;
    Fix age;

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (age == Fix.Zero)
        {
            AudioManager.Get()?.Play("explosion");
            Vec2 at = GetComponent<FixTransform>().position;
            IPhysicsCollider geom = GetComponent<IPhysicsCollider>();
            Fix r = radius * (geom != null ? geom.Scale : Fix.One);
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (!p.IsAlive || Vec2.SqrMagnitude(p.Position - at) > r * r) continue;
                SlimeController s = p.positionSetterThisFrame;
                if (s != null) s.GetPlayerCollision().killPlayer(PlayerOwnerId, true, true, CauseOfDeath.Exploded);
            }
        }
        age = age + simDeltaTime;
        if (age >= lifetime) Updater.DestroyFix(gameObject);
    }

    public static Explosion Create(Vec2 at, int owner, Transform parent = null)
    {
        var go = new GameObject("Explosion") { layer = LayerMask.NameToLayer("Explosion") };
        go.transform.SetParent(parent, false);
        go.AddComponent<FixTransform>().position = at;
        Explosion e = go.AddComponent<Explosion>();
        go.AddComponent<DPhysicsBox>().SetExtents(new Vec2(e.radius, e.radius));
        e.PlayerOwnerId = owner;
        return e;
    }
}

public class Missile : MonoUpdatable
{
    public SpriteAnimator flameAnimator;
    public Fix acceleration = (Fix)20L;
    private BoplBody body;
    private ParticleSystem particleSmoke;
    int owner;

    public static Missile Fire(Vec2 at, Vec2 velocity, int ownerId)
    {
        var go = new GameObject("Missile") { layer = LayerMask.NameToLayer("Projectile") };
        go.SetActive(false);
        go.AddComponent<FixTransform>().position = at;
        var body = go.AddComponent<BoplBody>();
        go.AddComponent<DPhysicsCircle>().radius = (Fix)0.4;
        var m = go.AddComponent<Missile>();
        m.body = body;
        m.owner = ownerId;
        m.particleSmoke = go.AddComponent<ParticleSystem>();
        var flame = new GameObject("Flame");
        flame.transform.SetParent(go.transform, false);
        m.flameAnimator = flame.AddComponent<SpriteAnimator>();
        go.SetActive(true);
        body.velocity = velocity;
        return m;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!body.HasBeenInitialized) return;
        body.velocity = body.velocity + Vec2.NormalizedSafe(body.velocity) * acceleration * simDeltaTime;
        if (body.position.y < SceneBounds.waterHeight) Updater.DestroyFix(gameObject);
    }

    void Update()
    {
        if (particleSmoke != null) particleSmoke.transform.position = transform.position;
    }

    public void OnCollide(CollisionInformation collision)
    {
        Explosion.Create(body.position, owner);
        Updater.DestroyFix(gameObject);
    }
}

public class RocketEngine : MonoUpdatable
{
    public Fix thrust = (Fix)30L;
    public Fix burnTime = (Fix)2L;
    private bool inStoppingAnimation;
    StickyRoundedRectangle platform;
    Vec2 offset;
    Fix age;

    public void RocketEngineInit(StickyRoundedRectangle srr, Vec2 position, Vec2 direction)
    {
        platform = srr;
        offset = position - srr.GetComponent<FixTransform>().position;
        GetComponent<FixTransform>().position = position;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        age = age + simDeltaTime;
        if (platform == null || platform.IsDestroyed) { inStoppingAnimation = true; return; }
        Vec2 at = platform.GetComponent<FixTransform>().position + offset;
        GetComponent<FixTransform>().position = at;
        transform.position = (Vector3)at;
        if (age >= burnTime)
        {
            if (!inStoppingAnimation) AudioManager.Get()?.Play("endEngine");
            inStoppingAnimation = true;
            if (age >= burnTime + (Fix)0.5) Updater.DestroyFix(gameObject);
            return;
        }
        BoplBody b = platform.GetComponent<BoplBody>();
        if (b != null) b.velocity = b.velocity + Vec2.up * thrust * simDeltaTime;
    }
}

public class BlackHole : MonoUpdatable
{
    public SpriteRenderer spriteRen;
    public DPhysicsCircle dCircle;
    public Fix mass = Fix.One;

    public override void Init()
    {
        dCircle = GetComponent<DPhysicsCircle>();
        spriteRen = GetComponent<SpriteRenderer>() ?? gameObject.AddComponent<SpriteRenderer>();
        spriteRen.sortingLayerName = "effect";
    }

    public static BlackHole Create(Vec2 at)
    {
        var go = new GameObject("BlackHole") { layer = LayerMask.NameToLayer("spell") };
        go.SetActive(false);
        go.AddComponent<FixTransform>().position = at;
        go.AddComponent<DPhysicsCircle>().radius = Fix.One;
        var bh = go.AddComponent<BlackHole>();
        go.SetActive(true);
        bh.Init();
        return bh;
    }

    public Fix GetMass() => mass;

    public void Grow(Fix amount, Fix delay)
    {
        mass = mass + amount;
        dCircle.radius = Fix.Sqrt(mass);
    }

    public void OnCollide(CollisionInformation collision)
    {
        FixTransform ft = collision.colliderPP.fixTrans;
        if (ft == null || ft.gameObject.layer == LayerMask.NameToLayer("wall")) return;
        Grow(collision.colliderPP.monobehaviourCollider != null ? collision.colliderPP.monobehaviourCollider.inverseMass : Fix.One, Fix.Zero);
        Updater.DestroyFix(ft.gameObject);
    }
}

public class MeteorSmash : AbilityMonoBehaviour
{
    public LayerMask raycastMask = (LayerMask)(1 << LayerMask.NameToLayer("wall") | 1 << LayerMask.NameToLayer("Water"));
    public Fix smashSpeed = (Fix)60L;
    bool smashing;
    Fix floor;

    public override void OnEnterAbility() => Dash();

    public void Dash()
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(body.position, new Vec2(Fix.Zero, -Fix.One), (Fix)100L, raycastMask);
        physics.UnGround(false, false);
        body.selfImposedVelocity = new Vec2(Fix.Zero, -smashSpeed);
        smashing = hit;
        floor = hit.nearPos.y;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!smashing) return;
        if (physics.IsGrounded())
        {
            smashing = false;
            Explosion.Create(body.position, player.Id);
        }
        else if (body.position.y < Fix.Max(floor, SceneBounds.waterHeight)) smashing = false;
    }
}

public class Dash : AbilityMonoBehaviour
{
    public Fix dashSpeed = (Fix)40L;
    public Fix dashTime = (Fix)0.2;
    Fix left;

    public override void OnEnterAbility() => performDash();

    void performDash()
    {
        physics.UnGround(false, false);
        body.selfImposedVelocity = Aim() * dashSpeed;
        left = dashTime;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (left <= Fix.Zero) return;
        left = left - simDeltaTime;
        if (left <= Fix.Zero || body.position.y < SceneBounds.waterHeight) body.selfImposedVelocity = body.selfImposedVelocity * (Fix)0.3;
    }
}

public class QuantumTunnel : AbilityMonoBehaviour, IAbilityComponent
{
    public Fix tunnelTime = (Fix)0.5;
    public Fix distance = (Fix)8L;
    Fix left;
    Vec2 dir;

    public override void OnEnterAbility()
    {
        dir = Aim();
        left = tunnelTime;
        slime.gameObject.SetActive(false);
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (left <= Fix.Zero) return;
        left = left - simDeltaTime;
        if (left > Fix.Zero) return;
        slime.gameObject.SetActive(true);
        body.position = determinePlayerReleasePosition();
    }

    public void ExitAbility(AbilityExitInfo info)
    {
        left = Fix.Zero;
        slime.gameObject.SetActive(true);
        body.position = info.position;
    }

    Vec2 determinePlayerReleasePosition()
    {
        Vec2 to = body.position + dir * distance;
        return new Vec2(to.x, Fix.Max(to.y, SceneBounds.waterHeight + Fix.One));
    }
}

public class Boulder : MonoUpdatable
{
    public DPhysicsRoundedRect hitbox;
    public BoplBody body;
    bool dropped;

    public static Boulder Create(Vec2 at, Transform parent)
    {
        StickyRoundedRectangle srr = LevelScenes.Platform("Boulder", parent, at, new Vec2((Fix)0.5, (Fix)0.5), false);
        srr.gameObject.tag = "boulder";
        var b = srr.gameObject.AddComponent<Boulder>();
        b.hitbox = srr.GetComponent<DPhysicsRoundedRect>();
        b.body = srr.GetComponent<BoplBody>();
        return b;
    }

    public bool HasBeenDropped() => dropped;

    public void Drop()
    {
        dropped = true;
        body.gravityScale = Fix.One;
    }
}

public class BounceBall : MonoUpdatable
{
    public void OnCollide(CollisionInformation collision)
    {
        AudioManager.Get()?.Play("rockBounce");
    }
}

public class ScaleChanger : MonoBehaviour
{
    public Fix multiplier = (Fix)0.2;
}

// The three ray guns share their range, mask and firing; each declares its own Shoot.
public abstract class RayGun : AbilityMonoBehaviour
{
    public ParticleSystem rayParticle;
    protected Fix maxDistance = (Fix)30L;
    protected LayerMask collisionMask = (LayerMask)(1 << LayerMask.NameToLayer("wall") | 1 << LayerMask.NameToLayer("item") | 1 << LayerMask.NameToLayer("Water"));

    public override void OnEnterAbility()
    {
        bool fired = false;
        Shoot(body.position, Aim(), ref fired, false);
    }

    public abstract void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, bool alreadyHitWater);

    // A first hit on water sends the shot on, mirrored off the surface.
    protected bool OffWater(RaycastInformation hit, Vec2 directionFIX, ref bool hasFired, bool alreadyHitWater)
    {
        if (hit.layer != LayerMask.NameToLayer("Water") || alreadyHitWater) return false;
        Shoot(hit.nearPos, new Vec2(directionFIX.x, -directionFIX.y), ref hasFired, true);
        return true;
    }
}

public class ShootScaleChange : RayGun
{
    public ScaleChanger ScaleChangerPrefab;

    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, bool alreadyHitWater)
    {
        hasFired = true;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firepointFIX, directionFIX, maxDistance, collisionMask);
        if (!hit) { spawnRayCastEffect((Vector2)firepointFIX, (Vector2)directionFIX, (float)maxDistance, false, false); return; }
        if (OffWater(hit, directionFIX, ref hasFired, alreadyHitWater)) return;
        ApplyScaleChange(hit, firepointFIX, directionFIX);
    }

    void ApplyScaleChange(RaycastInformation hit, Vec2 firepoint, Vec2 direction)
    {
        spawnRayCastEffect((Vector2)firepoint, (Vector2)direction, (float)hit.nearDist, true, false);
        IPhysicsCollider col = hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<IPhysicsCollider>() : null;
        if (col == null) return;
        Fix m = ScaleChangerPrefab != null ? ScaleChangerPrefab.multiplier : (Fix)0.2;
        col.Scale = Fix.Max(col.Scale * (Fix.One - m), (Fix)0.2);
        AudioManager.Get()?.Play(m > Fix.Zero ? "shrink" : "grow");
    }

    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float length, bool didHit, bool reflected)
    {
        if (rayParticle != null) rayParticle.transform.position = start + dir * length;
    }
}

public class ShootDuplicator : RayGun
{
    private LayerMask collisionMaskNoWater = (LayerMask)(1 << LayerMask.NameToLayer("wall") | 1 << LayerMask.NameToLayer("item"));

    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, bool alreadyHitWater)
    {
        hasFired = true;
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask);
        if (!hit) return;
        if (OffWater(hit, directionFIX, ref hasFired, alreadyHitWater)) return;
        ApplyDuplicationEffect(hit, directionFIX, false);
    }

    void ApplyDuplicationEffect(RaycastInformation hit, Vec2 dir, bool forceSingleClone)
    {
        if (hit.pp.fixTrans == null) return;
        GameObject src = hit.pp.fixTrans.gameObject;
        DuplicateObject(hit.pp.fixTrans.position + dir * (Fix)2L, src, HierarchyNumber + 1, false, -1);
        AudioManager.Get()?.PlayWithRandomPitchVariation("fireDuplicatorOnPlatform", 0.2f);
    }

    public static GameObject DuplicateObject(Vec2 position, GameObject original, int hierarchyNumber, bool keepVelocity, int owner)
    {
        if (original == null) return null;
        GameObject copy = Object.Instantiate(original, original.transform.parent);
        int sub = 0;
        foreach (MonoUpdatable u in copy.GetComponentsInChildren<MonoUpdatable>(true)) u.HierarchyNumber = hierarchyNumber + sub++;
        FixTransform ft = copy.GetComponent<FixTransform>();
        if (ft != null) ft.position = position;
        copy.transform.position = (Vector3)position;
        return copy;
    }
}

public class ShootQuantum : RayGun
{
    public override void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, bool alreadyHitWater)
    {
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(firepointFIX, directionFIX, maxDistance, collisionMask);
        if (!hit) { hasFired = true; return; }
        if (OffWater(hit, directionFIX, ref hasFired, alreadyHitWater)) return;
        BlinkObject(hit, firepointFIX, directionFIX, hit.normal, ref hasFired);
    }

    void BlinkObject(RaycastInformation hit, Vec2 firepoint, Vec2 direction, Vec2 normal, ref bool hasFired)
    {
        spawnRayCastEffect((Vector2)firepoint, (Vector2)direction, (float)hit.nearDist, true, normal, false);
        if (hit.pp.fixTrans != null && hit.pp.fixTrans.gameObject.layer != LayerMask.NameToLayer("wall"))
            Updater.DestroyFix(hit.pp.fixTrans.gameObject);
        hasFired = true;
    }

    public void spawnRayCastEffect(Vector2 start, Vector2 dir, float length, bool didHit, Vec2 normal, bool reflected)
    {
        if (rayParticle != null) rayParticle.transform.position = start + dir * length;
    }
}

public class MagnetGun : AbilityMonoBehaviour
{
    private PlayerInfo playerInfo;
    BoplBody held;

    public override void OnEnterAbility()
    {
        playerInfo = new PlayerInfo { playerId = player.Id };
        RaycastInformation hit = DetPhysics.Get().RaycastToClosest(body.position, Aim(), (Fix)20L, (LayerMask)(1 << LayerMask.NameToLayer("item") | 1 << LayerMask.NameToLayer("wall")));
        held = hit && hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<BoplBody>() : null;
        if (held != null) held.Hold(2L, this, true);
    }

    public void OnItemWasStolen() => held = null;

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (held == null || held.IsDestroyed) return;
        if (held.magnetGunHolder != this) { held = null; return; }
        held.Hold(2L, this, false);
        held.position = body.position + Aim() * (Fix)3L;
    }
}

public class Arrow : MonoUpdatable
{
    private bool hasLanded;

    public void OnCollide(CollisionInformation collision)
    {
        hasLanded = true;
        BoplBody b = GetComponent<BoplBody>();
        if (b != null) b.velocity = Vec2.zero;
    }
}

public class SpriteAnimator : MonoBehaviour { }

public class WaterWaves : MonoBehaviour { }

public class PlatformSlimeTrailCamera : MonoBehaviour { }

public class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
}

public class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public NamedSpriteList abilityIcons = new NamedSpriteList();

    void Awake() => instance = this;
}

public class ThrowItem2 : AbilityMonoBehaviour
{
    public GameObject ItemPrefab;
}

public class GrenadeExplode : MonoBehaviour
{
    public Explosion explosion;
}

public static class RandomAbility
{
    public static NamedSprite GetRandomAbilityPrefab(NamedSpriteList abilityIcons, NamedSpriteList abilityIcons_demo)
    {
        NamedSpriteList list = abilityIcons != null && abilityIcons.sprites.Count > 0 ? abilityIcons : abilityIcons_demo;
        return list.sprites[Updater.RandomInt(list.sprites.Count)];
    }
}

public class DynamicAbilityPickup : MonoUpdatable
{
    public NamedSpriteList abilityIcons;
    public NamedSpriteList abilityIcons_demo;
    public GameObject ability;

    public void InitPickup(GameObject abilityPrefab, Sprite icon, Vec2 velocity)
    {
        ability = abilityPrefab;
        SpriteRenderer sr = GetComponent<SpriteRenderer>() ?? gameObject.AddComponent<SpriteRenderer>();
        sr.sprite = icon;
        BoplBody b = GetComponent<BoplBody>();
        if (b != null) b.velocity = velocity;
    }
}

public class RevivePositionIndicator : MonoUpdatable
{
    public override void UpdateSim(Fix simDeltaTime)
    {
        FixTransform ft = GetComponent<FixTransform>();
        if (ft != null && ft.position.y < SceneBounds.waterHeight) ft.position = new Vec2(ft.position.x, SceneBounds.waterHeight);
    }
}

public class SceneBoundArrowController : MonoBehaviour
{
    public int playersOutside;

    void Update()
    {
        playersOutside = 0;
        foreach (Player p in PlayerHandler.Get().PlayerList())
            if (p.IsAlive && p.Position.y < SceneBounds.waterHeight) playersOutside++;
    }
}

public class MachoThrow2 : AbilityMonoBehaviour
{
    public Color[] boulderSmokeColors = { Color.white, Color.white, Color.white, Color.white };
    private SpriteRenderer boulderDummy;

    public override void OnEnterAbility()
    {
        if (boulderDummy == null)
        {
            boulderDummy = new GameObject("BoulderDummy").AddComponent<SpriteRenderer>();
            boulderDummy.sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 32f);
            boulderDummy.transform.SetParent(transform, false);
        }
        if (physics.IsGrounded()) shrinkPlatform();
        Boulder b = Boulder.Create(body.position + Vec2.up * (Fix)2L, null);
        b.Drop();
        b.body.velocity = Aim() * (Fix)15L;
    }

    void shrinkPlatform()
    {
        StickyRoundedRectangle g = physics.getAttachedGround();
        IPhysicsCollider col = g != null ? g.GetComponent<IPhysicsCollider>() : null;
        if (col != null) col.Scale = Fix.Max(col.Scale * (Fix)0.9, (Fix)0.3);
    }
}
