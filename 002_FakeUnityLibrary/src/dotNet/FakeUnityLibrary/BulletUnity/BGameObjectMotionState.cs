using BulletSharp;
using RalraDor.Metaverse.FakeUnity.Extensions;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// Links a Bullet body to a game object's transform: the body starts where the game object is, and the game
    /// object follows the body after each step.
    /// </summary>
    internal class BGameObjectMotionState : MotionState
    {
        private readonly Transform _transform;

        internal BGameObjectMotionState(Transform transform)
        {
            _transform = transform;
        }

        public override void GetWorldTransform(out BulletSharp.Math.Matrix worldTrans)
        {
            worldTrans = WorldTransformOf(_transform);
        }

        public override void SetWorldTransform(ref BulletSharp.Math.Matrix worldTrans)
        {
            _transform.position = worldTrans.Origin.ToUnity();
            _transform.rotation = worldTrans.Orientation.ToUnity();
        }

        /// <summary>
        /// The Bullet transform of a game object's position and rotation.
        /// </summary>
        internal static BulletSharp.Math.Matrix WorldTransformOf(Transform transform)
        {
            BulletSharp.Math.Matrix worldTransform = BulletSharp.Math.Matrix.Identity;
            worldTransform.Orientation = transform.rotation.ToBullet();
            worldTransform.Origin = transform.position.ToBullet();
            return worldTransform;
        }
    }
}
