/*
 * Holds one evaluation row read from the engine: the square, its score and the principal variation
 * strings.
 */
using System.Collections.Generic;

namespace OthelloDataAnalyzer.Engine.Data
{
    public class MoveEval
    {
        public byte X { get; set; }
        public byte Y { get; set; }
        public short Score { get; set; }
        public List<string> PV { get; set; } = new();

    }
}
