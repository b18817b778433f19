/*
 * Drives a "More" page: each time it appears it asks the server for the cart count to show or hide
 * a badge, and fills a fixed six-item menu. Menu taps, the cart badge and the back button share
 * one isTap flag so a second tap is ignored while the first one's awaited navigation is pending.
 * The feedback panel sendfdbk is opened from the menu and hidden by its close button, by a
 * completed send attempt or by the back button. Server calls are HTTP GETs that pass the device id
 * as the unid query parameter, parse the reply as a JSON array of objects and read only its first
 * row.
 */
using System;
using Newtonsoft.Json;
using ObmeDor.Models;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObmeDor.Services;
using ObmeDor.CustomControl;
using Xamarin.Essentials;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class More : ContentPage
    {

        #region Locals...
        /// <summary>
        /// Set before any awaited work and cleared after it, so overlapping taps cannot push the
        /// same page twice.
        /// </summary>
        bool isTap = false;
        #endregion

        #region Constructor...
        public More()
        {
            InitializeComponent();
            // Shows the Android version string on Android and the iOS version string on every
            // other platform.
            version.Text = "Version : " + (Device.RuntimePlatform == "Android" ? App.pAndroid_Version : App.piOS_Version);
        }

        protected override void OnAppearing()
        {
            // GetCart is async void and not awaited, so the menu is filled at once while the cart
            // request runs; the badge refreshes on every appearance, such as after returning from
            // the cart.
            GetCart();
            GetMenu();
            base.OnAppearing();
        }
        #endregion


        #region Fetch Data...
        async void GetCart()
        {
            try
            {
                // Hidden before the request so that a failed call leaves no stale count on screen.
                fcart.IsVisible = false;
                HttpClient client = new HttpClient();
                string url = "unid=" + App.pDeviceId;
                string result = await client.GetStringAsync(App.pUrl + "getCart.aspx?" + url);
                List<Dictionary<string, object>> dt = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(result);
                // An empty array, a missing CNT key, non-numeric text or a value outside the short
                // range all throw here, and the empty catch leaves the badge hidden.
                int cartcnt = short.Parse(dt[0]["CNT"].ToString());
                // For example, CNT "3" shows the badge with "3", while "0" keeps it hidden.
                if (cartcnt != 0)
                {
                    cart.Text = cartcnt.ToString();
                    fcart.IsVisible = true;
                }
                else
                    fcart.IsVisible = false;

            }
            catch (Exception ex)
            {

            }
        }
        #endregion


        #region Menu List...

        void GetMenu()
        {
            // The CCODE values are what LstMenu_ItemTapped switches on, so renumbering here must
            // be matched there.
            List<Tables> item = new List<Tables>
             {
                 new Tables { CCODE = 1, NAME = "About Us" , PRD_IMAGE = "aboutus.png" },
                 new Tables { CCODE = 2, NAME = "My Cart" , PRD_IMAGE = "cart.png" },
                 new Tables { CCODE = 3, NAME = "Manage Profile" , PRD_IMAGE = "profile.png" },
                 new Tables { CCODE = 4, NAME = "Contact" , PRD_IMAGE = "contact.png" },
                 new Tables { CCODE = 5, NAME = "Share this App" , PRD_IMAGE = "share.png" },
                 new Tables { CCODE = 6, NAME = "Send Feedback" , PRD_IMAGE = "feedback.png" }
             };
            lstMenu.ItemsSource = item;
        }
        #endregion

        #region Tap...
        async void LstMenu_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (isTap) return;
            isTap = true;
            switch ((e.Item as Tables).CCODE)
            {
                case 1:
                    await Shell.Current.Navigation.PushAsync(new About_TC("A"), false);
                    break;
                case 2:
                    await Shell.Current.Navigation.PushAsync(new Cart(), false);
                    break;
                case 3:
                    await Shell.Current.Navigation.PushAsync(new ChangeProfile(), false);
                    break;
                case 4:
                    await Shell.Current.Navigation.PushAsync(new ContactUS(), false);
                    break;
                case 5:
                    try
                    {
                        HttpClient client = new HttpClient();
                        string url = "unid=" + App.pDeviceId;
                        string result = await client.GetStringAsync(App.pUrl + "ShareMsg.aspx?" + url);
                        List<Dictionary<string, object>> dt = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(result);
                        string text = dt[0]["SHAREMSG"].ToString();
                        // Turns each literal backslash-n pair sent by the server into a real line
                        // break, so "Hi\nThere" is shown on two lines.
                        text = text.Replace("\\n", Environment.NewLine);
                        // The same message text is passed as both the Uri and the Text of the
                        // share request.
                        await Share.RequestAsync(new ShareTextRequest
                        {
                            Uri = text,
                            Title = "Share " + App.pAppName,
                            Subject = "Share " + App.pAppName,
                            Text = text
                        });
                        // Shown once RequestAsync returns without throwing.
                        DependencyService.Get<IMessage>().ShortAlert("Shared Successfully");
                    }
                    catch (Exception ex)
                    {
                        // Network, parsing and share errors all end here with the exception
                        // message; because they are caught, isTap is still reset below.
                        await DisplayAlert(App.pTitle, ex.Message, "Ok");
                    }
                    break;
                case 6:
                    // Only shows the panel; the actual send happens in SendFeedback.
                    sendfdbk.IsVisible = true;
                    break;
            }
            isTap = false;
        }


        async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            // Pushes through this page's own Navigation, while the menu pushes through
            // Shell.Current.Navigation.
            await Navigation.PushAsync(new Cart(), false);
            isTap = false;
        }

        #endregion


        /// <summary>
        /// Returns true on every path, so the default back navigation never runs: the first press
        /// closes an open feedback panel, and otherwise the app's root page is replaced by a new
        /// AppShell.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (sendfdbk.IsVisible)
                sendfdbk.IsVisible = false;
            else
            {
                if (isTap) return true;
                isTap = true;
                Application.Current.MainPage = new AppShell();
                isTap = false;
            }
            return true;
        }


        async void SendFeedback(object sender, EventArgs e)
        {
            // Null or empty text is rejected, but whitespace-only text passes and is sent.
            if (string.IsNullOrEmpty(txtRemarks.Text))
                DependencyService.Get<IMessage>().ShortAlert("Please enter some title / Description");
            else
            {
                try
                {
                    HttpClient client = new HttpClient();
                    string url = "unid=" + App.pDeviceId;
                    // Escaping keeps characters like spaces, & and = from breaking the query
                    // string, so "a&b" is sent as "a%26b".
                    url += "&remarks=" + Uri.EscapeDataString(txtRemarks.Text);
                    string result = await client.GetStringAsync(App.pUrl + "/SaveFeedback.aspx?" + url);
                    List<Dictionary<string, object>> dt = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(result);
                    // byte.Parse throws for values outside 0..255 or non-numeric text, which the
                    // catch reports as a server failure; 1 means saved, 2 means a server failure,
                    // any other value is treated as not subscribed.
                    switch (byte.Parse(dt[0]["result"].ToString()))
                    {
                        case 1:
                            DependencyService.Get<IMessage>().ShortAlert("Thanks for your feedback.");
                            break;
                        case 2:
                            DependencyService.Get<IMessage>().ShortAlert("Sorry but due to some technical reasons we have not received your feedback. Please try again in some time.");
                            break;
                        default:
                            DependencyService.Get<IMessage>().ShortAlert("You are not subscribed with us.");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    DependencyService.Get<IMessage>().ShortAlert("Sorry but due to some technical reasons we have not received your feedback. Please try again in some time.");
                }
                // Runs after both success and failure, but an empty-text rejection leaves the
                // panel open for the user to type.
                sendfdbk.IsVisible = false;
            }
        }

        async void OnSignout(object sender, EventArgs e)
        {
            // "Cancel" is the accept button, so the call returns true for Cancel and false for Ok;
            // only Ok leads to logout.
            bool cancel = await DisplayAlert(App.pTitle, "Are you sure want to Signout?", "Cancel", "Ok");
            if (!cancel)
                OnLogout();
        }


        async void OnLogout()
        {
            try
            {
                HttpClient client = new HttpClient();
                string result = await client.GetStringAsync(App.pUrl + "Logout.aspx?unid=" + App.pDeviceId);
                List<Dictionary<string, object>> dt = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(result);
                // The toast text comes straight from the server's message field.
                DependencyService.Get<IMessage>().ShortAlert(dt[0]["message"].ToString());
                // The main page is replaced only after the logout reply parses; any failure leaves
                // the user on this page with the error shown.
                Application.Current.MainPage = new MainPage();
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }
        }

        void Close_Clicked(object sender, EventArgs e)
        {
            // Only hides the panel; whatever is typed in txtRemarks stays for the next time it
            // opens.
            sendfdbk.IsVisible = false;
        }
    }
}
