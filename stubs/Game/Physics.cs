// Stand-in for the game's deterministic physics: not the real game, a plain replacement that lets the mod run.
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;

public class PhysicsParent
{
    public FixTransform fixTrans;
    public int instanceId;
    public IPhysicsCollider monobehaviourCollider;
}

public class CompositeBody
{
    public PhysicsBody combinedBody;
}

public struct PhysicsBody
{
    public Vec2 position;
    public Fix rotation;
    public Vec2 velocity;
    public Fix angularVelocity;
    public Vec2 force;
    public Fix inverseMass;
    public Fix inverseMomentOfInertia;
    public Fix gravityScale;
    public CompositeBody compositeParent;

    public bool IsComposite() => compositeParent != null;
}

public struct Circle
{
    public Vec2 center;
    public Fix radius;
    public int layer;
}

// right and up are the half-extent axes.
public struct Box
{
    public Vec2 center;
    public Vec2 right;
    public Vec2 up;
    public Vec2 inverseExtents;
    public int layer;
}

public struct RoundedRect
{
    public Box box;
    public Fix radius;
}

public struct CollisionManifold
{
    public Vec2 contactPoint;
    public Vec2 normal;
    public Fix penetration;
}

public struct CollisionInformation
{
    public PhysicsParent pp;
    public PhysicsParent colliderPP;
    public Vec2 contactPoint;
    public int layer;
}

public struct RaycastInformation
{
    public PhysicsParent pp;
    public Fix nearDist;
    public Vec2 nearPos;
    public Vec2 normal;
    public int layer;

    public static implicit operator bool(RaycastInformation r) => r.pp != null;
}

public class PhysicsBodyList<T>
{
    public PhysicsBody[] physicsBodies = new PhysicsBody[16];
    public PhysicsParent[] physicsParents = new PhysicsParent[16];
    public T[] colliders = new T[16];
    public int Length;
    private readonly Dictionary<int, int> index = new Dictionary<int, int>();

    public bool ContainsParent(int instanceId) => index.ContainsKey(instanceId);
    public int ColliderIndex(int instanceId) => index[instanceId];

    internal void Add(PhysicsParent pp, PhysicsBody body)
    {
        if (Length == physicsBodies.Length)
        {
            Array.Resize(ref physicsBodies, Length * 2);
            Array.Resize(ref physicsParents, Length * 2);
            Array.Resize(ref colliders, Length * 2);
        }
        physicsBodies[Length] = body;
        physicsParents[Length] = pp;
        colliders[Length] = default;
        index[pp.instanceId] = Length++;
    }

    internal void Remove(int instanceId)
    {
        if (!index.TryGetValue(instanceId, out int i)) return;
        index.Remove(instanceId);
        int last = --Length;
        if (i != last)
        {
            physicsBodies[i] = physicsBodies[last];
            physicsParents[i] = physicsParents[last];
            colliders[i] = colliders[last];
            index[physicsParents[i].instanceId] = i;
        }
        physicsParents[last] = null;
    }
}

public delegate void PhysicsBodyEdit(ref PhysicsBody body);

public class DetPhysics
{
    public struct BeamColors
    {
        public Color yellow;
        public Color orange;
    }

    public struct BeamBody
    {
        public Vec2 position;
        public Vec2 direction;
        public Fix scale;
        public BeamColors colors;
        public Fix timePassed;
        public int id;
        public int ownerId;
        public StickyRoundedRectangle ground;
        public Fix distance;
    }

    internal static readonly Fix HalfPi = Fix.Pi / (Fix)2;
    const int MaxBeams = 32;
    static DetPhysics instance;

    public PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();
    public PhysicsBodyList<Box> boxes = new PhysicsBodyList<Box>();
    public PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public Vec2 gravity = new Vec2(Fix.Zero, (Fix)(-30));
    public BeamBody[] beamBodies = new BeamBody[MaxBeams];
    public LayerMask beamHitMask = ~(1 << 4);
    public Fix beamWidth = (Fix)0.6;
    public Fix maxBeamLength = (Fix)100;
    private int beamCount;
    private bool stepping;
    private readonly List<PhysicsParent> removed = new List<PhysicsParent>();
    private int totalBeamsLastFrame;
    private BeamHitAnim[] beamHitEffectPool = new BeamHitAnim[MaxBeams];
    private FixTransform[] beamRaycastHitRRs = new FixTransform[MaxBeams];
    private bool[] beamIsReflected = new bool[MaxBeams];
    private Fix[] beamReflectionDistance = new Fix[MaxBeams];

