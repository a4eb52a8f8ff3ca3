/*
 * Pins down the stair solver's arithmetic: for a floor height it must pick the fewest risers whose
 * height stays at or below 190 mm while the going, taken as 620 minus twice the riser, stays at or
 * above 250 mm. The other cases check the shape keys, how a U divides its risers and sets its run
 * length, and that each impossible input comes back with Ok false and a reason naming the rule it
 * breaks.
 */
using System;
using Xunit;

namespace FentaLix.Tests
{
    /// <summary>The stair solver's rules, as the callers and comments state them.</summary>
    public class StairSolverTests
    {
        [Theory]
        [InlineData(2400)]
        [InlineData(2800)]
        [InlineData(3000)]
        [InlineData(3300)]
        [InlineData(3600)]
        [InlineData(4500)]
        public void Fewest_risers_within_the_riser_and_going_limits_with_the_going_from_2R_plus_T(double h)
        {
            var s = StairSolver.Solve(h, 0, 1000, "straight");

            Assert.True(s.Ok, s.Reason);
            Assert.Equal(h, s.Risers * s.Riser, 6);
            Assert.Equal(620, 2 * s.Riser + s.Going, 6);
            Assert.True(s.Riser <= 190 && s.Going >= 250);
            // One riser fewer would break a limit.
            double r1 = h / (s.Risers - 1);
            Assert.True(r1 > 190 || 620 - 2 * r1 < 250);
            Assert.Equal(s.Risers - 1, s.Treads);
            Assert.Equal(Math.Atan2(s.Riser, s.Going) * 180 / Math.PI, s.PitchDeg, 6);
        }

        [Fact]
        public void A_floor_of_3000_takes_17_risers_and_a_straight_flight_needs_treads_plus_one_goings()
        {
            var s = StairSolver.Solve(3000, 0, 1000, "");

            Assert.Equal("straight", s.TypeKey);
            Assert.Equal(17, s.Risers);
            // 17 risers give 3000 / 17 = 176.47 mm and a going of 620 - 352.94 = 267.06 mm; 16
            // risers would give 187.5 mm and a 245 mm going, under the 250 limit.
            Assert.Equal(267.06, s.Going, 2);
            Assert.Equal(17 * s.Going, s.RunLength, 6);
            Assert.Equal((17, 0), (s.Flight1Risers, s.Flight2Risers));
        }

        /// <summary>
        /// 2400 needs 13 risers because 12 would be 200 mm, and 3600 needs 20 because 19 leave a
        /// going of about 241 mm.
        /// </summary>
        [Theory]
        [InlineData(3000, 8, 9)]
        [InlineData(2400, 6, 7)]
        [InlineData(3600, 10, 10)]
        public void A_U_splits_the_risers_over_two_flights_the_odd_one_above(double h, int f1, int f2)
        {
            var s = StairSolver.Solve(h, 0, 1000, "dog-leg");

            Assert.Equal("U", s.TypeKey);
            Assert.Equal((f1, f2), (s.Flight1Risers, s.Flight2Risers));
            // One flight's treads and a landing as deep as the stair is wide.
            Assert.Equal((s.Treads + 1) / 2 * s.Going + 1000, s.RunLength, 6);
        }

        [Theory]
        [InlineData(0, 0, 1000, "U", "height must be more than 0")]
        [InlineData(150, 0, 1000, "straight", "one step")]
        [InlineData(500, 0, 1000, "U", "at least 2 risers in each flight")]
        [InlineData(3000, 0, 850, "straight", "[STAIR-01]")]
        [InlineData(3000, 4000, 1000, "straight", "needs 4540 mm of run")]
        [InlineData(3000, 0, 1000, "L", "unknown stair shape 'L'")]
        public void Input_the_rules_cannot_meet_is_refused_with_the_reason(double h, double run, double w, string shape, string why)
        {
            var s = StairSolver.Solve(h, run, w, shape);

            Assert.False(s.Ok);
            Assert.Contains(why, s.Reason);
        }
    }
}
