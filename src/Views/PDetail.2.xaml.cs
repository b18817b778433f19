using System;
using System.Linq;
using System.Net.Http;
using FFImageLoading.Forms;
using PanCardView.Extensions;
using ObmeDor.Models;
using ObmeDor.ViewModels;
using Validations;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObmeDor.LocalDB;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PDetail : ContentPage
    {
        MCartM dbconn = new MCartM();
        public HttpClient client = new HttpClient();
        public PDetail()
        {
            InitializeComponent();
            foreach (var childView in specification.FindChildViewsOfType<Xamarin.Forms.BindableObject>())
            {
                // Each child binds to the first stored product row; with no rows the context is
                // null.
                childView.BindingContext = new localdb().selectproductdata().FirstOrDefault();

                // Pack and unit rows are hidden only for the book and art supplies category,
                // upper-cased before comparing.
                if (pcatg.Text.ToUpper().Equals("BOOK & ART SUPPLIES"))
                {
                    inpack1.IsVisible = punit1.IsVisible = false; inpack.IsVisible = punit.IsVisible = false;
                }
                else
                {
                    inpack1.IsVisible = punit1.IsVisible = true; inpack.IsVisible = punit.IsVisible = true;
                }
                if (pprd_desc.Text=="")
                {
                    pdesc.IsVisible =pdesc1.IsVisible= false;
                }   
            }

            cview1.ItemsSource = new AppData().IMG;
            cview.ItemsSource = new AppData().GetOnSaleIMG;
        }

        /// <summary>
        /// Each access builds a new template, and every image it creates gets its own tap handler.
        /// </summary>
        DataTemplate ProductImageTemplate => new DataTemplate(() =>
        {
            var image = new CachedImage
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "more.png",
                ErrorPlaceholder = "noimg.png",
                Margin = new Thickness(0, 0, 0, 45),
                BitmapOptimizations = false,
                Aspect = Aspect.AspectFit,
                CacheDuration = TimeSpan.FromDays(500),
                HeightRequest = 400
            };
            image.SetBinding(CachedImage.SourceProperty, "PRD_IMG");

            var tap = new TapGestureRecognizer();
            tap.Tapped += TapGestureRecognizer_Tapped;
            image.GestureRecognizers.Add(tap);

            return new ViewCell { View = image };
        });

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // The image key is the product code followed by the one-based carousel position, so
            // code P10 at index 2 gives P103.
            new LocalDB().insert_cartimage(prdcode.Text + (cview1.SelectedIndex + 1));
            var T = await new CartImg().Insert_Cartimage(Preferences.Get("CUST_CD", ""));
            var cart = new ApiOperations().MCCheck();
            // These three reads run after the insert has been awaited, so the cart, its images and
            // its active items include the newly added picture.
            var cartn = await new LocalDB().SelectMCAsync(new APIServices().host() + "/api/MCart/SelectMCartAsync?CUST_CD=" + Preferences.Get("CUST_CD", ""));
            var image = await new LocalDB().SelectImgAsync(new APIServices().host() + "/api/MCart/SelectCartImage?CUST_CD=" + Preferences.Get("CUST_CD", ""));
            var tempq = await new LocalDB().SelectAsync(new APIServices().host() + "/api/MCart/SelectActiveCartAsync?CUST_CD=" + Preferences.Get("CUST_CD", ""));
            
        }
    }
}
