/*
 * Marks every pending candidate that duplicates something the drawing already has built as
 * rejected, so adopting the same drawing again draws nothing twice. Run loads the built walls,
 * openings, rooms, components and columns once. It scales each candidate's points by the
 * calibration factor and tests the candidate, by its kind, against the matching list. A match sets
 * the status to Rejected and adds a note naming the match. When anything matched, a summary note
 * goes on the model. Samples supplies the points that the wall test checks along a candidate's
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FentaLix
{
    /// <summary>
    /// Re-adopting a drawing must not draw the same truth twice: every pending candidate that
    /// matches an object the drawing already has built (a wall master along its centerline, an
    /// opening at its spot, a room holding it under its name, a column or furniture piece there)
    /// is marked rejected and noted, so review and build leave it out.
    /// </summary>
    internal static class AdoptDedupe
    {
        public static void Run(Transaction tr, Database db, CandidateModel m)
        {
            if (m == null) return;
            // With no calibration, or a factor of 1e-12 or less, the factor falls back to 1.0 and
            // candidate coordinates are compared unscaled.
            double f = m.Cal != null && m.Cal.Factor > 1e-12 ? m.Cal.Factor : 1.0;
            Point3d S(Point3d p) => new Point3d(p.X * f, p.Y * f, 0);   // as the build scales

            var masters = WallBuilder.EnumerateMasters(tr, db);
            var openings = OpeningStore.LoadAll(tr, db);
            var rooms = RoomStore.LoadAll(tr, db);
            var comps = ComponentStore.LoadAll(tr, db);
            var columns = ColumnCommands.Columns(tr, db);

            // Taken as a list so that pending.Count in the summary is the number of candidates
            // tested.
            var pending = m.Items.Where(c => c.Status == CandidateStatus.Pending).ToList();
            int matched = 0;
            foreach (var c in pending)
            {
                string what = null;
                switch (c.Kind)
                {
                    case CandidateKind.Wall:
                    {
                        // Tolerances for an example width of 230: the master's width must be
                        // within max(20, 23) = 23, and each sample within max(50, 115) = 115 of
                        // its centerline.
                        var path = c.Path.Select(S).ToList();
                        double w = c.Width * f;
                        // every point along the candidate lies on one master of its width
                        var hit = path.Count >= 2 ? masters.FirstOrDefault(ms =>
                            Math.Abs(ms.Width - w) <= Math.Max(20.0, w * 0.1) &&
                            Samples(path).All(p => { WallBuilder.ClosestAlong(ms.Centerline, p, out _, out double d);
                                                     return d <= Math.Max(50.0, w / 2); })) : null;
                        // The first eight characters of the master's id name it in the note.
                        if (hit != null) what = "wall " + hit.Id.ToString().Substring(0, 8);
                        break;
                    }
                    case CandidateKind.Opening:
                    {
                        var at = S(c.Center);
                        // An opening with no family is compared as a door.
                        string fam = c.Family.Length > 0 ? c.Family : "door";
                        // The stored opening is placed by its distance along its host master's
                        // centerline; a host missing from the masters means no match. The
                        // tolerance is max(half width, 150), so a 900 wide opening matches within
                        // 450.
                        var hit = openings.FirstOrDefault(o =>
                        {
                            if (!string.Equals(o.Family, fam, StringComparison.OrdinalIgnoreCase)) return false;
                            var host = masters.FirstOrDefault(ms => ms.Id == o.HostId);
                            return host != null && WallBuilder.PointAtDist(host.Centerline, o.PosDist, out var p, out _)
                                   && p.DistanceTo(at) <= Math.Max(o.Width / 2, 150.0);
                        });
                        if (hit != null) what = fam + " " + hit.Id.ToString().Substring(0, 8);
                        break;
                    }
                    case CandidateKind.Room:
                    {
                        var at = S(c.AnchorPoint());
                        // Needs a boundary of at least three points holding the anchor, and names
                        // equal after trimming, ignoring case; a null stored name counts as empty.
                        var hit = rooms.FirstOrDefault(r => r.Boundary.Count >= 3 && RoomGeometry.Contains(r.Boundary, at)
                            && string.Equals((r.Name ?? "").Trim(), c.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (hit != null) what = "room '" + hit.Name + "'";
                        break;
                    }
                    case CandidateKind.Column:
                    {
                        var at = S(c.Center);
                        // Half the larger side, at least 50: a 300 by 400 column at factor 1
                        // reaches 200.
                        double reach = Math.Max(Math.Max(c.SizeA, c.SizeB) * f / 2, 50.0);
                        if (columns.Any(col => col.Center.DistanceTo(at) <= reach)) what = "a column";
                        break;
                    }
                    default:
                    {
                        // A role with no preset type never matches; otherwise a component of that
                        // family within 300 counts.
                        var type = PresetRouting.Resolve(c.Role);
                        var at = S(c.Center);
                        var hit = type == null ? null : comps.FirstOrDefault(o =>
                            string.Equals(o.Family, type.Family, StringComparison.OrdinalIgnoreCase) &&
                            o.Position.DistanceTo(at) <= 300.0);
                        if (hit != null) what = hit.Family;
                        break;
                    }
                }
                if (what == null) continue;
                c.Status = CandidateStatus.Rejected;
                // Concatenating a null note gives the bare suffix, and TrimStart drops the leading
                // " · ", so an empty note becomes "already built (a column) — left out".
                c.Note = (c.Note + " · already built (" + what + ") — left out").TrimStart(' ', '·');
                matched++;
            }
            if (matched > 0)
                m.Notes.Add($"{matched} of {pending.Count} candidate(s) match what this drawing already has built — " +
                            "marked rejected, so re-adopting is idempotent (nothing is drawn twice)");
        }

        // The candidate's ends, its vertices and the middle of each run.
        static IEnumerable<Point3d> Samples(List<Point3d> path)
        {
            // For the points p0, p1, p2 this yields p0, mid(p0,p1), p1, mid(p1,p2), p2.
            for (int i = 0; i < path.Count; i++)
            {
                yield return path[i];
                if (i + 1 < path.Count)
                    yield return new Point3d((path[i].X + path[i + 1].X) / 2, (path[i].Y + path[i + 1].Y) / 2, 0);
            }
        }
    }
}
