using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Acgi = Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>One classified source shape. Plain data — copied out of native entities during the
    /// read phase so classification never keeps the database open.</summary>
    public sealed class SourceShape
    {
        public string Id = "";       // owning entity handle (string) or trace synthetic id
        public string Kind = "";     // line | polyline | circle | arc | text | dimension | block | hatch | other
        public string Layer = "";
        public List<Point3d> Pts = new List<Point3d>();
        public bool Closed;
        public Point3d Center;
        public double Radius;
        public double SweepDeg;
        public string Text = "";
        public double Rotation;
        public bool Filled;          // hatch pattern SOLID
        public double Measurement;   // dimension value in file units
        public Point3d Anchor;       // representative point

        /// <summary>Extract plain data from a native entity. Returns null for marked
        /// or empty entities. Never mutates.</summary>
        public static SourceShape From(Transaction tr, Entity ent)
        {
            if (ent == null) return null;
            try
            {
                // Our own previous materialization — CCINGESTEXPLODE applied to BUILD output must not
                // be re-read as source (that's how a re-ingest would compound seed detritus).
                if (WallXData.Marker(ent) != null) return null;
                var s = new SourceShape { Id = ent.Handle.ToString(), Layer = ent.Layer ?? "" };
                switch (ent)
                {
                    case Line ln:
                        s.Kind = "line";
                        s.Pts.Add(ln.StartPoint); s.Pts.Add(ln.EndPoint);
                        break;
                    case Polyline pl:
                        s.Kind = "polyline";
                        for (int i = 0; i < pl.NumberOfVertices; i++) s.Pts.Add(pl.GetPoint3dAt(i));
                        // A polyline of four or more vertices whose last point repeats the first
                        // within 1e-6 counts as closed even without the Closed flag; three points
                        // cannot make a drawn-shut shape with a real interior.
                        s.Closed = pl.Closed || (s.Pts.Count >= 4 && s.Pts[0].DistanceTo(s.Pts[s.Pts.Count - 1]) < 1e-6);
                        break;
                    case Circle ci:
                        s.Kind = "circle"; s.Center = ci.Center; s.Radius = ci.Radius;
                        break;
                    case Arc ar:
                        s.Kind = "arc"; s.Center = ar.Center; s.Radius = ar.Radius;
                        // TotalAngle is in radians; a quarter-circle door swing gives π/2 × 180/π
                        // = 90.
                        s.SweepDeg = ar.TotalAngle * 180.0 / Math.PI;
                        s.Pts.Add(ar.StartPoint); s.Pts.Add(ar.EndPoint);
                        break;
                    case DBText t:
                        s.Kind = "text"; s.Text = t.TextString ?? "";
                        s.Pts.Add(t.Position);
                        break;
                    case MText mt:
                        s.Kind = "text"; s.Text = mt.Text ?? "";
                        s.Pts.Add(mt.Location);
                        break;
                    case BlockReference br:
                        s.Kind = "block"; s.Rotation = br.Rotation; s.Pts.Add(br.Position);
                        try
                        {
                            // Dynamic block instances may point at an anonymous record; the
                            // dynamic record carries the name users and matching rules expect, so
                            // it wins when set.
                            ObjectId btrId = br.DynamicBlockTableRecord.IsNull ? br.BlockTableRecord : br.DynamicBlockTableRecord;
                            s.Text = ((BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead)).Name;
                        }
                        catch { s.Text = ""; }
                        break;
                    case Dimension dm:
                        s.Kind = "dimension"; s.Text = dm.DimensionText ?? "";
                        // Measurement can throw on some dimension states; the reading stays 0 and
                        // the shape is still kept.
                        try { s.Measurement = dm.Measurement; } catch { }
                        if (dm is RotatedDimension rd) { s.Pts.Add(rd.XLine1Point); s.Pts.Add(rd.XLine2Point); }
                        else if (dm is AlignedDimension ad) { s.Pts.Add(ad.XLine1Point); s.Pts.Add(ad.XLine2Point); }
                        break;
                    case Hatch h:
                        s.Kind = "hatch"; s.Filled = string.Equals(h.PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
                        break;
                    default:
                        s.Kind = "other";
                        break;
                }
                // Anchor picks the first point, then the circle or arc center, then the midpoint
                // of the extents; extents can throw (for example on empty geometry), leaving the
                // anchor at the origin.
                if (s.Pts.Count > 0) s.Anchor = s.Pts[0];
                else if (s.Kind == "circle" || s.Kind == "arc") s.Anchor = s.Center;
                else
                {
                    // Z is forced to 0 so the anchor stays in the plan plane whatever the extents'
                    // elevation.
                    try { var ex = ent.GeometricExtents; s.Anchor = new Point3d((ex.MinPoint.X + ex.MaxPoint.X) / 2, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2, 0); }
                    catch { }
                }
                return s;
            }
            catch { return null; }
        }
    }

    public sealed class Candidate
    {
        public int Seq;                    // stable numbering within the session (W1, O2…)
        public CandidateKind Kind;
        public double Confidence;          // 0..1
        public CandidateStatus Status;
        public List<string> SourceIds = new List<string>();
        /// <summary>
        /// The label is the kind's first letter plus the sequence number, e.g. Wall with Seq 3
        /// gives "W3". Kinds sharing a first letter would produce colliding labels, and Find would
        /// return only the first match.
        /// </summary>
        public string Label { get { return Kind.ToString().Substring(0, 1) + Seq; } }

        // Geometry payload (file units):
        public List<Point3d> Path = new List<Point3d>();   // wall centerline; room boundary
        public Point3d Center;                             // opening insertion point; column center
        public Point3d AnchorPoint()
        {
            // Walls and rooms anchor on the centroid of their path; every other kind, and a wall
            // or room with an empty path, uses Center.
            if (Path.Count > 0 && (Kind == CandidateKind.Room || Kind == CandidateKind.Wall)) return RoomGeometry.Centroid(Path);
            return Center;
        }
        public double Width;               // wall/opening thickness
        public double SizeA, SizeB;        // column rect / rooted object size
        public bool Round;                 // columns
        public double Rotation;            // object yaw (radians)
        // Provenance of resolution (filled by the read phase):
        public string Family = "";         // window-store family | "tag" | "arc-swing" | "plan-fixtures"
        public string TypeKey = "";        // store: "family/type"; tag: tag name
        public string Name = "";           // room name (tag or text)
        public string RoomType = "";
        public int Hand;                   // opening swing hand: -1 | 0 | +1, 0 = unknown (left untouched)
        public Point3d? SwingHint;         // opening: a point on the swing side (unknown hand → noted)
        public string Role = "";           // wall "centerline" | "exterior" | "interior"
        public string Note = "";           // review note (ambiguities, notes-only items…)

        // Build bookkeeping:
        public Guid BuiltId = Guid.Empty;
        public string BuildError = "";
        public Point3d? HingeHint;               // opening: pivot vertex point (preferred over endpoint guess)

        public string Describe(double mmPerUnit)
        {
            // A missing or zero calibration factor falls back to 1, so sizes print in file units
            // instead of as zero.
            double f = mmPerUnit > 1e-12 ? mmPerUnit : 1.0;
            string body;
            switch (Kind)
            {
                case CandidateKind.Wall:
                    // Length is converted to mm, then to metres: a 4500-unit path at 1 mm per unit
                    // reads "4.5 m".
                    body = $"wall {Width * f:0} mm thick, {WallBuilder.TotalLength(Path) * f / 1000.0:0.0} m long ({Role})";
                    break;
                case CandidateKind.Opening:
                    // The opening position is printed in raw file units, unlike its width.
                    body = $"{(Family.Length > 0 ? Family : "opening")} {Width * f:0} mm wide at " +
                           $"({Center.X:0},{Center.Y:0})";
                    break;
                case CandidateKind.Room:
                    string nm = Name.Length > 0 ? "'" + Name + "'" : "(unnamed)";
                    body = "room " + nm + (RoomType.Length > 0 ? " · " + RoomType : "") +
                           (Path.Count >= 3 ? $", {RoomGeometry.Area(Path) * f * f / 1e6:0.0} m2"
                                            : " (boundary traced at build)");
                    break;
                case CandidateKind.Column:
                    body = Round ? $"round column D{SizeA * f:0} mm at ({Center.X:0},{Center.Y:0})"
                                 : $"column {SizeA * f:0}x{SizeB * f:0} mm at ({Center.X:0},{Center.Y:0})";
                    break;
                default:
                    body = $"furniture '{Role}' at ({Center.X:0},{Center.Y:0})";
                    break;
            }
            string ex = Note.Length > 0 ? " — " + Note : "";
            return $"{Label,-3} {body}  [conf {Confidence:0.00}]{ex} ← {SourceIds.Count} source shape(s)";
        }
    }

    /// <summary>All bookkeeping for one classification session and through review/build.</summary>
    public sealed class CandidateModel
    {
        public Calibration Cal = new Calibration();
        public string SourceDesc = "";     // "modelspace", block name, "external: a.dwg + b.dwg"
        public int DimsRead;               // dimension readings available for CCCALIBRATE cross-checks
        public List<Candidate> Items = new List<Candidate>();
        public List<SourceShape> Unclassified = new List<SourceShape>();   // listed for review, never deleted
        public List<string> Notes = new List<string>();    // session-level notes (schedule findings…)
        private int nextSeq;

        public Candidate Add(CandidateKind kind)
        {
            // Pre-increment makes numbering start at 1 and never reuse a number, even though
            // candidates are only ever appended.
            var c = new Candidate { Seq = ++nextSeq, Kind = kind };
            Items.Add(c);
            return c;
        }

        /// <summary>Adopt an externally built candidate (expansion passes), renumbered into this
        /// session's sequence so W1–W8, O1–O6… listings, OVERLAY, LIST and the build audit see one body.</summary>
        public Candidate Adopt(Candidate c)
        {
            // The incoming Seq is overwritten, so adopted candidates can never collide with labels
            // already in this session.
            c.Seq = ++nextSeq;
            Items.Add(c);
            return c;
        }

        public int CountOf(CandidateStatus st)
        {
            int n = 0;
            foreach (var c in Items) if (c.Status == st) n++;
            return n;
        }

        /// <summary>
        /// Lookup is case-insensitive, so "w3" finds W3; on duplicate labels the earliest added
        /// wins.
        /// </summary>
        public Candidate Find(string label)
        {
            foreach (var c in Items)
                if (string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        public string Listing()
        {
            double f = Cal.Factor;
            var sb = new StringBuilder();
            sb.Append("INGEST CANDIDATES — " + SourceDesc);
            sb.Append("\n  calibration: " + Cal.Describe());
            foreach (string n in Notes) sb.Append("\n  " + n);
            foreach (var c in Items) sb.Append($"\n  [{c.Status,-8}] {c.Describe(f)}");
            if (DimsRead > 0)
                sb.Append($"\n  {DimsRead} dimension(s) read (calibration hints — see CCCALIBRATE)");
            if (Unclassified.Count > 0)
            {
                sb.Append($"\n  {Unclassified.Count} entities unclassified — review (never deleted):");
                int shown = 0;
                foreach (var u in Unclassified)
                {
                    // At most eight unclassified entities are printed; the remainder are
                    // summarised as a count on the next line.
                    if (shown == 8) break;
                    sb.Append($"\n    {u.Kind} '{u.Id}' on layer {u.Layer} near ({u.Anchor.X:0},{u.Anchor.Y:0})");
                    shown++;
                }
                if (Unclassified.Count > 8) sb.Append($"\n    … and {Unclassified.Count - 8} more");
            }
            sb.Append($"\n  {CountOf(CandidateStatus.Accepted)} accepted · {CountOf(CandidateStatus.Pending)} " +
                      $"pending · {CountOf(CandidateStatus.Rejected)} rejected — CCINGESTREVIEW to " +
                      "accept/reject/fix, CCINGESTBUILD to materialize, CCINGESTCANCEL to discard");
            return sb.ToString();
        }
    }

    /// <summary>Session-scoped holder for the current classification: no database
    /// marks, no on-disk cache. Survives across commands within the drawing session.</summary>
    public static class IngestSession
    {
        /// <summary>
        /// One model per session; replacing it discards the previous classification and its review
        /// state.
        /// </summary>
        public static CandidateModel Current;

        public static void Clear()
        {
            Current = null;
            // The overlay is cleared together with the model so nothing on screen outlives the
            // session it describes.
            IngestOverlay.Clear();   // the overlay shows classification only — gone with the session
        }
    }
}
