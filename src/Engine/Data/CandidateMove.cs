/*
 * Describes one analysed candidate move: its square, its score and its principal variation as
 * square strings.
 */
using System.Collections.Generic;

namespace OthelloDataAnalyzer.Engine.Data
{
    public class CandidateMove
    {
        public byte X { get; set; }
        public byte Y { get; set; }
        public short Score { get; set; }
        public List<string> PV { get; set; } = new();

    }
}
