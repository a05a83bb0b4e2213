// Stand-in for BulletSharp.Math.Vector3 (BulletSharp): a plain vector, turned into Jitter2's JVector for the engine.
using Jitter2.LinearMath;

namespace BulletSharp.Math
{
    /// <summary>
    /// A 3D vector in Bullet's right-handed, Y-up world.
    /// </summary>
    public struct Vector3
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
        /// Creates a vector from its three components.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal JVector ToJitter()
        {
            return new JVector(X, Y, Z);
        }

        internal static Vector3 FromJitter(JVector vector)
        {
            return new Vector3(vector.X, vector.Y, vector.Z);
        }
    }
}
