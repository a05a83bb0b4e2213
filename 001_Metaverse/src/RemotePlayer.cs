/*
 * Drives another player's avatar. Initialize stores the player's identity, makes the rigid body
 * kinematic with no angular response, and creates a PassiveAvatarMotion on this game object.
 * Incoming move records and frame ticks, both engine and reactor, are forwarded to that object, so
 * Initialize must run before either.
 */
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;

public class RemotePlayer : MonoBehaviour, RalraDor.Metaverse.FakeUnity.EngineReactor.IEngineReactorBehaviour
{
    private BRigidBody _body;
    public ulong OculusId;
    public string Nickame;
    private GameContext _gameContextInstance;
    private PassiveAvatarMotion _passiveAvatarMotion;

    public void Initialize(GameContext gameContextInstance, ulong oculusId, string nickname, GameObject containerGO)
    {
        _gameContextInstance = gameContextInstance;

        OculusId = oculusId;
        Nickame = nickname;

        _body = this.GetComponent<BRigidBody>();
        // A zero angular factor keeps the physics step from rotating the body.
        _body.angularFactor = new Vector3(0, 0, 0);
        _body.collisionFlags = BulletSharp.CollisionFlags.KinematicObject;     // kinematic to stop interpolation glitching on remote body

        _passiveAvatarMotion = new PassiveAvatarMotion();
        _passiveAvatarMotion.Initialize(this.gameObject);
    }

    public void UpdateMoveInfo(string moveInfo)
    {
        // Passes false, so positions later read through GetMoveInfo are not shifted.
        _passiveAvatarMotion.UpdateMoveInfo(moveInfo, false);
    }

    public void GrabGun(string handSide, string gunGameObjectName)
    {
        //used on client only
    }
    public void ReleaseGun(string gunGameObjectName)
    {
        //used on client only
    }
    public void ShotOnce(string gunGameObjectName)
    {
        //used on client only
    }

    private void LateUpdate()
    {
        _passiveAvatarMotion.LateUpdate();
    }

    private void Update()
    {
        _passiveAvatarMotion.Update(Time.deltaTime);
    }

    public bool IsStartedAndAwoken { get; set; }
    public void OnStartByReactor()
    {

    }

    public void OnAwakeByReactor()
    {

    }

    /// <summary>
    /// The reactor tick goes through the same Update, so it also advances by Time.deltaTime.
    /// </summary>
    public void OnUpdateByReactor()
    {
        Update();
    }

    public void OnFixedUpdateByReactor()
    {
    }

    public void OnDestroyByReactor()
    {

    }
}
