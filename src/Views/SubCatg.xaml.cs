/*
 * Lists the subcategories of one category and opens a product list for the tapped one. The
 * constructor splits the incoming code, shows the loading overlay and starts the subcategory fetch
 * without waiting for it. Each time the page appears, the cart badge is refreshed from the server.
 * Taps on a list item, the cart and home share one isTap flag, so a second tap made while a
 * navigation is still running is ignored.
 */
using ObmeDor.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubCatg : ContentPage
    {
        /// <summary>
        /// Shared by every tap handler; it is set before a navigation and cleared after it, so that
        /// one tap cannot push two pages.
        /// </summary>
        private bool isTap = false;
        private string cCode;

        public SubCatg(string code, bool modal)
        {
            InitializeComponent();

            // The code arrives as "<category code>`!~<title>", as Category builds it.
            var c = code.Split(new string[] { "`!~" }, StringSplitOptions.None);
            cCode = c[0];
            Title = c[1];
            title1.Text = c[1];
            // The overlay stays up until GetSubCatg finishes, whether or not the fetch succeeds.
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;

            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(() => GoBack()) });

            // This is async void and is not awaited, so the constructor returns while the list is
            // still loading.
            GetSubCatg();
        }

        protected override void OnAppearing()
        {
            // Called on every appearance, so the badge is updated after the user returns from the
            // cart or a product page.
            GetCart();
            base.OnAppearing();
        }

        private async void GetCart()
        {
            try
            {
                // The badge is hidden first, so any failure (network, parse or an empty result)
                // leaves it hidden rather than showing an old count.
                fcart.IsVisible = false;
                HttpClient httpClient = new HttpClient();
                var json = await httpClient.GetStringAsync(App.pUrl + "getCart.aspx?unid=" + App.pDeviceId);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                // Only the CNT field of the first row is read, and it is parsed as a 16-bit
                // integer.
                var count = Int16.Parse(result[0]["CNT"].ToString());
                cart.Text = count.ToString();
                // A count of zero hides the badge. For example, CNT "3" shows a badge reading 3.
                fcart.IsVisible = count != 0;
            }
            catch (Exception)
            {
            }
        }

        private async void GetSubCatg()
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                string slink = "unid=" + App.pDeviceId;
                slink += "&ntype=I";
                slink += "&catg=" + cCode;
                var json = await httpClient.GetStringAsync(App.pUrl + "getSubCatg.aspx?" + slink);
                // Any failure here is swallowed and leaves the list empty.
                lstSubCatg.ItemsSource = JsonConvert.DeserializeObject<List<Tables>>(json);
            }
            catch (Exception)
            {
            }
            // Runs after both success and failure, so the overlay never stays on screen.
            popup.IsVisible = false;
            activityIndicator.IsRunning = false;
        }

        private async void LstSubCatg_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            var selection = e.Item as Tables;
            // Builds the code in the same "<code>`!~<name>" form this page receives, with "I" as
            // the second argument.
            await Shell.Current.Navigation.PushAsync(new Product(selection.CCODE.ToString() + "`!~" + selection.NAME, "I"));
            isTap = false;
        }

        private async void GoBack()
        {
            await Navigation.PopAsync();
        }

        private async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            await Navigation.PushAsync(new Cart(), false);
            isTap = false;
        }

        private void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            // Replaces the whole main page with a new shell instead of pushing a page, so the
            // navigation stack is dropped.
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }
    }
}
