/*
 * Event data holding the source URL of an interpreter to load. The URL is set once in the
 * constructor and is read-only after that.
 */
using System;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class InterpreterLoadingRequiredEventArgs : EventArgs
    {
        public string SourceUrl
        {
            get;
        }

        public InterpreterLoadingRequiredEventArgs (string sourceUrl)
        {
            SourceUrl = sourceUrl;
        }
    }
}
