using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A Unity-style game object around a Godot node: its transform is the node's, and it carries components.
    /// Each node built into a game object is registered, so that the node tree can be walked back to game objects.
    /// </summary>
    public class GameObject
    {
        private static readonly ConditionalWeakTable<global::Godot.Node, GameObject> _gameObjectsByNode = new ConditionalWeakTable<global::Godot.Node, GameObject>();

        private readonly List<Component> _components = new List<Component>();
        private readonly Transform _transform;
        private bool _activeSelf = true;

        /// <summary>
        /// A game object with no node yet: BuildFromGodotNode3D gives it one.
        /// </summary>
        public GameObject()
        {
            _transform = new Transform(this);
        }

        /// <summary>
        /// The Godot node this game object stands for.
        /// </summary>
        public global::Godot.Node3D Node3D { get; private set; }

        /// <summary>
        /// The name of the game object (the node's name when it is built; setting it does not rename the node).
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// The transform, which reads and writes the node's transform.
        /// </summary>
        public Transform transform => _transform;

        /// <summary>
        /// This game object.
        /// </summary>
        public GameObject gameObject => this;

        /// <summary>
        /// Editor flags (kept as set).
        /// </summary>
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Makes a game object stand for a Godot node: the node is registered as that game object's and its name
        /// becomes the game object's name.
        /// </summary>
        public void BuildFromGodotNode3D(GameObject go, global::Godot.Node3D node)
        {
            go.Node3D = node;
            go.name = node.Name;
            _gameObjectsByNode.AddOrUpdate(node, go);
        }

        /// <summary>
        /// Activates or deactivates the game object: an inactive one is hidden and its behaviours are not run.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            if (Node3D != null)
            {
                Node3D.Visible = value;
            }
        }

        /// <summary>
        /// Adds a new component of type T (its constructor may be non-public) and returns it.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component;
            try
            {
                component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        /// <summary>
        /// The first component that is a T (a class or an interface), or null.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        /// <summary>
        /// The components that are a T.
        /// </summary>
        public List<T> GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in _components)
            {
                if (component is T t)
                {
                    found.Add(t);
                }
            }
            return found;
        }

        /// <summary>
        /// The first component that is a T on this game object or on a game object under its node, or null.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            List<T> found = GetComponentsInChildren<T>();
            return found.Count > 0 ? found[0] : default(T);
        }

        /// <summary>
        /// The components that are a T on this game object and on every game object under its node, parents first.
        /// </summary>
        public List<T> GetComponentsInChildren<T>()
        {
            List<T> found = GetComponents<T>();
            if (Node3D != null)
            {
                AddComponentsUnder(Node3D, found);
            }
            return found;
        }

        /// <summary>
        /// The game object built from a node, or null.
        /// </summary>
        internal static GameObject FromNode(global::Godot.Node node)
        {
            return _gameObjectsByNode.TryGetValue(node, out GameObject go) ? go : null;
        }

        /// <summary>
        /// True when this game object and the game objects of the nodes above its node are active.
        /// </summary>
        internal bool IsActiveInHierarchy()
        {
            if (!_activeSelf)
            {
                return false;
            }
            for (global::Godot.Node node = Node3D?.GetParent(); node != null; node = node.GetParent())
            {
                GameObject go = FromNode(node);
                if (go != null && !go._activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        private static void AddComponentsUnder<T>(global::Godot.Node node, List<T> found)
        {
            foreach (global::Godot.Node child in node.GetChildren())
            {
                GameObject go = FromNode(child);
                if (go != null)
                {
                    found.AddRange(go.GetComponents<T>());
                }
                AddComponentsUnder(child, found);
            }
        }
    }
}
