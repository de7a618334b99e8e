/*
 * Android launcher activity that creates a save-file picker bound to itself when created and
 * forwards each activity result to that picker, so the picker receives the outcome of activities
 * it starts.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using OthelloDataAnalyzer.Platforms.Android;

namespace OthelloDataAnalyzer
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        /// <summary>
        /// Static so other code can reach the picker without the activity; it stays null until
        /// OnCreate runs.
        /// </summary>
        public static ISaveFilePicker SavePicker { get; private set; }
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SavePicker = new SaveFilePicker(this);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // The null-conditional skips forwarding if a result arrives before OnCreate assigned
            // the picker; the result code is passed on as a plain int.
            SavePicker?.OnActivityResult(requestCode, (int)resultCode, data);
        }
    }
}
