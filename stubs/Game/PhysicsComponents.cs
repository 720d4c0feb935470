// Stand-in for the game's physics components: not the real game, a plain replacement that lets the mod run.
using System;
using BoplFixedMath;
using UnityEngine;

public class MonoUpdatable : MonoBehaviour
{
    public int HierarchyNumber;
    public bool IsDestroyed;

    protected virtual void Awake() { IsDestroyed = false; }
    protected virtual void OnDestroy() { IsDestroyed = true; }
    public virtual void Init() { }
    public virtual void UpdateSim(Fix simDeltaTime) { }
}

public class FixTransform : MonoBehaviour
{
    private Vec2 _position;
    private Fix _rotation;
    private Vec2 _up = Vec2.up;
    private Vec2 _right = Vec2.right;
    public Fix Scale = Fix.One;
    public bool IsDestroyed;
    internal PhysicsParent physics;

    public Vec2 position
    {
        get => _position;
        set
        {
            _position = value;
            if (physics != null) DetPhysics.Get().SetPosition(physics, value);
            SyncEngine();
        }
    }

    public Fix rotation
    {
        get => _rotation;
        set
        {
            SetRotation(value);
            if (physics != null) DetPhysics.Get().SetRotation(physics, value);
        }
    }

    public Vec2 up => _up;
    public Vec2 right => _right;

    internal void SetFromBody(Vec2 pos, Fix rot)
    {
        _position = pos;
        if (rot != _rotation) SetRotation(rot);
        SyncEngine();
    }

    void SetRotation(Fix rot)
    {
        _rotation = rot;
        _right = new Vec2(rot);
        _up = new Vec2(-_right.y, _right.x);
        SyncEngine();
    }

    void SyncEngine()
    {
        transform.SetPositionAndRotation(new Vector3((float)_position.x, (float)_position.y, transform.position.z),
            Quaternion.AngleAxis((float)_rotation * Mathf.Rad2Deg, Vector3.forward));
    }

    void OnDestroy() { IsDestroyed = true; }

    public static T InstantiateFixed<T>(T original, Vec2 position) where T : Component
    {
        T copy = UnityEngine.Object.Instantiate(original);
        FixTransform ft = copy.GetComponent<FixTransform>();
        if (ft != null) ft.position = position;
        else copy.transform.position = (Vector2)position;
        return copy;
    }
}

public class BoplBody : MonoUpdatable
{
    private Fix mass = Fix.One;
    public Fix momentOfInertia = Fix.One;
    public MagnetGun magnetGunHolder;
    private Fix startGravityScale = Fix.One;
    private Vec2 startVelocity;
    private Fix startAngularVelocity;
    private long heldUntil = -1;

    PhysicsCollider Collider => GetComponent<PhysicsCollider>();
    FixTransform Ft => GetComponent<FixTransform>();
    PhysicsBody Body => DetPhysics.Get().BodyOf(Collider.GetPhysicsParent());
    void Edit(PhysicsBodyEdit edit) { if (HasBeenInitialized) DetPhysics.Get().Edit(Collider.GetPhysicsParent(), edit); }

    public bool HasBeenInitialized => Collider != null && Collider.initHasBeenCalled;

    public Vec2 position
    {
        get => Ft.position;
        set => Ft.position = value;
    }

    public Fix rotation
    {
        get => Ft.rotation;
        set => Ft.rotation = value;
    }

    public Vec2 up
    {
        get => Ft.up;
        set => rotation = (Fix)Math.Atan2(-(double)value.x, (double)value.y);
    }

    public Vec2 velocity
    {
        get => HasBeenInitialized ? Body.velocity : startVelocity;
        set
        {
            startVelocity = value;
            Edit((ref PhysicsBody b) => b.velocity = value);
        }
    }

    public Fix angularVelocity
    {
        get => HasBeenInitialized ? Body.angularVelocity : startAngularVelocity;
        set
        {
            startAngularVelocity = value;
            Edit((ref PhysicsBody b) => b.angularVelocity = value);
        }
    }

