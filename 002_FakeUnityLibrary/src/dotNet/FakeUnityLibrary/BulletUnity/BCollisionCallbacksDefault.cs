using System.Collections.Generic;
using BulletSharp;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// Collision callbacks of a game object's BCollisionObject: after each step the world hands them the object's
    /// contacts, then OnFinishedVisitingManifolds calls BOnCollisionEnter once for each object newly in contact.
    /// </summary>
    public class BCollisionCallbacksDefault : MonoBehaviour
    {
        private Dictionary<CollisionObject, PersistentManifoldList> _contactsOfThisStep = new Dictionary<CollisionObject, PersistentManifoldList>();
        private Dictionary<CollisionObject, PersistentManifoldList> _contactsOfLastStep = new Dictionary<CollisionObject, PersistentManifoldList>();

        /// <summary>
        /// The contact manifolds between the object and one other object in a step.
        /// </summary>
        public class PersistentManifoldList
        {
            internal List<PersistentManifold> Manifolds { get; } = new List<PersistentManifold>();
        }

        /// <summary>
        /// Registers these callbacks with the game object's BCollisionObject.
        /// </summary>
        public void Start()
        {
            GetComponent<BCollisionObject>()?.AddOnCollisionCallbackEventHandler(this);
        }

        /// <summary>
        /// Called once per step for each other object that came into contact with this one in that step.
        /// </summary>
        public virtual void BOnCollisionEnter(CollisionObject other, PersistentManifoldList manifoldList)
        {
        }

        /// <summary>
        /// Called after the step's contacts were visited: calls BOnCollisionEnter for each object in contact now but
        /// not after the step before.
        /// </summary>
        public virtual void OnFinishedVisitingManifolds()
        {
            foreach (KeyValuePair<CollisionObject, PersistentManifoldList> contact in _contactsOfThisStep)
            {
                if (!_contactsOfLastStep.ContainsKey(contact.Key))
                {
                    BOnCollisionEnter(contact.Key, contact.Value);
                }
            }
            _contactsOfLastStep = _contactsOfThisStep;
            _contactsOfThisStep = new Dictionary<CollisionObject, PersistentManifoldList>();
        }

        /// <summary>
        /// Records a contact manifold of the step between the object and another one.
        /// </summary>
        internal void OnVisitPersistentManifold(CollisionObject other, PersistentManifold manifold)
        {
            if (!_contactsOfThisStep.TryGetValue(other, out PersistentManifoldList manifoldList))
            {
                manifoldList = new PersistentManifoldList();
                _contactsOfThisStep.Add(other, manifoldList);
            }
            manifoldList.Manifolds.Add(manifold);
        }
    }
}
