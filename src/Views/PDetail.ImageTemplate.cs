/*
 * Supplies the product page's picture list template, where each cell shows a cached, view-size
 * downsampled image taken from the bound item and passes taps to the page's own tap handler.
 */
using System;
using System.Net.Http;
using FFImageLoading.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    public partial class PDetail : ContentPage
    {
        public HttpClient client = new HttpClient();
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
            // The source comes from each bound item's PRD_IMG property; the two placeholders cover
            // a load still in progress and one that fails.
            image.SetBinding(CachedImage.SourceProperty, "PRD_IMG");

            var tap = new TapGestureRecognizer();
            // Every tap on a picture goes to the page's shared handler, so that handler has to
            // work out which item was tapped.
            tap.Tapped += TapGestureRecognizer_Tapped;
            image.GestureRecognizers.Add(tap);

            return new ViewCell { View = image };
        });
    }
}
