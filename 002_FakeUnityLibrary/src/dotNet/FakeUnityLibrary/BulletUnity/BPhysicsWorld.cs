using System.Collections.Generic;
using BulletSharp;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// The physics world of the scene: the Bullet dynamics world, with 9.8 m/s² of gravity down the Y axis, and the
    /// rigid bodies in it. EngineReactorPhysicsWorld steps it at each fixed update while it is enabled and not paused.
    /// </summary>
    public class BPhysicsWorld : MonoBehaviour
    {
        private readonly DiscreteDynamicsWorld _world = new DiscreteDynamicsWorld { Gravity = new BulletSharp.Math.Vector3(0f, -9.8f, 0f) };
        private readonly List<BRigidBody> _rigidBodies = new List<BRigidBody>();

        /// <summary>
        /// A world with no body, not paused.
        /// </summary>
        public BPhysicsWorld()
        {
            lateUpdateHelper = new BLateUpdateHelper(this);
        }

        /// <summary>
        /// The Bullet world (a dynamics world), for ray tests.
        /// </summary>
        public CollisionWorld world => _world;

        /// <summary>
        /// Pauses and resumes the stepping of the world.
        /// </summary>
        public BLateUpdateHelper lateUpdateHelper { get; }

        /// <summary>
        /// Adds the Bullet body of a rigid body to the world.
        /// </summary>
        internal void AddRigidBody(BRigidBody rigidBody)
        {
            _world.AddRigidBody(rigidBody.m_rigidBody);
            _rigidBodies.Add(rigidBody);
        }

        /// <summary>
        /// Takes the Bullet body of a rigid body out of the world.
        /// </summary>
        internal void RemoveRigidBody(BRigidBody rigidBody)
        {
            _rigidBodies.Remove(rigidBody);
            _world.RemoveRigidBody(rigidBody.m_rigidBody);
        }

        /// <summary>
        /// Advances the world by one step of timeStep seconds unless it is disabled or paused: the game objects of the
        /// moving bodies follow them, then each body's collision callbacks visit its contacts of the step.
        /// </summary>
        internal void StepSimulation(float timeStep)
        {
            if (!enabled || lateUpdateHelper.IsPaused)
            {
                return;
            }
            _world.StepSimulation(timeStep, 1, timeStep);

            Dispatcher dispatcher = _world.Dispatcher;
            for (int i = 0; i < dispatcher.NumManifolds; i++)
            {
                PersistentManifold manifold = dispatcher.GetManifoldByIndexInternal(i);
                if (manifold.NumContacts > 0)
                {
                    ((BCollisionObject)manifold.Body0.UserObject).CollisionCallbacks?.OnVisitPersistentManifold(manifold.Body1, manifold);
                    ((BCollisionObject)manifold.Body1.UserObject).CollisionCallbacks?.OnVisitPersistentManifold(manifold.Body0, manifold);
                }
            }
            // A callback may destroy a game object, and so remove its body from the list.
            foreach (BRigidBody rigidBody in _rigidBodies.ToArray())
            {
                rigidBody.CollisionCallbacks?.OnFinishedVisitingManifolds();
            }
        }

        /// <summary>
        /// Puts each body back where its game object is and wakes it up: while the world was paused, the game objects
        /// may have been moved by the editor, or turned after their body was built (PrefabFactoryAsyncJobLoadObj sets
        /// the rotation after the world, while a scene loads with the physics paused).
        /// </summary>
        internal void PlaceBodiesAtTheirGameObjects()
        {
            foreach (BRigidBody rigidBody in _rigidBodies)
            {
                rigidBody.m_rigidBody.WorldTransform = BGameObjectMotionState.WorldTransformOf(rigidBody.transform);
                rigidBody.m_rigidBody.Activate();
            }
        }
    }
}
