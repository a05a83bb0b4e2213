using BulletSharp;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// Base of the shape components; the game object's BRigidBody takes its shape from it.
    /// </summary>
    public abstract class BCollisionShape : MonoBehaviour
    {
        /// <summary>
        /// The Bullet shape, in the frame of the game object (its position and rotation, without its scale).
        /// </summary>
        internal abstract CollisionShape GetCollisionShape();
    }
}
