using System;
using System.Collections.Generic;
using System.Linq;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.ClientLibrary;
using BulletSharp;

/// <summary>
/// An IA to drive an avatar with arranged and random movements. Used to
/// simulate (locally or remotely) participants during development.
/// </summary>
public class SimulatedPlayerIA: MonoBehaviour, IEngineReactorBehaviour
{
    // Simulateplayer ultimately uses a PassiveAvatarMotion instance to handle its 
    // animations and movements.
    private PassiveAvatarMotion _passiveAvatarMotion;

    private BRigidBody _body;

    private string _startWalkNodeId; // Default starting PathNode id
    private string _destinationWalkNodeId; // Default destination PathNode id
    private List<string> _walkNodesInPath; // List of PathNodes for a selected path
    private Vector3? _dynamicallyDefinedLocationGoal; // A vector defined dynamically, typically by the Node server, to be attained by the IA character at some point.
    private float _walkSpeedFactor = 750f;


    public enum SimulatedPlayerIAMode
    {
        Idle,
        WalkBetweenPathNodes,
        DatabaseControlled,
        Automonous,
        ControlledByExternalAuthority,
    }

    private SimulatedPlayerIAMode _IAMode = SimulatedPlayerIAMode.Idle;

    public int PlayerId { get; private set; }

    private bool _isWalkingBackward = false;
    private int _transientWalkNodeIdxInPath = -1; // Index of the PathNode currently targeted in the path

    // The instance of the GameContext who created this instance (and who detains the IWalkContext interface instace ref).
    private GameContext _gameContextInstance;

    // This method is designed to feed Game level primitives in a full multiplayer context ON NODE SIDE
    /// <summary>
    /// Initializes the simulated player with the specified parameters.
    /// </summary>
    /// <param name="gameContextInstance">The game context instance.</param>
    /// <param name="playerId">The player ID.</param>
    /// <param name="IAMode">The simulated player IA mode.</param>
    public void Initialize(GameContext gameContextInstance, int playerId, SimulatedPlayerIAMode IAMode)
    {
        _gameContextInstance = gameContextInstance;
        PlayerId = playerId;
        _IAMode = IAMode;

        try
        {
            Logger.Info("Enter SimulatedPlayerIA.Awake");

            _body = GetComponent<BRigidBody>();
            _body.angularFactor = new Vector3(0,0,0);
            _body.collisionFlags = CollisionFlags.KinematicObject; // No gravity, because we use impulses to animate the rigidbody

            _passiveAvatarMotion = new PassiveAvatarMotion();
            _passiveAvatarMotion.Initialize(gameObject);

            if (_IAMode == SimulatedPlayerIAMode.WalkBetweenPathNodes)
            {
                _startWalkNodeId = "0010";
                _destinationWalkNodeId = "0021";
                var pathFinder = new PathFinder(OutdoorGameElements.PathFinderNodes);
                pathFinder.GetPathFomNodeToNode(OutdoorGameElements.PathFinderNodes[_startWalkNodeId], OutdoorGameElements.PathFinderNodes[_destinationWalkNodeId], out _walkNodesInPath, 1000);

                _transientWalkNodeIdxInPath = _gameContextInstance.RandomGenerator.Next(0, _walkNodesInPath.Count);
                string startPosNodeId =  _walkNodesInPath[_transientWalkNodeIdxInPath];
                _body.SetPosition(OutdoorGameElements.PathFinderNodes[startPosNodeId].Position);
                Logger.Info("SimulatedPlayerIA [{0}] startposNode is {1}", PlayerId, startPosNodeId);
            }
            else if (_IAMode == SimulatedPlayerIAMode.Automonous)
            {
                // Randomly set the initial position between -880f, 482f, 40f and -780f, 482f, 140f
                Vector3 startPos = new Vector3(_gameContextInstance.RandomGenerator.Next(-880, -780), 482f, _gameContextInstance.RandomGenerator.Next(40, 140));
                _passiveAvatarMotion.SetPosition(startPos);
                _passiveAvatarMotion.AvoidMainPositionUpdates();
                _body.collisionFlags = CollisionFlags.None;
                Logger.Info("SimulatedPlayerIA [{0}] automnomous start pos is {1}", PlayerId, startPos);
            }

            var collisionsEventsEnablerComponent = gameObject.GetComponent<CollisionsEventsEnabler>();
            collisionsEventsEnablerComponent.CollisionEntersEvent += CollisionEventsEnabler_onCollisionEnters;
        }
        catch (Exception ex)
        {
            Logger.Error("Exception in SimulatedPlayerIA.Awake: {0}\n{1}", ex.Message, ex.StackTrace);
        }
    }

    private void Awake()
    {

    }

    private void Start()
    {
    }

    private void LateUpdate()
    {
        _passiveAvatarMotion.LateUpdate();
    }

