/*
 * Runs a drone invasion in which the authority peer spawns self-steering drones at random open
 * vortexes and every other peer mirrors them from network messages. On the authority, Update
 * creates one autonomous drone per spawn round while the attack runs and fewer than eight drones
 * exist. SendUpdatesToNetwork broadcasts the move info of ready drones every quarter second.
 * Receivers create or update drones in ProcessMessage, and every peer handles the invasion start,
 * stop and hit messages. Drones are keyed by an integer id that is passed to each drone as a
 * string and parsed back in the event handlers that remove it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class OutdoorFlyingDronesController : IMessageConsumer
    {
        private bool _isAuthority = false;
        /// <summary>
        /// Spawn rounds create nothing while this many drones are alive.
        /// </summary>
        private int _maximumDroneCount = 8;
        /// <summary>
        /// Pre-incremented before use, so the first drone gets id 1. It is never reset, so ids are
        /// not reused across drones or invasions.
        /// </summary>
        private int _lastestAttributesDroneId = 0;
        private bool _isInitialized = false;

        /// <summary>
        /// Live drones keyed by integer id. The event handlers parse the drone's string DroneId
        /// back into this key.
        /// </summary>
        private Dictionary<int, OutdoorFlyingDroneIA> _flyingDrones;
        private bool _attackInProgress = false;

        private GameContext _gameContextInstance;
        private List<VortexController> _vortexes;
        private GameObject _containerGO;
        private GameObject _dronesContainerGO;

        private SceneryNetworkController _networkController;
        
        private AudioSource _attackDetectedSirenAudioSource;

        /// <summary>
        /// Set by StopInvasion. Update then closes every vortex once the dictionary is empty.
        /// </summary>
        private bool _isWaitingForDronesToLeave = false;
        /// <summary>
        /// The first spawn waits 8.5 seconds of attack time. After each round, Update sets the
        /// countdown to 2.71828 and nothing restores 8.5, so a later invasion starts from wherever
        /// the countdown stopped.
        /// </summary>
        private float _delayBetweenNewDroneCreation = 8.5f;
        private float _networkUpdateIntervalInSeconds = 0.25f;
        private float _countDownBeforeSendToNetwork = 0.25f;

        #region Constructor
        public OutdoorFlyingDronesController(GameContext gameContextInstance, GameObject containerGO, SceneryNetworkController networkController)
        {
            _gameContextInstance = gameContextInstance;
            _containerGO = containerGO;
            // Children of the container are looked up by fixed names. "_dronesContainer" parents
            // the drones, and "vortexes" holds the six vortex objects and the siren audio source.
            _dronesContainerGO = _containerGO.transform.Find("_dronesContainer").gameObject;
            _networkController = networkController;

            _flyingDrones = new Dictionary<int, OutdoorFlyingDroneIA>();
            _vortexes = new List<VortexController>()
            {
                containerGO.transform.Find("vortexes").Find("Vortex_0").GetComponent<VortexController>(),
                containerGO.transform.Find("vortexes").Find("Vortex_1").GetComponent<VortexController>(),
                containerGO.transform.Find("vortexes").Find("Vortex_2").GetComponent<VortexController>(),
                containerGO.transform.Find("vortexes").Find("Vortex_3").GetComponent<VortexController>(),
                containerGO.transform.Find("vortexes").Find("Vortex_4").GetComponent<VortexController>(),
                containerGO.transform.Find("vortexes").Find("Vortex_5").GetComponent<VortexController>()
            };
            _attackDetectedSirenAudioSource = containerGO.transform.Find("vortexes").Find("AttackDetectedSirenAudioSource").GetComponent<AudioSource>();

            int vortexId = 0;
            foreach( VortexController vortex in _vortexes )
            {
                // Vortex ids follow list order from 0 to 5. These are the indices read from the
                // vortex open and close payloads.
                vortex.Initialize(_gameContextInstance, vortexId, _networkController);
                vortexId++;
            }

            _isInitialized = true;
        }
        #endregion
        #region Internal interface
        public void EnableAuthorityMode()
        {
            _isAuthority = true; 
        }

        public void Update(float deltaTime)
        {
            if( _isAuthority )
            {
                //Check if we can create new drones
                if( _attackInProgress )
                {
                    _delayBetweenNewDroneCreation -= deltaTime;
                    if( _delayBetweenNewDroneCreation < -5000.0f )
                        _delayBetweenNewDroneCreation = -1.0f;

                    if ( _delayBetweenNewDroneCreation < 0.0f )
                    {
                        // A round that finds eight drones alive spawns nothing but still resets
                        // the delay, so the next check comes 2.71828 seconds later.
                        if( _flyingDrones.Count < _maximumDroneCount )
                        {
                            List<VortexController> openedVortexes = new List<VortexController>( _vortexes.Where(x => x.OpenState == VortexController.VortexOpenState.Open) );
                            if( openedVortexes.Count > 0 )
                            {
                                // Next excludes its upper bound, so r always indexes one of the
                                // open vortexes. At most one drone spawns per round.
                                int r = _gameContextInstance.RandomGenerator.Next(0, openedVortexes.Count);
                                // The drone starts half a unit behind the chosen vortex, against
                                // its direction vector. A vortex at (2, 3, 0) facing (0, 0, 1)
                                // gives (2, 3, -0.5).
                                Vector3 position = openedVortexes[r].GetPosition() - openedVortexes[r].GetDirectionVector() * 0.5f;
                                Vector3 direction = openedVortexes[r].GetDirectionVector();
                                int droneId = ++_lastestAttributesDroneId;

                                if (_attackInProgress)
                                {
                                    Logger.Debug("Creates a new drone with Id {0}", droneId);
                                    // Drones spawned here are autonomous, while drones created
                                    // from network messages are not.
                                    CreateFlyingDroneIfNotExists(droneId, true, position, direction);
                                }
                            }
                        }

                        _delayBetweenNewDroneCreation = 2.71828f;
                    }
                }
            }

            if( _isWaitingForDronesToLeave )
            {
                if( _flyingDrones.Count == 0 )
                {
                    _isWaitingForDronesToLeave = false;
                    foreach (VortexController vortex in _vortexes)
                    {
                        // Vortexes leave autonomous mode before closing, reversing the
                        // SetAutonomous(_isAuthority) done at invasion start.
                        vortex.SetAutonomous(false);
                        vortex.Close();
                    }
                }
            }
        }

        public void SendUpdatesToNetwork(float deltaTime)
        {
            if (!_isInitialized)
                return;

            _countDownBeforeSendToNetwork -= deltaTime;
            if (_countDownBeforeSendToNetwork < 0.0f)
            {
                // The countdown is reset to the full interval rather than having the interval
                // added to it, so a long frame delays the next send instead of causing catch-up
                // sends.
                _countDownBeforeSendToNetwork = _networkUpdateIntervalInSeconds;
                
                // Joins the move info of every ready drone with "[[**]]", for example
                // "infoA[[**]]infoB". Drones that are not ready are left out.
                string payloadContent = "";
                foreach( OutdoorFlyingDroneIA drone in _flyingDrones.Values )
                {
                    if( drone.IsReady() )
                    {
                        if (payloadContent.Length > 0)
                            payloadContent += "[[**]]";

                        payloadContent += drone.GetMoveInfo();
                    }
                }

                // Sent regardless of attack state, but only while connected and when at least one
                // drone is ready.
                if( _networkController.IsConnected && payloadContent.Length > 0 )
                {
                    Logger.DebugLow("sending @/FlyingDrones/MoveInfoMany {0}", payloadContent);
                    _networkController.SendMessage(new InGameMessage("@/FlyingDrones/MoveInfoMany", payloadContent).RawMessage);
                }
            }
        }

        public void ProcessMessage(InGameMessage message)
        {
            if( !_isAuthority )
            {
                if( message.Route == "@/FlyingDrones/MoveInfoMany" )
                {
                    string[] data = message.Message.Split(new[] { "[[**]]" }, StringSplitOptions.None);
                    foreach( string dataDrone in data)
                    {
                        // Each record splits on "|" into twelve fields: integer id, position,
                        // rotation, current and wanted direction, current and wanted acceleration,
                        // current and wanted speed, leaving flag, leaving destination, and explode
                        // flag. Numbers are read in invariant culture.
                        string[] args = dataDrone.Split(new[] { "|" }, StringSplitOptions.None);
                        int droneId = int.Parse(args[0]);
                        Vector3 p_droneInitialPosition = UnserializeVector(args[1]);
                        Quaternion p_droneRotation = UnserializeQuaternion(args[2]);
                        Vector3 p_droneCurrentDirection = UnserializeVector(args[3]);
                        Vector3 p_droneWantedDirection = UnserializeVector(args[4]);
                        float p_droneCurrentAcceleration = float.Parse(args[5], CultureInfo.InvariantCulture);
                        float p_droneWantedAcceleration = float.Parse(args[6], CultureInfo.InvariantCulture);
                        float p_droneCurrentSpeed = float.Parse(args[7], CultureInfo.InvariantCulture);
                        float p_droneWantedSpeed = float.Parse(args[8], CultureInfo.InvariantCulture);
                        bool p_droneLeaving = bool.Parse(args[9]);
                        Vector3 p_droneLeavingDestination = UnserializeVector(args[10]);
                        bool p_droneExplode = bool.Parse(args[11]);

                        // Records for drones that are leaving or exploding are skipped, so
                        // receivers neither create nor update those drones from this message.
                        if( !p_droneExplode && !p_droneLeaving )
                        {
                            // An unknown id creates a non-autonomous drone at the reported
                            // position with a zero direction, and UpdateMoveInfo is skipped for
                            // that record. A known id only gets UpdateMoveInfo.
                            if( !CreateFlyingDroneIfNotExists(droneId, false, p_droneInitialPosition, Vector3.zero) )
                                _flyingDrones[droneId].UpdateMoveInfo(p_droneInitialPosition, p_droneRotation, p_droneCurrentDirection, p_droneWantedDirection, p_droneCurrentAcceleration, p_droneWantedAcceleration, p_droneCurrentSpeed, p_droneWantedSpeed, p_droneLeaving, p_droneLeavingDestination, p_droneExplode);
                        }
                    }
                }
                else if( message.Route == "@/Vortex/Open" )
                {
                    // The payload is a vortex index from 0 to 5, matching the ids assigned in the
                    // constructor.
                    int vortexId = int.Parse(message.Message);
                    _vortexes[vortexId].Open();
                }
                else if (message.Route == "@/Vortex/Close")
                {
                    int vortexId = int.Parse(message.Message);
                    _vortexes[vortexId].Close();
                }
            }

            // The routes from here on are handled by every peer, authority or not.
            if ( message.Route == "@/FlyingDrones/StartInvasion" )
            {
                _attackDetectedSirenAudioSource.Play();
                _attackInProgress = true;

                // Only the authority's vortexes become autonomous. On receivers, the vortexes are
                // opened and closed by the vortex messages handled above.
                foreach (VortexController vortex in _vortexes)
                    vortex.SetAutonomous(_isAuthority);
            }
            else if( message.Route == "@/FlyingDrones/StopInvasion" )
            {
                // Clearing the flag stops spawning. Each drone is told to leave, and Update closes
                // the vortexes once every drone has gone.
                _attackInProgress = false;

                foreach (OutdoorFlyingDroneIA drone in _flyingDrones.Values)
                {
                    drone.ForceLeave();
                }

                _isWaitingForDronesToLeave = true;
            }
            else if( message.Route == "@/FlyingDrones/HitByPlayer" )
            {
                // The payload is "droneId;userId" with both parts parsed as integers, for example
                // "7;42".
                string[] args = message.Message.Split(new[] { ';' }, StringSplitOptions.None);
                int droneId = int.Parse(args[0]);
                int userId = int.Parse(args[1]);

                // The peer that sent the hit ignores its own message. Other peers apply HitByOther
                // to the drone if they have it.
                if( userId != _gameContextInstance.UserInfo.GetUserId() )
                {
                    if (_flyingDrones.ContainsKey(droneId))
                        _flyingDrones[droneId].HitByOther();
                }
            }
        }
        #endregion
        #region Private methods
        /// <return>
        /// True if the drone did not exists and has been created. False if the drone already existed
        /// </return>
        private bool CreateFlyingDroneIfNotExists(int droneId, bool isAutonomous, Vector3 initialPosition, Vector3 initialDirection)
        {
            if( !_flyingDrones.ContainsKey(droneId) )
            {
                // The drone is instantiated under the drones container, and its position is set
                // before Initialize. The integer id is passed as a string, and
                // GetDroneExitDestination is handed over as the drone's exit callback.
                GameObject droneGO = _gameContextInstance.InstanciateFromPrefab("Outdoor/FlyingDrone", _dronesContainerGO.transform);
                droneGO.hideFlags = HideFlags.None;

                OutdoorFlyingDroneIA droneInstance = droneGO.GetComponent<OutdoorFlyingDroneIA>();
                droneGO.transform.position = initialPosition;
                droneInstance.Initialize(_gameContextInstance, droneId.ToString(), isAutonomous, initialDirection, GetDroneExitDestination);
                // These subscriptions tie the drone back to this class. Leaving or being destroyed
                // removes it from the dictionary, and a local hit is broadcast.
                droneInstance.HasLeftThroughAVortex += OnDrone_HasLeftThroughAVortex;
                droneInstance.HitAndDestroyedByUser += OnDrone_HitAndDestroyedByUser;
                droneInstance.HitByLocalPlayer += OnDrone_HitByLocalPlayer;

                _flyingDrones.Add(droneId, droneInstance);

                return true;
            }

            // An existing id leaves both the dictionary and the drone untouched.
            return false;
        }

        /// <summary>
        /// Returns the position of a random open vortex, or Vector3.zero when none is open. With
        /// two open vortexes, r is 0 or 1.
        /// </summary>
        private Vector3 GetDroneExitDestination()
        {
            List<VortexController> openedVortexes = new List<VortexController>(_vortexes.Where(x => x.OpenState == VortexController.VortexOpenState.Open));
            if (openedVortexes.Count > 0)
            {
                int r = _gameContextInstance.RandomGenerator.Next(0, openedVortexes.Count);
                return openedVortexes[r].GetPosition();
            }
            else
                return Vector3.zero;
        }

        private void OnDrone_HasLeftThroughAVortex(object sender, EventArgs args)
        {
            // int.Parse recovers the key because Initialize received droneId.ToString(). The drone
            // is removed before it is destroyed, so later broadcasts omit it.
            _flyingDrones.Remove(int.Parse(((OutdoorFlyingDroneIA)sender).DroneId));
            ((OutdoorFlyingDroneIA)sender).DestroyImmediate();
        }

        private void OnDrone_HitAndDestroyedByUser(object sender, EventArgs args)
        {
            // Removed before Explode, so the next MoveInfoMany broadcast no longer lists this
            // drone.
            _flyingDrones.Remove(int.Parse(((OutdoorFlyingDroneIA)sender).DroneId));
            ((OutdoorFlyingDroneIA)sender).Explode();
        }

        private void OnDrone_HitByLocalPlayer(object sender, EventArgs args)
        {
            // Sends "droneId;userId", for example "7;42". ProcessMessage ignores the echo of this
            // message on this peer.
            _networkController.SendMessage(new InGameMessage("@/FlyingDrones/HitByPlayer", ((OutdoorFlyingDroneIA)sender).DroneId + ";" + _gameContextInstance.UserInfo.GetUserId()).RawMessage);
        }

        internal static Vector3 UnserializeVector(string s)
        {
            // Parses "x;y;z" in invariant culture, so "1.5;0;-2" gives (1.5, 0, -2) under any
            // locale.
            string[] args = s.Split(new[] { ";" }, StringSplitOptions.None);
            float vecX = float.Parse(args[0], CultureInfo.InvariantCulture);
            float vecY = float.Parse(args[1], CultureInfo.InvariantCulture);
            float vecZ = float.Parse(args[2], CultureInfo.InvariantCulture);
            return new Vector3(vecX, vecY, vecZ);
        }

        internal static Quaternion UnserializeQuaternion(string s)
        {
            // The wire order is w;x;y;z, while the Quaternion constructor takes x, y, z, w.
            // "1;0;0;0" yields the identity rotation.
            string[] args = s.Split(new[] { ";" }, StringSplitOptions.None);
            float qtnW = float.Parse(args[0], CultureInfo.InvariantCulture);
            float qtnX = float.Parse(args[1], CultureInfo.InvariantCulture);
            float qtnY = float.Parse(args[2], CultureInfo.InvariantCulture);
            float qtnZ = float.Parse(args[3], CultureInfo.InvariantCulture);
            return new Quaternion(qtnX, qtnY, qtnZ, qtnW);
        }
        #endregion
    }
}
