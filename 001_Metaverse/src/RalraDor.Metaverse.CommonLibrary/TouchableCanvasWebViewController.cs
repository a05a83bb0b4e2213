/*
 * Web-view controller for a headless build. Instead of rendering pages, it runs scripts in a V8
 * engine and forwards messages between the script side and C#. The engine reactor pumps it through
 * OnUpdateByReactor.
 */
using System;
using System.Collections.Generic;
using Godot;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.JSScriptEngine;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;


namespace RalraDor.Metaverse.CommonLibrary
{
    public class TouchableCanvasWebViewController : MonoBehaviour, IEngineReactorBehaviour
    {
        public EventHandler<WebScreenMessageReceivedEventArgs> MessageReceivedEvent;

        
        private V8Engine _scriptEngine;

        
        public TouchableCanvasWebViewController()
        {
            // If the engine cannot be created, the error is logged and _scriptEngine stays null;
            // Update allows for that with a null-conditional call.
            try
            {
                _scriptEngine = new V8Engine(message =>
                {
                    // Braces are doubled so that script output such as "{a}" reaches the
                    // composite-format logger as literal text rather than as a placeholder.
                    Logger.Info($"{message.Replace("{", "{{").Replace("}", "}}")}");
                });
                
                // Messages from the script engine are raised again with this controller as the
                // sender.
                _scriptEngine.MessageReceived += (sender, args) => { MessageReceivedEvent?.Invoke(this, args); };
            }
            catch (Exception e)
            {
                Logger.Error("Cannot create the Javascript Engine : {0}\n{1}", e.Message, e.StackTrace);
            }
        }
        public void LoadUrl(string url)
        {
            throw new Exception("LoadUrl is not implemented in headless TouchableCanvasWebViewController");
        }
        /// <summary>
        /// AddLoadScript and InjectScript both hand the source straight to LoadScript.
        /// </summary>
        public void AddLoadScript(string scriptSourceCode)
        {
            _scriptEngine.LoadScript(scriptSourceCode);
        }

        public void InjectScript(string scriptSourceCode)
        {
            _scriptEngine.LoadScript(scriptSourceCode);
        }

        public void SendMessageToJSSide(string category, string action, List<string> parameters, string id, string responseFor)
        {
            _scriptEngine.SendMessageToJSSide(category, action, parameters, id, responseFor);
        }

        

        public void Update()
        {
            _scriptEngine?.Update();
        }

        
        public bool IsStartedAndAwoken { get; set; }
        public void OnStartByReactor() { }
        public void OnAwakeByReactor() { }
        public void OnUpdateByReactor() { Update(); }
        public void OnFixedUpdateByReactor() { }
        public void OnDestroyByReactor() { }
    }
}
