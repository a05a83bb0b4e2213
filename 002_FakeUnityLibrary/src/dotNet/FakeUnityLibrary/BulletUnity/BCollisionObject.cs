namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// Base of the components that put their game object into the physics world; it holds the collision callbacks
    /// that the world calls after each step.
    /// </summary>
    public class BCollisionObject : MonoBehaviour
    {
        /// <summary>
        /// The callbacks told of this object's contacts, or null.
        /// </summary>
        internal BCollisionCallbacksDefault CollisionCallbacks { get; private set; }

        /// <summary>
        /// Tells these callbacks of this object's contacts after each step (in place of any earlier ones).
        /// </summary>
        public void AddOnCollisionCallbackEventHandler(BCollisionCallbacksDefault collisionCallbacks)
        {
            CollisionCallbacks = collisionCallbacks;
        }

        /// <summary>
        /// Stops telling the callbacks of this object's contacts.
        /// </summary>
        public void RemoveOnCollisionCallbackEventHandler()
        {
            CollisionCallbacks = null;
        }
    }
}
