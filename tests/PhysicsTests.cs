/*
 * Drives Bullet physics through the engine reactor's physics world. Each test builds boxes with
 * Box, which adds their rigid bodies to the one world the constructor creates, then calls Step to
 * run fixed updates and checks the Transforms the steps write back. The tests cover falling and
 * resting, pausing, collision-enter events, ray tests before and after a body is destroyed, and
 * direct position, rotation and impulse changes.
 */
using System.Collections.Generic;
using BulletSharp;
using Godot;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.Extensions;
using Xunit;
using Quaternion = RalraDor.Metaverse.FakeUnity.Quaternion;
using Vector3 = RalraDor.Metaverse.FakeUnity.Vector3;

namespace RalraDor.Tests
{
    [Collection("Godot")]
    public class PhysicsTests
    {
        private readonly EngineReactorPhysicsWorld _stepper;

        public PhysicsTests()
        {
            GameObject scenery = new GameObject();
            scenery.BuildFromGodotNode3D(scenery, new Node3D { Name = "Scenery" });
            // The world component is initialized before any body is created, since every Box
            // registers its body in this PhysicWorld.
            _stepper = scenery.AddComponent<EngineReactorPhysicsWorld>();
            _stepper.Initialize(scenery);
        }

        /// <summary>
        /// The box shape's LocalScaling is set to the half extent on every axis, so halfExtent 5
        /// gives a cube 10 wide; StaticObject with mass 0 makes fixed ground.
        /// </summary>
        private BRigidBody Box(string name, Vector3 position, float halfExtent, CollisionFlags flags, float mass)
        {
            GameObject go = new GameObject();
            go.BuildFromGodotNode3D(go, new Node3D { Name = name });
            go.transform.position = position;
            go.AddComponent<BBoxShape>().LocalScaling = new Vector3(halfExtent, halfExtent, halfExtent);
            BRigidBody body = go.AddComponent<BRigidBody>();
            body.collisionFlags = flags;
            body.mass = mass;
            body.world = _stepper.PhysicWorld;
            return body;
        }

        private void Step(int count)
        {
            for (int i = 0; i < count; i++)
                _stepper.OnFixedUpdateByReactor();
        }

        private static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.02);

        [Fact]
        public void DynamicBoxFallsOntoAStaticBoxAndRestsThereButStaysPutWhilePaused()
        {
            // The ground's top is at -4.5 + 5 = 0.5, so the crate, with a half extent of 0.5,
            // comes to rest with its centre at y 1.
            Box("Ground", new Vector3(0, -4.5f, 0), 5, CollisionFlags.StaticObject, 0);
            Transform crate = Box("Crate", new Vector3(0, 3, 0), 0.5f, CollisionFlags.None, 1).transform;
            // Ten steps only start the fall from 3: the crate has moved down but has not yet
            // reached 2.
            Step(10);
            float y = crate.position.y;
            Assert.InRange(y, 2, 2.95f);

            _stepper.PhysicWorld.lateUpdateHelper.SetPaused(true);
            Step(60);
            // Exact equality: while paused, the steps leave the Transform untouched.
            Assert.Equal(y, crate.position.y);
            // The editor moves the object while paused: the body starts again from there.
            crate.position = new Vector3(3, 3, 0);
            _stepper.PhysicWorld.lateUpdateHelper.SetPaused(false);
            // 300 steps let the crate fall from its new spot and settle at x 3, y 1, upright.
            Step(300);
            Near(3, crate.position.x);
            Near(1, crate.position.y);
            Near(1, crate.up.y);
        }

        [Fact]
        public void CollisionsEventsEnablerRaisesCollisionEntersOnceWithTheOtherGameObject()
        {
            // The ground's top is at y 2, so the crate starting at 4 falls onto it and, once
            // settled, must not raise the event a second time.
            BRigidBody ground = Box("Ground", new Vector3(0, 0, 0), 2, CollisionFlags.StaticObject, 0);
            BRigidBody crate = Box("Crate", new Vector3(0, 4, 0), 0.5f, CollisionFlags.None, 1);
            CollisionsEventsEnabler enabler = crate.gameObject.AddComponent<CollisionsEventsEnabler>();
            // Both reactor hooks are run before subscribing to the event.
            enabler.OnAwakeByReactor();
            enabler.OnStartByReactor();
            List<GameObject> colliders = new List<GameObject>();
            enabler.CollisionEntersEvent += (sender, args) => colliders.Add(args.Collider);

            Step(300);
            Assert.Same(ground.gameObject, Assert.Single(colliders));
        }

        [Fact]
        public void RayTestReportsTheNearestBodyUntilItsGameObjectIsDestroyed()
        {
            // The near box spans z 4 to 6, so the ray from the origin along z first meets its face
            // at z 4.
            BRigidBody near = Box("Near", new Vector3(0, 0, 5), 1, CollisionFlags.StaticObject, 0);
            BRigidBody far = Box("Far", new Vector3(0, 0, 10), 1, CollisionFlags.StaticObject, 0);
            BulletSharp.Math.Vector3 from = Vector3.zero.ToBullet();
            BulletSharp.Math.Vector3 to = new Vector3(0, 0, 20).ToBullet();
            ClosestRayResultCallback callback = new ClosestRayResultCallback(ref from, ref to);
            _stepper.PhysicWorld.world.RayTest(from, to, callback);
            Assert.Same(near, callback.CollisionObject.UserObject);
            Near(4, callback.HitPointWorld.Z);

            // A new callback is made because the old one still holds the first hit; after the
            // reactor's destroy hook, the ray reaches the far box.
            near.OnDestroyByReactor();
            callback = new ClosestRayResultCallback(ref from, ref to);
            _stepper.PhysicWorld.world.RayTest(from, to, callback);
            Assert.Same(far, callback.CollisionObject.UserObject);
        }

        [Fact]
        public void SetPositionSetRotationAndAddImpulseShowInTheTransformAfterAStep()
        {
            BRigidBody body = Box("Body", new Vector3(0, 10, 0), 0.5f, CollisionFlags.None, 2);
            // Gravity is zeroed, so only the impulse moves the body.
            body.m_rigidBody.Gravity = Vector3.zero.ToBullet();
            body.SetPosition(new Vector3(1, 2, 3));
            body.SetRotation(Quaternion.Euler(0, 90, 0));
            // An impulse of 120 on mass 2 gives a velocity of 60 along x; the test expects one
            // step to carry x from 1 to 2.
            body.AddImpulse(new Vector3(120, 0, 0));
            Step(1);

            Near(2, body.transform.position.x);
            Near(2, body.transform.position.y);
            Near(3, body.transform.position.z);
            Near(90, body.transform.rotation.eulerAngles.y);
        }
    }
}
