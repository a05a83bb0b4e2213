// Stand-in for Godot's Node (GodotSharp): names, the node tree, node paths, entering the tree, ready, process, queued frees.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Godot
{
    /// <summary>
    /// A node of the scene tree. Children have unique names; a subtree entering the tree gets _EnterTree top-down,
    /// then _Ready children first (once per node); nodes that override _Process are processed each frame in tree order.
    /// </summary>
    public class Node : GodotObject
    {
        /// <summary>Sent when the node enters the scene tree.</summary>
        public const long NotificationEnterTree = 10;
        /// <summary>Sent when the node leaves the scene tree.</summary>
        public const long NotificationExitTree = 11;
        /// <summary>Sent once, when the node and its children are ready.</summary>
        public const long NotificationReady = 13;
        /// <summary>Sent each frame to processed nodes.</summary>
        public const long NotificationProcess = 17;
        /// <summary>Sent when the user asks to close the window.</summary>
        public const long NotificationWmCloseRequest = 1006;

        private static readonly ConcurrentDictionary<Type, bool> _processOverridden = new ConcurrentDictionary<Type, bool>();
        private static long _lastAutoNameId;

        private readonly List<Node> _children = new List<Node>();
        private StringName _name = new StringName();
        private Node _parent;
        private SceneTree _tree;
        private bool _readyDone;
        private bool _queuedForDeletion;

        /// <summary>
        /// Whether AddChild adds an internal child (only Disabled is used here).
        /// </summary>
        public enum InternalMode : long
        {
            /// <summary>A normal child.</summary>
            Disabled = 0,
            /// <summary>An internal child placed first.</summary>
            Front = 1,
            /// <summary>An internal child placed last.</summary>
            Back = 2
        }

        /// <summary>
        /// The node's name, unique among its siblings: a clashing name gets a number appended, and the characters
        /// . : @ / " % become underscores.
        /// </summary>
        public StringName Name
        {
            get => _name;
            set
            {
                string name = ValidateNodeName(value);
                if (name.Length == 0)
                {
                    GD.PrintError("Condition \"name.is_empty()\" is true.");
                    return;
                }
                _name = name;
                _parent?.ValidateChildName(this, true);
            }
        }

        /// <summary>
        /// The node that owns this one in its scene (kept as set).
        /// </summary>
        public Node Owner { get; set; }

        /// <summary>
        /// The res:// path of the scene this node is the root of, or "".
        /// </summary>
        public string SceneFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Called when the node enters the scene tree (parents before children).
        /// </summary>
        public virtual void _EnterTree()
        {
        }

        /// <summary>
        /// Called once when the node and all its children have entered the tree (children first).
        /// </summary>
        public virtual void _Ready()
        {
        }

        /// <summary>
        /// Called each frame with the elapsed seconds, for nodes that override it.
        /// </summary>
        public virtual void _Process(double delta)
        {
        }

        /// <summary>
        /// Adds a child. A missing or clashing name is replaced by a generated one (@Class@N, or Name2, Name3...
        /// when forceReadableName is set). If this node is in the tree, the child's subtree enters it and gets ready.
        /// </summary>
        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null)
            {
                GD.PrintError("Parameter \"p_child\" is null.");
                return;
            }
            if (node == this)
            {
                GD.PrintError(string.Format("Can't add child '{0}' to itself.", node.Name));
                return;
            }
            if (node._parent != null)
            {
                GD.PrintError(string.Format("Can't add child '{0}' to '{1}', already has a parent '{2}'.", node.Name, Name, node._parent.Name));
                return;
            }
            ValidateChildName(node, forceReadableName);
            node._parent = this;
            _children.Add(node);
            if (_tree != null)
            {
                node.PropagateEnterTree(_tree);
                node.PropagateReady();
            }
        }

        /// <summary>
        /// Removes a child; if it was in the tree, its subtree leaves it. The child is not freed.
        /// </summary>
        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this)
            {
                GD.PrintError(string.Format("Cannot remove child '{0}' as it is not a child of this node.", node?.Name));
                return;
            }
            if (node._tree != null)
            {
                node.PropagateExitTree();
            }
            _children.Remove(node);
            node._parent = null;
        }

        /// <summary>
        /// The children, in order.
        /// </summary>
        public Collections.Array<Node> GetChildren(bool includeInternal = false)
        {
            Collections.Array<Node> children = new Collections.Array<Node>();
            foreach (Node child in _children)
            {
                children.Add(child);
            }
            return children;
        }

        /// <summary>
        /// Number of children.
        /// </summary>
        public int GetChildCount(bool includeInternal = false)
        {
            return _children.Count;
        }

        /// <summary>
        /// The child at an index (a negative index counts from the end); null with an error when out of range.
        /// </summary>
        public Node GetChild(int idx, bool includeInternal = false)
        {
            if (idx < 0)
            {
                idx += _children.Count;
            }
            if (idx < 0 || idx >= _children.Count)
            {
                GD.PrintError(string.Format("Index p_index = {0} is out of bounds ({1}).", idx, _children.Count));
                return null;
            }
            return _children[idx];
        }

        /// <summary>
        /// The parent, or null.
        /// </summary>
        public Node GetParent()
        {
            return _parent;
        }

        /// <summary>
        /// True when the node is in a scene tree.
        /// </summary>
        public bool IsInsideTree()
        {
            return _tree != null;
        }

        /// <summary>
        /// The scene tree the node is in; null with an error when it is not in one.
        /// </summary>
        public SceneTree GetTree()
        {
            if (_tree == null)
            {
                GD.PrintError("Parameter \"data.tree\" is null.");
            }
            return _tree;
        }

        /// <summary>
        /// The absolute path of the node (/root/...); an empty path with an error when it is not in the tree.
        /// </summary>
        public NodePath GetPath()
        {
            if (_tree == null)
            {
                GD.PrintError("Cannot get path of node as it is not in a scene tree.");
                return new NodePath();
            }
            StringBuilder path = new StringBuilder();
            for (Node node = this; node != null; node = node._parent)
            {
                path.Insert(0, "/" + node.Name);
            }
            return new NodePath(path.ToString());
        }

        /// <summary>
        /// The node at a path: absolute (/root/...) when this node is in the tree, or relative to it (a/b, ./a, ..).
        /// A missing node prints an error, as Godot does, and gives null.
        /// </summary>
        public Node GetNode(NodePath path)
        {
            Node node = ResolvePath(path);
            if (node == null)
            {
                string description = _tree != null ? GetPath().ToString() : (Name.IsEmpty ? GetClass() : Name.ToString());
                if (path != null && path.IsAbsolute())
                {
                    GD.PrintError(string.Format("Node not found: \"{0}\" (absolute path attempted from \"{1}\").", path, description));
                }
                else
                {
                    GD.PrintError(string.Format("Node not found: \"{0}\" (relative to \"{1}\").", path, description));
                }
            }
            return node;
        }

        /// <summary>
        /// The node at a path, cast to T (null when missing; a wrong type throws InvalidCastException).
        /// </summary>
        public T GetNode<T>(NodePath path) where T : class
        {
            return (T)(object)GetNode(path);
        }

        /// <summary>
        /// The viewport the node is in: the nearest Viewport among itself and its ancestors.
        /// </summary>
        public Viewport GetViewport()
        {
            for (Node node = this; node != null; node = node._parent)
            {
                if (node is Viewport viewport)
                {
                    return viewport;
                }
            }
            return null;
        }

        /// <summary>
        /// The window the node is in: the nearest Window among itself and its ancestors.
        /// </summary>
        public Window GetWindow()
        {
            for (Node node = this; node != null; node = node._parent)
            {
                if (node is Window window)
                {
                    return window;
                }
            }
            return null;
        }

        /// <summary>
        /// Frees the node at the end of the current frame (at once when there is no scene tree at all).
        /// </summary>
        public void QueueFree()
        {
            if (!IsInstanceValid(this) || _queuedForDeletion)
            {
                return;
            }
            SceneTree tree = _tree ?? SceneTree.Current;
            if (tree == null)
            {
                Free();
                return;
            }
            _queuedForDeletion = true;
            tree.QueueDelete(this);
        }

        /// <summary>
        /// Sends a notification to this node, then to each of its descendants (parents first).
        /// </summary>
        public void PropagateNotification(int what)
        {
            Notification(what);
            foreach (Node child in _children.ToArray())
            {
                child.PropagateNotification(what);
            }
        }

        /// <summary>
        /// Godot's text form of a node: Name:&lt;Class#id&gt;.
        /// </summary>
        public override string ToString()
        {
            return Name + ":" + base.ToString();
        }

        /// <summary>
        /// Gives the root node of a new scene tree its place in it.
        /// </summary>
        internal void EnterAsRoot(SceneTree tree)
        {
            PropagateEnterTree(tree);
            PropagateReady();
        }

        /// <summary>
        /// Leaves the parent and frees the children before the node itself is freed.
        /// </summary>
        internal override void OnFreeing()
        {
            _parent?.RemoveChild(this);
            foreach (Node child in _children.ToArray())
            {
                child.Free();
            }
        }

        /// <summary>
        /// Adds the node and its processed descendants to the list, in tree order.
        /// </summary>
        internal void CollectProcessed(List<Node> nodes)
        {
            if (_processOverridden.GetOrAdd(GetType(), IsProcessOverridden))
            {
                nodes.Add(this);
            }
            foreach (Node child in _children)
            {
                child.CollectProcessed(nodes);
            }
        }

        /// <summary>
        /// Processes one frame for this node, if it is still in the tree.
        /// </summary>
        internal void ProcessFrame(double delta)
        {
            if (_tree == null || !IsInstanceValid(this))
            {
                return;
            }
            GD.RunGuarded(() => _Process(delta));
            Notification((int)NotificationProcess);
        }

        private static bool IsProcessOverridden(Type type)
        {
            MethodInfo process = type.GetMethod(nameof(_Process), BindingFlags.Instance | BindingFlags.Public, new[] { typeof(double) });
            return process.DeclaringType != typeof(Node);
        }

        private void PropagateEnterTree(SceneTree tree)
        {
            _tree = tree;
            GD.RunGuarded(_EnterTree);
            Notification((int)NotificationEnterTree);
            foreach (Node child in _children.ToArray())
            {
                if (child._parent == this)
                {
                    child.PropagateEnterTree(tree);
                }
            }
        }

        private void PropagateReady()
        {
            foreach (Node child in _children.ToArray())
            {
                if (child._parent == this && child._tree != null)
                {
                    child.PropagateReady();
                }
            }
            if (!_readyDone && _tree != null)
            {
                _readyDone = true;
                GD.RunGuarded(_Ready);
                Notification((int)NotificationReady);
                EmitSignal("ready");
            }
        }

        private void PropagateExitTree()
        {
            for (int i = _children.Count - 1; i >= 0; i--)
            {
                if (i < _children.Count)
                {
                    _children[i].PropagateExitTree();
                }
            }
            Notification((int)NotificationExitTree);
            _tree = null;
        }

        private void ValidateChildName(Node child, bool forceReadableName)
        {
            string name = child._name;
            if (forceReadableName)
            {
                if (name.Length == 0)
                {
                    name = child.GetClass();
                }
                if (HasOtherChildNamed(child, name))
                {
                    // Name, Name2, Name3... as Godot: trailing digits are the number to increase.
                    int digits = 0;
                    while (digits < name.Length && char.IsAsciiDigit(name[name.Length - 1 - digits]))
                    {
                        digits++;
                    }
                    string baseName = name.Substring(0, name.Length - digits);
                    long number = digits > 0 ? long.Parse(name.Substring(baseName.Length)) : 1;
                    do
                    {
                        number++;
                        name = baseName + number;
                    }
                    while (HasOtherChildNamed(child, name));
                }
            }
            else if (name.Length == 0 || HasOtherChildNamed(child, name))
            {
                name = "@" + child.GetClass() + "@" + Interlocked.Increment(ref _lastAutoNameId);
            }
            child._name = name;
        }

        private bool HasOtherChildNamed(Node child, string name)
        {
            foreach (Node sibling in _children)
            {
                if (sibling != child && sibling._name == name)
                {
                    return true;
                }
            }
            return false;
        }

        private static string ValidateNodeName(string name)
        {
            StringBuilder valid = new StringBuilder(name ?? string.Empty);
            foreach (char invalid in ".:@/\"%")
            {
                valid.Replace(invalid, '_');
            }
            return valid.ToString();
        }

        private Node ResolvePath(NodePath path)
        {
            if (path == null || path.IsEmpty)
            {
                return null;
            }
            Node current = this;
            int first = 0;
            if (path.IsAbsolute())
            {
                if (_tree == null || path.GetNameCount() == 0 || _tree.Root.Name != path.GetName(0))
                {
                    return null;
                }
                current = _tree.Root;
                first = 1;
            }
            for (int i = first; i < path.GetNameCount() && current != null; i++)
            {
                string name = path.GetName(i);
                if (name == ".")
                {
                    continue;
                }
                if (name == "..")
                {
                    current = current._parent;
                    continue;
                }
                Node next = null;
                foreach (Node child in current._children)
                {
                    if (child._name == name)
                    {
                        next = child;
                        break;
                    }
                }
                current = next;
            }
            return current;
        }
    }
}
