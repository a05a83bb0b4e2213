using System;
using System.Collections.Generic;
using RalraDor.Network.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using Godot;

namespace RalraDor.Metaverse.CommonLibrary.CyrilorGames.Interpreter
{
    /// <summary>
    /// Runs in edit mode too, which is why Update tolerates missing initialization. Outside
    /// standalone mode, the host calls InitializeAll with its own context.
    /// </summary>
    [RalraDor.Metaverse.FakeUnity.ExecuteInEditMode]
    public class InterpreterScenery : MonoBehaviour, IEngineReactorBehaviour
    {
        #region Public Variables
        
        /// <summary>
        /// Display or not the cyrilor scene on the scene of the world editor.
        /// </summary>
        public bool PreviewInScene = false;
        public bool SwithToNextChamber = false;

        /// <summary>
        /// Url of the Cyrilor Scene content to download when the unity game start.
        /// So is not possible to change it programmatically after the unity start.
        /// </summary>
        public string SourceURL;

        /// <summary>
        /// Keep a track of isOperationStandalone to know if InitializeAll() must be called during Awake() (standalone case).
        /// </summary>
        private bool _isOperatingStandalone = false;
        
        /// <summary>
        /// protect against multiple init in the unity scene case
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// The physics state chosen in the live editor. Operations that pause physics restore it
        /// afterwards only when this is true.
        /// </summary>
        private bool _physicsEngineActivationWanted = true;

        /// <summary>
        /// The PreviewInScene value at the last InitializeAll call. A change forces a new game
        /// controller.
        /// </summary>
        private bool _previewInScenePreviousValue;

        #endregion
        
        #region Events

        public event EventHandler<EventArgs> RetryConnectToPublicRoomLaterRequired;
        public event EventHandler<EventArgs> PlayerRespawnRequired;
        public event EventHandler<EventArgs> InitializationFinished;

        #endregion
        
        /// <summary>
        /// Core tracker instance for the cyrilor game framework usually injected & initiated from
        /// the scene interpreter scene-wide controller singleton
        /// </summary>
        private GameContext _gameContextInstance;

        /// <summary>
        /// Container game object hosting the dynamically built interpreter scene
        /// </summary>
        private GameObject _dynamicObjectsContainerGameObject;
        
        #region Core Scripts
        
        /// <summary>
        /// interpreter ccontroller instance that manages network streams, local & remote players as well as runtime
        /// messages
        /// </summary>
        public InterpreterGameController GameController;

        public ILiveEditorUI _liveEditorUI;
        
        #endregion

        private void Awake()
        {
            if (_isOperatingStandalone)
            {
                Logger.Debug("Set FPS to 30");
                // vSync is turned off because a vSync count above zero overrides targetFrameRate,
                // and the frame rate would not be capped at 30.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 30;

                // _isInitialized prevent multiple initializations that happen in the unity scene case
                if (!_isInitialized && FakeUnity.Application.isPlaying )
                {
                    // Logged with its stack, then rethrown so a standalone startup failure is not
                    // hidden.
                    try
                    {
                        // None of reactor tree is initialized, and I must initialize at least the game context.
                        // For initializers in standalone mode = with no parameters. 
                        InitializeAll();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in InterpreterScenery.InitializeAll: '{0}'\n{1}", e.Message, e.StackTrace);
                        throw;
                    }
                }
            }
        }

        private void Start()
        {
        }
        
        /// <summary>
        /// Unity callback for editor updates
        /// </summary>
        private void OnValidate()
        {
        }

