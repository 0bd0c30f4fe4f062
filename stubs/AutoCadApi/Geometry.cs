// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry): not AutoCAD. Only what src/ calls.
namespace Autodesk.AutoCAD.Geometry;

public readonly record struct Point3d(double X, double Y, double Z)
{
    public static Point3d Origin => default;
}

public readonly record struct Scale3d(double X, double Y, double Z);
