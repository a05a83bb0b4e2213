/*
 * Runs the networking and local-player side of a landing scene. Initialize must be called first.
 * It builds a MessagesRouter, registers this controller for the authoritative-user route and the
 * local player controller for six player and room routes, and subscribes to a
 * SceneryNetworkController so that messages starting with "@/" get routed. Interaction events from
 * the local player turn into PlayerRespawnRequired or InterpreterLoadingRequired events for the
 * owning scene. Update advances the local player only after initialization. A guarded method can
 * inject an HTML panel of destination links into the companion screen.
 */
using System;

using RalraDor.Network.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;


// The LandingGameController handle networking for a vrcapsule landing server
namespace RalraDor.Metaverse.CommonLibrary{
    public class LandingGameController : IMessageConsumer
    {
        // to coordinate networking
        public SceneryNetworkController NetworkController = null;
        public MessagesRouter MessagesRouter = null;
        // manage the local player controller
        public LocalPlayerController LocalPlayerController = null;

        private GameContext _gameContextInstance;
        /// <summary>
        /// Spawn point at the origin, used by SpawnLocalPlayer.
        /// </summary>
        private Vector3 _localPlayerSpawnPosition = new Vector3(0,0,0);

        /// <summary>
        /// Keeps Update idle until Initialize has set LocalPlayerController.
        /// </summary>
        private bool _isInitialized = false;

        private GameObject _sceneryGO;

        public event EventHandler<EventArgs> PlayerRespawnRequired;
        public event EventHandler<EventArgs> RetryConnectToPublicRoomLaterRequired;
        /// <summary>
        /// SourceUrl carries the destination chosen by the user.
        /// </summary>
        public event EventHandler<InterpreterLoadingRequiredEventArgs> InterpreterLoadingRequired;

        /// <summary>
        /// Makes the landing page HTML go into the companion screen only once.
        /// </summary>
        private bool _companionScreenLandingPageInjected = false;

        // initialize the Game for a standalone gameboard when the GameEngine is not Unity
        public void Initialize(GameContext gameContextInstance, LocalPlayerController localPlayerController, GameObject sceneryGO)
        {
            _gameContextInstance = gameContextInstance;
            _sceneryGO = sceneryGO;

            // setup messagerouter and all things bound
            MessagesRouter = new MessagesRouter();
            // This controller consumes only the authoritative-user route, handled in
            // ProcessMessage.
            MessagesRouter.RegisterConsumer("@/Room/DefineAuthoritativeUserId", this);

            NetworkController = new SceneryNetworkController(_gameContextInstance, "LandingGameController");
            NetworkController.SceneryNetworkControllerMessageReceived += NetworkController_onNetworkControllerMessageReceived;
            
            LocalPlayerController = localPlayerController;
            LocalPlayerController.InteractionTriggered += LocalPlayerController_onInteractionTriggered;
            localPlayerController.SetNetworkController(NetworkController);
            // Player and room routes go straight to the local player controller, not through
            // ProcessMessage.
            MessagesRouter.RegisterConsumer("@/LocalPlayer/DisplayTeammatesPage", localPlayerController);
            MessagesRouter.RegisterConsumer("@/LocalPlayer/DisplayUserSettings", localPlayerController);
            MessagesRouter.RegisterConsumer("@/LocalPlayer/DailyCapsulesCount", localPlayerController);
            MessagesRouter.RegisterConsumer("@/RoomInfo/UsersAlreadyInRoom", localPlayerController);
            MessagesRouter.RegisterConsumer("@/RoomInfo/UserConnection", localPlayerController);
            MessagesRouter.RegisterConsumer("@/RoomInfo/UserVideoReady", localPlayerController);

            // Set last, so Update drives the player only after every subscription is in place.
            _isInitialized = true;
        }

        public void DisconnectEvents()
        {
            // Removes the handler added in Initialize, so interactions stop raising respawn and
            // destination events.
            LocalPlayerController.InteractionTriggered -= LocalPlayerController_onInteractionTriggered;
        }

