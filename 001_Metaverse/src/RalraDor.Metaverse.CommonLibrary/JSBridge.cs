/*
 * Connects a JavaScript scene engine in a web view to the scene graph. Incoming "js-bridge"
 * messages are dispatched by their Action: they find objects by colon-separated paths under the
 * active construction, instantiate or destroy them, drive rigid bodies, or forward messages to
 * theatre screens. Everything sent back to JavaScript goes through the send callback given to the
 * constructor. Update runs once per frame and pushes the positions of watched objects and any
 * collisions queued since the previous frame. Reset clears both caches and asks JavaScript to drop
 * its own. Initialize must supply the game context before instantiate or destroy requests arrive.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class JSBridge
    {
        
        /// <summary>
        /// Root transform where every named-path lookup starts.
        /// </summary>
        private Transform _sceneryTransform;
        /// <summary>
        /// Outbound channel to JavaScript. Replies, cache resets and per-frame updates all go
        /// through it.
        /// </summary>
        private Action<WebScreenMessage> _sendMessageToJS;
        private GameContext _gameContextInstance;

        /// <summary>
        /// Objects whose positions are streamed to JavaScript each frame. Each is keyed by the
        /// exact path string JavaScript sent, so updates come back under the same key.
        /// </summary>
        private Dictionary<string, GameObject> _watchedGO = new Dictionary<string, GameObject>();
        /// <summary>
        /// Collisions recorded between frames by the handlers from ListenCollisionForObject. Each
        /// entry pairs the listened path with the event, and Update drains the list.
        /// </summary>
        private List<Tuple<string, CollisionEventArgs>> _eventsToDispatch = new List<Tuple<string, CollisionEventArgs>>();


        public JSBridge(Transform sceneryTransform, Action<WebScreenMessage> sendMessageToJS)
        {
            _sceneryTransform = sceneryTransform;
            _sendMessageToJS = sendMessageToJS;
        }

        public void Initialize(GameContext gameContextInstance)
        {
            _gameContextInstance = gameContextInstance;
        }

        public void Reset()
        {
            _eventsToDispatch.Clear();
            _watchedGO.Clear();

            // Tells JavaScript to drop its own caches so both sides start empty. No parameters are
            // sent.
            _sendMessageToJS(new WebScreenMessage(){
                Category = "js-bridge",
                Action = "clear-caches",
                Parameters = new List<string>()    
            });
        }

        /// <summary>
        /// Messages of any other category are ignored. Parameters are read by index, so a message
        /// with fewer parameters than its action reads throws to the caller.
        /// </summary>
        public void ProcessMessage(WebScreenMessage message)
        {
            if (message.Category != "js-bridge") return;

            if (message.Action == "watch-go")
            {
                // A repeated watch request for the same path is ignored. An unknown path makes
                // AddWatchedGameObject throw.
                if (! _watchedGO.ContainsKey(message.Parameters[0]))
                    AddWatchedGameObject(message.Parameters[0]);
            }
            else if (message.Action == "listen-collision")
            {
                // Each call subscribes another handler, so listening twice to one path queues each
                // of its collisions twice.
                ListenCollisionForObject(message.Parameters[0]);
            }
            else if(message.Action == "instanciate-go")
            {
                // instanciate-go   // parameters: prefabName, parentGOpath, childName, position
                try{
                    // If the lookup returns null, the null-conditional also yields null, and the
                    // next check turns that into an exception.
                    Transform parent = FindGameObjectByNamedPath(message.Parameters[1])?.transform;
                    
                    if(parent == null){
                        throw new Exception("Cannot find the parent object "+message.Parameters[1]+" to instanciate the new child "+message.Parameters[2]);
                    }else{
                        var instance = _gameContextInstance.InstanciateFromPrefab(message.Parameters[0], parent );
                        instance.name = message.Parameters[2];
                        // The position string is "x;y;z". For example, "0;1.5;2" places the
                        // instance at (0, 1.5, 2).
                        instance.transform.position = this.ParseVector3(message.Parameters[3]);
                    }
                }catch(System.Exception e){
                    Logger.Error("Error: Cannot Instanciate gameobject, error was {0}\n{1}", e.Message, e.StackTrace);
                    // Rethrows after logging, keeping the original stack trace, so the caller
                    // still sees the failure.
                    throw;
                }
            }
            else if (message.Action == "destroy-go")
            {
                // destroy-go // parameters : goPath
                RemoveWatchedGameObject(message.Parameters[0]);
                // The path leaves the watch list before destruction, so Update stops reading this
                // object.
                _gameContextInstance.DestroyGameObject(FindGameObjectByNamedPath(message.Parameters[0]));
            }
            else if (message.Action == "audioclip-play")
            {
                // audioclip-play // parameters: goPath, sourceUrl, volume, loop
            }
            else if (message.Action == "audioclip-stop")
            {
                // audioclip-stop // parameters : goPath
            }
            else if (message.Action == "set-body-position")
            {
                // A path that does not resolve, or an object without a BRigidBody, is silently
                // ignored here and in the other body actions.
                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    var bRigidBody = g.GetComponent<BRigidBody>();
                    if(bRigidBody != null){
                        bRigidBody.SetPosition(ParseVector3(message.Parameters[1]));
                        
                    }
                }
            }
            else if (message.Action == "set-body-rotation-quat")
            {
                // parameters : goPath, serializedQuaternion
                // apply rotation
                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    var bRigidBody = g.GetComponent<BRigidBody>();
                    if(bRigidBody != null){
                        // The string is ordered w;x;y;z, as read by ParseQuaternion.
                        bRigidBody.SetRotation(ParseQuaternion(message.Parameters[1]));
                    }
                }
            }
            else if (message.Action == "set-body-rotation-degres")
            {
                // parameters : goPath (serialized as vector3)

                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    var bRigidBody = g.GetComponent<BRigidBody>();
                    if(bRigidBody != null){
                        // The vector holds Euler angles in degrees. For example, "0;90;0" is a
                        // quarter turn about the Y axis.
                        bRigidBody.SetRotation(Quaternion.Euler(ParseVector3(message.Parameters[1])));
                    }
                }
            }
            else if (message.Action == "add-body-torque-impulse")
            {
                // parameters : goPath, torqueImpulse (serialized as vector3)
                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    var bRigidBody = g.GetComponent<BRigidBody>();
                    if(bRigidBody != null){
                        // Wakes the collision object if it is inactive, so the torque impulse acts
                        // on a body Bullet had put to rest.
                        if(! bRigidBody.GetCollisionObject().IsActive) bRigidBody.GetCollisionObject().Activate(false);
                        bRigidBody.AddTorqueImpulse(ParseVector3(message.Parameters[1]));
                    }
                }
            }
            else if (message.Action == "add-body-impulse")
            {
                // parameters : goPath, impulse (serialized as Vector3)
                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    var bRigidBody = g.GetComponent<BRigidBody>();
                    if(bRigidBody != null){
                        // Same wake-up step as for torque, so a resting body reacts to the
                        // impulse.
                        if(! bRigidBody.GetCollisionObject().IsActive) bRigidBody.GetCollisionObject().Activate(false);
                        bRigidBody.AddImpulse(ParseVector3(message.Parameters[1]));
                    }
                }
            }
            else if (message.Action == "load-url")
            {
                // parameters : goPath, url
                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    // Only a TheatreScreen on the object itself is used, unlike send-js-message,
                    // which also reaches children.
                    var theatreScreen = g.GetComponent<TheatreScreen>();
                    if(theatreScreen != null) theatreScreen.LoadUrl(message.Parameters[1]);
                }
            }
            else if (message.Action == "send-js-message")
            {
                // params01 : targetObjectPath
                // ... // parameter 02 and more are sended to JS LSWWeb component side
                var g = FindGameObjectByNamedPath(message.Parameters[0]);
                if(g != null){
                    // Every TheatreScreen on the object or its descendants gets its own parameter
                    // list and message.
                    var screens = g.GetComponentsInChildren<TheatreScreen>().ToList();
                    foreach(var screen in screens){
                        List<string> parameters = new List<string>();
                        int counter = 0;
                        // Drops the first two parameters, the target path and the action. For
                        // example, ["hall:screen", "play", "a", "b"] gives Action "play" with
                        // parameters ["a", "b"].
                        foreach(var param in message.Parameters){
                            if(counter > 1) parameters.Add(param);
                            counter++;
                        }

                        screen.SendMessageToScreen(new WebScreenMessage(){
                            Category = "JSEngine-to-theatre",
                            Action = message.Parameters[1],
                            Parameters = parameters
                        });
                    }
                }
            }
            else if(message.Action == "test-async-call")
            {
                RalraDor.Network.CommonLibrary.Logger.Info("JSBridge_C#: received an async message with id {0} and value : {1}", message.Id, message.Parameters[0]);
                
                // Echoes the first parameter with "__BACK" appended, so "ping" becomes
                // "ping__BACK". ResponseFor is set to the request Id so the reply can be matched
                // to its call.
                _sendMessageToJS(new WebScreenMessage(){
                    Category = "js-bridge",
                    Action = "response-for-async",
                    Parameters = new List<string>(){ message.Parameters[0]+"__BACK"},
                    ResponseFor = message.Id
                });
            }
        }

        /// <summary>
        /// Expects "x;y;z" in invariant-culture numbers, with a dot as the decimal separator
        /// whatever the machine locale. Extra parts are ignored. Fewer than three parts throw
        /// IndexOutOfRangeException, and non-numbers throw FormatException.
        /// </summary>
        private Vector3 ParseVector3(string serializedVector3)
        {
            string[] coords = serializedVector3.Split(new char[]{';'});
            float x,y,z;

            x = float.Parse(coords[0], System.Globalization.CultureInfo.InvariantCulture);
            y = float.Parse(coords[1], System.Globalization.CultureInfo.InvariantCulture);
            z = float.Parse(coords[2], System.Globalization.CultureInfo.InvariantCulture);

            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Reads w first. For example, "1;0;0;0" gives w=1 and x=y=z=0, which are then passed to
        /// the constructor in x, y, z, w order. Fewer than four parts or non-numbers throw.
        /// </summary>
        private Quaternion ParseQuaternion(string serializedQuaternion)
        {
            string[] vals = serializedQuaternion.Split(new char[]{';'});
            float x,y,z,w;

            w = float.Parse(vals[0], System.Globalization.CultureInfo.InvariantCulture);
            x = float.Parse(vals[1], System.Globalization.CultureInfo.InvariantCulture);
            y = float.Parse(vals[2], System.Globalization.CultureInfo.InvariantCulture);
            z = float.Parse(vals[3], System.Globalization.CultureInfo.InvariantCulture);

            return new Quaternion(x, y, z, w);
        }

        public void Update(float deltaTime)
        {
            // While anything is watched, a message is sent every frame even if no position
            // changed.
            if ( _watchedGO.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, GameObject> watched in _watchedGO)
                {
                    try{
                        // Reading the transform of an object gone from the scene can throw. The
                        // entry is then logged and left out for this frame, but it stays in the
                        // dictionary.
                        string serializedPosition = SerializeVector3(watched.Value.transform.position);
                        sb.Append(watched.Key);
                        sb.Append("=");
                        sb.Append(serializedPosition);
                        // Builds one string such as "a:b=1;2;3--c=0;0;0--". Every entry, the last
                        // included, ends with "--".
                        sb.Append("--");
                    }catch(Exception ex)
                    {
                        RalraDor.Network.CommonLibrary.Logger.Error("The object {0} is no more in the Scene or have a problem, it cannot be watched by JSEngine. Original exception is {1}", watched.Key, ex.Message);
                    }
                }

                // All positions travel as one parameter in the format built above.
                _sendMessageToJS(new WebScreenMessage()
                {
                    Category = "js-bridge",
                    Action = "watched-go-updates",
                    Parameters = new List<string>() { sb.ToString() }
                });
            }

            if (_eventsToDispatch.Count > 0 )
            {
                // send collision events
                // we listen for object collisions, that is we detect when a ScenarioWithPhysicBase hits another BRigidBody object
                // so we catch the events, and we send the current game object identifier as a "collider noise"
                var sb = new StringBuilder();
                foreach(var collisionEvent in _eventsToDispatch)
                {
                    sb.Append(collisionEvent.Item1); // the gameobject path we have chosen to listen
                    sb.Append("=");
                    // Each event adds "listenedPath=colliderName--", for example "door=ball--".
                    sb.Append(collisionEvent.Item2.Collider.name); // the rigidbody contacted GameObject name
                    sb.Append("--");
                }

                // Cleared once the string is built, so these collisions are not reported again
                // next frame.
                _eventsToDispatch.Clear();

                _sendMessageToJS(new WebScreenMessage()
                {
                    Category = "js-bridge",
                    Action = "collision-events",
                    Parameters = new List<string>() { sb.ToString() }
                });
            }
        }

        private string SerializeVector3(Vector3 v)
        {
            // Uses the same ";" separator and invariant culture that ParseVector3 reads. For
            // example, (1.5, 0, -2) becomes "1.5;0;-2".
            return v.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + v.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + v.z.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private void AddWatchedGameObject(string goPath)
        {
            var go = FindGameObjectByNamedPath(goPath);

            if (go == null)
                throw new Exception(String.Format("Cannot add the object {0} to the watched objects because it was not found", goPath));

            // The indexer overwrites an existing entry instead of throwing as Add would.
            _watchedGO[goPath] = go;
        }

        private void ListenCollisionForObject(string goPath)
        {
            var go = FindGameObjectByNamedPath(goPath);
            // The handler captures goPath, so queued collisions are labelled with the path
            // JavaScript asked for.
            go.GetComponent<CollisionsEventsEnabler>().CollisionEntersEvent += (sender, args) => {
                _eventsToDispatch.Add(new Tuple<string, CollisionEventArgs>(goPath, args));
            };
        }

        private void RemoveWatchedGameObject(string goPath)
        {
            // An unknown path is ignored.
            if(_watchedGO.ContainsKey(goPath)) _watchedGO.Remove(goPath);
        }

        /// <summary>
        /// Segments are separated by ':' and resolved one Find at a time below
        /// DynamicObjectsContainer/ActiveConstruction. For example, "room:table:lamp" walks to
        /// room, then table, and returns table's child lamp.
        /// </summary>
        private GameObject FindGameObjectByNamedPath(string goPath)
        {
            GameObject gameObject = null;
            // Any exception during the walk is logged and becomes a null result, so callers have
            // to test for null.
            try{
                var pathNames = goPath.Split(new char[]{':'});
                Transform t = _sceneryTransform.Find("DynamicObjectsContainer").Find("ActiveConstruction");
                // skip the last path
                for(var i=0; i< pathNames.Length -1; i++ )
                {
                    t = t.Find(pathNames[i]);
                }

                gameObject = t.Find(pathNames[pathNames.Length-1]).gameObject;
            }catch(System.Exception e){
                RalraDor.Network.CommonLibrary.Logger.Error("Error: Cannot FindGameObjectByNamedPath for the path: '{0}' error was: {1}\n{2}", goPath, e.Message, e.StackTrace);
            }
            return gameObject;
        }
    
    }
}
