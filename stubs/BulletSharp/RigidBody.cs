// Stand-in for BulletSharp.RigidBody (BulletSharp): a body with mass, velocities and its own gravity,
// handed on to a Jitter2 rigid body while it is in a world.
using BulletSharp.Math;
using Jitter2;
using Jitter2.Dynamics;
using Jitter2.LinearMath;

namespace BulletSharp
{
    /// <summary>
    /// A rigid body: a collision object with mass, velocities, gravity, impulses and an angular factor.
    /// </summary>
    public class RigidBody : CollisionObject
    {
        private readonly float _mass;
        private readonly MotionState _motionState;
        private readonly CollisionShape _collisionShape;
        private Vector3 _linearVelocity;
        private Vector3 _angularVelocity;
        private Vector3 _angularFactor = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// Builds a body from its mass, motion state (which gives its starting transform) and shape.
        /// </summary>
        public RigidBody(RigidBodyConstructionInfo constructionInfo)
        {
            _mass = constructionInfo.Mass;
            _motionState = constructionInfo.MotionState;
            _collisionShape = constructionInfo.CollisionShape;
            if (_motionState != null)
            {
                _motionState.GetWorldTransform(out Matrix startTransform);
                WorldTransform = startTransform;
            }
        }

        /// <summary>
        /// The body's own gravity; adding the body to a world sets it to the world's gravity.
        /// </summary>
        public Vector3 Gravity { get; set; }

        /// <summary>
        /// The body's velocity; only a dynamic body moves by it.
        /// </summary>
        public Vector3 LinearVelocity
        {
            get { return JitterBody == null ? _linearVelocity : Vector3.FromJitter(JitterBody.Velocity); }
            set
            {
                _linearVelocity = value;
                if (JitterBody != null && JitterBody.MotionType == MotionType.Dynamic)
                    JitterBody.Velocity = value.ToJitter();
            }
        }

        /// <summary>
        /// The body's angular velocity in radians per second; only a dynamic body turns by it.
        /// </summary>
        public Vector3 AngularVelocity
        {
            get { return JitterBody == null ? _angularVelocity : Vector3.FromJitter(JitterBody.AngularVelocity); }
            set
            {
                _angularVelocity = value;
                if (JitterBody != null && JitterBody.MotionType == MotionType.Dynamic)
                    JitterBody.AngularVelocity = value.ToJitter();
            }
        }

        /// <summary>
        /// Per world axis, whether the body may turn about it (0: locked, otherwise free).
        /// </summary>
        public Vector3 AngularFactor
        {
            get { return _angularFactor; }
            set
            {
                _angularFactor = value;
                if (JitterBody != null)
                {
                    JitterBody.AllowedMotion = MotionAxes.Linear
                        | (value.X != 0f ? MotionAxes.AngularX : MotionAxes.None)
                        | (value.Y != 0f ? MotionAxes.AngularY : MotionAxes.None)
                        | (value.Z != 0f ? MotionAxes.AngularZ : MotionAxes.None);
                }
            }
        }

        /// <summary>
        /// Bullet's clock of the time the body has spent at rest; a body falls asleep when it runs long enough.
        /// Jitter2 can only restart that clock, so setting it restarts the clock of an awake body, whatever the value.
        /// </summary>
        public float DeactivationTime
        {
            set
            {
                if (JitterBody != null && JitterBody.IsActive)
                    JitterBody.SetActivationState(true);
            }
        }

        /// <summary>
        /// Changes the velocity of a dynamic body by an impulse through its centre (and wakes it).
        /// </summary>
        public void ApplyCentralImpulse(Vector3 impulse)
        {
            JitterBody?.ApplyImpulse(impulse.ToJitter());
        }

        /// <summary>
        /// Changes the angular velocity of a dynamic body by an angular impulse (and wakes it).
        /// </summary>
        public void ApplyTorqueImpulse(Vector3 torque)
        {
            if (JitterBody != null && JitterBody.MotionType == MotionType.Dynamic)
                JitterBody.AngularVelocity += JVector.Transform(torque.ToJitter(), JitterBody.Data.InverseInertiaWorld);
        }

        /// <summary>
        /// A body without mass never moves, whatever its flags, as in Bullet.
        /// </summary>
        internal override MotionType JitterMotionType
        {
            get { return _mass == 0f && base.JitterMotionType == MotionType.Dynamic ? MotionType.Static : base.JitterMotionType; }
        }

        internal override void AddToWorld(World world)
        {
            base.AddToWorld(world);
            JitterBody.AddShapes(_collisionShape.CreateJitterShapes());
            if (_mass > 0f)
                JitterBody.SetMassInertia(_mass);
            // Gravity is each body's own in Bullet: the dynamics world applies it as a force.
            JitterBody.AffectedByGravity = false;
            // Bullet's bodies keep their speed: no damping.
            JitterBody.Damping = (0f, 0f);
            AngularFactor = _angularFactor;
            LinearVelocity = _linearVelocity;
            AngularVelocity = _angularVelocity;
        }

        internal override void RemoveFromWorld(World world)
        {
            _linearVelocity = LinearVelocity;
            _angularVelocity = AngularVelocity;
            base.RemoveFromWorld(world);
        }

        /// <summary>
        /// Pulls an awake dynamic body down by its own gravity during the next step.
        /// </summary>
        internal void ApplyGravity()
        {
            if (JitterBody.MotionType == MotionType.Dynamic)
                JitterBody.AddForce(Gravity.ToJitter() * JitterBody.Mass, false);
        }

        /// <summary>
        /// Hands the transform of an awake dynamic body to its motion state.
        /// </summary>
        internal void SynchronizeMotionState()
        {
            if (_motionState != null && JitterBody.MotionType == MotionType.Dynamic && JitterBody.IsActive)
            {
                Matrix worldTransform = WorldTransform;
                _motionState.SetWorldTransform(ref worldTransform);
            }
        }
    }
}
