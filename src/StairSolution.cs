namespace FentaLix
{
    /// <summary>What StairSolver works out for a floor height, width and shape; its values are
    /// copied 1:1 into a StairRecord.</summary>
    public sealed class StairSolution
    {
        public bool Ok;
        /// <summary>Why the solver refused, when not Ok.</summary>
        public string Reason = "";
        public string TypeKey = "straight";
        public double Height, RunLength, Width;
        public int Risers, Treads;
        public double Riser, Going, PitchDeg;
        public int Flight1Risers, Flight2Risers;
    }
}
