/*
 * A Xamarin.Forms page that registers this device with a server, then handles OTP confirmation,
 * waiting for approval, deleting the registration and a guest skip. Every server call is an HTTP
 * GET to a page under App.pUrl, with App.pDeviceId sent as unid. Each reply is a JSON array of
 * dictionaries, and the "result" code in its first element decides what happens next. ChkStatus
 * interprets the replies to registration and skip calls and the list passed to the second
 * constructor, and it shows one of the register, otpChk or message panels or swaps the app's
 * MainPage for AppShell. The OTP and approval handlers do the same job for their own calls.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Text.RegularExpressions;
using System.Net.Http;
using Newtonsoft.Json;
namespace ObmeDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Register : ContentPage
    {
        /// <summary>
        /// One client is shared by every request made from this page instance.
        /// </summary>
        HttpClient _client = new HttpClient();
        public Register()
        {
            InitializeComponent();
            this.Title = "Register";
            username.Focus();
        }
        /// <summary>
        /// Opens the page straight on the panel that matches a reply obtained elsewhere, by sending
        /// rDetails through the same ChkStatus dispatch used after registering.
        /// </summary>
        public Register(Byte result,List<Dictionary<string,object>> rDetails)
        {
            InitializeComponent();
            this.Title = "Register";
            ChkStatus(rDetails);
            
        }
        /// <summary>
        /// Fields are checked in this order: user name, mobile number, then PIN. Only the first
        /// failure produces an alert.
        /// </summary>
        private void BtnRegister_Clicked(object sender, EventArgs e)
        {
            // The button is disabled before anything else, so repeated taps cannot send duplicate
            // requests. It is enabled again at the end of this handler when validation fails, or
            // later by ChkStatus or the catch in OnRegister.
            btnRegister.IsEnabled = false;
            bool chk = false;
            if (string.IsNullOrWhiteSpace(username.Text))
            {
                this.DisplayAlert(App.pTitle, "Please enter User Name.", "Ok");
                chk = true;
            }
            else if (string.IsNullOrWhiteSpace(mobno.Text))
            {
                this.DisplayAlert(App.pTitle, "Please enter User Mobile No.", "Ok");
                chk = true;
            }
            else 
            {
                // A mobile number must be exactly ten ASCII digits, so "98765 43210" or
                // "+919876543210" sets chk and stops the submission.
                chk = !Regex.Match(mobno.Text, @"^([0-9]{10})$").Success;
            }
            if (!chk)
            {
                if (string.IsNullOrWhiteSpace(pin.Text))
                {
                    this.DisplayAlert(App.pTitle, "Please enter PIN Code.", "Ok");
                    chk = true;
                }
            }
            if (!chk)
            {
                activityIndicator.IsEnabled = true;
                activityIndicator.IsRunning = true;
                // OnRegister is async void and is not awaited, so this handler returns at once
                // while the button stays disabled until the reply is handled.
                OnRegister();
            }
            else {
                btnRegister.IsEnabled = true;
            }
        }
        private  async void OnRegister()
        {
            try
            {
                // Values typed by the user are escaped with Uri.EscapeDataString, and a null Text
                // becomes an empty value. The device id, regid and apnsid are appended as they
                // are. skip=0 marks a real registration, as opposed to OnSkip's skip=1.
                string strParam = "unid=" + App.pDeviceId;
                strParam += "&username=" + Uri.EscapeDataString(username.Text ?? string.Empty);
                strParam += "&mobno=" + Uri.EscapeDataString(mobno.Text ?? string.Empty);
                strParam += "&regid=" + App.pRegid;
                strParam += "&apnsid=" + App.pApnsid;
                strParam += "&email=" + Uri.EscapeDataString(email.Text ?? string.Empty);
                strParam += "&par_add1=" + Uri.EscapeDataString(par_add1.Text ?? string.Empty);
                strParam += "&par_add2=" + Uri.EscapeDataString(par_add2.Text ?? string.Empty);
                strParam += "&par_add3=" + Uri.EscapeDataString(par_add3.Text ?? string.Empty);
                strParam += "&city=" + Uri.EscapeDataString(city.Text ?? string.Empty);
                strParam += "&pin=" + Uri.EscapeDataString(pin.Text ?? string.Empty);
                strParam += "&skip=0";
                // GetStringAsync throws on a failed connection or a non-success status, which
                // lands in the catch below.
                var json = await _client.GetStringAsync(App.pUrl + "Register.aspx?" + strParam);
                // The typed name is stored before the reply is parsed, so it is kept whatever
                // result code comes back.
                Application.Current.Properties[App.pAppName + "_username"] = username.Text;
                activityIndicator.IsRunning = false;
                List<Dictionary<string, object>> result =
                     JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                ChkStatus(result);
            }
            catch (Exception ex)
            {
                // On any failure the spinner stops and the button is enabled again, so the user
                // can resubmit the same form.
                activityIndicator.IsRunning = false;
                btnRegister.IsEnabled = true;
                await this.DisplayAlert(App.pTitle, "Please try again later", "Ok");
            }
        }
        private void ChkStatus(List<Dictionary<string, object>> result)

        {
            try
            {
                // Every reply is a JSON array whose first object has a numeric "result" field. A
                // missing key, an empty array or a value outside 0..255 throws here, and the catch
                // below then leaves the current view as it is and asks to try again.
                Byte resCode = Byte.Parse(result[0]["result"].ToString());                
                // Falls back to "Guest" when the name box is empty, as it is after OnSkip or when
                // the page was opened through the second constructor.
                string uName = "Guest";
                if (!string.IsNullOrWhiteSpace(username.Text))
                {
                    uName = username.Text;
                }
                switch (resCode)
                {
                    // Codes 0 and 2 show the server's message together with the chkappr button,
                    // which lets the user poll approval through Chkappr_Clicked.
                    case 0:
                    case 2:
                        this.Title = App.pTitle;
                        register.IsVisible = false;
                        otpChk.IsVisible = false;
                        message.IsVisible = true;
                        lblmsg.Text = result[0]["message"].ToString();
                        chkappr.IsVisible = true;
                        break;
                    // Codes 1 and 3 both save the name and leave this page by replacing MainPage
                    // with AppShell.
                    case 1:
                        Application.Current.Properties[App.pAppName + "_username"] = uName; 
                        Application.Current.MainPage = new AppShell();
                        break;
                    case 10:
                        int otpSeconds = 0;
                        // If otpexpiry does not parse, otpSeconds stays 0, and the resend button
                        // is then enabled on the first timer tick, one second later.
                        int.TryParse(result[0]["otpexpiry"].ToString(),out otpSeconds);
                        this.OtpOption(result[0]["otptext"].ToString(), otpSeconds);
                        break;
                    case 3:
                        Application.Current.Properties[App.pAppName + "_username"] = uName; 
                        Application.Current.MainPage = new AppShell();
                        break;
                    // Code 250 shows the registration form and also reveals the skip button.
                    case 250:
                        this.Title = App.pTitle;
                        register.IsVisible = true;
                        otpChk.IsVisible = false;
                        message.IsVisible = false;
                        btnskip.IsVisible = true;
                        break;
                    // Code 251 shows the registration form but leaves btnskip in whatever
                    // visibility state it already had.
                    case 251:
                        this.Title = App.pTitle;
                        register.IsVisible = true;
                        otpChk.IsVisible = false;
                        message.IsVisible = false;
                        break;
                    // Any other code shows the server message without touching chkappr.
                    default:
                        this.Title = App.pTitle;
                        register.IsVisible = false;
                        otpChk.IsVisible = false;
                        message.IsVisible = true;
                        lblmsg.Text = result[0]["message"].ToString();
                        break;
                }
            }
            catch (Exception ex) { this.DisplayAlert(App.pTitle, "Please try again later", "Ok"); }
            // This runs after every outcome, including the catch, so the register button is never
            // left disabled by this method.
            btnRegister.IsEnabled = true;
        }
        /// <summary>
        /// Switches to the OTP panel and runs a one-second countdown before Resend can be pressed.
        /// Each call starts its own timer with its own counter. For example, with otpSeconds 90,
        /// the first tick drops the count to 89 and shows "Resend OTP(01:29)". The tick after the
        /// count reaches 0 enables the button and returns false, which stops that timer.
        /// </summary>
        private void OtpOption(string otptext, int otpSeconds)
        {
            this.Title = "OTP";
            register.IsVisible = false;
            otpChk.IsVisible = true;
            message.IsVisible = false;
            otp.Focus();
            // @"\n" is the two characters backslash and n, which the server text uses as a
            // line-break marker. Here it becomes a real newline.
            otptext = otptext.Replace(@"\n", Environment.NewLine);
            otphead.Text = otptext;
            resend.Text = "Resend OTP";
            resend.IsEnabled = false;
            var TotalSec = otpSeconds;
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                // TotalSec is captured by the closure and is decremented on the main thread, so
                // this check reads the value left by the previous tick.
                if (TotalSec == 0)
                {
                    resend.Text = "Resend OTP"; resend.IsEnabled = true;
                    return false;
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        resend.IsEnabled = false;
                        TotalSec--;
                        var ts = TimeSpan.FromSeconds(TotalSec);
                        resend.Text = string.Format("Resend OTP({0:00}:{1:00})", ts.Minutes, ts.Seconds);
                    });
                    return true;
                }
            });
        }

        /// <summary>
        /// Sends the entered OTP. A result of 1 opens AppShell. A result of 2 (expired) or 0
        /// (invalid) alerts and keeps the OTP panel with focus on the entry. Any other code keeps
        /// the OTP panel silently.
        /// </summary>
        private async void ChkOTP_Clicked(object sender, EventArgs e)
        {
            try
            {
                ((Button)sender).IsEnabled = false;
                var json = await _client.GetStringAsync(App.pUrl + "/chkOtp.aspx?unid=" + App.pDeviceId + "&otp=" + otp.Text);
                List<Dictionary<string, object>> result =
                     JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                Byte resCode = Byte.Parse(result[0]["result"].ToString());
                if (resCode == 1)
                {
                    Application.Current.MainPage = new AppShell();
                }
                else if(resCode == 2 || resCode == 0)
                {
                    if (resCode == 2)
                    { 
                        await this.DisplayAlert(App.pTitle, "OTP Expired.Please click on Resend for New OTP.", "Ok"); 
                    }
                    else 
                    { 
                        await this.DisplayAlert(App.pTitle, "Invalid OTP.", "Ok"); 
                    }
                    register.IsVisible = false;
                    otpChk.IsVisible = true;
                    message.IsVisible = false;
                    otp.Focus();
                }
                else
                {
                    register.IsVisible = false;
                    otpChk.IsVisible = true;
                    message.IsVisible = false;
                }
                ((Button)sender).IsEnabled = true;
            }
            catch (Exception ex)
            {
                ((Button)sender).IsEnabled = true;
                await this.DisplayAlert(App.pTitle, "Please try again later", "Ok");
            }
        }

        /// <summary>
        /// Asks the server for a new OTP. On success it restarts OtpOption with the fresh text and
        /// expiry.
        /// </summary>
        private async void Resend_Clicked(object sender, EventArgs e)
        {
            ((Button)sender).IsEnabled = false;
            try
            {
                var json = await _client.GetStringAsync(App.pUrl + "/ResendOtp.aspx?unid=" + App.pDeviceId);
                List<Dictionary<string, object>> response =
                     JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                Byte resCode = Byte.Parse(response[0]["result"].ToString());
                if (resCode == 1)
                {
                    await this.DisplayAlert(App.pTitle, "OTP Sent.", "Ok"); 
                    // Unlike the TryParse in ChkStatus, Int16.Parse throws on a missing or
                    // non-numeric expiry, which sends control to the catch after "OTP Sent." has
                    // already been shown.
                    this.OtpOption(response[0]["otptext"].ToString(), Int16.Parse(response[0]["otpexpiry"].ToString()));
                }
                else if(resCode==2)
                {
                    register.IsVisible = false;
                    otpChk.IsVisible = true;
                    otp.Focus();
                    message.IsVisible = false;
                }
                else
                {
                    // For codes other than 1 and 2, the message panel shows whatever lblmsg
                    // already contains.
                    register.IsVisible = false;
                    otpChk.IsVisible = false;
                    message.IsVisible = true;
                }
            }
            catch (Exception)
            {
                await this.DisplayAlert(App.pTitle, "Please try again later", "Ok");
            }
            ((Button)sender).IsEnabled = true;
        }

        /// <summary>
        /// Polls whether a pending registration has been approved. With no connection, it goes to
        /// NetConnection without a page reference. On an exception, it passes this page to
        /// NetConnection instead.
        /// </summary>
        private async void Chkappr_Clicked(object sender, EventArgs e)
        {
            if (App.ChkConnection())
            {
                try
                {
                    var json = await _client.GetStringAsync(App.pUrl + "ChkUid.aspx?unid=" + App.pDeviceId);
                    List<Dictionary<string, object>> result =
                         JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                    Byte resCode = Byte.Parse(result[0]["result"].ToString());
                    if (resCode == 1)
                        {
                            // The stored name is the server's "username" value as an object, not
                            // the text typed on this page.
                            Application.Current.Properties[App.pAppName + "_username"] = result[0]["username"];
                            Application.Current.MainPage = new AppShell();
                        }
                    else
                    {
                           lblmsg.Text = result[0]["message"].ToString();
                    }
                }
                catch(Exception ex)
                {
                    lblmsg.Text = ex.Message;
                    Application.Current.MainPage = new NavigationPage(new NetConnection(this));
                }
            }
            else { Application.Current.MainPage = new NavigationPage(new NetConnection()); }
        }
        /// <summary>
        /// Deletes this device's registration. On result 1 the page returns to the empty
        /// registration form titled "Register". Otherwise it shows the server message. Connection
        /// handling matches Chkappr_Clicked.
        /// </summary>
        private async void OnDeleteRegister(object sender, EventArgs e)
        {
            if (App.ChkConnection())
            {
                try
                {
                    var json = await _client.GetStringAsync(App.pUrl + "DeleteRegister.aspx?unid=" + App.pDeviceId);
                    List<Dictionary<string, object>> result =
                         JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                    Byte resCode = Byte.Parse(result[0]["result"].ToString());
                    if (resCode == 1)
                    {
                        register.IsVisible = true;
                        this.Title = "Register";
                        otpChk.IsVisible = false;
                        message.IsVisible = false;
                    }
                    else
                    {
                        lblmsg.Text = result[0]["message"].ToString();
                    }
                }
                catch (Exception ex)
                {
                    lblmsg.Text = ex.Message;
                    Application.Current.MainPage = new NavigationPage(new NetConnection(this));
                }
            }
            else { Application.Current.MainPage = new NavigationPage(new NetConnection()); }
        }
        /// <summary>
        /// Registers as "Guest" with every other field empty and skip=1. The reply goes through
        /// ChkStatus exactly as a normal registration reply does.
        /// </summary>
        private async void OnSkip(object sender, EventArgs e)
        {
            string strParam = "unid=" + App.pDeviceId;
            strParam += "&username=Guest";
            strParam += "&mobno=";
            strParam += "&regid=";
            strParam += "&apnsid=";
            strParam += "&email=";
            strParam += "&par_add1=";
            strParam += "&par_add2=";
            strParam += "&par_add3=";
            strParam += "&city=";
            strParam += "&pin=";
            strParam += "&skip=1";
            try
            {
                var json = await _client.GetStringAsync(App.pUrl + "Register.aspx?" + strParam);
                activityIndicator.IsRunning = false;
                List<Dictionary<string, object>> result =
                     JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(json);
                ChkStatus(result);
            }
            catch
            {
                await this.DisplayAlert(App.pTitle, "Please try again later", "Ok");                
            }
        }
    }
}
