using System;
using Autodesk.AutoCAD.Geometry;

using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace OrthoViewSample
{

    public partial class Program
    {
        // The paper space limits of the current layout bound the view, so the scale is the one
        // that fits both its width and its height between them.
        private static double CalculateViewScale(double width, double height)
        {
            var limMin = (Point2d)app.GetSystemVariable("LIMMIN");
            var limMax = (Point2d)app.GetSystemVariable("LIMMAX");
            return Math.Min((limMax.X - limMin.X) / width, (limMax.Y - limMin.Y) / height);
        }
    }
}
