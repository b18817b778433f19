/*
 * Sets up the Xamarin.Forms application and holds app-wide settings in static fields: server URL,
 * fonts, colours, device id and screen size. The constructor loads the XAML resources, turns the
 * platform-specific font resources into plain strings, records the device id, forces the light
 * theme, computes the screen size and shows MainPage. ChkConnection and ConvertText are static
 * helpers for connectivity checks and for formatting amounts and dates for display.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObmeDor.Views;
using Plugin.Connectivity;
using Plugin.DeviceInfo;

namespace ObmeDor
{
    public partial class App : Application
    {
        public static string pDeviceId = "";
        public static string pTitle = "Corner Store";
        public static string pAppName = "Corner Store";
        public static string pUrl = "https://shopapi.example/";
        public static string pRegid = "";
        public static string pApnsid = "";
        public static int pAndroid_Version = 8;
        public static int piOS_Version = 2;
        public static int pId = 0;
        public static string cNormalFont = "Poppins-Regular.ttf#Poppins";
        

        public static string cNormalFontFile = "Poppins-Regular.ttf";
        public static string cBoldFont = "Poppins-SemiBold.ttf#Poppins SemiBold";
        public static int PIC_CROP = 2;
        

        public static string pNewArrColor = "#a9ceeb";
        public static string pHeaderColor = "#b38b2c";

        public static int screenHeight;
        public static int screenWidth;
        public static string pKey = "";
        public static double ScreenWidth;
        public static double ScreenHeight;


        public App()
        {
            // This has to run before the font loop, because Resources only holds the OnPlatform
            // font entries after the XAML is loaded.
            InitializeComponent();
            // The fonts are OnPlatform resources, while the views built in code cast them to string.
            foreach (var key in new[] { "BoldFont", "NormalFont" }) Resources[key] = (string)(OnPlatform<string>)Resources[key];

            pDeviceId = CrossDeviceInfo.Current.Id;
            Xamarin.Forms.Application.Current.UserAppTheme = OSAppTheme.Light;

            var screen = DeviceDisplay.MainDisplayInfo;

            // Converts the pixel size to device-independent units. For example, a width of 1080 at
            // density 3 gives (1080 - 0.5) / 3 ≈ 359.83.
            ScreenWidth = (screen.Width - 0.5) / screen.Density;
            ScreenHeight = (screen.Height - 0.5) / screen.Density;

            MainPage = new MainPage();
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }

        public static bool ChkConnection()
        {
            // If the plugin is not supported on the platform, the app is treated as online rather
            // than being blocked.
            if (!CrossConnectivity.IsSupported)
            {
                return true;
            }
            else
            {
                return CrossConnectivity.Current.IsConnected;
            }
        }

        /// <summary>
        /// Type "N" formats numbers with the en-IN culture and a rupee symbol, and type "D"
        /// reformats day-month-year strings. Any other type returns an empty string.
        /// </summary>
        public static string ConvertText(string type, object text, string parameter)
        {
            string amText = "";

            if (type == "N") // Number
            {
                var culture = new System.Globalization.CultureInfo("en-IN");
                culture.NumberFormat.CurrencySymbol = "₹";
                if (parameter.ToString() == "Amt")
                {
                    amText = string.Format(culture, "{0:c}", text);
                }
                else if (parameter.ToString() == "DbCr")
                {
                    double dAmt = double.Parse(text.ToString());
                    // With the minus sign emptied, only the suffix shows the sign: 1500 gets "
                    // Cr", while -1500 and zero both get " Db".
                    culture.NumberFormat.NegativeSign = "";
                    amText = string.Format(culture, "{0:c}", text);
                    if (dAmt > 0)
                    {
                        amText += " Cr";
                    }
                    else
                    {
                        amText += " Db";
                    }
                }
                else if (parameter.ToString() == "Num0")
                {
                    // Uses en-IN grouping, so 1234567 becomes "12,34,567".
                    amText = string.Format(culture, "{0:N0}", text);
                }
                else
                {
                    // Any other parameter gives two decimals with no currency symbol or grouping.
                    amText = string.Format(culture, "{0:f2}", text);
                }
            }
            else if (type == "D") // Date
            {
                // Expects "dd-MM-yyyy". For example, "05-03-2024" becomes "05/03/24" with "Dt", or
                // "05 Mar 2024" otherwise under an English culture. Non-numeric parts make
                // Int16.Parse throw.
                var d = text.ToString().Split('-');
                if (d.Length == 3)
                {
                    DateTime dDate = new DateTime(Int16.Parse(d[2]), Int16.Parse(d[1]), Int16.Parse(d[0]));
                    if (parameter == "Dt")
                    {
                        amText = dDate.ToString("dd/MM/yy");
                    }
                    else
                    {
                        amText = dDate.ToString("dd MMM yyyy");
                    }
                }
                else
                {
                    // Text that does not split into exactly three parts is returned unchanged.
                    amText = text.ToString();
                }
            }

            return amText;
        }
    }
}
