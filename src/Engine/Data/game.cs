/*
 * Pairs a game record string with the list of its analysed positions.
 */
namespace OthelloDataAnalyzer.Engine.Data;

public class Game
{
    public string Kifu { get; set; } = "";              // 棋譜
    public List<PositionState> Positions { get; set; } = new();
}
