/*
 * Models Othello positions as two 64-bit masks, one per colour, with bit index y * 8 + x, and
 * supplies flip calculation, legal-move generation and board drawing for MAUI. GetAnalyzeEdaxAsync
 * drives the analysis. It parses a move string and, for each ply, calls EvaluatePosition, which
 * starts an Edax process, replays the moves so far and reads its hint table. It then updates an
 * [x, y] int board through ApplyMove and FlipCalculator, and uses MoveGenerator to detect a pass.
 * GraphicsDrawable paints one [x, y] board and score grid, or briefly a touched HitItem in their
 * place. OthelloEngine keeps a list of Board values and judges the game from the last one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using OthelloDataAnalyzer.Engine.Data;

namespace OthelloDataAnalyzer.Engine
{
    /// <summary>
    /// Converts between (x, y) squares and single-bit masks. Every helper here uses bit index y * 8
    /// + x, so (0, 0) is bit 0 and (7, 7) is bit 63.
    /// </summary>
    public static class BitBoardUtils
    {
        // --- 座標とビット位置の変換 ---

        public static ulong SquareToBitXY(int x, int y)
        {
            // bit index = y * 8 + x
            int idx = y * 8 + x;
            // For x=3, y=4 the index is 35, so the mask is 1UL << 35. Coordinates are not
            // range-checked, and C# uses only the low six bits of a ulong shift count, so an index
            // of 64 or more wraps around.
            return 1UL << idx;
        }

        /// <summary>
        /// Same mapping as SquareToBitXY; Board.GetCell, FlipCalculator and CellsToBitboard all
        /// rely on this y * 8 + x order.
        /// </summary>
        public static ulong XYToBit(int x, int y)
        {
            return 1UL << (y * 8 + x);
        }

        /// <summary>
        /// Inverse of XYToBit: bit 35 gives x=3, y=4.
        /// </summary>
        public static void BitToXY(int bit, out int x, out int y)
        {
            x = bit % 8;   // 列
            y = bit / 8;   // 行
        }

        // --- row, col から 1 マスビットを作る（分かりやすい版） ---
        public static ulong SquareToBit(int row, int col)
        {
            // Takes the row first, so SquareToBit(r, c) equals XYToBit(c, r); passing (x, y) here
            // instead selects the transposed square.
            int bitIndex = row * 8 + col;
            return 1UL << bitIndex;
        }

        /// <summary>
        /// cells is indexed [x, y] like every other board array in this file. Each square whose
        /// value equals color sets its bit, so passing 0 returns the empty squares.
        /// </summary>
        public static ulong CellsToBitboard(int[,] cells, int color) // color = 1 or 2
        {
            ulong board = 0;
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    if (cells[x, y] == color)
                    {
                        board |= XYToBit(x, y);
                    }
                }
            }
            return board;
        }

        /// <summary>
        /// True only for a1, h1, a8 and h8, where both coordinates are 0 or 7.
        /// </summary>
        public static bool IsCorner(int x, int y)
        {
            return (x == 0 || x == 7) && (y == 0 || y == 7);
        }
    }

    /// <summary>
    /// A position as a value type: one mask per colour plus the side to move. Assigning it copies
    /// all three fields, which is why Clone can simply return this.
    /// </summary>
    public struct Board
    {
        public ulong Black;
        public ulong White;
        public bool BlackToMove;

        public Board(ulong black, ulong white, bool blackToMove)
        {
            Black = black;
            White = white;
            BlackToMove = blackToMove;
        }
        public Board Clone()
        {
            return this;
        }
        /// <summary>
        /// Builds the standard start position: black on d5 and e4, white on d4 and e5, with black
        /// to move.
        /// </summary>
        public static Board CreateInitial()
        {
            // 黒(1)が d5=(3,4), e4=(4,3)
            var black = BitBoardUtils.XYToBit(3, 4) |
                        BitBoardUtils.XYToBit(4, 3);
            // 白(2)が e5=(4,4), d4=(3,3)
            var white = BitBoardUtils.XYToBit(4, 4) |
                        BitBoardUtils.XYToBit(3, 3);
            return new Board(black, white, true);
        }

        /// <summary>
        /// Produces an [x, y] array of 0, 1 or 2, the layout that GetAnalyzeEdaxAsync and
        /// GraphicsDrawable read.
        /// </summary>
        public int[,] ToCells()
        {
            var cells = new int[8, 8];
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    cells[x, y] = GetCell(x, y);
            return cells;
        }

        public int GetCell(int x, int y)
        {
            int bitIndex = y * 8 + x;
            ulong mask = 1UL << bitIndex;
            // Black is tested first, so a bit set in both masks reads as black.
            if ((Black & mask) != 0) return 1;
            if ((White & mask) != 0) return 2;
            return 0;
        }
    }

    /// <summary>
    /// Immutable position key. For the start position with black to move, ToString gives
    /// "B:0000000810000000:0000001008000000".
    /// </summary>
    public readonly struct BoardKey
    {
        public readonly ulong Black;
        public readonly ulong White;
        public readonly bool BlackToMove;

        public BoardKey(ulong black, ulong white, bool blackToMove)
        {
            Black = black;
            White = white;
            BlackToMove = blackToMove;
        }

        // 文字列変換
        public override string ToString()
            => $"{(BlackToMove ? "B" : "W")}:{Black:X16}:{White:X16}";

        /// <summary>
        /// Inverse of ToString. Any first part other than "B" means white to move, and
        /// Convert.ToUInt64 throws on text that is not hex.
        /// </summary>
        public static BoardKey Parse(string s)
        {
            var parts = s.Split(':');
            // Exactly three colon-separated parts are required.
            if (parts.Length != 3) throw new FormatException("Invalid BoardKey: " + s);
            var blackToMove = parts[0] == "B";
            var black = Convert.ToUInt64(parts[1], 16);
            var white = Convert.ToUInt64(parts[2], 16);
            return new BoardKey(black, white, blackToMove);
        }
    }

    /// <summary>
    /// Finds the discs a move flips. It walks outward with column and row coordinates, so a walk
    /// stops at the board edge instead of wrapping to the next row.
    /// </summary>
    public static class FlipCalculator
    {
        // 方向ベクトル（ビット位置の差分として）
        // 右, 左, 下, 上, 左下, 右下, 右上, 左上
        static readonly int[] Directions = new[] { +1, -1, +8, -8, +7, +9, -7, -9 };

        /// <summary>
        /// move should hold one bit; only its lowest set bit is used. Example: me on (0,0), opp on
        /// (1,0) and (2,0), move at (3,0). The leftward ray captures (2,0) and (1,0), reaches me at
        /// (0,0), and both bits are returned.
        /// </summary>
        public static ulong ComputeFlips(ulong me, ulong opp, ulong move)
        {
            ulong flips = 0UL;

            // move のビット位置 (0〜63) を取得
            int pos = BitOperations.TrailingZeroCount(move);
            int x = pos % 8;     // 列
            int y = pos / 8;     // 行

            foreach (int dir in Directions)
            {
                // captured gathers opponent discs along one ray and is kept only if the ray ends
                // on one of me's discs.
                ulong captured = 0UL;

                int cx = x;
                int cy = y;

                while (true)
                {
                    cx += DirX(dir);
                    cy += DirY(dir);

                    if (cx < 0 || cx >= 8 || cy < 0 || cy >= 8)
                        break;

                    int idx = cy * 8 + cx;
                    ulong mask = 1UL << idx;

                    // Reaching an own disc commits the ray. If the own disc is adjacent, captured
                    // is still zero and nothing is added.
                    if ((me & mask) != 0UL)
                    {
                        flips |= captured;
                        break;
                    }
                    // An empty square ends the ray without flipping anything.
                    if ((opp & mask) == 0UL)
                        break;

                    captured |= mask;
                }
            }

            // The placed square itself is never part of the result.
            return flips;
        }
        /// <summary>
        /// DirX and DirY turn each bit delta into a column and row step, for example +7 into (-1,
        /// +1) and -9 into (-1, -1).
        /// </summary>
        static int DirX(int dir) => dir == +1 ? 1 : dir == -1 ? -1 : dir == +8 ? 0 : dir == -8 ? 0 : dir == +7 ? -1 : dir == +9 ? 1 : dir == -7 ? 1 : dir == -9 ? -1 : 0;
        static int DirY(int dir) => dir == +1 ? 0 : dir == -1 ? 0 : dir == +8 ? 1 : dir == -8 ? -1 : dir == +7 ? 1 : dir == +9 ? 1 : dir == -7 ? -1 : dir == -9 ? -1 : 0;

    }







    /// <summary>
    /// Pairs a board with its score grid so GraphicsDrawable can draw them briefly in place of its
    /// own. The arrays are kept by reference, so later changes to them show while the item is
    /// drawn.
    /// </summary>
    public class HitItem
    {
        public int[,] Cells { get; }
        public short[,] Cells2 { get; }

        public HitItem(int[,] cells, short[,] cells2)
        {
            Cells = cells;
            Cells2 = cells2;
        }
    }
    /// <summary>
    /// Paints the green field, grid, a-h and 1-8 labels, discs and per-square scores, all sized
    /// from SharedValues.ControlL.
    /// </summary>
    public class GraphicsDrawable : IDrawable
    {
        // 描画対象の盤面データ
        public int[,] Cells { get; set; } = new int[8, 8];
        /// <summary>
        /// Per-square scores; the value 999 means no score, and that square's text is not drawn.
        /// </summary>
        public short[,] Cells2 { get; set; } = new short[8, 8];
        /// <summary>
        /// NextX and NextY name the square whose score is drawn in red; -1 matches no square.
        /// </summary>
        public int NextX { get; set; } = -1;
        public int NextY { get; set; } = -1;
        public bool ShowCells2 { get; set; } = true;


        /// <summary>
        /// Temporary boards shown over Cells; the last one added is drawn. The list is read and
        /// changed only while locked on itself.
        /// </summary>
        public List<HitItem> HitItems { get; } = new();

        // タッチ処理を受け取る関数
        public async Task OnTouchAsync(IGraphicsView view, int[,] cells, short[,] cells2, CancellationToken token)
        {
            // A token that is already cancelled returns before anything is shown.
            if (token.IsCancellationRequested) return;

            var item = new HitItem(cells, cells2);
            lock (HitItems) HitItems.Add(item); // スレッド安全のためロック

            // Invalidate asks the view to redraw, so Draw picks up the new item.
            view.Invalidate();

            // 表示を一定時間維持
            try
			{
				// Waits about 30 ms. Cancellation cuts the wait short, but the item is still
				// removed below.
				await Task.Delay(30, token);
			}
			catch (TaskCanceledException) { }

            // 一定時間後に削除して元の表示に戻す
            lock (HitItems) HitItems.Remove(item);

            // Remove deletes this exact instance, so overlapping touches each remove only their
            // own entry; this redraw shows the previous item or Cells again.
            view.Invalidate();
        }

        // 描画処理
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            
            DrawBoard(canvas, dirtyRect);
        }

        private void DrawBoard(ICanvas canvas, RectF dirtyRect)
        {
            // Every exit path, including the early return, pairs this SaveState with RestoreState.
            canvas.SaveState();
            canvas.ClipRectangle(dirtyRect);

            // While a touch is shown, its board is drawn in place of Cells and Cells2.
            HitItem? hit;
            lock (HitItems) hit = HitItems.LastOrDefault();
            var cells = hit?.Cells ?? Cells;
            var cells2 = hit?.Cells2 ?? Cells2;

            // A ControlL of zero or less draws nothing.
            int L = SharedValues.ControlL;
            if (L <= 0)
			{
				canvas.RestoreState();
				return;
			}


			// The border is about L * 8 / 140 rounded: L=600 gives 34, then mag=(600-68)/8≈67 and
			// offset=600-(34+536)=30.
			int border = (int)(((float)L / 140 * 8 * 10 + 5) / 10);
            int mag = (int)(((L - border * 2) / 8f * 10 + 5) / 10);
            int offset = L - (border + mag * 8);

            // The disc radius is 38% of a cell: mag 67 gives r = 25.
            int r = (int)(mag * 0.38f);

            // Field is widened by the gap between offset and border on each side so the grid sits
            // inside the green area.
            var fieldRect = new RectF(border, border, mag*8 + (offset - border) * 2, mag*8 + (offset - border) * 2);
            // With L=600, offset - border is -4, so fieldRect starts at 34 and is 528 wide, while
            // the grid runs from 30 to 566.
            canvas.SetFillPaint(new SolidPaint(Colors.Green), fieldRect);
            canvas.FillRoundedRectangle(fieldRect, 1);

            canvas.StrokeColor = Colors.Black;
            canvas.StrokeSize = 2;
            canvas.DrawRectangle(fieldRect);

            // 縦線と横線を描く
            for (int i = 0; i < 9; i++)
            {
                // Nine lines per axis bound the eight cells, from offset to offset + 8 * mag.
                float pos = offset + i * mag;
                canvas.DrawLine(pos, offset, pos, offset + mag * 8);
                canvas.DrawLine(offset, pos, offset + mag * 8, pos);
            }

            // Cell centres indexed [x, y]: x is the column and y the row.
            var centers = new PointF[8, 8];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    centers[x, y] = new PointF(offset + mag * x + mag / 2f, offset + mag * y + mag / 2f);
                }
            }
            // Letters run along x and digits along y, matching square strings such as "d3" in the
            // analysis.
            var columnLabels = new[] { "a", "b", "c", "d", "e", "f", "g", "h" };
            var rowLabels = new[] { "1", "2", "3", "4", "5", "6", "7", "8" };

            // The label font is a quarter of a cell; the score font is set again inside the disc
            // loop.
            canvas.FontSize = mag * 0.25f;

            // fw and fh size the label boxes. Row labels sit left of the grid and column labels
            // above it.
            float fw = mag * 0.6f;
            float fh = mag * 0.4f;

            for (int i = 0; i < 8; i++)
            {
                //行ラベル
                canvas.DrawString(
                    rowLabels[i],
                    offset - fh * 2,              // 左側に表示
                    offset + i * mag + mag / 2 - fw / 2,
                    fw, fw,
                    HorizontalAlignment.Right,
                    VerticalAlignment.Center);

                //列ラベル
                canvas.DrawString(
                    columnLabels [i],
                    offset + i * mag + mag / 2 - fw / 2,
                    offset - fw,
                    fw, fw,
                    HorizontalAlignment.Center,
                    VerticalAlignment.Center);

            }

            // 丸を描く部分
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    var center = centers[x, y];
                    // A value of 1 draws black and 2 draws white; any other value draws no disc.
                    if (cells[x, y] == 1)
                    {
                        canvas.FillColor = Colors.Black;
                        canvas.FillCircle(center, r);
                    }
                    else if (cells[x, y] == 2)
                    {
                        canvas.FillColor = Colors.White;
                        canvas.FillCircle(center, r);
                    }
                    // Scores are drawn after the disc, so the text sits on top of it. The 999 skip
                    // matches the fill in GetAnalyzeEdaxAsync.
                    if (ShowCells2 && cells2[x, y] != 999)
                    {
                        // Reset on every square because the labels above used a smaller size.
                        canvas.FontSize = mag * 0.45f;
                        canvas.FontColor = Colors.White;
                        if (x == NextX && y == NextY)
                        {
                            canvas.FontColor = Colors.Red;
                        }
                        canvas.DrawString(
                        cells2[x, y].ToString(),
                        center.X - mag * 0.4f,
                        center.Y - mag * 0.3f,
                        mag * 0.8f,
                        mag * 0.6f,
                        HorizontalAlignment.Center,
                        VerticalAlignment.Center);
                    }
                }
            }
            canvas.RestoreState();
        }

    }
    /// <summary>
    /// Runs the whole-game analysis and provides the [x, y] board update that it uses.
    /// </summary>
    public static class LegalMoveHelper
    {
        /// <summary>
        /// Runs on the thread pool, so progress.Report is called from that thread. Snapshot t in
        /// Cells is the board before move t, and Cells2 at t holds the candidate scores for that
        /// position.
        /// </summary>
        public static async Task<AnalyzeResult> GetAnalyzeEdaxAsync(string kifu, IProgress<string> progress = null)
        {
            return await Task.Run(() =>
            {
                AnalyzeResult result = new AnalyzeResult();

                // -------------------------------
                // 盤面配列インデックス初期化（Cells2 を 999 にする）
                // -------------------------------
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        for (int t = 0; t < 60; t++)
                            result.Cells2[x, y, t] = 999;

                // The same start position as Board.CreateInitial, in [x, y] form: black on e4 and
                // d5, white on d4 and e5.
                int[,] boardLocalCells = new int[8, 8];
                boardLocalCells[4, 3] = 1;
                boardLocalCells[3, 4] = 1;
                boardLocalCells[3, 3] = 2;
                boardLocalCells[4, 4] = 2;

                // turn 1 is black and 2 is white. moves counts analysed plies and is the third
                // index into Cells and Cells2.
                int turn = 1;
                int moves = 0;

                // -------------------------------
                // 初期盤面を Cells[x][y][0] に保存
                // -------------------------------
                CopyBoard(boardLocalCells, result.Cells, moves);

                // -------------------------------
                // Edax 着手履歴作成
                // -------------------------------
                List<string> edaxMoves = new();
                // The moves played so far, replayed into a fresh Edax process for each position.
                List<string> history = new();

                // Reads two characters at a time with no resyncing, so one extra character shifts
                // every later pair. Pairs that are not a-h followed by 1-8 are dropped, and an odd
                // last character is ignored. For example, "F5d6" gives f5 and d6.
                for (int i = 0; i + 1 < kifu.Length; i += 2)
                {
                    string sq = kifu.Substring(i, 2).ToLower();
                    if (sq[0] >= 'a' && sq[0] <= 'h' && sq[1] >= '1' && sq[1] <= '8')
                    {
                        edaxMoves.Add(sq);
                    }
                }

                // -------------------------------
                // 棋譜の各手を順番に解析
                // -------------------------------
                for (int idx = 0; idx < edaxMoves.Count; idx++)
                {
                    string actual = edaxMoves[idx];
                    // A letter a-h gives x 0-7 and a digit 1-8 gives y 0-7, so "f5" gives x=5,
                    // y=4.
                    int actualX = actual[0] - 'a';
                    int actualY = actual[1] - '1';

                    // Reports the index of the ply being analysed.
                    progress?.Report($"{moves} 手目を分析中...");

                    // Evaluates the position before the played move. actual lets EvaluatePosition
                    // add a score for that move when it is not among the hints.
                    List<MoveEval> rows = EvaluatePosition(history, turn, boardLocalCells, actual);

                    // --- 候補手一覧を Candidates に追加 ---
                    result.Candidates.Add(
                        rows.Select(e => new CandidateMove
                        {
                            X = e.X,
                            Y = e.Y,
                            Score = e.Score,
                            PV = e.PV
                        }).ToList()
                    );

                    // --- Cells2 に候補手のスコアを登録 ---
                    foreach (var m in rows)
                    {
                        // Only candidate squares receive a score; all other squares keep 999. If a
                        // square appears twice, the later row wins.
                        result.Cells2[m.X, m.Y, moves] = m.Score;
                    }

                    // -------------------------------
                    // 次の手を進める
                    // -------------------------------
                    ApplyMove(boardLocalCells, actualX, actualY, turn);
                    // History is extended only after the position has been evaluated, so Edax
                    // always sees the position before the current move.
                    history.Add(actual);
                    turn = (turn == 1) ? 2 : 1;
                    // A side with no legal move passes, so the side that just moved plays again.
                    if (MoveGenerator.GenerateLegalMoves(BitBoardUtils.CellsToBitboard(boardLocalCells, turn), BitBoardUtils.CellsToBitboard(boardLocalCells, 3 - turn)) == 0)
                        turn = (turn == 1) ? 2 : 1;
                    // moves now indexes the snapshot of the position after this move.
                    moves++;

                    // At 60 the loop stops before CopyBoard, because index 60 lies outside the
                    // 0..59 range of the third dimension.
                    if (moves >= 60) break;

                    // 次の盤面を描画用に保存
                    CopyBoard(boardLocalCells, result.Cells, moves);
                }
                // Candidates has MoveCount entries. Cells holds snapshots 0..MoveCount, except
                // that after 60 plies the final board is not stored.
                result.MoveCount = moves;
                return result;  // ← ここが UI に返す結果
            });

        }


        // ========================
        // 盤面コピー
        // ========================
        static void CopyBoard(int[,] src, int[,,] dst, int idx)
        {
            // Writes one ply slice; idx must be within 0..59.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    dst[x, y, idx] = src[x, y];
        }

        // ========================
        // 手の適用
        // ========================
        public static void ApplyMove(int[,] cells, int x, int y, int turn)
        {
            // 現在の盤面をビットボードに変換
            ulong black = BitBoardUtils.CellsToBitboard(cells, 1);
            ulong white = BitBoardUtils.CellsToBitboard(cells, 2);

            // turn 1 plays black and any other value plays white.
            ulong moveBit = BitBoardUtils.XYToBit(x, y);

            // 手番側
            ulong me = turn == 1 ? black : white;
            ulong opp = turn == 1 ? white : black;

            // 反転する石を計算
            ulong flips = FlipCalculator.ComputeFlips(me, opp, moveBit);

            // 非合法手の場合は盤面を更新しない
            if (flips == 0UL)
                return;

            // 石を置く＋反転処理
            if (turn == 1)
            {
                // The placed stone and the flipped discs join black, and the flipped discs leave
                // white.
                black |= moveBit | flips;
                white &= ~flips;
            }
            else
            {
                white |= moveBit | flips;
                black &= ~flips;
            }

            // ビットボード → cells[,] に戻す（描画用）
            for (int yy = 0; yy < 8; yy++)
            {
                for (int xx = 0; xx < 8; xx++)
                {
                    // Every square is rewritten from the masks, so cells ends up holding only 0, 1
                    // or 2.
                    ulong bit = BitBoardUtils.XYToBit(xx, yy);

                    if ((black & bit) != 0)
                        cells[xx, yy] = 1;
                    else if ((white & bit) != 0)
                        cells[xx, yy] = 2;
                    else
                        cells[xx, yy] = 0;
                }
            }
        }


        // ========================
        // Edax 分析（候補手一覧）
        // ========================
        static List<MoveEval> EvaluatePosition(
            List<string> history, int turn, int[,] cells, string actualMove)
        {
            // Starts a new Edax process on each call, replays history from a new game, sends "hint
            // 5", and parses the rows that follow the header containing "depth|score" until a
            // blank line.
            List<MoveEval> list = new();

            // Input and output are redirected so commands can be written and replies read line by
            // line; the working folder is the folder of EdaxPath.
            ProcessStartInfo psi = new()
            {
                FileName = SharedValues.EdaxPath,
                WorkingDirectory = Path.GetDirectoryName(SharedValues.EdaxPath),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using var proc = new Process { StartInfo = psi };
            // Start throws if the executable cannot be launched, which leaves the task from
            // GetAnalyzeEdaxAsync faulted.
            proc.Start();

            var sw = proc.StandardInput;
            var sr = proc.StandardOutput;

            sw.WriteLine("mode 3");
            sw.WriteLine("level 21");
            sw.WriteLine("new");

            foreach (var mv in history)
                sw.WriteLine("play " + mv);

            // Flushing pushes the commands to Edax before the read loop blocks waiting for output.
            sw.Flush();
            sw.WriteLine("hint 5");
            sw.Flush();

            string line;
            bool parsing = false;

            while ((line = sr.ReadLine()) != null)
            {
                // Rows are parsed only after the table header has been seen.
                if (line.Contains("depth|score"))
                {
                    parsing = true;
                    continue;
                }

                // Separator rows starting with "------+" are skipped, and a blank line ends the
                // table.
                if (parsing && !line.StartsWith("------+"))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        break;

                    // Splitting on runs of whitespace puts depth in cols[0] and score in cols[1].
                    var cols = Regex.Split(line.Trim(), @"\s+");

                    string sq = "";
                    int? sqIndex = null;

                    // The first column that looks like a square, in either case, is the candidate
                    // move.
                    for (int i = 0; i < cols.Length; i++)
                    {
                        if (Regex.IsMatch(cols[i], @"^[A-H][1-8]$", RegexOptions.IgnoreCase))
                        {
                            sq = cols[i].ToLower();
                            sqIndex = i;
                            break;
                        }
                    }
                    // Rows without a square column are skipped. Otherwise cols[1] goes through
                    // int.Parse, which throws on anything but a plain signed integer. The PV
                    // starts with the candidate square itself, in lower case.
                    if (sqIndex.HasValue)
                    {
                        // depth → cols[0]
                        // score → cols[1]
                        int score = int.Parse(cols[1]);

                        // 候補手から後ろを PV として取り出す
                        List<string> pv = cols.Skip(sqIndex.Value).Select(s => s.ToLower()).ToList();

                        // "c4" gives x=2, y=3.
                        int x = sq[0] - 'a';
                        int y = sq[1] - '1';

                        // The score is narrowed to short for storage.
                        list.Add(new MoveEval
                        {
                            X = (byte)x,
                            Y = (byte)y,
                            Score = (short)score,
                            PV = pv
                        });
                    }
                }
            }
            // -------------------------------
            // 実際の手が候補手に含まれていない → analyze で評価する
            // -------------------------------
            bool actualFound = list.Any(r =>
                $"{(char)('a' + r.X)}{(char)('1' + r.Y)}".ToLower() == actualMove);

            // Each candidate is rebuilt as a square string and compared with actualMove. If none
            // matches, the move is played and "analyze" is sent to score it.
            if (!actualFound && !string.IsNullOrWhiteSpace(actualMove))
            {
                sw.WriteLine("play " + actualMove);
                sw.WriteLine("analyze");
                sw.Flush();

                bool parsing2 = false;
                // 999 stays when no score line is found, and GraphicsDrawable treats that value as
                // no score.
                int verifiedScore = 999;

                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Contains("ply") && line.Contains("score"))
                    {
                        parsing2 = true;
                        continue;
                    }

                    if (parsing2)
                    {
                        // The first square followed by a signed integer gives the score: "f5 -6"
                        // yields -6.
                        var m = Regex.Match(
                            line,
                            @"([a-h][1-8])\s+([+-]?\d+)",
                            RegexOptions.IgnoreCase);

                        if (m.Success)
                        {
                            verifiedScore = int.Parse(m.Groups[2].Value);
                            break;
                        }

                        // A line starting with "Black |" or "White |" stops the search.
                        if (line.StartsWith("Black |") || line.StartsWith("White |"))
                            break;
                    }
                }

                int x2 = actualMove[0] - 'a';
                int y2 = actualMove[1] - '1';

                // The added row has an empty PV and the analyze score, or 999.
                list.Add(new MoveEval
                {
                    X = (byte)x2,
                    Y = (byte)y2,
                    Score = (short)verifiedScore,
                });

                // undo takes the probe move back before quitting.
                sw.WriteLine("undo");
                sw.Flush();
            }

            sw.WriteLine("quit");
            sw.Flush();
            // WaitForExit has no timeout, so this call returns only after Edax exits; using then
            // disposes the process.
            proc.WaitForExit();

            return list;
        }
    }

    /// <summary>
    /// Plays a move on a Board value and returns the next position with the other side to move.
    /// Legality is not checked, so a move that flips nothing is still placed, and passes are not
    /// handled.
    /// </summary>
    public static class MoveApplier
    {
        // 8方向のベクトル（ビット位置の差分として）
        static readonly int[] Directions = { +1, -1, +8, -8, +7, +9, -7, -9 };

        // boardから1手打って新しいboardを返す
        public static Board ApplyMove(Board b, ulong move)
        {
            // me and opp are chosen by the side to move, so one code path serves both colours.
            ulong me = b.BlackToMove ? b.Black : b.White;
            ulong opp = b.BlackToMove ? b.White : b.Black;

            ulong flips = ComputeFlips(me, opp, move);

            me |= move | flips;
            opp &= ~flips;

            // The colours are mapped back: if white moved, me is white, so Board(opp, me, true)
            // puts black first again.
            if (!b.BlackToMove)
                return new Board(opp, me, true);
            else
                return new Board(me, opp, false);
        }

        // 手を指したときに挟まれる石を計算
        private static ulong ComputeFlips(ulong me, ulong opp, ulong move)
        {
            ulong flips = 0;

            // move のビット位置 (0〜63) を取得
            int pos = BitOperations.TrailingZeroCount(move);
            int x = pos % 8;     // 列
            int y = pos / 8;     // 行

            // The same eight directions as FlipCalculator, as (dx, dy) pairs; the walk gives the
            // same result as FlipCalculator.ComputeFlips.
            int[] dx = { 1, -1, 0, 0, -1, 1, 1, -1 };
            int[] dy = { 0, 0, 1, -1, 1, 1, -1, -1 };

            for (int d = 0; d < 8; d++)
            {
                int cx = x;
                int cy = y;
                ulong captured = 0;

                while (true)
                {
                    cx += dx[d];
                    cy += dy[d];
                    if (cx < 0 || cx >= 8 || cy < 0 || cy >= 8) break;

                    int idx = cy * 8 + cx;
                    ulong mask = 1UL << idx;

                    // Opponent discs extend the run, and the loop continues to the next square.
                    if ((opp & mask) != 0)
                    {
                        captured |= mask;
                        continue;
                    }

                    // An own disc commits the run; an own disc or an empty square ends this
                    // direction.
                    if ((me & mask) != 0)
                    {
                        flips |= captured;
                    }
                    break;
                }
            }

            return flips;
        }
    }

    /// <summary>
    /// Computes all legal moves for one side at once, using a shift-and-mask fill for each of the
    /// eight directions.
    /// </summary>
    public static class MoveGenerator
    {
        /// <summary>
        /// Bit 0 is a1; a left shift by 1 moves east, so after each eastward shift the A-file mask
        /// drops what wrapped from h into a of the next row (the H-file mask likewise westward).
        /// </summary>
        public static ulong GenerateLegalMoves(ulong me, ulong opp)
        {
            // empty holds every square that neither side occupies.
            ulong empty = ~(me | opp);
            ulong legal = 0;

            // NOT_A_FILE clears bits 0, 8, ..., 56 (column a); NOT_H_FILE clears bits 7, 15, ...,
            // 63 (column h).
            ulong NOT_A_FILE = 0xfefefefefefefefeUL;
            ulong NOT_H_FILE = 0x7f7f7f7f7f7f7f7fUL;

            // 8 方向のシフト計算
            ulong temp;

            // East (→)
            temp = opp & ((me << 1) & NOT_A_FILE);
            // Five more steps cover runs of up to six opponent discs, the longest run that fits
            // between two squares on a line of eight.
            for (int i = 0; i < 5; i++) temp |= opp & ((temp << 1) & NOT_A_FILE);
            // A square is legal when the square just past a run, in line with one of me's discs,
            // is empty.
            legal |= empty & ((temp << 1) & NOT_A_FILE);

            // West (←)
            temp = opp & ((me >> 1) & NOT_H_FILE);
            for (int i = 0; i < 5; i++) temp |= opp & ((temp >> 1) & NOT_H_FILE);
            legal |= empty & ((temp >> 1) & NOT_H_FILE);

            // North (↑)
            temp = opp & (me << 8);
            // Vertical shifts need no mask, because bits shifted past bit 63 or below bit 0 simply
            // fall off.
            for (int i = 0; i < 5; i++) temp |= opp & (temp << 8);
            legal |= empty & (temp << 8);

            // South (↓)
            temp = opp & (me >> 8);
            for (int i = 0; i < 5; i++) temp |= opp & (temp >> 8);
            legal |= empty & (temp >> 8);

            // NE (↗)
            temp = opp & ((me << 9) & NOT_A_FILE);
            for (int i = 0; i < 5; i++) temp |= opp & ((temp << 9) & NOT_A_FILE);
            legal |= empty & ((temp << 9) & NOT_A_FILE);

            // NW (↖)
            temp = opp & ((me << 7) & NOT_H_FILE);
            for (int i = 0; i < 5; i++) temp |= opp & ((temp << 7) & NOT_H_FILE);
            // Each diagonal masks the file a wrapped bit would land on: eastward shifts (<<9 and
            // >>7) clear file a, and westward shifts (<<7 and >>9) clear file h.
            legal |= empty & ((temp << 7) & NOT_H_FILE);

            // SE (↘)
            temp = opp & ((me >> 7) & NOT_A_FILE);
            for (int i = 0; i < 5; i++) temp |= opp & ((temp >> 7) & NOT_A_FILE);
            legal |= empty & ((temp >> 7) & NOT_A_FILE);

            // SW (↙)
            temp = opp & ((me >> 9) & NOT_H_FILE);
            for (int i = 0; i < 5; i++) temp |= opp & ((temp >> 9) & NOT_H_FILE);
            legal |= empty & ((temp >> 9) & NOT_H_FILE);

            // For the start position with black to move, the result has four bits: d3, c4, f5 and
            // e6.
            return legal;
        }

        /// <summary>
        /// Checks the side to move only; a false result means that side must pass.
        /// </summary>
        public static bool HasAnyLegalMove(Board b)
        {
            ulong me = b.BlackToMove ? b.Black : b.White;
            ulong opp = b.BlackToMove ? b.White : b.Black;
            return GenerateLegalMoves(me, opp) != 0;
        }
    }


    /// <summary>
    /// One history entry; PlayedX and PlayedY are -1 when no square is recorded.
    /// </summary>
    public class BoardHistoryItem
    {
        public Board Board { get; set; }
        /// <summary>
        /// Null when AddHistory received no score grid.
        /// </summary>
        public short[,] EvalCells { get; set; }
        public int PlayedX { get; set; } = -1;
        public int PlayedY { get; set; } = -1;
    }

    public class OthelloEngine
    {
        /// <summary>
        /// Not read anywhere.
        /// </summary>
        private const int BOOK_MAX_PLY = 8;

        /// <summary>
        /// Exposes the live list, so callers see entries added later.
        /// </summary>
        public IReadOnlyList<BoardHistoryItem> BoardHistory => boardHistory;

        readonly List<BoardHistoryItem> boardHistory = new List<BoardHistoryItem>();


        public OthelloEngine() { }

        /// <summary>
        /// evalCells is copied into a new 8x8 array, so later changes by the caller do not reach
        /// the history, and null stays null. Board is a struct, so it is copied by value. evalCells
        /// must be at least 8x8.
        /// </summary>
        public void AddHistory(Board board, short[,] evalCells, int playedX = -1, int playedY = -1)
        {
            short[,] evalCopy = null;
            if (evalCells != null)
            {
                evalCopy = new short[8, 8];
                for (int x = 0; x < 8; x++)
                    for (int y = 0; y < 8; y++)
                        evalCopy[x, y] = evalCells[x, y];
            }

            boardHistory.Add(new BoardHistoryItem
            {
                Board = board,
                EvalCells = evalCopy,
                PlayedX = playedX,
                PlayedY = playedY
            });
        }


        public void ClearHistory() => boardHistory.Clear();




        /// <summary>盤面履歴から勝敗判定を行う</summary>
        public (int black, int white, string result) JudgeGame()
        {
            // With an empty history the result is (0, 0, "No Game").
            if (boardHistory.Count == 0) return (0, 0, "No Game");

            // Only the last stored board counts; PopCount gives each side's disc total, so 40
            // against 24 yields "Black Win".
            var lastBoard = boardHistory[boardHistory.Count - 1].Board;
            int black = BitOperations.PopCount(lastBoard.Black);
            int white = BitOperations.PopCount(lastBoard.White);

            string result = black > white ? "Black Win" :
                            white > black ? "White Win" : "Draw";
            return (black, white, result);
        }
    }
}
