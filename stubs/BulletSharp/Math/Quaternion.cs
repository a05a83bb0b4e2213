// Stand-in for BulletSharp.Math.Quaternion (BulletSharp): a rotation, turned into Jitter2's JQuaternion for the engine.
using Jitter2.LinearMath;

namespace BulletSharp.Math
{
    /// <summary>
    /// A rotation as a unit quaternion.
    /// </summary>
    public struct Quaternion
    {
        /// <summary>
        /// The X component.
        /// </summary>
        public float X;

        /// <summary>
        /// The Y component.
        /// </summary>
        public float Y;

        /// <summary>
        /// The Z component.
        /// </summary>
        public float Z;

        /// <summary>
        /// The W (scalar) component.
        /// </summary>
        public float W;

        /// <summary>
        /// Creates a quaternion from its four components.
        /// </summary>
        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        internal JQuaternion ToJitter()
        {
            return new JQuaternion(X, Y, Z, W);
        }

        internal static Quaternion FromJitter(JQuaternion quaternion)
        {
            return new Quaternion(quaternion.X, quaternion.Y, quaternion.Z, quaternion.W);
        }
    }
}
