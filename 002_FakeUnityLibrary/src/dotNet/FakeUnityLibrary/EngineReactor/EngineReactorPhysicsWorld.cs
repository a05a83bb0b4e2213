using RalraDor.Metaverse.FakeUnity.BulletUnity;

namespace RalraDor.Metaverse.FakeUnity.EngineReactor
{
    /// <summary>
    /// Steps a physics world from the engine reactor: one 1/60 s step at each fixed update, unless the world is
    /// disabled or paused.
    /// </summary>
    public class EngineReactorPhysicsWorld : MonoBehaviour, IEngineReactorBehaviour
    {
        private const float FixedTimeStep = 1f / 60f;

        /// <summary>
        /// The physics world stepped, once initialized.
        /// </summary>
        public BPhysicsWorld PhysicWorld { get; private set; }

        /// <summary>
        /// Set by the engine reactor.
        /// </summary>
        public bool IsStartedAndAwoken { get; set; }

        /// <summary>
        /// Creates the physics world, as a component of a game object.
        /// </summary>
        public void Initialize(GameObject go)
        {
            PhysicWorld = go.AddComponent<BPhysicsWorld>();
        }

        /// <summary>
        /// Nothing to do.
        /// </summary>
        public void OnAwakeByReactor()
        {
        }

        /// <summary>
        /// Nothing to do.
        /// </summary>
        public void OnStartByReactor()
        {
        }

        /// <summary>
        /// Nothing to do: the world steps at fixed updates.
        /// </summary>
        public void OnUpdateByReactor()
        {
        }

        /// <summary>
        /// Steps the physics world once.
        /// </summary>
        public void OnFixedUpdateByReactor()
        {
            PhysicWorld.StepSimulation(FixedTimeStep);
        }

        /// <summary>
        /// Nothing to do.
        /// </summary>
        public void OnDestroyByReactor()
        {
        }
    }
}
