using BulletSharp;
using RalraDor.Metaverse.FakeUnity.Extensions;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// A box centred on its game object. Its extents are (1, 1, 1), scaled by LocalScaling: its half size along each
    /// axis is LocalScaling.
    /// </summary>
    public class BBoxShape : BCollisionShape
    {
        /// <summary>
        /// The scaling of the box's (1, 1, 1) extents, that is its half size along X, Y and Z.
        /// </summary>
        public Vector3 LocalScaling { get; set; } = new Vector3(1f, 1f, 1f);

        internal override CollisionShape GetCollisionShape()
        {
            return new BoxShape(LocalScaling.ToBullet());
        }
    }
}
