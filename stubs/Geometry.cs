// Stand-in for the host's API: points, vectors, 4x4 transforms and boxes, with real double math.
using System;
using System.Globalization;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0, 0, 0);

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        public Point3d TransformBy(Matrix3d m) => new Point3d(
            m[0, 0] * X + m[0, 1] * Y + m[0, 2] * Z + m[0, 3],
            m[1, 0] * X + m[1, 1] * Y + m[1, 2] * Z + m[1, 3],
            m[2, 0] * X + m[2, 1] * Y + m[2, 2] * Z + m[2, 3]);

        // Reads a point typed or written as x,y or x,y,z.
        internal static Point3d Parse(string text)
        {
            var c = text.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (c.Length < 2 || c.Length > 3)
                throw new FormatException("A point is x,y or x,y,z: " + text);
            return new Point3d(c[0], c[1], c.Length == 3 ? c[2] : 0);
        }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => p + -v;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator /(Point3d p, double d) => new Point3d(p.X / d, p.Y / d, p.Z / d);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
    }

    public struct Vector3d
    {
        public static readonly Vector3d XAxis = new Vector3d(1, 0, 0);
        public static readonly Vector3d YAxis = new Vector3d(0, 1, 0);
        public static readonly Vector3d ZAxis = new Vector3d(0, 0, 1);

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public Vector3d GetNormal() => this * (1 / Math.Sqrt(DotProduct(this)));

        // A vector has no position, so the displacement part of the transform leaves it alone.
        public Vector3d TransformBy(Matrix3d m) => (Point3d.Origin + this).TransformBy(m) - Point3d.Origin.TransformBy(m);

        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
    }

    public struct Matrix3d
    {
        // Row by row; points are columns, so a transform applied after this one multiplies from the left.
        private readonly double[] m;

        private Matrix3d(double[] m)
        {
            this.m = m;
        }

        public static Matrix3d Identity => FromAxes(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin);

        internal double this[int row, int column] => m[row * 4 + column];

        public static Matrix3d Displacement(Vector3d v) => FromAxes(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin + v);

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            // Rodrigues' formula turns each unit axis about the normalised axis; the rotation about
            // the centre is then moved there.
            var k = axis.GetNormal();
            Vector3d Turn(Vector3d e) => k * (k.DotProduct(e) * (1 - Math.Cos(angle))) + e * Math.Cos(angle) + k.CrossProduct(e) * Math.Sin(angle);
            var rotation = FromAxes(Turn(Vector3d.XAxis), Turn(Vector3d.YAxis), Turn(Vector3d.ZAxis), Point3d.Origin);
            return Displacement(center.GetAsVector()) * rotation * Displacement(-center.GetAsVector());
        }

        // Maps the first coordinate system onto the second.
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            // The inverse of the first system's matrix: its rows are the cross products of the
            // other two axes over the determinant, and it takes the origin back to zero.
            var d = fromXAxis.DotProduct(fromYAxis.CrossProduct(fromZAxis));
            var r = new[] { fromYAxis.CrossProduct(fromZAxis) * (1 / d), fromZAxis.CrossProduct(fromXAxis) * (1 / d), fromXAxis.CrossProduct(fromYAxis) * (1 / d) };
            var o = fromOrigin.GetAsVector();
            var inverse = new Matrix3d(r.SelectMany(v => new[] { v.X, v.Y, v.Z, -v.DotProduct(o) }).Concat(new double[] { 0, 0, 0, 1 }).ToArray());
            return FromAxes(toXAxis, toYAxis, toZAxis, toOrigin) * inverse;
        }

        public Matrix3d PreMultiplyBy(Matrix3d leftSide) => leftSide * this;

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var m = new double[16];
            for (var i = 0; i < 16; i++)
                for (var k = 0; k < 4; k++)
                    m[i] += a.m[i / 4 * 4 + k] * b.m[k * 4 + i % 4];
            return new Matrix3d(m);
        }

        public override bool Equals(object obj) => obj is Matrix3d other && m.SequenceEqual(other.m);
        public override int GetHashCode() => m[3].GetHashCode();

        // The matrix that takes the unit axes and the origin onto the given ones.
        private static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Point3d origin) => new Matrix3d(new[]
        {
            x.X, y.X, z.X, origin.X,
            x.Y, y.Y, z.Y, origin.Y,
            x.Z, y.Z, z.Z, origin.Z,
            0, 0, 0, 1,
        });
    }

    public struct Extents3d
    {
        // A new box is empty: its first point sets both corners.
        private bool isSet;

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            MinPoint = isSet ? new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z)) : p;
            MaxPoint = isSet ? new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z)) : p;
            isSet = true;
        }

        public void AddExtents(Extents3d e)
        {
            if (!e.isSet)
                return;
            AddPoint(e.MinPoint);
            AddPoint(e.MaxPoint);
        }

        // The box around the eight transformed corners.
        public void TransformBy(Matrix3d m)
        {
            if (!isSet)
                return;
            var (a, b) = (MinPoint, MaxPoint);
            isSet = false;
            for (var i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
    }
}
