/*
 * Drives a wandering, physics-simulated agent whose lifecycle is run by the engine reactor.
 * OnAwakeByReactor calls Awake, which fetches the rigid body, locks rotation to the Y axis and
 * subscribes to collisions; OnFixedUpdateByReactor calls FixedUpdate. FixedUpdate runs three
 * independent countdowns: one makes a random turn-and-push decision, one runs a five-ray forward
 * scan, and one logs what the scans found. Scan hits go into a name-to-position dictionary shared
 * by AnalyseEnvironment and StatusDump. Initialize must supply the game context before the first
 * fixed step, because the random generator and the collision world both come from it.
 */
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using BulletSharp;
using System;
using System.Collections.Generic;

public class InterpreterSimulatedPlayerIA : MonoBehaviour, IEngineReactorBehaviour
{
    #region Private members

    private GameContext _gameContextInstance;

    private BRigidBody _body;

    /// <summary>
    /// Keyed by the hit object's name. Each name keeps the first position seen for it, and later
    /// hits with the same name are ignored.
    /// </summary>
    Dictionary<string, Vector3> _encounterdGOAndPositions;

    /// <summary>
    /// Initial delays in seconds: the first decision comes after 2 s, the first scan after 2.5 s
    /// and the first status log after 10 s. FixedUpdate sets the later intervals.
    /// </summary>
    private float _countDownToNextDecision = 2;
    private float _countDownToNextAnalysis = 2.5f;
    private float _countDownToNextStatusDump = 10;
    /// <summary>
    /// Scale the random factors in DecideWhatToDo, so the torque magnitude ends up in [2.4, 8) and
    /// the impulse in [51, 170).
    /// </summary>
    private float _torqueForce = 8;
    private float _impulseForce = 170;
    #endregion

    #region Public methods

    public void Initialize(GameContext gameContextInstance)
    {
        _gameContextInstance = gameContextInstance;
    }

    #endregion

    #region Private methods

    private void Awake()
    {
        _encounterdGOAndPositions = new Dictionary<string, Vector3>();

        _body = GetComponent<BRigidBody>();
        _body.angularFactor = new Vector3(0, 1, 0);//constrain on rotations to the Y axe only

        // Requires a CollisionsEventsEnabler on the same game object, or this line fails; the
        // handler only logs the collision.
        gameObject.GetComponent<CollisionsEventsEnabler>().CollisionEntersEvent += CollisionEventsEnabler_onCollisionEnters;
    }

    private void Update()
    {
        
    }

    private void FixedUpdate()
    {
        // Resetting Bullet's deactivation timer on every step keeps the body from being put to
        // sleep while it rests between impulses.
        _body.m_rigidBody.DeactivationTime = 0;
        _countDownToNextDecision -= Time.deltaTime;

        if (_countDownToNextDecision < 0)
        {
            // Next(4, 8) returns an integer from 4 to 7, so after the first decision, decisions
            // come every 4 to 7 seconds.
            _countDownToNextDecision = _gameContextInstance.RandomGenerator.Next(4, 8);
            DecideWhatToDo();
        }

        _countDownToNextAnalysis -= Time.deltaTime;
        if (_countDownToNextAnalysis < 0)
        {
            // After the first scan, scanning repeats every 0.3 s.
            _countDownToNextAnalysis = 0.3f;
            AnalyseEnvironment();
        }

        _countDownToNextStatusDump -= Time.deltaTime;
        if (_countDownToNextStatusDump < 0)
        {
            _countDownToNextStatusDump = 10;
            StatusDump();
        }
    }

    private void DecideWhatToDo()//Technological Anthropomorphism
    {
        //Random rndTorque agent chooses how to turn himself
        bool rndTorqueChoice = _gameContextInstance.RandomGenerator.Next(0, 2) == 0;
        // With the clamp below, the factor falls in [0.3, 1). For example, 0.12 becomes 0.3, which
        // gives a torque of 8 * 0.3 = 2.4, negated when the coin flip returned 0.
        float rndTorqueValue = Convert.ToSingle(_gameContextInstance.RandomGenerator.NextDouble());// values between 0 and 1, like 0.38472971
        if (rndTorqueValue < .3f) rndTorqueValue = 0.3f;
        //Here is our torque impulsion (react on a rotation on itself) with a certain random intensity and a random direction (clockwise or reverse)
        _body.angularVelocity = Vector3.zero;
        // The spin is cleared just before this line, so the impulse sets the new rotation instead
        // of adding to the previous spin.
        _body.AddTorqueImpulse(new Vector3(0, _torqueForce * rndTorqueValue * (rndTorqueChoice ? -1 : 1), 0));

        //Then, maybe agent can move
        float rndImpulseValue = Convert.ToSingle(_gameContextInstance.RandomGenerator.NextDouble());
        if (rndImpulseValue < .3f) rndImpulseValue = 0.3f;//some minimal impulse for all to avoid clock
        //Here is our impulsion - agent will move in the same way he's orientated
        _body.velocity = Vector3.zero;
        // Linear velocity is cleared just before this line, so the push replaces earlier motion.
        // With a factor of 0.5, the impulse is 170 * 0.5 = 85 along the facing direction.
        _body.AddImpulse(transform.forward.normalized * (_impulseForce * rndImpulseValue));
    }

