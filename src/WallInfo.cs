using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>One wall keyed by handle (human-facing) + PropertyData
    /// UUID (machine-stable, survives handle drift). Centerline polyline + thickness.</summary>
    public sealed class WallInfo
    {
        public string Handle = "";
        public Guid Id;
        public List<Point3d> Centerline = new List<Point3d>();
        public double Width;                 // total wall thickness
        public string Role = "";             // external | internal | partition (from the note)
        public double Length
        {
            get
            {
                double s = 0;
                // Sums the segment lengths along the centerline. Fewer than two points give 0.
                for (int i = 0; i + 1 < Centerline.Count; i++) s += Centerline[i].DistanceTo(Centerline[i + 1]);
                return s;
            }
        }
    }
}
