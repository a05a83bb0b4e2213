/*
 * Builds the outdoor scene's networking and wires each sub-controller to the message routes it
 * handles. Text arriving from the scenery network controller is wrapped as an InGameMessage and
 * passed to the router when it starts with '@/'. The router then hands each route to the consumers
 * registered in Initialize. The authoritative user id arrives on
 * '@/Room/DefineAuthoritativeUserId'. When it matches the local user, the drones, simulated
 * players and orchestrator switch to authority mode, and Update also pushes their updates to the
 * network each frame. Initialize must run first; Update does nothing until Initialize has
 * completed.
 */
using System;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse
{
  public class OutdoorGameController : IMessageConsumer
  {
    public event EventHandler<EventArgs> PlayerRespawnRequired;
    public event EventHandler<EventArgs> RetryConnectToPublicRoomLaterRequired;

    public SceneryNetworkController NetworkController = null;
    public MessagesRouter MessagesRouter = null;

    public LocalPlayerController LocalPlayerController = null;
    public RemotePlayersController RemotePlayersController = null;
    private SimulatedPlayersController _simulatedPlayersController = null;
    private OutdoorFlyingDronesMusicControlled _flyingDronesController = null;
    private OutdoorGameOrchestrator _outdoorGameOrchestrator = null;

    private BigAirlockController _bigAirlockController = null;
    private WallClockController _wallClockController = null;

    /// <summary>
    /// Fixed world position used by SpawnLocalPlayer; nothing in this class changes it.
    /// </summary>
    private Vector3 _localPlayerSpawnPosition = new Vector3(-840.5f, 544.0f, 84.9f);

    private GameContext _gameContextInstance;
    private string _previouslySentLocalPlayerPosition = string.Empty;

    private GameObject _sceneryGO;

    private bool _isInitialized = false;

    public void Initialize(GameContext gameContextInstance, LocalPlayerController localPlayerController, GameObject sceneryGO)
    {
      this._gameContextInstance = gameContextInstance;
      _sceneryGO = sceneryGO;

      // The router must exist before the network message handler below is subscribed, because that
      // handler forwards every routable message into it.
      MessagesRouter = new MessagesRouter();
      MessagesRouter.RegisterConsumer("@/Room/DefineAuthoritativeUserId", this);


      NetworkController = new SceneryNetworkController(_gameContextInstance, "OutdoorGameController");
      NetworkController.SceneryNetworkControllerMessageReceived += NetworkController_onNetworkControllerMessageReceived;
      // Re-raises the network controller's retry request with this controller as sender, so
      // outside listeners need only subscribe here.
      NetworkController.RetryConnectToPublicRoomLaterRequired += (object sender, EventArgs args) =>
      {
        RetryConnectToPublicRoomLaterRequired?.Invoke(this, args);
      };

      LocalPlayerController = localPlayerController;
      LocalPlayerController.InteractionTriggered += LocalPlayerController_onInteractionTriggered;
      // The local player gets the same network controller instance that the drone and simulated
      // player controllers receive below.
      localPlayerController.SetNetworkController(NetworkController);
      MessagesRouter.RegisterConsumer("@/LocalPlayer/DisplayTeammatesPage", localPlayerController);
      MessagesRouter.RegisterConsumer("@/LocalPlayer/DisplayUserSettings", localPlayerController);
      MessagesRouter.RegisterConsumer("@/LocalPlayer/DailyCapsulesCount", localPlayerController);
      MessagesRouter.RegisterConsumer("@/RoomInfo/UsersAlreadyInRoom", localPlayerController);
      MessagesRouter.RegisterConsumer("@/RoomInfo/UserConnection", localPlayerController);      
      MessagesRouter.RegisterConsumer("@/RoomInfo/UserVideoReady", localPlayerController);      

      this.RemotePlayersController = new RemotePlayersController(_gameContextInstance, _sceneryGO.transform.Find("_remotePlayersContainer").gameObject);
      this.RemotePlayersController.PlayerDiscovered += RemotePlayersController_onPlayerDiscovered;
      MessagesRouter.RegisterConsumer("@/UserAction/MoveInfo", this.RemotePlayersController);
      MessagesRouter.RegisterConsumer("@/UserAction/GrabGun", this.RemotePlayersController);
      MessagesRouter.RegisterConsumer("@/UserAction/ReleaseGun", this.RemotePlayersController);
      MessagesRouter.RegisterConsumer("@/UserAction/ShotOnce", this.RemotePlayersController);

      _simulatedPlayersController = new SimulatedPlayersController(gameContextInstance, _sceneryGO.transform.Find("_simulatedPlayersContainer").gameObject, NetworkController);
      MessagesRouter.RegisterConsumer("@/SimUserAction/MoveInfo", _simulatedPlayersController);
      MessagesRouter.RegisterConsumer("@/SimUserAction/MoveToLocation", _simulatedPlayersController);
      MessagesRouter.RegisterConsumer("@/SimUserAction/GrabGun", _simulatedPlayersController);
      MessagesRouter.RegisterConsumer("@/SimUserAction/ReleaseGun", _simulatedPlayersController);
      MessagesRouter.RegisterConsumer("@/SimUserAction/ShotOnce", _simulatedPlayersController);

      // In simulator mode, the real UserAction routes are registered a second time, with the
      // simulated players controller as consumer. This is in addition to the remote players
      // controller registered above.
      if (gameContextInstance.Configuration != null && gameContextInstance.Configuration.IsLocalPlayerSimulator)
      {
        MessagesRouter.RegisterConsumer("@/UserAction/MoveInfo", _simulatedPlayersController);
        MessagesRouter.RegisterConsumer("@/UserAction/GrabGun", _simulatedPlayersController);
        MessagesRouter.RegisterConsumer("@/UserAction/ReleaseGun", _simulatedPlayersController);
        MessagesRouter.RegisterConsumer("@/UserAction/ShotOnce", _simulatedPlayersController);
      }

      // Created after NetworkController because the drone controller keeps it for sending
      // theatre-screen and hit messages. Its constructor also finds its scene children and opens
      // every vortex.
      _flyingDronesController = new OutdoorFlyingDronesMusicControlled(gameContextInstance, _sceneryGO, NetworkController);
      MessagesRouter.RegisterConsumer("@/FlyingDrones/HitByPlayer", _flyingDronesController);
      MessagesRouter.RegisterConsumer("@/TheatreScreen/CurrentVideoPlaying", _flyingDronesController);
      MessagesRouter.RegisterConsumer("@/TheatreScreen/VideoToPrepare", _flyingDronesController);
      MessagesRouter.RegisterConsumer("@/TheatreScreen/StartVideo", _flyingDronesController);

      _bigAirlockController = _sceneryGO.transform.Find("sas-ensemble").GetComponent<BigAirlockController>();
      _bigAirlockController.Initialize(_gameContextInstance);
      MessagesRouter.RegisterConsumer("@/BigAirlock/OpenDoors", _bigAirlockController);
      MessagesRouter.RegisterConsumer("@/BigAirlock/CloseDoors", _bigAirlockController);

      _outdoorGameOrchestrator = new OutdoorGameOrchestrator();
      _outdoorGameOrchestrator.Initialize(gameContextInstance, MessagesRouter, NetworkController);
      MessagesRouter.RegisterConsumer("@/Orchestrator/EnterState", _outdoorGameOrchestrator);

      _wallClockController = _sceneryGO.transform.Find("WallClock").GetComponent<WallClockController>();
      MessagesRouter.RegisterConsumer("@/WallClock/SetDisplay", _wallClockController);
      MessagesRouter.RegisterConsumer("@/WallClock/Reset", _wallClockController);

     // Set only after every lookup and registration above has succeeded, so an exception partway
     // through leaves Update inert.
     _isInitialized = true;
    }

    public void Reset()
    {
    }

    public void SpawnLocalPlayer()
    {
      LocalPlayerController.MoveAtPositionImmediate(_localPlayerSpawnPosition);
    }

    public void Update(float deltaTime)
    {
      if (_isInitialized)
      {
        LocalPlayerController.Update(deltaTime);
        _flyingDronesController.Update(deltaTime);
        _outdoorGameOrchestrator.Update(deltaTime);

        // Compared on every frame, so sending starts as soon as the authority id in the game
        // context matches the local user, regardless of PrepareGameBoardAsAuthority.
        if (_gameContextInstance.AuthoritativeUserId == _gameContextInstance.UserInfo.GetUserId())
        {
          _simulatedPlayersController.SendUpdatesToNetwork();
          _flyingDronesController.SendUpdatesToNetwork(deltaTime);
        }
      }
    }

    private void NetworkController_onNetworkControllerMessageReceived(object sender, SceneryNetworkControllerMessageReceivedEventArgs args)
    {
      // Only text starting with '@/' is treated as a route; anything else is logged and dropped.
      if (args.Message.StartsWith("@/"))
        MessagesRouter.RouteMessage(new InGameMessage(args.Message));
      else
      {
        Logger.Debug("[OutdoorGameController] has received a network message that is not routable {0}", args.Message);
      }
    }

    public void ProcessMessage(InGameMessage message)
    {
      Logger.Debug("OutdoorGameController received message {0}", message.RawMessage);

      if (message.Route == "@/Room/DefineAuthoritativeUserId")
      {
        // Int32.Parse throws on a non-numeric payload, which leaves the previous authority id in
        // place.
        _gameContextInstance.AuthoritativeUserId = Int32.Parse(message.Message);

        if (_gameContextInstance.AuthoritativeUserId == _gameContextInstance.UserInfo.GetUserId())
          PrepareGameBoardAsAuthority();
      }
    }

    private void NetworkController_onNetworkControllerNoAvailablePublicRoomFound(object sender, EventArgs args)
    {
    }

    private void LocalPlayerController_onInteractionTriggered(object sender, LocalPlayerInteractionTriggeredEventArgs args)
    {
      Logger.Debug("Outdoor game controller received an event from playerController: '{0}' '{1}'",
        args.InteractionType, args.InteractionValue);

      // Only 'avatar_respawn' is acted on; other interaction types are only logged.
      if (args.InteractionType == "avatar_respawn")
      {
        PlayerRespawnRequired?.Invoke(this, new EventArgs());
      }
    }

    private void RemotePlayersController_onPlayerDiscovered(object sender, PlayerDiscoveredEventArgs args)
    {
      Logger.Debug("OutdoorGameController enter RemotePlayersController_onPlayerDiscovered({0})", args.OculusId);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Switches all three authority-aware controllers. ProcessMessage calls it when the local user
    /// is named authority.
    /// </summary>
    public void PrepareGameBoardAsAuthority()
    {
      _simulatedPlayersController.EnableAuthorityMode();
      _flyingDronesController.EnableAuthorityMode();
      _outdoorGameOrchestrator.SetAuthority(true);
    }
  }
}