    public static DetPhysics Get() => instance ??= new DetPhysics();

    public static bool IsActive(PhysicsParent pp) =>
        pp != null && pp.fixTrans != null && !pp.fixTrans.IsDestroyed && pp.fixTrans.gameObject.activeInHierarchy
        && (!(pp.monobehaviourCollider is Behaviour b) || b.enabled);

    internal void Add(PhysicsParent pp, PhysicsCollider collider, PhysicsBody body)
    {
        int i;
        switch (collider)
        {
            case DPhysicsRoundedRect _: roundedRects.Add(pp, body); i = roundedRects.ColliderIndex(pp.instanceId); collider.Place(this, i, ref roundedRects.physicsBodies[i]); break;
            case DPhysicsBox _: boxes.Add(pp, body); i = boxes.ColliderIndex(pp.instanceId); collider.Place(this, i, ref boxes.physicsBodies[i]); break;
            default: circles.Add(pp, body); i = circles.ColliderIndex(pp.instanceId); collider.Place(this, i, ref circles.physicsBodies[i]); break;
        }
    }

    internal void Remove(PhysicsParent pp)
    {
        if (stepping) { removed.Add(pp); return; }
        roundedRects.Remove(pp.instanceId);
        boxes.Remove(pp.instanceId);
        circles.Remove(pp.instanceId);
    }

    // Runs the edit on the body of pp in whichever list holds it; false when it is in none.
    internal bool Edit(PhysicsParent pp, PhysicsBodyEdit edit)
    {
        if (pp == null) return false;
        int id = pp.instanceId;
        if (roundedRects.ContainsParent(id)) edit(ref roundedRects.physicsBodies[roundedRects.ColliderIndex(id)]);
        else if (boxes.ContainsParent(id)) edit(ref boxes.physicsBodies[boxes.ColliderIndex(id)]);
        else if (circles.ContainsParent(id)) edit(ref circles.physicsBodies[circles.ColliderIndex(id)]);
        else return false;
        return true;
    }

    internal PhysicsBody BodyOf(PhysicsParent pp)
    {
        PhysicsBody found = default;
        Edit(pp, (ref PhysicsBody b) => found = b);
        return found;
    }

    internal void SetPosition(PhysicsParent pp, Vec2 p) => Edit(pp, (ref PhysicsBody b) => b.position = p);
    internal void SetRotation(PhysicsParent pp, Fix r) => Edit(pp, (ref PhysicsBody b) => b.rotation = r);

    public int AddBeamBody(BeamBody beam)
    {
        if (beamCount >= MaxBeams) return -1;
        beamBodies[beamCount] = beam;
        return beamCount++;
    }

    // One step: gravity and velocity, collisions, beams, then the transforms follow the bodies.
    public void Simulate(Fix simDeltaTime)
    {
        stepping = true;
        try
        {
            if (!GameTime.IsTimeStopped()) Step(simDeltaTime);
            for (int i = 0; i < beamCount; i++) RaycastBeam(i);
            totalBeamsLastFrame = beamCount;
            beamCount = 0;
        }
        finally
        {
            stepping = false;
            foreach (PhysicsParent pp in removed) Remove(pp);
            removed.Clear();
        }
    }

    void Step(Fix simDeltaTime)
    {
        Integrate(roundedRects, simDeltaTime);
        Integrate(boxes, simDeltaTime);
        Integrate(circles, simDeltaTime);
        Place(roundedRects);
        Place(boxes);
        Place(circles);
        Collide();
        Place(roundedRects);
        Place(boxes);
        Place(circles);
        Sync(roundedRects);
        Sync(boxes);
        Sync(circles);
    }

    void Integrate<T>(PhysicsBodyList<T> list, Fix dt)
    {
        for (int i = 0; i < list.Length; i++)
        {
            ref PhysicsBody b = ref list.physicsBodies[i];
            if (b.inverseMass <= Fix.Zero || !IsActive(list.physicsParents[i]) || Held(list.physicsParents[i])) continue;
            b.velocity += (gravity * b.gravityScale + b.force * b.inverseMass) * dt;
            b.force = Vec2.zero;
            b.position += b.velocity * dt;
            b.rotation += b.angularVelocity * dt;
        }
    }

