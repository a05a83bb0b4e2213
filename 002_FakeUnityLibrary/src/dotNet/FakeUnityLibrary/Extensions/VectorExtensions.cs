namespace RalraDor.Metaverse.FakeUnity.Extensions
{
    /// <summary>
    /// Conversions of FakeUnity vectors to other libraries' vectors. The physics engine gets Unity's values as they
    /// are (Y up, z forward): boxes, gravity and impulses do not depend on the handedness.
    /// </summary>
    public static class VectorExtensions
    {
        /// <summary>
        /// The physics engine's vector of a FakeUnity vector.
        /// </summary>
        public static BulletSharp.Math.Vector3 ToBullet(this Vector3 v)
        {
            return new BulletSharp.Math.Vector3(v.x, v.y, v.z);
        }

        /// <summary>
        /// The physics engine's quaternion of a FakeUnity rotation.
        /// </summary>
        internal static BulletSharp.Math.Quaternion ToBullet(this Quaternion q)
        {
            return new BulletSharp.Math.Quaternion(q.x, q.y, q.z, q.w);
        }

        /// <summary>
        /// The FakeUnity vector of a physics engine's vector.
        /// </summary>
        internal static Vector3 ToUnity(this BulletSharp.Math.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// The FakeUnity rotation of a physics engine's quaternion.
        /// </summary>
        internal static Quaternion ToUnity(this BulletSharp.Math.Quaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }
}
