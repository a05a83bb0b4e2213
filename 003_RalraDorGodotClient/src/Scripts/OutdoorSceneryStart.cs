using System;
using System.IO;
using Godot;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.TMPro;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.CommonLibrary.Serializable;

/// <summary>
/// Start of the outdoor scenery: a game context on the user profile it is given, the scenery's objects as blank
/// nodes with the components the controllers look up (their art is missing), the engine reactor, then, once the
/// reactor's first frame has awoken them, the scenery's initialization and its network controller joining the room.
/// </summary>
[global::Godot.ScriptPathAttribute("res://Scripts/OutdoorSceneryStart.cs")]
public partial class OutdoorSceneryStart : Node3D
{
    /// <summary>
    /// The user profile file, beside the executable unless rooted; set it before the node enters the tree.
    /// </summary>
    public string UserProfileFileName;
    /// <summary>
    /// The outdoor scenery, initialized at the first frame after the reactor's first one.
    /// </summary>
    public OutdoorScenery OutdoorScenery;
    /// <summary>
    /// The engine reactor running the scenery's behaviours.
    /// </summary>
    public EngineReactor _engineReactor;
    private GameContext _gameContextInstance;
    private LocalPlayerController _localPlayerController;
    private CyrilorRootGameObject _rootGameObject;
    private GameObject _outdoorSceneryGO;
    private TextMeshPro _wallClockText;
    private string _shownWallClockText;

    public override void _Ready()
    {
        try
        {
            // A null file name makes Path.Combine throw, and the start fails.
            UserInfo.ProfileFilePath = Path.Combine(AppContext.BaseDirectory, UserProfileFileName);
            _gameContextInstance = new GameContext();
            _localPlayerController = new LocalPlayerController(_gameContextInstance, null, true);

            _rootGameObject = new CyrilorRootGameObject();
            _rootGameObject.BuildFromGodotNode3D(_rootGameObject, this);
            _outdoorSceneryGO = Child(_rootGameObject, "OutdoorScenery");
            foreach (string container in new[] { "_dronesContainer", "_bulletsContainer", "_remotePlayersContainer", "_simulatedPlayersContainer" })
                Child(_outdoorSceneryGO, container);

            GameObject sasEnsembleGO = Child(_outdoorSceneryGO, "sas-ensemble");
            Child(sasEnsembleGO, "porte-gauche");
            Child(sasEnsembleGO, "porte-droite");
            Child(sasEnsembleGO, "DoorOpenSwitch").AddComponent<DoorOpenSwitchScript>();
            Child(sasEnsembleGO, "OpenCloseAudioSource").AddComponent<AudioSource>();
            Child(sasEnsembleGO, "OpenDoorAlarmAudioSource").AddComponent<AudioSource>();
            sasEnsembleGO.AddComponent<BigAirlockController>();

            GameObject wallClockGO = Child(_outdoorSceneryGO, "WallClock");
            _wallClockText = Child(wallClockGO, "TmpText").AddComponent<TextMeshPro>();
            wallClockGO.AddComponent<WallClockController>();

            GameObject vortexesGO = Child(_outdoorSceneryGO, "vortexes");
            Child(vortexesGO, "AttackDetectedSirenAudioSource").AddComponent<AudioSource>();
            // Vortexes are named Vortex_0 to Vortex_5.
            for (int i = 0; i < 6; i++)
            {
                GameObject vortexGO = Child(vortexesGO, "Vortex_" + i);
                Child(vortexGO, "OpenAudioSource").AddComponent<AudioSource>();
                Child(vortexGO, "CloseAudioSource").AddComponent<AudioSource>();
                vortexGO.AddComponent<VortexController>();
            }

            Child(_outdoorSceneryGO, "TheatreScreen").AddComponent<TheatreScreen>();
            OutdoorScenery = _outdoorSceneryGO.AddComponent<OutdoorScenery>();

            // Logger.Warning takes its first argument as a format string, so braces in the
            // reactor's message are doubled to print literally; a message like "a{b}" would
            // otherwise make the formatting fail.
            _engineReactor = new EngineReactor(_rootGameObject, (message) => { Logger.Warning(message.Replace("{", "{{").Replace("}", "}}")); }, false);
            _engineReactor.Start();
        }
        catch (Exception e)
        {
            Logger.Error("A fatal exception happened: {0}\n{1}", e.Message, e.StackTrace);
            // Rethrown after logging; OutdoorScenery then stays null when the failure came before
            // its creation, and _Process does nothing.
            throw;
        }
    }

    /// <summary>
    /// Builds a blank GameObject on a new, unattached Node3D of the given name and parents it under
    /// the given object, so the controllers can find it by name.
    /// </summary>
    internal static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject();
        go.BuildFromGodotNode3D(go, new Node3D { Name = name });
        go.transform.parent = parent.transform;
        return go;
    }

    public override void _Process(double delta)
    {
        // The vortexes, the airlock and the wall clock read their audio sources and text in their awake: the scenery
        // is initialized once the reactor's first frame has awoken them (and the scenery with them). A start that
        // failed before the scenery (its error logged once) waits for quit.
        if (OutdoorScenery == null)
            return;
        // GameController is null only until InitializeAll, so initialization and joining the room
        // happen once.
        if (OutdoorScenery.GameController == null && OutdoorScenery.IsStartedAndAwoken)
        {
            OutdoorScenery.InitializeAll(_gameContextInstance, _localPlayerController, _outdoorSceneryGO);
            OutdoorScenery.GameController.NetworkController.ConnectToRoomCreateOrJoin("outdoor");
        }
        // Logs only when the text changes, not every frame.
        if (_wallClockText.text != _shownWallClockText)
        {
            _shownWallClockText = _wallClockText.text;
            Logger.Info("The wall clock shows {0}", _shownWallClockText);
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Other notifications only go to the base class.
        if (what == NotificationWmCloseRequest)
            Close(_engineReactor, _gameContextInstance);
    }

    internal static void Close(EngineReactor engineReactor, GameContext gameContextInstance)
    {
        Logger.Info("Application is closing");
        // Each step tolerates nulls because _Ready may have failed before the reactor or the
        // context existed. The logger is flushed last so the closing messages are written.
        engineReactor?.Stop();
        gameContextInstance?.NetworkClient?.Dispose();
        Logger.FlushAndStop();
    }
}
