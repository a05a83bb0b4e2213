namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Base of everything attached to a game object.
    /// </summary>
    public class Component
    {
        /// <summary>
        /// The game object this component is attached to.
        /// </summary>
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// The transform of the game object.
        /// </summary>
        public Transform transform => gameObject.transform;

        /// <summary>
        /// The name of the game object.
        /// </summary>
        public string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        /// <summary>
        /// The first component of the game object that is a T, or null.
        /// </summary>
        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }
}
