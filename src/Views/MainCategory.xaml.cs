/*
 * Shows the signed-in user's name, a list of main categories and a cart-count badge, fetched from
 * the web backend by device id. Each time the page appears, it reloads categories and the cart
 * count without awaiting either, so the two requests may finish in any order. Tapping a category
 * or the cart button pushes a new page, and a shared flag blocks double taps. The back button asks
 * before closing the app.
 */
using Newtonsoft.Json;
using ObmeDor.Models;
using ObmeDor.Services;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainCategory : ContentPage
    {
        bool isTap;
        public MainCategory()
        {
            InitializeComponent();
            // The username must already be stored under this key, or the Properties indexer
            // throws.
            this.Title = Application.Current.Properties[App.pAppName + "_username"].ToString();
            title1.Text = Application.Current.Properties[App.pAppName + "_username"].ToString();
        }
        async void GetCart()
        {
            try
            {
                // Hidden first, so any failure below, such as an empty result or an unparsable
                // count, leaves the badge hidden.
                fcart.IsVisible = false;
                HttpClient client = new HttpClient();
                var uri = App.pUrl + "getCart.aspx?" + "unid=" + App.pDeviceId;
                var response = await client.GetStringAsync(uri);
                var result = JsonConvert.DeserializeObject<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>(response);
                // Only the CNT field of the first row is read. For example, "3" shows "3" on the
                // badge, and 0 hides it.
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
            catch (Exception)
            {

            }

        }
        protected override void OnAppearing()
        {
            // Runs on every appearance, so coming back from a pushed page refreshes both lists.
            GetCategory();
            GetCart();
            base.OnAppearing();
        }

        async void GetCategory()
        {
            try
            {
                HttpClient client = new HttpClient();
                var uri = App.pUrl + "getMainCatg.aspx?" + "unid=" + App.pDeviceId;
                var response = await client.GetStringAsync(uri);
                var categories = JsonConvert.DeserializeObject<System.Collections.Generic.List<Tables>>(response);
                _category = new ObservableCollection<Tables>(categories);
                // The view is bound to the deserialized list, not to _category.
                lstCatg.ItemsSource = categories;
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }

        }
        System.Collections.Generic.IList<Tables> _category;
        private async void LstCatg_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Shared with Cart_Clicked: while one navigation is awaited, taps on either control
            // are ignored.
            if (isTap) return;
            isTap = true;
            Tables tables = e.Item as Tables;
            // The category code and name go to the next page as one string, joined by the "`!~"
            // separator.
            await Shell.Current.Navigation.PushAsync(new Category(tables.CCODE.ToString() + "`!~" + tables.NAME),false);
            isTap = false;
        }

        private async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            await Navigation.PushAsync(new Cart(), false);
            isTap = false;
        }
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var result = await DisplayAlert(App.pTitle, "Do you want to exit?", "Yes", "No");
                if (result)
                {
                    var dependency = DependencyService.Get<ICloseApplication>();
                    // If no platform implementation is registered, Get gives null and nothing
                    // happens.
                    dependency?.closeApplication();
                }
            });
            // Returning true consumes the back press, so the app closes only after the user
            // confirms.
            return true;
        }
    }
}
