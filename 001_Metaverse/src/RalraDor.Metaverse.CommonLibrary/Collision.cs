/*
 * Turns physics collision-enter callbacks into a plain .NET event. When the reactor awakes the
 * enabler, it adds a private callback component, subscribes to it and registers it with the
 * object's BCollisionObject. The callback records the other body's GameObject and, once the
 * manifolds have been visited, raises an event that the enabler raises again with itself as
 * sender.
 */
using System;
using System.Numerics;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class CollisionEventArgs : EventArgs
    {
        public GameObject Collider { get; private set; }
        public CollisionEventArgs(GameObject collider)
        {
            Collider = collider;
        }
    }

    public class CollisionsEventsEnabler : MonoBehaviour, IEngineReactorBehaviour
    {
        /// <summary>
        /// Raised with the enabler as sender after the private callback reports a collision.
        /// </summary>
        public EventHandler<CollisionEventArgs> CollisionEntersEvent;

        private CollisionsEventsEnablerCallback _collisionsEventsEnablerCallbackInstance;
        /// <summary>
        /// Each call adds another callback component and subscription. Registration with physics is
        /// skipped when the object has no BCollisionObject, so no events arrive in that case.
        /// </summary>
        public void OnEnable()
        {
            _collisionsEventsEnablerCallbackInstance = gameObject.AddComponent<CollisionsEventsEnablerCallback>();
            _collisionsEventsEnablerCallbackInstance.CollisionEntersEvent +=
                CollisionsEventsEnablerCallbackInstance_onCollisionEntersEvent;

            BCollisionObject bCollisionObject = GetComponent<BCollisionObject>();
            if (bCollisionObject != null)
            {
                bCollisionObject.AddOnCollisionCallbackEventHandler(_collisionsEventsEnablerCallbackInstance);
            }
        }

        /// <summary>
        /// Only unregisters from the BCollisionObject; the callback component and its subscription
        /// stay in place.
        /// </summary>
        public void OnDisable()
        {
            BCollisionObject bCollisionObject = GetComponent<BCollisionObject>();
            if (bCollisionObject != null)
            {
                bCollisionObject.RemoveOnCollisionCallbackEventHandler();
            }
        }

        private void CollisionsEventsEnablerCallbackInstance_onCollisionEntersEvent(object sender, CollisionEventArgs args)
        {
            CollisionEntersEvent?.Invoke(this, args);
        }

        private void Update()
        {

        }

        /// <summary>
        /// Relies on OnAwakeByReactor having run first, because the callback field is set only in
        /// OnEnable.
        /// </summary>
        public void OnStartByReactor()
        {
            _collisionsEventsEnablerCallbackInstance.Start();
        }

        public bool IsStartedAndAwoken { get; set; }

        public void OnAwakeByReactor()
        {
            OnEnable();
        }

        public void OnUpdateByReactor()
        {
            Update();
        }

        public void OnFixedUpdateByReactor()
        {

        }

        public void OnDestroyByReactor()
        {
            OnDisable();
        }

        private class CollisionsEventsEnablerCallback : BCollisionCallbacksDefault
        {
            public EventHandler<CollisionEventArgs> CollisionEntersEvent;

            private GameObject _collidingGameObject;
            public override void BOnCollisionEnter(BulletSharp.CollisionObject other,
                PersistentManifoldList manifoldList)
            {
                // Only the latest enter before the manifolds are visited is kept, so several
                // enters in one pass yield a single event for the last body. The other object's
                // UserObject must be a BRigidBody or the cast throws.
                _collidingGameObject = ((BRigidBody)other.UserObject).gameObject;
            }

            public override void OnFinishedVisitingManifolds()
            {
                base.OnFinishedVisitingManifolds();

                if (_collidingGameObject != null)
                {
                    CollisionEntersEvent?.Invoke(this, new CollisionEventArgs(_collidingGameObject));
                    // Setting this to null allow us to avoid sendind twice the event in the very rare event
                    // of simultaneous collisions detection in two non sequential frames
                    _collidingGameObject = null;
                }
            }
        }
    }
}
