/*
 * Runs one flying drone in a physics scene: Initialize and Awake set it up, then Update and
 * FixedUpdate step it, called either by the engine or by the reactor hooks at the end of the
 * class. In FixedUpdate an autonomous drone now and then fetches a leave position and flies there
 * kinematically, while a non-autonomous one follows a lerped animation goal or takes the state
 * that UpdateMoveInfo reads from the pipe-separated record built by GetMoveInfo. Every 0.2 s after
 * a first 6 s wait, AnalyseEnvironment casts rays in a cone around the cannon, and a hit on a
 * player-named object locks the cannon onto it and fires a bullet. Counted hits switch the drone
 * to falling under gravity, and Explode starts a countdown that ends in DestroyImmediate. Events
 * tell listeners about beach collisions, local-player hits and leaving.
 */
using System;
using System.Collections.Generic;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using BulletSharp;

namespace RalraDor.Metaverse.CommonLibrary.Outdoor
{
    /// <summary>
    /// Implements IEngineReactorBehaviour so a reactor can drive the private Awake, Update and
    /// FixedUpdate through the On...ByReactor methods.
    /// </summary>
    public class OutdoorFlyingDroneIA : MonoBehaviour, IEngineReactorBehaviour
    {
        /// <summary>
        /// Raised when the drone's collider touches an object whose lowercased name contains
        /// "plage".
        /// </summary>
        public EventHandler<EventArgs> HitAndDestroyedByUser;
        /// <summary>
        /// Raised only from HitByPlayer, before the hit is counted, so listeners run before a crash
        /// can start.
        /// </summary>
        public EventHandler<EventArgs> HitByLocalPlayer;
        /// <summary>
        /// Raised once from FixedUpdate when the drone gets within 0.01 of _leaveToPosition;
        /// _hasLeft stops it from firing again.
        /// </summary>
        public EventHandler<EventArgs> HasLeftThroughAVortex;

        private GameContext _gameContextInstance;

        /// <summary>
        /// Update and FixedUpdate check only this flag, but FixedUpdate also uses _body from Awake,
        /// so both Initialize and Awake must have run before stepping; IsReady reports that.
        /// </summary>
        private bool _isInitialized = false;
        private bool _isAwoken = false;

        /// <summary>
        /// When true, FixedUpdate runs the decision countdown; when false, the drone follows the
        /// goal from SetNewAnimationPositionGoal, blended by SetAnimationPositionProgress.
        /// </summary>
        private bool _isAutonomous;

        private BRigidBody _body;
        private Vector3 _initialDirection;
        /// <summary>
        /// Seconds until the first DecideWhatToDo; after that it is reset to a random whole number
        /// from 4 to 7, since Next excludes its upper bound.
        /// </summary>
        private float _countDownToNextDecision = 6;
        /// <summary>
        /// Seconds until the first AnalyseEnvironment; after that it is reset to 0.2, so scans run
        /// about five times a second.
        /// </summary>
        private float _countDownToNextAnalysis = 6;
        /// <summary>
        /// Multiplies _initialDirection for the single impulse given on the first FixedUpdate; a
        /// unit direction gives an impulse of length 1250.
        /// </summary>
        private float _initialImpulseForce = 1250;
        /// <summary>
        /// Seconds during which the body keeps the NoContactResponse flags set in Awake; when this
        /// reaches zero the saved flags come back.
        /// </summary>
        private float _initialDelayWithCollisionDetection = 6;
        private bool _initialDirectionApplied = false;
        /// <summary>
        /// Flags read from the body in Awake, restored after the initial delay and on every fixed
        /// step while crashing.
        /// </summary>
        private CollisionFlags _initialCollisionFlags;

        private bool _gotHit = false;
        private int _gotHitCount = 0;
        /// <summary>
        /// With this at 1, the first counted hit starts the crash.
        /// </summary>
        private int _destroyAfterHitCount = 1;
        /// <summary>
        /// DisplayHitMark sets this to 0.08 s; Update counts it down and clears _gotHit once it
        /// drops below zero.
        /// </summary>
        public float _hitMarkCountdown = 0;
        /// <summary>
        /// Once true, Update stops moving the cannon and FixedUpdate applies gravity and free
        /// rotation; CountHit will not start the crash a second time. UpdateMoveInfo can also set
        /// it from received state.
        /// </summary>
        private bool _isCrashing = false;
        private bool _shouldCreateCoin = false;

