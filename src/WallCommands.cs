/*
 * Registers the AutoCAD wall commands. CCWALL collects centerline points and shows each segment as
 * a transient preview line. It then either writes the wall into the floor file that
 * ProjectEdit.HitTest reports under the first point, or creates it in the current drawing while
 * the wall reactor is suspended, followed by a heal and a reactor start. CCWALLINFO reads the
 * marker on one picked entity and prints its wall or column data. CCWALLEXPLODE strips that data
 * from a selection, also with the reactor suspended. PromptWidth serves the Width keyword of
 * CCWALL.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FentaLix
{
    public class WallCommands
    {
        // CCWALL — draw a wall by picking its centerline points.
        // Width/Interior/Exterior are sticky; "Width" offers the preset widths and a
        // typed value; "Hatch" toggles the section fill.
        [CommandMethod("CCWALL")]
        public void CcWall()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            var tm = TransientManager.CurrentTransientManager;
            var vp = new IntegerCollection();
            var preview = new List<Line>();
            var pts = new List<Point3d>();
            // sticky prompt options
            double width = Config.WallWidthPresets.Length > 0 ? Config.WallWidthPresets[0] : Config.DefaultWallWidth;
            string role = "EXT-WALLS";
            bool fill = false;
            try
            {
                // switchable options (Width / Interior / Exterior) only before the 1st point
                PromptPointResult ppr;
                // The first-point prompt is rebuilt on every pass so that a keyword's new width,
                // role or hatch value shows up in the next prompt text. Any status other than
                // Keyword leaves the loop.
                while (true)
                {
                    PromptPointOptions pso = new PromptPointOptions(
                        "\nWall start point or [Width/Exterior/Interior/Hatch] " +
                        $"(w={width:0.#}, {role}, hatch={(fill ? "on" : "off")}): ");
                    pso.Keywords.Add("Width");
                    pso.Keywords.Add("Exterior");
                    pso.Keywords.Add("Interior");
                    pso.Keywords.Add("Hatch");
                    ppr = ed.GetPoint(pso);
                    if (ppr.Status != PromptStatus.Keyword)
                        break;
                    switch (ppr.StringResult)
                    {
                        case "Width": width = PromptWidth(ed, width); break;
                        case "Exterior":
                            role = "EXT-WALLS";
                            // Exterior only bumps the width when it is exactly 150 (within 1e-6),
                            // so a custom width such as 180 is kept. Interior mirrors this by
                            // turning 200 into 150.
                            if (Math.Abs(width - 150.0) < 1e-6)
                                width = 200.0;
                            break;
                        case "Interior":
                            role = "INT-WALLS";
                            if (Math.Abs(width - 200.0) < 1e-6)
                                width = 150.0;
                            break;
                        case "Hatch": fill = !fill; break;
                    }
                }
                // Esc or any other non-OK status ends the command without drawing anything. The
                // outer finally still clears the previews.
                if (ppr.Status != PromptStatus.OK)
                    return;
                pts.Add(ppr.Value);
                while (true)
                {
                    // UseBasePoint rubber-bands the cursor from the last accepted point. AllowNone
                    // lets a bare Enter come back as PromptStatus.None.
                    PromptPointOptions opt = new PromptPointOptions(
                        "\nNext point or [Undo] (Enter to finish): ")
                    {
                        AllowNone = true,
                        UseBasePoint = true,
                        BasePoint = pts[pts.Count - 1]
                    };
                    opt.Keywords.Add("Undo");
                    PromptPointResult pr = ed.GetPoint(opt);
                    if (pr.Status == PromptStatus.Keyword)
                    {
                        if (pr.StringResult == "Undo")
                        {
                            // Undo never removes the start point. Each preview segment was added
                            // together with the point it ends at, so popping one of each keeps
                            // them paired. For example, points [A,B,C] with previews AB and BC
                            // become [A,B] with only AB.
                            if (pts.Count > 1)
                            {
                                pts.RemoveAt(pts.Count - 1);
                                PopPreview();
                            }
                            else ed.WriteMessage("\nNothing to undo.");
                        }
                        continue;
                    }
                    // Enter finishes the point list. Any other status, such as cancel, abandons
                    // the whole command.
                    if (pr.Status == PromptStatus.None)
                        break;
                    if (pr.Status != PromptStatus.OK)
                        return;
                    pts.Add(pr.Value);
                    AddPreview(pts[pts.Count - 2], pts[pts.Count - 1]);
                }
                // This check is reached with one point when Enter is pressed right after the start
                // point.
                if (pts.Count < 2)
                {
                    ed.WriteMessage("\nNeed at least two points; no wall drawn.");
                    return;
                }
                // if the wall starts on a project xref, write it into that file
                ProjectEdit.FloorHit filehit = null;
                // Only the first point is hit-tested. The whole wall goes to the file that point
                // lands on.
                Txn.Run<ProjectEdit.FloorHit>((tr, db) => filehit = ProjectEdit.HitTest(tr, db, pts[0]));
                if (filehit != null)
                {
                    // Points are shifted into the floor file's coordinates by subtracting the
                    // hit's Offset. For example, a pick at (5000,3000) with offset (1000,0) is
                    // stored as (4000,3000).
                    var filePts = new List<Point3d>(pts.Count);
                    foreach (Point3d wp in pts)
                        filePts.Add(wp - filehit.Offset);
                    Guid fid = Guid.Empty;
                    // The create, heal and room-refresh steps all run against the floor file's
                    // database inside the EditFloor callback. A message is printed only when
                    // EditFloor returns true, and the command returns either way, so nothing is
                    // drawn in the current drawing.
                    if (ProjectEdit.EditFloor(filehit.AbsPath, (t, fd) =>
                        {
                            fid = WallBuilder.CreateAxis(t, fd, filePts, width, role, fill: fill);
                            WallHealer.HealAll(t, fd);
                            RoomBuilder.RefreshDb(t, fd);
                        }))
                    {
                        ed.WriteMessage($"\nWall {fid:N} drawn into {filehit.File} ({role}, w {width:0.#}) — " +
                            $"the xref reloads automatically (CCWATCH).");
                    }
                    return;
                }
                Guid id = Guid.Empty;
                // The reactor is resumed in finally, even if the transaction throws. Heal and
                // Start run only after a successful creation.
                WallReactor.Suspend();
                try
                {
                    Txn.Run<Guid>((tr, db) => id = WallBuilder.CreateAxis(tr, db, pts, width, role, fill: fill));
                }
                finally
                {
                    WallReactor.Resume();
                }
                WallHealer.Heal();
                WallReactor.Start();
                ed.WriteMessage($"\nWall {id:N} drawn: {pts.Count} points, width {width:0.#}, {role}" +
                    (fill ? " +hatch" : string.Empty) + ".");
            }
            finally
            {
                // Runs on every exit path, including the early returns and exceptions. It removes
                // every transient line still on screen.
                EraseAllPreview();
            }

            // local functions
            void AddPreview(Point3d a, Point3d b)
            {
                // Each segment is a green line registered as a short-term transient. The same vp
                // collection is passed back when erasing it.
                var line = new Line(a, b) { ColorIndex = 3 };
                tm.AddTransient(line, TransientDrawingMode.DirectShortTerm, 128, vp);
                preview.Add(line);
            }
            void PopPreview()
            {
                // The empty check keeps PopPreview harmless if the lists ever get out of step.
                if (preview.Count == 0)
                    return;
                var line = preview[preview.Count - 1];
                preview.RemoveAt(preview.Count - 1);
                tm.EraseTransient(line, vp);
                line.Dispose();
            }
            void EraseAllPreview()
            {
                foreach (var line in preview)
                {
                    tm.EraseTransient(line, vp);
                    line.Dispose();
                }
                preview.Clear();
            }
        }

        // CCWALLHEAL — re-run the auto-heal (junction cleanup) on all walls.
        [CommandMethod("CCWALLHEAL")]
        public void CcWallHeal()
        {
            // Heals all walls through WallHealer.Heal without asking for a selection.
            WallHealer.Heal();
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nWalls re-healed.");
        }

        // CCWALLINFO — debug: read a wall/column's metadata (no dialog).
        [CommandMethod("CCWALLINFO")]
        public void CcWallInfo()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\nSelect a wall centerline or column: ");
            peo.SetRejectMessage("\nMust be an entity.");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
                return;
            Txn.Run((tr, db) =>
            {
                // The entity is opened read-only. The marker string picks which data reader to
                // use, and an unknown or absent marker falls through to default.
                Entity ent = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                string marker = WallXData.Marker(ent);
                switch (marker)
                {
                    case "AXIS":
                        // The wall's id, role, width, hatch flag and centerline points are read
                        // from the entity and printed. Coordinates are shown with up to three
                        // decimals, and only X and Y are printed.
                        WallXData.ReadAxis(ent, out Guid wid, out string role, out double width, out bool fill);
                        var pts = WallXData.ReadCenterline(ent);
                        ed.WriteMessage($"\nWall id   : {wid:N}");
                        ed.WriteMessage($"\n  role    : {role}");
                        ed.WriteMessage($"\n  width   : {width:0.###}");
                        ed.WriteMessage($"\n  hatch   : {(fill ? "yes" : "no")}");
                        ed.WriteMessage($"\n  centerline ({pts.Count} pts):");
                        foreach (Point3d p in pts)
                            ed.WriteMessage($"\n    ({p.X:0.###}, {p.Y:0.###})");
                        break;
                    case "COL":
                        WallXData.ReadCol(ent, out Guid cid, out string shape, out double w, out double d, out bool pc);
                        ed.WriteMessage($"\nColumn id : {cid:N}");
                        ed.WriteMessage($"\n  shape   : {shape}");
                        // A round column prints w as its diameter and leaves d unused.
                        ed.WriteMessage(shape == "Round"
                            ? $"\n  diameter: {w:0.###}"
                            : $"\n  size    : {w:0.###} × {d:0.###}");
                        ed.WriteMessage($"\n  poché   : {(pc ? "yes" : "no")}");
                        break;
                    case "FACE":
                        // Face entities have no wall data to print, so the user is directed to
                        // pick the centerline instead.
                        ed.WriteMessage("\nThis is a derived wall face. Select the wall's centerline (dash-dot axis) for its data.");
                        break;
                    default:
                        ed.WriteMessage("\nNot a Drariza wall or column.");
                        break;
                }
            });
        }

        // CCWALLEXPLODE — convert selected wall geometry to plain entities (strip the
        // Drariza data).
        [CommandMethod("CCWALLEXPLODE")]
        public void CcWallExplode()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions pso = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect wall/column geometry to convert to plain entities: "
            };
            PromptSelectionResult psr = ed.GetSelection(pso);
            if (psr.Status != PromptStatus.OK)
                return;
            int stripped = 0;
            // The reactor is suspended so that stripping data inside the transaction runs without
            // it. It is resumed in finally.
            WallReactor.Suspend();
            try
            {
                Txn.Run((tr, db) =>
                {
                    foreach (SelectedObject item in psr.Value)
                    {
                        if (item == null)
                            continue;
                        // the wall layers stay locked, so the faces are opened through the lock
                        var ent = tr.GetObject(item.ObjectId, OpenMode.ForWrite, false, true) as Entity;
                        if (ent != null && WallXData.IsOurs(ent))
                        {
                            WallXData.Strip(ent);
                            stripped++;
                        }
                    }
                });
            }
            finally
            {
                WallReactor.Resume();
            }
            // The count covers only entities that were actually stripped, so a selection with none
            // of ours prints the second message.
            ed.WriteMessage(stripped > 0
                ? $"\nConverted {stripped} entity(ies) to plain geometry (Drariza data removed)."
                : "\nNo Drariza geometry in the selection.");
        }

        // prompt for a wall width; offers the preset widths as keywords (P<width>) plus a
        // typed value; Enter/Esc keeps the current width.
        private static double PromptWidth(Editor ed, double current)
        {
            // Zero and negative values are rejected by the prompt, so a typed width is always
            // positive.
            PromptDoubleOptions pdo = new PromptDoubleOptions($"\nWall width <{current:0.#}>: ")
            {
                DefaultValue = current,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // Each preset becomes a keyword made from "P" plus its integer part, so 150.0 becomes
            // "P150".
            foreach (double p in Config.WallWidthPresets)
                pdo.Keywords.Add("P" + ((int)p).ToString());
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status == PromptStatus.Keyword)
            {
                double v;
                // The chosen keyword is turned back into a number by trimming the leading P. For
                // example, "P200" returns 200. If parsing fails, the status checks below run
                // instead.
                if (double.TryParse(pdr.StringResult.TrimStart('P'), out v))
                    return v;
            }
            // A keyword that fails to parse, or any non-OK status, leaves the current width
            // unchanged.
            if (pdr.Status != PromptStatus.OK)
                return current;
            return pdr.Value;
        }
    }
}
