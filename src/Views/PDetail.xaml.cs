/*
 * Shows one product at a time in a swipeable card carousel. A second carousel holds the current
 * card's images, and a specification panel and a booking form are overlaid on the same page.
 * Constructors store the product code, name and subcategory and, in one overload, a
 * caller-supplied product list; GetProduct then binds that list and selects the card whose code
 * matches. Swiping or a card appearing updates the title and App.pKey. Booking first asks the
 * server through chkProduct, then posts through SaveCart and refreshes the cart badge via GetCart.
 * The back button closes the specification panel, then the booking form, before popping the page,
 * and isTap keeps repeated taps from starting a second navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ObmeDor.Models;
using ObmeDor.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PDetail : ContentPage
    {
        /// <summary>
        /// Set while a navigation or back action is running, so further taps return early instead
        /// of pushing a second page.
        /// </summary>
        private bool isTap;
        private string prd_code;
        private string prd_name;
        private string subcatg;
        /// <summary>
        /// Bound to cview as ItemsSource; the specification, booking and image-tap handlers read it
        /// at cview.SelectedIndex, so it must stay the same list the carousel shows. It stays empty
        /// unless a constructor supplies a list.
        /// </summary>
        private IList<ProductDet> _product = new List<ProductDet>();
        private bool cModal;
        /// <summary>
        /// Shared client used by the SaveCart request; GetCart and the product check each create
        /// their own client.
        /// </summary>
        private HttpClient _client = new HttpClient();
        /// <summary>
        /// When "N", every card that appears is recorded in the persisted "newarvpcode" list (see
        /// Cview_ItemAppearing).
        /// </summary>
        private string cType = "";

        /// <summary>
        /// Only wires the back button; GetProduct is not called, so neither carousel gets an
        /// ItemsSource.
        /// </summary>
        public PDetail()
        {
            InitializeComponent();
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(() => { GoBack(); }) });
        }

        /// <summary>
        /// No list is passed here, so _product stays the empty default; GetProduct binds an empty
        /// carousel and no card matches prd_code.
        /// </summary>
        public PDetail(string code, string name, string scatg)
        {
            InitializeComponent();
            prd_code = code;
            prd_name = name;
            subcatg = scatg;
            // The specification panel opens only from Button_Clicked, and GoBack checks its
            // visibility before doing anything else.
            specification.IsVisible = false;
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(() => { GoBack(); }) });
            GetProduct();
        }

        /// <summary>
        /// The caller supplies the already loaded products. Passing rType "N" turns on new-arrival
        /// tracking as cards appear.
        /// </summary>
        public PDetail(string code, string name, string scatg, IList<ProductDet> rProduct, bool rModal = false, string rType = "")
        {
            InitializeComponent();
            prd_code = code;
            prd_name = name;
            subcatg = scatg;
            specification.IsVisible = false;
            _product = rProduct;
            cModal = rModal;
            cType = rType;
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(() => { GoBack(); }) });
            GetProduct();
        }
        
        /// <summary>
        /// A non-blank rSearch makes GetProduct build a PIMG image list for each product before
        /// binding.
        /// </summary>
        public PDetail(string code, string name, string scatg, string rSearch, bool rModal = false)
        {
            InitializeComponent();
            prd_code = code;
            prd_name = name;
            subcatg = scatg;
            specification.IsVisible = false;
            cModal = rModal;
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(() => { GoBack(); }) });
            GetProduct(rSearch);
        }

        /// <summary>
        /// Closes one layer per call, innermost first: the specification panel, then the booking
        /// form. The page is popped only when both are hidden.
        /// </summary>
        private async Task GoBack()
        {
            if (specification.IsVisible)
            {
                specification.IsVisible = false;
                return;
            }

            if (booking.IsVisible)
            {
                booking.IsVisible = false;
                return;
            }

            await Navigation.PopAsync();
        }

        /// <summary>
        /// Runs each time the page is shown, including on return from the cart page, so the badge
        /// count is refetched. GetCart is async void and is not awaited.
        /// </summary>
        protected override void OnAppearing()
        {
            GetCart();
            base.OnAppearing();
        }

        /// <summary>
        /// Sets both templates, builds image lists when a search string is given, binds _product
        /// and then selects the card whose PRD_CODE matches prd_code.
        /// </summary>
        private void GetProduct(string search = "")
        {
            cview.ItemTemplate = new DataTemplate(new ProductCardTemplate { root = this }.LoadDataTemplate);
            cview1.ItemTemplate = ProductImageTemplate;
            if (!string.IsNullOrWhiteSpace(search))
            {
                try
                {
                    foreach (var o in _product)
                    {
                        // The main image always comes first, and only that entry gets PRD_CODE1.
                        // Extra images follow only where their IMGYESNO flag is nonzero, with "_1"
                        // to "_3" added to the code. Example: flags 1, 0, 1 give [IMG, IMG1 as
                        // code_1, IMG3 as code_3].
                        List<PrdImg> sPrdImg = new List<PrdImg>();
                        sPrdImg.Add(new PrdImg { PRD_IMG = o.IMG, PRD_CODE = o.PRD_CODE, PRD_CODE1 = o.PRD_CODE });
                        if (o.IMGYESNO1 != 0)
                            sPrdImg.Add(new PrdImg { PRD_IMG = o.IMG1, PRD_CODE = o.PRD_CODE + "_1" });
                        if (o.IMGYESNO2 != 0)
                            sPrdImg.Add(new PrdImg { PRD_IMG = o.IMG2, PRD_CODE = o.PRD_CODE + "_2" });
                        if (o.IMGYESNO3 != 0)
                            sPrdImg.Add(new PrdImg { PRD_IMG = o.IMG3, PRD_CODE = o.PRD_CODE + "_3" });
                        o.PIMG = sPrdImg;
                    }

                }
                catch (Exception)
                {
                    _product = null;
                }
            }

            cview.ItemsSource = _product;
            // The match ignores case, so "ab12" selects a card with code "AB12". If several cards
            // match, each one overwrites the selection and the title, and the last one wins.
            foreach (var o in _product.Where(c => c.PRD_CODE.ToUpper().Equals(prd_code.ToUpper())).ToList())
            {
                int index = _product.IndexOf(o);
                cview.SelectedIndex = index;
                this.Title = o.PRD_NAME;
                title1.Text = o.PRD_NAME;
            }
        }

        /// <summary>
        /// Keeps the title and App.pKey in step with the card the user swiped to.
        /// </summary>
        private void Cview_ItemSwiped(PanCardView.CardsView view, PanCardView.EventArgs.ItemSwipedEventArgs e)
        {
            ProductDet details = e.Item as ProductDet;
            this.Title = details.PRD_NAME;
            title1.Text = details.PRD_NAME;
            App.pKey = details.PRD_CODE;
        }

        /// <summary>
        /// The image carousel is unbound first, a layout is forced, and only then is it rebound to
        /// the appearing card's PIMG list. This way cview1 always shows the images of the current
        /// product.
        /// </summary>
        private void Cview_ItemAppearing(PanCardView.CardsView view, PanCardView.EventArgs.ItemAppearingEventArgs e)
        {
            cview1.ItemsSource = null;
            ProductDet details = e.Item as ProductDet;

            this.Title = details.PRD_NAME;
            title1.Text = details.PRD_NAME;

            view.ForceLayout();
            cview1.ItemsSource = details.PIMG;
            App.pKey = details.PRD_CODE;

            // "newarvpcode" holds product codes, each followed by "`!~", and is kept in
            // Application.Current.Properties. A code is appended only if not already present.
            // Example: "A1`!~" plus card B2 gives "A1`!~B2`!~", and showing A1 again leaves it
            // unchanged. The empty last element from Split never equals a code.
            if (cType == "N")
            {
                string strings = "";
                if (Application.Current.Properties.ContainsKey("newarvpcode"))
                {
                    strings = Application.Current.Properties["newarvpcode"].ToString();
                }

                if (!string.IsNullOrWhiteSpace(strings))
                {
                    var stringArray = strings.Split(new[] { "`!~" }, StringSplitOptions.None);
                    if (!Array.Exists(stringArray, s => s.Equals(details.PRD_CODE)))
                        strings = strings + details.PRD_CODE + "`!~";
                }
                else
                {
                    strings = strings + details.PRD_CODE + "`!~";
                }

                Application.Current.Properties["newarvpcode"] = strings;
                // Not awaited, so saving runs while the handler returns; the card's BACKCOLOR is
                // then cleared.
                Application.Current.SavePropertiesAsync();
                details.BACKCOLOR = "";
            }

        }

        /// <summary>
        /// Opens the specification panel for the card at cview.SelectedIndex. Every field is
        /// blanked first, so a value hidden for this product never shows text left over from the
        /// previous one.
        /// </summary>
        private void Button_Clicked(object sender, EventArgs e)
        {
            specification.IsVisible = true;
            phead.Text = "";
            psubcatg.Text = "";
            pcatg.Text = "";
            pprd_code.Text = "";
            pmrp.Text = "";
            pgst.Text = "";
            ppacking.Text = "";
            pmoq.Text = "";
            pprd_unit.Text = "";
            pprd_desc.Text = "";

            ProductDet details = _product.ElementAt(cview.SelectedIndex);
            phead.Text = details.PRD_NAME;
            pprd_code.Text = details.PRD_CODE;
            psubcatg.Text = details.SUBCATG;
            pcatg.Text = details.CATEGORY;
            // With the "0.00;;#" format, nonzero values get two decimals and zero formats as
            // empty. Example: 125 gives "₹ 125.00", and 0 gives "₹ ".
            pmrp.Text = "₹ " + details.MRP.ToString("0.00;;#");
            pgst.Text = details.GSTTAX.ToString("0.00;;#") + " %";

            // An MOQ of 0 hides both minimum-order rows; otherwise they are shown with the value.
            if (details.MOQ == 0)
            {
                mmoq.IsVisible = false;
                mmoq1.IsVisible = false;
            }
            else
            {
                mmoq.IsVisible = true;
                mmoq1.IsVisible = true;
                pmoq.Text = details.MOQ.ToString();
                pmoq.IsVisible = true;
            }
            
            if (string.IsNullOrWhiteSpace(details.INNERPACK.ToString()))
            {
                ppacking.IsVisible = false;
            }
            else
            {
                ppacking.Text = details.INNERPACK.ToString();
                ppacking.IsVisible = true;
            }

            if (string.IsNullOrWhiteSpace(details.PRD_UNIT))
            {
                pprd_unit.IsVisible = false;
            }
            else
            {
                pprd_unit.Text = details.PRD_UNIT;
                pprd_unit.IsVisible = true;
            }

            if (string.IsNullOrWhiteSpace(details.PRD_DESC))
            {
                pprd_desc.IsVisible = false;
            }
            else
            {
                pprd_desc.Text = details.PRD_DESC;
                pprd_desc.IsVisible = true;
            }

        }

        /// <summary>
        /// Hides the badge, asks the server for the cart count of this device and shows the badge
        /// only for a nonzero count. Because the badge is hidden first, any failure leaves it
        /// hidden; that includes a network error, a bad response, or a count outside the Int16
        /// range.
        /// </summary>
        private async void GetCart()
        {
            try
            {
                fcart.IsVisible = false;
                var _client = new HttpClient();
                var strRequest = "unid=" + App.pDeviceId;
                var uriCart = new Uri(App.pUrl + "getCart.aspx?" + strRequest);
                var response = await _client.GetStringAsync(uriCart);
                // The response must be a JSON array whose first object carries the count under
                // "CNT".
                var jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                int count = System.Int16.Parse(jResult[0]["CNT"].ToString());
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

        /// <summary>
        /// Hides both overlays at once, unlike GoBack, which closes one layer per press.
        /// </summary>
        private void Button_Clicked_1(object sender, EventArgs e)
        {
            specification.IsVisible = false;
            booking.IsVisible = false;
        }

        /// <summary>
        /// Returning true tells Xamarin.Forms the press is handled, so the page is not popped
        /// directly; GoBack decides what to close.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            GoBack();
            return true;
        }

        /// <summary>
        /// The server is asked before the form opens. Status 1 opens the booking form, 2 means the
        /// item is already in the cart, 3 is a failed check, as is a failed request, and anything
        /// else is treated as a subscription problem.
        /// </summary>
        private async void Button_Clicked_2(object sender, EventArgs e)
        {
            if (App.ChkConnection())
            {
                try
                {
                    // Checks the card currently selected in cview, sending the device id and the
                    // product code.
                    ProductDet details = _product.ElementAt(cview.SelectedIndex);
                    var _client = new HttpClient();
                    var strRequest = "unid=" + App.pDeviceId;
                    strRequest += "&prd_code=" + details.PRD_CODE;
                    var uriProduct = new Uri(App.pUrl + "chkProduct.aspx?" + strRequest);
                    var response = await _client.GetStringAsync(uriProduct);
                    var jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                    // A status that is not a number between 0 and 255 makes byte.Parse throw,
                    // which lands in the catch and shows the failure alert.
                    var res = byte.Parse(jResult[0]["status"].ToString());

                    switch (res)
                    {
                        // The form is blanked and then filled. rate keeps the raw RATE, which
                        // Qty_TextChanged and the save request read, while rt holds display text.
                        // Example: unit "Box" and rate 40 give "Box @ ₹ 40.00/-".
                        case 1:
                            booking.IsVisible = true;
                            prdcode.Text = "";
                            prdname.Text = "";
                            prd_unit.Text = "";
                            rate.Text = "";
                            qty.Text = "";
                            rt.Text = "";
                            amt.Text = "";
                            remarks.Text = "";
                            moq.Text = "";

                            prdcode.Text = details.PRD_CODE;
                            prdname.Text = details.PRD_NAME;
                            prd_unit.Text = details.PRD_UNIT;
                            rate.Text = details.RATE.ToString();
                            moq.Text = details.MOQ.ToString();
                            rt.Text = details.PRD_UNIT + " @ ₹ " + details.RATE.ToString("0.00;;#") + "/-";
                            amt.Text = "= ₹ 0.00";
                            qty.Focus();

                            break;
                        case 2:
                            qty.Text = "";
                            DependencyService.Get<IMessage>().ShortAlert("Item already exists in the cart. Kindly go to your cart and modify the quantity instead");
                            break;
                        case 3:
                            qty.Text = "";
                            DependencyService.Get<IMessage>().ShortAlert("Booking Failed. Please try again.");
                            break;
                        default:
                            qty.Text = "";
                            DependencyService.Get<IMessage>().ShortAlert("Please check your subscription status.");
                            break;
                    }
                }
                catch (Exception)
                {
                    DependencyService.Get<IMessage>().ShortAlert("Booking Failed. Please try again.");
                }
            }
            else
            {
                DependencyService.Get<IMessage>().ShortAlert("No Net Connection.");
            }
        }

        /// <summary>
        /// Saves the booking. The button is disabled during the request so it cannot be submitted
        /// twice, and it is re-enabled on every exit path. The quantity must be non-blank, at least
        /// the MOQ, and a whole multiple of the MOQ when the MOQ is nonzero. Example with MOQ 12:
        /// 10 is rejected as below the minimum, 18 as not a multiple, and 24 is accepted.
        /// </summary>
        private async void Button_Clicked_3(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;

            if (string.IsNullOrWhiteSpace(qty.Text))
            {
                await DisplayAlert(App.pTitle, "Please enter Quantity.", "Ok");
                qty.Focus();
                ((Button)sender).IsEnabled = true;
            }
            else
            {
                int iQty = 0;
                // Text that does not parse leaves iQty at 0, so any MOQ above zero rejects it as
                // below the minimum.
                int.TryParse(qty.Text, out iQty);

                int i_moq = 0;
                // moq.Text was filled from details.MOQ when the form opened, so it parses back to
                // the product's minimum.
                int.TryParse(moq.Text, out i_moq);

                if (iQty < i_moq)
                {
                    DependencyService.Get<IMessage>().ShortAlert("Minimum order quantity for this product is " + moq.Text + ". Please add more quantity");
                    ((Button)sender).IsEnabled = true;
                }
                else if (i_moq != 0 && iQty % i_moq != 0)
                {
                    DependencyService.Get<IMessage>().ShortAlert("Enter Quantity in Multiple of " + i_moq.ToString());
                    ((Button)sender).IsEnabled = true;
                }
                else
                {
                    var strRequest = "unid=" + App.pDeviceId;
                    // Name and remarks are free text and the quantity is typed, so they are escaped
                    // before they go into the query string.
                    strRequest += "&prd_name=" + Uri.EscapeDataString(prdname.Text ?? "");
                    strRequest += "&remarks=" + Uri.EscapeDataString(remarks.Text ?? "");
                    strRequest += "&quantity=" + Uri.EscapeDataString(qty.Text);
                    strRequest += "&rate=" + rate.Text;
                    strRequest += "&prd_code=" + prdcode.Text;
                    strRequest += "&prd_unit=" + prd_unit.Text;

                    try
                    {
                        var uri = new Uri(App.pUrl + "/SaveCart.aspx?" + strRequest);
                        var response = await _client.GetStringAsync(uri);
                        var jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response);
                        var res = byte.Parse(jResult[0]["result"].ToString());

                        // Result 0 means an invalid user, 1 success, 2 already in the cart, and
                        // anything else a failure, as is a failed request.
                        switch (res)
                        {
                            case 0:
                                DependencyService.Get<IMessage>().ShortAlert("Invalid User. Please check your subscription!");

                                break;
                            case 1:
                                DependencyService.Get<IMessage>().ShortAlert("Booking Done Successfully!");
                                break;
                            case 2:
                                DependencyService.Get<IMessage>().ShortAlert("Item already exists in the cart. Kindly go to your cart and modify the quantity instead.");
                                break;
                            default:
                                DependencyService.Get<IMessage>().ShortAlert("Booking Failed. Please try again.");
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        DependencyService.Get<IMessage>().ShortAlert("Booking Failed. Please try again.");
                    }

                    // Runs whatever the server returned: the cart badge is refreshed, the button
                    // is re-enabled and the booking form closes.
                    GetCart();
                    ((Button)sender).IsEnabled = true;
                    booking.IsVisible = false;
                }
            }

        }

        /// <summary>
        /// Recomputes the displayed total on each keystroke as quantity times rate. Blank or
        /// unparsable input counts as 0. Example: 3 × 40.5 shows "= ₹ 121.50".
        /// </summary>
        private void Qty_TextChanged(object sender, TextChangedEventArgs e)
        {
            float fqty = 0;
            float frate = 0;

            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                float.TryParse(e.NewTextValue, out fqty);
            }

            if (!string.IsNullOrWhiteSpace(rate.Text))
            {
                float.TryParse(rate.Text, out frate);
            }
            float total = fqty * frate;
            amt.Text = "= ₹ " + total.ToString("0.00");
        }

        /// <summary>
        /// Opens the image viewer with just the image at cview1's current position. Positions 1 to
        /// 3 map to IMG1 to IMG3 with the matching code suffix, and any other position maps to the
        /// main IMG.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            int selected = cview1.SelectedIndex;
            ProductDet details = _product.ElementAt(cview.SelectedIndex);
            List<PrdImg> sPrdImg = new List<PrdImg>();

            string image = "";
            string sCode = "";

            sCode = details.PRD_CODE;

            switch (selected)
            {
                case 1:
                    image = details.IMG1;
                    sCode += "_1";
                    break;
                case 2:
                    image = details.IMG2;
                    sCode += "_2";
                    break;
                case 3:
                    image = details.IMG3;
                    sCode += "_3";
                    break;
                default:
                    image = details.IMG;
                    break;
            }


            sPrdImg.Add(new PrdImg { PRD_IMG = image, PRD_CODE = sCode });
            // The guard sits after the list is built but before the push, so only one viewer page
            // is pushed while the first push is awaited.
            if (isTap)
                return;
            isTap = true;
            await Navigation.PushAsync(new ProductImg(details.PRD_CODE, details.PRD_NAME, sPrdImg));
            isTap = false;
        }

        /// <summary>
        /// Opens the cart without animation, under the same isTap guard as the other navigation
        /// taps.
        /// </summary>
        private async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;

            await Navigation.PushAsync(new Cart(), false);

            isTap = false;

        }

        /// <summary>
        /// Awaits GoBack under the guard, so a quick double tap closes only one layer or pops only
        /// once.
        /// </summary>
        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            await GoBack();
            isTap = false;
        }

        private void Cview1_UserInteracted(PanCardView.CardsView view, PanCardView.EventArgs.UserInteractedEventArgs args)
        {
            switch (args.Status)
            {
                case PanCardView.EventArgs.UserInteractionStatus.Started:
                    break;
                case PanCardView.EventArgs.UserInteractionStatus.Completed:
                    break;
            }
        }

        /// <summary>
        /// Replaces the app's main page with a new AppShell, which discards this page's navigation
        /// stack; isTap is set and cleared within the same synchronous call.
        /// </summary>
        private void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap)
                return;
            isTap = true;
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }
    }
}
