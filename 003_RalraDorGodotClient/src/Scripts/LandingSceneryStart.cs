using System;
using System.IO;
using Godot;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.CommonLibrary.Serializable;

/// <summary>
/// Start of the landing scenery: a game context on the user profile it is given, a blank node holding the scenery,
/// the scenery's initialization, the engine reactor, then its network controller joining the public landing room.
/// </summary>
[global::Godot.ScriptPathAttribute("res://Scripts/LandingSceneryStart.cs")]
public partial class LandingSceneryStart : Node3D
{
    /// <summary>
    /// The user profile file, beside the executable unless rooted; set it before the node enters the tree.
    /// </summary>
    public string UserProfileFileName;
    /// <summary>
    /// The landing scenery, initialized before the reactor's first update (its update reads the game context).
    /// </summary>
    public LandingScenery LandingScenery;
    /// <summary>
    /// The engine reactor running the scenery.
    /// </summary>
    public EngineReactor _engineReactor;
    private GameContext _gameContextInstance;

    public override void _Ready()
    {
        try
        {
            // Path.Combine drops the base directory when UserProfileFileName is rooted, so an
            // absolute profile path is used as is.
            UserInfo.ProfileFilePath = Path.Combine(AppContext.BaseDirectory, UserProfileFileName);
            _gameContextInstance = new GameContext();

            CyrilorRootGameObject rootGameObject = new CyrilorRootGameObject();
            rootGameObject.BuildFromGodotNode3D(rootGameObject, this);
            GameObject landingSceneryGO = OutdoorSceneryStart.Child(rootGameObject, "LandingScenery");
            LandingScenery = landingSceneryGO.AddComponent<LandingScenery>();
            LandingScenery.InitializeAll(_gameContextInstance, new LocalPlayerController(_gameContextInstance, null, true), landingSceneryGO);

            // Logger treats its first argument as a format string, so braces in a reactor message
            // are doubled to be printed literally instead of read as placeholders.
            _engineReactor = new EngineReactor(rootGameObject, (message) => { Logger.Warning(message.Replace("{", "{{").Replace("}", "}}")); }, false);
            _engineReactor.Start();
            // The room is joined only after the reactor has started, so the scenery is already
            // running when network messages arrive.
            LandingScenery.GameController.NetworkController.ConnectToPublicLandingRoom();
        }
        catch (Exception e)
        {
            Logger.Error("A fatal exception happened: {0}\n{1}", e.Message, e.StackTrace);
            // The exception is logged with its stack trace, then rethrown so the failure still
            // reaches Godot.
            throw;
        }
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // Both arguments are still null if _Ready threw before creating them.
        if (what == NotificationWmCloseRequest)
            OutdoorSceneryStart.Close(_engineReactor, _gameContextInstance);
    }
}
