/*
 * Android application class that hands building the MAUI app to MauiProgram.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace OthelloDataAnalyzer
{
    [Application]
    public class MainApplication : MauiApplication
    {
        /// <summary>
        /// The Android runtime calls this constructor to wrap the native application instance.
        /// </summary>
        public MainApplication(nint handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
