/*
 * Shows the categories under one parent category code, fetched from a web service and split into
 * up to two headed groups, with a search bar that filters them and taps that open a subcategory,
 * the cart or home. The string constructor parses the code and title, shows the loading popup and
 * starts the fetch, which fills both the flat _category list used for searching and the _groups
 * list bound to the grouped ListView. Each time the page appears, the cart badge is refreshed from
 * the server. The handlers share the isTap flag, so a second tap is ignored while a navigation is
 * still awaited.
 */
using ObmeDor.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Category : ContentPage
    {
        /// <summary>
        /// Set by a handler before it navigates and cleared after its await; any tap arriving in
        /// between returns at once.
        /// </summary>
        private bool isTap = false;
        private IList<Tables> _category;
        private List<TablesGrp> _groups;
        /// <summary>
        /// Parent category sent as mcatg; it stays 0 when the parameterless constructor is used,
        /// which also never loads categories.
        /// </summary>
        private int cCode = 0;
        public Category()
        {
            InitializeComponent();

            Shell.SetBackButtonBehavior(this, new BackButtonBehavior
            {
                Command = new Command(() =>
                {
                    GoBack();
                })
            });
        }
        public Category(string code)
        {
            InitializeComponent();

            // Expects "code`!~title"; for example "12`!~Drinks" gives cCode 12 and the title
            // Drinks. A missing separator or a non-numeric code throws here.
            var c = code.Split(new string[] { "`!~" }, StringSplitOptions.None);
            cCode = Int32.Parse(c[0]);
            Title = c[1];
            title1.Text = c[1];
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;

            Shell.SetBackButtonBehavior(this, new BackButtonBehavior
            {
                Command = new Command(() =>
                {
                    GoBack();
                })
            });

            // Not awaited, so the constructor returns while loading; GetCategory hides the popup
            // when it ends.
            GetCategory();
        }
        protected override void OnAppearing()
        {
            // Runs on every appearance, so the badge shows the new count after returning from the
            // cart page.
            GetCart();
            base.OnAppearing();
        }
        private async void GetCart()
        {
            try
            {
                // Hidden first, so the badge stays hidden if the request or the parsing below
                // fails, since that exception is swallowed.
                fcart.IsVisible = false;
                HttpClient httpClient = new HttpClient();
                string slink = "unid=" + App.pDeviceId;
                var response = await httpClient.GetStringAsync(App.pUrl + "getCart.aspx?" + slink);
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                // The count is read from the CNT field of the first row; an empty result throws
                // and leaves the badge hidden.
                var count = Int16.Parse(result[0]["CNT"].ToString());
                if (count != 0)
                {
                    cart.Text = count.ToString();
                    fcart.IsVisible = true;
                }
                else
                    fcart.IsVisible = false;
            }
            catch (Exception ex)
            {

            }
        }
        private async void GetCategory()
        {
            try
            {
                HttpClient httpClient = new HttpClient();

                string slink = "unid=" + App.pDeviceId;
                slink += "&ntype=I";
                slink += "&mcatg=" + cCode.ToString();
                var response = await httpClient.GetStringAsync(App.pUrl + "getCategory.aspx?" + slink);
                var rows = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Tables>>(response);
                // Holds the same items as the groups, in group order, so that SearchText can
                // filter one flat list.
                _category = new ObservableCollection<Tables>();
                List<TablesGrp> lstcategory = new List<TablesGrp>();

                // Rows with ORD 1 are the listed items and the ORD 0 row of each FAVORDER supplies
                // its heading; only FAVORDER 1 and 2 are shown, and a group with no items is left
                // out.
                List<Tables> firstGroup = rows.Where(c => c.FAVORDER == 1 && c.ORD == 1).ToList();
                if (firstGroup.Count != 0)
                {
                    TablesGrp tg = new TablesGrp();
                    // The heading is taken from the ORD 0 row of the same FAVORDER; if the group
                    // has items but no such row, ElementAt throws, the whole list stays empty and
                    // the error is shown.
                    tg.Heading = rows.Where(c => c.ORD == 0 && c.FAVORDER == 1).ElementAt(0).CATEGORY;
                    foreach (Tables item in firstGroup)
                    {
                        tg.Add(item);
                        _category.Add(item);
                    }
                    lstcategory.Add(tg);
                }
                List<Tables> secondGroup = rows.Where(c => c.FAVORDER == 2 && c.ORD == 1).ToList();
                if (secondGroup.Count != 0)
                {
                    TablesGrp tg = new TablesGrp();
                    tg.Heading = rows.Where(c => c.ORD == 0 && c.FAVORDER == 2).ElementAt(0).CATEGORY;
                    foreach (Tables item in secondGroup)
                    {
                        tg.Add(item);
                        _category.Add(item);
                    }
                    lstcategory.Add(tg);
                }
                _groups = lstcategory;
                lstCatg.ItemsSource = lstcategory;
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }
            // Reached after success and after the alert alike, so the loading popup never stays
            // up.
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
                List<Tables> fs;
                if (!string.IsNullOrWhiteSpace(searchText))
                    fs = _category.Where(c => c.CATEGORY.ToUpper().Contains(searchText.ToUpper())).ToList();
                else
                    fs = _category.ToList();

                // The groups are rebuilt from the matching categories, as the ListView has
                // grouping on, and a group left empty is dropped; _category is null until
                // GetCategory has finished, and the exception that raises is shown in the alert.
                lstCatg.ItemsSource = _groups.Select(g => { var t = new TablesGrp { Heading = g.Heading }; t.AddRange(g.Where(fs.Contains)); return t; }).Where(t => t.Count != 0).ToList();
            }
            catch (Exception ex)
            {
                await DisplayAlert(App.pTitle, ex.Message, "Ok");
            }
        }
        private async void LstCatg_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (isTap == true)
                return;
            else
                isTap = true;

            var selection = e.Item as Tables;
            // Only item rows open a subcategory page, passed the same "code`!~name" form this
            // page's constructor splits.
            if (selection.ORD != 0)
            {
                await Shell.Current.Navigation.PushAsync(new SubCatg(selection.CCODE.ToString() + "`!~" + selection.CATEGORY, false));
            }
            isTap = false;
        }
        /// <summary>
        /// Used by the on-screen back control; the Shell back button set in the constructors calls
        /// GoBack without the isTap guard.
        /// </summary>
        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (isTap == true)
                return;
            else
                isTap = true;
            await GoBack();
            isTap = false;
        }
        private async Task GoBack()
        {
            await Navigation.PopAsync();
        }
        private async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap == true)
                return;
            else
                isTap = true;

            // Pushed without animation; the cart count is then refreshed by OnAppearing when this
            // page shows again.
            await Navigation.PushAsync(new Cart(), false);
            isTap = false;
        }
        private void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap == true)
                return;
            else
                isTap = true;

            // Replaces the whole main page with a new shell, so this page and the navigation stack
            // behind it are dropped.
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }
    }
}
