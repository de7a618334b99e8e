// Stand-in for MAUI's Android part (MauiApplication, MauiAppCompatActivity) and for the resource
// designer base class that the Android build generates.
using Android.App;
using Android.OS;
using Android.Runtime;

namespace Microsoft.Maui
{
    /// <summary>Builds the app from the subclass's CreateMauiApp when Android creates it.</summary>
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(nint handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        public override void OnCreate()
        {
            IPlatformApplication.Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    /// <summary>Opens the app's window when the activity is created.</summary>
    public class MauiAppCompatActivity : Activity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var context = new MauiContext(IPlatformApplication.Current!.Services);
            var window = (Controls.Window)IPlatformApplication.Current.Application.CreateWindow(new ActivationState(context));
            Host.Phone!.OpenWindow(window);
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant { }
}
