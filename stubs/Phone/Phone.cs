// Stand-in for the Android phone and MAUI's platform part. It starts the app as Android does
// (MainApplication, then MainActivity), runs its main thread, serves the Essentials that the app
// calls (FileSystem, FilePicker, DeviceDisplay, Share, Launcher), shows its dialogs, lays out its
// board view, and takes one command a line (README). Display: 1080x2400 px at density 2.625.
using System.Collections.Concurrent;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using OthelloDataAnalyzer;

namespace Phone;

public sealed class Phone : SynchronizationContext, IPhone, IDispatcherProvider, IDispatcher,
    IFileSystem, IFilePicker, IDeviceDisplay, IShare, ILauncher
{
    readonly BlockingCollection<Action> queue = new();
    readonly List<(string Text, string[] Options, Action<string> Answer)> dialogs = new();
    readonly TextWriter output;
    readonly string folder;
    MauiContext platform = null!;         // serves the phone's dialogs to MAUI
    Thread mainThread = null!;
    int running;                         // async void methods under way
    TaskCompletionSource<string?>? picker; // the picker on screen, answered by the next pick
    (bool Given, string? Path) nextPick;
    Page? shownPage;

    public Phone(string folder, TextWriter output)
    {
        this.folder = folder;
        this.output = output;
        Directory.CreateDirectory(AppDataDirectory);
        Directory.CreateDirectory(CacheDirectory);
    }

    public Window Window { get; private set; } = null!;
    public Page Page => ((NavigationPage)Window.Page!).CurrentPage;
    public string AppDataDirectory => Path.Combine(folder, "files");
    public string CacheDirectory => Path.Combine(folder, "cache");
    string IPhone.CacheDir => CacheDirectory;

    /// <summary>Starts the app as Android does: the application, then the launcher activity.</summary>
    public void Start()
    {
        mainThread = Thread.CurrentThread;
        Host.Phone = this;
        DispatcherProvider.SetCurrent(this);
        foreach (var (type, setter) in new[] { (typeof(FileSystem), "SetCurrent"), (typeof(FilePicker), "SetDefault"),
            (typeof(DeviceDisplay), "SetCurrent"), (typeof(Share), "SetDefault"), (typeof(Launcher), "SetDefault") })
            type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [this]);
        platform = new MauiContext(new ServiceCollection()
            .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", Alert)
            .AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet", ActionSheet)
            .BuildServiceProvider());
        OnMainThread(() =>
        {
            new MainApplication(0, JniHandleOwnership.DoNotTransfer).OnCreate();
            new MainActivity().PerformCreate(null);
        });
    }

    /// <summary>Runs one command of the README's list and prints what comes of it.</summary>
    public void Command(string line)
    {
        var (verb, rest) = (line.Split(' ', 2)[0], line.Contains(' ') ? line[(line.IndexOf(' ') + 1)..] : "");
        switch (verb)
        {
            case "screen": Screen(); break;
            case "tap":
                var button = Page.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.StyleId == rest || b.Text == rest);
                if (button == null) output.WriteLine($"no button {rest}");
                else if (!button.IsEnabled) output.WriteLine($"{rest} is disabled");
                else OnMainThread(button.SendClicked);
                break;
            case "touch":
                var xy = rest.Split(' ').Select(float.Parse).ToArray();
                var graph = Page.GetVisualTreeDescendants().OfType<GraphicsView>().FirstOrDefault();
                if (graph == null) output.WriteLine("no board on screen");
                else OnMainThread(() => ((IGraphicsView)graph).StartInteraction([new PointF(xy[0], xy[1])]));
                break;
            case "pick":
                var path = rest.Length > 0 ? Path.GetFullPath(rest) : null;
                var shown = picker;
                picker = null;
                if (shown != null) OnMainThread(() => shown.SetResult(path));
                else nextPick = (true, path);
                break;
            case "answer":
                var dialog = dialogs.LastOrDefault(); // the newest is on top
                if (dialog.Options == null || !dialog.Options.Contains(rest)) output.WriteLine($"no dialog answers {rest}");
                else { dialogs.RemoveAt(dialogs.Count - 1); OnMainThread(() => dialog.Answer(rest)); }
                break;
            default: output.WriteLine($"unknown command: {line}"); break;
        }
    }

    /// <summary>Prints the page, its labels and buttons, and draws its board view to an SVG file.</summary>
    public void Screen()
    {
        output.WriteLine($"page: {Page.GetType().Name}");
        foreach (var view in Page.GetVisualTreeDescendants())
        {
            var name = view is Element { StyleId: { } id } ? $" {id}" : "";
            if (view is Label label) output.WriteLine($"  label{name}: {label.Text}");
            if (view is Button button) output.WriteLine($"  button{name}: {button.Text} ({(button.IsEnabled ? "enabled" : "disabled")})");
            if (view is GraphicsView { Drawable: { } drawable } graph)
            {
                var svg = Path.Combine(folder, "board.svg");
                var canvas = new SvgCanvas();
                drawable.Draw(canvas, new RectF(0, 0, (float)graph.Width, (float)graph.Height));
                File.WriteAllText(svg, canvas.ToSvg(graph.Width, graph.Height));
                output.WriteLine($"  board{name}: {svg}");
            }
        }
        foreach (var dialog in dialogs) output.WriteLine($"  dialog: {dialog.Text}");
    }

    /// <summary>
    /// Runs the action on the phone's main thread, then goes on with the work that it started until
    /// that work is done or waits for the user (a dialog or a picker on screen).
    /// </summary>
    public void OnMainThread(Action action)
    {
        var caller = Current;
        SetSynchronizationContext(this);
        try
        {
            action();
            while (true)
            {
                while (queue.TryTake(out var next)) next();
                LayOut();
                if (running == 0 || dialogs.Count > 0 || picker != null) break;
                if (!queue.TryTake(out var later, TimeSpan.FromSeconds(5))) break;
                later();
            }
        }
        finally { SetSynchronizationContext(caller); }
    }

    /// <summary>Lays each board view out at its requested size, as the platform would.</summary>
    void LayOut()
    {
        if (Window?.Page is not NavigationPage navigation) return;
        if (navigation.CurrentPage != shownPage)
        {
            shownPage = navigation.CurrentPage;
            output.WriteLine($"page: {shownPage.GetType().Name}");
        }
        foreach (var graph in shownPage.GetVisualTreeDescendants().OfType<GraphicsView>())
            if (graph.Width != graph.WidthRequest || graph.Height != graph.HeightRequest)
#pragma warning disable CS0618 // Layout sets the bounds as the platform would; Arrange needs a measuring handler
                graph.Layout(new Rect(0, 0, graph.WidthRequest, graph.HeightRequest));
#pragma warning restore CS0618
    }

    // The main thread's queue, for awaits, MainThread and MAUI's dispatcher.
    public override void Post(SendOrPostCallback d, object? state) => queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => d(state);
    public override void OperationStarted() => Interlocked.Increment(ref running);
    public override void OperationCompleted() => Interlocked.Decrement(ref running);
    public override SynchronizationContext CreateCopy() => this;
    IDispatcher? IDispatcherProvider.GetForCurrentThread() => this;
    bool IDispatcher.IsDispatchRequired => Thread.CurrentThread != mainThread;
    bool IDispatcher.Dispatch(Action action) { queue.Add(action); return true; }
    bool IDispatcher.DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => queue.Add(action));
        return true;
    }
    /// <summary>
    /// CreateTimer throws on this phone, whereas MAUI's dispatchers return a timer whose Tick runs
    /// on the dispatcher's thread.
    /// </summary>
    IDispatcherTimer IDispatcher.CreateTimer() => throw new NotSupportedException("no timers on this phone");

    // Android: the launcher activity's window, and the activities that it starts for a result.
    void IPhone.OpenWindow(Window window)
    {
        Window = window;
        window.Handler = new Handler(platform);
        window.Page!.Handler = new Handler(platform);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    void IPhone.StartActivityForResult(Activity activity, Intent intent, int requestCode)
    {
        output.WriteLine($"activity for result {requestCode}: {intent.Action} {intent.Type} {string.Join(" ", intent.Extras.Values)}");
        Pick().ContinueWith(t =>
        {
            // The answer carries a file: URI of the picked path, whereas Android's document picker
            // answers with a content: URI.
            var data = t.Result == null ? null : new Intent { Data = Android.Net.Uri.Parse(new Uri(t.Result).AbsoluteUri) };
            activity.DispatchActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    Task<string?> Pick()
    {
        if (nextPick.Given)
        {
            var path = nextPick.Path;
            nextPick = default;
            return Task.FromResult(path);
        }
        output.WriteLine("picker on screen: pick PATH, or pick to cancel");
        picker = new TaskCompletionSource<string?>();
        return picker.Task;
    }

    // Dialogs: shown on screen until answered.
    Task<bool> Alert(Page page, AlertArguments alert)
    {
        var options = new[] { alert.Accept, alert.Cancel }.OfType<string>().ToArray();
        return Show($"{alert.Title}: {alert.Message} [{string.Join(" / ", options)}]", options, answer => alert.Accept == answer);
    }

    Task<string> ActionSheet(Page page, ActionSheetArguments sheet)
    {
        var options = sheet.Buttons.Append(sheet.Cancel).OfType<string>().ToArray();
        return Show($"{sheet.Title}: [{string.Join(" / ", options)}]", options, answer => answer);
    }

    Task<T> Show<T>(string text, string[] options, Func<string, T> result)
    {
        var shown = new TaskCompletionSource<T>();
        dialogs.Add((text, options, answer => shown.SetResult(result(answer))));
        output.WriteLine($"dialog: {text}");
        return shown.Task;
    }

    // Essentials.
    Task<Stream> IFileSystem.OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    /// <summary>
    /// No file is ever in the app package here: OpenAppPackageFileAsync throws and this answers
    /// false, whereas MAUI reads the assets bundled with the app.
    /// </summary>
    Task<bool> IFileSystem.AppPackageFileExistsAsync(string filename) => Task.FromResult(false);

    /// <summary>As on Android, the picked file is copied into the cache folder.</summary>
    async Task<FileResult?> IFilePicker.PickAsync(PickOptions? options)
    {
        output.WriteLine($"file picker: {options?.PickerTitle}");
        var path = await Pick();
        if (path == null) return null;
        var copy = Path.Combine(CacheDirectory, Path.GetFileName(path));
        Directory.CreateDirectory(CacheDirectory);
        File.Copy(path, copy, true);
        return new FileResult(copy);
    }

    /// <summary>
    /// Picking several files throws here, unlike MAUI, which lets the user choose more than one
    /// file.
    /// </summary>
    Task<IEnumerable<FileResult>?> IFilePicker.PickMultipleAsync(PickOptions? options) => throw new NotSupportedException();
    /// <summary>
    /// The flag is only stored; on a device MAUI keeps the screen awake while it is set.
    /// </summary>
    bool IDeviceDisplay.KeepScreenOn { get; set; }
    DisplayInfo IDeviceDisplay.MainDisplayInfo => new(1080, 2400, 2.625, DisplayOrientation.Portrait, DisplayRotation.Rotation0);
    /// <summary>
    /// Handlers are dropped, so the event is never raised, unlike MAUI, which raises it when the
    /// display changes, as on rotation.
    /// </summary>
    event EventHandler<DisplayInfoChangedEventArgs>? IDeviceDisplay.MainDisplayInfoChanged { add { } remove { } }

    Task IShare.RequestAsync(ShareFileRequest request)
    {
        // Nothing is shown to the user: the request is only printed and the task completes at
        // once, whereas MAUI opens the system share sheet.
        output.WriteLine($"share: {request.Title}: {request.File!.FullPath}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Text shares and shares of several files throw here, though MAUI shares these as well.
    /// </summary>
    Task IShare.RequestAsync(ShareTextRequest request) => throw new NotSupportedException();
    Task IShare.RequestAsync(ShareMultipleFilesRequest request) => throw new NotSupportedException();

    Task<bool> ILauncher.OpenAsync(Uri uri)
    {
        // The link is only printed and reported as opened, whereas MAUI hands it to the system to
        // open.
        output.WriteLine($"launch: {uri}");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Every URI is reported as openable, whereas MAUI asks the system whether some app can handle
    /// it.
    /// </summary>
    Task<bool> ILauncher.CanOpenAsync(Uri uri) => Task.FromResult(true);
    Task<bool> ILauncher.OpenAsync(OpenFileRequest request) => throw new NotSupportedException();
    Task<bool> ILauncher.TryOpenAsync(Uri uri) => ((ILauncher)this).OpenAsync(uri);

    /// <summary>The platform side of the window and each page: it hands MAUI the phone's dialogs.</summary>
    sealed class Handler(IMauiContext context) : IViewHandler
    {
        public IMauiContext? MauiContext => context;
        public IElement? VirtualView { get; private set; }
        IView? IViewHandler.VirtualView => VirtualView as IView;
        public object? PlatformView => null;
        public bool HasContainer { get => false; set { } }
        public object? ContainerView => null;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args)
        {
            if (args is not NavigationRequest request || VirtualView is not IStackNavigation navigation) return;
            // As the platform does, each page on the stack gets its platform side before navigation ends.
            foreach (var page in request.NavigationStack.OfType<Page>()) page.Handler ??= new Handler(context);
            navigation.NavigationFinished(request.NavigationStack);
        }
        public void DisconnectHandler() => VirtualView = null;
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }
}
