/*
 * This is the start page. Each time it appears, it asks the server, by device id, whether the
 * device is known, then replaces Application.Current.MainPage with the Shell or with Register.
 * With no connection before the call, it shows a NetConnection without a page, whose Retry builds
 * a fresh MainPage. Any failure during the call or while reading the reply shows a NetConnection
 * holding this page, so Retry returns here and checks again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, including a return from NetConnection, so the check
            // repeats.
            ChkUid();
        }

        /// <summary>
        /// Result 1 (registered or guest) opens the app under the stored name; any other result
        /// opens Register in the state the reply asks for.
        /// </summary>
        private async void ChkUid()
        {
            if (!App.ChkConnection())
            {
                Application.Current.MainPage = new NavigationPage(new NetConnection());
                return;
            }
            try
            {
                HttpClient client = new HttpClient();
                var json = await client.GetStringAsync(App.pUrl + "ChkUid.aspx?unid=" + App.pDeviceId);
                List<Dictionary<string, object>> result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                // A result that is not a number from 0 to 255, or a reply missing the key, throws
                // and ends in the catch.
                Byte resCode = Byte.Parse(result[0]["result"].ToString());
                if (resCode == 1)
                {
                    // The name is saved under the app-name prefix before the Shell replaces this
                    // page.
                    Application.Current.Properties[App.pAppName + "_username"] = result[0]["username"].ToString();
                    Application.Current.MainPage = new AppShell();
                }
                else
                {
                    // Register gets both the code and the whole reply to set up its own state.
                    Application.Current.MainPage = new NavigationPage(new Register(resCode, result));
                }
            }
            catch (Exception)
            {
                Application.Current.MainPage = new NavigationPage(new NetConnection(this));
            }
        }
    }
}
