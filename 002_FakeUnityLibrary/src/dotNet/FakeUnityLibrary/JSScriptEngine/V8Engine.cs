/*
 * Runs JavaScript in a ClearScript V8 engine with a small browser-like global environment and
 * exchanges JSON messages with the scripts. The constructor builds a size-limited runtime and
 * exposes host, console, document and navigator objects; scripts are then loaded with LoadScript.
 * Scripts call host.messageToHost, which parses the JSON in DeserializeMessageFromJSSide and
 * either handles the handshake categories or raises MessageReceived. Outgoing messages from
 * SendMessageToJSSide are only queued; Update delivers up to ten per call through the host's
 * messageFromHost event, and only after the script has sent a "ready" message.
 */
using System;
using System.Diagnostics;
using System.Runtime;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Newtonsoft.Json;
using System.IO;

namespace RalraDor.Metaverse.FakeUnity.JSScriptEngine
{
    public class V8Engine
    {
        /// <summary>
        /// A public delegate field rather than an event, so any holder can assign or invoke it; it
        /// receives every parsed message whose category is neither "ready" nor "system-check".
        /// </summary>
        public EventHandler<WebScreenMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Replaced in the constructor by an engine created from the constrained runtime; all later
        /// script calls go through that instance.
        /// </summary>
        private V8ScriptEngine _v8Engine = null;

        /// <summary>
        /// Each of these four objects is registered with the engine under a global name (host,
        /// console, document, navigator), so scripts reach the same instances that C# holds here.
        /// </summary>
        public HostMethods _hostMethods;
        public HostConsole _hostConsole;
        public FakeDocument _fakeDocument;
        public FakeNavigator _fakeNavigator;

        // In order to send things to JS side the C# needs to wait until it gets
        // the "ready" signal from JS side.
        // That is why we have this bool (isJSReady) as well as this queue to store
        // pending message.
        private bool isJSReady = false;
        /// <summary>
        /// Holds serialized JSON strings in send order; every outgoing message passes through it,
        /// even after JS is ready, and leaves only through Update.
        /// </summary>
        private ConcurrentQueue<String> MessagesToBeSentOnceJSReady = new ConcurrentQueue<string>();

        // Makes sure that the ping to JS is sent only once
        private bool PingToJSSent = false;

        /// <summary>
        /// Log sink from the caller; it is also handed to HostConsole, so script console.log output
        /// lands in the same place as engine messages.
        /// </summary>
        private Action<String> _writeLogAction;


        public V8Engine(Action<String> writeLogAction)
        {
            _writeLogAction = writeLogAction;

            // The engine created here is disposed a few lines below and replaced; only the
            // runtime-created engine is kept.
            _v8Engine = new V8ScriptEngine();

            V8RuntimeConstraints constraints = new V8RuntimeConstraints();
            // MaxOldSpaceSize is in megabytes, so V8's old generation may grow to 2048 MB.
            constraints.MaxOldSpaceSize = 2048;

            var runtime = new V8Runtime(constraints);
            // 1UL << 30 is 1,073,741,824 bytes, a 1 GiB heap limit set on the runtime in addition
            // to the constraint above.
            runtime.MaxHeapSize = (UIntPtr)(1UL << 30);

            // Default engine
            _v8Engine.Dispose();
            // EnableTaskPromiseConversion makes .NET Task results returned to script appear as
            // JavaScript promises.
            _v8Engine = runtime.CreateScriptEngine(V8ScriptEngineFlags.EnableTaskPromiseConversion);

            _hostMethods = new HostMethods(this);
            _v8Engine.AddHostObject("host", _hostMethods);

            _hostConsole = new HostConsole(writeLogAction);
            _v8Engine.AddHostObject("console", _hostConsole);

            _fakeDocument = new FakeDocument();
            _v8Engine.AddHostObject("document", _fakeDocument);

            _fakeNavigator = new FakeNavigator();
            _v8Engine.AddHostObject("navigator", _fakeNavigator);

            // Exposes the Task type to scripts so they can refer to it by name.
            _v8Engine.AddHostType(typeof(System.Threading.Tasks.Task));
        }

