/*
 * Builds a fixed set of furniture, fixture, equipment and site symbols and registers each with
 * TypeCatalog as a ProceduralComponent carrying its size, placement hint, layer name and a drawing
 * delegate. RegisterAll is the single entry point: it calls Reg, directly or through Bed, which
 * wraps its arguments into a component. The static draw bodies below only issue pen calls in
 * coordinates centred on the symbol, so they scale with whatever W and D the pen reports. The one
 * piece of shared state is the registered flag.
 */
using System;

namespace FentaLix
{
    /// <summary>
    /// Built-in library of scale drawings (the 'tall things' beyond
    /// walls/doors/windows), registered as ProceduralComponents.
    /// </summary>
    public static class ComponentCatalog
    {
        /// <summary>
        /// Layer names handed to Reg as each symbol's layer; every entry uses one of these four.
        /// </summary>
        public const string Furn = "A-FURN";
        public const string Fixt = "A-FLOR-FIXT";
        public const string Eqpm = "A-EQPM";
        public const string Site = "A-SITE";

        /// <summary>
        /// Set before the first registration, so every later call to RegisterAll returns at once
        /// and nothing is registered twice.
        /// </summary>
        static bool registered;
        public static void RegisterAll()
        {
            if (registered) return;
            registered = true;

            // BEDS — single/double/king
            Bed("bed-single", "Bed — single", 900, 2000, 1);
            Bed("bed-double", "Bed — double", 1500, 2000, 2);
            Bed("bed-king", "Bed — king", 1800, 2000, 2);

            // SEATING / SURFACES
            Reg("sofa", "Sofa (3-seat)", 2100, 900, PlacementHint.AgainstWall, Furn, Sofa);
            Reg("coffee-table", "Coffee table", 1100, 600, PlacementHint.Centered, Furn, p => { p.Outline(); p.InsetRect(70); });
            Reg("dining-table", "Dining table", 1600, 900, PlacementHint.Centered, Furn, p => { p.Outline(); p.InsetRect(90); });
            Reg("conference-table", "Conference table", 3000, 1200, PlacementHint.Centered, Furn, p => { p.Oval(0, 0, p.HW, p.HD); p.Oval(0, 0, p.HW - 120, p.HD - 120); });
            Reg("chair", "Chair", 500, 500, PlacementHint.Free, Furn, Chair);

            // STORAGE
            Reg("wardrobe", "Wardrobe", 1200, 600, PlacementHint.AgainstWall, Furn, Wardrobe);
            Reg("desk", "Desk", 1400, 700, PlacementHint.AgainstWall, Furn, Desk);
            Reg("bedside-table", "Bedside table", 450, 400, PlacementHint.AgainstWall, Furn, p => { p.Outline(); p.InsetRect(60); });
            Reg("console", "Console table", 1200, 350, PlacementHint.AgainstWall, Furn, p => { p.Outline(); p.Line(-p.HW, 0, p.HW, 0); });
            Reg("shoe-rack", "Shoe rack", 900, 300, PlacementHint.AgainstWall, Furn, p => { p.Outline(); p.Line(-p.HW, -p.HD / 3, p.HW, -p.HD / 3); p.Line(-p.HW, p.HD / 3, p.HW, p.HD / 3); });
            Reg("showcase", "Showcase / display unit", 1500, 450, PlacementHint.AgainstWall, Furn, p => { p.Outline(); p.Line(-p.HW / 3, -p.HD, -p.HW / 3, p.HD); p.Line(p.HW / 3, -p.HD, p.HW / 3, p.HD); });
            Reg("mirror", "Mirror", 600, 40, PlacementHint.WallMounted, Furn, p => { p.Outline(); p.Line(-p.HW, -p.HD, p.HW, p.HD); });
            Reg("plant", "Plant", 600, 600, PlacementHint.Free, Furn, Plant);

            // BATH & SANITARY
            Reg("wc", "WC / toilet", 400, 680, PlacementHint.AgainstWall, Fixt, Wc);
            Reg("washbasin", "Washbasin / vanity", 600, 460, PlacementHint.AgainstWall, Fixt, Washbasin);
            Reg("shower", "Shower (corner)", 900, 900, PlacementHint.Corner, Fixt, Shower);
            Reg("bathtub", "Bathtub", 1700, 750, PlacementHint.AgainstWall, Fixt, Bathtub);

            // KITCHEN
            Reg("kitchen-base", "Kitchen base cabinet", 600, 600, PlacementHint.AgainstWall, Furn, p => { p.Outline(); p.Line(-p.HW, -p.HD + 40, p.HW, -p.HD + 40); });
            Reg("kitchen-overhead", "Kitchen overhead cabinet", 600, 350, PlacementHint.WallMounted, Furn, p => { p.Outline(); p.Line(-p.HW, -p.HD, p.HW, p.HD); p.Line(-p.HW, p.HD, p.HW, -p.HD); });
            Reg("sink", "Kitchen sink", 800, 500, PlacementHint.AgainstWall, Fixt, Sink);
            Reg("hob", "Hob / cooktop", 600, 600, PlacementHint.AgainstWall, Eqpm, Hob);
            Reg("fridge", "Refrigerator", 700, 700, PlacementHint.AgainstWall, Eqpm, Fridge);

            // ELECTRONICS
            Reg("tv", "TV (wall-mounted)", 1200, 80, PlacementHint.WallMounted, Eqpm, p => { p.Outline(); p.Line(0, -p.HD, 0, p.HD); });

            // SITE
            Reg("car", "Car / parking stall", 2500, 5000, PlacementHint.GridUnit, Site, Car);
            Reg("solar-panel", "Solar panel", 1000, 2000, PlacementHint.GridUnit, Site, SolarPanel);
        }

