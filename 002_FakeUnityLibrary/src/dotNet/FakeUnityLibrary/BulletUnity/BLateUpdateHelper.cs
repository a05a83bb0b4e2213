namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// Pauses the stepping of a physics world: while paused, no body moves.
    /// </summary>
    public class BLateUpdateHelper
    {
        private readonly BPhysicsWorld _physicsWorld;

        internal BLateUpdateHelper(BPhysicsWorld physicsWorld)
        {
            _physicsWorld = physicsWorld;
        }

        /// <summary>
        /// Whether the world's stepping is paused.
        /// </summary>
        internal bool IsPaused { get; private set; }

        /// <summary>
        /// Pauses or resumes the world's stepping. On resuming, each body starts again from where its game object is.
        /// </summary>
        public void SetPaused(bool isPaused)
        {
            if (IsPaused && !isPaused)
            {
                _physicsWorld.PlaceBodiesAtTheirGameObjects();
            }
            IsPaused = isPaused;
        }
    }
}
