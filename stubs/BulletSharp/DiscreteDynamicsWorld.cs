// Stand-in for BulletSharp.DiscreteDynamicsWorld (BulletSharp): the dynamics world the program creates.
namespace BulletSharp
{
    /// <summary>
    /// The dynamics world; Jitter2 brings its own broadphase, dispatcher and solver, so it needs no arguments.
    /// </summary>
    public class DiscreteDynamicsWorld : DynamicsWorld
    {
    }
}
