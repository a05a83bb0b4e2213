// Stand-in for BulletSharp.CollisionWorld (BulletSharp): the world of bodies and its ray tests,
// handed on to a Jitter2 World and its dynamic tree.
using BulletSharp.Math;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;

namespace BulletSharp
{
    /// <summary>
    /// A world of collision objects that rays can be cast into.
    /// </summary>
    public abstract class CollisionWorld
    {
        /// <summary>
        /// Creates an empty world.
        /// </summary>
        protected CollisionWorld()
        {
            Dispatcher = new Dispatcher();
            JitterWorld = new World();
            JitterWorld.NarrowPhaseFilter = Dispatcher;
        }

        /// <summary>
        /// The Jitter2 world doing the work.
        /// </summary>
        internal World JitterWorld { get; }

        /// <summary>
        /// The contact manifolds of the last simulation step.
        /// </summary>
        public Dispatcher Dispatcher { get; }

        /// <summary>
        /// Casts a ray from one point to another and hands the nearest body it hits to the callback.
        /// As in Bullet, a ray does not hit a body it starts inside.
        /// </summary>
        public void RayTest(Vector3 rayFromWorld, Vector3 rayToWorld, ClosestRayResultCallback resultCallback)
        {
            JVector from = rayFromWorld.ToJitter();
            JVector direction = rayToWorld.ToJitter() - from;
            if (JitterWorld.DynamicTree.RayCast(from, direction, 1f, null, IsHitFromOutside,
                out IDynamicTreeProxy proxy, out JVector normal, out float lambda))
            {
                resultCallback.SetHit((CollisionObject)((RigidBodyShape)proxy).RigidBody.Tag, lambda);
            }
        }

        private static bool IsHitFromOutside(DynamicTree.RayCastResult result)
        {
            // Jitter2 reports a ray starting inside a shape with a zero normal; Bullet ignores such a hit.
            return result.Normal.LengthSquared() > 0.0001f;
        }
    }
}
