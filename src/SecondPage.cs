/*
 * Shows a recorded Othello game read from a JSON file and lets the user step through it, replay
 * the principal variation (PV) of an evaluated move, and branch off by playing moves on the board.
 * ReadJson turns each stored position into an engine history entry holding the board, per-square
 * scores and the played square. Navigation then follows one of three modes that the arrow and back
 * buttons test in a fixed order: own play (real, realBoards, realIndex), PV replay (pv_show,
 * pvBoards, pvIndex) or history (historyIndex). Every mode draws by filling the shared
 * cells/cells2 arrays handed to graphicsDrawable and invalidating graph. real_put_number records
 * the history position a branch started from, so the back button can return to it and
 * CreateGameForSave can rebuild the game as the stored prefix plus the PV and own moves played
 * after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace OthelloDataAnalyzer;

public partial class SecondPage : ContentPage
{
    const int xCount = 8;
    const int yCount = 8;
    const int cellSize = 48;
    const int circleSize = 40;

    int put_number = 0;
    int putNumber = 0;
    public int endNo = 0;
    public int endNoBack = 0;
    string[] kifuData = new string[100];
    public bool isLoaded = false;
    public int maxPutNumber = 0;
    public int exeNo = 0;
    public int mark_number;
    public int dataLength = 0;

    public bool real = false;
    public ulong Black;
    public ulong White;
    public bool BlackTurn;

    Engine.Board _board;
    Engine.OthelloEngine engine;
    int ply = 0;
    Engine.GraphicsDrawable graphicsDrawable = null!;
    Engine.GraphicsDrawable graphicsDrawableResource = null!;

    /// <summary>
    /// Index into engine.BoardHistory of the position shown in history mode; the arrow handlers
    /// keep it within 0..Count-1.
    /// </summary>
    int historyIndex = 0;
    string _evalDatPath;
    const int INF = 1000000;

    public string comment = "";
    public string playerColor = "";
    public Point putPos = new Point(0, 0);
    public string putCol = "black";

    string[] xstrc = { "a", "b", "c", "d", "e", "f", "g", "h" };
    string[] ystrc = { "1", "2", "3", "4", "5", "6", "7", "8" };

    /// <summary>
    /// cells[x, y] holds 0 for empty, 1 for black and 2 for white; cells2 holds per-square scores,
    /// and 999 marks a square with no score throughout this class.
    /// </summary>
    public int[,] cells = new int[8, 8];
    public short[,] cells2 = new short[8, 8];
    public int firstcellX = -1;
    public int firstcellY = -1;
    public int lastcellX = -1;
    public int lastcellY = -1;
    int[,] _eval = new int[8, 8];

    public string kifuDataMain = "";
    int nextX = -1;
    int nextY = -1;
    string FilePath = "";
    public string fileName = "";
    CancellationTokenSource cts;
    public Engine.Data.Game loadedGame;
    private FileResult jsonFile;

    // PV再生用。pvBoards・currentPvMovesはPVを押すたびに必ず作り直す。
    private List<int[,]> pvBoards = new();
    private bool pv_show = false;
    /// <summary>
    /// History index from which PV replay or own play started; ending either returns here, and
    /// CreateGameForSave keeps stored positions 0..real_put_number.
    /// </summary>
    private int real_put_number = 0;
    private int pvIndex = 0;
    private string jsonFilePath = "";
    /// <summary>
    /// realBoards[0] is the branch start and realBoards[i] is the board after i own moves;
    /// realKifuMoves[i] is the move leading from realBoards[i] to realBoards[i+1].
    /// </summary>
    private List<Engine.Board> realBoards = new();
    private int realIndex = 0;

    // 棋譜保存用（現在表示中の局面までの棋譜を保存する）
    private List<string> realKifuMoves = new();
    private List<string> currentPvMoves = new();
    private bool realFromPv = false;  // PV中だったかどうか
    private int savedPvIndex = 0;      // PV時の位置

    private enum EvalView { Black, White }

    private CancellationTokenSource? searchCts;

    /// <summary>
    /// canDelete only decides whether the delete button is enabled.
    /// </summary>
    public SecondPage(FileResult file, bool canDelete = true)
    {
        InitializeComponent();
        jsonFile = file;
        jsonFilePath = file.FullPath;
        fileName = file.FileName;
        DeleteButton.IsEnabled = canDelete;

        btnNormalBackClicked.IsEnabled = false;

        InitializeSecondPage();
    }

    public SecondPage(string filePath, bool canDelete = true)
    {
        InitializeComponent();
        jsonFilePath = filePath;
        fileName = Path.GetFileName(filePath);
        DeleteButton.IsEnabled = canDelete;

        btnNormalBackClicked.IsEnabled = false;

        InitializeSecondPage();
    }
    /// <summary>
    /// Creates the engine and a drawable that shares cells/cells2 with this page, and sizes graph
    /// as a square. Navigation stays disabled until ReadJson enables it, and only then does loading
    /// start.
    /// </summary>
    private void InitializeSecondPage()
    {
        engine = new Engine.OthelloEngine();
        graphicsDrawable = new Engine.GraphicsDrawable
        {
            Cells = cells,
            Cells2 = cells2,
            ShowCells2 = true
        };

        graph.Drawable = graphicsDrawable;

        var displayInfo = DeviceDisplay.MainDisplayInfo;
        // Pixels divided by density give device-independent units; e.g. 1080 x 2400 pixels at
        // density 2.5 gives 432 x 960, so the board is 432 on a side.
        double w = displayInfo.Width / displayInfo.Density;
        double h = displayInfo.Height / displayInfo.Density;
        double l = Math.Min(w, h);

        graph.HeightRequest = l;
        graph.WidthRequest = l;

        SharedValues.ControlL = (int)l;
        Shell.SetNavBarIsVisible(this, false);
        btnRightClicked.IsEnabled = false;
        btnLeftClicked.IsEnabled = false;

        putCol = "black";
        graph.Invalidate();

        cts = new CancellationTokenSource();
        LBLFileName.Text = Path.GetFileName(fileName);

        InitializePage();
    }

    private async void InitializePage()
    {
        // On first entry isLoaded is false, so the file is read; if it were already set, the page
        // would reset to the initial board instead.
        if (!isLoaded)
        {
            try
            {
                await ReadJson(jsonFilePath);
            }
            catch (Exception ex)
            {
                // A file that cannot be read or is not a game is reported, and the page goes back
                // to the menu.
                await DisplayAlert("Error", ex.Message, "OK");
                await Navigation.PopAsync();
            }
        }
        else
        {
            ResetBoard();
            RefreshUI();
        }

        graph.Invalidate();
    }

    private async void OnBackToMenuClicked(object sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
    private void RefreshUI()
    {
        if (graph == null || graphicsDrawable == null || engine == null)
            return;

        // A page that is not set up yet, or an index outside the history, leaves the screen
        // unchanged.
        if (historyIndex < 0 || historyIndex >= engine.BoardHistory.Count)
            return;

        _board = engine.BoardHistory[historyIndex].Board;

        // ここで Engine.Board を UI `cells[8,8]` にコピー
        UpdateCellsFromBoard();

        graphicsDrawable.Cells = cells;
        graphicsDrawable.Cells2 = cells2;  // 評価値が必要ならここで更新

        // GraphicsView の再描画
        MainThread.BeginInvokeOnMainThread(() =>
        {
            graph.Invalidate();
        });
    }

    /// <summary>
    /// Maps each of the 64 bits of _board to an (x, y) cell through UIboardChanger and writes 1, 2
    /// or 0 into cells.
    /// </summary>
    private void UpdateCellsFromBoard()
    {
        for (int bit = 0; bit < 64; bit++)
        {
            ulong mask = 1UL << bit;
            UIboardChanger.BoardToUi.FromBitIndex(
                bit,
                out int x,
                out int y);

            if ((_board.Black & mask) != 0)
                cells[x, y] = 1; // Black
            else if ((_board.White & mask) != 0)
                cells[x, y] = 2; // White
            else
                cells[x, y] = 0; // Empty
        }
    }

    /// <summary>
    /// Makes the initial position the only history entry, with every square unscored and
    /// nextX/nextY as its played square.
    /// </summary>
    private void ResetBoard()
    {
        _board = Engine.Board.CreateInitial();   // 黒先
        ply = 0;
        putNumber = 0;
        PutNumber.Text = "0";


        // クリアしたら評価値もクリアしておく（見た目の整合性のため）
        cells2Clear();

        // 評価値で履歴を更新
        engine.ClearHistory();
        // This local array shadows the cells2 field, so the history entry gets its own score array
        // rather than the one drawn on screen.
        short[,] cells2 = new short[8, 8];
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                cells2[x, y] = 999;
            }
        }
        engine.AddHistory(_board, cells2, nextX, nextY);
    }

    public async Task ReadJson(string filePath)
    {
        // Any I/O or JSON error propagates to InitializePage, which shows it and leaves the page.
        using var stream = File.OpenRead(filePath);
        using var reader = new StreamReader(stream);

        var json = await reader.ReadToEndAsync();
        loadedGame = System.Text.Json.JsonSerializer.Deserialize<Engine.Data.Game>(json);
        // A JSON null leaves the page with navigation still disabled.
        if (loadedGame == null)
            return;
        endNo = loadedGame.Positions.Count;
        endNoBack = endNo;
        // Positions include the start position, so a file with 61 positions shows Max=60.
        MaxNumber.Text = $"Max={endNo - 1}";

        // ★ここで engine.BoardHistory からグラフと石を表示できるように初期化
        engine = new Engine.OthelloEngine();  // ← これで BoardHistory,Engine.Board が復活

        // The side to move is inferred for each position: it alternates starting from black, and
        // if the expected side has no legal move the other side is registered instead, with the
        // alternation continuing from whichever side was registered.
        bool blackToMove = true;
        foreach (var p in loadedGame.Positions)
        {
            // Engine.Board に戻す処理
            ulong black = 0, white = 0;
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // Stored boards are row-major, index y*8+x, with 1 for black, 2 for white and
                    // any other value empty.
                    byte v = p.Board[y * 8 + x];
                    if (v == 1)
                        black |= Engine.BitBoardUtils.XYToBit(x, y);
                    else if (v == 2)
                        white |= Engine.BitBoardUtils.XYToBit(x, y);
                }
            }
            // 手番は交互。打てる手がなければパスして相手番として登録する
            var b = new Engine.Board(black, white, blackToMove);
            // Example: if position k is expected to be black to move but black has no move, it is
            // stored as white to move, and position k+1 is again expected to be black to move.
            if (!Engine.MoveGenerator.HasAnyLegalMove(b))
                b = new Engine.Board(black, white, !blackToMove);
            blackToMove = !b.BlackToMove;

            // 評価値配列
            short[,] eval = new short[8, 8];
            // Squares without a stored move keep 999, the unscored marker.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    eval[x, y] = 999;

            foreach (var m in p.Moves)
                eval[m.X, m.Y] = m.Score;

            // 履歴登録
            engine.AddHistory(b, eval, p.PlayedX, p.PlayedY);
        }

        // ★Json を読んだ時は 0 手目の局面を表示
        historyIndex = 0;
        if (engine.BoardHistory.Count > 0)
        {
            _board = engine.BoardHistory[0].Board;
            // engine.BoardHistory[0] の局面を描画
            ShowHistory(0);
        }

        // 勝敗表示
        var (bCnt, wCnt, judgeText) = engine.JudgeGame();
        WinnerText.Text = $"{judgeText} (B={bCnt}, W={wCnt})";

        // ★ここまで来て初めてフラグ true
        isLoaded = true;

        // ★ボタンを有効化
        btnRightClicked.IsEnabled = true;
        btnLeftClicked.IsEnabled = true;
        graph.IsEnabled = true;

        // グラフを redraw
        graph.Invalidate();
    }

    /// <summary>
    /// Replays a move string of two-character squares (letter a-h, digit 1-8) onto whatever _board
    /// holds. It stops at the end of the string, after 60 moves, or when neither side can move,
    /// passing the turn when only the side to move is blocked. Example: "f5d6" plays (5,4) and then
    /// (3,5).
    /// </summary>
    void PlayKifuToEnd(string kifu)
    {
        putNumber = 0;
        // A trailing odd character is ignored.
        int moves = kifu.Length / 2;

        while (putNumber < moves && putNumber < 60)
        {
            int x = xpointGet(kifu.Substring(putNumber * 2, 2));
            int y = ypointGet(kifu.Substring(putNumber * 2, 2));

            ulong bit = Engine.BitBoardUtils.SquareToBit(x, y);

            // ★ EvenBoard 不要：BlackToMove があれば全部足りる
            _board = Engine.MoveApplier.ApplyMove(_board, bit);

            putNumber++;

            // ★ パス処理
            if (!Engine.MoveGenerator.HasAnyLegalMove(_board))
            {
                _board = new Engine.Board(_board.Black, _board.White, !_board.BlackToMove);
                if (!Engine.MoveGenerator.HasAnyLegalMove(_board))
                    break;
            }
        }
    }

    /// <summary>
    /// A tie returns false; IsDraw reports that case.
    /// </summary>
    bool IsBlackWinner()
    {
        int black = BitOperations.PopCount(_board.Black);
        int white = BitOperations.PopCount(_board.White);
        return black > white;
    }
    bool IsDraw()
    {
        int black = BitOperations.PopCount(_board.Black);
        int white = BitOperations.PopCount(_board.White);
        return black == white;
    }

    /// <summary>
    /// Steps back in the active mode, checked as own play, then PV replay, then history; each
    /// branch stops at its first board.
    /// </summary>
    private void OnLeftClicked(object sender, EventArgs e)
    {
        btnRightClicked.IsEnabled = true;

        if (real)
        {
            if (realIndex <= 0)
                return;
            realIndex--;
            _board = realBoards[realIndex];
            UpdateCellsFromBoard();
            graphicsDrawable.Cells = cells;
            graphicsDrawable.Cells2 = cells2;
            // Own-play boards carry no scores, so the score layer and the last-move marker are
            // hidden.
            graphicsDrawable.ShowCells2 = false;
            graphicsDrawable.NextX = -1;
            graphicsDrawable.NextY = -1;
            graph.Invalidate();
        }
        else if (pv_show)
        {
            if (pvIndex <= 0)
                return;
            pvIndex--;
            ShowPvBoard();
        }
        else
        {
            if (historyIndex <= 0)
                return;
            historyIndex--;
            PutNumber.Text = historyIndex.ToString();
            ShowHistory(historyIndex);
        }
    }

    private void OnRightClicked(object sender, EventArgs e)
    {
        if (real)
        {
            if (realIndex >= realBoards.Count - 1)
                return;
            realIndex++;
            _board = realBoards[realIndex];
            UpdateCellsFromBoard();
            graphicsDrawable.Cells = cells;
            graphicsDrawable.Cells2 = cells2;
            graphicsDrawable.ShowCells2 = false;
            graphicsDrawable.NextX = -1;
            graphicsDrawable.NextY = -1;
            graph.Invalidate();
        }
        else if (pv_show)
        {
            // Stepping past the last PV board ends PV replay and returns to the history position
            // the PV started from, as the back button does.
            pvIndex++;
            if (pvIndex >= pvBoards.Count)
            {
                pv_show = false;
                historyIndex = real_put_number;
                PutNumber.Text = historyIndex.ToString();
                ShowHistory(historyIndex);
                btnNormalBackClicked.IsEnabled = false;
            }
            else
            {
                ShowPvBoard();
            }
        }
        else
        {
            if (engine.BoardHistory.Count == 0)
                return;

            if (historyIndex >= engine.BoardHistory.Count - 1)
                return;

            historyIndex++;
            PutNumber.Text = historyIndex.ToString();
            ShowHistory(historyIndex);
        }
    }

    /// <summary>
    /// 履歴盤面を描画（ここでは PV 描画は行わない。PVはPV再生専用に切り替える）
    /// </summary>
    private void ShowHistory(int index)
    {
        // Also sets _board, so a touch made next starts own play from this position.
        var item = engine.BoardHistory[index];
        _board = item.Board;

        // Engine.Board → cells
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                cells[x, y] = _board.GetCell(x, y);

        // 評価値（青い数字）
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // Entries without EvalCells show every square as unscored.
                cells2[x, y] = 999;
                if (item.EvalCells != null)
                    cells2[x, y] = item.EvalCells[x, y];
            }
        }

        // 緑枠（最後に打った位置）
        graphicsDrawable.NextX = item.PlayedX;
        graphicsDrawable.NextY = item.PlayedY;

        graphicsDrawable.Cells = cells;
        graphicsDrawable.Cells2 = cells2;
        graphicsDrawable.ShowCells2 = true;   // 青数字表示ON

        graph.Invalidate();

        // この手に対するPVボタンの表示を更新
        UpdatePvButtons();
    }

    /// <summary>
    /// 現在の局面の評価済みの手から、PVボタンの表示を最大3つまで設定する
    /// （該当する手がないボタンは "-" を表示）
    /// </summary>
    private void UpdatePvButtons()
    {
        if (loadedGame == null)
            return;
        if (historyIndex < 0 || historyIndex >= loadedGame.Positions.Count)
            return;

        // Only moves with a real score and a non-empty PV count, in stored order, and each button
        // shows the first move of its PV. StartPv uses the same filter, so button n starts the PV
        // of evaluatedMoves[n].
        var evaluatedMoves = loadedGame.Positions[historyIndex].Moves
            .Where(m => m.Score != 999 && m.PV != null && m.PV.Count > 0)
            .ToList();

        btnpv1Clicked.Text = evaluatedMoves.Count > 0 ? evaluatedMoves[0].PV[0] : "-";
        btnpv2Clicked.Text = evaluatedMoves.Count > 1 ? evaluatedMoves[1].PV[0] : "-";
        btnpv3Clicked.Text = evaluatedMoves.Count > 2 ? evaluatedMoves[2].PV[0] : "-";
    }
    private void OnbtnNormalBackClicked(object sender, EventArgs e)
    {
        // Leaves one level. Own play returns to the PV board it branched from, if any, and
        // otherwise to the history position; PV replay returns to the history position. In history
        // mode nothing happens.
        if (real)
        {
            // 実戦棋譜中 → 実戦終了
            real = false;
            realBoards.Clear();
            realKifuMoves.Clear();
            realIndex = 0;

            btnRightClicked.IsEnabled = true;

            if (realFromPv)
            {
                // PV中にreturnした場合 → PVに戻る
                pv_show = true;
                realFromPv = false;
                // savedPvIndex was captured when the first own move was touched, so the PV
                // reappears at the board the branch left from.
                pvIndex = savedPvIndex;
                ShowPvBoard();

                // 戻ったので「戻る」ボタンを有効化（さらにもう1段戻れる状態）
                btnNormalBackClicked.IsEnabled = true;
            }
            else
            {
                // 通常の実戦局面 → 履歴局面に戻る
                pv_show = false;
                historyIndex = real_put_number;
                putNumber = historyIndex;
                maxPutNumber = historyIndex;

                PutNumber.Text = historyIndex.ToString();
                ShowHistory(historyIndex);
                btnNormalBackClicked.IsEnabled = false;
            }
        }
        else if (pv_show)
        {
            // ★ PV再生中 → PV終了（元の局面に戻る）
            pv_show = false;
            realFromPv = false;
            savedPvIndex = 0;

            historyIndex = real_put_number;
            putNumber = historyIndex;
            maxPutNumber = historyIndex;

            PutNumber.Text = historyIndex.ToString();
            ShowHistory(historyIndex);
            btnNormalBackClicked.IsEnabled = false;
        }
    }

    private void Onpv1Clicked(object sender, EventArgs e)
    {
        StartPv(0);
    }
    private void Onpv2Clicked(object sender, EventArgs e)
    {
        StartPv(1);
    }
    private void Onpv3Clicked(object sender, EventArgs e)
    {

        StartPv(2);
    }

    /// <summary>
    /// 棋譜を EdaxSave フォルダに Json として保存する
    /// </summary>
    private async void OnbtnFileSaveClicked(object sender, EventArgs e)
    {
        try
        {
            // ★割り込み対局棋譜、またはPVで再生中の打ち手が生成した棋譜のみ保存
            bool fromRealPlay = real && realBoards.Count > 1 && realKifuMoves.Count > 0;
            bool fromPvPlay = pv_show && currentPvMoves.Count > 0 && pvIndex > 0;

            if (!(fromRealPlay || fromPvPlay))
            {
                await DisplayAlert("確認",
                    "PV再生または割り込みで作成した棋譜だけ保存できます。", "OK");
                return;
            }

            // ★保存先フォルダ作成（EdaxSave）
            string dir = Path.Combine(FileSystem.Current.AppDataDirectory, "EdaxSave");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // ★ファイル名作成
            string dateTime = DateTime.Now.ToString("yyMMdd_HHmmss");
            // Names are g plus a local timestamp; if the name exists, _1, _2 and so on are tried
            // until one is free.
            string savePath = Path.Combine(dir, $"g{dateTime}.json");
            // 重複回避
            int add = 1;
            while (File.Exists(savePath))
            {
                savePath = Path.Combine(dir, $"g{dateTime}_{add}.json");
                add++;
            }
            // ★棋譜作成（破棄された手数以降の旧手順は混ぜない）
            Engine.Data.Game saveGame = CreateGameForSave();
            // ★JSONシリアライズ
            string json = System.Text.Json.JsonSerializer.Serialize(saveGame, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            // ★保存
            File.WriteAllText(savePath, json);
            // ★共有するかどうか確認
            if (await DisplayAlert("保存完了", "共有しますか？", "はい", "いいえ"))
            {
                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = "JSONファイル共有",
                    File = new ShareFile(savePath)
                });
            }
        }
        catch (Exception ex)
        {
            // Failures from the folder, the write or sharing are all shown with the full exception
            // text.
            await DisplayAlert("Error", ex.ToString(), "OK");
        }
    }
    /// <summary>
    /// 現在表示中の局面（保存したい局面）を含む棋譜だけのGameを作成する
    /// </summary>
    private Engine.Data.Game CreateGameForSave()
    {
        Engine.Data.Game save = new();

        int putNo = real_put_number;
        // PV plies come from savedPvIndex when own play branched from a PV, from pvIndex during PV
        // replay, and are 0 otherwise.
        int pvIdx = realFromPv ? savedPvIndex : (pv_show ? pvIndex : 0);

        // 手順（kifu）はこの順に構成する:
        //   [0..putNo手分] + [任意でPVをpvIndex手分] + [実戦で打った手順]
        string baseKifu = loadedGame!.Kifu.Substring(0, putNo * 2);
        string pvKifu = string.Concat(currentPvMoves.Take(pvIdx));
        // Only own moves up to the shown realIndex are kept, so moves that were stepped back over
        // are not saved.
        string realKifu = string.Concat(realKifuMoves.Take(realIndex));
        save.Kifu = baseKifu + pvKifu + realKifu;

        save.Positions = new List<Engine.Data.PositionState>();

        // putNo手目まで（試合開始1手目を0手目とした、すでに対局済みの局面）
        for (int i = 0; i <= putNo; i++)
            save.Positions.Add(loadedGame.Positions[i]);

        // 途中通過したPV局面（必要な分だけ）
        if (pvIdx > 0)
        {
            for (int n = 1; n <= pvIdx; n++)
            {
                int moveCount = putNo + n;
                // pvBoards[n] is the board after n PV moves; pvBoards[0] is the stored position
                // putNo and is not added again.
                Engine.Board b = BoardFromIntArray(pvBoards[n], moveCount);

                var pvPos = new Engine.Data.PositionState
                {
                    MoveCount = moveCount,
                    Board = BoardToByteArray(b),
                    Moves = new List<Engine.Data.MoveEval>()
                };
                save.Positions.Add(pvPos);
            }
        }

        // PV終点以降、実戦で手入力した局面
        if (realBoards.Count > 1)
        {
            int baseCount = putNo + pvIdx;
            // realBoards[0] is the branch start already saved, so own play adds from index 1, with
            // move counts continuing after the PV plies.
            for (int i = 1; i <= realIndex; i++)
            {
                Engine.Board b = realBoards[i];
                var pos = new Engine.Data.PositionState
                {
                    MoveCount = baseCount + i,
                    Board = BoardToByteArray(b),
                    Moves = new List<Engine.Data.MoveEval>()
                };
                save.Positions.Add(pos);
            }
        }

        return save;
    }

    /// <summary>int[,]（現在の盤）からEngine.Boardへ変換する</summary>
    private Engine.Board BoardFromIntArray(int[,] cellsSrc, int moveCount)
    {
        ulong black = 0, white = 0;
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                ulong bit = UIboardChanger.UiToBoard.ToBit(x, y);
                if (cellsSrc[x, y] == 1)
                    black |= bit;
                else if (cellsSrc[x, y] == 2)
                    white |= bit;
            }
        }
        // 偶数手目は黒番
        bool blackTurn = (moveCount % 2 == 0);
        return new Engine.Board(black, white, blackTurn);
    }
    /// <summary>Engine.Board → Json保存用の byte[64]</summary>
    private byte[] BoardToByteArray(Engine.Board board)
    {
        // Uses the same row-major layout ReadJson reads: index y*8+x, value from GetCell.
        byte[] arr = new byte[64];
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                int idx = y * 8 + x;
                arr[idx] = (byte)board.GetCell(x, y);
            }
        }
        return arr;
    }
    /// <summary>
    /// Filesアプリのフォルダに戻って削除してもらう
    /// </summary>
    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        // The page deletes nothing itself; it shows the notice and then hands a location to the
        // launcher.
        await DisplayAlert(
            "ファイル削除",
            "Filesアプリで 該当のフォルダを開き、該当するJSONファイルを削除してください。",
            "OK");

        await Launcher.OpenAsync("content://com.android.externalstorage.documents/root/primary");
    }

    /// <summary>
    /// 指定した候補手のPVを再生する（PVを押すたびに盤面表示・PV手順を必ず作り直す）
    /// </summary>
    private void StartPv(int pvNo)
    {
        pv_show = true;
        real = false;
        // A PV started during own play drops that play, so a save holds only the PV line.
        realBoards.Clear();
        realKifuMoves.Clear();
        realFromPv = false;
        btnRightClicked.IsEnabled = true;
        btnNormalBackClicked.IsEnabled = true;

        // The history position the PV starts from; ending the PV returns here.
        real_put_number = historyIndex;

        // 現在の局面の評価済みの手のリストを取得
        var evaluatedMoves = loadedGame.Positions[historyIndex].Moves
            .Where(m => m.Score != 999 && m.PV != null && m.PV.Count > 0)
            .ToList();

        // 指定したPV番号がなければPV再生なし
        if (evaluatedMoves.Count <= pvNo)
        {
            pv_show = false;
            btnNormalBackClicked.IsEnabled = false;
            // The history position is shown again, so no PV or own-play board stays on screen.
            ShowHistory(historyIndex);
            return;
        }

        var pvMoves = evaluatedMoves[pvNo].PV;

        // ★ PV局面・PV手順を作り直す（押すたびに必ず新規作成）
        currentPvMoves.Clear();
        foreach (var mv in pvMoves)
            currentPvMoves.Add(mv);

        pvBoards.Clear();
        pvIndex = 0;

        // PVを送るたびに盤面をリセットして現在局面から再構築
        int[,] board = new int[8, 8];
        var item = engine.BoardHistory[historyIndex];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                board[x, y] = item.Board.GetCell(x, y);

        // PV開始局面（0手目）
        pvBoards.Add(CloneBoard(board));

        // 現在局面の手番に応じて開始側を決める
        int current = item.Board.BlackToMove ? 1 : 2;

        foreach (var mv in pvMoves)
        {
            // Entries that are blank, too short or off the board are skipped without switching
            // colour or adding a board, so pvBoards can hold fewer than PV.Count + 1 boards.
            if (string.IsNullOrWhiteSpace(mv) || mv.Length < 2)
                continue;

            // e.g. "c4" gives x 2 and y 3.
            int x = mv[0] - 'a';
            int y = mv[1] - '1';

            if (x < 0 || x >= 8 || y < 0 || y >= 8)
                continue;

            Engine.LegalMoveHelper.ApplyMove(board, x, y, current);

            pvBoards.Add(CloneBoard(board));
            current = (current == 1) ? 2 : 1;
        }

        // 先頭局面を表示
        ShowPvBoard();
    }

    /// <summary>
    /// currentPvBoardを画面へ反映（UiToBoardは使わずに表示）
    /// </summary>
    private void ShowPvBoard()
    {
        // An index outside pvBoards leaves the screen unchanged.
        if (pvIndex < 0 || pvIndex >= pvBoards.Count)
            return;

        var board = pvBoards[pvIndex];

        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                cells[x, y] = board[x, y];

        // PV boards have no scores, so the score layer and the last-move marker are hidden.
        graphicsDrawable.ShowCells2 = false;
        graphicsDrawable.NextX = -1;
        graphicsDrawable.NextY = -1;

        graphicsDrawable.Cells = cells;
        graphicsDrawable.Cells2 = cells2;

        graph.Invalidate();
    }
    private int[,] CloneBoard(int[,] src)
    {
        // Returns an independent 8x8 copy, so later ApplyMove calls on the source leave stored
        // boards unchanged.
        int[,] dst = new int[8, 8];
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                dst[y, x] = src[y, x];
        return dst;
    }
    //------------------------------------------------
    //------------------------------------------------
    public void cells2Clear()
    {
        // Clears both layers: every score becomes 999 and every stone empty.
        for (int j = 0; j < 8; j++)
        {
            for (int i = 0; i < 8; i++)
            {
                cells2[i, j] = 999;
                cells[i, j] = 0;
            }
        }
    }
    /// <summary>
    /// Returns the column of the first character through xstrc, e.g. "c4" gives 2; an unknown
    /// letter gives -1.
    /// </summary>
    private int xpointGet(string str)
    {
        string tmpStr = str.Substring(0, 1);
        for (int i = 0; i < 8; i++)
        {
            if (tmpStr == xstrc[i])
                return i;
        }
        return -1;
    }
    private string xcellGet(int value)
    {
        return xstrc[value];
    }
    /// <summary>
    /// Returns the row of the second character through ystrc, e.g. "c4" gives 3; an unknown digit
    /// gives -1.
    /// </summary>
    private int ypointGet(string str)
    {
        string tmpStr = str.Substring(1, 1);
        for (int i = 0; i < 8; i++)
        {
            if (tmpStr == ystrc[i])
                return i;
        }
        return -1;
    }
    private string ycellGet(int value)
    {
        return ystrc[value];
    }
    public void numberShow(int put_number)
    {
        PutNumber.Text = put_number.ToString();
    }
    public void endExe()
    {
        int blackCnt = 0;
        int whiteCnt = 0;
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                if (cells[x, y] == 1)
                    blackCnt++;
                if (cells[x, y] == 2)
                    whiteCnt++;
                if (blackCnt > whiteCnt)       // 負け手番を表示するための変換
                    blackCnt = 64 - whiteCnt;
                if (whiteCnt > blackCnt)
                    whiteCnt = 64 - blackCnt;
            }
        }
        string blackTxt = "Black=" + blackCnt.ToString();       // この値は評価値ではない
        string whiteTxt = " White=" + whiteCnt.ToString();      // この値は評価値ではない
        graph.IsEnabled = true;
        cts = new CancellationTokenSource();
    }
    private void OnStartInteraction(object sender, TouchEventArgs evt)
    {
        // The branch start is set up only while own play has not begun. It comes from the PV board
        // on screen or from the history board, and realBoards restarts with it; touches made after
        // that extend the same branch.
        if (!real)
        {
            real_put_number = historyIndex;
            btnNormalBackClicked.IsEnabled = true;
            realFromPv = pv_show;
            savedPvIndex = pvIndex;

            if (pv_show)
            {
                // PV再生中に石を置いた場合：そのPV局面を基点として新規実戦を開始
                // The PV alternates from the side to move at its history position, so a PV from
                // a white-to-move position counts one ply more.
                _board = BoardFromIntArray(pvBoards[pvIndex], pvIndex + (engine.BoardHistory[historyIndex].Board.BlackToMove ? 0 : 1));
            }
            else
            {
                _board = BoardFromCells();
            }

            // Example: a PV from history position 20 shown at pvIndex 3 counts as move 23.
            putNumber = pv_show ? historyIndex + pvIndex : historyIndex;
            maxPutNumber = putNumber;

            realBoards.Clear();     // ← ここでリセットだけやれば新規開始になる
            realBoards.Add(_board);
            realKifuMoves.Clear();
            realIndex = 0;
        }

        // An off-board or illegal touch leaves real unchanged, so the page stays in its previous
        // mode.
        if (!TryApplyMoveFromTouch(evt))
        {
            btnRightClicked.IsEnabled = true;
            return;
        }

        btnRightClicked.IsEnabled = false;
        real = true;

        graphicsDrawable.Cells = cells;
        graphicsDrawable.Cells2 = cells2;
        graphicsDrawable.ShowCells2 = false;
        graphicsDrawable.NextX = -1;
        graphicsDrawable.NextY = -1;
        graph.Invalidate();
    }

    private bool TryApplyMoveFromTouch(TouchEventArgs evt)
    {
        if (evt.Touches == null)
            return false;

        // Only the first touch point is used.
        var p = evt.Touches.FirstOrDefault();
        if (p == default)
            return false;

        float boardSize = (float)Math.Min(graph.Width, graph.Height);
        if (boardSize <= 0)
            return false;

        // The board is drawn with a border. border is a fixed fraction of the side and mag is
        // the width of one square. Example: boardSize 280 gives border 16, mag (280-32)/8
        // = 31 and offset 280-(16+248) = 16, so squares span pixels 16 to 264.
        float border = boardSize / 140f * 8f;
        float mag = (boardSize - border * 2) / 8f;
        float offset = boardSize - (border + mag * 8);

        // Truncation picks the square containing the touch; e.g. x 100 with offset 16 and mag 31
        // gives 84/31, which truncates to 2, column c.
        int sqX = (int)((p.X - offset) / mag);
        int sqY = (int)((p.Y - offset) / mag);
        if (sqX < 0 || sqX >= 8 || sqY < 0 || sqY >= 8)
            return false;

        ulong bit = UIboardChanger.UiToBoard.ToBit(sqX, sqY);
        ulong myBoard = _board.BlackToMove ? _board.Black : _board.White;
        ulong opBoard = _board.BlackToMove ? _board.White : _board.Black;
        // Only squares in the legal-move mask of the side to move are accepted.
        if ((Engine.MoveGenerator.GenerateLegalMoves(myBoard, opBoard) & bit) == 0)
            return false;

        // ★ 次の局面以降は破棄（実戦対局と同じ扱い）
        if (realIndex < realBoards.Count - 1)
        {
            realBoards.RemoveRange(realIndex + 1, realBoards.Count - realIndex - 1);
            realKifuMoves.RemoveRange(realIndex, realKifuMoves.Count - realIndex);
        }

        _board = Engine.MoveApplier.ApplyMove(_board, bit);
        // ★ パス処理：相手に打てる手がなければ同じ側が続けて打つ
        if (!Engine.MoveGenerator.HasAnyLegalMove(_board))
            _board = new Engine.Board(_board.Black, _board.White, !_board.BlackToMove);
        // Recorded as letter plus 1-based row, e.g. sqX 2 and sqY 3 give "c4", the form
        // PlayKifuToEnd and the PV strings use.
        realKifuMoves.Add($"{(char)('a' + sqX)}{sqY + 1}");
        UpdateCellsFromBoard();

        // ★ ここで局面を追加
        realBoards.Add(_board);
        realIndex = realBoards.Count - 1;

        // Refills cells from _board and clears every score, since own-play positions have none.
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                cells[x, y] = _board.GetCell(x, y);
                cells2[x, y] = 999;
            }
        }

        // putNumber counts moves from the game start, e.g. 23 becomes 24.
        putNumber++;
        return true;
    }

    private Engine.Board BoardFromCells()
    {
        // Rebuilds a bitboard from the stones now in cells, keeping the side to move of the
        // current _board.
        ulong black = 0, white = 0;

        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                ulong bit = UIboardChanger.UiToBoard.ToBit(x, y);

                if (cells[x, y] == 1)
                    black |= bit;
                else if (cells[x, y] == 2)
                    white |= bit;
            }
        }

        // The side to move is the one ReadJson registered for the position on screen.
        // 3番目の引数は「黒番ですか？」
        return new Engine.Board(black, white, _board.BlackToMove);
    }
}
