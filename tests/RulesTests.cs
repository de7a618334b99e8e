/*
 * Checks the bitboard rules: legal move generation and flips at every edge and along random whole
 * games, move application for both colours and on a cells grid, BoardKey's text form, and the
 * winner judgment. Bit turns a square name into a single bit through XYToBit, taking the letter as
 * x and the digit as y.
 */
using OthelloDataAnalyzer.Engine;

namespace Tests;

/// <summary>The board rules that stepping, PVs and own play rest on.</summary>
public class RulesTests
{
    static ulong Bit(string square) => BitBoardUtils.XYToBit(square[0] - 'a', square[1] - '1');

    [Fact]
    public void LegalMovesStopAtEveryEdgeInEveryDirection()
    {
        // c1 and f1 show captures toward both ends of the first rank; g1 against h1 has no square
        // beyond, so nothing is legal.
        Assert.Equal(Bit("c1"), MoveGenerator.GenerateLegalMoves(Bit("a1"), Bit("b1")));
        Assert.Equal(Bit("f1"), MoveGenerator.GenerateLegalMoves(Bit("h1"), Bit("g1")));
        Assert.Equal(0UL, MoveGenerator.GenerateLegalMoves(Bit("g1"), Bit("h1")));
        // For each square and direction, one own disc with one opponent disc beside it leaves the
        // square two steps out as the only move, or none when that square is off the board, so no
        // step may wrap around an edge.
        var steps = new[] { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                foreach (var (dx, dy) in steps)
                {
                    bool OnBoard(int k) => x + k * dx is >= 0 and < 8 && y + k * dy is >= 0 and < 8;
                    ulong me = BitBoardUtils.XYToBit(x, y);
                    ulong opp = OnBoard(1) ? BitBoardUtils.XYToBit(x + dx, y + dy) : 0;
                    ulong move = OnBoard(2) ? BitBoardUtils.XYToBit(x + 2 * dx, y + 2 * dy) : 0;
                    Assert.Equal(move, MoveGenerator.GenerateLegalMoves(me, opp));
                    // That move flips exactly the single opponent disc.
                    if (move != 0) Assert.Equal(opp, FlipCalculator.ComputeFlips(me, opp, move));
                }
    }

    [Fact]
    public void LegalMovesAreTheSquaresThatFlipAlongWholeGames()
    {
        // A fixed seed keeps the twenty random games the same on every run.
        var random = new Random(7);
        for (int game = 0; game < 20; game++)
        {
            var board = Board.CreateInitial();
            while (true)
            {
                ulong me = board.BlackToMove ? board.Black : board.White;
                ulong opp = board.BlackToMove ? board.White : board.Black;
                ulong legal = MoveGenerator.GenerateLegalMoves(me, opp);
                var flips = Enumerable.Range(0, 64).Select(i => 1UL << i)
                    .Where(m => ((me | opp) & m) == 0).ToDictionary(m => m, m => FlipCalculator.ComputeFlips(me, opp, m));
                // The legal set must equal the empty squares whose flips are non-empty.
                Assert.Equal(flips.Where(f => f.Value != 0).Aggregate(0UL, (all, f) => all | f.Key), legal);
                if (legal == 0)
                {
                    // No move means a pass, with the same discs and the other side to move; if
                    // that side has none either, the game ends.
                    board = new Board(board.Black, board.White, !board.BlackToMove);
                    if (!MoveGenerator.HasAnyLegalMove(board)) break;
                    continue;
                }
                // Picks the n-th legal square, with n below the count of squares that flip
                // anything.
                var move = flips.Keys.Where(m => (legal & m) != 0).ElementAt(random.Next(flips.Count(f => f.Value != 0)));
                var next = MoveApplier.ApplyMove(board, move);
                // The mover gains the new disc and its flips, and the opponent loses just those
                // flips.
                Assert.Equal(me | move | flips[move], board.BlackToMove ? next.Black : next.White);
                Assert.Equal(opp & ~flips[move], board.BlackToMove ? next.White : next.Black);
                board = next;
            }
        }
    }

    [Fact]
    public void MovesPlaceFlipAndPassTheTurnForBothSides()
    {
        // f5 flips e5 and hands the move to white, whose d6 then flips d5.
        var afterF5 = MoveApplier.ApplyMove(Board.CreateInitial(), Bit("f5"));
        Assert.False(afterF5.BlackToMove);
        Assert.Equal(Bit("d5") | Bit("e4") | Bit("e5") | Bit("f5"), afterF5.Black);
        Assert.Equal(Bit("d4"), afterF5.White);
        var afterD6 = MoveApplier.ApplyMove(afterF5, Bit("d6"));
        Assert.True(afterD6.BlackToMove);
        Assert.Equal(Bit("d4") | Bit("d5") | Bit("d6"), afterD6.White);
        Assert.Equal(Bit("e4") | Bit("e5") | Bit("f5"), afterD6.Black);

        var cells = Board.CreateInitial().ToCells();
        // a1 flips nothing from the start, so the cells stay unchanged; white's d6 at (3, 5) turns
        // d5 at [3, 4] white.
        LegalMoveHelper.ApplyMove(cells, 0, 0, 1);
        Assert.Equal(Board.CreateInitial().ToCells(), cells);
        LegalMoveHelper.ApplyMove(cells, 3, 5, 2);
        Assert.Equal(2, cells[3, 4]);
    }

    [Fact]
    public void BoardKeyRoundTripsAndRejectsBadText()
    {
        var key = new BoardKey(0x0000000810000000, 0x0000001008000000, true);
        // With black to move the text starts with B, followed by both bitboards as 16 hex digits.
        Assert.Equal("B:0000000810000000:0000001008000000", key.ToString());
        Assert.Equal(key, BoardKey.Parse(key.ToString()));
        var white = BoardKey.Parse(new BoardKey(1, 2, false).ToString());
        Assert.Equal((1UL, 2UL, false), (white.Black, white.White, white.BlackToMove));
        // Text lacking a field throws FormatException.
        Assert.Throws<FormatException>(() => BoardKey.Parse("B:0000000810000000"));
    }

    [Fact]
    public void JudgeGameCountsTheLastPosition()
    {
        var engine = new OthelloEngine();
        Assert.Equal((0, 0, "No Game"), engine.JudgeGame());
        // Judgment counts the set bits of the last board added: 3 to 1, then 2 to 2, then 1 to 2.
        engine.AddHistory(new Board(0b111, 0b1000, true), null!);
        Assert.Equal((3, 1, "Black Win"), engine.JudgeGame());
        engine.AddHistory(new Board(0b11, 0b1100, false), null!);
        Assert.Equal((2, 2, "Draw"), engine.JudgeGame());
        engine.AddHistory(new Board(0b1, 0b1100, false), null!);
        Assert.Equal((1, 2, "White Win"), engine.JudgeGame());
    }
}
