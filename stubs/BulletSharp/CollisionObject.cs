// Stand-in for BulletSharp.CollisionObject (BulletSharp): a body of the world. Its state lives here until it is
// added to a world, then in the Jitter2 body that stands for it there.
using BulletSharp.Math;
using Jitter2;
using Jitter2.Dynamics;
using Jitter2.LinearMath;
using JRigidBody = Jitter2.Dynamics.RigidBody;

namespace BulletSharp
{
    /// <summary>
    /// A body of a collision world: its transform, flags, activation and the program's object it belongs to.
    /// </summary>
    public abstract class CollisionObject
    {
        private Matrix _worldTransform = Matrix.Identity;
        private CollisionFlags _collisionFlags;

        /// <summary>
        /// The Jitter2 body standing for this object while it is in a world, else null.
        /// </summary>
        internal JRigidBody JitterBody { get; private set; }

        /// <summary>
        /// The program's object this body belongs to.
        /// </summary>
        public object UserObject { get; set; }

        /// <summary>
        /// The body's place and rotation in the world.
        /// </summary>
        public Matrix WorldTransform
        {
            get
            {
                if (JitterBody == null)
                    return _worldTransform;
                Matrix worldTransform = Matrix.Identity;
                worldTransform.Orientation = Quaternion.FromJitter(JitterBody.Orientation);
                worldTransform.Origin = Vector3.FromJitter(JitterBody.Position);
                return worldTransform;
            }
            set
            {
                _worldTransform = value;
                if (JitterBody != null)
                {
                    JitterBody.Position = value.Origin.ToJitter();
                    JitterBody.Orientation = value.Orientation.ToJitter();
                }
            }
        }

        /// <summary>
        /// Whether the body is dynamic (None), static, kinematic, and whether its contacts push anything.
        /// </summary>
        public CollisionFlags CollisionFlags
        {
            get { return _collisionFlags; }
            set
            {
                _collisionFlags = value;
                if (JitterBody != null)
                    ApplyMotionType();
            }
        }

        /// <summary>
        /// Whether the body is awake in its world (a body at rest for a while falls asleep).
        /// </summary>
        public bool IsActive
        {
            get { return JitterBody != null && JitterBody.IsActive; }
        }

        /// <summary>
        /// Wakes the body up at the next step (a static body stays asleep).
        /// </summary>
        public void Activate(bool forceActivation = false)
        {
            JitterBody?.SetActivationState(true);
        }

        /// <summary>
        /// The Jitter2 motion type the flags ask for.
        /// </summary>
        internal virtual MotionType JitterMotionType
        {
            get
            {
                if ((_collisionFlags & CollisionFlags.KinematicObject) != 0)
                    return MotionType.Kinematic;
                return (_collisionFlags & CollisionFlags.StaticObject) != 0 ? MotionType.Static : MotionType.Dynamic;
            }
        }

        /// <summary>
        /// Creates the Jitter2 body standing for this object in a world.
        /// </summary>
        internal virtual void AddToWorld(World world)
        {
            JitterBody = world.CreateRigidBody();
            JitterBody.Tag = this;
            WorldTransform = _worldTransform;
            ApplyMotionType();
        }

        /// <summary>
        /// Keeps the body's state and removes its Jitter2 body from the world.
        /// </summary>
        internal virtual void RemoveFromWorld(World world)
        {
            _worldTransform = WorldTransform;
            world.Remove(JitterBody);
            JitterBody = null;
        }

        private void ApplyMotionType()
        {
            MotionType motionType = JitterMotionType;
            if (JitterBody.MotionType == motionType)
                return;
            JitterBody.MotionType = motionType;
            if (motionType == MotionType.Kinematic)
            {
                // Bullet moves a kinematic body only through its transform, never by a velocity.
                JitterBody.Velocity = JVector.Zero;
                JitterBody.AngularVelocity = JVector.Zero;
            }
        }
    }
}
