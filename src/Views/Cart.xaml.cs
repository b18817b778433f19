/*
 * Shows the device's shopping cart, which is fetched from the server at App.pUrl and keyed by
 * App.pDeviceId. Each cart line gets a row built in code, with Edit and Remove buttons. GetCartDet
 * reloads the list every time the page appears and after every edit or removal, so the server
 * always holds the cart's state. OnMore must run before Save_Clicked, because it stores the chosen
 * line in cItem and fills the edit overlay. The isTap flag stops a second order request, or a jump
 * to the home shell, while an order request is still awaiting its reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using FFImageLoading.Cache;
using FFImageLoading.Forms;
using Newtonsoft.Json;
using ObmeDor.Models;
using ObmeDor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Cart : ContentPage
    {
        /// <summary>
        /// Re-entry guard shared by PlaceOrder_Clicked and Home_Clicked. While an order request is
        /// awaiting its reply, further taps on either button return at once.
        /// </summary>
        bool isTap;
        /// <summary>
        /// The cart line that the edit overlay changes.
        /// </summary>
        CartDet cItem;

        public Cart()
        {
            InitializeComponent();
            // LoadDataTemplate is called once for each cell the list creates. Setting root lets
            // each row's buttons send their Clicked events to this page's OnMore and OnRemove.
            lstCart.ItemTemplate = new DataTemplate(new CartItemTemplate { root = this }.LoadDataTemplate);
        }

        protected override void OnAppearing()
        {
            // GetCartDet is async void and is not awaited, so base.OnAppearing runs before the
            // fetch finishes. Because the fetch runs on every appearance, the cart refreshes when
            // the user comes back from another page.
            GetCartDet();
            base.OnAppearing();
        }

        /// <summary>
        /// Shows the busy overlay, downloads the cart lines for this device and binds them to the
        /// list. Any network or JSON exception is swallowed, which leaves the earlier list and
        /// visibility settings as they were. The overlay is hidden on both paths.
        /// </summary>
        async void GetCartDet()
        {
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            try
            {
                HttpClient client = new HttpClient();
                var json = await client.GetStringAsync(App.pUrl + "getCartDet.aspx?unid=" + App.pDeviceId);
                var items = JsonConvert.DeserializeObject<List<CartDet>>(json);
                lstCart.ItemsSource = items;
                // The chained assignment gives the list and the order button the same value: both
                // show only when the cart has at least one line, and nocart takes the opposite
                // state.
                lstCart.IsVisible = btnOrder.IsVisible = items.Count != 0;
                nocart.IsVisible = items.Count == 0;
            }
            catch (Exception)
            {
            }
            popup.IsVisible = false;
            activityIndicator.IsRunning = false;
        }

        void OnMore(object sender, EventArgs e)
        {
            // The row's CommandParameter is bound to its whole CartDet item, so the sender yields
            // the line that was tapped. It is kept in cItem for Save_Clicked to use.
            cItem = (CartDet)((Button)sender).CommandParameter;
            ename.Text = cItem.PRD_NAME;
            eqty.Text = cItem.QTY.ToString();
            eremarks.Text = cItem.REMARKS;
            edit.IsVisible = true;
        }

        /// <summary>
        /// The quantity is checked as on the product detail's booking form, then the line is
        /// saved with edit=1.
        /// </summary>
        async void Save_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(eqty.Text))
            {
                await DisplayAlert(App.pTitle, "Please enter Quantity.", "Ok");
                return;
            }
            // The return value of TryParse is ignored, so non-numeric text leaves iQty at 0. The
            // MOQ check below rejects that value whenever MOQ is positive.
            int.TryParse(eqty.Text, out int iQty);
            // Example with MOQ 6: a quantity of 4 gets the minimum message, 10 gets the multiple
            // message since 10 % 6 is 4, and 12 is saved. The MOQ != 0 test stops the modulus from
            // throwing DivideByZeroException when there is no minimum.
            if (iQty < cItem.MOQ)
                DependencyService.Get<IMessage>().ShortAlert("Minimum order quantity for this product is " + cItem.MOQ + ". Please add more quantity");
            else if (cItem.MOQ != 0 && iQty % cItem.MOQ != 0)
                DependencyService.Get<IMessage>().ShortAlert("Enter Quantity in Multiple of " + cItem.MOQ);
            else
            {
                try
                {
                    // The query string is built by hand. Only the product name and the remarks are
                    // escaped, with null turned into an empty string. Quantity sends the typed
                    // text rather than iQty, and rate, code and unit go as they are.
                    var strRequest = "unid=" + App.pDeviceId;
                    strRequest += "&prd_name=" + Uri.EscapeDataString(cItem.PRD_NAME ?? "");
                    strRequest += "&remarks=" + Uri.EscapeDataString(eremarks.Text ?? "");
                    strRequest += "&quantity=" + eqty.Text;
                    strRequest += "&rate=" + cItem.RATE;
                    strRequest += "&prd_code=" + cItem.PRD_CODE;
                    strRequest += "&prd_unit=" + cItem.PRD_UNIT;
                    strRequest += "&edit=1";
                    var json = await new HttpClient().GetStringAsync(App.pUrl + "SaveCart.aspx?" + strRequest);
                    var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                    // The reply should be an array whose first object has a "result" key, and "1"
                    // means success. An empty array or a missing key throws, and the catch
                    // swallows it, so no message appears.
                    DependencyService.Get<IMessage>().ShortAlert(result[0]["result"].ToString() == "1" ? "Cart Updated Successfully!" : "Update Failed. Please try again.");
                }
                catch (Exception)
                {
                }
                // The overlay closes and the list reloads whether the request succeeded or failed.
                // When validation fails, control never reaches this point, so the overlay stays
                // open with what the user typed.
                edit.IsVisible = false;
                GetCartDet();
            }
        }

        void Close_Clicked(object sender, EventArgs e)
        {
            // Closes the overlay without saving. cItem keeps the last chosen line until OnMore
            // runs again.
            edit.IsVisible = false;
        }

        /// <summary>
        /// Asks for confirmation, then deletes the line by device id and product code. A failed
        /// request is ignored, and the list reloads either way, so what shows afterwards reflects
        /// the server.
        /// </summary>
        async void OnRemove(object sender, EventArgs e)
        {
            var item = (CartDet)((Button)sender).CommandParameter;
            if (!await DisplayAlert(App.pTitle, "Do you want to remove " + item.PRD_NAME + " from the cart?", "Yes", "No"))
                return;
            try
            {
                await new HttpClient().GetStringAsync(App.pUrl + "DeleteCart.aspx?unid=" + App.pDeviceId + "&prd_code=" + item.PRD_CODE);
            }
            catch (Exception)
            {
            }
            GetCartDet();
        }

        /// <summary>
        /// Result 3 (a guest, or no delivery address) sends the user through the profile with OTP
        /// first; once verified, the order is placed again.
        /// </summary>
        async void PlaceOrder_Clicked(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            try
            {
                var json = await new HttpClient().GetStringAsync(App.pUrl + "PlaceOrder.aspx?unid=" + App.pDeviceId);
                var result = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                // A result that is not numeric or does not fit in a byte throws inside byte.Parse.
                // The catch swallows it and the user sees no message.
                switch (byte.Parse(result[0]["result"].ToString()))
                {
                    case 1:
                        DependencyService.Get<IMessage>().ShortAlert(result[0]["message"].ToString());
                        // On success the server's message is shown and this page is popped,
                        // returning to the page below it.
                        await Navigation.PopAsync();
                        break;
                    case 3:
                        var profile = new ChangeProfile(true);
                        // The handler reuses the original sender and e, so a verified user retries
                        // the same order. The guard is cleared once this push has been awaited,
                        // which lets that later call get past isTap.
                        profile.UserVerify += (s, verified) => { if (verified) PlaceOrder_Clicked(sender, e); };
                        await Navigation.PushAsync(profile);
                        break;
                    default:
                        // For any other code, the server's message is shown and the cart stays
                        // open for another try.
                        DependencyService.Get<IMessage>().ShortAlert(result[0]["message"].ToString());
                        break;
                }
            }
            catch (Exception)
            {
            }
            // Runs after every outcome, including a caught exception, so the button never stays
            // locked.
            isTap = false;
        }

        void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            // Replacing MainPage drops the whole navigation stack. The guard is set and cleared
            // around this one synchronous step, so it only matters while an order request is
            // pending.
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }

        /// <summary>
        /// Builds the view for each cart row. It holds the page so the row buttons can be wired to
        /// its handlers.
        /// </summary>
        private sealed class CartItemTemplate
        {
            internal Cart root;

            /// <summary>
            /// Each call builds new controls. The list sets each cell's BindingContext to its
            /// CartDet, and the bindings read from that. The layout has the image on the left and a
            /// column on the right with name, code, date, quantity and amount, remarks, and a
            /// two-button grid.
            /// </summary>
            internal object LoadDataTemplate() {
                // Images are cached in memory only, with a loading placeholder while they download
                // and another placeholder if they fail.
                var productImage = new CachedImage()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HeightRequest=100,
                    WidthRequest=100,
                    DownsampleToViewSize = true,
                    Margin=new Thickness(5,0,0,0),
                    LoadingPlaceholder = "loading.png",
                    ErrorPlaceholder = "noimg.png",
                    BitmapOptimizations = false,
                    Aspect = Aspect.AspectFit,
                    CacheType = CacheType.Memory,
                    CacheDuration = TimeSpan.FromDays(300),
                };
                productImage.SetBinding(CachedImage.SourceProperty, new Binding("IMAGENAME"));
                // Visibility comes from the app's stringNull converter applied to PRDSTATUS with
                // parameter "N". The Edit button uses the same binding, so the image and Edit show
                // or hide together.
                productImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("PRDSTATUS", converter: (IValueConverter)Application.Current.Resources["stringNull"], converterParameter: "N"));

                var nameLabel = new Label
                {
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor=Color.Black,
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding("PRD_NAME"));

                var codeLabel = new Label
                {
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness { Left = 5},
                };
                codeLabel.SetBinding(Label.TextProperty, new Binding("PRD_CODE", stringFormat: "Code: {0}"));

                var dateLabel = new Label
                {
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness { Left = 5},
                };
                dateLabel.SetBinding(Label.TextProperty, new Binding("BILLDATE", stringFormat: "Date: {0}"));

                var quantityLabel = new Label
                {
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                    VerticalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness { Left = 5},
                };
                // Quantity is formatted as "{0} =" and sits next to the amount label, so a
                // quantity of 3 reads "3 =" followed by the amount.
                quantityLabel.SetBinding(Label.TextProperty, new Binding("QTY", stringFormat: "{0} ="));

                var amountLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                    TextColor=Color.Black,
                };
                // The amount text is produced by the app's Amount converter with parameter "Amt".
                amountLabel.SetBinding(Label.TextProperty, new Binding("AMT", converter: (IValueConverter)Application.Current.Resources["Amount"], converterParameter: "Amt"));

                var remarksLabel = new Label
                {
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                };
                remarksLabel.SetBinding(Label.TextProperty, new Binding("REMARKS", stringFormat: "Remarks : {0}"));
                // The remarks label uses the stringNull converter with no parameter, unlike the
                // image and Edit bindings.
                remarksLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("REMARKS", converter: (IValueConverter)Application.Current.Resources["stringNull"]));

                var editButton = new Button
                {
                    Text = "Edit",
                    TextColor = (Color)Application.Current.Resources["titleColor"],
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                    BackgroundColor = Color.Transparent,
                    CornerRadius=20,
                    BorderColor= (Color)Application.Current.Resources["titleColor"],
                    BorderWidth=1,
                };
                // The grid has two columns of equal star width (0.4 each), so Edit in column 0 and
                // Remove in column 1 split the row evenly.
                Grid.SetColumn(editButton, 0);
                editButton.Clicked += root.OnMore;
                // Binding "." passes the whole row item, which OnMore casts back to CartDet.
                editButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                editButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("PRDSTATUS", converter: (IValueConverter)Application.Current.Resources["stringNull"], converterParameter: "N"));

                var removeButton = new Button
                {
                    Text = "Remove",
                    BackgroundColor=Color.Transparent,
                    TextColor = Color.FromRgb(220, 20, 60),
                    FontFamily = (string)Application.Current.Resources["NormalFont"],
                    BorderColor= Color.FromRgb(220, 20, 60),
                    CornerRadius=20,
                    BorderWidth=1
                };
                Grid.SetColumn(removeButton, 1);
                removeButton.Clicked += root.OnRemove;
                // Remove has no visibility binding, so it shows on every row even when Edit is
                // hidden.
                removeButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

                // IsClippedToBounds makes the frame's rounded corners clip the row content inside
                // them.
                return new ViewCell()
                {
                    View = new Frame()
                    {
                        IsClippedToBounds = true,
                        HasShadow = false,
                        Padding = new Thickness(0),
                        BackgroundColor = Color.Transparent,
                        CornerRadius = 20,
                        OutlineColor = (Color)Application.Current.Resources["titleColor3"],
                        Margin = new Thickness(5, 5, 5, 5),
                        Content = new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = new Thickness(5, 5,5,5),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Spacing =1,
                            Children =
                            {
                                productImage,
                                new StackLayout
                                {
                                    Orientation = StackOrientation.Vertical,
                                    Margin = new Thickness { Left = 10 },
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.CenterAndExpand,
                                    Spacing = 0,
                                    Children =
                                    {
                                        nameLabel,
                                        codeLabel,
                                        dateLabel,
                                        new StackLayout
                                        {
                                            Orientation=StackOrientation.Horizontal,
                                            Children =
                                            {
                                                quantityLabel,
                                                amountLabel
                                            }
                                        },
                                        remarksLabel,
                                        new Grid
                                        {
                                            ColumnSpacing = 10,
                                            Padding = new Thickness(5),
                                            HorizontalOptions=LayoutOptions.FillAndExpand,
                                            Margin = new Thickness(5),
                                            ColumnDefinitions =
                                            {
                                                new ColumnDefinition { Width=new GridLength(0.4,GridUnitType.Star)},
                                                new ColumnDefinition { Width=new GridLength(0.4,GridUnitType.Star)},
                                            },
                                            Children =
                                            {
                                                editButton,
                                                removeButton
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                };
            }
        }
    }
}
