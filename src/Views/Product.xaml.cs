/*
 * Shows a product list for one sub-category, loaded from the server, with a cart badge, a name
 * search and navigation to detail, cart and home pages. The constructor reads the code and title,
 * then starts GetProduct, which fills the list and keeps the full set in _product so that searches
 * always filter from everything loaded. A tapped product's code goes into App.pKey, so that
 * OnAppearing can scroll back to it when the user returns. The isTap flag lets only one navigation
 * run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.DeviceInfo;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Product : ContentPage
    {
        /// <summary>
        /// Set while a navigation awaits, so repeated taps are ignored until the push or pop
        /// finishes.
        /// </summary>
        bool isTap;
        /// <summary>
        /// Full unfiltered list from the last load, which the search filters from and which is
        /// passed to PDetail.
        /// </summary>
        IList<Models.ProductDet> _product;
        string cCode, cType;
        bool cModal;
        public Product()
        {
            InitializeComponent();
            // Clears any product key left by another page, so OnAppearing does not try to scroll
            // to a product that is not in this list.
            App.pKey = "";
            BackButtonBehavior backButton = new BackButtonBehavior();
            backButton.Command = new Command(() =>
            {
                GoBack();
            });

            Shell.SetBackButtonBehavior(this, backButton);
        }
        public Product(String code, String rType, bool rModal = false)
        {
            InitializeComponent();
            App.pKey = "";
            // Splits on the "`!~" separator, so "A12`!~Shoes" gives code "A12" and title "Shoes";
            // the separator must appear, because c[1] is read.
            String[] c = code.Split(new string[] { "`!~" }, StringSplitOptions.None);
            cCode = c[0];
            Title = c[1];
            title1.Text = c[1];
            cType = rType;
            cModal = rModal;
            // The busy overlay stays up until GetProduct finishes, whether the load succeeds or
            // fails.
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;

            BackButtonBehavior backButton = new BackButtonBehavior();
            backButton.Command = new Command(() =>
            {
                GoBack();
            });

            Shell.SetBackButtonBehavior(this, backButton);


            GetProduct();
        }
        private async void GoBack()
        {
            await Navigation.PopAsync();
        }
        private async void GetCart()
        {
            try
            {
                // Hidden first, so the badge also stays hidden if the request or parsing throws,
                // since the catch below does nothing.
                fcart.IsVisible = false;
                HttpClient webClient = new HttpClient();
                String strRequest = "unid=" + App.pDeviceId;
                var response = await webClient.GetStringAsync(App.pUrl + "getCart.aspx?" + strRequest);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                // The server returns rows; only the CNT field of the first row is used, and a
                // count of zero hides the badge.
                int count = Int16.Parse(result[0]["CNT"].ToString());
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
            // Refreshes the cart badge each time the page shows, for example after returning from
            // the cart or a detail page.
            GetCart();
            // The key is set when an item is tapped, so on return the list scrolls that product
            // back into view.
            if (!string.IsNullOrWhiteSpace(App.pKey))
            {
                if (lstProduct.ItemsSource != null)
                {
                    var data = _product.Where(c => c.PRD_CODE == App.pKey).ElementAt(0);
                    lstProduct.ScrollTo(data, ScrollToPosition.MakeVisible, false);
                }
            }
            base.OnAppearing();
        }
        private async void GetProduct()
        {
            try
            {
                HttpClient webClient = new HttpClient();
                String strRequest = "unid=" + App.pDeviceId;
                strRequest = strRequest + "&ntype=" + cType;
                strRequest = strRequest + "&subcatg=" + cCode;
                var content = await webClient.GetStringAsync(App.pUrl + "getPrdList.aspx?" + strRequest);
                var itemsList = JsonConvert.DeserializeObject<List<Models.ProductDet>>(content);
                // Copies the item references, so setting PIMG below also changes the objects in
                // itemsList that the list view shows.
                _product = new System.Collections.ObjectModel.ObservableCollection<Models.ProductDet>(itemsList);
                foreach (var v in _product)
                {
                    List<Models.PrdImg> img = new List<Models.PrdImg>();
                    // The main image always comes first; each extra image is added only if its
                    // flag is non-zero, with a suffixed code. For example, with only IMGYESNO1
                    // set, product "P1" gets two entries, "P1" and "P1_1".
                    img.Add(new Models.PrdImg { PRD_IMG = v.IMG, PRD_CODE = v.PRD_CODE, PRD_CODE1 = v.PRD_CODE });
                    if (v.IMGYESNO1 != 0)
                    {
                        img.Add(new Models.PrdImg { PRD_IMG = v.IMG1, PRD_CODE = v.PRD_CODE + "_1" });
                    }
                    if (v.IMGYESNO2 != 0)
                    {
                        img.Add(new Models.PrdImg { PRD_IMG = v.IMG2, PRD_CODE = v.PRD_CODE + "_2" });
                    }
                    if (v.IMGYESNO3 != 0)
                    {
                        img.Add(new Models.PrdImg { PRD_IMG = v.IMG3, PRD_CODE = v.PRD_CODE + "_3" });
                    }
                    v.PIMG = img;
                }
                lstProduct.ItemsSource = itemsList;
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }
            // Runs after the try and after the catch, so the spinner always stops.
            popup.IsVisible = false;
            activityIndicator.IsRunning = false;

        }
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchText(e.NewTextValue);
        }
        public async void SearchText(string searchText = null)
        {
            try
            {
                List<Models.ProductDet> products;
                // Blank or whitespace text shows the full list again; otherwise names are matched
                // as substrings, ignoring case, through ToUpper.
                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    products = _product.Where(c => c.PRD_NAME.ToUpper().Contains(searchText.ToUpper())).ToList();
                }
                else
                {
                    products = _product.ToList();
                }
                lstProduct.ItemsSource = products;
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }

        }

        private async void LstProduct_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            var obj = e.Item as Models.ProductDet;
            // Remembered so that OnAppearing can scroll back to this product after the detail page
            // is popped.
            App.pKey = obj.PRD_CODE;
            await Shell.Current.Navigation.PushAsync(new PDetail(obj.PRD_CODE, obj.PRD_NAME, cCode, _product, false, ""));
            isTap = false;
        }

        private async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            await Navigation.PushAsync(new Cart(), false);
            isTap = false;
        }

        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (cModal)
            {
                if (isTap)
                    return;
                isTap = true;
                await Navigation.PopAsync();
                isTap = false;
            }
            else
            {
                if (isTap)
                    return;
                isTap = true;
                await Navigation.PopAsync();
                isTap = false;
            }
        }

        private void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;

            // Replaces the whole main page with a new shell, which drops this page's navigation
            // stack instead of popping it.
            Application.Current.MainPage = new AppShell();
            isTap = false;

        }
    }
}
