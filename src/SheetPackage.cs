/*
 * Plain data holders for a drawing sheet package: print options with title-block text, one
 * placement record per plan with its source extents, and a container that gathers the project, the
 * source drawing's location, the plans, and the opening, stair and room records.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    public sealed class SheetOptions
    {
        /// <summary>Drawing scale denominator.</summary>
        public double Scale;                 // e.g. 100 → 1:100
        /// <summary>
        /// Text fields start as empty strings rather than null.
        /// </summary>
        public string FileName = "";
        public string Paper = "A1";
        public string Project = "";
        public string Client = "";
        public string DrawnBy = "";
    }

    public sealed class SheetPlan
    {
        public string Name = "";
        public string AbsPath = "";
        public Point3d Insert;               // insertion point on the sheet
        public Point3d ExtMin;               // source drawing extents
        public Point3d ExtMax;
        public bool HasContent;
    }

    public sealed class SheetData
    {
        public string Project = "";
        public string HostStem = "";         // source drawing file stem
        public string Folder = "";           // source drawing folder
        /// <summary>
        /// Every list starts empty, so callers can add items without creating it first.
        /// </summary>
        public List<SheetPlan> Plans = new List<SheetPlan>();
        public List<OpeningRecord> Openings = new List<OpeningRecord>();
        public List<StairRecord> Stairs = new List<StairRecord>();
        public List<RoomRecord> Rooms = new List<RoomRecord>();
    }
}
