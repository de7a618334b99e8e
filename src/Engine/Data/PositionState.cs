/*
 * Stores one position of a game: its 64-square board, the square played there, the move count, and
 * the candidate evaluations with their variations.
 */
namespace OthelloDataAnalyzer.Engine.Data;

public class PositionState
{
    public byte[] Board { get; set; } = new byte[64];   // 0=空,1=黒,2=白
    public byte PlayedX { get; set; }
    public byte PlayedY { get; set; }
    public int MoveCount { get; set; }

    public List<MoveEval> Moves { get; set; } = new();        // 候補手リスト

    public List<List<string>> PVs { get; set; } = new(); // 候補手ごとのPV
}
