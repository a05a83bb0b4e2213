/*
 * Scene behaviour that owns a LandingGameController and relays its events outward. InitializeAll
 * creates the controller when none exists or when PreviewInScene has changed since the last run.
 * It wires the controller's respawn, destination and retry events to this object, resets the
 * controller and raises InitializationFinished. Update advances the controller once initialized.
 * Outside play mode it also handles the editor preview, pumping the game context while previewing
 * standalone and disposing the controller when preview is switched off. Under the engine reactor,
 * the update hook calls Update and then the game context's Update.
 */
using System;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;




namespace RalraDor.Metaverse.CommonLibrary
{
    public class LandingScenery : MonoBehaviour, IEngineReactorBehaviour
    {
        // if true => operate in standalone mode, the scene is used to power a Landing Room
        private bool _isOperatingStandalone = false;

        /// <summary>
        /// Raised with the controller as sender when the user picks a destination.
        /// </summary>
        public EventHandler<InterpreterLoadingRequiredEventArgs> InterpreterScenerySwitchRequired;
        public event EventHandler<EventArgs> RetryConnectToPublicRoomLaterRequired;
        public event EventHandler<EventArgs> PlayerRespawnRequired;
        public event EventHandler<EventArgs> InitializationFinished;

        public bool PreviewInScene = false;

        private GameContext _gameContextInstance;

        public LandingGameController GameController;

        private bool _previewInScenePreviousValue = false;
        private bool _isInitialized = false;

        /// <summary>
        /// Counts skipped Updates between warnings. Starting at 50, the first warning comes on the
        /// 51st skipped call, then again after every further 51 calls.
        /// </summary>
        int warningAntiSpamCounter = 50;

        void Start()
        {
        }

        void Awake()
        {
            if (_isOperatingStandalone)
            {
                Logger.Debug("Set FPS to 30");
                // With VSync off, targetFrameRate caps the standalone loop at 30 frames per
                // second.
                QualitySettings.vSyncCount = 0;  // VSync must be disabled
                Application.targetFrameRate = 30;

                // Standalone mode initializes itself with no context, player controller or scenery
                // object.
                if (!_isInitialized)
                    InitializeAll(null, null, null);
            }
        }

        void OnValidate()
        {
        }

        public void InitializeAll(GameContext gameContextInstance=null, LocalPlayerController localPlayerController=null, GameObject landingSceneryGo=null)
        {
            try
            {
                _gameContextInstance = gameContextInstance;
                Logger.Debug("LandingScenery InitializeAll called... GameController Status : {0}", GameController == null ? "Null" : "Found");

                // Calling again with PreviewInScene unchanged keeps the existing controller and
                // only resets it.
                if (GameController == null || PreviewInScene != _previewInScenePreviousValue)
                {
                    Logger.Debug("GameController is null or a previewInScene redraw was forced, Initializing GameController");
                    
                    GameController = new LandingGameController();
                    GameController.Initialize(_gameContextInstance, localPlayerController, landingSceneryGo);

                    // Destination requests keep the controller as sender, retry requests are
                    // re-raised with this scenery as sender, and respawn is handled here.
                    GameController.InterpreterLoadingRequired += (sender, args) => { this.InterpreterScenerySwitchRequired?.Invoke(sender, args); };
                    GameController.PlayerRespawnRequired += (sender, args) => { this.SpawnLocalPlayer(); };
                    GameController.RetryConnectToPublicRoomLaterRequired += (sender, args) => { RetryConnectToPublicRoomLaterRequired?.Invoke(this, args); };

                    if(_isOperatingStandalone) GameController.PrepareGameBoardAsAuthority();
                }

                // in cse we want to redo the initilization without losing the Game Instance itself (used in LiveScene Editor)
                GameController.Reset();  

                // Reached only if nothing above threw. Otherwise the exception is logged,
                // _isInitialized keeps its value and InitializationFinished is not raised.
                _isInitialized = true;

                // Stored so later InitializeAll and Update calls can detect a preview toggle.
                _previewInScenePreviousValue = PreviewInScene;

                InitializationFinished?.Invoke(this, new EventArgs());
            }
            catch (Exception e)
            {
                Logger.Error("Exception in LandingScenery.InitializeAll: {0}\n{1}", e.Message, e.StackTrace);
            }
        }


        public void DisconnectEvents()
        {
            GameController.DisconnectEvents();
        }

        public void SpawnLocalPlayer()
        {
            GameController.SpawnLocalPlayer();
        }

        public void Dispose()
        {
            GameController.Dispose();
        }

        public void SimulateUpdateFromMasterSceneInEditor()
        {
            Update();
        }

        // this method is only used to preview scene in edit mode, it should propagate the Monobehavior Update() call
        void Update()
        {
            if (!_isInitialized)
            {
                warningAntiSpamCounter--;
                if (warningAntiSpamCounter < 0)
                {
                    Logger.Warning("Skip Update method because LandingScenery is not Initialized");
                    warningAntiSpamCounter = 50;
                }
                return;
            }
            if (GameController == null)
            {
                Logger.Warning("Skip Update method because GameController is null, this can happen in editor mode but never during game.");
                return;
            }

            // The controller is updated in play and edit mode alike; what follows runs only when
            // not playing.
            GameController.Update(this.Time.deltaTime);

            // if in edit mode and the standalone attribute was not checked... we destroy the instanciated GameController
            if (Application.isPlaying)
            {
                return;
            }

            if (PreviewInScene)
            {
                // visible in editor only if the standalone app has a monobehavior
                if (_isOperatingStandalone)
                {
                    // Here the context is pumped only for a standalone preview; under the reactor,
                    // OnUpdateByReactor pumps it.
                    _gameContextInstance.Update();
                }
            }
            else if (_previewInScenePreviousValue)
            {
                Logger.Debug("In Editor; LandingScenery Preview was disabled, must dispose all GameController");
                // Runs once, on the frame preview goes from on to off, because the previous value
                // is synced just below.
                Dispose();
            }

            if (_previewInScenePreviousValue != PreviewInScene)
                _previewInScenePreviousValue = PreviewInScene;
        }

        // -----------------------------------------------------------------
        //  Fake Monobehaviors methods
        // -----------------------------------------------------------------
        public bool IsStartedAndAwoken { get; set; }
        public void OnStartByReactor() {

        }

        public void OnAwakeByReactor() {

        }

        public void OnUpdateByReactor() {
            Update();
            // Null-conditional because InitializeAll may have been given no game context.
            _gameContextInstance?.Update();
        }

        public void OnFixedUpdateByReactor() {

        }

        public void OnDestroyByReactor() {

        }
    }
}
