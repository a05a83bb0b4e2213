using System;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A rotation in Unity's left-handed convention. Euler angles are applied as in Unity: z, then x, then y
    /// (the same numbers as Godot's YXZ order); the quaternion math is Godot's, on the same components.
    /// </summary>
    public struct Quaternion
    {
        /// <summary>The X component.</summary>
        public float x;
        /// <summary>The Y component.</summary>
        public float y;
        /// <summary>The Z component.</summary>
        public float z;
        /// <summary>The W (real) component.</summary>
        public float w;

        /// <summary>
        /// A quaternion from its components.
        /// </summary>
        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>The identity rotation.</summary>
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// The Euler angles of the rotation, in degrees, each in 0..360.
        /// </summary>
        public Vector3 eulerAngles
        {
            get
            {
                global::Godot.Vector3 radians = AsGodotMath().GetEuler();
                return new Vector3(ToDegrees360(radians.X), ToDegrees360(radians.Y), ToDegrees360(radians.Z));
            }
        }

        /// <summary>
        /// The rotation of Euler angles in degrees (z, then x, then y).
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            const float degToRad = MathF.PI / 180f;
            return EulerRotation(x * degToRad, y * degToRad, z * degToRad);
        }

        /// <summary>
        /// The rotation of Euler angles in degrees (z, then x, then y).
        /// </summary>
        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        /// <summary>
        /// The rotation of Euler angles in radians (z, then x, then y).
        /// </summary>
        public static Quaternion EulerRotation(float x, float y, float z)
        {
            return FromGodotMath(global::Godot.Quaternion.FromEuler(new global::Godot.Vector3(x, y, z)));
        }

        /// <summary>
        /// The rotation of angle degrees around an axis.
        /// </summary>
        internal static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            global::Godot.Vector3 godotAxis = new global::Godot.Vector3(axis.x, axis.y, axis.z).Normalized();
            return FromGodotMath(new global::Godot.Quaternion(godotAxis, angle * MathF.PI / 180f));
        }

        /// <summary>
        /// The inverse rotation.
        /// </summary>
        internal static Quaternion Inverse(Quaternion rotation)
        {
            return FromGodotMath(rotation.AsGodotMath().Normalized().Inverse());
        }

        /// <summary>
        /// Spherical interpolation from a to b, with t clamped to 0..1.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            return FromGodotMath(a.AsGodotMath().Slerp(b.AsGodotMath(), Mathf.Clamp01(t)).Normalized());
        }

        /// <summary>
        /// The rotation whose forward (z) axis is the given direction, with its up axis towards Vector3.up.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// The rotation whose forward (z) axis is the given direction and whose up axis is as close as possible to
        /// upwards; identity for a zero direction.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 zAxis = forward.normalized;
            if (zAxis == Vector3.zero)
            {
                return identity;
            }
            Vector3 xAxis = Vector3.Cross(upwards, zAxis).normalized;
            if (xAxis == Vector3.zero)
            {
                // Looking along the up direction: any perpendicular up will do.
                xAxis = Vector3.Cross(MathF.Abs(zAxis.y) < 0.9f ? Vector3.up : Vector3.forward, zAxis).normalized;
            }
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            global::Godot.Basis basis = new global::Godot.Basis(
                new global::Godot.Vector3(xAxis.x, xAxis.y, xAxis.z),
                new global::Godot.Vector3(yAxis.x, yAxis.y, yAxis.z),
                new global::Godot.Vector3(zAxis.x, zAxis.y, zAxis.z));
            return FromGodotMath(basis.GetRotationQuaternion());
        }

        /// <summary>
        /// Composition: rhs is applied first, then lhs.
        /// </summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return FromGodotMath(lhs.AsGodotMath() * rhs.AsGodotMath());
        }

        /// <summary>
        /// The point rotated.
        /// </summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            global::Godot.Vector3 rotated = rotation.AsGodotMath() * new global::Godot.Vector3(point.x, point.y, point.z);
            return new Vector3(rotated.X, rotated.Y, rotated.Z);
        }

        /// <summary>
        /// The Godot quaternion of the same rotation (z mirrored).
        /// </summary>
        internal global::Godot.Quaternion ToGodot()
        {
            return new global::Godot.Quaternion(-x, -y, z, w);
        }

        /// <summary>
        /// The Unity quaternion of a Godot rotation (z mirrored).
        /// </summary>
        internal static Quaternion FromGodot(global::Godot.Quaternion q)
        {
            return new Quaternion(-q.X, -q.Y, q.Z, q.W);
        }

        private global::Godot.Quaternion AsGodotMath()
        {
            return new global::Godot.Quaternion(x, y, z, w);
        }

        private static Quaternion FromGodotMath(global::Godot.Quaternion q)
        {
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        private static float ToDegrees360(float radians)
        {
            float degrees = radians * 180f / MathF.PI;
            return degrees < 0f ? degrees + 360f : degrees;
        }
    }
}
