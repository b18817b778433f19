/*
 * Shows the lines of one order, with a cart badge, and handles back, cart and home navigation.
 * Each time the page appears, it requests the cart count and the order details from the server,
 * keyed by the device id. A popup with a running activity indicator stays up until the order
 * request ends. Back presses go through GoBack, and the isTap flag stops repeated taps from
 * starting a second navigation.
 */
using Newtonsoft.Json;
using ObmeDor.Models;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BookDetail : ContentPage
    {
        /// <summary>
        /// The Cart, Back and Home handlers share this flag. It is set before navigating and
        /// cleared afterwards, so a tap that comes while another is in progress is ignored.
        /// </summary>
        private bool isTap = false;
        /// <summary>
        /// Only the int constructor sets this, so a page built with the parameterless constructor
        /// sends cnd=0.
        /// </summary>
        private int cOrd;

        public BookDetail()
        {
            this.InitializeComponent();

            Shell.SetBackButtonBehavior(this, new BackButtonBehavior
            {
                Command = new Command(() =>
                {
                    GoBack();
                }),
            });
        }

        public BookDetail(int rorder)
        {
            this.InitializeComponent();

            this.Title = "Order No : " + rorder.ToString();
            title1.Text = "Order No : " + rorder.ToString();
            // These stay shown until GetBooking hides them, whether the load succeeded or failed.
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            cOrd = rorder;

            Shell.SetBackButtonBehavior(this, new BackButtonBehavior
            {
                Command = new Command(() =>
                {
                    GoBack();
                }),
            });
        }

        /// <summary>
        /// This runs each time the page is shown, including on return from Cart, so both requests
        /// run again. They are async void and not awaited, so they run at the same time and
        /// base.OnAppearing runs before either finishes.
        /// </summary>
        protected override void OnAppearing()
        {
            GetCart();
            GetBooking();

            base.OnAppearing();
        }

        #region Methods
        private async void GetCart()
        {
            try
            {
                fcart.IsVisible = false;

                HttpClient httpClient = new HttpClient();
                string strRequest = "unid=" + App.pDeviceId;

                var response = await httpClient.GetStringAsync(App.pUrl + "getCart.aspx?" + strRequest);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);

                // The count is read from the CNT field of the first returned row. A missing row, a
                // non-numeric value, or a value outside the short range throws, and the empty
                // catch leaves the badge hidden.
                int count = short.Parse(result[0]["CNT"].ToString());

                cart.Text = count.ToString();

                if (count != 0)
                {
                    fcart.IsVisible = true;
                }
                else
                {
                    fcart.IsVisible = false;
                }
            }
            catch (Exception) { }
        }

        private async void GetBooking()
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                string strRequest = "unid=" + App.pDeviceId;
                // For order 1234 this gives the query unid=<device
                // id>&type=O&option=details&cnd=1234.
                strRequest += "&type=" + "O";
                strRequest += "&option=" + "details";
                strRequest += "&cnd=" + cOrd.ToString();

                var response = await httpClient.GetStringAsync(App.pUrl + "getBooking.aspx?" + strRequest);
                var lines = JsonConvert.DeserializeObject<List<OrderDet>>(response);
                lstBook.ItemsSource = lines;

                // The header labels are filled from the first row only.
                if (lines.Count != 0)
                {
                    var oItem = lines.ElementAt(0);
                    username.Text = oItem.USERNAME;
                    billdate.Text = oItem.BILLDATE;
                    // The address arrives with <br/> breaks. A null PAR_ADD1 throws, and the catch
                    // shows the error with the address left blank.
                    deladdr.Text = "Delivery Address : " + oItem.PAR_ADD1.Replace("<br/>", Environment.NewLine);
                }
            }
            catch (Exception ex) { await DisplayAlert(App.pTitle, ex.Message, "Ok"); }

            // This is reached after success, and also after the error alert is dismissed.
            popup.IsVisible = false;
            activityIndicator.IsRunning = false;
        }

        async Task GoBack()
        {
            // wait till pop gets finished
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Returning true stops the platform from popping the page itself, and GoBack does the pop.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            GoBack();
            return true;
        }
        #endregion

        #region Button Clicks
        /// <summary>
        /// The push is not animated. The flag clears once the push completes.
        /// </summary>
        async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap == false)
            {
                isTap = true;

                await Navigation.PushAsync(new Cart(), false);

                isTap = false;
            }
        }

        /// <summary>
        /// This hides only the popup. The activity indicator keeps running until GetBooking stops
        /// it.
        /// </summary>
        void Close_Clicked(object sender, EventArgs e)
        {
            popup.IsVisible = false;
        }

        async void Back_Tapped(object sender, EventArgs e)
        {
            if (isTap == false)
            {
                isTap = true;

                // This will pop the current page off the navigation stack
                await GoBack();

                // The flag clears once the pop has finished.
                isTap = false;
            }
        }

        /// <summary>
        /// The whole navigation stack is replaced with a new shell. This runs synchronously, so the
        /// flag resets right away.
        /// </summary>
        void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap == false)
            {
                isTap = true;
                Application.Current.MainPage = new AppShell();

                isTap = false;
            }
        }
        #endregion
    }
}
