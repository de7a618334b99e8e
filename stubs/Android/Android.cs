// Stand-in for the Android APIs that the app calls (Mono.Android on a phone): only the members
// that src/ uses, plus the hooks through which the stand-in phone (stubs/Phone) serves them.
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Application : Context
    {
        /// <summary>The running application, as Android's Application.Context gives it.</summary>
        public static Context? Context { get; private set; }

        /// <summary>
        /// Both arguments are ignored here; Mono.Android uses them to wrap an existing Java object.
        /// </summary>
        protected Application(nint javaReference, JniHandleOwnership transfer) { }

        public virtual void OnCreate() => Context = this;
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle? savedInstanceState) { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }

        /// <summary>Hands the request to the phone, which answers through OnActivityResult.</summary>
        public void StartActivityForResult(Intent intent, int requestCode) =>
            Host.Phone!.StartActivityForResult(this, intent, requestCode);

        /// <summary>What Android calls to start the activity.</summary>
        public void PerformCreate(Bundle? savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>What Android calls with the answer to StartActivityForResult.</summary>
        public void DispatchActivityResult(int requestCode, Result resultCode, Intent? data) =>
            OnActivityResult(requestCode, resultCode, data);
    }

    /// <summary>Not Android's: what the stand-in phone does for these stand-ins.</summary>
    public interface IPhone
    {
        string CacheDir { get; }
        void StartActivityForResult(Activity activity, Intent intent, int requestCode);
        void OpenWindow(Microsoft.Maui.Controls.Window window);
    }

    public static class Host
    {
        public static IPhone? Phone { get; set; }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Java.IO.File CacheDir => new(Android.App.Host.Phone!.CacheDir);
    }

    public class Intent
    {
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent(string action) => Action = action;
        public Intent() { }

        /// <summary>
        /// Action can only be set through the constructor here, whereas Android's Intent can also
        /// change it later.
        /// </summary>
        public string? Action { get; }
        public List<string> Categories { get; } = new();
        public string? Type { get; private set; }
        /// <summary>
        /// Extras hold only string values here, where Android's Intent keeps values of many types
        /// in a Bundle.
        /// </summary>
        public Dictionary<string, string> Extras { get; } = new();
        public Android.Net.Uri? Data { get; set; }

        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200,
        ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000,
    }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) => this.text = text;
        public static Uri Parse(string uriString) => new(uriString);
        public override string ToString() => text;
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
    }
}