        /// <summary>
        /// Reg passes the draw delegate along without calling it; drawing happens whenever the
        /// registered component chooses to run it.
        /// </summary>
        static void Reg(string family, string display, double w, double d,
                        PlacementHint hint, string layer, Action<ComponentPen> draw)
            => TypeCatalog.Register(new ProceduralComponent(family, display, w, d, hint, layer, draw));

        // ---------------- draw bodies (pen is in mm, HW/HD are w/2, d/2) ----------------

        static void Bed(string family, string display, double w, double d, int pillows)
            => Reg(family, display, w, d, PlacementHint.AgainstWall, Furn, p =>
               {
                   // Fractions of HD put the footboard line and pillows toward the +y half. A 900
                   // x 2000 single gives HD = 1000, a line at y = 350 and a pillow from y = 550 to
                   // 920.
                   p.Outline();
                   p.Line(-p.HW, p.HD * 0.35, p.HW, p.HD * 0.35);                // footboard line
                   double py0 = p.HD * 0.55, py1 = p.HD * 0.92;
                   // A single gets one centred pillow, for example x = ±202.5 at HW = 450.
                   // Otherwise there are two pillows with a gap of 0.16·HW between them, for
                   // example -660..-60 and 60..660 at HW = 750.
                   if (pillows <= 1) p.Rect(-p.HW * 0.45, py0, p.HW * 0.45, py1);
                   else { p.Rect(-p.HW * 0.88, py0, -p.HW * 0.08, py1); p.Rect(p.HW * 0.08, py0, p.HW * 0.88, py1); }
               });

        static void Sofa(ComponentPen p)
        {
            p.Outline();
            // Arm and back depth are proportional. At 2100 x 900 that gives arm = 210 and back =
            // 252, so the back strip runs from y = 198 to 450.
            double arm = p.W * 0.10, back = p.D * 0.28;
            p.Rect(-p.HW, p.HD - back, p.HW, p.HD);                     // back
            p.Rect(-p.HW, -p.HD, -p.HW + arm, p.HD);                    // arm
            p.Rect(p.HW - arm, -p.HD, p.HW, p.HD);                      // arm
            // The seat width between the arms (-840..840 at 2100 wide) is split into three
            // cushions, with lines at x = ±280 from the front edge up to the back strip.
            double ix0 = -p.HW + arm, ix1 = p.HW - arm, cz = p.HD - back;
            p.Line(ix0 + (ix1 - ix0) / 3, -p.HD, ix0 + (ix1 - ix0) / 3, cz);
            p.Line(ix0 + 2 * (ix1 - ix0) / 3, -p.HD, ix0 + 2 * (ix1 - ix0) / 3, cz);
        }

        static void Chair(ComponentPen p)
        {
            p.Rect(-p.HW * 0.8, -p.HD * 0.8, p.HW * 0.8, p.HD * 0.8);           // seat
            // The back strip (0.55..0.85 HD) lies inside the seat rectangle, so it reads as the
            // top band of the seat.
            p.Rect(-p.HW * 0.8, p.HD * 0.55, p.HW * 0.8, p.HD * 0.85);          // back
        }

        static void Wardrobe(ComponentPen p)
        { p.Outline(); p.Line(0, -p.HD, 0, p.HD); p.Line(-p.HW, p.HD, 0, -p.HD); p.Line(p.HW, p.HD, 0, -p.HD); }

