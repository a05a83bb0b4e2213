using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Network.ClientLibrary;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary.CyrilorGames.Interpreter
{
    /// <summary>
    /// Coordinates networking, message routing, local, remote and simulated players, and the
    /// interpreter builder for one scene. Initialize must run before the builder methods, because
    /// they rely on the game context and player controller set there.
    /// </summary>
    public class InterpreterGameController : IMessageConsumer
    {
        // Events
        public event EventHandler<EventArgs> InitializationFinished;
        public event EventHandler<EventArgs> PlayerRespawnRequired;
        public event EventHandler<EventArgs> RetryConnectToPublicRoomLaterRequired;
        public event EventHandler<EventArgs> WorldBuildIsFinished;

        /// <summary>
        /// Link to the local game context 
        /// </summary>
        private GameContext _gameContextInstance;

        /// <summary>
        /// Network controller used to communicate with the Listen server and other parts of the network stack
        /// </summary>
        public SceneryNetworkController NetworkController = null;
        
        /// <summary>
        /// Router coordinating message traffic between the controller and downstream message processors
        /// </summary>
        public MessagesRouter MessagesRouter = null;
        
        /// <summary>
        /// Contoller instance controlling the local player
        /// </summary>
        public LocalPlayerController LocalPlayerController = null;

        /// <summary>
        /// Null until the first LoadRemoteFile call creates it. After that it is reused, so
        /// UpdateBuilder and ActivatePrefabFactoryJobsRunner need a prior load.
        /// </summary>
        public InterpreterBuilder Builder;

        /// <summary>
        /// Bullet physics world instance driving runtime interactions
        /// </summary>
        private BPhysicsWorld _bPhysicsWorld;

        /// <summary>
        /// Tracks whether initialization has completed
        /// </summary>
        public bool IsInitialized = false;
        
        /// <summary>
        /// Web-engine instance powering scripted behaviour
        /// </summary>
        private JSEngineScreen _jsEngineScreen = null;
        
        /// <summary>
        /// Container game object hosting dynamic assets
        /// </summary>
        private GameObject _containerGO;
        
        /// <summary>
        /// Local player spawn position in world space
        /// </summary>
        private Vector3 _localPlayerSpawnPosition = new Vector3(x: 0, y: 0, z: 0);
        
        /// <summary>
        /// Callback used to reparent the player onto a dynamic platform
        /// </summary>
        private System.Action<GameObject> _reparentPlayerRequired;

        /// <summary>
        /// Callback invoked when the player must be removed from a dynamic platform
        /// </summary>
        private System.Action _unparentPlayerRequired;
        
        /// <summary>
        /// Behaviour instance anchoring monobehaviour coroutines
        /// </summary>
        private MonoBehaviour _monoBehaviorInstance;
        
        /// <summary>
        /// Handler that manages other users' avatars state and actions
        /// </summary>
        private RemotePlayersController _remotePlayersController = null;
        
        private SimulatedPlayersController _simulatedPlayersController = null;
        /// <summary>
        /// The router is created before any consumer is registered. The network handlers are
        /// attached before the player receives the network controller.
        /// </summary>
        public void Initialize(GameContext gameContextInstance, LocalPlayerController localPlayerController, GameObject interpreterSceneryGo)
        {
            _gameContextInstance = gameContextInstance;

            MessagesRouter = new MessagesRouter();
            MessagesRouter.RegisterConsumer("@/Room/DefineAuthoritativeUserId", this);
           
            NetworkController = new SceneryNetworkController(_gameContextInstance, "InterpreterGameController");
            NetworkController.SceneryNetworkControllerMessageReceived += NetworkController_onNetworkControllerMessageReceived;
            NetworkController.SceneryNetworkControllerRoomConnected += NetworkController_onNetworkControllerRoomConnected;
            // Re-raised with this controller as sender, so subscribers see the game controller
            // rather than the network controller.
            NetworkController.RetryConnectToPublicRoomLaterRequired += (object sender, EventArgs args) => { RetryConnectToPublicRoomLaterRequired?.Invoke(this, args); };

            LocalPlayerController = localPlayerController;
            LocalPlayerController.InteractionTriggered += LocalPlayerController_onInteractionTriggered;
            
            // Use net
            localPlayerController.SetNetworkController(NetworkController);

            // Outside play mode _jsEngineScreen stays null. Later script injection then throws,
            // and the build callback's try block catches it.
            if (FakeUnity.Application.isPlaying)
            {
                // Initialize scripting display screen and prepare JavaScript engine for the construction
                _jsEngineScreen = interpreterSceneryGo.transform.Find("JSEngineScreen").GetComponent<JSEngineScreen>();
                _jsEngineScreen.Initialize(_gameContextInstance);
                _jsEngineScreen.MessageReceived += JSEngineScreen_onMessageReceived;
            }

            _remotePlayersController = new RemotePlayersController(_gameContextInstance, interpreterSceneryGo.transform.Find("_remotePlayersContainer").gameObject);
            _remotePlayersController.PlayerDiscovered += RemotePlayersController_onPlayerDiscovered;
            // Real users' actions use the "@/UserAction" prefix. Simulated players use the
            // parallel "@/SimUserAction" routes below.
            MessagesRouter.RegisterConsumer("@/UserAction/MoveInfo", _remotePlayersController);
            MessagesRouter.RegisterConsumer("@/UserAction/GrabGun", _remotePlayersController);
            MessagesRouter.RegisterConsumer("@/UserAction/ReleaseGun", _remotePlayersController);
            MessagesRouter.RegisterConsumer("@/UserAction/ShotOnce", _remotePlayersController);

            _simulatedPlayersController = new SimulatedPlayersController(gameContextInstance, interpreterSceneryGo.transform.Find("_simulatedPlayersContainer").gameObject, NetworkController);
            MessagesRouter.RegisterConsumer("@/SimUserAction/MoveInfo", _simulatedPlayersController);
            MessagesRouter.RegisterConsumer("@/SimUserAction/MoveToLocation", _simulatedPlayersController);
            MessagesRouter.RegisterConsumer("@/SimUserAction/GrabGun", _simulatedPlayersController);
            MessagesRouter.RegisterConsumer("@/SimUserAction/ReleaseGun", _simulatedPlayersController);
            MessagesRouter.RegisterConsumer("@/SimUserAction/ShotOnce", _simulatedPlayersController);

            // if "Local player simulator" mode and the local player manage a simulated player, I register his controller for message changes in order to accept messages from the local
            // physical user
            if (gameContextInstance.Configuration != null && gameContextInstance.Configuration.IsLocalPlayerSimulator)
            {
                // In simulator mode these four routes gain the simulated controller as a second
                // consumer, alongside the remote players controller registered above.
                MessagesRouter.RegisterConsumer("@/UserAction/MoveInfo", _simulatedPlayersController);
                MessagesRouter.RegisterConsumer("@/UserAction/GrabGun", _simulatedPlayersController);
                MessagesRouter.RegisterConsumer("@/UserAction/ReleaseGun", _simulatedPlayersController);
                MessagesRouter.RegisterConsumer("@/UserAction/ShotOnce", _simulatedPlayersController);
            }
        }

        /// <summary>
        /// Handle updating goal by delegating if the controller is prepared here
        /// </summary>
        /// <param name="deltaTime">Elapsed time since last frame in seconds</param>
        public void Update(float deltaTime)
        {
            // Bail if not initialized
            if (IsInitialized)
            {
                // Handle local player controller update, polling for user input change to distribute them to the network
                LocalPlayerController.Update(deltaTime);

                // With no user info, this client is never treated as the authority, so it sends no
                // simulated player updates.
                if (_gameContextInstance.UserInfo != null)
                {
                    // Only the client whose id matches the room's authoritative id pushes
                    // simulated players' state.
                    if (_gameContextInstance.AuthoritativeUserId == _gameContextInstance.UserInfo.GetUserId())
                    {
                        _simulatedPlayersController.SendUpdatesToNetwork();
                    }
                }
            }

        }

        /// <summary>
        /// This is not gated by IsInitialized. Before the first load Builder is null and the call
        /// does nothing.
        /// </summary>
        public void UpdateBuilder()
        {
            if(Builder != null) Builder.Update();
        }


        public void SpawnLocalPlayer()
        {
            // The spawn position starts at the origin (0, 0, 0).
            LocalPlayerController.MoveAtPositionImmediate(_localPlayerSpawnPosition);
        }

        /// <summary>
        /// Event handler that manages discatching upcoming messages to the proper message processor
        /// </summary>
        /// <param name="sender">Event originator object reference</param>
        /// <param name="args">Event argument instance</param>
        private void NetworkController_onNetworkControllerMessageReceived(object sender, SceneryNetworkControllerMessageReceivedEventArgs args)
        {
            // Manage routable message among the network controller and the game controller
            if(args.Message.StartsWith("@/"))
                MessagesRouter.RouteMessage(
                    new InGameMessage(args.Message)
                );
            else
            {
                // Only "@/"-prefixed text reaches the router. Anything else is logged and dropped.
                Logger.Debug("[InterpreterGameController] has received a network message that is not routable {0}", args.Message);
            }
        }

        /// <summary>
        /// Event handler invoked at connection attempt completion, handle firing post initialization process or waiting
        /// for the scene
        /// </summary>
        /// <param name="sender">Event originator object reference</param>
        /// <param name="args">Event argument instance</param>
        private void NetworkController_onNetworkControllerRoomConnected(object sender, EventArgs args)
        {
            // Run post initialization step in the interpreter builder step
            if (_containerGO != null && !IsInitialized)
                PostInitializeInterpreterBuilder();
        }

#pragma warning disable 219

        /// <summary>
        /// Event handler that consume events related to user interactions in the local player FPS controller
        /// </summary>
        /// <param name="sender">Event originator object reference</param>
        /// <param name="args">Event argument instance</param>
        private void LocalPlayerController_onInteractionTriggered(object sender, LocalPlayerInteractionTriggeredEventArgs args)
        {
            Logger.Debug("Interpreter game controller received an event from playerController: '{0}' '{1}'", args.InteractionType, args.InteractionValue);
        }

#pragma warning restore 219

        /// <summary>
        /// Event handler for incoming user interaction messages from the local player controller
        /// </summary>
        /// <param name="sender">Message originator object reference</param>
        /// <param name="args">Message payload argument instance</param>
        private void LocalPlayerController_onUserTriggeredInteraction(object sender, LocalPlayerInteractionTriggeredEventArgs args)
        {
        }

        /// <summary>
        /// Event handler for when a new player is discovered by the remote player controller
        /// </summary>
        /// <param name="sender">Message originator object reference</param>
        /// <param name="args">Message payload argument instance</param>
        public void RemotePlayersController_onPlayerDiscovered(object sender, PlayerDiscoveredEventArgs args)
        {
            Logger.Debug("InterpreterGameController enter RemotePlayersController_onPlayerDiscovered({0})", args.OculusId);
        }


        // Builder methods

        /// <summary>
        /// Prepare the interpreter builder state and run the post initialization step unless it must wait for a room connection
        /// </summary>
        /// <param name="containerGO">Container game object hosting the built environment</param>
        /// <param name="waitForRoomConnectionForPostInitialization">
        /// Pass true if you want wait a successful room connection
        /// to initialize post initialization tasks WITHOUT loading another file.
        /// </param>
        public void InitializeInterpreterBuilder(GameObject containerGO, System.Action<GameObject> reparentPlayerRequired, System.Action unparentPlayerRequired, bool waitForRoomConnectionForPostInitialization, BPhysicsWorld bPhysicsWorld)
        {
            // Cleared so Update stops until post-initialization runs again. With
            // waitForRoomConnection set to true, the room-connected handler performs that step,
            // since _containerGO is now non-null.
            IsInitialized = false;

            _containerGO = containerGO;
            _reparentPlayerRequired = reparentPlayerRequired;
            _unparentPlayerRequired = unparentPlayerRequired;

            _bPhysicsWorld = bPhysicsWorld;

            // Run post initialization step in the interpreter builder step or wait for the event from the network controller.
            // Use this argument waitForRoomConnectionForPostInitialization to run post initialization step without reloading a file.
            if(waitForRoomConnectionForPostInitialization == false)
                PostInitializeInterpreterBuilder();
        }

        /// <summary>
        /// A null or empty URL only ensures that Builder exists; nothing is downloaded or built.
        /// </summary>
        public void LoadRemoteFile(string remoteFileUrl, MonoBehaviour monoBehaviorInstance)
        {
            if(!string.IsNullOrEmpty(remoteFileUrl)) Logger.Info("Generating environment with file: {0}", remoteFileUrl);
            
            // An existing Builder keeps the container and callbacks it was created with. A later
            // InitializeInterpreterBuilder call does not change them.
            if (Builder == null) // if only relod file from live editor
                Builder = new InterpreterBuilder(_gameContextInstance, _containerGO, _reparentPlayerRequired, _unparentPlayerRequired);

            // The download blocks until complete, and the build starts afterwards.
            if (!string.IsNullOrEmpty(remoteFileUrl)) GetRemoteFileAndPassItToBuilder(remoteFileUrl);
        }

        /// <summary>
        /// Entry point to simplify XML file downloading, scheduling as well file injection into
        /// the builder
        /// </summary>
        /// <param name="url">String representation of the XML file URL to download content from</param>
        private void GetRemoteFileAndPassItToBuilder(string url)
        {
            // Instantiate and configure a webrequest object targetting the URL passed as a parameter
            var request = WebRequest.Create(url);
            // Sends the process's default credentials to servers that ask for integrated
            // authentication.
            request.Credentials = CredentialCache.DefaultCredentials;

            // A failure in download, status check or handing off to the builder is logged and not
            // rethrown, so the caller sees a normal return.
            try
            {
                // Note: As a side note, calling the GetResponse method may block executions as it waits for a server's answer

                // Dispatch the HTTP request and get the request source XML string
                using var httpResponse = request.GetResponse();

                if (url.ToLower().StartsWith("http://") || url.ToLower().StartsWith("https://"))
                {
                    // Throw exception upon request failure (i.e. error code different from 200)
                    if (((HttpWebResponse)httpResponse).StatusCode != HttpStatusCode.OK)
                        throw new Exception(String.Format(
                            "InterprepterGameController: Error downloading the builder source file '{0}' : {1}",
                            url,
                            ((HttpWebResponse)httpResponse).StatusDescription));
                }

                string sourceXML;
                using (Stream stream = httpResponse.GetResponseStream())
                {
                    // StreamReader without an explicit encoding decodes as UTF-8 unless a byte
                    // order mark says otherwise.
                    StreamReader reader = new StreamReader(stream);
                    sourceXML = reader.ReadToEnd();
                }
                httpResponse.Close();

                // Proceed to file content injection into the interpreter builder
                TranferXMLSourceContentToBuilder(sourceXML, url);
            }
            catch (Exception e)
            {
                Logger.Error("InterprepterGameController: Error while loading a remote CyrilorScene at {0}: {1}\n{2}", url, e.Message, e.StackTrace);
                return;
            }
        }

        /// <summary>
        /// Inject input XML file content into the interpreter builder instance and start the construction
        /// </summary>
        /// <param name="xmlSource">String containing XML content as a string</param>
        /// <param name="sourceUrl">URL of the original XML file for debug & info</param>
        private void TranferXMLSourceContentToBuilder(string xmlSource, string sourceUrl)
        {
            // Inject the downloaded source content into the remote file content
            Builder.SetConstructionFileContent(xmlSource, sourceUrl);

            // Invoke the expensive building step asynchronously using a callback function once its done
            Builder.Build(TranferXMLSourceContentToBuilder_callback);
        }

        /// <summary>
        /// Handle post-file build steps required to complete the loading sequence, ensuring proper order with
        /// other important tasks like the physics components initialization once the construction is finished.
        /// </summary>
        private void TranferXMLSourceContentToBuilder_callback()
        {
            // Ensure the local player's avatar is properly positioned and oriented in the scene upon loading & construction
            LocalPlayerController.Reset();

            // A failure anywhere in this block skips the remaining steps inside it. The companion
            // panel update and WorldBuildIsFinished still run afterwards.
            try
            {
                // Check that the current file describes a floor available for other users to join using its dedicated name
                String publicRoomName = Builder.GetTelepresenceRoomName();
                // A room is joined only when the scene names one and a network client exists;
                // otherwise the scene stays local.
                if (!String.IsNullOrEmpty(publicRoomName) && _gameContextInstance.NetworkClient != null)
                    NetworkController.ConnectToRoomCreateOrJoin(publicRoomName);

                // Inject scripts instance into the JSEngine
                _jsEngineScreen.AddScripts(Builder.GetScripts());

                ProcessSceneParameters(Builder.GetSceneParameters());
                
                // Listen to events from screens
                ListenToTheatreScreensUserEvents();
            }
            catch (Exception ex)
            {
                Debug.LogWarning(String.Format(
                    "Exception while trying to inject a script from XML file into the InterpreterBuilder.JSEngine ! Note that the JSEngineScreen is initialised only in Run Mode, not in Editor Preview. Details below:\n{0}\n{1}",
                    ex.Message,
                    ex.StackTrace
                ));
            }

            // Update the companion application UI content
            LocalPlayerController.SetCompanionScreenGamePanelHTMLContent(Builder.GetGamePanelHTMLContent());

            // Raised after every build completion, including when the block above failed.
            WorldBuildIsFinished?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Only two keys are recognised, and both values are compared case-insensitively:
        /// "WHITE-HANDS" and "True" match. A missing key or any other value leaves the player's
        /// setting as it was. Nothing here undoes a setting applied by an earlier scene.
        /// </summary>
        private void ProcessSceneParameters(Dictionary<string, string> sceneParameters)
        {
            if(sceneParameters.ContainsKey("avatar_mode"))
            {
                if(sceneParameters["avatar_mode"].ToLower() == "white-hands")
                {
                    LocalPlayerController.SetAvatarModeWhiteHands();
                }
            }
            
            if(sceneParameters.ContainsKey("disable_walk_joystick"))
            {
                if(sceneParameters["disable_walk_joystick"].ToLower() == "true")
                {
                    LocalPlayerController.DisableWalkJoystick();
                }
            }
        }

        /// <summary>
        /// Attach a handler for events received from the user into the icon-gallery widgets in order to be notified from
        /// mouse-clicking on icons
        /// </summary>
        private void ListenToTheatreScreensUserEvents()
        {
            // Subscribes only the screens present under the container when the build finishes.
            // Screens added later receive no handler.
            var theatreScreens = _containerGO.GetComponentsInChildren<TheatreScreen>().ToList();
            foreach (TheatreScreen ts in theatreScreens)
                ts.MessageReceived += TheatreScreen_onMessageReceived;
        }

        /// <summary>
        /// Event handler triggered when a theatre screen sends a message, route it to the JS engine screen
        /// </summary>
        private void TheatreScreen_onMessageReceived(object sender, WebScreenMessageReceivedEventArgs args)
        {
            // Messages in other categories are ignored.
            if (args.Message.Category == "theatre-to-JSEngine")
                _jsEngineScreen.SendMessageToScreen(args.Message);
        }

        /// <summary>
        /// Mark the builder as initialized and notify listeners
        /// </summary>
        private void PostInitializeInterpreterBuilder()
        {
            // Set before the event is raised, so listeners checking IsInitialized inside the
            // handler already see true.
            IsInitialized = true;

            InitializationFinished?.Invoke(this, new EventArgs());
        }
        
        /// <summary>
        /// Process message sent to the game controller, forwarding player updates & movement information and JSEngine screen-related commands
        /// </summary>
        /// <param name="message">Message object to be processed</param>
        public void ProcessMessage(InGameMessage message)
        {
            Logger.Debug("InterpreterGameController received message {0}", message.RawMessage);
            
            // Routes not listed here are ignored.
            switch (message.Route)
            {
                case "@/Room/DefineAuthoritativeUserId":
                    // Int32.Parse throws on a non-numeric payload. Every client stores the id, but
                    // only the one whose own id matches it turns on authority mode.
                    _gameContextInstance.AuthoritativeUserId = Int32.Parse(message.Message);
                    if (_gameContextInstance.AuthoritativeUserId == _gameContextInstance.UserInfo.GetUserId())
                        PrepareGameBoardAsAuthority();
                    break;
                case "@/JSEngineScreen/TEST":
                    _jsEngineScreen.SendMessageToScreen(new WebScreenMessage()
                        {
                            Category = "dummy-js-code", Action = "test", Parameters = new( new[] {""} )
                        });
                    break;
            }
        }

        /// <summary>
        /// Process ping messages coming from the JSEngine and respond with a pong as well as proxies companion UI events
        /// </summary>
        /// <param name="sender">Event originating object reference</param>
        /// <param name="args">Event argument object</param>
        private void JSEngineScreen_onMessageReceived(object sender, WebScreenMessageReceivedEventArgs args)
        {
            // Answers the JS side's ping with a pong in the "dummy-js-code" category.
            if (args.Message.Category == "js-engine-screen" && args.Message.Action == "ping")
            {
                Logger.Debug("Received ping from JSEngineScreen JS side");

                _jsEngineScreen.SendMessageToScreen(new WebScreenMessage()
                {
                    Category = "dummy-js-code", Action = "pong", Parameters = new( new[] {""} )
                });
            }
            
            // In case this message is meant for the companion app game panel plugin, send it from here
            if(args.Message.Category == "game-panel-plugin")
            {
                // Relayed unchanged to the companion app game panel. This check is independent of
                // the ping branch above.
                LocalPlayerController.SendMessageToGamePanelPlugin(args.Message);
            }
        }

        /// <summary>
        /// Feed an instruction from debug console into the JS Engine Screen
        /// </summary>
        /// <param name="instruction"></param>
        public void ExecuteInstrcutionFromDebugConsole(string instruction)
        {
            // The instruction is passed through as the single parameter, without parsing here.
            _jsEngineScreen.SendMessageToScreen(new WebScreenMessage()
            {
                Category = "debug-console", Action = "execute-instruction", Parameters = new (new[] {instruction})
            });
        }

        // Reset jsBridge
        public void ForceJSEngineReset()
        {
            // The bridge is reset first, and the libraries are prepared again afterwards.
            _jsEngineScreen.ResetJSBridge();
            
            // Force restart of javascript libraries ad coroutine state
            _jsEngineScreen.PrepareJSLibraries();
        }

        public void ActivatePrefabFactoryJobsRunner()
        {
            // Requires a Builder, so LoadRemoteFile must have run first.
            Builder.ActivatePrefabFactoryJobsRunner();
        }

        #region IDisposable Support

        /// <summary>
        /// Dispose pattern conveniency method
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Prepare any required process or state initializations related to the total control of the scene by the
        /// local player. This is referred hereafter as "Authority" in reference to confluent naming in Fusion SDK.
        /// </summary>
        private void PrepareGameBoardAsAuthority()
        {
            // Once enabled, Update on this client starts sending simulated players' state, because
            // its id now matches the authoritative id.
            _simulatedPlayersController.EnableAuthorityMode();
        }
    }
}
