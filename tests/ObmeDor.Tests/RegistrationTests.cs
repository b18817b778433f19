/*
 * Covers registration, guest entry, approval and profile changes, all through a Session. Server
 * outages are simulated between Down and Up, and loss of connection with Offline and Online. The
 * tests check the alerts, toasts, screens and stored device profile that result. OTP codes are
 * read back from the server with LastOtp, so both wrong and correct codes can be entered.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ObmeDor.Handset;
using Xunit;

namespace ObmeDor.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Fills only user name, mobile and PIN and submits. These are the three fields the form
        /// checks.
        /// </summary>
        static void Register(Session s, string mobno)
        {
            s.Phone.Type("username", "Ravi");
            s.Phone.Type("mobno", mobno);
            s.Phone.Type("pin", "411001");
            s.Tap("Register");
        }

        [Fact]
        public void Register_checks_fields_then_verifies_otp_with_resend()
        {
            using var s = new Session();
            // Each Register tap is followed by Ok to dismiss its alert. The three alerts show that
            // fields are checked in the order user name, mobile, PIN.
            s.Tap("Register", "Ok");
            s.Phone.Type("username", "Ravi");
            s.Tap("Register", "Ok");
            s.Phone.Type("mobno", "9876543210");
            s.Tap("Register", "Ok");
            Assert.Equal(new[] { "Please enter User Name.", "Please enter User Mobile No.", "Please enter PIN Code." }, s.Phone.Alerts);
            Register(s, "9876543210");
            // After one second the resend button counts down from two minutes and stays disabled,
            // so the timer shows 01:5x.
            s.Phone.Elapse(TimeSpan.FromSeconds(1));
            Assert.Matches(@"\[ Resend OTP\(01:5\d\) \] \(disabled\)", s.Screen);
            Assert.Contains("Title: OTP", s.Screen);

            var first = s.Server.LastOtp("9876543210");
            // Chooses a code that differs from the real one, so this attempt always fails.
            s.Phone.Type("otp", first == "000000" ? "111111" : "000000");
            s.Tap("Ok");
            Assert.Equal("Invalid OTP.", s.Phone.Alerts[^1]);
            s.Tap("Ok");
            // After 121 seconds the timer has run out. Between Down and Up, both the Ok and the
            // Resend OTP requests fail with "Please try again later", and no errors are raised.
            s.Phone.Elapse(TimeSpan.FromSeconds(121));
            s.Down();
            s.Tap("Ok", "Ok", "Resend OTP", "Ok");
            s.Up();
            Assert.Equal(new[] { "Please try again later", "Please try again later" }, s.Phone.Alerts.TakeLast(2));
            // Once the timer has expired, both buttons are enabled.
            Assert.Contains("[ Ok ] | [ Resend OTP ]\n", s.Screen);
            Assert.Empty(s.Phone.Errors);
            s.Tap("Resend OTP");
            Assert.Equal("OTP Sent.", s.Phone.Alerts[^1]);
            s.Tap("Ok");
            var second = s.Server.LastOtp("9876543210");
            // A resend issues a fresh code, which differs from the first.
            Assert.NotEqual(first, second);

            s.Phone.Type("otp", second);
            s.Tap("Ok");
            var screen = s.Screen;
            Assert.Contains("--- MainCategory ---", screen);
            Assert.Contains("Title: Ravi |", screen);
        }

        [Fact]
        public void Skip_enters_as_guest()
        {
            using var s = new Session();
            s.Tap("Skip");
            var screen = s.Screen;
            Assert.Contains("--- MainCategory ---", screen);
            Assert.Contains("Title: Guest |", screen);
        }

        [Fact]
        public void Re_register_returns_to_form_and_approval_waits_for_the_shop()
        {
            using var s = new Session();
            Register(s, "9876543210");
            // While offline, Re Register leads to the NetConnection screen. Retry after going back
            // online returns to the form, and Re Register is tapped again.
            s.Phone.Offline();
            s.Tap("Re Register");
            Assert.Contains("--- NetConnection ---", s.Screen);
            s.Phone.Online();
            s.Tap("Retry", "Re Register");
            Assert.Contains("CTextBox mobno", s.Screen);
            Assert.Contains("Title: Register", s.Screen);

            Register(s, "9000000001");
            // A mobile that matches no customer leaves the device waiting for approval, and
            // checking again without approval keeps the same screen.
            Assert.Contains("Your registration is awaiting the shop's approval.", s.Screen);
            s.Tap("Check for Approval");
            Assert.Contains("Please check again later.", s.Screen);
            Assert.Contains("[ Check for Approval ]", s.Screen);
            s.Phone.Offline();
            s.Tap("Check for Approval");
            Assert.Contains("--- NetConnection ---", s.Screen);
            s.Phone.Online();
            s.Tap("Retry");
            Assert.Empty(s.Phone.Errors);

            // Approval is given by adding the customer record to the server's data file on disk.
            // The next check then finds it and enters as Ravi.
            var data = JsonNode.Parse(File.ReadAllText(s.DataFile));
            data["customers"].AsArray().Add(new JsonObject { ["MOBNO"] = "9000000001", ["USERNAME"] = "Ravi" });
            File.WriteAllText(s.DataFile, data.ToJsonString());
            s.Tap("Check for Approval");
            Assert.Contains("--- MainCategory ---", s.Screen);
            Assert.Contains("Title: Ravi |", s.Screen);
        }

        [Fact]
        public void Manage_profile_saves_and_verifies_a_new_mobile_by_otp()
        {
            using var s = new Session("dev-registered");
            s.Tap("More", "Manage Profile");
            var screen = s.Screen;
            Assert.Contains("CTextBox mobno (Mobile): 9876543210", screen);
            Assert.Contains("CTextBox username (User Name): Asha Patil", screen);
            Assert.Contains("CTextBox city (City): Pune", screen);
            s.Phone.Type("city", "Mumbai");
            s.Down();
            // With the server down, the save fails with a toast and the page stays on
            // ChangeProfile.
            s.Tap("Save Profile");
            s.Up();
            Assert.Equal("Details not saved", s.Phone.Toasts[^1]);
            Assert.Contains("--- ChangeProfile ---", s.Screen);
            s.Tap("Save Profile");
            Assert.Contains("Details Saved successfully.", s.Phone.Toasts);
            // Changing only the city saves straight away, with no OTP step.
            Assert.Equal("Mumbai", s.Device.Profile.CITY);

            s.Tap("Manage Profile");
            // A new mobile number triggers an OTP, and the stored profile keeps the old number
            // until that code is verified.
            s.Phone.Type("mobno", "9988776655");
            s.Tap("Save Profile");
            Assert.Equal("OTP Sent.", s.Phone.Alerts[^1]);
            s.Tap("Ok");
            Assert.Contains("Entry otp", s.Screen);
            Assert.Equal("9876543210", s.Device.Profile.MOBNO);
            s.Phone.Elapse(TimeSpan.FromSeconds(121));
            s.Down();
            s.Tap("Ok", "Ok", "Resend OTP", "Ok");
            s.Up();
            // In this flow a failed resend reports "Some Issue. OTP not sent. Try again later!",
            // unlike the registration flow.
            Assert.Equal(new[] { "Please try again later", "Some Issue. OTP not sent. Try again later!" }, s.Phone.Alerts.TakeLast(2));
            Assert.Empty(s.Phone.Errors);
            s.Tap("Resend OTP", "Ok");
            s.Phone.Type("otp", s.Server.LastOtp("9988776655"));
            s.Tap("Ok");
            Assert.Equal("9988776655", s.Device.Profile.MOBNO);
            // Two success toasts: one for the city save and one for the verified mobile change.
            Assert.Equal(2, s.Phone.Toasts.FindAll(t => t == "Details Saved successfully.").Count);

            // Switching back to the original number also goes through an OTP before it is saved.
            s.Down();
            s.Tap("Manage Profile");
            s.Up();
            s.Phone.Type("mobno", "9876543210");
            s.Phone.Type("username", "Asha Patil");
            s.Phone.Type("pin", "411045");
            s.Tap("Save Profile", "Ok");
            s.Phone.Type("otp", s.Server.LastOtp("9876543210"));
            s.Tap("Ok");
            Assert.Equal("Details Saved successfully.", s.Phone.Toasts[^1]);
            Assert.Equal("9876543210", s.Device.Profile.MOBNO);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Register_form_offers_skip_only_where_guests_are_allowed(bool allow)
        {
            using var s = new Session();
            // The flag is set before Phone.Start, so the new phone's register form reflects it.
            s.Server.State.Data.allowGuests = allow;
            using var phone = Phone.Start(s.Server.BaseUrl, s.DeviceId);
            var screen = phone.Screen;
            Assert.Contains("[ Register ]", screen);
            Assert.Equal(allow, screen.Contains("[ Skip ]"));
        }

        [Fact]
        public void ChangeProfile_in_register_mode_refuses_each_bad_field()
        {
            using var s = new Session();
            // A guest books one item and tries to place the order, which opens ChangeProfile in
            // register mode.
            s.Tap("Skip", "Search", "Stapler No. 10", "Book Now");
            s.Phone.Type("qty", "1");
            s.Tap("Save", "cart.png", "Place Order");
            Assert.Contains("--- ChangeProfile ---", s.Screen);
            const string badMobile = "Please enter a valid 10 digit Mobile No. It should not start with 0 or + ";
            // Each entry fixes one field and expects the alert for the next failing one, which
            // shows the order: mobile, a given email, PIN, user name, delivery address, city. For
            // example, "98765432" has only 8 digits and is refused as a mobile number.
            foreach (var (field, text, alert) in new[]
            {
                ("mobno", "0987654321", badMobile),
                ("mobno", "+919876543", badMobile),
                ("mobno", "98765432", badMobile),
                ("mobno", "9123456780", "Please enter PIN Code."),
                ("email", "rahul@", "Please enter a valid Email"),
                ("email", "rahul@example.com", "Please enter PIN Code."),
                ("pin", "411001", "Please enter a valid Usr Name."),
                ("username", "Rahul", "Please enter Delivery Address."),
                ("par_add3", "22 Station Road", "Please enter City."),
            })
            {
                s.Phone.Type(field, text);
                s.Tap("Save Profile");
                Assert.Equal(alert, s.Phone.Alerts[^1]);
                s.Tap("Ok");
            }
            // City is the last missing field; once it is filled, the save sends an OTP.
            s.Phone.Type("city", "Pune");
            s.Tap("Save Profile");
            Assert.Equal("OTP Sent.", s.Phone.Alerts[^1]);
        }
    }
}
