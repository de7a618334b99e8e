/*
 * Drives the game page through a phone session opened on a game file, then checks the page's cells
 * grid of discs, its cells2 grid of scores, and what the phone prints or draws. Commands such as
 * "tap >", "tap <", "tap return", a PV button's label or a Touch at a square go through Do, which
 * returns only the text printed since its previous call. Both grids are indexed [column, row] from
 * a square name. A game written by Save is read back from the path the phone prints when asked to
 * share.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using OthelloDataAnalyzer;
using OthelloDataAnalyzer.Engine;
using OthelloDataAnalyzer.Engine.Data;

namespace Tests;

/// <summary>The game page on the game f5 d6 c3 d3 c4.</summary>
public class GamePageTests
{
    /// <summary>Touches the centre of a square as the board view draws it (squares 46 wide from 20).</summary>
    static string Touch(string square) => $"touch {43 + 46 * (square[0] - 'a')} {43 + 46 * (square[1] - '1')}";

    /// <summary>
    /// Turns a square name into grid indices, so "f5" reads cells[5, 4]; the values seen are 0 for
    /// empty, 1 for black and 2 for white.
    /// </summary>
    static int Cell(SecondPage page, string square) => page.cells[square[0] - 'a', square[1] - '1'];

    /// <summary>
    /// Running "screen" makes the phone write board.svg into the session folder; the text printed
    /// by that call is dropped, so tests read screen text before calling this.
    /// </summary>
    static string Board(PhoneSession phone)
    {
        phone.Do("screen");
        return File.ReadAllText(Path.Combine(phone.Folder, "board.svg"));
    }

    /// <summary>
    /// The pattern is a regular expression, so "&lt;ellipse" counts every drawn disc.
    /// </summary>
    static int Count(string svg, string pattern) => Regex.Matches(svg, pattern).Count;

    [Fact]
    public void ArrowsStepThroughPositionsWithScoresAndThePlayedMoveInRed()
    {
        using var phone = new PhoneSession();
        var page = phone.OpenGame();
        Assert.Contains("label PutNumber: 1", phone.Do("tap >", "screen"));
        Assert.Equal(1, Cell(page, "f5"));
        // cells2 shares the [column, row] indexing, so [3, 5] is d6, the game's next move, whose
        // score -3 is the text drawn in red.
        Assert.Equal(-3, page.cells2[3, 5]);
        Assert.Matches("fill=\"#FF0000\"[^>]*>-3<", Board(phone));
        // Five more steps from position 1 would pass the end, yet the label stops at 5, the game's
        // last position.
        Assert.Contains("label PutNumber: 5", phone.Do("tap >", "tap >", "tap >", "tap >", "tap >", "screen"));
        Assert.Equal(1, Cell(page, "c4"));
        // Likewise six steps back from 5 stop at position 0, where f5 is empty again.
        Assert.Contains("label PutNumber: 0", phone.Do("tap <", "tap <", "tap <", "tap <", "tap <", "tap <", "screen"));
        Assert.Equal(0, Cell(page, "f5"));
    }

    [Fact]
    public void PvButtonReplaysTheLineUntilReturnOrItsEnd()
    {
        using var phone = new PhoneSession();
        var page = phone.OpenGame();
        // "tap c4" picks the PV button labelled c4, and ">" plays its first move: black's c4 flips
        // d4, and return becomes enabled.
        Assert.Contains("button btnNormalBackClicked: return (enabled)", phone.Do("tap c4", "tap >", "screen"));
        Assert.Equal(1, Cell(page, "c4"));
        Assert.Equal(1, Cell(page, "d4"));
        // While a PV is shown, the board draws none of the position's -2 scores.
        Assert.DoesNotContain(">-2<", Board(phone));
        phone.Do("tap >");
        Assert.Equal(2, Cell(page, "e3"));
        Assert.Equal(2, Cell(page, "e4"));
        // "<" inside the PV undoes e3, white's reply that had also flipped e4.
        phone.Do("tap <");
        Assert.Equal(0, Cell(page, "e3"));
        // Stepping past the PV's last move leaves it: return is disabled, c4 is empty and the -2
        // scores of position 0 come back.
        var screen = phone.Do("tap >", "tap >", "tap >", "tap >", "screen");
        Assert.Contains("button btnNormalBackClicked: return (disabled)", screen);
        Assert.Equal(0, Cell(page, "c4"));
        Assert.Contains(">-2<", Board(phone));
        // Return from inside a PV started at position 1 goes back to that position, with f5 played
        // and c3 still empty.
        screen = phone.Do("tap >", "tap d6", "tap >", "tap return", "screen");
        Assert.Contains("label PutNumber: 1", screen);
        Assert.Contains("button btnNormalBackClicked: return (disabled)", screen);
        Assert.Equal(0, Cell(page, "c3"));
        Assert.Equal(1, Cell(page, "f5"));
    }

    [Fact]
    public void TouchesPlayOwnMovesForTheSideToMove()
    {
        using var phone = new PhoneSession();
        var page = phone.OpenGame();
        // At position 1 white is to move and c3 flips nothing for white, so the touch is ignored
        // and real stays false.
        phone.Do("tap >", Touch("c3"));
        Assert.False(page.real);
        Assert.Equal(0, Cell(page, "c3"));
        Assert.Equal(2, Cell(page, "d4"));
        // f4 is legal for white: it flips e4 and turns on own play.
        phone.Do(Touch("f4"));
        Assert.True(page.real);
        Assert.Equal(2, Cell(page, "f4"));
        Assert.Equal(2, Cell(page, "e4"));
        // Own moves alternate sides, so black's e3 takes e4 back.
        phone.Do(Touch("e3"));
        Assert.Equal(1, Cell(page, "e3"));
        Assert.Equal(1, Cell(page, "e4"));
        // Within own play, "<" and ">" undo and redo the moves played.
        phone.Do("tap <");
        Assert.Equal(0, Cell(page, "e3"));
        phone.Do("tap >");
        Assert.Equal(1, Cell(page, "e3"));
        // Return ends own play and restores the history position, clearing f4.
        Assert.Contains("label PutNumber: 1", phone.Do("tap return", "screen"));
        Assert.False(page.real);
        Assert.Equal(0, Cell(page, "f4"));
    }

    [Fact]
    public void AfterAPassTheSideThatCanMovePlays()
    {
        using var phone = new PhoneSession();
        var page = phone.OpenGame("pass.json");
        // After white's h6 at position 8 black has no move, so white plays c5 and black d6.
        phone.Do("tap >", "tap >", "tap >", "tap >", "tap >", "tap >", "tap >", "tap >", Touch("c5"));
        Assert.Equal(2, Cell(page, "c5"));
        Assert.Equal(2, Cell(page, "d5"));
        phone.Do("tap return", "tap c5", "tap >");
        Assert.Equal(2, Cell(page, "c5"));
        phone.Do(Touch("d6"));
        Assert.Equal(1, Cell(page, "d6"));
        // Back at position 7, touching h6 and then c5 lets white play both own moves in a row, as
        // in the game.
        phone.Do("tap return", "tap return", "tap <", Touch("h6"), Touch("c5"));
        Assert.Equal(2, Cell(page, "h6"));
        Assert.Equal(2, Cell(page, "c5"));
        // Position 7 has no PV, and its "-" button brings back the position with neither move.
        phone.Do("tap btnpv1Clicked");
        Assert.Equal(0, Cell(page, "h6"));
        Assert.Equal(0, Cell(page, "c5"));
    }

    /// <summary>
    /// Takes the path from the share line printed after answering yes; with no such line the path
    /// is empty and reading it throws, failing the test.
    /// </summary>
    static Game Saved(PhoneSession phone, string output)
    {
        var path = Regex.Match(output, "share: JSONファイル共有: (.*)").Groups[1].Value.Trim();
        return JsonSerializer.Deserialize<Game>(File.ReadAllText(path))!;
    }

    /// <summary>
    /// Counts board entries equal to 1 and to 2; the initial position gives [2, 2].
    /// </summary>
    static int[] Discs(PositionState position) => [position.Board.Count(b => b == 1), position.Board.Count(b => b == 2)];

    [Fact]
    public void SaveWritesThePvOrOwnMovesAndOffersToShare()
    {
        using var phone = new PhoneSession();
        phone.OpenGame();
        // Saving the plain game history is refused with an OK dialog.
        Assert.Contains("dialog: 確認: PV再生または割り込みで作成した棋譜だけ保存できます。 [OK]", phone.Do("tap Save"));
        Assert.Contains("dialog: 保存完了: 共有しますか？ [はい / いいえ]", phone.Do("answer OK", "tap c4", "tap >", "tap >", "tap Save"));
        var fromPv = Saved(phone, phone.Do("answer はい"));
        Assert.Equal("c4e3", fromPv.Kifu);
        // Positions cover the start and each PV move: after c4, 4 and 1 discs; after e3, 3 and 3.
        Assert.Equal([[2, 2], [4, 1], [3, 3]], fromPv.Positions.Select(Discs));
        // Board is flattened row by row, so index 2 * 8 + 4 = 20 is e3, where white just played.
        Assert.Equal(2, fromPv.Positions[2].Board[2 * 8 + 4]);

        // Answering no still saves but prints no share line, so the file is found by scanning the
        // folder.
        phone.Do("tap return", "tap >", Touch("f4"), Touch("e3"), "tap Save");
        Assert.DoesNotContain("share:", phone.Do("answer いいえ"));
        var saveDir = Path.Combine(phone.Phone.AppDataDirectory, "EdaxSave");
        var fromPlay = Directory.GetFiles(saveDir).Select(f => JsonSerializer.Deserialize<Game>(File.ReadAllText(f))!).Single(g => g.Kifu != "c4e3");
        Assert.Equal("f5f4e3", fromPlay.Kifu);
        // Own play from position 1 keeps the history move f5 in front, giving four positions
        // numbered 0 to 3.
        Assert.Equal([0, 1, 2, 3], fromPlay.Positions.Select(p => p.MoveCount));
        Assert.Equal([[2, 2], [4, 1], [3, 3], [5, 2]], fromPlay.Positions.Select(Discs));
        // Each save writes its own file, so the two saves leave two files.
        Assert.Equal(2, Directory.GetFiles(saveDir, "g*.json").Length);
    }

    [Fact]
    public void SaveAfterLeftOwnPlayHoldsOnlyTheLineOnScreen()
    {
        using var phone = new PhoneSession();
        phone.OpenGame();
        // Return drops the own move f4, so the save after the d6 PV holds only f5 and the two PV
        // moves.
        var returnedToHistory = Saved(phone, phone.Do("tap >", Touch("f4"), "tap return", "tap d6", "tap >", "tap >", "tap Save", "answer はい"));
        Assert.Equal("f5d6c3", returnedToHistory.Kifu);
        Assert.Equal([0, 1, 2, 3], returnedToHistory.Positions.Select(p => p.MoveCount));
        // Tapping the f6 PV during own play replaces f4 with the PV's line.
        var pvDuringPlay = Saved(phone, phone.Do("tap return", Touch("f4"), "tap f6", "tap >", "tap >", "tap Save", "answer はい"));
        Assert.Equal("f5f6d3", pvDuringPlay.Kifu);
        Assert.Equal([0, 1, 2, 3], pvDuringPlay.Positions.Select(p => p.MoveCount));
        // Return after the own move c5 goes back into the d6 PV, and ">" carries it on to c3,
        // black's disc at index 2 * 8 + 2.
        var returnedToPv = Saved(phone, phone.Do("tap return", "tap d6", "tap >", Touch("c5"), "tap return", "tap >", "tap Save", "answer はい"));
        Assert.Equal("f5d6c3", returnedToPv.Kifu);
        Assert.Equal([0, 1, 2, 3], returnedToPv.Positions.Select(p => p.MoveCount));
        Assert.Equal(1, returnedToPv.Positions[3].Board[2 * 8 + 2]);
    }

    [Fact]
    public void MenuGoesBackAndDeleteOpensTheFilesApp()
    {
        using var phone = new PhoneSession();
        phone.OpenGame();
        // Delete shows an OK dialog, and OK then launches the Files app at the storage root.
        Assert.Contains("dialog: ファイル削除: Filesアプリで 該当のフォルダを開き、該当するJSONファイルを削除してください。 [OK]", phone.Do("tap Delete"));
        Assert.Contains("launch: content://com.android.externalstorage.documents/root/primary", phone.Do("answer OK"));
        Assert.Contains("page: MainPage", phone.Do("tap Menu"));
        Assert.IsType<MainPage>(phone.Phone.Page);
    }

    [Fact]
    public void BoardDrawsDiscsLabelsAndScoresButNo999()
    {
        using var phone = new PhoneSession();
        phone.OpenGame();
        var svg = Board(phone);
        // The initial position has two discs of each colour, sixteen coordinate labels and four -2
        // scores for the four opening moves, with one red item for f5, the move played.
        Assert.Equal(2, Count(svg, "<ellipse[^>]*fill=\"#000000\""));
        Assert.Equal(2, Count(svg, "<ellipse[^>]*fill=\"#FFFFFF\""));
        Assert.Equal(16, Count(svg, ">[a-h1-8]</text>"));
        Assert.Equal(4, Count(svg, ">-2</text>"));
        Assert.Equal(1, Count(svg, "#FF0000"));
        Assert.DoesNotContain(">999<", svg);
    }

    [Fact]
    public async Task OnTouchAsyncShowsABoardForAMomentAndRestores()
    {
        SharedValues.ControlL = 400;
        var drawable = new GraphicsDrawable { Cells = OthelloDataAnalyzer.Engine.Board.CreateInitial().ToCells() };
        // Draws the drawable into a 400 by 400 rectangle and counts the disc ellipses.
        int Discs()
        {
            var canvas = new Phone.SvgCanvas();
            drawable.Draw(canvas, new RectF(0, 0, 400, 400));
            return Count(canvas.ToSvg(400, 400), "<ellipse");
        }
        var full = new int[8, 8];
        full[0, 0] = 1;
        // The call is started but not awaited, so the one-disc board in full is on show while it
        // runs.
        var touch = drawable.OnTouchAsync(new GraphicsView(), full, new short[8, 8], CancellationToken.None);
        Assert.Equal(1, Discs());
        // Once the task ends, the four discs of the starting cells are drawn again.
        await touch;
        Assert.Equal(4, Discs());
        // With a token already cancelled, the call returns with the starting board still drawn.
        await drawable.OnTouchAsync(new GraphicsView(), full, new short[8, 8], new CancellationToken(true));
        Assert.Equal(4, Discs());
    }
}
