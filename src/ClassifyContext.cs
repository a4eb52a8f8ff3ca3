using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaLix
{
    // The shared working state for all sub-readers: the source shapes extracted once,
    // which of them are already claimed by a candidate, and the model being built. Sub-readers
    // Consume() what building may take; whatever stays free at the end is the unclassified suspects.
    public sealed class ClassifyContext
    {
        /// <summary>
        /// Every shape extracted from the source. Consumed tracks which ones have been claimed by
        /// their Id.
        /// </summary>
        public List<SourceShape> Shapes = new List<SourceShape>();
        public CandidateModel Model;                          // the model being filled in
        /// <summary>
        /// Ids are matched case-insensitively, so two Ids that differ only in case count as the
        /// same shape.
        /// </summary>
        public HashSet<string> Consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // calibrated source units; 1.0 = source is already mm
        public double MmPerUnit => Model?.Cal?.Factor > 1e-12 ? Model.Cal.Factor : 1.0;
        public double Mm(double srcUnits) => srcUnits * MmPerUnit;
        public double Src(double mm) => mm / MmPerUnit;

        /// <summary>
        /// This is evaluated lazily on each enumeration, so it reflects Consume calls made after it
        /// was read.
        /// </summary>
        public IEnumerable<SourceShape> Free => Shapes.Where(s => !Consumed.Contains(s.Id));
        public void Consume(SourceShape s) => Consumed.Add(s.Id);

        // true when the shape's layer name contains any of the given words (case-insensitive)
        public static bool LayerHint(SourceShape s, params string[] words)
        {
            // A null layer is treated as empty, so it matches no word except an empty one.
            string L = s.Layer ?? "";
            return words.Any(w => L.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
