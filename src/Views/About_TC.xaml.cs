/*
 * Shows either an "about" text or a terms text loaded from the server, picked by the type string
 * given to the constructor. Each time the page appears it fetches this device's cart count for a
 * badge and loads the subject and message into the title and detail labels. The cart, back and
 * home handlers share the isTap flag, so a tap is ignored while another navigation is still
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json.Linq;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class About_TC : ContentPage
    {
        /// <summary>
        /// "A" selects the about text; any other value, including null from the parameterless
        /// constructor, selects terms.
        /// </summary>
        string cType;
        bool isTap;
        public About_TC()
        {
            InitializeComponent();
        }
        public About_TC(string type)
        {
            InitializeComponent();
            cType = type;
            if (type == "A")
            {
                title1.Text = "About Us";
            }
            else
            {
                title1.Text = "Terms & Condition";
            }
        }

        protected override void OnAppearing()
        {
            // Both calls are async void, so they run at the same time and OnAppearing does not
            // wait for either.
            GetCart();
            GetData();
            base.OnAppearing();
        }
        private async void GetCart()
        {
            try
            {
                // The badge is hidden first, so a failed request or bad reply leaves it hidden;
                // the empty catch swallows those errors silently.
                fcart.IsVisible = false;
                HttpClient client = new HttpClient();
                var strRequest = "unid=" + App.pDeviceId;
                var response = await client.GetStringAsync(App.pUrl + "getCart.aspx?" + strRequest);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                // For example, a first-row CNT of "3" shows the badge with 3, while "0" keeps it
                // hidden.
                short cartCount = short.Parse(result[0]["CNT"].ToString());
                if (cartCount != 0)
                {
                    cart.Text = cartCount.ToString();
                    fcart.IsVisible = true;
                }
                else
                {
                    fcart.IsVisible = false;
                }
            }
            catch (Exception ex) { }
        }
        async void GetData()
        {
            try
            {
                HttpClient client = new HttpClient();
                var response = await client.GetStringAsync(App.pUrl + (cType == "A" ? "AboutUs.aspx?" : "TC.aspx?"));
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                title1.Text = result[0]["SUBJECT"].ToString();
                detail.Text = result[0]["MSG"].ToString();
            }
            catch (Exception ex) { await DisplayAlert(App.pTitle, ex.Message, "Ok"); }
        }
        async void Cart_Clicked(System.Object sender, System.EventArgs e)
        {
            if (isTap)
            {
                return;
            }
            isTap = true;
            await Navigation.PushAsync(new Cart(), false);
            // The flag is cleared only after the push completes, so taps during the transition are
            // dropped.
            isTap = false;
        }
        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (isTap)
            {
                return;
            }
            isTap = true;
            await Navigation.PopAsync();
            isTap = false;
        }
        void Home_Clicked(System.Object sender, System.EventArgs e)
        {
            if (isTap)
            {
                return;
            }
            isTap = true;
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }

    }
}
