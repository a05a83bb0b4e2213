// Stand-in for BulletSharp.RigidBodyConstructionInfo (BulletSharp): what a rigid body is built from.
namespace BulletSharp
{
    /// <summary>
    /// The mass, motion state and shape of a rigid body to build.
    /// </summary>
    public class RigidBodyConstructionInfo
    {
        /// <summary>
        /// Gathers what a rigid body is built from. A mass of 0 makes a body that never moves; the motion state may be null.
        /// </summary>
        public RigidBodyConstructionInfo(float mass, MotionState motionState, CollisionShape collisionShape)
        {
            Mass = mass;
            MotionState = motionState;
            CollisionShape = collisionShape;
        }

        /// <summary>
        /// The body's mass in kilograms; 0 for a body that never moves.
        /// </summary>
        public float Mass { get; set; }

        /// <summary>
        /// The body's motion state, or null.
        /// </summary>
        public MotionState MotionState { get; set; }

        /// <summary>
        /// The body's shape.
        /// </summary>
        public CollisionShape CollisionShape { get; set; }
    }
}
