// Stand-in for Godot's Node3D and the 3D nodes the project uses (GodotSharp): local and global transforms, visibility.
namespace Godot
{
    /// <summary>
    /// A node in 3D space. As in Godot it stores its local transform and keeps the Euler rotation (YXZ, radians)
    /// and scale it was given; setting one of rotation, scale, quaternion or basis keeps the others consistent.
    /// Global values go through the chain of Node3D parents.
    /// </summary>
    public class Node3D : Node
    {
        private Transform3D _transform = Transform3D.Identity;
        private Vector3 _rotation = Vector3.Zero;
        private Vector3 _scale = Vector3.One;
        private bool _rotationAndScaleDirty;
        private bool _visible = true;

        /// <summary>
        /// Position relative to the parent.
        /// </summary>
        public Vector3 Position
        {
            get => _transform.Origin;
            set => _transform.Origin = value;
        }

        /// <summary>
        /// Rotation relative to the parent: Euler angles in radians, YXZ order.
        /// </summary>
        public Vector3 Rotation
        {
            get
            {
                UpdateRotationAndScale();
                return _rotation;
            }
            set
            {
                UpdateRotationAndScale();
                _rotation = value;
                UpdateBasisFromRotationAndScale();
            }
        }

        /// <summary>
        /// Rotation relative to the parent, in degrees.
        /// </summary>
        public Vector3 RotationDegrees
        {
            get => ToDegrees(Rotation);
            set => Rotation = ToRadians(value);
        }

        /// <summary>
        /// Scale relative to the parent.
        /// </summary>
        public Vector3 Scale
        {
            get
            {
                UpdateRotationAndScale();
                return _scale;
            }
            set
            {
                UpdateRotationAndScale();
                _scale = value;
                UpdateBasisFromRotationAndScale();
            }
        }

        /// <summary>
        /// Rotation relative to the parent, as a quaternion.
        /// </summary>
        public Quaternion Quaternion
        {
            get => _transform.Basis.GetRotationQuaternion();
            set
            {
                UpdateRotationAndScale();
                _transform.Basis = new Basis(value) * Basis.FromScale(_scale);
                _rotation = EulerOf(_transform.Basis);
            }
        }

        /// <summary>
        /// Rotation and scale relative to the parent.
        /// </summary>
        public Basis Basis
        {
            get => _transform.Basis;
            set
            {
                _transform.Basis = value;
                _rotationAndScaleDirty = true;
            }
        }

        /// <summary>
        /// Transform relative to the parent.
        /// </summary>
        public Transform3D Transform
        {
            get => _transform;
            set
            {
                _transform = value;
                _rotationAndScaleDirty = true;
            }
        }

        /// <summary>
        /// Transform in world space: the parents' global transform times the local one.
        /// </summary>
        public Transform3D GlobalTransform
        {
            get
            {
                Node3D parent = GetParent() as Node3D;
                return parent != null ? parent.GlobalTransform * _transform : _transform;
            }
            set
            {
                Node3D parent = GetParent() as Node3D;
                Transform = parent != null ? parent.GlobalTransform.AffineInverse() * value : value;
            }
        }

        /// <summary>
        /// Position in world space.
        /// </summary>
        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set
            {
                Transform3D global = GlobalTransform;
                global.Origin = value;
                GlobalTransform = global;
            }
        }

        /// <summary>
        /// Rotation in world space: Euler angles in radians, YXZ order (of the global basis with its scale taken out).
        /// </summary>
        public Vector3 GlobalRotation
        {
            get => EulerOf(GlobalTransform.Basis);
            set
            {
                Transform3D global = GlobalTransform;
                global.Basis = Basis.FromEuler(value) * Basis.FromScale(global.Basis.Scale);
                GlobalTransform = global;
            }
        }

        /// <summary>
        /// Rotation in world space, in degrees.
        /// </summary>
        public Vector3 GlobalRotationDegrees
        {
            get => ToDegrees(GlobalRotation);
            set => GlobalRotation = ToRadians(value);
        }

        /// <summary>
        /// Whether the node is drawn (if its parents are).
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set => _visible = value;
        }

        /// <summary>
        /// Makes the node visible.
        /// </summary>
        public void Show()
        {
            Visible = true;
        }

        /// <summary>
        /// Hides the node.
        /// </summary>
        public void Hide()
        {
            Visible = false;
        }

        /// <summary>
        /// True when the node and all its Node3D parents are visible.
        /// </summary>
        public bool IsVisibleInTree()
        {
            for (Node3D node = this; node != null; node = node.GetParent() as Node3D)
            {
                if (!node._visible)
                {
                    return false;
                }
            }
            return true;
        }

        private void UpdateRotationAndScale()
        {
            if (_rotationAndScaleDirty)
            {
                _scale = _transform.Basis.Scale;
                _rotation = EulerOf(_transform.Basis);
                _rotationAndScaleDirty = false;
            }
        }

        private void UpdateBasisFromRotationAndScale()
        {
            _transform.Basis = Basis.FromEuler(_rotation) * Basis.FromScale(_scale);
        }

        /// <summary>
        /// Euler angles of the rotation part of a basis that may be scaled or mirrored.
        /// </summary>
        private static Vector3 EulerOf(Basis basis)
        {
            Basis rotation = basis.Orthonormalized();
            if (rotation.Determinant() < 0f)
            {
                rotation = rotation * Basis.FromScale(new Vector3(-1f, -1f, -1f));
            }
            return rotation.GetEuler();
        }

        private static Vector3 ToDegrees(Vector3 radians)
        {
            return new Vector3(Mathf.RadToDeg(radians.X), Mathf.RadToDeg(radians.Y), Mathf.RadToDeg(radians.Z));
        }

        private static Vector3 ToRadians(Vector3 degrees)
        {
            return new Vector3(Mathf.DegToRad(degrees.X), Mathf.DegToRad(degrees.Y), Mathf.DegToRad(degrees.Z));
        }
    }

    /// <summary>
    /// The camera of a 3D viewport.
    /// </summary>
    public class Camera3D : Node3D
    {
    }

    /// <summary>
    /// Base of the 3D nodes that are drawn.
    /// </summary>
    public class VisualInstance3D : Node3D
    {
    }

    /// <summary>
    /// A drawn 3D node with a geometry and its material settings.
    /// </summary>
    public class GeometryInstance3D : VisualInstance3D
    {
        /// <summary>
        /// Material used instead of the mesh's own ones.
        /// </summary>
        public Material MaterialOverride { get; set; }
    }

    /// <summary>
    /// A node showing a mesh.
    /// </summary>
    public class MeshInstance3D : GeometryInstance3D
    {
        /// <summary>
        /// The mesh shown.
        /// </summary>
        public Mesh Mesh { get; set; }
    }

    /// <summary>
    /// A text shown in 3D space.
    /// </summary>
    public class Label3D : GeometryInstance3D
    {
        /// <summary>
        /// The text.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Font size in pixels (Godot's default is 32).
        /// </summary>
        public int FontSize { get; set; } = 32;
    }
}