        /// <summary>
        /// Builds a new game controller only when none exists or PreviewInScene changed since the
        /// last call. Otherwise the existing one reruns builder initialization and the file load.
        /// </summary>
        public void InitializeAll(
            GameContext gameContextInstance = null,
            LocalPlayerController localPlayerController = null,
            GameObject interpreterSceneryGO = null
        )
        {
            // Cleared so Update skips while re-initialization is in progress.
            _isInitialized = false;
            
            _gameContextInstance = gameContextInstance;

            if (GameController == null || !(PreviewInScene == _previewInScenePreviousValue))
            {
                // When the interpreter become visible or not in the editor, initilization of the interpreter builder must run again 
                this.GameController = new InterpreterGameController();
                GameController.InitializationFinished += (object sender, EventArgs args) => { CheckInitialized(); };
                GameController.WorldBuildIsFinished += (object sender, EventArgs args) => { OnWorldBuildingIsFinished(); };
                GameController.PlayerRespawnRequired += (object sender, EventArgs args) => { PlayerRespawnRequired?.Invoke(sender, args); };
                GameController.RetryConnectToPublicRoomLaterRequired += (object sender, EventArgs args) => { RetryConnectToPublicRoomLaterRequired?.Invoke(this, args); };
                GameController.Initialize(_gameContextInstance, localPlayerController, interpreterSceneryGO );
                
                // `transform` is a named group to contain the Interpreter scene and dynamic
                // game objects.
                _dynamicObjectsContainerGameObject = this.gameObject.transform
                    .Find("DynamicObjectsContainer").gameObject;
            }
            
            // With waitForRoomConnection false, the controller becomes initialized here and raises
            // InitializationFinished at once.
            GameController.InitializeInterpreterBuilder(
                _dynamicObjectsContainerGameObject
                , Action_ReparentPlayerRequired
                , Action_UnparentPlayerRequired
                , waitForRoomConnectionForPostInitialization:false
                , _gameContextInstance.BPhysicsWorld
            );
            
            // Load the scene if sourceURL is not empty
            GameController.LoadRemoteFile(SourceURL, this);
            
            _isInitialized = true;
            _previewInScenePreviousValue = PreviewInScene;
            
            // The controller's event fired earlier, while _isInitialized was still false, so
            // CheckInitialized did nothing then. This second call raises InitializationFinished
            // outside standalone mode.
            if(!_isOperatingStandalone)
                CheckInitialized();
            
            // Find the LiveEditorUI
            var LiveEditorUIPath = "/root/Node3D/LiveEditorGuiNode";
            // The cast throws if the node does not implement ILiveEditorUI. The null check below
            // covers a missing node.
            ILiveEditorUI liveEditorUI = (ILiveEditorUI)interpreterSceneryGO.Node3D.GetNode(new NodePath(LiveEditorUIPath));
            if(liveEditorUI == null)
                throw(new Exception(String.Format("The LiveEditorUI Script was not found in the node {0}", LiveEditorUIPath)));
            
            InitializeLiveEditorUI(liveEditorUI);
        }

        public void SpawnLocalPlayer()
        {
            GameController.SpawnLocalPlayer();
        }

        /// <summary>
        /// initializes live editor UI
        /// </summary>
        /// <param name="instance"></param>
        private void InitializeLiveEditorUI(ILiveEditorUI instance)
        {
            _liveEditorUI = instance;
            
            // The bound flag lives on the UI object, so repeated InitializeAll calls do not attach
            // a second handler.
            if (!_liveEditorUI.EventIsBound)
            {
                _liveEditorUI.EventIsBound = true;
                _liveEditorUI.UIActionTriggered += (object sender, LiveEditorUIEventArgs args) =>
                {
                    if (args.Action == "LoadCyrilorURL")
                    {
                        Logger.Info("Try to load an CyrilorScene from: {0}", args.Parameters[0]);

                        // Physics stays paused through teardown, reset and the new load.
                        // OnWorldBuildingIsFinished restores the wanted state once the build
                        // completes.
                        _gameContextInstance.PausePhysics();
                        
                        // Remove all game objects when load file button is clicked.
                        RemoveAllDynamicGameObjects();

                        GameController.ForceJSEngineReset();

                        // Reset game context caches also (prefabs caches, shared material, models...)
                        _gameContextInstance.ClearTransientCaches();
                        
                        GameController.LoadRemoteFile(args.Parameters[0], this);
                    }
                    else if (args.Action == "Unload")
                    {
                        // No build follows an unload, so the wanted physics state is restored
                        // right after removal.
                        _gameContextInstance.PausePhysics();
                        
                        RemoveAllDynamicGameObjects();

                        if(_physicsEngineActivationWanted)
                            _gameContextInstance.UnPausePhysics();

                        GameController.ForceJSEngineReset();

                        // Reset game context caches also (prefabs caches, shared material, models...)
                        _gameContextInstance.ClearTransientCaches();
                    }
                    else if (args.Action == "ActivatePrefabFactoryJobsRunner")
                    {
                        // Physics is paused while the jobs runner is activated, then restored only
                        // if the user wants it on.
                        _gameContextInstance.PausePhysics();

                        GameController.ActivatePrefabFactoryJobsRunner();
                        
                        if(_physicsEngineActivationWanted)
                            _gameContextInstance.UnPausePhysics();
                    }
                    else if (args.Action == "InstructionFromDebugConsole")
                    {
                        // text goes to JSEngine
                        GameController.ExecuteInstrcutionFromDebugConsole(args.Parameters[0]);
                    }
                    else if(args.Action == "SetPhysicEngineState")
                    {
                        // Any value other than exactly "on", including "On", turns physics off.
                        _physicsEngineActivationWanted = args.Parameters[0] == "on";
                        
                        if(_physicsEngineActivationWanted)
                            _gameContextInstance.UnPausePhysics();
                        else
                            _gameContextInstance.PausePhysics();
                    }
                };
            }
        }

