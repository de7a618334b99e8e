/*
 * Holds a whole-game analysis: board snapshots and candidate scores indexed by column, row and
 * ply, plus each ply's candidate list.
 */
namespace OthelloDataAnalyzer.Engine.Data;
public class AnalyzeResult
{
    public int MoveCount;
    public int[,,] Cells = new int[8, 8, 60];
    public short[,,] Cells2 = new short[8, 8, 60];
    public List<List<CandidateMove>> Candidates = new List<List<CandidateMove>>();
}
