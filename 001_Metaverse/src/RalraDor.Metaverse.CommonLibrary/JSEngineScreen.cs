/*
 * Hosts a web view that runs a JavaScript scene engine and wires it to a JSBridge. Initialize
 * finds the web view controller on a child, subscribes to its messages, and registers the engine's
 * JavaScript files from disk as load scripts. It then creates the bridge, rooted at this object's
 * parent. Page messages in the "js-bridge" category go to the bridge, and every message is
 * re-raised through MessageReceived. Each Update lets the bridge push watched positions and
 * collisions back to the page. The reactor callbacks route Awake and Update when running under the
 * engine reactor.
 */
using System;
using System.IO;
using System.Collections.Generic;

using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    // that class drive the UI and code behind of a WebView that have a game engine javascript librairy in it.
    public class JSEngineScreen : MonoBehaviour, IEngineReactorBehaviour
    {
        /// <summary>
        /// These are read from JSEngineLibrariesBasePath/JSEngineScreen/js and registered in this
        /// order.
        /// </summary>
        private List<string> _jsFilesToLoad = new List<string>(){
            "states_cache.js",
            "bridge_responses_manager.js",
            "bridge_client.js",
            "scene_api.js",
            "kickstart.js"
        };

        // this display mode is only for editing a scene
        private enum JSEngineScreenDisplayMode
        {
            Visible,
            Hidden
        }
        private JSEngineScreenDisplayMode _displayMode = JSEngineScreenDisplayMode.Visible;
        
        
        /// <summary>
        /// Raised for every message from the web view, js-bridge ones included, after the bridge
        /// has handled them.
        /// </summary>
        public EventHandler<WebScreenMessageReceivedEventArgs> MessageReceived;

        private TouchableCanvasWebViewController WebViewController;
        private GameContext _gameContextInstance;
        private JSBridge _jsBridge = null;

        public void Initialize(GameContext gameContextInstance)
        {
            _gameContextInstance = gameContextInstance;

            // Requires a child named JSEngineScreenCollider that carries the controller.
            WebViewController = this.transform.Find("JSEngineScreenCollider").GetComponent<TouchableCanvasWebViewController>();

            WebViewController.MessageReceivedEvent += this.OnWebViewMessageReceived;

            // load the load files
            foreach(string jsFileToLoad in _jsFilesToLoad)
            {
                var jsFilePath = Path.Combine(_gameContextInstance.Configuration.JSEngineLibrariesBasePath, "JSEngineScreen", "js", jsFileToLoad);
                // File.ReadAllText throws if a file is missing, which stops Initialize before the
                // bridge exists.
                WebViewController.AddLoadScript(File.ReadAllText(jsFilePath));
            }      
            
            // prepare brige
            _jsBridge = new JSBridge(this.transform.parent, this.SendMessageToScreen);
            // The bridge is built just above, rooted at this object's parent and replying through
            // SendMessageToScreen. Here it receives the same game context so it can instantiate
            // and destroy objects.
            _jsBridge.Initialize(_gameContextInstance);
        }

        public void ResetJSBridge()
        {
            _jsBridge.Reset();
        }

        void Awake()
        {
        }

        // called only if operated as standalone
        public void PrepareJSLibraries()
        {
        }

        public void AddScripts(List<string> scripts)
        {
            foreach(var script in scripts) WebViewController.InjectScript(script);
        }

        public void AddScript(string script)
        {
            WebViewController.InjectScript(script);
        }

        /// <summary>
        /// Deactivating the game object hides the web view. _displayMode tracks the state so the
        /// next call reverses it.
        /// </summary>
        public void ToggleVisibility()
        {
            if(_displayMode == JSEngineScreenDisplayMode.Visible)
            {
                gameObject.SetActive(false);
                _displayMode = JSEngineScreenDisplayMode.Hidden;
            }else{
                gameObject.SetActive(true);
                _displayMode = JSEngineScreenDisplayMode.Visible;
            }
        }

        public void SendMessageToScreen(WebScreenMessage message)
        {
            // Id and ResponseFor are passed through so the bridge's async replies keep their link
            // to the request.
            WebViewController.SendMessageToJSSide(message.Category, message.Action, message.Parameters, message.Id, message.ResponseFor);
        }

        private void OnWebViewMessageReceived(object sender, WebScreenMessageReceivedEventArgs args) {
            // here we can react to some event of JSEngine like 'play nextVideo'
            try{

                // If the bridge throws, MessageReceived is skipped for that message. Every
                // exception is caught and logged here instead of reaching the web view controller.
                if(args.Message.Category == "js-bridge")
                {
                    _jsBridge.ProcessMessage(args.Message);
                }

                MessageReceived?.Invoke(this, new WebScreenMessageReceivedEventArgs(args.Message));
            }catch(Exception e)
            {
                Logger.Error("Catched Exception while processig a message from WebView: {0}\n{1}", e.Message, e.StackTrace);                
            }
        }

        void Update()
        {
            // Relies on Initialize having created the bridge.
            _jsBridge.Update(this.Time.deltaTime);
        }

        public bool IsStartedAndAwoken
        {
            get; set;
        }

        public void OnStartByReactor() { }
        /// <summary>
        /// Awake and Update are forwarded; the other reactor hooks do nothing.
        /// </summary>
        public void OnAwakeByReactor() { Awake(); }
        public void OnUpdateByReactor() { Update(); }
        public void OnFixedUpdateByReactor() { }
        public void OnDestroyByReactor() { }
    }
}