    private void AnalyseEnvironment()
    {
        string hitGameObjectName;
        Vector3 hitGameObjectPosition;

        //Here is the radar raycasting zone    
        {
            // Five endpoints, each 100 units away, fanned at -10, -5, 0, 5 and 10 degrees of yaw
            // around the current forward direction.
            Vector3[] endPointsRayCast = new Vector3[]{ //Hints: change "100" to explore in the distance and use Quaternion.Euler to orient the ray
                transform.position + (Quaternion.Euler(0, -10f, 0) * transform.forward) * 100 ,//left forward directed ray
                transform.position + (Quaternion.Euler(0, -5f, 0) * transform.forward) * 100 ,//middle left forward directed ray
                transform.position + (transform.forward) * 100,//central forward directed ray
                transform.position + (Quaternion.Euler(0, 5f, 0) * transform.forward) * 100,//middle right forward directed ray
                transform.position + (Quaternion.Euler(0, 10f, 0) * transform.forward) * 100//right forward directed ray
            };

            foreach (Vector3 endPoint in endPointsRayCast)
            {
                // A name that is already stored keeps its first recorded position; later scans do
                // not refresh it.
                if (DoRayCast(endPoint, out hitGameObjectName, out hitGameObjectPosition))
                {
                    if (!_encounterdGOAndPositions.ContainsKey(hitGameObjectName))
                    {
                        _encounterdGOAndPositions.Add(hitGameObjectName, hitGameObjectPosition);
                    }
                }
            }
        }
    }

    private void StatusDump()
    {
        // The count includes wall parts, even though the loop below leaves their names out of the
        // listing.
        Logger.Info("'{0}': Discovered objects count: {1} ", gameObject.name, _encounterdGOAndPositions.Count);
        foreach (string key in _encounterdGOAndPositions.Keys)
        {
            if (!key.Contains("WallPart_"))
            {//discard wallparts
                Logger.Info("'{0}': {1}", gameObject.name, key);
            }
        }
    }

    #endregion

    #region Event handlers
    private void CollisionEventsEnabler_onCollisionEnters(object sender, CollisionEventArgs args)
    {
        Logger.Debug("------> {0} collides with {1}", gameObject.name, args.Collider.name);
    }

    #endregion

    #region Utilities
    /// <summary>
    /// Casts one ray from this object's position to the given endpoint. It reports the nearest hit
    /// only when the hit's user object is exactly a BRigidBody with a game object. Otherwise it
    /// returns false, with an empty name and a zero position.
    /// </summary>
    private bool DoRayCast(Vector3 raycastEndPoint, out string hitGameObjectName, out Vector3 hitGameObjectPosition)
    {
        hitGameObjectName = string.Empty;
        hitGameObjectPosition = Vector3.zero;

        Vector3 start = transform.position;
        Vector3 end = raycastEndPoint;

        {
            BulletSharp.Math.Vector3 bulletStart = start.ToBullet();
            BulletSharp.Math.Vector3 bulletEnd = end.ToBullet();
            ClosestRayResultCallback rayCallback = new ClosestRayResultCallback(ref bulletStart, ref bulletEnd);
            _gameContextInstance.CollisionWorld.RayTest(bulletStart, bulletEnd, rayCallback);
            bool hasHit = rayCallback.HasHit;
            // The user object is read before the callback is disposed on the next line, so nothing
            // is read from the callback after disposal.
            object UserObject = hasHit ? rayCallback.CollisionObject.UserObject : null;
            rayCallback.Dispose();

            if (hasHit)
            {
                if (UserObject != null)
                {
                    // An exact type comparison, so a subclass of BRigidBody does not match.
                    if (UserObject.GetType() == typeof(BRigidBody))
                    {
                        GameObject go = ((BRigidBody)UserObject).gameObject;
                        if (go != null)
                        {
                            hitGameObjectName = go.name;
                            var hitObjPos = go.GetComponent<BRigidBody>().GetCollisionObject().WorldTransform;
                            // M41 to M43 are the translation part of the hit body's world
                            // transform. This records the body's world position, not the point
                            // where the ray made contact.
                            hitGameObjectPosition = new Vector3(hitObjPos.M41, hitObjPos.M42, hitObjPos.M43);

                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
    #endregion

    #region IEngineReactorBehaviour implementation

    public bool IsStartedAndAwoken { get; set; }

    public void OnStartByReactor()
    {
    }

    public void OnAwakeByReactor()
    {
        Awake();
    }

    public void OnUpdateByReactor()
    {
        Update();
    }

    public void OnFixedUpdateByReactor()
    {
        FixedUpdate();
    }

    public void OnDestroyByReactor()
    {
    }

    #endregion
}
