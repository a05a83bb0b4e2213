using System.Collections.Generic;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Position, rotation and scale of a game object, read from and written to its Godot node. Values are in Unity's
    /// left-handed convention: Unity's z is Godot's -z, so a Godot quaternion (x, y, z, w) is Unity's (-x, -y, z, w).
    /// The parent and ChildrenTransforms follow the game objects' hierarchy, which the Godot nodes follow.
    /// </summary>
    public class Transform : Component
    {
        private Transform _parent;

        internal Transform(GameObject go)
        {
            gameObject = go;
        }

        /// <summary>
        /// The transforms whose parent is this one.
        /// </summary>
        public List<Transform> ChildrenTransforms { get; } = new List<Transform>();

        /// <summary>
        /// The game object's Godot node.
        /// </summary>
        public global::Godot.Node3D Node3D => gameObject.Node3D;

        /// <summary>
        /// The parent transform, or null. Setting it moves this transform between the parents' ChildrenTransforms
        /// and makes the node a child of the parent's node, keeping its local transform; null takes the node out
        /// of its Godot parent.
        /// </summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                if (_parent != value)
                {
                    _parent?.ChildrenTransforms.Remove(this);
                    _parent = value;
                    value?.ChildrenTransforms.Add(this);
                }
                global::Godot.Node node = Node3D;
                global::Godot.Node nodeParent = node?.GetParent();
                global::Godot.Node newNodeParent = value?.Node3D;
                if (node != null && nodeParent != newNodeParent)
                {
                    nodeParent?.RemoveChild(node);
                    newNodeParent?.AddChild(node);
                }
            }
        }

        /// <summary>
        /// Position in world space.
        /// </summary>
        public Vector3 position
        {
            get => Vector3.FromGodot(Node3D.GlobalPosition);
            set => Node3D.GlobalPosition = value.ToGodot();
        }

        /// <summary>
        /// Position relative to the parent.
        /// </summary>
        public Vector3 localPosition
        {
            get => Vector3.FromGodot(Node3D.Position);
            set => Node3D.Position = value.ToGodot();
        }

        /// <summary>
        /// Rotation in world space (the world scale is kept when it is set).
        /// </summary>
        public Quaternion rotation
        {
            get => Quaternion.FromGodot(Node3D.GlobalTransform.Basis.GetRotationQuaternion());
            set
            {
                global::Godot.Transform3D global = Node3D.GlobalTransform;
                global.Basis = new global::Godot.Basis(value.ToGodot()) * global::Godot.Basis.FromScale(global.Basis.Scale);
                Node3D.GlobalTransform = global;
            }
        }

        /// <summary>
        /// Rotation relative to the parent.
        /// </summary>
        public Quaternion localRotation
        {
            get => Quaternion.FromGodot(Node3D.Quaternion);
            set => Node3D.Quaternion = value.ToGodot();
        }

        /// <summary>
        /// Scale relative to the parent.
        /// </summary>
        public Vector3 localScale
        {
            get => new Vector3(Node3D.Scale.X, Node3D.Scale.Y, Node3D.Scale.Z);
            set => Node3D.Scale = new global::Godot.Vector3(value.x, value.y, value.z);
        }

        /// <summary>
        /// Scale in world space.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                global::Godot.Vector3 scale = Node3D.GlobalTransform.Basis.Scale;
                return new Vector3(scale.X, scale.Y, scale.Z);
            }
        }

        /// <summary>
        /// The object's up axis in world space.
        /// </summary>
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// The object's right axis in world space.
        /// </summary>
        public Vector3 right => rotation * Vector3.right;

        /// <summary>
        /// The object's forward axis in world space.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// The child with that name, or a path of names (a/b/c); null when absent. A child node that no game object
        /// stands for yet (as in a prefab instance) is given one.
        /// </summary>
        public Transform Find(string n)
        {
            Transform found = this;
            foreach (string childName in n.Split('/'))
            {
                found = found.FindChild(childName);
                if (found == null)
                {
                    return null;
                }
            }
            return found;
        }

        /// <summary>
        /// Moves the object by a translation along its own axes.
        /// </summary>
        public void Translate(Vector3 translation)
        {
            position = position + rotation * translation;
        }

        /// <summary>
        /// Rotates the object by Euler angles (degrees) about its own axes.
        /// </summary>
        public void Rotate(Vector3 eulers)
        {
            Rotate(eulers, Space.Self);
        }

        /// <summary>
        /// Rotates the object by Euler angles (degrees) about its own axes or the world's.
        /// </summary>
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion eulerRotation = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotation * eulerRotation;
            }
            else
            {
                Quaternion current = rotation;
                rotation = current * (Quaternion.Inverse(current) * eulerRotation * current);
            }
        }

        /// <summary>
        /// Rotates the object by an angle (degrees) about an axis given in its own space or the world's.
        /// </summary>
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Vector3 worldAxis = relativeTo == Space.Self ? rotation * axis : axis;
            rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation;
        }

        /// <summary>
        /// Rotates the object by an angle (degrees) about an axis through a world point, moving it around that point.
        /// </summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            position = point + turn * (position - point);
            rotation = turn * rotation;
        }

        /// <summary>
        /// Turns the object so that its forward axis points at a world position, its up axis towards worldUp.
        /// </summary>
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        }

        private Transform FindChild(string childName)
        {
            foreach (Transform child in ChildrenTransforms)
            {
                if (child.gameObject.name == childName)
                {
                    return child;
                }
            }
            if (Node3D == null)
            {
                return null;
            }
            foreach (global::Godot.Node node in Node3D.GetChildren())
            {
                if (node is global::Godot.Node3D childNode && node.Name == childName)
                {
                    GameObject go = GameObject.FromNode(childNode);
                    if (go == null)
                    {
                        go = new GameObject();
                        go.BuildFromGodotNode3D(go, childNode);
                        go.transform.parent = this;
                    }
                    return go.transform;
                }
            }
            return null;
        }
    }
}