        /// <summary>
        /// Exercises both call directions: it reads a script global, sets it through the dynamic
        /// Script object (whose function calls host.testCall back into C#), then reads it again,
        /// logging DEFAULT_VALUE and then HELLO WORLD !.
        /// </summary>
        public void TestScriptHostMethods()
        {
            _v8Engine.Execute(
                @"
              var GlobalValue = 'DEFAULT_VALUE';
              function setGlobalValue(x) { globalThis.GlobalValue = x; host.testCall('GlobalValue has been set to ' + x.toString()); };
              function getGlobalValue() {  return globalThis.GlobalValue.toString(); };
            ");

            // Get a value from the script side
            string getGlobalValue = _v8Engine.ExecuteCommand("getGlobalValue();");
            _writeLogAction.Invoke($"[V8Engine] {getGlobalValue}");

            // Calling through the dynamic Script property invokes the JS function; its
            // host.testCall writes to the process console, not to the log action.
            _v8Engine.Script.setGlobalValue("HELLO WORLD !");

            getGlobalValue = _v8Engine.ExecuteCommand("getGlobalValue();");
            _writeLogAction.Invoke($"[V8Engine] {getGlobalValue}");
        }

        /// <summary>
        /// Evaluates in the engine's shared global scope, so functions and variables defined here
        /// stay available to later scripts; the result value is discarded and script errors
        /// propagate to the caller.
        /// </summary>
        public void LoadScript(String scriptSourceCode) {
            _v8Engine.Evaluate(scriptSourceCode);
        }

        /// <summary>
        /// Receives every message that JS sends through host.messageToHost; messages that fail to
        /// parse are dropped after DeserializeMessageFromJSSide logs them.
        /// </summary>
        public void InEngine_MessageEmitted(string param)
        {
            string category = "", action = "", id = "", responseFor = "";
            List<String> parameters = new List<string>();

            bool isValidMessage = DeserializeMessageFromJSSide(param, out category, out action, out parameters, out id, out responseFor);
            if (isValidMessage)
            {
                // Only sets the flag; queued messages go out on the next Update call, not here.
                if (category == "ready")
                {
                    // Set the status to "ready" to start sending buffered messages to JS
                    isJSReady = true;
                }
                else if (category == "system-check")
                {
                    // Requires exactly one parameter equal to "to C#"; a ping with any other
                    // payload is ignored.
                    if (action == "ping" && parameters.Count == 1 && parameters[0] == "to C#")
                    {
                        // Respond with a pong
                        SendMessageToJSSide("system-check", "pong", new List<string> { "from C#" });

                        // The pong was only queued above, so JS receives it once ready has been
                        // seen and Update runs.
                        _writeLogAction.Invoke("[V8Engine] C#: Received a ping from JS, sent back a Pong");

                        // Send a ping to JS to verify that C#->JS messaging works fine too
                        if (!PingToJSSent)
                        {
                            _writeLogAction.Invoke("[V8Engine] C#: Send a ping to JS");
                            // Sent at most once per engine instance, because PingToJSSent is never
                            // reset.
                            SendMessageToJSSide("system-check", "ping", new List<string> { "to JS" });
                            PingToJSSent = true;
                        }
                    }
                    else if (action == "pong" && parameters.Count == 1 && parameters[0] == "from JS")
                    {
                        // A pong is only logged; nothing records whether the earlier ping was
                        // answered.
                        _writeLogAction.Invoke("[V8Engine] C#: Received a pong from JS");

                    }
                }
                else
                {
                    // Try to call the event that will be captured by the web screen code
                    MessageReceived?.Invoke(this, new WebScreenMessageReceivedEventArgs(new WebScreenMessage { Category = category, Action = action, Parameters = parameters, Id = id, ResponseFor = responseFor }));
                }
            }
        }

        /// <summary>
        /// Serializes the message as a JSON object and queues it without sending. Example:
        /// ("system-check", "pong", ["from C#"]) yields
        /// {"category":"system-check","action":"pong","id":"-","responseFor":"-","parameters":["from
        /// C#"]}.
        /// </summary>
        public void SendMessageToJSSide(string category, string action, List<string> parameters, string id = "-", string responseFor = "-")
        {
            using (StringWriter sw = new StringWriter())
            {
                using (JsonTextWriter jsonWriter = new JsonTextWriter(sw))
                {
                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("category");
                    jsonWriter.WriteValue(category);

                    jsonWriter.WritePropertyName("action");
                    jsonWriter.WriteValue(action);

                    jsonWriter.WritePropertyName("id");
                    jsonWriter.WriteValue(id);

                    jsonWriter.WritePropertyName("responseFor");
                    jsonWriter.WriteValue(responseFor);

                    jsonWriter.WritePropertyName("parameters");
                    jsonWriter.WriteStartArray();

                    foreach (string param in parameters)
                    {
                        jsonWriter.WriteValue(param);
                    }

                    jsonWriter.WriteEndArray();
                    jsonWriter.WriteEndObject();

                    // ConcurrentQueue accepts enqueues from any thread, and messages are delivered
                    // in the order they were queued here.
                    MessagesToBeSentOnceJSReady.Enqueue(sw.ToString());
                }
            }
        }

        /// <summary>
        /// Streams through the JSON tokens and uses the flags as a small state machine: a
        /// recognized property name selects which output the following scalar tokens fill. It
        /// returns true whenever the text reads without an exception, even if no known field
        /// appeared.
        /// </summary>
        public bool DeserializeMessageFromJSSide(string jsonData, out string category, out string action, out List<string> parameters, out string id, out string responseFor)
        {
            category = "";
            action = "";
            responseFor = "";
            id = "";
            parameters = new List<string>();

            bool isAction = false;
            bool isCategory = false;
            bool isParameters = false;
            bool isIdParam = false;
            bool isResponseForParam = false;


            try
            {
                JsonTextReader reader = new JsonTextReader(new StringReader(jsonData));
                while (reader.Read())
                {

                    // Null tokens and tokens without a value, such as StartObject or StartArray,
                    // are skipped.
                    if (reader.Value != null)
                    {

                        if (reader.TokenType == JsonToken.PropertyName)
                        {

                            // Exactly one flag is set for each recognized name, so the following
                            // values go to that field alone.
                            if (reader.Value.ToString() == "category")
                            {
                                isCategory = true;
                                isAction = false;
                                isParameters = false;
                                isIdParam = false;
                                isResponseForParam = false;
                            }
                            if (reader.Value.ToString() == "action")
                            {
                                isAction = true;
                                isCategory = false;
                                isParameters = false;
                                isIdParam = false;
                                isResponseForParam = false;
                            }
                            if (reader.Value.ToString() == "parameters")
                            {
                                isParameters = true;
                                isCategory = false;
                                isAction = false;
                                isIdParam = false;
                                isResponseForParam = false;
                            }
                            if (reader.Value.ToString() == "id")
                            {
                                isParameters = false;
                                isCategory = false;
                                isAction = false;
                                isIdParam = true;
                                isResponseForParam = false;
                            }
                            if (reader.Value.ToString() == "responseFor")
                            {
                                isParameters = false;
                                isCategory = false;
                                isAction = false;
                                isIdParam = false;
                                isResponseForParam = true;
                            }
                        }
                        // Boolean tokens are not in this list and are ignored; numbers are kept as
                        // their ToString text.
                        if (reader.TokenType == JsonToken.String || reader.TokenType == JsonToken.Float
                            || reader.TokenType == JsonToken.Integer)
                        {

                            if (isAction)
                            {
                                // If a key appears more than once, the last value wins.
                                action = reader.Value.ToString();
                            }
                            else if (isCategory)
                            {
                                category = reader.Value.ToString();
                            }
                            else if (isParameters)
                            {
                                // Each scalar in the parameters array is appended in order; for
                                // example "parameters":["to C#"] gives a one-element list, which
                                // is what the ping check expects.
                                parameters.Add(reader.Value.ToString());
                            }
                            else if (isIdParam)
                            {
                                id = reader.Value.ToString();
                            }
                            else if (isResponseForParam)
                            {
                                responseFor = reader.Value.ToString();
                            }
                        }
                    }
                    else
                    {
                        // NULL values are not used for now
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs the reader's message and stack trace, then reports failure; the out values
                // keep whatever was read before the error.
                _writeLogAction.Invoke($"CanvasWebView: Cannot deserialize JS: {ex.Message}\n{ex.StackTrace}");
                // Cannot deserialize JS message, invalid
                return false;
            }
        }

        /// <summary>
        /// From time to time, pull pending messages from the queue, and send
        /// them to JS via the host
        /// </summary>
        public void Update()
        {

            // Nothing is delivered before the ready message, so anything queued earlier waits
            // here.
            if (isJSReady && MessagesToBeSentOnceJSReady.Count > 0)
            {

                // Caps delivery at ten per call: with 25 queued, three Update calls deliver 10, 10
                // and 5.
                int burst = 0;
                // No more than 10 messages to send
                while (burst < 10 && MessagesToBeSentOnceJSReady.Count > 0)
                {
                    burst++;

                    string json;
                    // TryDequeue can return false if another consumer took the item after the
                    // Count check; that iteration still counts toward the burst.
                    bool dequeued = MessagesToBeSentOnceJSReady.TryDequeue(out json);

                    if (dequeued)
                    {
                        // Send the message with the host
                        _hostMethods.SendMessageToJS(json);
                    }
                }
            }
        }

        //
        // Contains the function that allows JS to discuss with this scene
        //
        // To call things from C# side JS can call a serialized message, and C# deserializes
        // it and apply the request
        //
        public class HostMethods
        {
            private V8Engine _parent = null;
            public HostMethods(V8Engine parent)
            {
                _parent = parent;
            }

            /// <summary>
            /// Carries each outgoing JSON string; when no handler is attached, Update has already
            /// dequeued the message and it is not kept.
            /// </summary>
            public event EventHandler<MessageToJSEventArgs> messageFromHost;
            public void SendMessageToJS(String json)
            {
                messageFromHost?.Invoke(this, new MessageToJSEventArgs(json));
            }

            public class MessageToJSEventArgs : EventArgs
            {
                public String Message { get; private set; }
                public MessageToJSEventArgs(String message)
                {
                    Message = message;
                }
            }

            /// <summary>
            /// Called by the script defined in TestScriptHostMethods; it writes to Console directly
            /// rather than to the log action.
            /// </summary>
            public void testCall(string param)
            {
                Console.WriteLine($"HostMethds.testCall called from JS side with parameter: {param}");
            }

            /// <summary>
            /// Exposed to scripts as host.messageToHost; it passes the string on to the parent's
            /// handler on the script's calling thread before returning.
            /// </summary>
            public void messageToHost(string param)
            {
                _parent.InEngine_MessageEmitted(param);
            }
        }

        public class HostConsole
        {
            private Action<String> _writeLogAction;
            public HostConsole(Action<String> writeLogAction)
            {
                _writeLogAction = writeLogAction;
            }

            /// <summary>
            /// Scripts see this as console.log; it takes a single string, and each line is tagged
            /// [JS Console].
            /// </summary>
            public void log(string param)
            {
                _writeLogAction?.Invoke($"[JS Console] {param}");
            }
        }

        public class FakeNavigator
        {
            /// <summary>
            /// Gives scripts a navigator.userAgent that is a fixed string.
            /// </summary>
            public string userAgent { get { return "Cyrilor.JSScriptEngine/V8;CyrilorHeadless"; }  }
        }
        /// <summary>
        /// Supplies the document members a script may read: location.href, readyState and a
        /// settable body.innerHTML. Location and body are created in the constructor, and their
        /// setters are public, so a caller can replace them.
        /// </summary>
        public class FakeDocument
        {
            public FakeDocumentLocation location { get; set; }
            /// <summary>
            /// readyState is always "ready".
            /// </summary>
            public string readyState { get { return "ready"; } }
            public FakeDocumentBody body { get; set; }

            public FakeDocument()
            {
                location = new FakeDocumentLocation();
                body = new FakeDocumentBody();
            }

            public class FakeDocumentLocation
            {
                /// <summary>
                /// href is a fixed value and cannot be set.
                /// </summary>
                public string href { get { return "about:dummy"; } }
            }

            public class FakeDocumentBody
            {
                /// <summary>
                /// Only stores the assigned text.
                /// </summary>
                public string innerHTML { get; set; }
            }
        }
    }
}
