// Stand-in for BulletSharp.DynamicsWorld (BulletSharp): rigid bodies, gravity and the fixed-step simulation,
// each step handed on to Jitter2's World.Step.
using System.Collections.Generic;
using BulletSharp.Math;

namespace BulletSharp
{
    /// <summary>
    /// A collision world that simulates its rigid bodies.
    /// </summary>
    public abstract class DynamicsWorld : CollisionWorld
    {
        private readonly List<RigidBody> _rigidBodies = new List<RigidBody>();
        private Vector3 _gravity = new Vector3(0f, -10f, 0f);
        private float _localTime;

        /// <summary>
        /// The world's gravity, given to every body in it (Bullet's default is 10 m/s² down the Y axis).
        /// </summary>
        public Vector3 Gravity
        {
            get { return _gravity; }
            set
            {
                _gravity = value;
                foreach (RigidBody rigidBody in _rigidBodies)
                    rigidBody.Gravity = value;
            }
        }

        /// <summary>
        /// Adds a body to the world; it takes the world's gravity.
        /// </summary>
        public void AddRigidBody(RigidBody body)
        {
            body.Gravity = _gravity;
            body.AddToWorld(JitterWorld);
            _rigidBodies.Add(body);
        }

        /// <summary>
        /// Removes a body from the world; it keeps its transform and velocities.
        /// </summary>
        public void RemoveRigidBody(RigidBody body)
        {
            _rigidBodies.Remove(body);
            body.RemoveFromWorld(JitterWorld);
        }

        /// <summary>
        /// Advances the simulation by timeStep seconds in fixed steps of fixedTimeStep, at most maxSubSteps of them,
        /// keeping the rest of the time for the next call (maxSubSteps 0: one step of timeStep).
        /// Afterwards the motion states get the moved bodies and the dispatcher the touching pairs.
        /// Returns the number of fixed steps the time called for.
        /// </summary>
        public int StepSimulation(float timeStep, int maxSubSteps = 1, float fixedTimeStep = 1f / 60f)
        {
            int numSimulationSubSteps;
            if (maxSubSteps == 0)
            {
                fixedTimeStep = timeStep;
                numSimulationSubSteps = 1;
                maxSubSteps = 1;
            }
            else
            {
                _localTime += timeStep;
                numSimulationSubSteps = (int)(_localTime / fixedTimeStep);
                _localTime -= numSimulationSubSteps * fixedTimeStep;
            }

            int clampedSimulationSteps = System.Math.Min(numSimulationSubSteps, maxSubSteps);
            for (int i = 0; i < clampedSimulationSteps; i++)
            {
                Dispatcher.BeginStep();
                foreach (RigidBody rigidBody in _rigidBodies)
                    rigidBody.ApplyGravity();
                JitterWorld.Step(fixedTimeStep, false);
            }

            if (clampedSimulationSteps > 0)
            {
                foreach (RigidBody rigidBody in _rigidBodies)
                    rigidBody.SynchronizeMotionState();
                Dispatcher.EndSteps(JitterWorld);
            }
            return numSimulationSubSteps;
        }
    }
}
