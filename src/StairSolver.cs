using System;

namespace FentaLix
{
    /// <summary>
    /// Works a stair out from the floor-to-floor height: how many risers and how high, the going
    /// from the 2R+T step rule, the pitch, and how the risers split over the flights of the shape.
    /// What the rules cannot give is refused with the reason, and the values worked out so far are
    /// still filled in, so a live readout (the stair editor) shows them beside the refusal.
    /// </summary>
    public static class StairSolver
    {
        /// <summary>Highest riser a residential stair may have.</summary>
        public const double MaxRiser = 190;
        /// <summary>Shallowest going (tread depth) a residential stair may have.</summary>
        public const double MinGoing = 250;
        /// <summary>The step rule 2R+T: twice the riser plus the going makes one comfortable pace.
        /// 3000 mm gives 17 risers of 176.5 and a going of 267.1.</summary>
        public const double StepRule = 620;
        /// <summary>Narrowest clear width, the KB's STAIR-01 rule.</summary>
        public const double MinWidth = 900;

        /// <param name="height">Floor-to-floor height H.</param>
        /// <param name="run">Plan length the stair has to fit in; 0 or less when it is free.</param>
        /// <param name="width">Flight width.</param>
        /// <param name="shape">"straight" (also empty) or "U" (a dog-leg: two flights side by side
        /// with a landing between them).</param>
        public static StairSolution Solve(double height, double run, double width, string shape)
        {
            var s = new StairSolution { Height = height, Width = width };
            string key = ShapeKey(shape);
            if (key == null)
                return Refuse(s, $"unknown stair shape '{shape}' — use U or straight (an L or any other shape takes 3 or more corners)");
            s.TypeKey = key;
            if (!(height > 0))
                return Refuse(s, $"the floor-to-floor height must be more than 0 (got {height:0.#})");

            // The fewest risers that keep each riser within the limit and, with the going from the
            // step rule, the going at least the minimum. The going bound is the tighter one: risers
            // above (620 - 250) / 2 = 185 already leave too short a going, so 3000 takes 17, not 16.
            int n = Math.Max(1, (int)Math.Ceiling(height / MaxRiser - 1e-9));
            while (StepRule - 2 * height / n < MinGoing - 1e-9) n++;
            s.Risers = n;
            s.Riser = height / n;
            s.Going = StepRule - 2 * s.Riser;
            // The last riser lands on the upper floor, so there is one tread fewer than risers.
            s.Treads = n - 1;
            s.PitchDeg = Math.Atan2(s.Riser, s.Going) * 180.0 / Math.PI;

            if (key == "U")
            {
                // The odd riser goes to the upper flight, as in the rise profile StairPath.Runs
                // draws the sections from: 17 risers climb 8 to the landing and 9 from it.
                s.Flight1Risers = n / 2;
                s.Flight2Risers = n - s.Flight1Risers;
                // One flight's treads plus a landing as deep as the stair is wide.
                s.RunLength = (s.Treads + 1) / 2 * s.Going + width;
            }
            else
            {
                s.Flight1Risers = n;
                s.Flight2Risers = 0;
                // A straight flight needs (treads + 1) goings: the first tread stands one going in.
                s.RunLength = (s.Treads + 1) * s.Going;
            }

            if (n < 2)
                return Refuse(s, $"a height of {height:0} mm is one step of at most {MaxRiser:0} mm, not a stair");
            if (key == "U" && n < 4)
                return Refuse(s, $"a U stair needs at least 2 risers in each flight, and {height:0} mm gives only {n} risers — use a straight stair");
            if (width < MinWidth)
                return Refuse(s, $"the width {width:0} mm is below the {MinWidth:0} mm minimum clear width [STAIR-01]");
            if (run > 0 && s.RunLength > run + 0.5)
                return Refuse(s, $"a {key} stair for H {height:0} needs {s.RunLength:0} mm of run ({s.Treads} treads of {s.Going:0} mm), only {run:0} mm is there");
            s.Ok = true;
            return s;
        }

        /// <summary>"straight" or "U" for the names a caller may use; null for anything else.</summary>
        internal static string ShapeKey(string shape)
        {
            switch ((shape ?? "").Trim().ToLowerInvariant())
            {
                case "":
                case "straight":
                case "i":
                    return "straight";
                case "u":
                case "dog-leg":
                case "dogleg":
                case "switchback":
                    return "U";
                default:
                    return null;
            }
        }

        private static StairSolution Refuse(StairSolution s, string reason)
        {
            s.Ok = false;
            s.Reason = reason;
            return s;
        }
    }
}
