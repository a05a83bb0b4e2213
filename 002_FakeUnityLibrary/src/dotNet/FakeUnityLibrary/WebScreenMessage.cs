using System;
using System.Collections.Generic;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A message between C# and a web screen or the JS engine: a category, an action, string parameters, and the
    /// ids that pair a response with its request.
    /// </summary>
    public class WebScreenMessage
    {
        /// <summary>The category (e.g. js-bridge).</summary>
        public string Category { get; set; }

        /// <summary>The action within the category.</summary>
        public string Action { get; set; }

        /// <summary>The parameters.</summary>
        public List<string> Parameters { get; set; }

        /// <summary>The message's id.</summary>
        public string Id { get; set; }

        /// <summary>The id of the message this one answers.</summary>
        public string ResponseFor { get; set; }
    }

    /// <summary>
    /// A web screen or the JS engine sent a message.
    /// </summary>
    public class WebScreenMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Event arguments carrying a message.
        /// </summary>
        public WebScreenMessageReceivedEventArgs(WebScreenMessage message)
        {
            Message = message;
        }

        /// <summary>The message.</summary>
        public WebScreenMessage Message { get; private set; }
    }
}
