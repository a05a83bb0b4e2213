using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;

namespace RalraDor.Metaverse.CommonLibrary.Outdoor
{
    /// <summary>
    /// The laser bullet a drone fires (component of the Outdoor/LaserBulletRed prefab): it flies straight on along
    /// its forward direction and is destroyed after a while.
    /// </summary>
    public class BulletProjectile : MonoBehaviour, IEngineReactorBehaviour
    {
        private GameContext _gameContextInstance;

        /// <summary>
        /// At 40 units per second for 2 seconds, a bullet travels about 80 units before it is
        /// destroyed.
        /// </summary>
        private float _speed = 40f;
        private float _remainingLifeDuration = 2f;
        private bool _isInitialized = false;

        /// <summary>
        /// Places the bullet where it is fired, turned towards where it flies.
        /// </summary>
        public void Initialize(GameContext gameContextInstance, Vector3 position, Quaternion rotation)
        {
            _gameContextInstance = gameContextInstance;
            transform.position = position;
            transform.rotation = rotation;
            _isInitialized = true;
        }

        private void Update()
        {
            // A bullet that has not been placed by Initialize neither moves nor expires.
            if (!_isInitialized) return;

            // The step is scaled by frame time, so the speed does not depend on the frame rate.
            transform.position = transform.position + transform.forward * (_speed * Time.deltaTime);

            _remainingLifeDuration -= Time.deltaTime;
            if (_remainingLifeDuration < 0)
            {
                // Cleared before destruction so any later update call returns early.
                _isInitialized = false;
                _gameContextInstance.DestroyGameObject(gameObject);
            }
        }

        /// <summary>
        /// True once awoken and started by the reactor.
        /// </summary>
        public bool IsStartedAndAwoken { get; set; }

        /// <summary>
        /// Nothing to start.
        /// </summary>
        public void OnStartByReactor()
        {
        }

        /// <summary>
        /// Nothing to awake.
        /// </summary>
        public void OnAwakeByReactor()
        {
        }

        /// <summary>
        /// Moves the bullet on.
        /// </summary>
        public void OnUpdateByReactor()
        {
            this.Update();
        }

        /// <summary>
        /// Nothing to do at fixed updates.
        /// </summary>
        public void OnFixedUpdateByReactor()
        {
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void OnDestroyByReactor()
        {
        }
    }
}
