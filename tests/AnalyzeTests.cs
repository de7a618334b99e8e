using System.Collections.Concurrent;
using OthelloDataAnalyzer;
using OthelloDataAnalyzer.Engine;

namespace Tests;

/// <summary>A move list analysed through the Edax stand-in.</summary>
public class AnalyzeTests
{
    sealed class Reports : IProgress<string>
    {
        public readonly ConcurrentQueue<string> Seen = new();
        public void Report(string value) => Seen.Enqueue(value);
    }

    [Fact]
    public async Task EachMoveGetsItsCandidatesAndThePlayedMoveAScore()
    {
        SharedValues.EdaxPath = Path.Combine(AppContext.BaseDirectory, "Edax");
        var moves = new[] { "f5", "d6", "c3", "d3", "c4", "f4", "f6", "f3", "e6", "e7" };
        var progress = new Reports();
        var result = await LegalMoveHelper.GetAnalyzeEdaxAsync("f5d6c3d3C4z9f4f6f3e6e7", progress);

        Assert.Equal(10, result.MoveCount);
        Assert.Equal(Enumerable.Range(0, 10).Select(n => $"{n} 手目を分析中..."), progress.Seen);
        Assert.Equal(10, result.Candidates.Count);
        int analysed = 0;
        for (int ply = 0; ply < 10; ply++)
        {
            int x = moves[ply][0] - 'a', y = moves[ply][1] - '1';
            Assert.Equal(0, result.Cells[x, y, ply]);
            // No side passes in this game, so colours alternate: black (1) plays the even plies
            // and white (2) the odd ones.
            Assert.Equal(ply % 2 + 1, result.Cells[x, y, ply + 1]);
            Assert.Equal(5 + ply, Enumerable.Range(0, 64).Count(i => result.Cells[i % 8, i / 8, ply + 1] != 0));

            var candidates = result.Candidates[ply];
            var hinted = candidates.Where(c => c.PV.Count > 0).ToList();
            Assert.InRange(hinted.Count, 1, 5);
            Assert.All(hinted, c => Assert.Equal($"{(char)('a' + c.X)}{c.Y + 1}", c.PV[0]));
            Assert.All(candidates, c => Assert.Equal(c.Score, result.Cells2[c.X, c.Y, ply]));
            Assert.Equal(hinted.OrderByDescending(c => c.Score).Select(c => c.Score), hinted.Select(c => c.Score));
            var played = Assert.Single(candidates, c => c.X == x && c.Y == y);
            // An entry without a line is the played move, added after the hints. It must be the
            // last candidate and hold a real score rather than 999.
            if (played.PV.Count == 0)
            {
                analysed++;
                Assert.Same(played, candidates[^1]);
                Assert.NotEqual(999, played.Score);
            }
        }
        Assert.True(analysed > 0);
        // A1 is no candidate at the start, so its cell holds 999.
        Assert.Equal(999, result.Cells2[0, 0, 0]);
    }

    [Fact]
    public async Task ASideWithNoMovePassesAndTheOtherPlaysOn()
    {
        SharedValues.EdaxPath = Path.Combine(AppContext.BaseDirectory, "Edax");
        // After white's h6 black has no move, so white plays c5 and black d6.
        var result = await LegalMoveHelper.GetAnalyzeEdaxAsync("f5f6c4g5h5h4g7h6c5d6");

        Assert.Equal(10, result.MoveCount);
        // Index 8 is white's c5, played right after black passes, and it still gets a score.
        Assert.NotEqual(999, result.Cells2[2, 4, 8]);
        // The last index is one past the ply: after c5, both c5 and the flipped d5 are white, and
        // after d6 that square is black.
        Assert.Equal(2, result.Cells[2, 4, 9]);
        Assert.Equal(2, result.Cells[3, 4, 9]);
        Assert.Equal(1, result.Cells[3, 5, 10]);
    }
}
