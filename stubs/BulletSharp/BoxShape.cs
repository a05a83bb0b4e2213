// Stand-in for BulletSharp.BoxShape (BulletSharp): a box around the body's origin, handed to Jitter2's BoxShape.
using System.Collections.Generic;
using BulletSharp.Math;
using Jitter2.Collision.Shapes;

namespace BulletSharp
{
    /// <summary>
    /// A box centred on the body's origin.
    /// </summary>
    public class BoxShape : CollisionShape
    {
        private readonly Vector3 _halfExtents;

        /// <summary>
        /// Creates a box from half its size along X, Y and Z.
        /// </summary>
        public BoxShape(Vector3 boxHalfExtents)
        {
            _halfExtents = boxHalfExtents;
        }

        internal override IEnumerable<RigidBodyShape> CreateJitterShapes()
        {
            yield return new Jitter2.Collision.Shapes.BoxShape(
                2f * _halfExtents.X, 2f * _halfExtents.Y, 2f * _halfExtents.Z);
        }
    }
}
