using BulletSharp;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.Extensions;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// Makes its game object a rigid body of a physics world, shaped by the game object's BCollisionShape. The Bullet
    /// body is built, where the game object is, when the world is set (mass, flags and angular factor first); from then
    /// on the game object follows the body after each step. Destroying the game object takes the body out of the world.
    /// </summary>
    public class BRigidBody : BCollisionObject, IEngineReactorBehaviour
    {
        private CollisionFlags _collisionFlags;
        private Vector3 _angularFactor = new Vector3(1f, 1f, 1f);
        private BPhysicsWorld _world;

        /// <summary>
        /// The Bullet body, once the world is set; its UserObject is this component.
        /// </summary>
        public RigidBody m_rigidBody;

        /// <summary>
        /// The mass in kilograms (0: the body never moves); taken when the world is set.
        /// </summary>
        public float mass { get; set; }

        /// <summary>
        /// Dynamic (None), static, kinematic, and whether its contacts push anything.
        /// </summary>
        public CollisionFlags collisionFlags
        {
            get => _collisionFlags;
            set
            {
                _collisionFlags = value;
                if (m_rigidBody != null)
                {
                    m_rigidBody.CollisionFlags = value;
                }
            }
        }

        /// <summary>
        /// Per axis, whether the body may turn about it (0: locked).
        /// </summary>
        public Vector3 angularFactor
        {
            get => _angularFactor;
            set
            {
                _angularFactor = value;
                if (m_rigidBody != null)
                {
                    m_rigidBody.AngularFactor = value.ToBullet();
                }
            }
        }

        /// <summary>
        /// The body's velocity.
        /// </summary>
        public Vector3 velocity
        {
            get => m_rigidBody.LinearVelocity.ToUnity();
            set => m_rigidBody.LinearVelocity = value.ToBullet();
        }

        /// <summary>
        /// The body's angular velocity, in radians per second.
        /// </summary>
        public Vector3 angularVelocity
        {
            get => m_rigidBody.AngularVelocity.ToUnity();
            set => m_rigidBody.AngularVelocity = value.ToBullet();
        }

        /// <summary>
        /// The physics world of the body. Setting it builds the Bullet body where the game object is and adds it (null: no world).
        /// </summary>
        public BPhysicsWorld world
        {
            get => _world;
            set
            {
                _world = value;
                if (value != null)
                {
                    m_rigidBody = new RigidBody(new RigidBodyConstructionInfo(mass, new BGameObjectMotionState(transform), GetComponent<BCollisionShape>().GetCollisionShape()));
                    m_rigidBody.UserObject = this;
                    m_rigidBody.CollisionFlags = _collisionFlags;
                    m_rigidBody.AngularFactor = _angularFactor.ToBullet();
                    value.AddRigidBody(this);
                }
            }
        }

        /// <summary>
        /// Set by the engine reactor.
        /// </summary>
        public bool IsStartedAndAwoken { get; set; }

        /// <summary>
        /// The Bullet body (null until the world is set).
        /// </summary>
        public CollisionObject GetCollisionObject()
        {
            return m_rigidBody;
        }

        /// <summary>
        /// Moves the game object and the body to a world position.
        /// </summary>
        public void SetPosition(Vector3 position)
        {
            transform.position = position;
            if (m_rigidBody != null)
            {
                BulletSharp.Math.Matrix worldTransform = m_rigidBody.WorldTransform;
                worldTransform.Origin = position.ToBullet();
                m_rigidBody.WorldTransform = worldTransform;
            }
        }

        /// <summary>
        /// Turns the game object and the body to a world rotation.
        /// </summary>
        public void SetRotation(Quaternion rotation)
        {
            transform.rotation = rotation;
            if (m_rigidBody != null)
            {
                BulletSharp.Math.Matrix worldTransform = m_rigidBody.WorldTransform;
                worldTransform.Orientation = rotation.ToBullet();
                m_rigidBody.WorldTransform = worldTransform;
            }
        }

        /// <summary>
        /// Changes the body's velocity by an impulse through its centre.
        /// </summary>
        public void AddImpulse(Vector3 impulse)
        {
            m_rigidBody.ApplyCentralImpulse(impulse.ToBullet());
        }

        /// <summary>
        /// Changes the body's angular velocity by an angular impulse.
        /// </summary>
        public void AddTorqueImpulse(Vector3 torqueImpulse)
        {
            m_rigidBody.ApplyTorqueImpulse(torqueImpulse.ToBullet());
        }

        /// <summary>
        /// Nothing to do: the body joins its world when the world is set.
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
        /// Nothing to do: the world moves the game object.
        /// </summary>
        public void OnUpdateByReactor()
        {
        }

        /// <summary>
        /// Nothing to do: the world steps at the fixed update of EngineReactorPhysicsWorld.
        /// </summary>
        public void OnFixedUpdateByReactor()
        {
        }

        /// <summary>
        /// Takes the body out of its world (once).
        /// </summary>
        public void OnDestroyByReactor()
        {
            _world?.RemoveRigidBody(this);
            _world = null;
        }
    }
}
