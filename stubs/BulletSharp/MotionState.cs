// Stand-in for BulletSharp.MotionState (BulletSharp): how the engine hands a body's transform to the program.
using BulletSharp.Math;

namespace BulletSharp
{
    /// <summary>
    /// Links a rigid body to the program's object: it gives the body's starting transform and receives the
    /// transform of a moving (dynamic, awake) body after each simulation step.
    /// </summary>
    public abstract class MotionState
    {
        /// <summary>
        /// Gives the transform the body starts from.
        /// </summary>
        public abstract void GetWorldTransform(out Matrix worldTrans);

        /// <summary>
        /// Receives the body's transform after a simulation step.
        /// </summary>
        public abstract void SetWorldTransform(ref Matrix worldTrans);
    }
}
