// Stand-in for BulletSharp.ClosestRayResultCallback (BulletSharp): the nearest hit of a ray test.
using System;
using BulletSharp.Math;

namespace BulletSharp
{
    /// <summary>
    /// Receives the nearest body a ray test hits, and where.
    /// </summary>
    public class ClosestRayResultCallback : IDisposable
    {
        private readonly Vector3 _rayFromWorld;
        private readonly Vector3 _rayToWorld;

        /// <summary>
        /// Prepares for a ray from one point to another.
        /// </summary>
        public ClosestRayResultCallback(ref Vector3 rayFromWorld, ref Vector3 rayToWorld)
        {
            _rayFromWorld = rayFromWorld;
            _rayToWorld = rayToWorld;
        }

        /// <summary>
        /// Whether the ray hit a body.
        /// </summary>
        public bool HasHit
        {
            get { return CollisionObject != null; }
        }

        /// <summary>
        /// The nearest body hit, or null.
        /// </summary>
        public CollisionObject CollisionObject { get; private set; }

        /// <summary>
        /// Where the ray hit that body.
        /// </summary>
        public Vector3 HitPointWorld { get; private set; }

        /// <summary>
        /// Nothing to release: the stand-in holds no native memory.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Records the hit at a fraction of the way from the ray's start to its end.
        /// </summary>
        internal void SetHit(CollisionObject collisionObject, float hitFraction)
        {
            CollisionObject = collisionObject;
            HitPointWorld = new Vector3(
                _rayFromWorld.X + (_rayToWorld.X - _rayFromWorld.X) * hitFraction,
                _rayFromWorld.Y + (_rayToWorld.Y - _rayFromWorld.Y) * hitFraction,
                _rayFromWorld.Z + (_rayToWorld.Z - _rayFromWorld.Z) * hitFraction);
        }
    }
}
