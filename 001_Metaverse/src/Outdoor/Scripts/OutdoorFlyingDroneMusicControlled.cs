/*
 * Spawns and tracks flying drones in response to messages from the theatre screen's web page, and
 * relays that page's video events to the server. Frequency-peak messages pick an entry vortex and
 * create a drone keyed by a locally incremented id. Each drone gets a callback that picks one of
 * two exit vortices, and its events remove it from the shared drone dictionary when it leaves or
 * is destroyed. Hits by the local player go out as network messages. Hits reported by other users
 * come back through ProcessMessage and are applied to the matching drone if it is still present.
 * The constructor must complete before SendUpdatesToNetwork does anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalraDor.Metaverse;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Network.CommonLibrary;

public class OutdoorFlyingDronesMusicControlled : IMessageConsumer
{
  /// <summary>
  /// Live drones keyed by their string id. Entries are added only by CreateFlyingDroneIfNotExists
  /// and removed by the drone event handlers, so a missing key means the drone has already left or
  /// exploded.
  /// </summary>
  private Dictionary<string, OutdoorFlyingDroneIA> _flyingDrones;
  private GameContext _gameContextInstance;

  private List<VortexController> _vortexes;
  private GameObject _containerGO;
  private GameObject _dronesContainerGO;
  private SceneryNetworkController _networkController;

  private AudioSource _attackDetectedSirenAudioSource;

  private bool _isAuthority = false;
  private bool _isInitialized = false;
  private bool _isWaitingForDronesToLeave = false;

  // Network related logic
  private float _networkUpdateIntervalInSeconds = 0.25f;
  /// <summary>
  /// Decreased by deltaTime in SendUpdatesToNetwork; when it drops below zero it is reset to the
  /// full interval, and the overshoot is not carried over.
  /// </summary>
  private float _countDownBeforeSendToNetwork = 0.25f;
  /// <summary>
  /// Pre-incremented before use, so the first drone gets id 1, the next 2, and so on.
  /// </summary>
  private int _lastestAttributesDroneId = 0;
  private TheatreScreen _theatreScreen = null;

  public OutdoorFlyingDronesMusicControlled(GameContext gameContextInstance, GameObject containerGO, SceneryNetworkController networkController)
  {
    _gameContextInstance = gameContextInstance;
    _containerGO = containerGO;
    _dronesContainerGO = _containerGO.transform.Find("_dronesContainer").gameObject;
    _networkController = networkController;

    _flyingDrones = new Dictionary<string, OutdoorFlyingDroneIA>();

    _theatreScreen = containerGO.transform.Find("TheatreScreen").GetComponent<TheatreScreen>();
    _theatreScreen.MessageReceived += TheatreScreen_onMessageReceived;

    // List order gives each vortex its index, Vortex_0 at 0 through Vortex_5 at 5. The spawn code
    // uses indexes 0 to 3 and the exit code uses 4 and 5.
    _vortexes = new List<VortexController>
    {
      containerGO.transform.Find("vortexes").Find("Vortex_0")
        .GetComponent<VortexController>(),
      containerGO.transform.Find("vortexes").Find("Vortex_1")
        .GetComponent<VortexController>(),
      containerGO.transform.Find("vortexes").Find("Vortex_2")
        .GetComponent<VortexController>(),
      containerGO.transform.Find("vortexes").Find("Vortex_3")
        .GetComponent<VortexController>(),
      containerGO.transform.Find("vortexes").Find("Vortex_4")
        .GetComponent<VortexController>(),
      containerGO.transform.Find("vortexes").Find("Vortex_5")
        .GetComponent<VortexController>()
    };

    _attackDetectedSirenAudioSource = containerGO.transform.Find("vortexes")
      .Find("AttackDetectedSirenAudioSource").GetComponent<AudioSource>();

    // Each vortex receives its list index as its id, then is set non-autonomous and opened, so all
    // six are open once construction ends.
    var vortexId = 0;

    foreach (var vortex in _vortexes)
    {
      vortex.Initialize(_gameContextInstance, vortexId, _networkController);
      vortex.SetAutonomous(false);
      vortex.Open();
      vortexId++;
    }

    // Set last so that SendUpdatesToNetwork stays inert until every lookup and vortex setup above
    // has succeeded.
    _isInitialized = true;
  }

  private void TheatreScreen_onMessageReceived(object sender, WebScreenMessageReceivedEventArgs args)
  {
    Logger.Debug("MusicControlled received a message: {0} => {1} => {2}", args.Message.Category, args.Message.Action, string.Join(";", args.Message.Parameters));

    // Parameters[0] must parse as an integer or int.Parse throws. Values 0 and 1 spawn from the
    // vortex with that index, 2 and 3 spawn from a random vortex among indexes 2 and 3, and any
    // other value creates nothing.
    if (args.Message.Category == "theatre-screen" && args.Message.Action == "frequency-peak")
    {
      var intEvent = int.Parse(args.Message.Parameters[0]);

      switch (intEvent)
      {
        case 0:
        case 1:
          CreateDroneFromVortex(intEvent);
          break;
        case 2:
        case 3:
          CreateDroneFromHigherVortex();
          break;
        case 4:
          break;
        case 5:
          break;
        case 6:
          break;
        case 7:
          break;
      }
    }
    else if (args.Message.Category == "theatre-screen" && args.Message.Action == "video-selected")
    {
      // inform other user
      InGameMessage msg = new InGameMessage(@"@/TheatreScreen/VideoSelected", $"{args.Message.Parameters[0].ToString()}");
      Logger.Debug("Sending msg to server: {0}", msg.RawMessage);
      _networkController.SendMessage(msg.RawMessage, true);
    }
    else if (args.Message.Category == "theatre-screen" && args.Message.Action == "video-finished")
    {
      // inform other user
      InGameMessage msg = new InGameMessage(@"@/TheatreScreen/VideoFinished", $"-");
      Logger.Debug("Sending msg to server: {0}", msg.RawMessage);
      _networkController.SendMessage(msg.RawMessage, true);
    }
    else if (args.Message.Category == "theatre-screen" && args.Message.Action == "video-ready")
    {
      // Forwards the first three parameters joined with semicolons; with fewer than three
      // parameters the index access throws.
      InGameMessage msg = new InGameMessage(@"@/TheatreScreen/VideoReady", $"{args.Message.Parameters[0].ToString()};{args.Message.Parameters[1].ToString()};{args.Message.Parameters[2].ToString()}");
      Logger.Debug("Sending msg to server: {0}", msg.RawMessage);
      _networkController.SendMessage(msg.RawMessage, true);
    }
    else if (args.Message.Category == "theatre-screen" && args.Message.Action == "ping")
    {
      Logger.Debug("Received ping from TheatreScreen JS side");
    }    
  }

  private void CreateDroneFromHigherVortex()
  {
    // If RandomGenerator follows System.Random, the upper bound is exclusive and this yields
    // vortex 2 or 3.
    var vortexId = _gameContextInstance.RandomGenerator.Next (2, 4);

    CreateDroneFromVortex(vortexId);
  }

  private void CreateDroneFromVortex(int vortexId)
  {
    // The drone appears half a unit behind the vortex along its direction vector. For example, a
    // vortex at (10, 0, 0) facing (1, 0, 0) gives (9.5, 0, 0).
    var enterPosition = _vortexes[vortexId].GetPosition() - _vortexes[vortexId].GetDirectionVector() * 0.5f;
    var directionVector = _vortexes[vortexId].GetDirectionVector();

    var droneId = ++_lastestAttributesDroneId;

    Logger.Debug("Creates a new drone with Id {0}", droneId);
    // Ids come from the incrementing counter, so the exists check only refuses an id the
    // dictionary already holds.
    CreateFlyingDroneIfNotExists(droneId.ToString(), isAutonomous: true, enterPosition, directionVector);
  }

  public void EnableAuthorityMode()
  {
    _isAuthority = true;
  }

  public void Update(float deltaTime)
  {
    if (_isAuthority)
    {
    }

    // Once waiting is set, the vortices close on the first frame with no drones left. The flag is
    // then cleared so they close only once.
    if (_isWaitingForDronesToLeave)
    {
      if (_flyingDrones.Count == 0)
      {
        _isWaitingForDronesToLeave = false;

        foreach (var vortex in _vortexes)
        {
          vortex.Close();
        }
      }
    }

    
  }

  public void SendUpdatesToNetwork(float deltaTime)
  {
    if (!_isInitialized) return;

    // With 0.1 s frames the countdown goes 0.15, 0.05, -0.05, so the third frame triggers and the
    // countdown resets to 0.25.
    _countDownBeforeSendToNetwork -= deltaTime;

    if (_countDownBeforeSendToNetwork < 0f)
    {
      _countDownBeforeSendToNetwork = _networkUpdateIntervalInSeconds;

      if (_networkController.IsConnected)
      {
      }
    }
  }

  public void ProcessMessage(InGameMessage message)
  {
    if (!_isAuthority)
    {
      if (message.Route == "@/FlyingDrones/MoveInfoMany")
      {
      }
    }

    if (message.Route == "@/FlyingDrones/HitByPlayer")
    {
      // The payload is 'droneId;playerId', as built by OnDrone_HitByLocalPlayer. Messages carrying
      // the local user's id are skipped, since this client sent them. An id no longer in the
      // dictionary is ignored.
      var components = message.Message.Split(new char[] {';'});

      string droneId = components[0];
      int playerId = int.Parse(components[1]);

      if (playerId != _gameContextInstance.UserInfo.GetUserId())
        if (_flyingDrones.ContainsKey(droneId)) // only makes sense if it has not been removed already pretty fast!
          _flyingDrones[droneId].HitByOther();
    }
    else if (message.Route == "@/TheatreScreen/CurrentVideoPlaying" || message.Route == "@/TheatreScreen/VideoToPrepare")
    {
    }
    else if (message.Route == "@/TheatreScreen/StartVideo")
    {
    }
  }

  private bool CreateFlyingDroneIfNotExists(string droneId, bool isAutonomous, Vector3 initialPosition, Vector3 initialDirection)
  {
    if (!_flyingDrones.ContainsKey(droneId))
    {
      var flyingDroneGO = _gameContextInstance.InstanciateFromPrefab("Outdoor/FlyingDrone", _dronesContainerGO.transform);
      flyingDroneGO.hideFlags = HideFlags.None;
      var flyingDrone = flyingDroneGO.GetComponent<OutdoorFlyingDroneIA>();
      flyingDroneGO.transform.position = initialPosition;
      // GetDroneExitDestination is passed as a callback rather than a position, so each call to it
      // draws a fresh exit vortex.
      flyingDrone.Initialize(_gameContextInstance, droneId, isAutonomous, initialDirection, GetDroneExitDestination);
      flyingDrone.HasLeftThroughAVortex += OnDrone_HasLeftThroughAVortex;
      flyingDrone.HitAndDestroyedByUser += OnDrone_HitAndDestroyedByUser;
      flyingDrone.HitByLocalPlayer += OnDrone_HitByLocalPlayer;
      _flyingDrones.Add(droneId, flyingDrone);
      return true;
    }
    else
      return false;
  }

  private Vector3 GetDroneExitDestination()
  {
    // Under System.Random semantics, Next(4, 6) returns 4 or 5. Exits therefore use only the last
    // two vortices, never the entry ones (0 to 3).
    var destination = _gameContextInstance.RandomGenerator.Next (4, 6);

    return _vortexes[destination].GetPosition();
  }

  private void OnDrone_HasLeftThroughAVortex(object sender, EventArgs args)
  {
    // The entry is removed before the object is destroyed, so later HitByPlayer messages for this
    // id find nothing.
    _flyingDrones.Remove(((OutdoorFlyingDroneIA)sender).DroneId);
    ((OutdoorFlyingDroneIA)sender).DestroyImmediate();
  }

  private void OnDrone_HitAndDestroyedByUser(object sender, EventArgs args)
  {
    _flyingDrones.Remove(((OutdoorFlyingDroneIA)sender).DroneId);
    ((OutdoorFlyingDroneIA)sender).Explode();
  }

  private void OnDrone_HitByLocalPlayer(object sender, EventArgs args)
  {
    // Sends 'droneId;userId' on the HitByPlayer route, which is the format ProcessMessage splits
    // on ';'.
    var inGameMessage = new InGameMessage("@/FlyingDrones/HitByPlayer",
    $"{((OutdoorFlyingDroneIA)sender).DroneId.ToString()};{_gameContextInstance.UserInfo.GetUserId().ToString()}");
    _networkController.SendMessage(inGameMessage.RawMessage, false);
  }
}
