using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class GridTests
    {
        [Fact]
        public void CcGrid_with_all_defaults_draws_lines_bubbles_and_labels_on_axis()
        {
            // Every prompt takes its default, which gives a 4 x 4 grid spanning 0..9000.
            string said = Cad.Run("CCGRID", "", "", "", "", "");

            Assert.Contains("Grid drawn: 4 x 4 lines on the AXIS layer.", said);
            var lines = Cad.ModelSpace<Line>();
            var bubbles = Cad.ModelSpace<Circle>();
            var labels = Cad.ModelSpace<DBText>();
            // Eight lines, with one bubble and one label at each.
            Assert.Equal(8, lines.Count);
            Assert.Equal(8, bubbles.Count);
            Assert.Equal(new[] { "1", "2", "3", "4", "A", "B", "C", "D" }, labels.Select(t => t.TextString).OrderBy(s => s));
            Assert.All(lines.Cast<Entity>().Concat(bubbles).Concat(labels), e => Assert.Equal("AXIS", e.Layer));
            // Vertical line 1 at x=0 overruns the 0..9000 span by one bubble size (300) each end.
            Assert.Contains(lines, l => l.StartPoint.X == 0 && l.StartPoint.Y == -300 && l.EndPoint.Y == 9300);
            // The radius of 150 is half the 300 bubble size that each line overruns by.
            Assert.Equal(150, bubbles[0].Radius);
            Assert.Equal(1, Cad.Layer("AXIS").Color.ColorIndex);
            Assert.Equal("CENTER", Cad.LinetypeName(Cad.Layer("AXIS").LinetypeObjectId));
        }

        [Fact]
        public void CcGrid_refuses_zero_and_negative_counts_at_the_prompt()
        {
            // The base is 100,200. The answers 0 and -3 are refused and asked again, so the counts
            // are 2 and 3, with spacings 6000 and 1500.
            string said = Cad.Run("CCGRID", "100,200", "0", "-3", "2", "6000", "3", "1500");

            Assert.Contains("Value must be positive and nonzero.", said);
            Assert.Contains("Grid drawn: 2 x 3 lines", said);
            var lines = Cad.ModelSpace<Line>();
            Assert.Equal(5, lines.Count);
            // The linetype scale follows the tightest spacing: 1500 / 15.
            Assert.All(lines, l => Assert.Equal(100, l.LinetypeScale));
            // The second vertical line is at 100 + 6000 and starts one bubble size (300) below the
            // base y.
            Assert.Contains(lines, l => l.StartPoint.X == 6100 && l.StartPoint.Y == 200 - 300);
        }

        [Fact]
        public void CcGrid_cancelled_at_a_prompt_draws_nothing()
        {
            Cad.Run("CCGRID", "", "4", "*cancel*");

            Assert.Empty(Cad.ModelSpace<Entity>());
            // A cancel must not leave the AXIS layer behind either.
            Assert.Null(Cad.Layer("AXIS"));
        }

        [Theory]
        [InlineData(0, "A")]
        [InlineData(25, "Z")]
        [InlineData(26, "AA")]
        [InlineData(27, "AB")]
        [InlineData(701, "ZZ")]
        [InlineData(702, "AAA")]
        public void Row_labels_count_in_bijective_base_26(int index, string label)
        {
            // There is no zero digit, so 26 becomes AA. 702 = 26 + 26² is the first three-letter
            // label.
            Assert.Equal(label, GridBuilder.GridLetter(index));
        }

        [Fact]
        public void Offsets_given_in_any_order_or_repeated_draw_from_the_ends_with_the_fallback_scale()
        {
            Cad.Run();
            // The vertical offsets are out of order and include a duplicate, and there are no
            // horizontal offsets. The span -1000..2000 plus the 300 overrun gives the ends checked
            // below.
            Cad.Write(tr => GridBuilder.Draw(tr, Cad.Db, new[] { 5000.0, 0, 5000 }, new double[0], 300, 0, -1000, 0, 2000));

            var lines = Cad.ModelSpace<Line>();
            // Three lines despite the duplicate offset: each listed offset draws its own line.
            Assert.Equal(3, lines.Count);
            // No horizontal lines: the vertical span comes from the span arguments.
            Assert.All(lines, l => { Assert.Equal(-1300, l.StartPoint.Y); Assert.Equal(2300, l.EndPoint.Y); });
            // A zero gap between duplicates falls back to 3000 / 15.
            Assert.All(lines, l => Assert.Equal(200, l.LinetypeScale));
            // Labels follow position rather than the order given, so sorted left to right they
            // read 1, 2, 3.
            Assert.Equal(new[] { "1", "2", "3" }, Cad.ModelSpace<DBText>().OrderBy(t => t.Position.X).Select(t => t.TextString));
        }
    }
}
