/*
 * Sets up a physics-driven bot. On awake it creates an empty map from names to positions, fetches
 * its rigid body and limits how it can rotate. It then subscribes to collision events and logs
 * those whose collider name contains "bullet". The engine reactor calls the same Awake, Update and
 * FixedUpdate methods the engine would, and Initialize stores the shared game context.
 */
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using System;
using System.Collections.Generic;

public class InterpreterEnemyBotIA : MonoBehaviour, IEngineReactorBehaviour
{
    #region Private members

    private GameContext _gameContextInstance;

    private BRigidBody _body;

    Dictionary<string, Vector3> _encounterdGOAndPositions;

    private float _countDownToNextDecision = 2;
    private float _countDownToNextAnalysis = 2.5f;
    private float _countDownToNextStatusDump = 10;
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
        // The map is created in Awake, so it exists only after the engine or the reactor has
        // awoken this behaviour.
        _encounterdGOAndPositions = new Dictionary<string, Vector3>();

        // These lookups are not guarded. A missing BRigidBody or CollisionsEventsEnabler throws
        // out of Awake, to whichever caller ran it, such as OnAwakeByReactor.
        _body = GetComponent<BRigidBody>();
        _body.angularFactor = new Vector3(0, 1, 0);//constrain on rotations to the Y axe only

        gameObject.GetComponent<CollisionsEventsEnabler>().CollisionEntersEvent += CollisionEventsEnabler_onCollisionEnters;
    }

    private void Update()
    {
        
    }

    private void FixedUpdate()
    {
    }

    private void DecideWhatToDo()
    {
    }

    private void AnalyseEnvironment()
    {
    }

    private void StatusDump()
    {
    }

    #endregion

    #region Event handlers
    private void CollisionEventsEnabler_onCollisionEnters(object sender, CollisionEventArgs args)
    {
        // Lowercasing first makes the match case-insensitive, so names such as Bullet_7 or
        // PlasmaBULLET are logged.
        if (args.Collider.name.ToLower().Contains("bullet"))
            Logger.Debug("------> {0} collides with {1}", gameObject.name, args.Collider.name);
    }

    #endregion

    #region Utilities
    private bool DoRayCast(Vector3 raycastEndPoint, out string hitGameObjectName, out Vector3 hitGameObjectPosition)
    {
        hitGameObjectName = string.Empty;
        hitGameObjectPosition = Vector3.zero;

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
        // The reactor's fixed-step hook forwards to FixedUpdate, separately from the per-frame
        // Update hook.
        FixedUpdate();
    }

    public void OnDestroyByReactor()
    {
    }

    #endregion
}
