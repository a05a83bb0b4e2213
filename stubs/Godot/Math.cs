// Stand-in for Godot's C# math value types (GodotSharp): vectors, quaternion, basis, transform, colors; right-handed, Y up, -Z forward.
using System;
using System.Globalization;

namespace Godot
{
    /// <summary>
    /// The order in which Euler angles are applied; Godot's default is YXZ.
    /// </summary>
    public enum EulerOrder
    {
        /// <summary>X, then Y, then Z.</summary>
        Xyz = 0,
        /// <summary>X, then Z, then Y.</summary>
        Xzy = 1,
        /// <summary>Y, then X, then Z (Godot's default).</summary>
        Yxz = 2,
        /// <summary>Y, then Z, then X.</summary>
        Yzx = 3,
        /// <summary>Z, then X, then Y.</summary>
        Zxy = 4,
        /// <summary>Z, then Y, then X.</summary>
        Zyx = 5
    }

    /// <summary>
    /// Godot's math helpers, as far as the stand-in needs them.
    /// </summary>
    public static class Mathf
    {
        /// <summary>The circle constant Pi.</summary>
        public const float Pi = MathF.PI;

        /// <summary>Tolerance used by the approximate comparisons.</summary>
        public const float Epsilon = 1e-06f;

        /// <summary>
        /// Converts degrees to radians.
        /// </summary>
        public static float DegToRad(float deg)
        {
            return deg * (Pi / 180f);
        }

        /// <summary>
        /// Converts radians to degrees.
        /// </summary>
        public static float RadToDeg(float rad)
        {
            return rad * (180f / Pi);
        }

        /// <summary>
        /// True when both values are equal within a tolerance scaled to their size.
        /// </summary>
        public static bool IsEqualApprox(float a, float b)
        {
            if (a == b)
            {
                return true;
            }
            float tolerance = Epsilon * MathF.Abs(a);
            if (tolerance < Epsilon)
            {
                tolerance = Epsilon;
            }
            return MathF.Abs(a - b) < tolerance;
        }

        /// <summary>
        /// True when the value is within the tolerance of zero.
        /// </summary>
        public static bool IsZeroApprox(float s)
        {
            return MathF.Abs(s) < Epsilon;
        }
    }

    /// <summary>
    /// A 2D vector of floats.
    /// </summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        /// <summary>The X component.</summary>
        public float X;
        /// <summary>The Y component.</summary>
        public float Y;

        /// <summary>
        /// Builds a vector from its components.
        /// </summary>
        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        /// <summary>The zero vector.</summary>
        public static Vector2 Zero => new Vector2(0f, 0f);

        /// <summary>
        /// Length of the vector.
        /// </summary>
        public float Length()
        {
            return MathF.Sqrt(X * X + Y * Y);
        }

