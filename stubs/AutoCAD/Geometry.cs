// Stand-in for AutoCAD: the Autodesk.AutoCAD.Geometry types that PointTools calls.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d point)
        {
            return Math.Sqrt(Math.Pow(X - point.X, 2) + Math.Pow(Y - point.Y, 2) + Math.Pow(Z - point.Z, 2));
        }
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public double GetDistanceTo(Point2d point)
        {
            return Math.Sqrt(Math.Pow(X - point.X, 2) + Math.Pow(Y - point.Y, 2));
        }
    }

    // Only the type of BlockReference.BlockTransform: the stand-in's attributes have no geometry to move.
    public struct Matrix3d
    {
    }
}
