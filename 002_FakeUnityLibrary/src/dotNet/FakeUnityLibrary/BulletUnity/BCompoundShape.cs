using BulletSharp;
using RalraDor.Metaverse.FakeUnity.Extensions;

namespace RalraDor.Metaverse.FakeUnity.BulletUnity
{
    /// <summary>
    /// A shape made of the BBoxShapes of the game object's children, each where its child is.
    /// </summary>
    public class BCompoundShape : BCollisionShape
    {
        private readonly CompoundShape _compoundShape = new CompoundShape();

        /// <summary>
        /// Adds the box of each child that has one, placed as the child is relative to this game object; called once
        /// the children are built.
        /// </summary>
        public void PostBuildCompoundShape()
        {
            Quaternion toLocal = Quaternion.Inverse(transform.rotation);
            foreach (Transform child in transform.ChildrenTransforms)
            {
                BBoxShape boxShape = child.GetComponent<BBoxShape>();
                if (boxShape != null)
                {
                    BulletSharp.Math.Matrix childTransform = BulletSharp.Math.Matrix.Identity;
                    childTransform.Orientation = (toLocal * child.rotation).ToBullet();
                    childTransform.Origin = (toLocal * (child.position - transform.position)).ToBullet();
                    _compoundShape.AddChildShape(childTransform, boxShape.GetCollisionShape());
                }
            }
        }

        internal override CollisionShape GetCollisionShape()
        {
            return _compoundShape;
        }
    }
}