        private GameObject _bulletsContainerGO;

        private GameObject _rotuleCanonGO;
        private GameObject _canonGO;
        private bool _canonIntitalRotationStored = false;
        /// <summary>
        /// Cannon angles in degrees and their rates in degrees per second. The altitude moves back
        /// and forth between about 30 and 55 as its rate changes sign, while the azimuth keeps
        /// growing at 40 per second and is never wrapped.
        /// </summary>
        private float _canonAzimuthRotationInDegrees = 0;
        private float _canonAltitudeRotationInDegrees = 45;
        private float _canonAltitudeCurrentMove = 20;
        private float _canonAzimuthCurrentMove = 40;
        /// <summary>
        /// Rotation of the cannon joint captured on the first Update; each sweep frame starts again
        /// from it, so Rotate calls don't build up on the transform.
        /// </summary>
        private Quaternion _intitialRotuleCanonRotation;

        /// <summary>
        /// Keyed by object name; only the first position seen for a name is kept.
        /// </summary>
        private Dictionary<string, Vector3> _encounterdGOAndPositions;

        private bool _hasPositionGoal;
        private Vector3 _positionGoal;
        private Vector3 _initialPosition;
        /// <summary>
        /// Blend factor from _initialPosition to _positionGoal: 0 gives the start and 1 the goal,
        /// e.g. 0.5 between (0,0,0) and (10,0,0) puts the body at (5,0,0).
        /// </summary>
        private float _animationPositionProgress;

        private bool _shouldLeave = false;
        /// <summary>
        /// Called each time a leave is decided, so the destination is fetched fresh every time.
        /// </summary>
        private Func<Vector3> _getLeavePositionFunc;
        private bool _hasLeft = false;
        private Vector3 _leaveToPosition;

        private bool _hasDetectedTarget = false;
        private Vector3 _targetPosition = Vector3.zero;
        /// <summary>
        /// Seconds since a scan last saw a player; FixedUpdate adds to it every non-crashing step,
        /// and AnalyseEnvironment drops the target once it passes 2.
        /// </summary>
        private float _delaySinceTargetWasLost = 0;

        private AudioSource _fireAudioSource;
        private AudioSource _fireAudioSourceAlt;
        private AudioSource _engineAudioSource;
        private AudioSource _hitByLaserAudioSource;
        private AudioSource _fallingAudioSource;
        private AudioSource _explodeAudioSource;

        private bool _isExploding = false;
        /// <summary>
        /// Seconds from Explode until the game object is destroyed.
        /// </summary>
        private float _explodingDurationCountDown = 3;

        public string DroneId { get; private set; }

        /// <summary>
        /// Must run before the drone is stepped. It names the game object from droneId and finds
        /// the RotuleCanon child and its Canon child, which the scan, the gizmos and shooting all
        /// use.
        /// </summary>
        public void Initialize(GameContext gameContextInstance, string droneId, bool isAutonomous, Vector3 initialDirection, Func<Vector3> getLeavePositionFunc)
        {
            gameObject.name = "Drone_" + droneId;

            _gameContextInstance = gameContextInstance;
            DroneId = droneId;
            _isAutonomous = isAutonomous;
            _initialDirection = initialDirection;
            _getLeavePositionFunc = getLeavePositionFunc;

            _encounterdGOAndPositions = new Dictionary<string, Vector3>();

            _rotuleCanonGO = transform.Find("RotuleCanon").gameObject;
            _canonGO = _rotuleCanonGO.transform.Find("Canon").gameObject;

            _isInitialized = true;
        }        

