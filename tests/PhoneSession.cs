using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A fresh stand-in phone in its own folder, started as Android starts the app.</summary>
public sealed class PhoneSession : IDisposable
{
    readonly StringBuilder printed = new();
    public readonly string Folder = Directory.CreateTempSubdirectory("phone-").FullName;
    public readonly Phone.Phone Phone;

    public PhoneSession()
    {
        Phone = new Phone.Phone(Folder, new StringWriter(printed));
        Phone.Start();
    }

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>Runs the commands and returns what the phone printed since the last call.</summary>
    public string Do(params string[] commands)
    {
        foreach (var command in commands) Phone.Command(command);
        var text = printed.ToString();
        printed.Clear();
        return text;
    }

    /// <summary>Opens the game file on the game page, as "ファイルOpen" and "Jsonファイルを読み込む" do.</summary>
    public OthelloDataAnalyzer.SecondPage OpenGame(string file = "game.json")
    {
        Do("tap ファイルOpen", $"pick {Data(file)}", "tap Jsonファイルを読み込む");
        return (OthelloDataAnalyzer.SecondPage)Phone.Page;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
