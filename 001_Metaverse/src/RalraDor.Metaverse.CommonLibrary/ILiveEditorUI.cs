using System;
using System.Collections.Generic;
using RalraDor.Metaverse.FakeUnity;

namespace RalraDor.Metaverse.CommonLibrary
{
    /// <summary>
    /// The editor's user interface as the interpreter scenery sees it: it raises the user's actions and shows the
    /// built scene's objects tree and the builder's errors.
    /// </summary>
    public interface ILiveEditorUI
    {
        /// <summary>
        /// True once a listener is subscribed to UIActionTriggered (so that it is subscribed only once).
        /// </summary>
        bool EventIsBound { get; set; }

        /// <summary>
        /// Raised for each action the user asks of the world builder.
        /// </summary>
        event EventHandler<LiveEditorUIEventArgs> UIActionTriggered;

        /// <summary>
        /// Shows the objects tree of the scene built under the parent object.
        /// </summary>
        void UpdateGameObjectsTree(GameObject parentGameObject);

        /// <summary>
        /// Shows the errors the world builder met.
        /// </summary>
        void DisplayWorldBuilderErrors(List<string> errors);
    }
}