    public Fix gravityScale
    {
        get => HasBeenInitialized ? Body.gravityScale : startGravityScale;
        set
        {
            startGravityScale = value;
            Edit((ref PhysicsBody b) => b.gravityScale = value);
        }
    }

    internal PhysicsBody MakeBody(Vec2 pos, Fix rot) => new PhysicsBody
    {
        position = pos, rotation = rot, velocity = startVelocity, angularVelocity = startAngularVelocity,
        inverseMass = mass > Fix.Zero ? Fix.One / mass : Fix.Zero,
        inverseMomentOfInertia = momentOfInertia > Fix.Zero ? Fix.One / momentOfInertia : Fix.Zero,
        gravityScale = startGravityScale,
    };

    public bool IsBeingHeld() => Updater.SimulationTicks <= heldUntil;

    // A held body is carried by its holder: the simulation leaves it where it is put. The hold lasts
    // the given number of simulation ticks, so a holder renews it each tick.
    public void Hold(long ticks, MagnetGun holder, bool stopMotion)
    {
        heldUntil = Updater.SimulationTicks + ticks;
        magnetGunHolder = holder;
        if (stopMotion) velocity = Vec2.zero;
    }

    public void Drop()
    {
        heldUntil = -1;
        magnetGunHolder = null;
    }
}

public interface IPhysicsCollider
{
    bool IsDestroyed { get; }
    Fix Scale { get; set; }
    Fix inverseMass { get; }
    PhysicsParent GetPhysicsParent();
}

// Shared base of the three collider shapes: registers the body in DetPhysics on Awake (or on Initialize when
// manuallyCallInit is set) and removes it on destroy.
public abstract class PhysicsCollider : MonoUpdatable, IPhysicsCollider
{
    public bool manuallyCallInit;
    public bool initHasBeenCalled;
    private Fix scale = Fix.One;
    private PhysicsParent pp;

    bool IPhysicsCollider.IsDestroyed => IsDestroyed;
    public Fix Scale { get => scale; set => scale = value; }
    public Fix inverseMass => initHasBeenCalled ? DetPhysics.Get().BodyOf(pp).inverseMass : Fix.Zero;
    public PhysicsParent GetPhysicsParent() => pp;

    protected override void Awake()
    {
        base.Awake();
        // A copy made by Instantiate carries the original's registration: it gets its own.
        initHasBeenCalled = false;
        pp = null;
        if (!manuallyCallInit) Initialize();
    }

    public void Initialize()
    {
        if (initHasBeenCalled) return;
        initHasBeenCalled = true;
        FixTransform ft = GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();
        pp = new PhysicsParent { fixTrans = ft, instanceId = GetInstanceID(), monobehaviourCollider = this };
        ft.physics = pp;
        BoplBody bb = GetComponent<BoplBody>();
        PhysicsBody body = bb != null ? bb.MakeBody(ft.position, ft.rotation)
            : new PhysicsBody { position = ft.position, rotation = ft.rotation };
        DetPhysics.Get().Add(pp, this, body);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (pp != null) DetPhysics.Get().Remove(pp);
    }

    internal abstract void Place(DetPhysics det, int index, ref PhysicsBody body);

    protected Box BoxAt(ref PhysicsBody body, Vec2 ext)
    {
        Fix hx = ext.x * scale, hy = ext.y * scale;
        return new Box
        {
            center = body.position,
            right = new Vec2(body.rotation) * hx,
            up = new Vec2(body.rotation + DetPhysics.HalfPi) * hy,
            inverseExtents = new Vec2(hx > Fix.Zero ? Fix.One / hx : Fix.MaxValue, hy > Fix.Zero ? Fix.One / hy : Fix.MaxValue),
            layer = gameObject.layer,
        };
    }
}

