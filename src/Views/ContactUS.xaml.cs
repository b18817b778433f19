/*
 * Contact page that, each time it appears, shows a busy overlay and starts two requests without
 * waiting for them. One request fetches the cart item count for the badge. The other fills the
 * company name, address, phone, email, a comma-separated list of call numbers and up to two
 * payment links. Only the details request hides the overlay, whether it succeeds or fails. The tap
 * handlers then use that fetched state: the call list feeds the dialer action sheet, the split
 * payment links feed the browser, and WhatsApp makes its own request for a number.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactUS : ContentPage
    {
        /// <summary>
        /// Shared by the Cart, Back and Home handlers so that a tap arriving while one of them is
        /// still in progress is ignored.
        /// </summary>
        bool isTap;
        /// <summary>
        /// Filled by GetData from CALLNO; while it is null or blank, OnCall_Tapped does nothing.
        /// </summary>
        string callno = null;
        /// <summary>
        /// Pieces of PAYLINK after splitting, where index 0 backs the first link row and index 1
        /// the second; stays null unless GetData finds a non-blank PAYLINK.
        /// </summary>
        string[] paymentlink;
        public ContactUS()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            // Both methods are async void, so OnAppearing returns before either finishes and their
            // UI updates arrive later in any order.
            GetCart();
            GetData();

            base.OnAppearing();
        }
        private async void GetCart()
        {
            try
            {
                fcart.IsVisible = false;
                HttpClient client = new HttpClient();
                var strRequest = "unid=" + App.pDeviceId;
                string response = await client.GetStringAsync(App.pUrl + "getCart.aspx?" + strRequest);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                // Reads CNT from the first row; an empty list, a missing key or a non-numeric
                // value lands in the empty catch, leaving the badge hidden as set above.
                var count = short.Parse(result[0]["CNT"].ToString());

                if (count != 0)
                {
                    cart.Text = count.ToString();
                    fcart.IsVisible = true;
                }
                else
                {
                    fcart.IsVisible = false;
                }
            }
            catch (Exception ex)
            {
            }
        }
        private async void GetData()
        {
            try
            {
                HttpClient client = new HttpClient();
                string response = await client.GetStringAsync(App.pUrl + "getCDet.aspx?unid=" + App.pDeviceId);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);

                compname.Text = result[0]["COMPNAME"].ToString();
                addr.Text = result[0]["CONTACT"].ToString();
                mobno.Text = result[0]["TELNO1"].ToString();
                email.Text = result[0]["EMAIL"].ToString();
                callno = result[0]["CALLNO"].ToString();
                if (!string.IsNullOrWhiteSpace(result[0]["PAYLINK"].ToString()))
                {
                    // For example "a`!~b" splits into ["a","b"], while a value with no separator
                    // gives a one-element array, so the length check below hides the second row.
                    paymentlink = result[0]["PAYLINK"].ToString().Split(new[] { "`!~" }, StringSplitOptions.None);
                    if (!string.IsNullOrWhiteSpace(paymentlink[0]))
                    {
                        lblpaylink1.Text = "PAYTM : " + paymentlink[0];
                    }
                    else
                    {
                        paylink1.IsVisible = false;
                    }
                    if (paymentlink.Length > 1)
                    {
                        if (!string.IsNullOrWhiteSpace(paymentlink[1]))
                        {
                            lblpaylink2.Text = "Google Play : " + paymentlink[1];

                        }
                        else
                        {
                            paylink2.IsVisible = false;
                        }
                    }
                    else
                    {
                        paylink2.IsVisible = false;
                    }

                }
                else
                {
                    paylink1.IsVisible = false;
                    paylink2.IsVisible = false;
                }
                // The overlay is hidden only here or in the catch, so a failed details request
                // still releases the page.
                activityIndicator.IsRunning = false;
                popup.IsVisible = false;
            }
            catch (Exception ex)
            {
                activityIndicator.IsRunning = false;
                popup.IsVisible = false;
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }
        }
        private async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            // isTap is cleared only after the push completes, so repeated taps cannot stack
            // several Cart pages.
            await Navigation.PushAsync(new Cart(), false);
            isTap = false;
        }
        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            await Navigation.PopAsync();
            isTap = false;
        }
        private async void OnCall_Tapped(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(callno))
            {


                // "111,222" yields two action-sheet buttons, "111" and "222"; spaces after a comma
                // stay in the button text and are passed to the dialer as is.
                string[] numbers = callno.Split(new char[] { ',' });
                string action = await DisplayActionSheet("Call", "Cancel", null, numbers);
                // A blank result or Cancel means no number was picked, so nothing is dialed.
                if (!string.IsNullOrWhiteSpace(action) && action != "Cancel")
                {
                    try
                    {
                        PhoneDialer.Open(action);
                    }
                    catch (ArgumentNullException anEx)
                    {
                        // Number was null or white space
                    }
                    catch (FeatureNotSupportedException ex)
                    {
                        // Phone Dialer is not supported on this device.
                    }
                    catch (Exception ex)
                    {
                        // Other error has occurred.
                    }
                }
            }
        }
        private async void OnEmail_Tapped(object sender, EventArgs e)
        {
            try
            {
                // The recipient is read from the label GetData fills, so a tap before that request
                // completes uses whatever text the label held at the time.
                var message = new EmailMessage
                {
                    To = new List<string>() { email.Text },
                };
                await Email.ComposeAsync(message);
            }
            catch (Exception ex)
            {
            }
        }
        private void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            // Replacing MainPage discards the whole navigation stack rather than popping back to
            // it.
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }
        private async void OnPayment(object sender, EventArgs e)
        {
            try
            {
                byte idx = 0;
                // The link index comes from the CommandParameter of the first gesture recognizer
                // on the tapped StackLayout; if parsing fails idx stays 0. A parameter of "1"
                // opens paymentlink[1], and a null array or an out-of-range index throws into the
                // alert below.
                var tap = ((sender as StackLayout).GestureRecognizers[0] as TapGestureRecognizer);
                byte.TryParse(tap.CommandParameter.ToString(), out idx);
                string url = paymentlink[idx];
                var options = new BrowserLaunchOptions();
                options.LaunchMode = BrowserLaunchMode.SystemPreferred;
                options.TitleMode = BrowserTitleMode.Show;
                options.PreferredToolbarColor = Color.AliceBlue;
                options.PreferredControlColor = Color.Violet;
                await Browser.OpenAsync(url, options);
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }
        }
        async void OnWhatsapp_Tapped(object sender, EventArgs e)
        {
            try
            {
                HttpClient client = new HttpClient();
                string response = await client.GetStringAsync(App.pUrl + "GetDetails.aspx?type=N");
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                // The number is fetched again on every tap from the first row's SMSNO, and 91 is
                // prefixed before the whatsapp send URI is built.
                await Launcher.OpenAsync(new Uri("whatsapp://send?phone=91" + result[0]["SMSNO"].ToString()));

            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }

        }
    }
}