    static bool Held(PhysicsParent pp)
    {
        BoplBody bb = pp.fixTrans.GetComponent<BoplBody>();
        return bb != null && bb.IsBeingHeld();
    }

    void Place<T>(PhysicsBodyList<T> list)
    {
        for (int i = 0; i < list.Length; i++)
            ((PhysicsCollider)list.physicsParents[i].monobehaviourCollider).Place(this, i, ref list.physicsBodies[i]);
    }

    static void Sync<T>(PhysicsBodyList<T> list)
    {
        for (int i = 0; i < list.Length; i++)
        {
            PhysicsParent pp = list.physicsParents[i];
            if (pp.fixTrans != null && !pp.fixTrans.IsDestroyed)
                pp.fixTrans.SetFromBody(list.physicsBodies[i].position, list.physicsBodies[i].rotation);
        }
    }

    // Every collider as a rounded box: centre, half-extent axes, radius.
    struct Shape
    {
        public Vec2 c, r, u;
        public Fix rad;
        public int list, index;
        public PhysicsParent pp;
    }

    readonly List<Shape> pairs = new List<Shape>(), query = new List<Shape>();

    void Gather(List<Shape> shapes)
    {
        shapes.Clear();
        for (int i = 0; i < roundedRects.Length; i++)
        {
            RoundedRect s = roundedRects.colliders[i];
            if (IsActive(roundedRects.physicsParents[i]))
                shapes.Add(new Shape { c = s.box.center, r = s.box.right, u = s.box.up, rad = s.radius, list = 0, index = i, pp = roundedRects.physicsParents[i] });
        }
        for (int i = 0; i < boxes.Length; i++)
        {
            Box s = boxes.colliders[i];
            if (IsActive(boxes.physicsParents[i]))
                shapes.Add(new Shape { c = s.center, r = s.right, u = s.up, list = 1, index = i, pp = boxes.physicsParents[i] });
        }
        for (int i = 0; i < circles.Length; i++)
        {
            Circle s = circles.colliders[i];
            if (IsActive(circles.physicsParents[i]))
                shapes.Add(new Shape { c = s.center, rad = s.radius, list = 2, index = i, pp = circles.physicsParents[i] });
        }
    }

    ref PhysicsBody BodyAt(Shape s)
    {
        if (s.list == 0) return ref roundedRects.physicsBodies[s.index];
        if (s.list == 1) return ref boxes.physicsBodies[s.index];
        return ref circles.physicsBodies[s.index];
    }

    static int Layer(PhysicsParent pp) => pp.fixTrans.gameObject.layer;

    static bool Anchored(PhysicsParent pp) => pp.fixTrans.GetComponent<AnimateVelocity>() != null;

    static bool Solid(int layer) => layer != LayerMask.NameToLayer("Water") && layer != LayerMask.NameToLayer("Explosion");

    void Collide()
    {
        Gather(pairs);
        int wall = LayerMask.NameToLayer("wall");
        for (int i = 0; i < pairs.Count; i++)
            for (int j = i + 1; j < pairs.Count; j++)
            {
                Shape a = pairs[i], b = pairs[j];
                if (!IsActive(a.pp) || !IsActive(b.pp)) continue;
                ref PhysicsBody ba = ref BodyAt(a);
                ref PhysicsBody bb = ref BodyAt(b);
                int la = Layer(a.pp), lb = Layer(b.pp);
                // Two fixed bodies, or two anchored platforms, never meet.
                if (ba.inverseMass <= Fix.Zero && bb.inverseMass <= Fix.Zero) continue;
                if (la == wall && lb == wall && Anchored(a.pp) && Anchored(b.pp)) continue;
                var m = new CollisionManifold();
                bool hit = a.list == 0 && b.list == 0
                    ? PhysTools.CollisionTest(roundedRects.colliders[a.index], roundedRects.colliders[b.index], ref m)
                    : PhysTools.Test(a.c, a.r, a.u, a.rad, b.c, b.r, b.u, b.rad, ref m);
                if (!hit) continue;
                Vec2 velA = ba.velocity, velB = bb.velocity;
                if (Solid(la) && Solid(lb)) Resolve(ref ba, ref bb, m);
                PrepareCollisionCallBacks(m, a.pp, b.pp, velA, velB);
            }
    }

