// Stand-in for BulletSharp.Dispatcher (BulletSharp): the contact manifolds of the last step, read from Jitter2's
// arbiters; it also keeps a NoContactResponse body's contacts out of Jitter2's solver while reporting them.
using System.Collections.Generic;
using System.Numerics;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.Dynamics;
using Jitter2.LinearMath;
using JRigidBody = Jitter2.Dynamics.RigidBody;

namespace BulletSharp
{
    /// <summary>
    /// Finds out which bodies touch; after each simulation step it holds one manifold per touching pair of shapes.
    /// </summary>
    public class Dispatcher : INarrowPhaseFilter
    {
        private readonly List<PersistentManifold> _manifolds = new List<PersistentManifold>();

        internal Dispatcher()
        {
        }

        /// <summary>
        /// The number of contact manifolds after the last step.
        /// </summary>
        public int NumManifolds
        {
            get { return _manifolds.Count; }
        }

        /// <summary>
        /// The contact manifold at an index below NumManifolds.
        /// </summary>
        public PersistentManifold GetManifoldByIndexInternal(int index)
        {
            return _manifolds[index];
        }

        /// <summary>
        /// Forgets the manifolds before a step; the step adds those of NoContactResponse bodies.
        /// </summary>
        internal void BeginStep()
        {
            _manifolds.Clear();
        }

        /// <summary>
        /// Adds a manifold for each Jitter2 arbiter, that is each pair of shapes still in contact.
        /// </summary>
        internal void EndSteps(World world)
        {
            foreach (JRigidBody body in world.RigidBodies)
            {
                foreach (Arbiter arbiter in body.Contacts)
                {
                    if (arbiter.Body1 == body && body.Tag is CollisionObject body0 && arbiter.Body2.Tag is CollisionObject body1)
                    {
                        int numContacts = BitOperations.PopCount(arbiter.Handle.Data.UsageMask & ContactData.MaskContactAll);
                        _manifolds.Add(new PersistentManifold(body0, body1, numContacts));
                    }
                }
            }
        }

        /// <summary>
        /// Called by Jitter2 for each pair of shapes that collide: a pair with a NoContactResponse body is reported
        /// and kept out of the solver.
        /// </summary>
        bool INarrowPhaseFilter.Filter(RigidBodyShape shapeA, RigidBodyShape shapeB,
            ref JVector pointA, ref JVector pointB, ref JVector normal, ref float penetration)
        {
            CollisionObject body0 = (CollisionObject)shapeA.RigidBody.Tag;
            CollisionObject body1 = (CollisionObject)shapeB.RigidBody.Tag;
            if (((body0.CollisionFlags | body1.CollisionFlags) & CollisionFlags.NoContactResponse) == 0)
                return true;
            _manifolds.Add(new PersistentManifold(body0, body1, 1));
            return false;
        }
    }
}
