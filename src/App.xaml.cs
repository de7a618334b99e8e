/*
 * Defines the app object, whose window hosts a page navigation stack.
 */
using Microsoft.Extensions.Configuration;

namespace OthelloDataAnalyzer
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            // Wrapping MainPage in a NavigationPage gives later pages a stack to be pushed onto.
            return new Window(new NavigationPage(new MainPage()));
        }
    }
}
