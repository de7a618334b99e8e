/*
 * Builds the MAUI app with App as its root type and registers the two bundled OpenSans font files.
 */
using Microsoft.Extensions.Logging;
using DroidApp = global::Android.App.Application;

namespace OthelloDataAnalyzer
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that XAML styles use to refer to this font
                    // file.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            return builder.Build();
        }
    }
}
