// Stand-in for BulletSharp.CollisionFlags (BulletSharp): how a body takes part in the simulation,
// with Bullet's values; CollisionObject maps them onto Jitter2's motion types.
using System;

namespace BulletSharp
{
    /// <summary>
    /// Flags of a collision object.
    /// </summary>
    [Flags]
    public enum CollisionFlags
    {
        /// <summary>
        /// A dynamic body: moved by gravity, impulses and contacts.
        /// </summary>
        None = 0,

        /// <summary>
        /// A body that never moves.
        /// </summary>
        StaticObject = 1,

        /// <summary>
        /// A body moved only by setting its transform; it pushes dynamic bodies.
        /// </summary>
        KinematicObject = 2,

        /// <summary>
        /// A body whose contacts are reported but push nothing.
        /// </summary>
        NoContactResponse = 4
    }
}