        /// <summary>
        /// Reads the rigid body, turns off contact response until the initial delay has passed, and
        /// limits rotation to the Y axis. The bullets container is looked up two levels above the
        /// drone, so the drone's grandparent must have a "_bulletsContainer" child.
        /// </summary>
        private void Awake()
        {
            _body = GetComponent<BRigidBody>();
            _initialCollisionFlags = _body.collisionFlags;
            _body.collisionFlags = CollisionFlags.NoContactResponse;
            _body.angularFactor = new Vector3(0, 1, 0);
            // Collision entries reach CollisionEventsEnabler_onCollisionEnters, which only acts on
            // names containing "plage".
            gameObject.GetComponent<CollisionsEventsEnabler>().CollisionEntersEvent += CollisionEventsEnabler_onCollisionEnters;

            _bulletsContainerGO = transform.parent.parent.Find("_bulletsContainer").gameObject;

            _fireAudioSource = transform.Find("FireAudioSource").GetComponent<AudioSource>();
            _fireAudioSourceAlt = transform.Find("FireAudioSourceAlt").GetComponent<AudioSource>();
            _engineAudioSource = transform.Find("EngineAudioSource").GetComponent<AudioSource>();
            _hitByLaserAudioSource = transform.Find("HitByLaserAudioSource").GetComponent<AudioSource>();
            _fallingAudioSource = transform.Find("FallingAudioSource").GetComponent<AudioSource>();
            _explodeAudioSource = transform.Find("ExplodeAudioSource").GetComponent<AudioSource>();

            _isAwoken = true;
        }

        public bool IsReady()
        {
            return _isInitialized && _isAwoken;
        }

        /// <summary>
        /// Makes the body kinematic and takes its current position as the start of the lerp.
        /// FixedUpdate applies the lerp only to non-autonomous drones that are not leaving, and
        /// nothing changes if Awake has not yet found the body.
        /// </summary>
        public void SetNewAnimationPositionGoal(Vector3 newAnimationPositionGoal, int animationDuration)
        {
            if (_body != null)
            {
                _hasPositionGoal = true;
                _body.collisionFlags = CollisionFlags.KinematicObject;
                _positionGoal = newAnimationPositionGoal;
                _initialPosition = transform.position;
            }
        }

        public void SetAnimationPositionProgress(float progress)
        {
            _animationPositionProgress = progress;
        }        

