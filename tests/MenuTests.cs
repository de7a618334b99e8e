/*
 * Exercises the main menu through a phone session: the buttons at start, analysis mode after File
 * Open, loading a game, a cancelled or invalid pick, and opening or deleting files in the EdaxSave
 * folder under the app data directory. Dialogs are answered with "answer" commands and file
 * pickers with "pick", whose path argument is the chosen file and whose absence cancels. The last
 * test calls the save picker directly on the main thread and reads the task it returns.
 */
using Android.App;
using OthelloDataAnalyzer;
using OthelloDataAnalyzer.Platforms.Android;

namespace Tests;

/// <summary>The main menu and the save-file picker.</summary>
public class MenuTests
{
    [Fact]
    public void StartShowsTheMenuAndSetsTheSavePicker()
    {
        using var phone = new PhoneSession();
        // At start the load button stays disabled until File Open is tapped, and
        // MainActivity.SavePicker is already set.
        var screen = phone.Do("screen");
        Assert.IsType<MainPage>(phone.Phone.Page);
        Assert.Contains("button: ファイルOpen (enabled)", screen);
        Assert.Contains("button LoadJsonButton: Jsonファイルを読み込む (disabled)", screen);
        Assert.IsType<SaveFilePicker>(MainActivity.SavePicker);
    }

    [Fact]
    public void FileOpenTurnsOnAnalysisMode()
    {
        using var phone = new PhoneSession();
        var screen = phone.Do("tap ファイルOpen", "screen");
        Assert.Contains("button LoadJsonButton: Jsonファイルを読み込む (enabled)", screen);
        Assert.Contains("分析モードです。Jsonを読み込んでください。", screen);
    }

    [Fact]
    public void LoadingAGameEmptiesTheCacheAndOpensPositionZero()
    {
        using var phone = new PhoneSession();
        // A file left in the cache directory is gone once a game loads.
        var stale = Path.Combine(phone.Phone.CacheDirectory, "stale.json");
        File.WriteAllText(stale, "{}");
        var page = phone.OpenGame();
        var screen = phone.Do("screen");
        Assert.False(File.Exists(stale));
        // Max=5 matches the game's five moves, and the winner line gives the disc counts at the
        // end.
        Assert.Contains("label MaxNumber: Max=5", screen);
        Assert.Contains("label WinnerText: Black Win (B=6, W=3)", screen);
        Assert.Contains("label LBLFileName: game.json", screen);
        Assert.Contains("button btnpv1Clicked: c4 (enabled)", screen);
        Assert.Contains("button btnpv3Clicked: e6 (enabled)", screen);
        // Grids are [column, row], so [4, 3] is e4 (black), [3, 3] is d4 (white) and cells2[2, 3]
        // is c4's score.
        Assert.Equal(1, page.cells[4, 3]);
        Assert.Equal(2, page.cells[3, 3]);
        Assert.Equal(-2, page.cells2[2, 3]);
    }

    [Fact]
    public void CancelledPickSaysNoFileWasChosen()
    {
        using var phone = new PhoneSession();
        // "pick" with no path cancels the picker.
        var screen = phone.Do("tap ファイルOpen", "tap Jsonファイルを読み込む", "pick", "screen");
        Assert.IsType<MainPage>(phone.Phone.Page);
        Assert.Contains("ファイルが選択されませんでした。", screen);
    }

    [Fact]
    public void AFileThatIsNotAGameIsReportedAndTheMenuComesBack()
    {
        using var phone = new PhoneSession();
        var file = Path.Combine(phone.Folder, "notes.json");
        File.WriteAllText(file, "not a game");
        phone.OpenGame(file);
        // The JSON parser's message is shown as is in an Error dialog, and OK returns to the menu.
        Assert.Contains("dialog: Error: 'not a game' is an invalid JSON literal.", phone.Do("screen"));
        Assert.Contains("page: MainPage", phone.Do("answer OK"));
        Assert.IsType<MainPage>(phone.Phone.Page);
    }

    [Fact]
    public void SavedFileOpensWithoutDelete()
    {
        using var phone = new PhoneSession();
        // The no-saves dialog appears both before the folder exists and once it exists but is
        // empty.
        Assert.Contains("dialog: 確認: 保存ファイルがありません [OK]", phone.Do("tap 保存ファイルOpen"));
        phone.Do("answer OK");
        var saveDir = Directory.CreateDirectory(Path.Combine(phone.Phone.AppDataDirectory, "EdaxSave")).FullName;
        Assert.Contains("dialog: 確認: 保存ファイルがありません [OK]", phone.Do("tap 保存ファイルOpen"));
        phone.Do("answer OK");
        File.Copy(PhoneSession.Data("game.json"), Path.Combine(saveDir, "g1.json"));
        Assert.Contains("dialog: 保存ファイル選択: [g1.json / キャンセル]", phone.Do("tap 保存ファイルOpen"));
        var screen = phone.Do("answer g1.json", "screen");
        Assert.IsType<SecondPage>(phone.Phone.Page);
        Assert.Contains("label LBLFileName: g1.json", screen);
        // A game opened from the saves keeps its Delete button disabled.
        Assert.Contains("button DeleteButton: Delete (disabled)", screen);
    }

    [Fact]
    public void SavedFileIsDeletedAfterConfirmation()
    {
        using var phone = new PhoneSession();
        var saveDir = Directory.CreateDirectory(Path.Combine(phone.Phone.AppDataDirectory, "EdaxSave")).FullName;
        var saved = Path.Combine(saveDir, "g1.json");
        File.Copy(PhoneSession.Data("game.json"), saved);
        phone.Do("tap 保存ファイル削除", "answer g1.json");
        // Answering no keeps the file, so picking it again asks once more.
        Assert.Contains("dialog: 確認: g1.json を削除しますか？ [はい / いいえ]", phone.Do("answer いいえ", "tap 保存ファイル削除", "answer g1.json"));
        Assert.Contains("dialog: 完了: 削除しました [OK]", phone.Do("answer はい"));
        Assert.False(File.Exists(saved));
        // After deletion the folder is empty, and delete reports that there is nothing to remove.
        Assert.Contains("dialog: 確認: 保存ファイルがありません [OK]", phone.Do("answer OK", "tap 保存ファイル削除"));
    }

    [Fact]
    public void SavePickerAnswersWithTheChosenUriOrNull()
    {
        using var phone = new PhoneSession();
        Task<object>? answered = null, cancelled = null;
        // The picker is called on the main thread; a pick with a path answers request 9999, a
        // create-document intent for application/json with the suggested name.
        phone.Phone.OnMainThread(() => answered = MainActivity.SavePicker.PickSaveFileAsync("g.json", "application/json"));
        Assert.Contains("activity for result 9999: android.intent.action.CREATE_DOCUMENT application/json g.json", phone.Do("pick /tmp/g.json"));
        // The chosen path comes back as a file URI, while a bare pick gives null.
        Assert.Equal("file:///tmp/g.json", answered!.Result.ToString());
        phone.Phone.OnMainThread(() => cancelled = MainActivity.SavePicker.PickSaveFileAsync("g.json"));
        phone.Do("pick");
        Assert.Null(cancelled!.Result);
    }
}