public class DPhysicsRoundedRect : PhysicsCollider
{
    private Vec2 extents = new Vec2(Fix.One, Fix.One);
    public Fix radius = (Fix)0.5;

    public void SetExtents(Vec2 halfExtents) { extents = halfExtents; }
    public Vec2 CalcExtents() => extents;
    public Fix PlatformArea(Fix halfWidth, Fix halfHeight, Fix r) =>
        (Fix)4 * halfWidth * halfHeight + (Fix)4 * r * (halfWidth + halfHeight) + Fix.Pi * r * r;
    public bool IsComposite() => initHasBeenCalled && DetPhysics.Get().BodyOf(GetPhysicsParent()).IsComposite();

    internal RoundedRect Shape(ref PhysicsBody body) => new RoundedRect { box = BoxAt(ref body, extents), radius = radius * Scale };
    internal override void Place(DetPhysics det, int index, ref PhysicsBody body) => det.roundedRects.colliders[index] = Shape(ref body);
}

public class DPhysicsBox : PhysicsCollider
{
    private Vec2 extents = new Vec2(Fix.One, Fix.One);

    public void SetExtents(Vec2 halfExtents) { extents = halfExtents; }
    internal override void Place(DetPhysics det, int index, ref PhysicsBody body) => det.boxes.colliders[index] = BoxAt(ref body, extents);
}

public class DPhysicsCircle : PhysicsCollider
{
    public Fix radius = (Fix)0.5;

    public Vec2 position => GetComponent<FixTransform>().position;

    internal override void Place(DetPhysics det, int index, ref PhysicsBody body) =>
        det.circles.colliders[index] = new Circle { center = body.position, radius = radius * Scale, layer = gameObject.layer };
}

public enum PlatformType { rectangle, cylinder }

public class StickyRoundedRectangle : MonoUpdatable
{
    public PlatformType platformType;

    // How far a round body of the given radius can move from `from` along `direction` (unit) before it
    // touches another active rounded rect; at most `distance`.
    public Fix maxMovementAllowed(Vec2 from, Vec2 direction, Fix distance, Fix radius)
    {
        PhysicsParent own = GetComponent<DPhysicsRoundedRect>()?.GetPhysicsParent();
        return DetPhysics.Get().CastAgainstRects(from, direction, distance, radius, own);
    }
}

// Holds a body at its home position: no gravity, a pull back home (speed) and damping (mu), for position and rotation.
// In sudden death the home sinks.
public class AnimateVelocity : MonoUpdatable
{
    public static readonly Fix SuddenDeathSink = (Fix)0.5;
    public Fix speed = (Fix)200;
    public Fix mu = (Fix)20;
    public Fix rotationSpeed = (Fix)200;
    public Fix rotationMu = (Fix)20;
    private Vec2 home;
    private Fix homeRotation;
    private BoplBody body;

    public Vec2 HomePosition => home;

    public override void Init()
    {
        body = GetComponent<BoplBody>();
        FixTransform ft = GetComponent<FixTransform>();
        if (ft != null) { home = ft.position; homeRotation = ft.rotation; }
        if (body != null) body.gravityScale = Fix.Zero;
    }

    protected override void Awake() { base.Awake(); Init(); }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (body == null || body.IsDestroyed || body.IsBeingHeld()) return;
        if (GameSessionHandler.SuddenDeathInProgress) home.y -= SuddenDeathSink * simDeltaTime;
        Vec2 v = body.velocity + (home - body.position) * (speed * simDeltaTime);
        body.velocity = v * Fix.Max(Fix.Zero, Fix.One - mu * simDeltaTime);
        Fix w = body.angularVelocity + (homeRotation - body.rotation) * (rotationSpeed * simDeltaTime);
        body.angularVelocity = w * Fix.Max(Fix.Zero, Fix.One - rotationMu * simDeltaTime);
    }
}

