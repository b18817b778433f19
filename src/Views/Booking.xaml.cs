/*
 * Shows the device's booking summary and a cart count badge, with links to the cart and to each
 * booking's detail. The constructors turn on a loading overlay, and GetBooking turns it off once
 * its request finishes. Each time the page appears, OnAppearing starts both fetches without
 * waiting for either, so they can finish in any order. Both requests send App.pDeviceId as unid.
 * The isTap flag is shared by the tap handlers to drop taps made while one is running.
 */
using Plugin.DeviceInfo;
using ObmeDor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Booking : ContentPage
    {
        private bool isTap;
        string cType;

        public Booking()
        {
            InitializeComponent();
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
        }

        /// <summary>
        /// Only an rType of exactly "C" gives the custom-order title, and any other value gives
        /// "Booking".
        /// </summary>
        public Booking(string rType)
        {
            InitializeComponent();
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            cType = rType;
            title1.Text = cType == "C" ? "Custom Order Booking" : "Booking";

        }

        protected override void OnAppearing()
        {
            // Both methods are async void, so they run side by side and OnAppearing does not wait
            // for them.
            GetCart();
            GetBooking();
            base.OnAppearing();
        }

        private async void GetCart()
        {
            try
            {
                // The badge is hidden before the request, so it stays hidden if anything below
                // throws.
                fcart.IsVisible = false;
                var client = new HttpClient();
                var strRequest = "?";
                strRequest += "unid=" + App.pDeviceId;
                var response = await client.GetStringAsync(App.pUrl + "getCart.aspx" + strRequest);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                // Reads CNT from the first row only; for example, "3" sets the badge to 3 and
                // shows it, while "0" keeps it hidden.
                var cartCount = Int16.Parse(result[0]["CNT"].ToString());
                cart.Text = cartCount.ToString();
                if (cartCount != 0)
                {
                    fcart.IsVisible = true;
                }
                else
                {
                    fcart.IsVisible = false;
                }
            }
            catch (Exception)
            {
            }
        }
        private async void GetBooking()
        {
            try
            {
                var client = new HttpClient();
                var strRequest = "?";
                strRequest = strRequest +
                                   "unid=" + App.pDeviceId;
                strRequest = strRequest + "&type=O";
                strRequest = strRequest + "&option=summary";
                // This builds "?unid=<device id>&type=O&option=summary&cnd=" with cnd left empty.
                strRequest = strRequest + "&cnd=";
                var httpUrl = App.pUrl + "getBooking.aspx" + strRequest;
                var response = await client.GetStringAsync(httpUrl);

                var orders = JsonConvert.DeserializeObject<List<OrderDet>>(response);

                // An empty list shows the nocart view in place of the list.
                if (orders.LongCount() != 0)
                {
                    lstBook.ItemsSource = orders;
                    lstBook.IsVisible = true;
                    nocart.IsVisible = false;
                }
                else
                {
                    lstBook.IsVisible = false;
                    nocart.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }

            // These run on both success and failure, so the overlay always clears.
            popup.IsVisible = false;
            activityIndicator.IsRunning = false;
        }
        private void Back_Tapped(object sender, EventArgs e)
        {
            if (isTap) { return; }

            isTap = true;

            GoBack();

            isTap = false;
        }
        private void GoBack()
        {
            Application.Current.MainPage = new AppShell();
        }
        private async void Cart_Clicked(object sender, EventArgs e)
        {
            // The flag stays set until the push completes, so a second tap during navigation is
            // ignored.
            if (isTap) { return; }

            isTap = true;

            await Navigation.PushAsync(new Cart(), false);

            isTap = false;
        }

        private async void LstBook_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (isTap) { return; }

            isTap = true;

            var item = e.Item as OrderDet;


            // ORDNO is cast to int to open that order's detail page.
            await Navigation.PushAsync(new BookDetail((int)item.ORDNO));

            isTap = false;
        }


        protected override bool OnBackButtonPressed()
        {
            Application.Current.MainPage = new AppShell();
            // Returning true stops the default back navigation after the main page has been
            // replaced.
            return true;
        }
    }
}
