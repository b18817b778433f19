/*
 * Builds the booking-detail page in code: a title bar with a title, a cart badge and a home tap
 * target, three bold header labels, a book list, a hidden empty-state frame and a grey loading
 * overlay stacked over the content.
 */
using ObmeDor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    public partial class BookDetail : ContentPage
    {
        private Label title1;
        private Frame fcart;
        private Label cart;
        private Label username;
        private Label deladdr;
        private Label billdate;
        private ListView lstBook;
        private Frame nocart;
        private ContentView popup;
        private ActivityIndicator activityIndicator;

        private void InitializeComponent()
        {
            Shell.SetTabBarIsVisible(this, false);

            var titleGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 0, 2, 0),
                ColumnSpacing = 1,
                Padding = new Thickness(5)
            };
            Grid.SetRow(titleGrid, 0);
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.7, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.4, GridUnitType.Star) });

            title1 = new Label
            {
                Text = "",
                Style = (Style)Application.Current.Resources["tabTitle"]
            };
            Grid.SetColumn(title1, 0);
            titleGrid.Children.Add(title1);

            var titleButtons = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetColumn(titleButtons, 1);

            var cartLayout = new AbsoluteLayout { WidthRequest = 36 };
            var cartTap = new TapGestureRecognizer();
            cartTap.Tapped += Cart_Clicked;
            cartLayout.GestureRecognizers.Add(cartTap);

            var cartImage = new Image
            {
                Source = "cart.png",
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 34.6,
                WidthRequest = 34.6
            };
            AbsoluteLayout.SetLayoutBounds(cartImage, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(cartImage, AbsoluteLayoutFlags.All);
            cartLayout.Children.Add(cartImage);

            fcart = new Frame
            {
                HasShadow = false,
                CornerRadius = 10,
                IsClippedToBounds = true,
                BorderColor = (Color)Application.Current.Resources["CartColor"],
                Padding = new Thickness(0)
            };
            AbsoluteLayout.SetLayoutBounds(fcart, new Rectangle(0.9, -0.1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(fcart, AbsoluteLayoutFlags.PositionProportional);

            var cartBadge = new StackLayout { BackgroundColor = (Color)Application.Current.Resources["CartColor"] };
            cart = new Label
            {
                FontSize = 10,
                TextColor = Color.White,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                WidthRequest = 18,
                HeightRequest = 18
            };
            cartBadge.Children.Add(cart);
            fcart.Content = cartBadge;
            cartLayout.Children.Add(fcart);
            titleButtons.Children.Add(cartLayout);

            var homeImage = new Image
            {
                Source = "home.png",
                Aspect = Aspect.AspectFit,
                HeightRequest = 34.6,
                WidthRequest = 34.6
            };
            var homeTap = new TapGestureRecognizer();
            homeTap.Tapped += Home_Clicked;
            homeImage.GestureRecognizers.Add(homeTap);
            titleButtons.Children.Add(homeImage);
            titleGrid.Children.Add(titleButtons);

            Shell.SetTitleView(this, titleGrid);

            var pageLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var mainStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            AbsoluteLayout.SetLayoutBounds(mainStack, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainStack, AbsoluteLayoutFlags.All);

            var headerStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(5),
                Spacing = 2
            };
            username = new Label
            {
                FontSize = 14,
                TextColor = Color.Black,
                FontFamily = (string)Application.Current.Resources["BoldFont"]
            };
            headerStack.Children.Add(username);
            deladdr = new Label
            {
                FontSize = 14,
                TextColor = Color.Black,
                FontFamily = (string)Application.Current.Resources["BoldFont"]
            };
            headerStack.Children.Add(deladdr);
            billdate = new Label
            {
                FontSize = 14,
                TextColor = Color.Black,
                FontFamily = (string)Application.Current.Resources["BoldFont"]
            };
            headerStack.Children.Add(billdate);
            mainStack.Children.Add(headerStack);

            var separator = new BoxView
            {
                HeightRequest = 2,
                Color = (Color)Application.Current.Resources["GrayColor"]
            };
            mainStack.Children.Add(separator);

            lstBook = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                Footer = ""
            };
            var bookTemplateLoader = new BookItemTemplate { root = this };
            var bookTemplate = new DataTemplate(bookTemplateLoader.LoadDataTemplate);
            bookTemplateLoader.parentValues = new object[] { bookTemplate, lstBook, mainStack, pageLayout, this };
            lstBook.ItemTemplate = bookTemplate;
            mainStack.Children.Add(lstBook);

            nocart = new Frame
            {
                IsClippedToBounds = true,
                HasShadow = false,
                Padding = new Thickness(0),
                BackgroundColor = Color.White,
                IsVisible = false,
                BorderColor = Color.Gray,
                Margin = new Thickness(10)
            };
            var noCartStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 1
            };
            var noCartLabel = new Label
            {
                Text = "No Booking Details available",
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
                FontFamily = (string)Application.Current.Resources["BoldFont"]
            };
            noCartStack.Children.Add(noCartLabel);
            nocart.Content = noCartStack;
            mainStack.Children.Add(nocart);
            pageLayout.Children.Add(mainStack);

            popup = new ContentView
            {
                BackgroundColor = Color.FromHex("#C0808080"),
                Padding = new Thickness(10, 0),
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(popup, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(popup, AbsoluteLayoutFlags.All);

            activityIndicator = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                IsRunning = true
            };
            AbsoluteLayout.SetLayoutBounds(activityIndicator, new Rectangle(0.5, 0.5, 100, 100));
            AbsoluteLayout.SetLayoutFlags(activityIndicator, AbsoluteLayoutFlags.PositionProportional);
            popup.Content = activityIndicator;
            pageLayout.Children.Add(popup);

            Content = pageLayout;
        }

        private void Back(object sender, EventArgs e)
        {
            Shell.Current.Navigation.PopAsync();
        }
    }

}