        /// <summary>Component-wise sum.</summary>
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        /// <summary>Component-wise difference.</summary>
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.X - b.X, a.Y - b.Y);
        /// <summary>Scaled vector.</summary>
        public static Vector2 operator *(Vector2 v, float s) => new Vector2(v.X * s, v.Y * s);
        /// <summary>Exact equality.</summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        /// <summary>Exact inequality.</summary>
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        /// <inheritdoc/>
        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(X, Y);
        /// <summary>Formats the vector as Godot does: (x, y).</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
    }

    /// <summary>
    /// A 2D vector of integers (sizes of windows, screens and viewports).
    /// </summary>
    public struct Vector2I : IEquatable<Vector2I>
    {
        /// <summary>The X component.</summary>
        public int X;
        /// <summary>The Y component.</summary>
        public int Y;

        /// <summary>
        /// Builds a vector from its components.
        /// </summary>
        public Vector2I(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>Exact equality.</summary>
        public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
        /// <summary>Exact inequality.</summary>
        public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);

        /// <inheritdoc/>
        public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector2I other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(X, Y);
        /// <summary>Formats the vector as Godot does: (x, y).</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
    }

    /// <summary>
    /// A 3D vector of floats (Godot: right-handed, Y up, -Z forward).
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        /// <summary>The X component.</summary>
        public float X;
        /// <summary>The Y component.</summary>
        public float Y;
        /// <summary>The Z component.</summary>
        public float Z;

        /// <summary>
        /// Builds a vector from its components.
        /// </summary>
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        /// <summary>(1, 1, 1).</summary>
        public static Vector3 One => new Vector3(1f, 1f, 1f);
        /// <summary>(0, 1, 0).</summary>
        public static Vector3 Up => new Vector3(0f, 1f, 0f);
        /// <summary>(0, -1, 0).</summary>
        public static Vector3 Down => new Vector3(0f, -1f, 0f);
        /// <summary>(0, 0, -1).</summary>
        public static Vector3 Forward => new Vector3(0f, 0f, -1f);
        /// <summary>(0, 0, 1).</summary>
        public static Vector3 Back => new Vector3(0f, 0f, 1f);
        /// <summary>(-1, 0, 0).</summary>
        public static Vector3 Left => new Vector3(-1f, 0f, 0f);
        /// <summary>(1, 0, 0).</summary>
        public static Vector3 Right => new Vector3(1f, 0f, 0f);

        /// <summary>
        /// Length of the vector.
        /// </summary>
        public float Length()
        {
            return MathF.Sqrt(LengthSquared());
        }

        /// <summary>
        /// Squared length of the vector.
        /// </summary>
        public float LengthSquared()
        {
            return X * X + Y * Y + Z * Z;
        }

        /// <summary>
        /// The vector scaled to length 1 (zero stays zero).
        /// </summary>
        public Vector3 Normalized()
        {
            float length = Length();
            if (length == 0f)
            {
                return Zero;
            }
            return new Vector3(X / length, Y / length, Z / length);
        }

        /// <summary>
        /// Dot product.
        /// </summary>
        public float Dot(Vector3 with)
        {
            return X * with.X + Y * with.Y + Z * with.Z;
        }

        /// <summary>
        /// Cross product.
        /// </summary>
        public Vector3 Cross(Vector3 with)
        {
            return new Vector3(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
        }

        /// <summary>
        /// Distance to another point.
        /// </summary>
        public float DistanceTo(Vector3 to)
        {
            return (to - this).Length();
        }

        /// <summary>
        /// Linear interpolation towards another vector by weight (0..1).
        /// </summary>
        public Vector3 Lerp(Vector3 to, float weight)
        {
            return new Vector3(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);
        }

        /// <summary>
        /// True when each component is approximately equal.
        /// </summary>
        public bool IsEqualApprox(Vector3 other)
        {
            return Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);
        }

        /// <summary>Component-wise sum.</summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        /// <summary>Component-wise difference.</summary>
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>Opposite vector.</summary>
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);
        /// <summary>Scaled vector.</summary>
        public static Vector3 operator *(Vector3 v, float s) => new Vector3(v.X * s, v.Y * s, v.Z * s);
        /// <summary>Scaled vector.</summary>
        public static Vector3 operator *(float s, Vector3 v) => new Vector3(v.X * s, v.Y * s, v.Z * s);
        /// <summary>Component-wise product.</summary>
        public static Vector3 operator *(Vector3 a, Vector3 b) => new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        /// <summary>Divided vector.</summary>
        public static Vector3 operator /(Vector3 v, float s) => new Vector3(v.X / s, v.Y / s, v.Z / s);
        /// <summary>Component-wise quotient.</summary>
        public static Vector3 operator /(Vector3 a, Vector3 b) => new Vector3(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        /// <summary>Exact equality.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        /// <summary>Exact inequality.</summary>
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        /// <inheritdoc/>
        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        /// <summary>Formats the vector as Godot does: (x, y, z).</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    /// <summary>
    /// A unit quaternion representing a 3D rotation.
    /// </summary>
    public struct Quaternion : IEquatable<Quaternion>
    {
        /// <summary>The X component.</summary>
        public float X;
        /// <summary>The Y component.</summary>
        public float Y;
        /// <summary>The Z component.</summary>
        public float Z;
        /// <summary>The W (real) component.</summary>
        public float W;

        /// <summary>
        /// Builds a quaternion from its components.
        /// </summary>
        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// The rotation of angle radians around the normalized axis.
        /// </summary>
        public Quaternion(Vector3 axis, float angle)
        {
            float d = axis.Length();
            if (d == 0f)
            {
                X = 0f;
                Y = 0f;
                Z = 0f;
                W = 0f;
            }
            else
            {
                float s = MathF.Sin(angle * 0.5f) / d;
                X = axis.X * s;
                Y = axis.Y * s;
                Z = axis.Z * s;
                W = MathF.Cos(angle * 0.5f);
            }
        }

        /// <summary>
        /// The rotation of a basis (its scale is taken out first).
        /// </summary>
        public Quaternion(Basis basis)
        {
            this = basis.GetRotationQuaternion();
        }

        /// <summary>The identity rotation.</summary>
        public static Quaternion Identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// The rotation of the Euler angles (radians, YXZ order).
        /// </summary>
        public static Quaternion FromEuler(Vector3 eulerYXZ)
        {
            Quaternion qx = new Quaternion(Vector3.Right, eulerYXZ.X);
            Quaternion qy = new Quaternion(Vector3.Up, eulerYXZ.Y);
            Quaternion qz = new Quaternion(Vector3.Back, eulerYXZ.Z);
            return qy * qx * qz;
        }

        /// <summary>
        /// The Euler angles of this rotation (radians).
        /// </summary>
        public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
        {
            return new Basis(this).GetEuler(order);
        }

        /// <summary>
        /// Squared length of the quaternion.
        /// </summary>
        public float LengthSquared()
        {
            return Dot(this);
        }

        /// <summary>
        /// Dot product of two quaternions.
        /// </summary>
        public float Dot(Quaternion with)
        {
            return X * with.X + Y * with.Y + Z * with.Z + W * with.W;
        }

        /// <summary>
        /// The quaternion scaled to length 1.
        /// </summary>
        public Quaternion Normalized()
        {
            float length = MathF.Sqrt(LengthSquared());
            return new Quaternion(X / length, Y / length, Z / length, W / length);
        }

        /// <summary>
        /// The inverse rotation (the conjugate of a unit quaternion).
        /// </summary>
        public Quaternion Inverse()
        {
            return new Quaternion(-X, -Y, -Z, W);
        }

        /// <summary>
        /// Spherical interpolation towards another rotation by weight (0..1), along the shortest path.
        /// </summary>
        public Quaternion Slerp(Quaternion to, float weight)
        {
            float cosom = Dot(to);
            Quaternion target = to;
            if (cosom < 0f)
            {
                cosom = -cosom;
                target = new Quaternion(-to.X, -to.Y, -to.Z, -to.W);
            }
            float scale0;
            float scale1;
            if (1f - cosom > Mathf.Epsilon)
            {
                float omega = MathF.Acos(cosom);
                float sinom = MathF.Sin(omega);
                scale0 = MathF.Sin((1f - weight) * omega) / sinom;
                scale1 = MathF.Sin(weight * omega) / sinom;
            }
            else
            {
                scale0 = 1f - weight;
                scale1 = weight;
            }
            return new Quaternion(
                scale0 * X + scale1 * target.X,
                scale0 * Y + scale1 * target.Y,
                scale0 * Z + scale1 * target.Z,
                scale0 * W + scale1 * target.W);
        }

        /// <summary>
        /// True when each component is approximately equal.
        /// </summary>
        public bool IsEqualApprox(Quaternion other)
        {
            return Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y)
                && Mathf.IsEqualApprox(Z, other.Z) && Mathf.IsEqualApprox(W, other.W);
        }

        /// <summary>
        /// Composition of rotations: the right one is applied first.
        /// </summary>
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
                a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        /// <summary>
        /// The vector rotated by the quaternion.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.X, q.Y, q.Z);
            Vector3 uv = u.Cross(v);
            return v + ((uv * q.W) + u.Cross(uv)) * 2f;
        }

        /// <summary>Exact equality.</summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.Equals(b);
        /// <summary>Exact inequality.</summary>
        public static bool operator !=(Quaternion a, Quaternion b) => !a.Equals(b);

        /// <inheritdoc/>
        public bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Quaternion other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        /// <summary>Formats the quaternion as Godot does: (x, y, z, w).</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", X, Y, Z, W);
    }

    /// <summary>
    /// A 3x3 matrix for rotation and scale, stored as rows; its columns are the local X, Y and Z axes.
    /// </summary>
    public struct Basis
    {
        /// <summary>First row of the matrix.</summary>
        public Vector3 Row0;
        /// <summary>Second row of the matrix.</summary>
        public Vector3 Row1;
        /// <summary>Third row of the matrix.</summary>
        public Vector3 Row2;

        /// <summary>
        /// Builds a basis from its three columns (the X, Y and Z axes).
        /// </summary>
        public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
        {
            Row0 = new Vector3(column0.X, column1.X, column2.X);
            Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
            Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
        }

        /// <summary>
        /// The rotation matrix of a quaternion.
        /// </summary>
        public Basis(Quaternion quaternion)
        {
            float s = 2f / quaternion.LengthSquared();
            float xs = quaternion.X * s;
            float ys = quaternion.Y * s;
            float zs = quaternion.Z * s;
            float wx = quaternion.W * xs;
            float wy = quaternion.W * ys;
            float wz = quaternion.W * zs;
            float xx = quaternion.X * xs;
            float xy = quaternion.X * ys;
            float xz = quaternion.X * zs;
            float yy = quaternion.Y * ys;
            float yz = quaternion.Y * zs;
            float zz = quaternion.Z * zs;
            Row0 = new Vector3(1f - (yy + zz), xy - wz, xz + wy);
            Row1 = new Vector3(xy + wz, 1f - (xx + zz), yz - wx);
            Row2 = new Vector3(xz - wy, yz + wx, 1f - (xx + yy));
        }

        /// <summary>
        /// The rotation of angle radians around the normalized axis.
        /// </summary>
        public Basis(Vector3 axis, float angle)
        {
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            float t = 1f - cos;
            Row0 = new Vector3(axis.X * axis.X * t + cos, axis.X * axis.Y * t - axis.Z * sin, axis.X * axis.Z * t + axis.Y * sin);
            Row1 = new Vector3(axis.X * axis.Y * t + axis.Z * sin, axis.Y * axis.Y * t + cos, axis.Y * axis.Z * t - axis.X * sin);
            Row2 = new Vector3(axis.X * axis.Z * t - axis.Y * sin, axis.Y * axis.Z * t + axis.X * sin, axis.Z * axis.Z * t + cos);
        }

        /// <summary>The identity basis.</summary>
        public static Basis Identity => new Basis(Vector3.Right, Vector3.Up, Vector3.Back);

        /// <summary>First column: the local X axis.</summary>
        public Vector3 Column0
        {
            get => new Vector3(Row0.X, Row1.X, Row2.X);
            set
            {
                Row0.X = value.X;
                Row1.X = value.Y;
                Row2.X = value.Z;
            }
        }

        /// <summary>Second column: the local Y axis.</summary>
        public Vector3 Column1
        {
            get => new Vector3(Row0.Y, Row1.Y, Row2.Y);
            set
            {
                Row0.Y = value.X;
                Row1.Y = value.Y;
                Row2.Y = value.Z;
            }
        }

        /// <summary>Third column: the local Z axis.</summary>
        public Vector3 Column2
        {
            get => new Vector3(Row0.Z, Row1.Z, Row2.Z);
            set
            {
                Row0.Z = value.X;
                Row1.Z = value.Y;
                Row2.Z = value.Z;
            }
        }

        /// <summary>The local X axis (first column).</summary>
        public Vector3 X
        {
            get => Column0;
            set => Column0 = value;
        }

        /// <summary>The local Y axis (second column).</summary>
        public Vector3 Y
        {
            get => Column1;
            set => Column1 = value;
        }

        /// <summary>The local Z axis (third column).</summary>
        public Vector3 Z
        {
            get => Column2;
            set => Column2 = value;
        }

        /// <summary>
        /// The scale along each local axis: the column lengths, all negated when the basis mirrors.
        /// </summary>
        public Vector3 Scale
        {
            get
            {
                float sign = Determinant() < 0f ? -1f : 1f;
                return new Vector3(Column0.Length(), Column1.Length(), Column2.Length()) * sign;
            }
        }

        /// <summary>
        /// The rotation matrix of Euler angles (radians) applied in the given order.
        /// </summary>
        public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
        {
            Basis x = new Basis(Vector3.Right, euler.X);
            Basis y = new Basis(Vector3.Up, euler.Y);
            Basis z = new Basis(Vector3.Back, euler.Z);
            switch (order)
            {
                case EulerOrder.Xyz:
                    return x * y * z;
                case EulerOrder.Xzy:
                    return x * z * y;
                case EulerOrder.Yzx:
                    return y * z * x;
                case EulerOrder.Zxy:
                    return z * x * y;
                case EulerOrder.Zyx:
                    return z * y * x;
                default:
                    return y * x * z;
            }
        }

        /// <summary>
        /// A diagonal basis that scales each axis.
        /// </summary>
        public static Basis FromScale(Vector3 scale)
        {
            return new Basis(new Vector3(scale.X, 0f, 0f), new Vector3(0f, scale.Y, 0f), new Vector3(0f, 0f, scale.Z));
        }

        /// <summary>
        /// The Euler angles (radians) of this basis, which must be a pure rotation. Only the YXZ order is supported.
        /// </summary>
        public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
        {
            if (order != EulerOrder.Yxz)
            {
                throw new NotSupportedException("The Godot stand-in only decomposes Euler angles in the YXZ order.");
            }
            // For R = Ry * Rx * Rz: Row1.Z = -sin(x), Row0.Z = sin(y)cos(x), Row2.Z = cos(y)cos(x),
            // Row1.X = cos(x)sin(z), Row1.Y = cos(x)cos(z).
            float m12 = Row1.Z;
            if (m12 >= 1f - Mathf.Epsilon)
            {
                return new Vector3(-Mathf.Pi * 0.5f, -MathF.Atan2(Row0.Y, Row0.X), 0f);
            }
            if (m12 <= -(1f - Mathf.Epsilon))
            {
                return new Vector3(Mathf.Pi * 0.5f, MathF.Atan2(Row0.Y, Row0.X), 0f);
            }
            if (Row1.X == 0f && Row0.Y == 0f && Row0.Z == 0f && Row2.X == 0f && Row0.X == 1f)
            {
                // A pure X rotation keeps its simplest form, as Godot returns it.
                return new Vector3(MathF.Atan2(-m12, Row1.Y), 0f, 0f);
            }
            return new Vector3(MathF.Asin(-m12), MathF.Atan2(Row0.Z, Row2.Z), MathF.Atan2(Row1.X, Row1.Y));
        }

        /// <summary>
        /// The rotation part of this basis as a quaternion (scale and mirroring taken out).
        /// </summary>
        public Quaternion GetRotationQuaternion()
        {
            Basis m = Orthonormalized();
            if (m.Determinant() < 0f)
            {
                m = m * FromScale(new Vector3(-1f, -1f, -1f));
            }
            float[,] r =
            {
                { m.Row0.X, m.Row0.Y, m.Row0.Z },
                { m.Row1.X, m.Row1.Y, m.Row1.Z },
                { m.Row2.X, m.Row2.Y, m.Row2.Z }
            };
            float[] q = new float[4];
            float trace = r[0, 0] + r[1, 1] + r[2, 2];
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f);
                q[3] = s * 0.5f;
                s = 0.5f / s;
                q[0] = (r[2, 1] - r[1, 2]) * s;
                q[1] = (r[0, 2] - r[2, 0]) * s;
                q[2] = (r[1, 0] - r[0, 1]) * s;
            }
            else
            {
                int i = r[0, 0] < r[1, 1] ? (r[1, 1] < r[2, 2] ? 2 : 1) : (r[0, 0] < r[2, 2] ? 2 : 0);
                int j = (i + 1) % 3;
                int k = (i + 2) % 3;
                float s = MathF.Sqrt(r[i, i] - r[j, j] - r[k, k] + 1f);
                q[i] = s * 0.5f;
                s = 0.5f / s;
                q[3] = (r[k, j] - r[j, k]) * s;
                q[j] = (r[j, i] + r[i, j]) * s;
                q[k] = (r[k, i] + r[i, k]) * s;
            }
            return new Quaternion(q[0], q[1], q[2], q[3]);
        }

        /// <summary>
        /// The determinant of the matrix.
        /// </summary>
        public float Determinant()
        {
            return Row0.Dot(Row1.Cross(Row2));
        }

        /// <summary>
        /// The inverse matrix.
        /// </summary>
        public Basis Inverse()
        {
            // The rows of the inverse's transpose are the cross products of the columns, over the determinant.
            Vector3 c0 = Column0;
            Vector3 c1 = Column1;
            Vector3 c2 = Column2;
            float det = c0.Dot(c1.Cross(c2));
            Basis inverse = new Basis();
            inverse.Row0 = c1.Cross(c2) / det;
            inverse.Row1 = c2.Cross(c0) / det;
            inverse.Row2 = c0.Cross(c1) / det;
            return inverse;
        }

        /// <summary>
        /// The transposed matrix.
        /// </summary>
        public Basis Transposed()
        {
            return new Basis(Row0, Row1, Row2);
        }

        /// <summary>
        /// The basis with its axes made unit length and perpendicular (Gram-Schmidt, X first).
        /// </summary>
        public Basis Orthonormalized()
        {
            Vector3 x = Column0.Normalized();
            Vector3 y = (Column1 - x * x.Dot(Column1)).Normalized();
            Vector3 z = (Column2 - x * x.Dot(Column2) - y * y.Dot(Column2)).Normalized();
            return new Basis(x, y, z);
        }

        /// <summary>
        /// Matrix product: the right basis is applied first.
        /// </summary>
        public static Basis operator *(Basis left, Basis right)
        {
            return new Basis(left * right.Column0, left * right.Column1, left * right.Column2);
        }

        /// <summary>
        /// The vector transformed by the matrix.
        /// </summary>
        public static Vector3 operator *(Basis basis, Vector3 vector)
        {
            return new Vector3(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));
        }

        /// <summary>Formats the basis as its three columns.</summary>
        public override string ToString() => $"[X: {Column0}, Y: {Column1}, Z: {Column2}]";
    }

    /// <summary>
    /// A 3D affine transform: a basis (rotation and scale) and an origin.
    /// </summary>
    public struct Transform3D
    {
        /// <summary>Rotation and scale.</summary>
        public Basis Basis;
        /// <summary>Translation.</summary>
        public Vector3 Origin;

        /// <summary>
        /// Builds a transform from a basis and an origin.
        /// </summary>
        public Transform3D(Basis basis, Vector3 origin)
        {
            Basis = basis;
            Origin = origin;
        }

        /// <summary>The identity transform.</summary>
        public static Transform3D Identity => new Transform3D(Basis.Identity, Vector3.Zero);

        /// <summary>
        /// The inverse of any invertible affine transform (scale and skew included).
        /// </summary>
        public Transform3D AffineInverse()
        {
            Basis inverse = Basis.Inverse();
            return new Transform3D(inverse, inverse * -Origin);
        }

        /// <summary>
        /// The inverse of a transform with an orthonormal basis (rotation and translation only).
        /// </summary>
        public Transform3D Inverse()
        {
            Basis transposed = Basis.Transposed();
            return new Transform3D(transposed, transposed * -Origin);
        }

        /// <summary>
        /// Composition: the right transform is applied first.
        /// </summary>
        public static Transform3D operator *(Transform3D left, Transform3D right)
        {
            return new Transform3D(left.Basis * right.Basis, left * right.Origin);
        }

        /// <summary>
        /// The point transformed.
        /// </summary>
        public static Vector3 operator *(Transform3D transform, Vector3 vector)
        {
            return transform.Basis * vector + transform.Origin;
        }

        /// <summary>Formats the transform as its basis and origin.</summary>
        public override string ToString() => $"[X: {Basis.Column0}, Y: {Basis.Column1}, Z: {Basis.Column2}, O: {Origin}]";
    }

    /// <summary>
    /// An RGBA color of floats (0..1).
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        /// <summary>Red.</summary>
        public float R;
        /// <summary>Green.</summary>
        public float G;
        /// <summary>Blue.</summary>
        public float B;
        /// <summary>Alpha (opacity).</summary>
        public float A;

        /// <summary>
        /// Builds a color from its components.
        /// </summary>
        public Color(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>Exact equality.</summary>
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        /// <summary>Exact inequality.</summary>
        public static bool operator !=(Color a, Color b) => !a.Equals(b);

        /// <inheritdoc/>
        public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        /// <summary>Formats the color as Godot does: (r, g, b, a).</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", R, G, B, A);
    }

    /// <summary>
    /// Named colors.
    /// </summary>
    public static class Colors
    {
        /// <summary>Opaque black.</summary>
        public static Color Black => new Color(0f, 0f, 0f, 1f);
        /// <summary>Opaque white.</summary>
        public static Color White => new Color(1f, 1f, 1f, 1f);
        /// <summary>Opaque red.</summary>
        public static Color Red => new Color(1f, 0f, 0f, 1f);
        /// <summary>Opaque green.</summary>
        public static Color Green => new Color(0f, 1f, 0f, 1f);
        /// <summary>Opaque blue.</summary>
        public static Color Blue => new Color(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// 3D geometry helpers.
    /// </summary>
    public static class Geometry3D
    {
        /// <summary>
        /// Intersects a ray with the triangle (a, b, c) (Moller-Trumbore). Returns a Variant holding the hit point
        /// as a Vector3, or a nil Variant when the ray misses or the triangle lies behind the ray's origin.
        /// </summary>
        public static Variant RayIntersectsTriangle(Vector3 from, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 edge1 = b - a;
            Vector3 edge2 = c - a;
            Vector3 p = dir.Cross(edge2);
            float det = edge1.Dot(p);
            if (Mathf.IsZeroApprox(det))
            {
                return default;
            }
            float invDet = 1f / det;
            Vector3 fromA = from - a;
            float u = fromA.Dot(p) * invDet;
            if (u < 0f || u > 1f)
            {
                return default;
            }
            Vector3 q = fromA.Cross(edge1);
            float v = dir.Dot(q) * invDet;
            if (v < 0f || u + v > 1f)
            {
                return default;
            }
            float t = edge2.Dot(q) * invDet;
            if (t <= 0.00001f)
            {
                return default;
            }
            return from + dir * t;
        }
    }
}
