// Stand-in for the Edax engine: a console program that reads the text commands that
// LegalMoveHelper sends (mode, level, new, play, hint N, analyze, undo, quit) and prints in the
// shapes that it parses. Scores and lines come from a negamax search of the real position, four
// plies deep from the move scored, counting the disc difference for the side that moves.
using System.Numerics;

const int Depth = 4;
var history = new Stack<(ulong Me, ulong Opp, bool Black)>();
(ulong Me, ulong Opp, bool Black) board = Initial();
string last = "";

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case "new": history.Clear(); board = Initial(); break;
        case "play":
            var move = Bit(words[1]);
            // The side to move passes first when only the other side can play the move.
            if (Moves(board.Me, board.Opp) == 0) board = (board.Opp, board.Me, !board.Black);
            history.Push(board);
            board = Play(board, move);
            last = words[1].ToLower();
            break;
        case "undo": if (history.Count > 0) board = history.Pop(); break;
        case "hint":
            Console.WriteLine(" depth|score| principal variation");
            Console.WriteLine("------+-----+--------------------");
            var hints = new List<(int Score, List<string> Pv)>();
            for (ulong moves = Moves(board.Me, board.Opp); moves != 0; moves &= moves - 1)
            {
                var m = moves & (~moves + 1);
                var after = Play(board, m);
                var (score, pv) = Search(after.Me, after.Opp, Depth - 1, false);
                hints.Add((-score, pv.Prepend(Name(m)).ToList()));
            }
            foreach (var (score, pv) in hints.OrderByDescending(h => h.Score).ThenBy(h => h.Pv[0]).Take(int.Parse(words[1])))
                Console.WriteLine($"{Depth,6} {score,+4:+0;-0;0}   {string.Join(" ", pv)}");
            Console.WriteLine();
            break;
        case "analyze":
            // The move played last, scored for the side that played it.
            Console.WriteLine("  ply | move | score");
            Console.WriteLine($"{history.Count,5}   {last}   {-Search(board.Me, board.Opp, Depth - 1, false).Score:+0;-0;0}");
            Console.WriteLine();
            break;
        case "quit": return;
    }
}

static (ulong, ulong, bool) Initial() => ((1UL << 28) | (1UL << 35), (1UL << 27) | (1UL << 36), true);

static ulong Bit(string square) => 1UL << ((char.ToLower(square[1]) - '1') * 8 + char.ToLower(square[0]) - 'a');

static string Name(ulong bit)
{
    int index = BitOperations.TrailingZeroCount(bit);
    return $"{(char)('a' + index % 8)}{(char)('1' + index / 8)}";
}

// Discs that a move on bit flips: runs of the opponent's discs closed by one of the mover's.
static ulong Flips(ulong me, ulong opp, ulong bit)
{
    int index = BitOperations.TrailingZeroCount(bit);
    ulong flips = 0;
    foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) })
    {
        ulong run = 0;
        for (int x = index % 8 + dx, y = index / 8 + dy; x is >= 0 and < 8 && y is >= 0 and < 8; x += dx, y += dy)
        {
            var square = 1UL << (y * 8 + x);
            if ((opp & square) != 0) { run |= square; continue; }
            if ((me & square) != 0) flips |= run;
            break;
        }
    }
    return flips;
}

static ulong Moves(ulong me, ulong opp)
{
    ulong moves = 0;
    for (int i = 0; i < 64; i++)
        if (((me | opp) & (1UL << i)) == 0 && Flips(me, opp, 1UL << i) != 0)
            moves |= 1UL << i;
    return moves;
}

// The position after the side to move plays bit; the other side is then to move.
static (ulong Me, ulong Opp, bool Black) Play((ulong Me, ulong Opp, bool Black) b, ulong bit)
{
    var flips = Flips(b.Me, b.Opp, bit);
    return (b.Opp & ~flips, b.Me | flips | bit, !b.Black);
}

// Negamax for the side to move (me): its best disc difference and the line that reaches it.
static (int Score, List<string> Pv) Search(ulong me, ulong opp, int depth, bool passed)
{
    var moves = Moves(me, opp);
    if (depth == 0 || (moves == 0 && passed))
        return (BitOperations.PopCount(me) - BitOperations.PopCount(opp), new());
    if (moves == 0)
    {
        var (score, pv) = Search(opp, me, depth, true);
        return (-score, pv);
    }
    (int Score, List<string> Pv) best = (int.MinValue, new());
    for (; moves != 0; moves &= moves - 1)
    {
        var m = moves & (~moves + 1);
        var flips = Flips(me, opp, m);
        var (score, pv) = Search(opp & ~flips, me | flips | m, depth - 1, false);
        if (-score > best.Score) best = (-score, pv.Prepend(Name(m)).ToList());
    }
    return best;
}
