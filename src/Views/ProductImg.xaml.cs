using System.Collections.Generic;
using ObmeDor.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProductImg : ContentPage
    {
        /// <summary>
        /// Shows the product's picture(s) full width under its name; back returns to the detail.
        /// </summary>
        public ProductImg(string code, string name, List<PrdImg> rImages)
        {
            InitializeComponent();
            Title = name;
            title1.Text = name;
            BindableLayout.SetItemsSource(images, rImages);
        }
    }
}