        static void Desk(ComponentPen p)
        { p.Outline(); p.Rect(p.HW - p.W * 0.28, -p.HD, p.HW, p.HD); p.Line(p.HW - p.W * 0.28, 0, p.HW, 0); }

        static void Wc(ComponentPen p)
        {
            // Tank strip along +y, 22% of the depth (about 149.6 of 680). Below it are two
            // concentric bowl ovals centred slightly below the origin.
            p.Rect(-p.HW * 0.85, p.HD - p.D * 0.22, p.HW * 0.85, p.HD);
            p.Oval(0, -p.HD * 0.12, p.HW * 0.85, p.HD * 0.62);
            p.Oval(0, -p.HD * 0.12, p.HW * 0.55, p.HD * 0.42);
        }

        static void Washbasin(ComponentPen p)
        { p.Outline(); p.Oval(0, -p.HD * 0.05, p.HW * 0.7, p.HD * 0.6); p.Circle(0, p.HD * 0.7, 25); }

        static void Shower(ComponentPen p)
        { p.Outline(); p.Line(-p.HW, -p.HD, p.HW, p.HD); p.Line(-p.HW, p.HD, p.HW, -p.HD); p.Circle(0, 0, p.HW * 0.10); }

        static void Bathtub(ComponentPen p)
        { p.Outline(); p.Rect(-p.HW + 90, -p.HD + 90, p.HW - 90, p.HD - 90); p.Circle(p.HW - 250, 0, 30); }

        static void Sink(ComponentPen p)
        { p.Outline(); p.Rect(-p.HW * 0.85, -p.HD * 0.6, -p.HW * 0.05, p.HD * 0.6); p.Rect(p.HW * 0.05, -p.HD * 0.6, p.HW * 0.85, p.HD * 0.6); p.Circle(0, p.HD * 0.75, 25); }

        static void Hob(ComponentPen p)
        { p.Outline(); double cx = p.HW * 0.42, cy = p.HD * 0.42, r = p.HW * 0.22; p.Circle(-cx, cy, r); p.Circle(cx, cy, r); p.Circle(-cx, -cy, r); p.Circle(cx, -cy, r); }

        static void Fridge(ComponentPen p)
        { p.Outline(); p.Line(-p.HW, p.HD * 0.0, p.HW, p.HD * 0.0); p.Line(-p.HW * 0.7, -p.HD, -p.HW * 0.7, p.HD * 0.0); }

        static void Car(ComponentPen p)
        {
            p.Outline();
            // Body inset 350 mm per side and 400 mm per end. At 2500 x 5000 that is hw = 900 and
            // hd = 2100, with the +y corners chamfered to x = ±540 at the end.
            double hw = p.HW - 350, hd = p.HD - 400;
            p.Poly(true, (-hw, -hd), (hw, -hd), (hw, hd * 0.6), (hw * 0.6, hd), (-hw * 0.6, hd), (-hw, hd * 0.6));
            p.Line(-hw, hd * 0.15, hw, hd * 0.15);
            p.Line(-hw, -hd * 0.45, hw, -hd * 0.45);
        }

        static void Plant(ComponentPen p)
        {
            // Using the smaller half-size keeps the circle inside the box when W ≠ D.
            double r = Math.Min(p.HW, p.HD);
            p.Circle(0, 0, r); p.Circle(0, 0, r * 0.45);
            // Eight spokes at 45° steps join the inner ring (0.45 r) to the outer one. At 600
            // wide, r = 300 and each spoke runs from 135 to 300.
            for (int k = 0; k < 8; k++)
            {
                double a = k * Math.PI / 4;
                p.Line(r * 0.45 * Math.Cos(a), r * 0.45 * Math.Sin(a), r * Math.Cos(a), r * Math.Sin(a));
            }
        }

        static void SolarPanel(ComponentPen p)
        {
            p.Outline();
            // Two vertical and five horizontal dividers give a 3 x 6 grid of 18 cells. At 1000
            // wide the verticals fall at x ≈ ±166.7.
            for (int i = 1; i < 3; i++) p.Line(-p.HW + i * p.W / 3, -p.HD, -p.HW + i * p.W / 3, p.HD);
            for (int j = 1; j < 6; j++) p.Line(-p.HW, -p.HD + j * p.D / 6, p.HW, -p.HD + j * p.D / 6);
            p.Line(-p.HW, -p.HD, p.HW, p.HD);                              // diagonal
        }
    }
}
