// Stand-in for BulletSharp.CollisionShape (BulletSharp): the base of the shapes; each rigid body gets its own
// Jitter2 shapes built from it.
using System.Collections.Generic;
using Jitter2.Collision.Shapes;

namespace BulletSharp
{
    /// <summary>
    /// The shape of a collision object.
    /// </summary>
    public abstract class CollisionShape
    {
        /// <summary>
        /// Builds new Jitter2 shapes for one body, in the body's frame (a Jitter2 shape belongs to one body only).
        /// </summary>
        internal abstract IEnumerable<RigidBodyShape> CreateJitterShapes();
    }
}
