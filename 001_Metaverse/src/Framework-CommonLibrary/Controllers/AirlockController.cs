/*
 * Drives an airlock made of a container object with two child doors. Assigning the container finds
 * both doors by child name, and a per-frame update then slides door two down to its open height
 * once something has asked for it. Collisions arrive from a child trigger or from this object's
 * own trigger, and only the first qualifying entrant raises UserPresenceDetected. Call
 * SetContainerGameObject before Update or either door method, since they read the door references.
 * Call Initialize before any SimulatedPlayer collides.
 */
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using System;

public class AirlockController : MonoBehaviour, IEngineReactorBehaviour
{
    private GameObject ContainerGO;
    private GameObject DoorOne;
    private GameObject DoorTwo;

    private GameContext _gameContextInstance;

    private bool HasUserPresenceDetected = false;

    /// <summary>
    /// Door two moves while its required state is Open and its current state is Closed, or while
    /// its current state is Opening. Once it reaches its target, the current state becomes Open and
    /// the movement stops.
    /// </summary>
    private enum DoorState {Open, Closed, Opening, Closing};
    private DoorState DoorTwoCurrentState = DoorState.Closed;
    private DoorState DoorTwoRequiredState = DoorState.Closed;

    /// <summary>
    /// These are heights on the Y axis only. When a door moves, its X and Z are kept from its
    /// current position.
    /// </summary>
    private float DoorPosYWhenClose = 0f;
    private float DoorPosYWhenOpen = -3.3f;
    private float AnimSpeedFactor = 3.5f;

    public class UserPresenceDetectedEventArgs : EventArgs
    {
        public GameObject ColliderGO { get; }

        public bool IsSimulatedPlayer { get; set; } = false;
        public int SimulatedPlayerId { get; set; } = 0;

        public UserPresenceDetectedEventArgs(GameObject colliderGO)
        {
            ColliderGO = colliderGO;
        }
    }

    public event EventHandler<UserPresenceDetectedEventArgs> UserPresenceDetected;

    public GameObject GetContainerGameObject()
    {
        return ContainerGO;
    }

    public void Initialize(GameContext gameContextInstance)
    {
        _gameContextInstance = gameContextInstance;
    }

    public void SetContainerGameObject(GameObject newContainerGO)
    {
        ContainerGO = newContainerGO;
        // Find returns null for a missing child, so reading gameObject from it then throws. Both
        // door names must exist under the container.
        DoorOne = ContainerGO.transform.Find("airlock_door_0_one").gameObject;
        DoorTwo = ContainerGO.transform.Find("airlock_door_0_two").gameObject;
    }

    public void CloseDoorOneHard()
    {
        Debug.Log(string.Format("Enter CloseDoorOneHard {0} {1} {2}", DoorOne.transform.position.x, DoorOne.transform.position.y, DoorOne.transform.position.z));
        // Snaps the door to the closed height in one step, with no animation and no state change.
        DoorOne.transform.position = new Vector3(DoorOne.transform.position.x, DoorPosYWhenClose, DoorOne.transform.position.z);
    }

    public void OpenDoorTwoAnimated()
    {
        Debug.Log("Enter OpenDoorTwoAnimated");
        DoorTwoRequiredState = DoorState.Open;
    }

    private void Awake()
    {
        try
        {
            // Routes hits on the child collider through the same handler as OnTriggerEnter. If the
            // child or its component is missing, the error is logged instead of being thrown.
            transform.Find("player_detection_collider").GetComponent<CollisionsEventsEnabler>().CollisionEntersEvent += CollisionEventsEnabler_onCollisionEnters;
        }
        catch(Exception e)
        {
            Logger.Error("Exception in AirlockController.Awake: {0}\n{1}", e.Message, e.StackTrace);
        }
    }

    private void Update()
    {
        if (
            (DoorTwoRequiredState == DoorState.Open && DoorTwoCurrentState == DoorState.Closed) ||//door two need to open
            DoorTwoCurrentState == DoorState.Opening                                            //door two is already opening
        )
        {
            // Lerping by a fraction each frame approaches the target but never lands on it
            // exactly. This 0.01 band around the target is what ends the animation.
            if (DoorTwo.transform.position.y > DoorPosYWhenOpen + 0.01
            ||
            DoorTwo.transform.position.y < DoorPosYWhenOpen - 0.01)
            {
                //animate
                float newY = Mathf.Lerp(DoorTwo.transform.position.y, DoorPosYWhenOpen, Time.deltaTime * AnimSpeedFactor);
                // Each frame the door covers Time.deltaTime * 3.5 of the remaining distance. At
                // about 0.0167 s per frame that is roughly 5.8%, so starting from 0 the first step
                // reaches about -0.19.
                DoorTwo.transform.position = new Vector3(DoorTwo.transform.position.x, newY, DoorTwo.transform.position.z);
            }
            else
            {
                //update state
                DoorTwoCurrentState = DoorState.Open;
            }
        }
    }

    private void OnTriggerEnter(Collider collider)
    {
        CollisionEventsEnabler_onCollisionEnters(this, new CollisionEventArgs(collider.gameObject));
    }

    public void CollisionEventsEnabler_onCollisionEnters(object sender, CollisionEventArgs args)
    {
        Logger.Debug("------> Airlock {0} has detected a collision with {1}", gameObject.name, args.Collider.name);

        // Accepts a local XR Rig, or a SimulatedPlayer only when this client's user id equals the
        // authoritative user id.
        if (
                args.Collider.name.StartsWith("XR Rig") ||
                (args.Collider.name.StartsWith("SimulatedPlayer") && _gameContextInstance.AuthoritativeUserId == _gameContextInstance.UserInfo.GetUserId())
            )
        {
            if (HasUserPresenceDetected == false)
            {
                UserPresenceDetectedEventArgs eventArgs = new UserPresenceDetectedEventArgs(args.Collider);

                if (args.Collider.name.StartsWith("SimulatedPlayer"))
                {
                    eventArgs.IsSimulatedPlayer = true;
                    eventArgs.SimulatedPlayerId = args.Collider.GetComponent<SimulatedPlayerIA>().PlayerId;
                }

                UserPresenceDetected?.Invoke(this, eventArgs);
            }
            // Any qualifying collider sets this flag, so the event fires at most once per
            // controller. Nothing in this class clears it.
            HasUserPresenceDetected = true;
        }
    }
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
    }

    public void OnDestroyByReactor()
    {
    }

    #endregion
}