    static void Resolve(ref PhysicsBody a, ref PhysicsBody b, CollisionManifold m)
    {
        Fix inv = a.inverseMass + b.inverseMass;
        if (inv <= Fix.Zero) return;
        Fix vn = Vec2.Dot(b.velocity - a.velocity, m.normal);
        if (vn < Fix.Zero)
        {
            Vec2 j = m.normal * (vn / inv);
            a.velocity += j * a.inverseMass;
            b.velocity -= j * b.inverseMass;
        }
        Fix push = Fix.Max(m.penetration - (Fix)0.01, Fix.Zero) * (Fix)0.8 / inv;
        a.position -= m.normal * (push * a.inverseMass);
        b.position += m.normal * (push * b.inverseMass);
    }

    // Tells the components of both bodies: each gets OnCollide(CollisionInformation) with the other as colliderPP.
    void PrepareCollisionCallBacks(CollisionManifold manifold, PhysicsParent p1, PhysicsParent p2, Vec2 velA, Vec2 velB)
    {
        Notify(p1, p2, manifold.contactPoint);
        Notify(p2, p1, manifold.contactPoint);
    }

    static readonly Dictionary<Type, MethodInfo> onCollide = new Dictionary<Type, MethodInfo>();

    static void Notify(PhysicsParent self, PhysicsParent other, Vec2 point)
    {
        if (self.fixTrans == null || self.fixTrans.IsDestroyed || other.fixTrans == null) return;
        var info = new CollisionInformation
        {
            pp = self, colliderPP = other, contactPoint = point, layer = Layer(other),
        };
        object[] args = { info };
        foreach (MonoBehaviour c in self.fixTrans.GetComponents<MonoBehaviour>())
        {
            Type t = c.GetType();
            if (!onCollide.TryGetValue(t, out MethodInfo mi))
                onCollide[t] = mi = t.GetMethod("OnCollide", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(CollisionInformation) }, null);
            if (mi != null && c.isActiveAndEnabled) mi.Invoke(c, args);
        }
    }

    // Signed distance from p to a shape.
    static Fix Distance(Vec2 p, Vec2 c, Vec2 r, Vec2 u, Fix rad) => Vec2.Magnitude(p - PhysTools.Closest(p, c, r, u)) - rad
        - (PhysTools.Inside(p, c, r, u) ? PhysTools.Depth(p, c, r, u) : Fix.Zero);

    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 direction, Fix maxDist, LayerMask mask)
    {
        Gather(query);
        return Cast(origin, direction, maxDist, Fix.Zero, mask, null);
    }

    internal Fix CastAgainstRects(Vec2 from, Vec2 direction, Fix distance, Fix radius, PhysicsParent skip)
    {
        Gather(query);
        query.RemoveAll(s => s.list != 0);
        RaycastInformation hit = Cast(from, direction, distance, radius, ~0, skip);
        return hit ? hit.nearDist : distance;
    }

    // Sphere tracing against the gathered shapes; shapes that already contain the origin are not hit.
    RaycastInformation Cast(Vec2 origin, Vec2 dir, Fix maxDist, Fix radius, int mask, PhysicsParent skip)
    {
        RaycastInformation best = new RaycastInformation { nearDist = maxDist };
        Fix eps = (Fix)0.001;
        foreach (Shape s in query)
        {
            if (s.pp == skip || (mask & (1 << Layer(s.pp))) == 0) continue;
            if (Distance(origin, s.c, s.r, s.u, s.rad) - radius <= Fix.Zero) continue;
            Fix t = Fix.Zero;
            for (int k = 0; k < 64 && t < best.nearDist; k++)
            {
                Fix d = Distance(origin + dir * t, s.c, s.r, s.u, s.rad) - radius;
                if (d < eps)
                {
                    Vec2 p = origin + dir * t;
                    Vec2 n = Vec2.NormalizedSafe(p - PhysTools.Closest(p, s.c, s.r, s.u));
                    best = new RaycastInformation { pp = s.pp, nearDist = t, nearPos = p, normal = n, layer = Layer(s.pp) };
                    break;
                }
                t += d;
            }
        }
        return best;
    }

    public int CircleCastAll(Vec2 position, Fix radius, LayerMask mask, ref PhysicsParent[] hits)
    {
        Gather(query);
        int n = 0;
        foreach (Shape s in query)
        {
            if ((mask & (1 << Layer(s.pp))) == 0 || Distance(position, s.c, s.r, s.u, s.rad) > radius) continue;
            if (n == hits.Length) Array.Resize(ref hits, n * 2 + 1);
            hits[n++] = s.pp;
        }
        return n;
    }

    // The stock beam: a straight trace to the first hit within maxBeamLength.
    void RaycastBeam(int ind)
    {
        ref BeamBody beam = ref beamBodies[ind];
        RaycastInformation hit = RaycastToClosest(beam.position, beam.direction, maxBeamLength, beamHitMask);
        beam.distance = hit ? hit.nearDist : maxBeamLength;
        beamIsReflected[ind] = false;
        beamReflectionDistance[ind] = Fix.Zero;
        beamRaycastHitRRs[ind] = hit ? hit.pp.fixTrans : null;
        BeamHitAnim fx = beamHitEffectPool[ind];
        if (fx != null)
        {
            fx.gameObject.SetActive(hit);
            if (hit) fx.transform.position = (Vector2)hit.nearPos;
        }
    }
}

