using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    /// <summary>A residential brief: optional plot size, bedroom and toilet
    /// counts, extras and the entrance side, from which a space program is
    /// synthesized.</summary>
    internal sealed class ResidentialBrief
    {
        public double WidthMm, DepthMm; // 0 → derive from program areas
        /// <summary>Bedroom count: 1..4 map to 1–4BHK.</summary>
        public int Bhk = 2;
        /// <summary>Toilet count; 0 → 1 (1BHK) / 2 (2–3BHK) / 3 (4BHK).</summary>
        public int Toilets;
        public HashSet<string> Extras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Entrance side (N/S/E/W); S by default.</summary>
        public char Entrance = 'S';
    }

    /// <summary>One room in a program: target and minimum carpet areas,
    /// minimum workable width, preferred dimensions and proportions, zone,
    /// and exterior-wall/plumbing/attachment hints.</summary>
    internal sealed class ProgramRow
    {
        public string Kind = "";   // standard key: living/dining/kitchen/...
        public string Type = "";   // plan-graph room type
        public string Name = "";
        public double TargetM2, MinM2;
        public double MinWmm, PrefWmm, PrefDmm, MaxAspect;
        public RoomZone Zone;
        /// <summary>Must touch an exterior wall.</summary>
        public bool NeedsExternalWall;
        /// <summary>Wet room.</summary>
        public bool IsPlumbing;
        /// <summary>Name this room hangs off (ensuite → its bedroom); "" none.</summary>
        public string AttachedTo = "";

        public ProgramRow Clone() => (ProgramRow)MemberwiseClone();
    }

    internal static class ResidentialProgram
    {
        /// <summary>Extras the brief understands; unknown keys are rejected.</summary>
        internal static readonly string[] KnownExtras = { "balcony", "no-balcony", "study", "utility" };

        // Per-kind carpet areas, size floors and preferred proportions.
        private static readonly Dictionary<string, ProgramRow> Standards = new Dictionary<string, ProgramRow>(StringComparer.OrdinalIgnoreCase)
        {
            ["living"]     = new ProgramRow { Kind = "living",     Type = "living",     TargetM2 = 16.0, MinM2 =  9.5, MinWmm = 3000, PrefWmm = 3300, PrefDmm = 4800, MaxAspect = 1.8, Zone = RoomZone.Public,  NeedsExternalWall = true },
            ["dining"]     = new ProgramRow { Kind = "dining",     Type = "dining",     TargetM2 = 12.0, MinM2 =  7.0, MinWmm = 2700, PrefWmm = 3000, PrefDmm = 3900, MaxAspect = 2.0, Zone = RoomZone.Public  },
            ["kitchen"]    = new ProgramRow { Kind = "kitchen",    Type = "kitchen",    TargetM2 =  9.0, MinM2 =  5.0, MinWmm = 2100, PrefWmm = 2700, PrefDmm = 3300, MaxAspect = 1.8, Zone = RoomZone.Service, NeedsExternalWall = true, IsPlumbing = true },
            ["utility"]    = new ProgramRow { Kind = "utility",    Type = "store",      TargetM2 =  3.0, MinM2 =  1.8, MinWmm = 1200, PrefWmm = 1500, PrefDmm = 2100, MaxAspect = 3.0, Zone = RoomZone.Service, IsPlumbing = true },
            ["master-bed"] = new ProgramRow { Kind = "master-bed", Type = "master-bed", TargetM2 = 15.5, MinM2 = 10.5, MinWmm = 3300, PrefWmm = 3600, PrefDmm = 4300, MaxAspect = 1.5, Zone = RoomZone.Private, NeedsExternalWall = true },
            ["bedroom"]    = new ProgramRow { Kind = "bedroom",    Type = "bedroom",    TargetM2 = 12.5, MinM2 =  9.5, MinWmm = 3000, PrefWmm = 3300, PrefDmm = 3800, MaxAspect = 1.6, Zone = RoomZone.Private, NeedsExternalWall = true },
            ["toilet"]     = new ProgramRow { Kind = "toilet",     Type = "toilet",     TargetM2 =  3.6, MinM2 =  1.8, MinWmm = 1200, PrefWmm = 1500, PrefDmm = 2400, MaxAspect = 2.2, Zone = RoomZone.Service, IsPlumbing = true },
            ["balcony"]    = new ProgramRow { Kind = "balcony",    Type = "balcony",    TargetM2 =  4.0, MinM2 =  2.5, MinWmm = 1200, PrefWmm = 1200, PrefDmm = 3300, MaxAspect = 4.5, Zone = RoomZone.Public,  NeedsExternalWall = true },
            ["study"]      = new ProgramRow { Kind = "study",      Type = "study",      TargetM2 =  7.5, MinM2 =  5.5, MinWmm = 2400, PrefWmm = 2700, PrefDmm = 3000, MaxAspect = 1.5, Zone = RoomZone.Private, NeedsExternalWall = true },
            ["store"]      = new ProgramRow { Kind = "store",      Type = "store",      TargetM2 =  2.5, MinM2 =  1.5, MinWmm = 1000, PrefWmm = 1400, PrefDmm = 1800, MaxAspect = 2.5, Zone = RoomZone.Service },
        };

        internal static ProgramRow Std(string kind)
        {
            ProgramRow r;
            if (!Standards.TryGetValue(kind, out r))
                throw new InvalidOperationException("no residential standard for '" + kind + "' — known kinds: " + string.Join(", ", Standards.Keys));
            // A clone is returned because callers rename and adjust rows; handing out the shared
            // standard would alter it for every later program.
            return r.Clone();
        }

        internal static IEnumerable<string> StandardKinds => Standards.Keys;

        /// <summary>Synthesize the room program for a brief.</summary>
        internal static List<ProgramRow> Synthesize(ResidentialBrief b)
        {
            // Validation runs before any row is built, so a bad brief throws without producing a
            // partial program.
            if (b.Bhk < 1 || b.Bhk > 4)
                throw new InvalidOperationException("error: bhk must be 1..4 — pass the bedroom count (a '3BHK' has bhk:3); larger or non-residential programs need the manual draw_wall flow");
            foreach (string extra in b.Extras)
                if (!KnownExtras.Contains(extra, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("error: unknown extra '" + extra + "' — supported extras: " + string.Join(", ", KnownExtras));

            var rows = new List<ProgramRow>();
            var living = Std("living"); living.Name = b.Bhk == 1 ? "Living / Dining" : "Living";
            // A 1BHK has no dining row, so its living room absorbs 4 m², giving a 20 m² target.
            if (b.Bhk == 1) living.TargetM2 += 4.0; // combined space
            rows.Add(living);
            if (b.Bhk >= 2) { var d = Std("dining"); d.Name = "Dining"; rows.Add(d); }
            var kitchen = Std("kitchen"); kitchen.Name = "Kitchen"; rows.Add(kitchen);
            // Utility is automatic from 2BHK upward; for a 1BHK it appears only when requested as
            // an extra.
            if (b.Bhk >= 2 || b.Extras.Contains("utility")) { var u = Std("utility"); u.Name = "Utility"; rows.Add(u); }

            var mb = Std("master-bed"); mb.Name = "Master Bedroom"; rows.Add(mb);
            for (int i = 2; i <= b.Bhk; i++) { var bd = Std("bedroom"); bd.Name = string.Format("Bedroom {0}", i); rows.Add(bd); }
            if (b.Extras.Contains("study")) { var s = Std("study"); s.Name = "Study"; rows.Add(s); }

            // An explicit Toilets value of 0 or less falls back to the default: 1 for 1BHK, 3 for
            // 4BHK, otherwise 2.
            int toilets = b.Toilets > 0 ? b.Toilets : (b.Bhk == 1 ? 1 : (b.Bhk == 4 ? 3 : 2));
            // At most one common toilet plus en-suites for the master and second bedroom.
            int maxToilets = 1 + Math.Min(2, b.Bhk - 1);
            if (toilets > maxToilets)
                throw new InvalidOperationException(string.Format(
                    "error: {0} toilets do not fit a {1}BHK program — at most {2} " +
                    "(one common + one en-suite per master/second bedroom); reduce toilets or raise bhk",
                    toilets, b.Bhk, maxToilets));
            for (int i = 1; i <= toilets; i++)
            {
                var t = Std("toilet");
                // Naming depends on order: the first toilet is common, the second attaches to the
                // master, the third to "Bedroom 2", which exists only when Bhk is at least 2, as
                // the cap above ensures.
                t.Name = i == 1 ? "Common Toilet" : (i == 2 ? "Master Toilet" : "Bedroom 2 Toilet");
                t.AttachedTo = i == 2 ? "Master Bedroom" : (i == 3 ? "Bedroom 2" : "");
                rows.Add(t);
            }

            // An explicit "balcony" wins even if "no-balcony" is also given; "no-balcony" only
            // suppresses the default for 2BHK and up.
            bool balcony = b.Extras.Contains("balcony") || (b.Bhk >= 2 && !b.Extras.Contains("no-balcony"));
            if (balcony) { var bl = Std("balcony"); bl.Name = "Balcony"; rows.Add(bl); }
            return rows;
        }

        /// <summary>Minimum clear area: the sum of the rows' minimum areas
        /// plus a 20% margin.</summary>
        internal static double MinClearAreaM2(IList<ProgramRow> rows)
        {
            return rows.Sum(r => r.MinM2) * 1.2;
        }

        /// <summary>Overall footprint from the program's area totals (rooms + 35%,
        /// aspect 1.15), grown by the shell walls and rounded UP to 100 mm.
        /// Returns (width, depth).</summary>
        internal static (double width, double depth) DeriveFootprint(IList<ProgramRow> rows, double extWallMm)
        {
            // Example: targets totalling 80 m² give 108 m² net; width √(108e6 × 1.15) ≈ 11145 mm
            // and depth ≈ 9690 mm; with 200 mm walls these round up to 11600 × 10100.
            double netM2 = rows.Sum(r => r.TargetM2) * 1.35;
            double widthMm = Math.Sqrt(netM2 * 1e6 * 1.15);
            // Depth is derived from width so that width × depth keeps the net area while
            // width/depth equals 1.15.
            double depthMm = netM2 * 1e6 / widthMm;
            double wDraw = Math.Ceiling((widthMm + 2 * extWallMm) / 100.0) * 100.0;
            double dDraw = Math.Ceiling((depthMm + 2 * extWallMm) / 100.0) * 100.0;
            return (wDraw, dDraw);
        }
    }
}