    private void Update()
    {
        _passiveAvatarMotion.Update(Time.deltaTime);
        _body.m_rigidBody.DeactivationTime = 0f; // Pour interdire a Bullet de désactiver les rigidbodies trop longtemps pour eux (vu qu'il sont à l'arret)

        // WalkBetweenPathNodes used for debug purpose only
        if (_IAMode == SimulatedPlayerIAMode.Idle)
        {
            // Do nothing
        }
        else if (_IAMode == SimulatedPlayerIAMode.WalkBetweenPathNodes && _transientWalkNodeIdxInPath > -1)
        {
            // WalkBetweenPathNodes used for debug purpose only
            if (Vector3.Distance(transform.position, OutdoorGameElements.PathFinderNodes[_walkNodesInPath[_transientWalkNodeIdxInPath]].Position) > 2.5f)
            {
                Vector3 newImpulse = (OutdoorGameElements.PathFinderNodes[_walkNodesInPath[_transientWalkNodeIdxInPath]].Position - transform.position).normalized * Time.deltaTime * _walkSpeedFactor;
                _body.AddImpulse(newImpulse);
            }
            else
            {   
                if (_transientWalkNodeIdxInPath < _walkNodesInPath.Count - 1)
                {
                    _transientWalkNodeIdxInPath++; // Go to next node
                }
                else if (_transientWalkNodeIdxInPath == _walkNodesInPath.Count - 1)
                {
                    // Destination attained, go backward to initial position
                    Logger.Info("SimulatedPlayerIA [{0}] Destination reached, reverting the path.", PlayerId);
                    _transientWalkNodeIdxInPath = 1; // Skip index 0, the PathNode where we currently are
                    _walkNodesInPath.Reverse();
                    _isWalkingBackward = !_isWalkingBackward;

                    string startWalkNodeId = _startWalkNodeId;
                    _startWalkNodeId = _destinationWalkNodeId;
                    _destinationWalkNodeId = startWalkNodeId;
                }
            }
        }
        else if (_IAMode == SimulatedPlayerIAMode.DatabaseControlled && _dynamicallyDefinedLocationGoal != null)
        {
            // We're going to a database fixed location
            
            if (Vector3.Distance(transform.position, (Vector3)_dynamicallyDefinedLocationGoal) > 0.1f)
            {
                _body.SetPosition(Vector3.MoveTowards(transform.position, (Vector3)_dynamicallyDefinedLocationGoal, 1f));
            }
            else
            {   
                Logger.Info("SimulatedPlayerIA [{0}] Custom destination reached.", PlayerId);
                _dynamicallyDefinedLocationGoal = null;
            }
        }
        else if (_IAMode == SimulatedPlayerIAMode.Automonous)
        {
        }
    }

    // Proxy

    public bool HasChanged()
    {
        return _passiveAvatarMotion.HasChanged;
    }

    public string GetMoveInfo()
    {
        return _passiveAvatarMotion.GetMoveInfo();
    }

    public void UpdateMoveInfo(string moveInfo, bool doPositionShift = false)
    {
        if (_IAMode != SimulatedPlayerIAMode.ControlledByExternalAuthority) {
            throw new Exception("SimulatedPlayer which are not explicitely set to mode 'ControlledByExternalAuthority' cannot receive MoveInfo because they are conflicting with the other IA modes");
        }
        
        _passiveAvatarMotion.UpdateMoveInfo(moveInfo, doPositionShift);
    }

    public void GrabGun(string handSide, string gunGameObjectName)
    {
    }

    public void ReleaseGun(string gunGameObjectName)
    {
    }

    public void ShotOnce(string gunGameObjectName)
    {
    }

    public void MoveToLocation(Vector3 location)
    {
        if (_IAMode != SimulatedPlayerIAMode.DatabaseControlled) {
            throw new Exception("SimulatedPlayer which are not explicitely set to mode 'DatabaseControlled' cannot receive MoveToLocation because they are conflicting with the other IA modes");
        }

        _dynamicallyDefinedLocationGoal = location; // The update loop will then make the user move
    }

    public void Remove()
    {
        Logger.Warning("Rmoval of Simulatedplayers is not yet implemented");
    }

    private void CollisionEventsEnabler_onCollisionEnters(object sender, CollisionEventArgs args)
    {
        if (!String.Equals(args.Collider.name, "SimulatedPlayer") && !String.Equals(args.Collider.name, "Sol") )
            Logger.Debug("------> {0} collides with {1}", gameObject.name, args.Collider.name);

        // Player detection collider will trigger the airlock to open
        if (String.Equals(args.Collider.name, "player_detection_collider"))
        {
            args.Collider.transform.parent.gameObject.GetComponent<AirlockController>().CollisionEventsEnabler_onCollisionEnters(gameObject, new CollisionEventArgs(gameObject));
        }
    }

    // ------ IEngineReactorBehaviour interface implementation (to be manually called by the Godot backend) ------
    public bool IsStartedAndAwoken { get; set; }

    public void OnStartByReactor() {
        // Nothing to implement yet
    }

    public void OnAwakeByReactor() {
        Awake();
    }

    public void OnUpdateByReactor() {
        Update();
    }

    public void OnFixedUpdateByReactor() {
        // Nothing to implement yet
    }

    public void OnDestroyByReactor() {
        // Nothing to implement yet
    }
}
