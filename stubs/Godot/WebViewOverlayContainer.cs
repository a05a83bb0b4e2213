// Stand-in for a browser-view engine module (WebViewOverlayContainer): page loads and messages to the page are printed, messages from the page are handed in as JSON.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Godot
{
    /// <summary>
    /// A container showing a web page. Here there is no browser: each page load and each message sent to the page
    /// is printed as one line on standard output, and a message the page posts is handed in with ReceiveMessageFromJSSide.
    /// </summary>
    public class WebViewOverlayContainer : Container
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// A message posted by the page: its category, action and parameters.
        /// </summary>
        public class WebViewParsedMessageEventArgs : EventArgs
        {
            /// <summary>The message's category.</summary>
            public string Category { get; set; }

            /// <summary>The message's action.</summary>
            public string Action { get; set; }

            /// <summary>The message's parameters.</summary>
            public List<string> Parameters { get; set; }
        }

        /// <summary>
        /// Raised for each message the page posts.
        /// </summary>
        public event EventHandler<WebViewParsedMessageEventArgs> WebViewParsedMessageReceived;

        /// <summary>
        /// Loads a page: prints "[node name] url URL".
        /// </summary>
        public void SetUrl(string url)
        {
            GD.Print(string.Format("[{0}] url {1}", Name, url));
        }

        /// <summary>
        /// Sends a message to the page: prints "[node name] category/action parameters-as-a-JSON-array".
        /// </summary>
        public void SendMessageToJSSide(string category, string action, List<string> parameters)
        {
            GD.Print(string.Format("[{0}] {1}/{2} {3}", Name, category, action, JsonSerializer.Serialize(parameters, _jsonOptions)));
        }

        /// <summary>
        /// Sets the ratio of device pixels to page pixels (nothing to draw here).
        /// </summary>
        public void SetDpiRatio(float ratio)
        {
        }

        /// <summary>
        /// Makes the page follow the container's size (nothing to draw here).
        /// </summary>
        public void ViewPortResizeAuto(bool enabled)
        {
        }

        /// <summary>
        /// Hands in a message the page posts, {"category":..,"action":..,"parameters":[..]}, and raises
        /// WebViewParsedMessageReceived. A parameter that is not a string is handed on as its JSON text.
        /// </summary>
        public void ReceiveMessageFromJSSide(string json)
        {
            WebViewParsedMessageEventArgs args = new WebViewParsedMessageEventArgs { Parameters = new List<string>() };
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                JsonElement message = document.RootElement;
                if (message.TryGetProperty("category", out JsonElement category))
                {
                    args.Category = category.GetString();
                }
                if (message.TryGetProperty("action", out JsonElement action))
                {
                    args.Action = action.GetString();
                }
                if (message.TryGetProperty("parameters", out JsonElement parameters))
                {
                    foreach (JsonElement parameter in parameters.EnumerateArray())
                    {
                        args.Parameters.Add(parameter.ValueKind == JsonValueKind.String ? parameter.GetString() : parameter.GetRawText());
                    }
                }
            }
            WebViewParsedMessageReceived?.Invoke(this, args);
        }
    }
}
