/*
 * Per-turn outcome: mutation flag, stop reason (default end_turn), final text.
 */
using System.Text.Json.Nodes;

namespace FentaLix
{
    internal sealed class TurnResult
    {
        public bool Mutated;
        public string Stop = "end_turn";
        public string FinalText = "";
    }
}
