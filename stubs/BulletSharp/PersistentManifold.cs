// Stand-in for BulletSharp.PersistentManifold (BulletSharp): a pair of bodies in contact after a step.
namespace BulletSharp
{
    /// <summary>
    /// The contact between two bodies after the last simulation step.
    /// </summary>
    public class PersistentManifold
    {
        internal PersistentManifold(CollisionObject body0, CollisionObject body1, int numContacts)
        {
            Body0 = body0;
            Body1 = body1;
            NumContacts = numContacts;
        }

        /// <summary>
        /// The first body.
        /// </summary>
        public CollisionObject Body0 { get; }

        /// <summary>
        /// The second body.
        /// </summary>
        public CollisionObject Body1 { get; }

        /// <summary>
        /// The number of contact points between them.
        /// </summary>
        public int NumContacts { get; }
    }
}
