/*
 * Holds the contracts for drawable object types and ingest rules, plus seven window subtypes that
 * each report the family "window" with their own key and display label. Each window Draw is a
 * short run of Sym calls that passes the caller's parameters, transaction and block table record
 * straight through. The subtypes differ only in which parts they add (face lines, glazing, jambs,
 * leaves, or extra lines and outlines sized from the opening width and wall width), so a new
 * subtype is one more class of this shape.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
// ═══════════════════════════════════════════════════════════════════════════
//  Window subtypes.
//  Subtype draws read the wall geometry from ObjectParams and draw the plan
//  symbol through the Sym helpers.
// ═══════════════════════════════════════════════════════════════════════════

namespace FentaLix
{
    /// <summary>
    /// Family groups related types (every type shown here reports "window"), and Key tells subtypes
    /// apart within a family; Display is the label text. Draw receives the caller's open
    /// transaction and the block table record it should draw into.
    /// </summary>
    public interface IObjectType
    {
        string Family { get; }
        string Key { get; }
        string Display { get; }
        void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms);
    }

    /// <summary>
    /// Extends the drawable contract with placement data: a role, a footprint, a PlacementHint, a
    /// preset flag and a furniture layer name.
    /// </summary>
    public interface IComponentType : IObjectType
    {
        string Role { get; }
        Footprint Footprint { get; }
        PlacementHint Hint { get; }
        bool IsPreset { get; }
        string FurnitureLayer { get; }
    }

    public interface IIngestRule
    {
        string Name { get; }
        void Run(ClassifyContext ctx);
    }

    public sealed class ProceduralWindowFixed : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "fixed"; } }
        public string Display { get { return "Fixed"; } }

        // Wall face lines, glazing line and jambs.
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Faces(p, tr, ms);
            Sym.Glazing(p, tr, ms);
            Sym.Jambs(p, tr, ms);
        }
    }

    public sealed class ProceduralWindowSliding : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "sliding"; } }
        public string Display { get { return "Sliding"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Faces(p, tr, ms);
            Sym.Jambs(p, tr, ms);
            // The sash offset scales with wall thickness, so a 200 wall gives f = 24. The first
            // run goes from -Half to +5% of the width at -f, and the second goes from -5% of the
            // width to Half at +f. For a 1000 wide opening the two runs therefore overlap between
            // -50 and +50.
            double f = p.WallWidth * 0.12;
            Sym.Line(p, tr, ms, p.At(-p.Half, -f), p.At(p.Width * 0.05, -f));
            Sym.Line(p, tr, ms, p.At(-p.Width * 0.05, f), p.At(p.Half, f));
        }
    }

    public sealed class ProceduralWindowCasement : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "casement"; } }
        public string Display { get { return "Casement"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Faces(p, tr, ms);
            Sym.Glazing(p, tr, ms);
            Sym.Jambs(p, tr, ms);
            // Makes one Sym.Leaf call with the full opening width, from p.Hinge toward p.FreeJamb.
            Sym.Leaf(p, tr, ms, p.Hinge, p.FreeJamb, p.Width);
        }
    }

    public sealed class ProceduralWindowDoubleCasement : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "double-casement"; } }
        public string Display { get { return "Double casement"; } }

        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Faces(p, tr, ms);
            Sym.Glazing(p, tr, ms);
            Sym.Jambs(p, tr, ms);
            // Draws two leaves, one from each jamb to the centre, each at half the width; a 1200
            // opening gives each leaf 600.
            double half = p.Width / 2.0;
            Sym.Leaf(p, tr, ms, p.JambA, p.Center, half);
            Sym.Leaf(p, tr, ms, p.JambB, p.Center, half);
        }
    }

    public sealed class ProceduralWindowBay : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "bay"; } }
        public string Display { get { return "Bay"; } }

        // Outward trapezoid from the wall face plus a second, inset trapezoid;
        // the projection is at least one wall width deep.
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Jambs(p, tr, ms);
            // Width 1000 on a 200 wall gives proj = max(300, 200) = 300, an inset of 200 and a
            // bias of 40. The outer outline runs from zA to zA + 300 and narrows by 200 at each
            // end, and the second copy sits 40 lower. A 500 opening gets proj = 200 from the
            // wall-width floor. No face or glazing lines are drawn here.
            double proj = Math.Max(p.Width * 0.3, p.WallWidth);
            double bayInset = p.Width * 0.2;
            double zA = p.HalfWall, zB = p.HalfWall + proj;
            double bias = p.WallWidth / 5.0;
            Sym.Poly(p, tr, ms,
                   (-p.Half, zA), (-p.Half + bayInset, zB),
                   (p.Half - bayInset, zB), (p.Half, zA));
            Sym.Poly(p, tr, ms,
                   (-p.Half, zA - bias), (-p.Half + bayInset, zB - bias),
                   (p.Half - bayInset, zB - bias), (p.Half, zA - bias));
        }
    }
    public sealed class ProceduralWindowPocket : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "pocket"; } }
        public string Display { get { return "Pocket / slot"; } }

        // Wall face lines and jambs plus a single line along the wall axis.
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Faces(p, tr, ms);
            Sym.Jambs(p, tr, ms);
            Sym.Line(p, tr, ms, p.At(-p.Half, 0), p.At(p.Half, 0));
        }
    }

    public sealed class ProceduralWindowOpening : IObjectType
    {
        public string Family { get { return "window"; } }
        public string Key { get { return "opening"; } }
        public string Display { get { return "Opening (hole only)"; } }

        // Jamb lines only.
        public void Draw(ObjectParams p, Transaction tr, BlockTableRecord ms)
        {
            Sym.Jambs(p, tr, ms);
        }
    }
}
