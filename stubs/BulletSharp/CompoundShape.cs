// Stand-in for BulletSharp.CompoundShape (BulletSharp): child shapes placed in the body's frame,
// handed to Jitter2 as one TransformedShape per child shape.
using System.Collections.Generic;
using BulletSharp.Math;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;

namespace BulletSharp
{
    /// <summary>
    /// A shape made of child shapes, each with its own place in the body's frame.
    /// </summary>
    public class CompoundShape : CollisionShape
    {
        private readonly List<(Matrix Transform, CollisionShape Shape)> _children = new List<(Matrix, CollisionShape)>();

        /// <summary>
        /// Adds a child shape placed by a transform in the body's frame.
        /// </summary>
        public void AddChildShape(Matrix localTransform, CollisionShape shape)
        {
            _children.Add((localTransform, shape));
        }

        internal override IEnumerable<RigidBodyShape> CreateJitterShapes()
        {
            foreach ((Matrix transform, CollisionShape shape) in _children)
            {
                JMatrix rotation = JMatrix.CreateFromQuaternion(transform.Orientation.ToJitter());
                foreach (RigidBodyShape childShape in shape.CreateJitterShapes())
                {
                    yield return new TransformedShape(childShape, transform.Origin.ToJitter(), rotation);
                }
            }
        }
    }
}
