/*
 * Event data for a live editor UI action: an action name plus an optional parameter list, which is
 * null when omitted.
 */
using System;
using System.Collections.Generic;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class LiveEditorUIEventArgs : EventArgs
    {
        public string Action { get; private set; }
        public List<string> Parameters { get; private set; }

        public LiveEditorUIEventArgs(string action, List<string> parameters = null)
        {
            Action = action;
            Parameters = parameters;
        }
    }
}
