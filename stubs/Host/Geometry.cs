// Stand-in for the CAD host's geometry library: points, vectors and 4x4 transformation matrices.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }

        /// <summary>
        /// Length, Normalized and Cross are internal in this stub, so code outside its assembly
        /// cannot call them, whereas the host's Vector3d offers Length, GetNormal and CrossProduct
        /// publicly.
        /// </summary>
        internal double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        internal Vector3d Normalized()
        {
            return new Vector3d(X / Length, Y / Length, Z / Length);
        }

        internal Vector3d Cross(Vector3d other)
        {
            return new Vector3d(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin
        {
            get { return new Point3d(0, 0, 0); }
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        public double Z { get; private set; }

        public Point3d TransformBy(Matrix3d matrix)
        {
            return matrix.Transform(this);
        }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }

    /// <summary>
    /// An affine transformation as a row-major 4x4 matrix acting on column vectors.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[,] m;

        private Matrix3d(double[,] m)
        {
            this.m = m;
        }

        private static Matrix3d FromRows(double a, double b, double c, double d, double e, double f, double g, double h, double i, double tx, double ty, double tz)
        {
            return new Matrix3d(new double[,] { { a, b, c, tx }, { d, e, f, ty }, { g, h, i, tz }, { 0, 0, 0, 1 } });
        }

        /// <summary>
        /// Maps plane coordinates to world coordinates for the plane with the given normal, with the
        /// plane's X axis chosen by the arbitrary axis algorithm of the drawing format.
        /// </summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.Normalized();
            var limit = 1.0 / 64;
            var xAxis = (Math.Abs(n.X) < limit && Math.Abs(n.Y) < limit)
                ? new Vector3d(0, 1, 0).Cross(n).Normalized()
                : new Vector3d(0, 0, 1).Cross(n).Normalized();
            var yAxis = n.Cross(xAxis).Normalized();
            return FromRows(xAxis.X, yAxis.X, n.X, xAxis.Y, yAxis.Y, n.Y, xAxis.Z, yAxis.Z, n.Z, 0, 0, 0);
        }

        public static Matrix3d Displacement(Vector3d vector)
        {
            return FromRows(1, 0, 0, 0, 1, 0, 0, 0, 1, vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Rotation by the angle (radians, counter-clockwise) about the axis through the center.
        /// </summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.Normalized();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var rotation = FromRows(
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c,
                0, 0, 0);
            return Displacement(center - Point3d.Origin) * rotation * Displacement(Point3d.Origin - center);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var product = new double[4, 4];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        product[row, column] += a.m[row, k] * b.m[k, column];
                    }
                }
            }
            return new Matrix3d(product);
        }

        internal Point3d Transform(Point3d p)
        {
            return new Point3d(
                m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3],
                m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3],
                m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]);
        }
    }
}

namespace Autodesk.Gis.Map
{
    using Autodesk.Gis.Map.Project;

    public class MapApplication
    {
        public ProjectModel ActiveProject { get; set; }
    }

    public static class HostMapApplicationServices
    {
        private static readonly MapApplication application = new MapApplication();

        public static MapApplication Application
        {
            get { return application; }
        }
    }
}

namespace Autodesk.Gis.Map.Project
{
    public class ProjectModel
    {
        public ProjectModel(string projection)
        {
            Projection = projection;
        }

        public string Projection { get; private set; }
    }
}

namespace Autodesk.Gis.Map.UI
{
    public class ProgressIndicator
    {
        public bool ShowCancel { get; set; }

        /// <summary>
        /// Only prints the title and message to the console; the step count and ShowCancel are
        /// ignored, unlike the host's progress indicator, which shows a progress display.
        /// </summary>
        public void Start(string title, string message, int steps)
        {
            Console.WriteLine(title + ": " + message);
        }

        /// <summary>
        /// Does nothing in this stub, since Start opened no display to close.
        /// </summary>
        public void End()
        {
        }
    }
}
