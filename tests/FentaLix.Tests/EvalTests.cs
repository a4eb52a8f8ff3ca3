using System.IO;
using Xunit;

namespace FentaLix.Tests
{
    public class EvalTests
    {
        [Fact]
        public void CcEval_runs_every_case_on_a_blank_drawing_and_all_pass()
        {
            string results = Path.Combine(Path.GetTempPath(), "cceval-results.txt");
            // Deleting the old results file first means the EndsWith check can only pass on text
            // written by this run.
            File.Delete(results);

            string said = Cad.Run("CCEVAL");

            Assert.DoesNotContain("\nFAIL  ", said);
            Assert.DoesNotContain("\nSKIP  ", said);
            Assert.Contains("\nCCEVAL RESULT: PASS 140/140\n", said);
            Assert.EndsWith("CCEVAL RESULT: PASS 140/140\r\n", File.ReadAllText(results));
        }
    }
}
