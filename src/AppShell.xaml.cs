/*
 * Hosts the app's Shell navigation, built from its paired XAML markup.
 */
using ObmeDor.Views;
using Xamarin.Forms;

namespace ObmeDor
{
    public partial class AppShell : Xamarin.Forms.Shell
    {
        public AppShell()
        {
            // Loads the XAML-declared shell content; without it the shell stays empty.
            InitializeComponent();
        }
    }
}
