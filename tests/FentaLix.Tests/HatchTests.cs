using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace FentaLix.Tests
{
    public class HatchTests
    {
        [Fact]
        public void CcHatch_fills_the_closed_area_around_each_pick()
        {
            // The grid's bubbles are closed circles of radius 150 at the line ends.
            string said = Cad.Run("CCGRID", "", "2", "", "2", "", "CCHATCH", "Solid", "50", "0,-300", "5000,5000", "");

            // One of the two picks finds no boundary and is reported; the other fills a single
            // bubble.
            Assert.Contains("No closed boundary found there.", said);
            Assert.Contains("1 hatch(es) created on A-HATCH.", said);
            var h = Assert.Single(Cad.ModelSpace<Hatch>());
            Assert.Equal("SOLID", h.PatternName);
            Assert.Equal(50, h.PatternScale);
            Assert.Equal("A-HATCH", h.Layer);
            // The single hatch is one bubble: π × 150² ≈ 70686.
            Assert.Equal(Math.PI * 150 * 150, h.Area, 3);
            Assert.Equal(9, Cad.Layer("A-HATCH").Color.ColorIndex);
        }

        [Fact]
        public void CcHatch_upper_cases_a_custom_pattern_keeps_the_configured_scale_and_stops_on_an_empty_name()
        {
            // The second run picks Other by its first letter and then gets an empty name, so it
            // must stop without hatching.
            Cad.Run("CCGRID", "", "2", "", "2", "", "CCHATCH", "Other", "ansi37", "", "3000,-300", "", "CCHATCH", "o", "");

            var h = Assert.Single(Cad.ModelSpace<Hatch>());
            Assert.Equal("ANSI37", h.PatternName);
            // An empty answer at the scale prompt keeps Config.AnnotationScale.
            Assert.Equal(Config.AnnotationScale, h.PatternScale);
        }

        [Theory]
        [InlineData("Red", 1)]
        [InlineData(" black ", 7)]
        [InlineData("grey", 8)]
        [InlineData("12", 12)]
        [InlineData("300", 0)]
        [InlineData("teal", 0)]
        [InlineData("", 0)]
        public void Colour_words_and_numbers_map_to_aci(string name, int aci)
        {
            // Names are trimmed and case-insensitive. Numbers outside the index range, unknown
            // words and empty input all give 0.
            Assert.Equal(aci, Hatching.ColorIndexFor(name));
        }
    }
}