        private void LocalPlayerController_onCompanionScreenReady(object sender, EventArgs args)
        {
            // Later calls return at once.
            if(_companionScreenLandingPageInjected) return;
            _companionScreenLandingPageInjected = true;

            // The panel's script wires each link so a click sends ('avatar', 'go-to',
            // [destination]) instead of navigating. Its processMessage ignores incoming messages.
            LocalPlayerController.SetCompanionScreenGamePanelHTMLContent(@"
        <div class='scGamePanelPlugin'>
        <h1>RALRADOR Unity client</h1>
Welcome to the transit zone<br/>
<br/><br/>
<a href='#' class='teleport-link' data-destination='https://www.ralrador.example/TransitZoneDev/index_transit_dev.xml' onclick='return false;'>Developer zone (on ralrador.example)</a>
<br/><br/>
<a href='#' class='teleport-link' data-destination='http://203.0.113.37:8091/index_transit_local.xml' onclick='return false;'>Transit to Alex's PC</a>
<br/><br/>
<a href='#' class='teleport-link' data-destination='http://203.0.113.32:8091/index_transit_local.xml' onclick='return false;'>Transit to Robin's PC</a>
<br/><br/>
<a href='#' class='teleport-link' data-destination='http://203.0.113.18:8091/index_transit_local.xml' onclick='return false;'>Robin's PC via Raspi</a>
<br/><br/>
<a href='#' class='teleport-link' data-destination='http://203.0.113.19:8091/index_transit_local.xml' onclick='return false;'>Alex's PC via Raspi</a>

        </div>
<script type='text/javascript' language='Javascript'>   
    var GamePanelPlugin = function(containerDiv, sendMessageFunc){
        var self = this;

        var init = function()
        {
            // attach the events to the link
            var teleportLinks = document.getElementsByClassName('teleport-link');
            for (let link of teleportLinks) {
                link.addEventListener('click', function(evt){ linkClicked.call(self, evt); return false; }); 
            };


            $SC.delayedCall(function(){
                console.log('delayed call awaited ');
                //$A.sendMessageToGamePanelPlugin('test-link-click', ['param0', 'param1']);    
                //sendMessageFunc('avatar', 'go-to', ['https://www.ralrador.example/TransitZoneDev/index_transit_dev.xml']);
            }, 3000);


        }

        self.processMessage = function(msg)
        {
            // do nothing, this transit-zone page is not supposed to receive events from the 3D world
        }

        // when a link is clicked we send a event to the code behind
        var linkClicked = function(evt)
        {
            console.log('Clicked link: ' + evt.target.getAttribute('data-destination'));
            sendMessageFunc('avatar', 'go-to', [evt.target.getAttribute('data-destination')]);
        }

        init.call(self);
    }
</script>");
        }

        public void Reset()
        {
        }

        public void SpawnLocalPlayer()
        {
            // Moves the player to _localPlayerSpawnPosition, which is the origin.
            LocalPlayerController.MoveAtPositionImmediate(_localPlayerSpawnPosition);
        }

        public void Update(float deltaTime)
        {
            if (_isInitialized)
            {
                LocalPlayerController.Update(deltaTime);
            }
        }

        private void NetworkController_onNetworkControllerMessageReceived(object sender, SceneryNetworkControllerMessageReceivedEventArgs args)
        {
            // Only messages prefixed "@/" carry a route. For example,
            // "@/Room/DefineAuthoritativeUserId..." reaches ProcessMessage, while anything else is
            // only logged.
            if (args.Message.StartsWith("@/"))
                MessagesRouter.RouteMessage(new InGameMessage(args.Message));
            else
            {
                Logger.Debug("[LandingGameController] has received a network message that is not routable {0}", args.Message);
            }
        }

         
        // ========================================
        // routable messages managment

        // ============================================================
        //  process all incomming and routed message from the server side
        // ============================================================
        public void ProcessMessage(InGameMessage message)
        {
            Logger.Debug("LandingGameController received message {0}", message.RawMessage);

            if (message.Route == "@/Room/DefineAuthoritativeUserId")
            {
                // int.Parse throws on a non-numeric payload, and the previous authoritative id
                // then stays in place.
                _gameContextInstance.AuthoritativeUserId = int.Parse(message.Message);

                // Only the client whose user id matches becomes the authority and prepares the
                // game board.
                if (_gameContextInstance.AuthoritativeUserId == _gameContextInstance.UserInfo.GetUserId())
                    PrepareGameBoardAsAuthority();
            }
        }

        private void NetworkController_onNetworkControllerNoAvailablePublicRoomFound(object sender, EventArgs args)
        {
        }

        private void LocalPlayerController_onInteractionTriggered(object sender, LocalPlayerInteractionTriggeredEventArgs args)
        {
            Logger.Debug("LandingGameController received an event from playerController: '{0}' '{1}'", args.InteractionType, args.InteractionValue);

            // "avatar_respawn" asks the owner to respawn, and "avatar_go-to" passes
            // InteractionValue on as the destination. Any other interaction type is only logged.
            if (args.InteractionType == "avatar_respawn")
            {
                // move the player back at spawn position
                PlayerRespawnRequired?.Invoke(this, new EventArgs());
            }else if(args.InteractionType == "avatar_go-to"){
                // the user want to go to another transit scene
                Logger.Debug(string.Format("The user wants to go at the destination {0}", args.InteractionValue));
                InterpreterLoadingRequired?.Invoke(this, new InterpreterLoadingRequiredEventArgs(args.InteractionValue));
            }
        }
        public void Dispose()
        {
        }

        // here we do all need to prepare the GameBoard if the app is operated as Authority
        public void PrepareGameBoardAsAuthority()
        {
            
        }
    }
}
