/*
 * Hosts the outdoor game controller as an engine component. InitializeAll builds the controller
 * when it is absent or when PreviewInScene has flipped, forwards its events, and resets it. Update
 * then ticks the controller each frame and, outside play mode, handles the editor preview,
 * disposing the controller when preview is switched off. The reactor's update hook calls Update
 * and then ticks the shared game context.
 */
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using Engine = Godot;
using System;

using BulletSharp;
using Logger = RalraDor.Network.CommonLibrary.Logger;

public class OutdoorScenery : MonoBehaviour, IEngineReactorBehaviour
{
    /// <summary>
    /// When true, Awake caps the frame rate at 30 and initializes itself with no game context.
    /// </summary>
    private bool _isOperatingStandalone = false;

    public OutdoorGameController GameController;

    public event EventHandler<System.EventArgs> RetryConnectToPublicRoomLaterRequired;
    public event EventHandler<System.EventArgs> PlayerRespawnRequired;
    public event EventHandler<System.EventArgs> InitializationFinished;

    private GameContext _gameContextInstance;

    /// <summary>
    /// PreviewInScene as of the last initialization or update; a mismatch makes InitializeAll
    /// rebuild the controller and lets Update detect preview being turned off.
    /// </summary>
    bool _previewInScenePreviousValue;
    public bool PreviewInScene = false;


    private bool _isInitialized;
    // Called when the node enters the scene tree for the first time.
    private void Start()
    {
    }


    /// <summary>
    /// Counts down skipped updates so the not-initialized warning is logged once per 51 calls
    /// rather than every frame.
    /// </summary>
    int warningAntiSpamCounter = 50;

    private void Awake()
    {



        if (_isOperatingStandalone)
        {
            Logger.Debug("Set FPS to 30");
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = 30;

            if (_isInitialized == false)
                InitializeAll(null);
        }


    }

    void OnValidate()
    {

    }

    public void Dispose()
    {
        GameController.Dispose();
    }

    public void InitializeAll(GameContext gameContextInstance = null, LocalPlayerController localPlayerController = null, GameObject outdoorSceneryGo = null)
    {
        try
        {
            _gameContextInstance = gameContextInstance;

            Logger.Debug("OutdoorScenery InitializeAll called... GameController Status : {0}", GameController == null ? "Null" : "Found");

            // A fresh controller is built only when none exists or preview changed; otherwise the
            // existing one is just reset below.
            if (GameController == null || PreviewInScene != _previewInScenePreviousValue)
            {
                Logger.Debug("GameController is null or a previewInScene redraw was forced, Initializing GameController");
                GameController = new OutdoorGameController();

                GameController.Initialize(_gameContextInstance, localPlayerController, outdoorSceneryGo);
                GameController.PlayerRespawnRequired += (sender, args) =>
                {
                    PlayerRespawnRequired?.Invoke(sender, args);
                };

                // Re-raised with this scenery as sender, while the respawn event above passes on
                // the controller's sender.
                GameController.RetryConnectToPublicRoomLaterRequired += (sender, args) =>
                {
                    RetryConnectToPublicRoomLaterRequired?.Invoke(this, args);
                };

                if (_isOperatingStandalone) // In order we can spawn
                    GameController.PrepareGameBoardAsAuthority();
            }

            // Reset runs on every call, so calling InitializeAll again restarts a reused
            // controller.
            GameController.Reset();
            _isInitialized = true;
            _previewInScenePreviousValue = PreviewInScene;
            InitializationFinished?.Invoke(this, new System.EventArgs());
        }
        catch (Exception e)
        {
            // The failure is logged and swallowed; if it happens before the flag is set,
            // _isInitialized stays false and Update keeps skipping.
            Logger.Error("Expception in OutdoorScenery.InitializeAll: {0}\n{1}", e.Message, e.StackTrace);
        }

    }

    public void SpawnLocalPlayer()
    {
        GameController.SpawnLocalPlayer();
    }


    public void SimulateUpdateFromMasterSceneInEditor()
    {
        Update();
    }

    private void Update()
    {
        if (_isInitialized == false)
        {
            warningAntiSpamCounter--;
            if (warningAntiSpamCounter < 0)
            {
                Logger.Warning("Skip Update method because OutdoorScenery is not Initialized");
                warningAntiSpamCounter = 50;
            }
            return;
        }


        if (GameController == null)
        {
            Logger.Warning("Skip Update method because GameController is null, this can happen in editor mode but never during game.");
            return;
        }

        GameController.Update(Time.deltaTime);

        // In play mode the frame ends here; the rest only serves the editor preview.
        if (Application.isPlaying)
            return;

        if (PreviewInScene)
        {
            if (_isOperatingStandalone)
                _gameContextInstance.Update();
        }
        else if (_previewInScenePreviousValue)
        {
            // Preview was on last frame and is now off, so the controller is disposed once; the
            // flag update below stops a repeat.
            Logger.Debug("In Editor; OutdoorScenery Preview was disabled, must dispose all GameController");
            Dispose();
        }

        if (_previewInScenePreviousValue != PreviewInScene)
            _previewInScenePreviousValue = PreviewInScene;
    }


    #region IEngineReactorBehaviour methods

    public bool IsStartedAndAwoken { get; set; }

    public void OnStartByReactor()
    {
    }

    public void OnAwakeByReactor()
    {
    }

    public void OnUpdateByReactor()
    {
        this.Update();
        // Null-conditional because standalone initialization passes no game context.
        _gameContextInstance?.Update();

    }

    public void OnFixedUpdateByReactor()
    {
    }

    public void OnDestroyByReactor()
    {
    }

    #endregion 
}
