/*
 * Shell page whose constructor only loads its XAML-defined content.
 */
using OthelloDataAnalyzer.Platforms.Android;

namespace OthelloDataAnalyzer
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
