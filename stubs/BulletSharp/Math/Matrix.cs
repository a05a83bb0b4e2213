// Stand-in for BulletSharp.Math.Matrix (BulletSharp): a 4x4 transform laid out as Bullet's, rows times vectors,
// the rotation in M11..M33 and the translation in M41..M43.
namespace BulletSharp.Math
{
    /// <summary>
    /// A rigid transform (rotation and translation) as a 4x4 matrix; a point is a row vector multiplied on the left.
    /// </summary>
    public struct Matrix
    {
        /// <summary>
        /// First row: the image of the X axis.
        /// </summary>
        public float M11, M12, M13, M14;

        /// <summary>
        /// Second row: the image of the Y axis.
        /// </summary>
        public float M21, M22, M23, M24;

        /// <summary>
        /// Third row: the image of the Z axis.
        /// </summary>
        public float M31, M32, M33, M34;

        /// <summary>
        /// Fourth row: the translation in M41, M42, M43.
        /// </summary>
        public float M41, M42, M43, M44;

        /// <summary>
        /// The transform that neither rotates nor moves.
        /// </summary>
        public static Matrix Identity
        {
            get { return new Matrix { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f }; }
        }

        /// <summary>
        /// The translation part (M41, M42, M43).
        /// </summary>
        public Vector3 Origin
        {
            get { return new Vector3(M41, M42, M43); }
            set
            {
                M41 = value.X;
                M42 = value.Y;
                M43 = value.Z;
            }
        }

        /// <summary>
        /// The rotation part (M11..M33) as a quaternion.
        /// </summary>
        public Quaternion Orientation
        {
            get
            {
                System.Numerics.Quaternion rotation = System.Numerics.Quaternion.CreateFromRotationMatrix(
                    new System.Numerics.Matrix4x4(M11, M12, M13, 0f, M21, M22, M23, 0f, M31, M32, M33, 0f, 0f, 0f, 0f, 1f));
                return new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
            }
            set
            {
                System.Numerics.Matrix4x4 rotation = System.Numerics.Matrix4x4.CreateFromQuaternion(
                    new System.Numerics.Quaternion(value.X, value.Y, value.Z, value.W));
                M11 = rotation.M11;
                M12 = rotation.M12;
                M13 = rotation.M13;
                M21 = rotation.M21;
                M22 = rotation.M22;
                M23 = rotation.M23;
                M31 = rotation.M31;
                M32 = rotation.M32;
                M33 = rotation.M33;
            }
        }
    }
}