        public void SetIsOperationStandalone(bool isOperatingStandalone)
        {
            _isOperatingStandalone = isOperatingStandalone;
        }
        
        /// <summary>
        /// Manage updating gameobjects tree data and error messaging in the build logger upon world
        /// initialization completion
        /// </summary>
        private void OnWorldBuildingIsFinished()
        {
            // Assumes the build created an "ActiveConstruction" child under the container.
            GameObject activeConstructionGO = _dynamicObjectsContainerGameObject.transform.Find("ActiveConstruction").gameObject;
            _liveEditorUI.UpdateGameObjectsTree(activeConstructionGO);
            
            _liveEditorUI.DisplayWorldBuilderErrors(GameController.Builder.GetErrors());

            // Each completed build reapplies the live editor's physics choice, then respawns the
            // player into the new world.
            if(_physicsEngineActivationWanted)
                _gameContextInstance.UnPausePhysics();
            else
                _gameContextInstance.PausePhysics();
                
            // Force respawn 
            SpawnLocalPlayer();
        }

        private void CheckInitialized()
        {
            // Both the scenery and its controller must report initialized before listeners are
            // notified.
            if (_isInitialized && GameController.IsInitialized)
            {
                InitializationFinished?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Callback used by the world builder that need to inject the local player to be child of the current
        /// dynamic platform.
        /// </summary>
        private void Action_ReparentPlayerRequired(GameObject newParent)
        {
            // Both builder callbacks only log; no avatar is actually reparented here.
            Logger.Error("Reparenting all players avatars " + newParent.name);
        }

        /// <summary>
        /// Callback invoked by the world builder asking to reset remote players avatars parents to their default position
        /// </summary>
        private void Action_UnparentPlayerRequired()
        {
            Logger.Error("Unparenting all players avatars");
        }

        public void ReloadEnvironment()
        {
            GameController.Builder.ReloadEnvironment();
        }

        /// <summary>
        /// Remove the loaded environment GameObject being currently children of the scenery container
        /// Keep in mind there might be other game objects child of this container
        /// so ensure to not destroy them too !
        /// </summary>
        public void RemoveAllDynamicGameObjects()
        {
            if (_dynamicObjectsContainerGameObject != null)
            {
                var children = new List<GameObject>();
                // Children are copied into a list first, so destroying them does not alter the
                // collection being enumerated.
                foreach (Transform child in _dynamicObjectsContainerGameObject.transform.ChildrenTransforms)
                    children.Add(child.gameObject);
                foreach (GameObject child in children)
                    _gameContextInstance.DestroyGameObject(child);
            }
        }

        #region Reactor Methods
        
        /// <summary>
        /// Main update method in Godot Mode, When scene is loaded inside unity scene + when _isOperatingStandalone is false
        /// in real standalone mode, this method is called by Update() (unity mode). 
        /// </summary>
        private void Update()
        {
            // Edit-mode calls can arrive before InitializeAll; these guards skip them.
            if (!_isInitialized)
            {
                Logger.Warning("Skip Update method because InterpreterScenery is not Initialized, this can happen in editor mode but never during game.");
                return; }
            if (GameController == null)
            {
                Logger.Warning("Skip Update method because GameController is null, this can happen in editor mode but never during game.");
                return; }
            
            GameController.Update(Time.deltaTime);
        }
        
        private void OnApplicationQuit()
        {
            _gameContextInstance.Dispose();
        }

        #endregion
        
        #region IEngineReactorBehaviour implementation
        public bool IsStartedAndAwoken { get; set; }
        
        public void OnStartByReactor()
        {
            // Nothing to do, since monobehaviour are not well initialized at the moment
        }
        
        public void OnAwakeByReactor()
        {
            // Nothing to do, since monobehaviour are not well initialized at the moment
        }
        
        /// <summary>
        /// Only runs when scene is loaded inside unity scene, replacing standalone Update Method
        /// </summary>
        public void OnUpdateByReactor()
        {
            // The scenery update runs before the game context update. The context may still be
            // null before InitializeAll.
            Update();
            _gameContextInstance?.Update();
        }

        /// <summary>
        /// This method is not called by the reactor system, but the Natives framework to perform the actual 
        /// world builder update in the Godot physic thread
        /// </summary>
        public void OnUpdateByGodot()
        {
            // The builder update runs on the Godot side, separate from the reactor Update, and is
            // not gated by _isInitialized.
            GameController.UpdateBuilder();
        }
        
        public void OnFixedUpdateByReactor()
        {
        }

        public void OnDestroyByReactor()
        {
        }
        #endregion
        
    }
}
