using System;
using System.Globalization;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// A 3D vector in Unity's left-handed convention (x right, y up, z forward).
    /// </summary>
    public struct Vector3
    {
        /// <summary>The X component.</summary>
        public float x;
        /// <summary>The Y component.</summary>
        public float y;
        /// <summary>The Z component.</summary>
        public float z;

        /// <summary>
        /// A vector from its components.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        /// <summary>(0, 1, 0).</summary>
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        /// <summary>(1, 0, 0).</summary>
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        /// <summary>(0, 0, 1).</summary>
        internal static Vector3 forward => new Vector3(0f, 0f, 1f);

        /// <summary>
        /// Length of the vector.
        /// </summary>
        internal float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        /// <summary>
        /// The vector with length 1, or zero when it is too small.
        /// </summary>
        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        /// <summary>
        /// Distance between two points.
        /// </summary>
        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        /// <summary>
        /// Linear interpolation from a to b, with t clamped to 0..1.
        /// </summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return a + (b - a) * Mathf.Clamp01(t);
        }

        /// <summary>
        /// The point moved from current towards target by at most maxDistanceDelta.
        /// </summary>
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 toTarget = target - current;
            float distance = toTarget.magnitude;
            if (distance <= maxDistanceDelta || distance == 0f)
            {
                return target;
            }
            return current + toTarget / distance * maxDistanceDelta;
        }

        /// <summary>
        /// Cross product (Unity's formula, the same numbers as in a right-handed space).
        /// </summary>
        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>Sum.</summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        /// <summary>Difference.</summary>
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>Opposite.</summary>
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        /// <summary>Product by a number.</summary>
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>Product by a number.</summary>
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>Division by a number.</summary>
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Equal within 1e-5, as in Unity.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        /// <summary>Not equal within 1e-5.</summary>
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector3 other && x == other.x && y == other.y && z == other.z;

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        /// <summary>
        /// Unity's text form: (x, y, z) with two decimals.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }

        /// <summary>
        /// The Godot vector of the same point (z mirrored).
        /// </summary>
        internal global::Godot.Vector3 ToGodot()
        {
            return new global::Godot.Vector3(x, y, -z);
        }

        /// <summary>
        /// The Unity vector of a Godot point (z mirrored).
        /// </summary>
        internal static Vector3 FromGodot(global::Godot.Vector3 v)
        {
            return new Vector3(v.X, v.Y, -v.Z);
        }
    }
}
