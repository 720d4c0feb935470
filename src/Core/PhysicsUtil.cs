using BoplFixedMath;

namespace MiraVia.Core
{
    public delegate void BodyEdit(ref PhysicsBody body);

    // Edits a collider's body in place, in whichever of DetPhysics' lists holds it.
    public static class PhysicsUtil
    {
        // Inverse mass (and inverse inertia) of a pinned body: small enough that nothing moves it.
        public static readonly Fix PinnedInverseMass = (Fix)0.0001;

        public static bool EditBody(IPhysicsCollider collider, BodyEdit edit)
        {
            if (collider == null || collider.IsDestroyed || collider.GetPhysicsParent() == null) return false;
            DetPhysics det = DetPhysics.Get();
            int id = collider.GetPhysicsParent().instanceId;
            if (det.roundedRects.ContainsParent(id)) edit(ref det.roundedRects.physicsBodies[det.roundedRects.ColliderIndex(id)]);
            else if (det.boxes.ContainsParent(id)) edit(ref det.boxes.physicsBodies[det.boxes.ColliderIndex(id)]);
            else if (det.circles.ContainsParent(id)) edit(ref det.circles.physicsBodies[det.circles.ColliderIndex(id)]);
            else return false;
            return true;
        }

        public static bool IsAlive(DPhysicsRoundedRect rr) =>
            rr != null && !rr.IsDestroyed && rr.initHasBeenCalled && rr.GetPhysicsParent() != null
            && DetPhysics.Get().roundedRects.ContainsParent(rr.GetPhysicsParent().instanceId);
    }
}