// Shakes the platform's drawn transform around its simulated position for a while.
public class ShakablePlatform : MonoUpdatable
{
    private Fix left, total, magnitude;
    private int shakes;
    private AnimationCurveFixed curve;
    private Action done;

    public void AddShake(Fix duration, Fix magnitude, int shakes, AnimationCurveFixed curve, Action onDone)
    {
        left = total = duration;
        this.magnitude = magnitude;
        this.shakes = shakes;
        this.curve = curve;
        done = onDone;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (left <= Fix.Zero) return;
        left -= simDeltaTime;
        FixTransform ft = GetComponent<FixTransform>();
        Vector3 at = ft != null ? (Vector3)(Vector2)ft.position : transform.position;
        if (left <= Fix.Zero) { transform.position = at; done?.Invoke(); return; }
        Fix t = Fix.One - left / total;
        Fix amp = magnitude * (curve != null ? curve.Evaluate(t) : Fix.One - t);
        Fix off = amp * Fix.Sin(t * Fix.PiTimes2 * (Fix)shakes);
        transform.position = at + new Vector3((float)off, 0f, 0f);
    }
}

// The water: a body touching it makes a splash.
public class KillZone : MonoUpdatable
{
    public GameObject waterSplash;

    void OnCollide(CollisionInformation collision) => SpawnWaterSplash(collision.contactPoint);

    public void SpawnWaterSplash(Vec2 position)
    {
        if (waterSplash == null) return;
        GameObject splash = UnityEngine.Object.Instantiate(waterSplash);
        splash.transform.position = (Vector2)position;
        splash.SetActive(true);
    }
}

public class DestroyIfOutsideSceneBounds : MonoUpdatable
{
    public GameObject DownEffect;

    public override void UpdateSim(Fix simDeltaTime)
    {
        FixTransform ft = GetComponent<FixTransform>();
        if (ft == null || IsDestroyed) return;
        Vec2 p = ft.position;
        bool down = p.y < SceneBounds.waterHeight;
        if (!down && Fix.Abs(p.x) <= SceneBounds.HalfWidth && p.y <= SceneBounds.Top) return;
        if (down && DownEffect != null)
        {
            GameObject fx = UnityEngine.Object.Instantiate(DownEffect);
            fx.transform.position = new Vector3((float)p.x, (float)SceneBounds.waterHeight, 0f);
            fx.SetActive(true);
        }
        // A player is not destroyed: below the water line it drowns.
        PlayerCollision player = GetComponent<PlayerCollision>();
        if (player != null)
        {
            if (down) player.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, true, false, CauseOfDeath.Drowned);
            return;
        }
        IsDestroyed = true;
        UnityEngine.Object.Destroy(gameObject);
    }
}

// A curve through (time, value) keys, linear between them and flat outside.
public class AnimationCurveFixed
{
    private readonly Fix[] times, values;

    public AnimationCurveFixed() : this(new[] { Fix.Zero }, new[] { Fix.One }) { }
    public AnimationCurveFixed(Fix[] times, Fix[] values) { this.times = times; this.values = values; }

    public Fix Evaluate(Fix t)
    {
        if (times.Length == 0) return Fix.Zero;
        if (t <= times[0]) return values[0];
        for (int i = 1; i < times.Length; i++)
            if (t <= times[i])
                return values[i - 1] + (values[i] - values[i - 1]) * (t - times[i - 1]) / (times[i] - times[i - 1]);
        return values[values.Length - 1];
    }
}

public static class SceneBounds
{
    internal static Fix waterHeight = (Fix)(-11);
    public static readonly Fix HalfWidth = (Fix)100, Top = (Fix)80;
}

public static class Constants
{
    public static Fix WATER_HEIGHT = (Fix)(-11);
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
}

public static class GameTime
{
    public static readonly Fix FixedTimeStep = Fix.One / (Fix)60;
    internal static bool timeStopped;

    public static bool IsTimeStopped() => timeStopped;
}
