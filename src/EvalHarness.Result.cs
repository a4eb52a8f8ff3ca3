using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    internal static partial class EvalHarness
    {
        /// <summary>Results of one full battery run.</summary>
        internal sealed class Result
        {
            public int Pass;
            public int Fail;
            public int Skip;
            public List<string> Lines = new List<string>();
        }

        /// <summary>Vertical (Y) extent of the room boundary: highest
        /// boundary point minus lowest.</summary>
        internal static double BoundaryYSpan(LayoutRoom rm)
        {
            // Throws on an empty boundary, since Max and Min have no elements to compare.
            return Enumerable.Max(rm.Boundary, q => q.Y)
                 - Enumerable.Min(rm.Boundary, q => q.Y);
        }

        /// <summary>Whether a value lies within 0.6 of a multiple of 500
        /// (the nearest 0.5 m).</summary>
        internal static bool IsOnHalfMetreGrid(double v)
        {
            // Tolerance 0.6 absorbs floating-point drift in drawing units, so 1000.4 passes
            // (nearest multiple 1000) while 1000.7 fails; exact halves round to even.
            return Math.Abs(v - Math.Round(v / 500.0) * 500.0) < 0.6;
        }

        /// <summary>How many stored rooms with a real boundary have their
        /// centroid X beyond 139 m.</summary>
        internal static int CountRoomsBeyond139m()
        {
            // Rooms with fewer than three points are skipped so Centroid is only asked for a
            // polygon; 139000.0 is 139 m in drawing units.
            return Txn.Run((tr, db) => RoomStore.LoadAll(tr, db)
                .Where(x => x.Boundary.Count >= 3
                         && RoomGeometry.Centroid(x.Boundary).X > 139000.0).Count());
        }

        /// <summary>Stored rooms whose centroid X lies in (159,163) m.</summary>
        internal static int CountRoomsIn159To163mBand()
        {
            // Both bounds are strict, so a centroid exactly at 159 m or 163 m is not counted.
            return Txn.Run((tr, db) => RoomStore.LoadAll(tr, db)
                .Where(x => x.Boundary.Count >= 3
                         && RoomGeometry.Centroid(x.Boundary).X > 159000.0
                         && RoomGeometry.Centroid(x.Boundary).X < 163000.0).Count());
        }

        /// <summary>Whether any wall master carries the given id.</summary>
        internal static bool HasWallMaster(Guid id)
        {
            return Txn.Run((tr, db) => WallBuilder.EnumerateMasters(tr, db)
                .Any(w => w.Id == id));
        }
    }
}
