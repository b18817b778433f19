/*
 * This page is shown when the connection is down or the start check fails. Retry checks the
 * connection again and, if it is up, makes the saved page or a fresh MainPage the main page;
 * otherwise it shows a toast.
 */
using System;
using ObmeDor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NetConnection : ContentPage
    {
        /// <summary>
        /// The page to return to once connected; without one the app starts again.
        /// </summary>
        Page cPage;

        public NetConnection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is used when a check failed, so Retry can go back to the page that failed.
        /// </summary>
        public NetConnection(Page rPage)
        {
            InitializeComponent();
            cPage = rPage;
        }

        private void Retry_Clicked(object sender, EventArgs e)
        {
            if (App.ChkConnection())
                Application.Current.MainPage = cPage ?? new MainPage();
            else
                DependencyService.Get<IMessage>().ShortAlert("No Net Connection.");
        }
    }
}
