// Stand-in for the engine's 4x4 matrix (Hi.Geom.Mat4d): column-major storage and the arithmetic
// that the transformers' GetMat() needs.
using System.Globalization;

namespace Hi.Geom
{
    /// <summary>A 4x4 matrix kept column-major in <see cref="m"/>: m[column * 4 + row], so m[12..14]
    /// hold the translation.</summary>
    public class Mat4d
    {
        public double[] m;

        /// <summary>Takes the entries row by row, as the matrix is written (aRowColumn).</summary>
        public Mat4d(
            double a11, double a12, double a13, double a14,
            double a21, double a22, double a23, double a24,
            double a31, double a32, double a33, double a34,
            double a41, double a42, double a43, double a44)
        {
            m = [a11, a21, a31, a41, a12, a22, a32, a42, a13, a23, a33, a43, a14, a24, a34, a44];
        }

        private Mat4d(double[] columnMajor)
        {
            m = columnMajor;
        }

        internal static Mat4d Identity => Scaling(1);

        internal static Mat4d Scaling(double s) => new Mat4d(
            s, 0, 0, 0,
            0, s, 0, 0,
            0, 0, s, 0,
            0, 0, 0, 1);

        internal static Mat4d Translation(Vec3d t) => new Mat4d(
            1, 0, 0, t.X,
            0, 1, 0, t.Y,
            0, 0, 1, t.Z,
            0, 0, 0, 1);

        /// <summary>Rotation by the right-hand rule about the axis through the origin; a zero axis
        /// gives the identity.</summary>
        internal static Mat4d Rotation(Vec3d axis, double rad)
        {
            var u = new Vec3d(axis.X, axis.Y, axis.Z);
            u.Normalize();
            if (u.X == 0 && u.Y == 0 && u.Z == 0)
                return Identity;
            double c = Math.Cos(rad), s = Math.Sin(rad), t = 1 - c;
            return new Mat4d(
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
                0, 0, 0, 1);
        }

        /// <summary>The product a * b: b is applied first.</summary>
        internal static Mat4d Mul(Mat4d a, Mat4d b)
        {
            var r = new double[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++)
                        r[col * 4 + row] += a.m[k * 4 + row] * b.m[col * 4 + k];
            return new Mat4d(r);
        }

        /// <summary>Four lines, one per row.</summary>
        public override string ToString()
            => string.Join("\n", Enumerable.Range(0, 4).Select(row => string.Join(", ",
                Enumerable.Range(0, 4).Select(col => m[col * 4 + row].ToString("G6", CultureInfo.InvariantCulture)))));
    }
}