public static class PhysTools
{
    public static bool CollisionTest(RoundedRect a, RoundedRect b, ref CollisionManifold manifold) =>
        Test(a.box.center, a.box.right, a.box.up, a.radius, b.box.center, b.box.right, b.box.up, b.radius, ref manifold);

    // Closest points of the two core boxes, found by alternating projection; normal points from a to b.
    internal static bool Test(Vec2 ca, Vec2 ra, Vec2 ua, Fix rada, Vec2 cb, Vec2 rb, Vec2 ub, Fix radb, ref CollisionManifold m)
    {
        Vec2 qb = Closest(ca, cb, rb, ub), qa = Closest(qb, ca, ra, ua);
        qb = Closest(qa, cb, rb, ub);
        qa = Closest(qb, ca, ra, ua);
        Vec2 d = qb - qa;
        Fix dist = Vec2.Magnitude(d);
        Vec2 n;
        Fix pen;
        if (dist > Fix.Zero)
        {
            n = d / dist;
            pen = rada + radb - dist;
            if (pen <= Fix.Zero) return false;
        }
        else
        {
            // Cores overlap: push out along the line between the centres.
            n = Vec2.NormalizedSafe(cb - ca);
            if (n == Vec2.zero) n = Vec2.up;
            pen = rada + radb + Fix.Min(Depth(qa, cb, rb, ub), Depth(qb, ca, ra, ua));
        }
        m.normal = n;
        m.penetration = pen;
        m.contactPoint = qa + n * (rada - pen / (Fix)2);
        return true;
    }

    internal static Vec2 Closest(Vec2 p, Vec2 c, Vec2 r, Vec2 u)
    {
        Vec2 d = p - c, q = c;
        Fix hx = Vec2.Magnitude(r), hy = Vec2.Magnitude(u);
        if (hx > Fix.Zero) q += r / hx * Fix.Clamp(Vec2.Dot(d, r) / hx, -hx, hx);
        if (hy > Fix.Zero) q += u / hy * Fix.Clamp(Vec2.Dot(d, u) / hy, -hy, hy);
        return q;
    }

    internal static bool Inside(Vec2 p, Vec2 c, Vec2 r, Vec2 u) => Depth(p, c, r, u) > Fix.Zero;

    // How far inside the core box p lies (distance to its nearest side), zero outside.
    internal static Fix Depth(Vec2 p, Vec2 c, Vec2 r, Vec2 u)
    {
        Fix hx = Vec2.Magnitude(r), hy = Vec2.Magnitude(u);
        if (hx <= Fix.Zero || hy <= Fix.Zero) return Fix.Zero;
        Vec2 d = p - c;
        Fix x = hx - Fix.Abs(Vec2.Dot(d, r) / hx), y = hy - Fix.Abs(Vec2.Dot(d, u) / hy);
        return x > Fix.Zero && y > Fix.Zero ? Fix.Min(x, y) : Fix.Zero;
    }
}
