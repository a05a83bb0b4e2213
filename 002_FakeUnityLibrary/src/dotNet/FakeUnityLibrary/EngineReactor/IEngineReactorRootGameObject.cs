using System.Collections.Generic;

namespace RalraDor.Metaverse.FakeUnity.EngineReactor
{
    /// <summary>
    /// The root game object of the scripts an engine reactor runs.
    /// </summary>
    public interface IEngineReactorRootGameObject
    {
        /// <summary>
        /// The components that are a T on the root and under it.
        /// </summary>
        List<T> GetComponentsInChildren<T>();

        /// <summary>
        /// Hands a text command to the root.
        /// </summary>
        void InjectCommand(string command);
    }
}