        /// <summary>
        /// Builds a pipe-separated record: id, position, rotation, velocity, angular velocity, the
        /// four cannon values, the leave flag and target, and the crash flag. Fields follow the
        /// order of UpdateMoveInfo's parameters. Invariant culture keeps a period as the decimal
        /// mark, e.g. position (1.5,2,0) becomes "1.5;2;0".
        /// </summary>
        public string GetMoveInfo()
        {
            return
                DroneId.ToString() + "|" +
                V3ToString(this.transform.position) + "|" +
                QToString(this.transform.rotation) + "|" +
                V3ToString(this._body.velocity) + "|" +
                V3ToString(this._body.angularVelocity) + "|" +

                _canonAltitudeRotationInDegrees.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                _canonAltitudeCurrentMove.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                _canonAzimuthRotationInDegrees.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                _canonAzimuthCurrentMove.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +

                _shouldLeave.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                V3ToString(this._leaveToPosition) + "|" +
                _isCrashing.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies received state. While an animation goal is active, position and velocities are
        /// left to the lerp and only rotation, cannon, leave and crash values are taken.
        /// </summary>
        public void UpdateMoveInfo(Vector3 pos, Quaternion rot, Vector3 velocity, Vector3 angularVelocity,
            float canonAltitudeRotationInDegrees,
            float canonAltitudeCurrentMove,
            float canonAzimuthRotationInDegrees,
            float canonAzimuthCurrentMove,
            bool shouldLeave,
            Vector3 leaveToPosition,
            bool isCrashing)
        {
            if (!_hasPositionGoal)
            {
                _body.SetPosition(pos);
                _body.velocity = velocity;
                _body.angularVelocity = angularVelocity;
            }
            _body.SetRotation(rot);
            _canonAltitudeRotationInDegrees = canonAltitudeRotationInDegrees;
            _canonAltitudeCurrentMove = canonAltitudeCurrentMove;
            _canonAzimuthRotationInDegrees = canonAzimuthRotationInDegrees;
            _canonAzimuthCurrentMove = canonAzimuthCurrentMove;
            _shouldLeave = shouldLeave;
            _leaveToPosition = leaveToPosition;
            _isCrashing = isCrashing;
        }

        /// <summary>
        /// Fetches a fresh destination and marks the drone as leaving; FixedUpdate then moves it
        /// there kinematically.
        /// </summary>
        private void DecideWhatToDo()
        {            
            _leaveToPosition = _getLeavePositionFunc();
            _shouldLeave = true;
        }
        
        /// <summary>
        /// Starts a leave on request from outside, which also works for non-autonomous drones.
        /// </summary>
        public void ForceLeave()
        {
            _leaveToPosition = _getLeavePositionFunc();
            _shouldLeave = true;
        }

        /// <summary>
        /// Draws the 21 directions that AnalyseEnvironment scans: the cannon's up axis in cyan and
        /// 20 turned copies of it in magenta, each 45 units long.
        /// </summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + _canonGO.transform.up * 45);
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-20, -20, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(20, -20, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-13, -13, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(13, -13, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-7, -7, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(7, -7, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(7, 7, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-7, 7, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(13, 13, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-13, 13, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(20, 20, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-20, 20, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(0, 13, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(13, 0, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-13, 0, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(0, -13, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(0, 20, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(20, 0, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(-20, 0, 0) * _canonGO.transform.up * 45);
            Gizmos.DrawLine(_canonGO.transform.position, _canonGO.transform.position + Quaternion.Euler(0, -20, 0) * _canonGO.transform.up * 45);
        }

        /// <summary>
        /// Casts 21 rays from the drone to points 45 units along the cannon's up axis and along 20
        /// rotations of it by up to 20 degrees about x and y. Each player hit resets the lost timer
        /// and locks onto that object, and a later player hit in the same scan replaces the earlier
        /// one. After the loop a target not seen for over 2 s is dropped, and a locked target gets
        /// one shot per scan.
        /// </summary>
        private void AnalyseEnvironment()
        {
            string hitGameObjectName;
            Vector3 hitGameObjectPosition;
            Vector3[] lookAtPoints = new Vector3[] {                
                _canonGO.transform.position + Quaternion.Euler(-20, -20, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(20, -20, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-13, -13, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(13, -13, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-7, -7, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(7, -7, 0) * _canonGO.transform.up * 45,

                _canonGO.transform.position + _canonGO.transform.up * 45,

                _canonGO.transform.position + Quaternion.Euler(7, 7, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-7, 7, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(13, 13, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-13, 13, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(20, 20, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-20, 20, 0) * _canonGO.transform.up * 45,

                _canonGO.transform.position + Quaternion.Euler(0, 13, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(13, 0, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-13, 0, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(0, -13, 0) * _canonGO.transform.up * 45,

                _canonGO.transform.position + Quaternion.Euler(0, 20, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(20, 0, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(-20, 0, 0) * _canonGO.transform.up * 45,
                _canonGO.transform.position + Quaternion.Euler(0, -20, 0) * _canonGO.transform.up * 45,
            };

            foreach (Vector3 lookAtPoint in lookAtPoints)
            {
                if (DoRayCast(lookAtPoint, out hitGameObjectName, out hitGameObjectPosition))
                {
                    if (!_encounterdGOAndPositions.ContainsKey(hitGameObjectName))
                    {
                        _encounterdGOAndPositions.Add(hitGameObjectName, hitGameObjectPosition);
                    }

                    // Names containing "Limite_" are recorded but never taken as targets.
                    if (!hitGameObjectName.Contains("Limite_"))
                    {
                        // Matches the exact name "XR Rig" or any name containing "player" or
                        // "Player".
                        if (string.Equals(hitGameObjectName, "XR Rig") || hitGameObjectName.Contains("player") || hitGameObjectName.Contains("Player"))
                        {
                            // got a target (the player here !!)
                            _delaySinceTargetWasLost = 0;
                            LockAndFireTargetAtPosition(hitGameObjectPosition);
                        }
                    }
                }
            }

            // E.g. a player last seen at t=10 s is dropped at the first scan after t=12 s, since
            // only player hits reset the timer.
            if (_delaySinceTargetWasLost > 2)
            {
                _hasDetectedTarget = false;
                _targetPosition = Vector3.zero;
            }

            // With scans every 0.2 s, a steady lock fires about five shots per second.
            if (_hasDetectedTarget)
            {                
                ShotOnce();
            }
        }

        /// <summary>
        /// Stopping the body keeps the drone still while locked, and Update turns the cannon toward
        /// _targetPosition.
        /// </summary>
        private void LockAndFireTargetAtPosition(Vector3 targetPosition)
        {
            _hasDetectedTarget = true;
            _targetPosition = targetPosition;
            _body.velocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
        }

        private void ShotOnce()
        {
            // Next(0,4) returns 0 to 3, so on average one shot in four plays the main sound and
            // the rest play the alternate one.
            if (_gameContextInstance.RandomGenerator.Next(0, 4) == 0)
                _fireAudioSource.Play();
            else
                _fireAudioSourceAlt.Play();
            var bulletGO = _gameContextInstance.InstanciateFromPrefab("Outdoor/LaserBulletRed", _bulletsContainerGO.transform);
            bulletGO.hideFlags = HideFlags.None;
            var bulletRotation = Quaternion.LookRotation(_canonGO.transform.up);
            // The bullet starts half a unit along the cannon's up axis, facing along that axis,
            // under the shared bullets container.
            var bulletPosition = _canonGO.transform.position + _canonGO.transform.up * 0.5f;
            var bulletProjectile = bulletGO.GetComponent<BulletProjectile>();
            bulletProjectile.Initialize(_gameContextInstance, bulletPosition, bulletRotation);
        }

        private void CollisionEventsEnabler_onCollisionEnters(object sender, CollisionEventArgs args)
        {
            // Names are lowercased before matching; a name containing "bullet" is matched first
            // and raises nothing, even if it also contains "plage".
            if (args.Collider.name.ToLower().Contains("bullet"))
            {
            }
            else if (args.Collider.name.ToLower().Contains("plage"))
            {
                Logger.Info("Drone '{0}' Collides with plage", DroneId);
                HitAndDestroyedByUser?.Invoke(this, new EventArgs());
            }
        }        
        /// <summary>
        /// Plays the hit sound, shows the mark and raises HitByLocalPlayer before counting the hit.
        /// </summary>
        public void HitByPlayer()
        {
            _hitByLaserAudioSource.Play();
            DisplayHitMark();
            HitByLocalPlayer?.Invoke(this, new EventArgs());            
            CountHit();
        }
        /// <summary>
        /// Same as HitByPlayer without the event, and the hit is counted first.
        /// </summary>
        public void HitByOther()
        {
            CountHit();
            _hitByLaserAudioSource.Play();
            DisplayHitMark();
        }
        /// <summary>
        /// The crash starts once the count reaches _destroyAfterHitCount; more hits while crashing
        /// only raise the count.
        /// </summary>
        public void CountHit()
        {
            _gotHitCount++;
            if (_gotHitCount >= _destroyAfterHitCount && !_isCrashing)
            {
                DoCrash();
            }
        }
        public void DisplayHitMark()
        {
            _gotHit = true;
            _hitMarkCountdown = 0.08f;
        }

        /// <summary>
        /// Only sets state; gravity, free rotation and the saved collision flags take effect on the
        /// next FixedUpdate.
        /// </summary>
        private void DoCrash()
        {
            Logger.Info("Drone '{0}' is crashing", DroneId);
            _engineAudioSource.Stop();
            _fallingAudioSource.Play();
            _isCrashing = true;
            _shouldCreateCoin = true;
        }

        /// <summary>
        /// Removes the game object through the game context.
        /// </summary>
        public void DestroyImmediate()
        {
            Logger.DebugLow("Drone '{0}' DestroyImmadiate", DroneId);
            _gameContextInstance.DestroyGameObject(gameObject);
        }

        /// <summary>
        /// Starts the 3 s countdown that Update runs; calling it again does not reset the
        /// countdown.
        /// </summary>
        public void Explode()
        {
            Logger.Info("Drone '{0}' Explode", DroneId);
            _fallingAudioSource.Stop();
            _explodeAudioSource.Play();
            _isExploding = true;
        }

        /// <summary>
        /// Counts down the hit mark and the explosion, and while not crashing moves the cannon. On
        /// the first run it picks a random azimuth from 1 to 359 and altitude from 30 to 54.
        /// </summary>
        private void Update()
        {
            if (!_isInitialized) return;
            if (_hitMarkCountdown > 0)
            {
                _hitMarkCountdown -= Time.deltaTime;
                if (_hitMarkCountdown < 0)
                {
                    _gotHit = false;
                }
            }
            if (_shouldCreateCoin)
            {
                _shouldCreateCoin = false;
            }
            if (!_isCrashing)
            {
                // Rotation looks
                if (!_canonIntitalRotationStored)
                {
                    _canonIntitalRotationStored = true;
                    _intitialRotuleCanonRotation = _rotuleCanonGO.transform.rotation;
                    _canonAzimuthRotationInDegrees = _gameContextInstance.RandomGenerator.Next(1, 360);
                    _canonAltitudeRotationInDegrees = _gameContextInstance.RandomGenerator.Next(30, 55);
                }

                if (!_hasDetectedTarget)
                {
                    // The rate flips only once the angle is past a bound, so it overshoots
                    // slightly: at 54.9 with rate 20 and 0.02 s per frame it reaches 55.3, then
                    // the next frame sets the rate to -20 and it goes back to 54.9.
                    if (_canonAltitudeRotationInDegrees < 30)
                    {
                        _canonAltitudeCurrentMove = 20;
                    }
                    else if (_canonAltitudeRotationInDegrees > 55)
                    {
                        _canonAltitudeCurrentMove = -20;
                    }
                    _canonAltitudeRotationInDegrees += _canonAltitudeCurrentMove * Time.deltaTime;
                    _canonAzimuthRotationInDegrees += _canonAzimuthCurrentMove * Time.deltaTime;

                    // Canon rotates independly from the drone goes up and down
                    _rotuleCanonGO.transform.rotation = _intitialRotuleCanonRotation;
                    _rotuleCanonGO.transform.Rotate(new Vector3(0, 0, _canonAzimuthRotationInDegrees), Space.Self);
                    _rotuleCanonGO.transform.Rotate(new Vector3(0, _canonAltitudeRotationInDegrees, 0), Space.Self);
                }
                else
                {
                    // smooth track player
                    Quaternion trackSourceRotation = Quaternion.LookRotation(_targetPosition - _rotuleCanonGO.transform.position);
                    // A slerp factor of 5 times delta time covers about 8% of the remaining angle
                    // per frame at 60 fps, so the cannon eases toward the target.
                    _rotuleCanonGO.transform.rotation = Quaternion.Slerp(_rotuleCanonGO.transform.rotation, trackSourceRotation, 5 * Time.deltaTime);
                }
            }

            // Runs whether or not the drone is crashing.
            if (_isExploding)
            {
                _explodingDurationCountDown -= Time.deltaTime;
                if (_explodingDurationCountDown < 0)
                    DestroyImmediate();
            }
        }

        /// <summary>
        /// While crashing, it sets gravity, free rotation and the saved flags on every step.
        /// Otherwise it keeps gravity at zero, then in order runs the leave movement, the initial
        /// delay, the one-time impulse, the decision countdown or animation lerp, the scan timer
        /// and the lost-target timer.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_isInitialized) return;

            if (_isCrashing)
            {
                _body.m_rigidBody.Gravity = new Vector3(0, -9.8f, 0).ToBullet();
                _body.angularFactor = new Vector3(1, 1, 1);
                _body.collisionFlags = _initialCollisionFlags;
            }
            else
            {
                _body.m_rigidBody.Gravity = Vector3.zero.ToBullet();
                // Reset on every step while flying, not just once.
                _body.m_rigidBody.DeactivationTime = 0;

                if (_shouldLeave && !_hasLeft)
                {
                    // Kinematic while leaving, so the drone moves only through SetPosition.
                    _body.collisionFlags = CollisionFlags.KinematicObject;
                    if (Vector3.Distance(transform.position, _leaveToPosition) > 0.01)
                    {
                        var dir = _leaveToPosition - transform.position;
                        // Within 1 unit each step covers a share of the rest: at 0.02 s the factor
                        // is 0.6, so 0.5 away goes to 0.2, then 0.08, and so on until under 0.01.
                        // Farther away it moves 30 units per second along the normalized
                        // direction.
                        if (Vector3.Distance(Vector3.zero, dir) < 1)
                            _body.SetPosition(transform.position + dir * (Time.deltaTime * 30));
                        else
                            _body.SetPosition(transform.position + dir.normalized * (Time.deltaTime * 30));
                    }
                    else
                    {
                        Logger.DebugLow("Drone {0} has left through a vortex", DroneId);
                        _hasLeft = true;
                        HasLeftThroughAVortex?.Invoke(this, new EventArgs());
                    }
                }

                // Flags are restored only on the step where the delay crosses zero.
                if (_initialDelayWithCollisionDetection > 0)
                {
                    _initialDelayWithCollisionDetection -= Time.deltaTime;
                    if (_initialDelayWithCollisionDetection <= 0)
                        _body.collisionFlags = _initialCollisionFlags;
                }

                if (!_initialDirectionApplied && _body != null)
                {
                    _body.AddImpulse(_initialDirection * _initialImpulseForce);
                    _initialDirectionApplied = true;
                }

                if (_isAutonomous)
                {
                    _countDownToNextDecision -= Time.deltaTime;
                    if (_countDownToNextDecision < 0)
                    {
                        // Next(4,8) gives 4 to 7 seconds until the next decision.
                        _countDownToNextDecision = _gameContextInstance.RandomGenerator.Next(4, 8);
                        DecideWhatToDo();
                    }
                }
                else
                {
                    if (_hasPositionGoal && !_shouldLeave && !_isCrashing)
                    {
                        var newPosition = Vector3.Lerp(_initialPosition, _positionGoal, _animationPositionProgress);
                        _body.SetPosition(newPosition);
                    }
                }

                // The first scan happens once the initial 6 s has run out.
                _countDownToNextAnalysis -= Time.deltaTime;
                if (_countDownToNextAnalysis < 0)
                {
                    _countDownToNextAnalysis = 0.2f;
                    AnalyseEnvironment();
                }

                _delaySinceTargetWasLost += Time.deltaTime;
            }
        }

        /// <returns>True if the ray hit a rigid body attached to a game object</returns>
        private bool DoRayCast(Vector3 raycastEndPoint, out string hitGameObjectName, out Vector3 hitGameObjectPosition)
        {
            // A false result leaves these default outputs: an empty name and the zero vector.
            hitGameObjectName = string.Empty;
            hitGameObjectPosition = Vector3.zero;

            var rayStart = transform.position.ToBullet();
            var rayEnd = raycastEndPoint.ToBullet();
            var rayCallback = new ClosestRayResultCallback(ref rayStart, ref rayEnd);
            var collisionWorld = _gameContextInstance.CollisionWorld;
            collisionWorld.RayTest(rayStart, rayEnd, rayCallback);
            var hasHit = rayCallback.HasHit;
            // HasHit and UserObject are read before the callback is disposed on the next line.
            var collisionObject = rayCallback.HasHit && rayCallback.CollisionObject.UserObject != null ? rayCallback.CollisionObject.UserObject : null;
            rayCallback.Dispose();
            if (hasHit)
            {
                if (collisionObject != null)
                {
                    // An exact type check, so user objects of classes derived from BRigidBody are
                    // not counted.
                    if (collisionObject.GetType() == typeof(BRigidBody))
                    {
                        var bRigidBody = (BRigidBody)collisionObject;
                        var hitGameObject = bRigidBody.gameObject;
                        if (hitGameObject != null)
                        {
                            hitGameObjectName = hitGameObject.name;

                            var hitGameObjectTRS = hitGameObject.GetComponent<BRigidBody>().GetCollisionObject().WorldTransform;
                            // M41, M42 and M43 are the translation row of the hit body's world
                            // transform.
                            hitGameObjectPosition = new Vector3(hitGameObjectTRS.M41, hitGameObjectTRS.M42, hitGameObjectTRS.M43);

                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes x;y;z in invariant culture, e.g. (1.5,-2,0) becomes "1.5;-2;0".
        /// </summary>
        internal static string V3ToString(Vector3 v)
        {
            return
                v.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                v.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                v.z.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Writes w first, then x, y and z, separated by semicolons.
        /// </summary>
        internal static string QToString(Quaternion q)
        {
            return
                q.w.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                q.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                q.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                q.z.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool IsStartedAndAwoken { get; set; }
        public void OnStartByReactor()
        {
            
        }

        /// <summary>
        /// These hooks call the private Awake, Update and FixedUpdate, so the drone behaves the
        /// same whether the engine or the reactor steps it.
        /// </summary>
        public void OnAwakeByReactor()
        {
            this.Awake();
        }

        public void OnUpdateByReactor()
        {
            this.Update();
        }

        public void OnFixedUpdateByReactor()
        {
            this.FixedUpdate();
        }

        public void OnDestroyByReactor()
        {
            
        }
    }
}
