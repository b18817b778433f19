/*
 * Edits the profile tied to this device. On open it loads the stored mobile number, email, name,
 * address, city and PIN from getuser.aspx into the form, and it refreshes the cart badge from
 * getCart.aspx each time the page appears. Save runs a chain of field checks. If the loaded number
 * counts as verified, it posts the fields to UpdateUser.aspx at once; otherwise it requests an SMS
 * code, swaps the form for the OTP panel, and saves only after chkOtp.aspx accepts the code. Every
 * request is a GET keyed by App.pDeviceId whose JSON reply is an array read only at index 0, and
 * the shared isTap flag stops repeated taps on navigation handlers.
 */
using Newtonsoft.Json;
using ObmeDor.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeProfile : ContentPage
    {
        /// <summary>
        /// isTap is set while a navigation or back handler runs, so a second tap in that window
        /// returns at once; verify is true when the current number may be saved without an OTP.
        /// </summary>
        bool isTap, verify;
        /// <summary>
        /// Holds the number loaded from the server, replaced by the text in the box when Verify_No
        /// runs.
        /// </summary>
        string oldno;
        /// <summary>
        /// Set only by the second constructor; when true, delivery address and city become required
        /// and UserVerify is raised.
        /// </summary>
        bool cRegister;
        /// <summary>
        /// Raised only in registration mode: with false when the user backs out, with true after an
        /// OTP-checked save succeeds.
        /// </summary>
        public event EventHandler<bool> UserVerify;
        /// <summary>
        /// Shared by the three OTP requests; the user, cart and save calls each create their own
        /// HttpClient.
        /// </summary>
        HttpClient _client = new HttpClient();

        public ChangeProfile()
        {
            InitializeComponent();
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            // GetUser is async void, so the constructor returns before the data arrives and the
            // spinner popup stays up until GetUser finishes.
            GetUser();
        }

        public ChangeProfile(bool register)
        {
            InitializeComponent();
            cRegister = register;
            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            // Routes the shell back button through GoBack, so back first closes an open OTP panel
            // and otherwise raises UserVerify(false) before leaving.
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(()=> GoBack()) });
            GetUser();
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, so the badge is current again after returning from the
            // Cart page.
            GetCart();
            base.OnAppearing();
        }

        async void GetCart()
        {
            try
            {
                // The badge stays hidden unless a count is read; network, missing key or parse
                // failures all end in the empty catch.
                fcart.IsVisible = false;
                HttpClient webService = new HttpClient();
                string _params = "unid=" + App.pDeviceId;

                List<Dictionary<string, object>> response = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(await webService.GetStringAsync(App.pUrl + "getCart.aspx?" + _params));

                // Parsed as short, so a value above 32767 throws and the badge stays hidden. For
                // example "3" shows the badge with 3, and "0" keeps it hidden.
                int count = short.Parse(response[0]["CNT"].ToString());
                cart.Text = count.ToString();
                if (count != 0)
                    fcart.IsVisible = true;
                else
                    fcart.IsVisible = false;
            }
            catch (Exception)
            {
            }
        }

        async void GetUser()
        {
            try
            {
                HttpClient webService = new HttpClient();
                string _params = "unid=" + App.pDeviceId;
                List<Dictionary<string, object>> response = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>
                    (await webService.GetStringAsync(App.pUrl + "getuser.aspx?" + _params));
                // verify starts true and is cleared when the stored number is blank or exactly "
                // 9999999999", leading space included, so only another non-blank stored number
                // skips the OTP step.
                verify = true;
                oldno = response[0]["MOBNO"].ToString();
                if (string.IsNullOrWhiteSpace(oldno))
                    verify = false;
                else if (oldno == " 9999999999")
                    verify = false;
                // A missing key throws KeyNotFoundException, and the catch stops filling at that
                // point, leaving the fields set before it in place.
                mobno.Text = response[0]["MOBNO"].ToString();
                email.Text = response[0]["EMAIL"].ToString();
                username.Text = response[0]["USERNAME"].ToString();
                par_add1.Text = response[0]["PAR_ADD1"].ToString();
                par_add2.Text = response[0]["PAR_ADD2"].ToString();
                par_add3.Text = response[0]["PAR_ADD3"].ToString();
                city.Text = response[0]["CITY"].ToString();
                pin.Text = response[0]["PIN"].ToString();

            }
            catch (Exception)
            {
            }
            // Placed after the try/catch so the spinner closes whether the load succeeded or
            // failed.
            activityIndicator.IsRunning = false;
            popup.IsVisible = false;

        }

        async void Cart_Clicked(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            // isTap is cleared only after the push completes, so taps during the page transition
            // are ignored.
            await Navigation.PushAsync(new Cart(),false);
            isTap = false;
        }

        void Verify_No(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            // Clearing verify forces the next save through the OTP step.
            verify = false;
            oldno = mobno.Text;
            isTap = false;
        }

        void Back_Tapped(object sender, EventArgs e)
        {
            GoBack();
        }

        async void GoBack()
        {
            if (isTap) return;
            isTap = true;
            // With the OTP panel open, back returns to the form instead of leaving the page.
            if (otpChk.IsVisible)
            {
                otpChk.IsVisible = false;
                main.IsVisible = true;
                popup.IsVisible = false;
            }
            else
            {
                // The false result is raised before the pop, so a listener hears of it while this
                // page is still on the stack.
                if (cRegister) UserVerify?.Invoke(this, false);
                await Navigation.PopAsync();
            }
            isTap = false;
        }

        async void OnSave(object sender, EventArgs e)
        {
            bool invalid = false;
            // Checks run in order, and invalid set to true marks a failed check. Once a check
            // fails, the later checks are skipped, so only one alert is shown.
            if (string.IsNullOrWhiteSpace(mobno.Text))
            {
                await DisplayAlert(App.pTitle, "Please enter Mobile No.", "Ok");
                invalid = true;
            }
            else if (mobno.Text.Substring(0, 1) == "0" || mobno.Text.Substring(0, 1) == "+" || mobno.Text.Length <= 9)
            {
                await DisplayAlert(App.pTitle, "Please enter a valid 10 digit Mobile No. It should not start with 0 or + ", "Ok");
                invalid = true;
            }

            if (!invalid)
            {
                // An empty email is accepted; only non-empty text is matched.
                if (!string.IsNullOrEmpty(email.Text))
                {
                    string emailaddress = email.Text;
                    try
                    {
                        // The 250 ms timeout bounds the match; a timeout is treated as an invalid
                        // address.
                        invalid = !System.Text.RegularExpressions.Regex.IsMatch(emailaddress,
@"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-0-9a-z]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
                    }
                    catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
                    {
                        invalid = true;
                    }
                    if (invalid)
                    {
                        await DisplayAlert(App.pTitle, "Please enter a valid Email", "Ok");
                    }
                }
            }

            if (!invalid)
            {
                if (string.IsNullOrWhiteSpace(pin.Text))
                {
                    await DisplayAlert(App.pTitle, "Please enter PIN Code.", "Ok");
                    invalid = true;
                }
            }
            if (!invalid)
            {
                // ToUpper makes the check case-insensitive, so "guest" and "Guest" are rejected
                // too.
                if (string.IsNullOrWhiteSpace(username.Text) || username.Text.ToUpper() == "GUEST")
                {
                    await DisplayAlert(App.pTitle, "Please enter a valid Usr Name.", "Ok");
                    invalid = true;
                }
            }

            if (!invalid && cRegister)
            {
                // The three address lines are joined before the test, so filling any one of them
                // is enough.
                if (string.IsNullOrWhiteSpace(par_add1.Text + par_add2.Text + par_add3.Text))
                {
                    await DisplayAlert(App.pTitle, "Please enter Delivery Address.", "Ok");
                    invalid = true;
                }
                if (!invalid)
                    if (string.IsNullOrWhiteSpace(city.Text))
                    {
                        await DisplayAlert(App.pTitle, "Please enter City.", "Ok");
                        invalid = true;
                    }
            }
            if (!invalid)
            {
                // A verified number saves and leaves once it is saved. Otherwise an SMS code is
                // requested first, and saving waits for it.
                if (verify)
                {
                    // If the save fails the page stays open; OnSaveUser has already shown the
                    // failure toast.
                    if (await OnSaveUser()) await Navigation.PopAsync();
                }
                else
                    VerifyMobile();
            }
        }

        async void VerifyMobile()
        {
            try
            {
                string _params = "unid=" + App.pDeviceId;
                // mobverify=1 and the number currently in the box are sent, so the code goes to
                // the edited number rather than the stored one.
                _params += "&mobverify=1";
                _params += "&mobno=" + mobno.Text;
                string jsonString = await _client.GetStringAsync(App.pUrl + "ResendOtp.aspx?" + _params);
                List<Dictionary<string, object>> response = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonString);
                activityIndicator.IsRunning = false;
                // Only a result of 1 opens the OTP panel. Parse or network failures leave the form
                // as it is, with the same alert as a refused request.
                byte status = byte.Parse(response[0]["result"].ToString());
                if (status == 1)
                {
                    await DisplayAlert(App.pTitle, "OTP Sent.", "Ok");
                    // otpexpiry is the countdown length in seconds that OtpOption uses to hold
                    // back the Resend button.
                    OtpOption(response[0]["otptext"].ToString(), short.Parse(response[0]["otpexpiry"].ToString()));
                }
                else
                    await DisplayAlert(App.pTitle, "Some Issue. OTP not sent. Try again later!", "Ok");
            }
            catch (Exception)
            {
                await DisplayAlert(App.pTitle, "Some Issue. OTP not sent. Try again later!", "Ok");
            }
        }

        void OtpOption(string otptext, int otpSeconds)
        {
            Title = "OTP";
            main.IsVisible = false;
            otpChk.IsVisible = true;
            popup.IsVisible = false;
            otp.Focus();
            // The server text carries literal backslash-n pairs, which become real line breaks
            // here.
            otptext = otptext.Replace("\\n", Environment.NewLine);
            otphead.Text = otptext;
            resend.Text = "Resend OTP";
            resend.IsEnabled = false;
            int TotalSec = otpSeconds;
            // The button text stays blank until the first tick, one second later, writes the
            // countdown.
            resend.Text = "";
            // With otpSeconds 90, the first tick shows "Resend OTP(01:29)". The ninetieth shows
            // 00:00, and the next tick sees zero, enables Resend and returns false to stop the
            // timer. With 0, the first tick enables Resend at once.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                if (TotalSec == 0)
                {
                    resend.Text = "Resend OTP";
                    resend.IsEnabled = true;
                    return false;
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        resend.IsEnabled = false;
                        // The decrement runs inside the posted main-thread action, and the next
                        // tick's zero test reads the value it leaves behind.
                        TotalSec--;
                        TimeSpan time = TimeSpan.FromSeconds(TotalSec);
                        resend.Text = string.Format("Resend OTP({0:00}:{1:00})", time.Minutes, time.Seconds);
                    });
                    return true; // True = Repeat again, False = Stop the timer
                }
            });
        }


        async void ChkOTP_Clicked(object sender, EventArgs e)
        {
            (sender as Button).IsEnabled = false;
            // The button was disabled before this try and is re-enabled after the catch, so it
            // comes back on every outcome, exceptions included.
            try
            {
                string _params = "unid=" + App.pDeviceId;
                _params += "&otp=" + otp.Text;
                _params += "&mobverify=1";
                string jsonString = await _client.GetStringAsync(App.pUrl + "chkOtp.aspx?" + _params);
                List<Dictionary<string, object>> response = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonString);
                // A result of 1 saves and closes once the save succeeds, 2 means expired, and 0
                // means wrong code. Any other value only re-enables the button.
                byte otpstatus = byte.Parse(response[0]["result"].ToString());
                if (otpstatus == 1)
                {
                    if (await OnSaveUser())
                    {
                        // Success is reported to the caller only after the server confirms the
                        // save.
                        if(cRegister)UserVerify?.Invoke(this, true);
                        await Navigation.PopAsync();
                    }
                }
                else if (otpstatus == 2 || otpstatus == 0)
                {
                    if (otpstatus == 2)
                        await DisplayAlert(App.pTitle, "OTP Expired.Please click on Resend for New OTP.", "Ok");
                    else
                        await DisplayAlert(App.pTitle, "Invalid OTP.", "Ok");
                    // Focus returns to the code box so the user can retype or go to Resend.
                    otp.Focus();
                }
            }
            catch (Exception)
            {
                await DisplayAlert(App.pTitle, "Please try again later", "Ok");
            }
            (sender as Button).IsEnabled = true;
        }

        async void Resend_Clicked(object sender, EventArgs e)
        {
            (sender as Button).IsEnabled = false;
            try
            {
                string _params = "unid=" + App.pDeviceId;
                // Only the device id is sent, without a number. Result 1 restarts the countdown,
                // while result 2 only reopens the OTP panel.
                string jsonString = await _client.GetStringAsync(App.pUrl + "/ResendOtp.aspx?" + _params);
                List<Dictionary<string, object>> response = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonString);

                byte rstatus = byte.Parse(response[0]["result"].ToString());
                if (rstatus == 1)
                {
                    await DisplayAlert(App.pTitle, "OTP Sent.", "Ok");
                    OtpOption(response[0]["otptext"].ToString(), short.Parse(response[0]["otpexpiry"].ToString()));
                }
                else if (rstatus == 2)
                {
                    main.IsVisible = false;
                    otpChk.IsVisible = true;
                    otp.Focus();
                }
            }
            catch (Exception)
            {
                await DisplayAlert(App.pTitle, "Some Issue. OTP not sent. Try again later!", "Ok");
            }
            (sender as Button).IsEnabled = true;
        }

        protected override bool OnBackButtonPressed()
        {
            GoBack();
            // Returning true stops the platform's own pop; GoBack decides whether to close the OTP
            // panel or leave.
            return true;
        }


        /// <summary>
        /// Shows the spinner and sends every field as query parameters in a single GET. True once
        /// the server has saved them.
        /// </summary>
        async Task<bool> OnSaveUser()
        {
            // Stays false unless the server answers with result "1"; every failure path returns
            // false.
            bool saved = false;

            popup.IsVisible = true;
            activityIndicator.IsRunning = true;
            try
            {
                HttpClient webService = new HttpClient();
                string _params = "unid=" + App.pDeviceId;
                _params += "&email=" + HttpUtility.UrlEncode(email.Text);
                _params += "&username=" + HttpUtility.UrlEncode(username.Text);
                _params += "&mobno=" + HttpUtility.UrlEncode(mobno.Text);
                // Line breaks typed into the multi-line address fields become spaces before
                // encoding; the null-conditional keeps a null field from throwing here.
                _params += "&par_add1=" + HttpUtility.UrlEncode(par_add1.Text?.Replace(Environment.NewLine, " "));
                _params += "&par_add2=" + HttpUtility.UrlEncode(par_add2.Text?.Replace(Environment.NewLine, " "));
                _params += "&par_add3=" + HttpUtility.UrlEncode(par_add3.Text?.Replace(Environment.NewLine, " "));
                _params += "&city=" + HttpUtility.UrlEncode(city.Text);
                _params += "&pin=" + pin.Text;
                string jsonString = await webService.GetStringAsync(App.pUrl + "UpdateUser.aspx?" + _params);
                activityIndicator.IsRunning = false;
                List<Dictionary<string, object>> response = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonString);
                // The result is compared as a string, so only the exact text "1" counts as saved.
                if (response[0]["result"].ToString() == "1")
                {
                    DependencyService.Get<IMessage>().ShortAlert("Details Saved successfully.");
                    saved = true;
                }
                else
                    DependencyService.Get<IMessage>().ShortAlert("Details not saved");
            }
            catch (Exception)
            {
                DependencyService.Get<IMessage>().ShortAlert("Details not saved");
            }
            // Runs on every path, so the spinner closes even when the request throws.
            activityIndicator.IsRunning = false;
            popup.IsVisible = false;
            return saved;
        }

        void Home_Clicked(object sender, EventArgs e)
        {
            if (isTap) return;
            isTap = true;
            // Replacing MainPage with a new AppShell drops the whole navigation stack rather than
            // popping back.
            Application.Current.MainPage = new AppShell();
            isTap = false;
        }
    }
}
