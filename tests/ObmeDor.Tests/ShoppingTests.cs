/*
 * Covers booking, cart editing, order placing and listing, and the More pages: About Us, Contact,
 * Share and Feedback. Tests navigate by tapping labels and check toasts, alerts and device
 * requests. The device's stored cart, orders and feedback are read to confirm what the server
 * recorded. Failures are simulated between Down and Up.
 */
using System;
using System.Linq;
using Xunit;

namespace ObmeDor.Tests
{
    public class ShoppingTests
    {
        /// <summary>
        /// Opens the product at the end of the tap path, taps Book Now, enters the quantity and
        /// saves.
        /// </summary>
        static void Book(Session s, string qty, params string[] path)
        {
            s.Tap(path);
            s.Tap("Book Now");
            s.Phone.Type("qty", qty);
            s.Tap("Save");
        }

        [Fact]
        public void Booking_checks_the_quantity_books_once_and_refuses_out_of_stock()
        {
            using var s = new Session("dev-registered");
            s.Tap("stationery.jpg", "Notebooks", "Ruled Notebooks", "A4 Ruled Notebook 200 Pages", "Book Now");
            // The booking form shows the unit price of ₹85.00 per piece for product 1004.
            Assert.Contains("Pcs @ ₹ 85.00/-", s.Screen);
            s.Tap("Save");
            Assert.Equal("Please enter Quantity.", s.Phone.Alerts.Last());
            s.Tap("Ok");
            s.Phone.Type("qty", "6");
            s.Tap("Save");
            // A quantity of 6 is below the minimum of 12, and 18 is not a multiple of 12. Both are
            // refused with toasts, and the cart stays empty.
            Assert.Equal("Minimum order quantity for this product is 12. Please add more quantity", s.Phone.Toasts.Last());
            s.Phone.Type("qty", "18");
            s.Tap("Save");
            Assert.Equal("Enter Quantity in Multiple of 12", s.Phone.Toasts.Last());
            Assert.Empty(s.Device.Cart);
            s.Phone.Type("qty", "12");
            // The total updates as the quantity is typed: 12 × 85.00 = 1020.00.
            Assert.Contains("= ₹ 1020.00", s.Screen);
            // A save while the server is down fails with a toast and leaves the cart empty.
            s.Down();
            s.Tap("Save");
            s.Up();
            Assert.Equal("Booking Failed. Please try again.", s.Phone.Toasts.Last());
            Assert.Empty(s.Phone.Errors);
            Assert.Empty(s.Device.Cart);
            s.Tap("Book Now");
            s.Phone.Type("qty", "12");
            s.Tap("Save");
            Assert.Equal("Booking Done Successfully!", s.Phone.Toasts.Last());
            Assert.Contains("<cart.png> | 1 |", s.Screen);
            Assert.Equal(12, s.Device.Cart.Single(l => l.PRD_CODE == "1004").QTY);
            s.Tap("Book Now");
            // A second Book Now for the same product is refused with a toast, and the quantity
            // entry does not open.
            Assert.StartsWith("Item already exists in the cart", s.Phone.Toasts.Last());
            Assert.DoesNotContain("Entry qty", s.Screen);
            s.Phone.Swipe("left", "cview");
            var screen = s.Screen;
            Assert.Contains("CODE | 1005", screen);
            // Product 1005 is out of stock, so it shows "No STOCK" in place of Book Now.
            Assert.Contains("[ No STOCK ]", screen);
            Assert.DoesNotContain("Book Now", screen);
        }

        [Fact]
        public void Cart_edits_removes_and_places_the_order()
        {
            using var s = new Session("dev-registered");
            Book(s, "12", "stationery.jpg", "Notebooks", "Ruled Notebooks", "A4 Ruled Notebook 200 Pages");
            // Three back taps return to the stationery category, where Pens is listed.
            s.Tap("<-", "<-", "<-");
            Book(s, "5", "Pens", "Ball Pens", "Blue Ball Pen");
            s.Tap("cart.png");
            var screen = s.Screen;
            Assert.Contains("A4 Ruled Notebook 200 Pages | Code: 1004 | Date: ", screen);
            // Cart lines show the amount with group separators: 12 × 85 = ₹1,020.00.
            Assert.Contains("| 12 = | ₹1,020.00 |", screen);
            Assert.Contains("Blue Ball Pen | Code: 1001", screen);
            s.Tap("Edit");
            s.Phone.Type("eqty", "18");
            s.Tap("Save");
            // Editing in the cart applies the same multiple-of-12 rule as booking.
            Assert.Equal("Enter Quantity in Multiple of 12", s.Phone.Toasts.Last());
            s.Phone.Type("eqty", "24");
            s.Tap("Save");
            Assert.Equal("Cart Updated Successfully!", s.Phone.Toasts.Last());
            // 24 × 85 gives ₹2,040.00, and the stored cart line is updated to 24.
            Assert.Contains("| 24 = | ₹2,040.00 |", s.Screen);
            Assert.Equal(24, s.Device.Cart.Single(l => l.PRD_CODE == "1004").QTY);
            // Removal asks for confirmation by product name, and "Yes" deletes only that line.
            s.Tap("Remove#2");
            Assert.Equal("Do you want to remove Blue Ball Pen from the cart?", s.Phone.Alerts.Last());
            s.Tap("Yes");
            Assert.DoesNotContain("Blue Ball Pen", s.Screen);
            Assert.Equal("1004", s.Device.Cart.Single().PRD_CODE);
            s.Tap("Place Order");
            // The new order is number 502, the one after the fixture's existing order 501. Placing
            // it empties the cart and returns to PDetail.
            Assert.Equal("Your order No. 502 has been placed.", s.Phone.Toasts.Last());
            var order = s.Device.Orders.Single(o => o.ORDNO == 502);
            Assert.Equal(24, order.lines.Single(l => l.PRD_CODE == "1004").QTY);
            Assert.Empty(s.Device.Cart);
            Assert.Contains("--- PDetail ---", s.Screen);
        }

        [Fact]
        public void Cart_guest_is_sent_through_profile_with_otp_before_the_order()
        {
            using var s = new Session();
            s.Tap("Skip");
            Book(s, "5", "stationery.jpg", "Pens", "Ball Pens", "Blue Ball Pen");
            // A guest who places an order is sent to ChangeProfile first, and no order is created
            // yet.
            s.Tap("cart.png", "Place Order");
            Assert.Contains("--- ChangeProfile ---", s.Screen);
            Assert.Empty(s.Device.Orders);
            s.Phone.Type("mobno", "9123456780");
            s.Phone.Type("username", "Rahul Mehta");
            s.Phone.Type("par_add1", "22 Station Road");
            s.Phone.Type("city", "Pune");
            s.Phone.Type("pin", "411001");
            s.Tap("Save Profile");
            Assert.Equal("OTP Sent.", s.Phone.Alerts.Last());
            s.Tap("Ok");
            s.Phone.Type("otp", s.Server.LastOtp("9123456780"));
            // Verifying the OTP places the pending order, which is stored under the newly entered
            // user name, and the cart is emptied.
            s.Tap("Ok");
            var order = s.Device.Orders.Single();
            Assert.Contains($"Your order No. {order.ORDNO} has been placed.", s.Phone.Toasts);
            Assert.Equal("1001", order.lines.Single().PRD_CODE);
            Assert.Equal("Rahul Mehta", order.USERNAME);
            Assert.Empty(s.Device.Cart);
        }

        [Fact]
        public void Orders_list_the_devices_orders_and_open_their_lines()
        {
            using (var g = new Session())
            {
                g.Tap("Skip", "Orders");
                // A guest device has no orders, so the empty-state text is shown.
                Assert.Contains("No Order Details available", g.Screen);
            }
            using var s = new Session("dev-registered");
            s.Tap("Orders");
            // Order 501 totals two lines: quantity 20 + 12 = 32, and amount ₹200.00 + ₹1,020.00 =
            // ₹1,220.00.
            Assert.Contains("Customer : Asha Patil | Order Dt.: 12-05-2025 | Order no.: 501 | Total Of Items : 2 | Total Quantity : 32 | Amount : ₹1,220.00", s.Screen);
            s.Tap("501");
            var screen = s.Screen;
            Assert.Contains("Order No : 501", screen);
            Assert.Contains("12-05-2025", screen);
            // The delivery address is shown across three indented lines.
            Assert.Contains("Delivery Address : Flat 4, Lake View\n  Baner Road\n  Pune 411045", screen);
            Assert.Contains("Blue Ball Pen | CODE : 1001 | QTY : 20 | Amount : ₹200.00", screen);
            Assert.Contains("A4 Ruled Notebook 200 Pages | CODE : 1004 | QTY : 12 | Amount : ₹1,020.00", screen);
        }

        [Fact]
        public void About_us_shows_the_servers_subject_and_text()
        {
            using var s = new Session("dev-registered");
            s.Server.State.Data.about.SUBJECT = "About Us Today";
            s.Tap("More", "About Us");
            var screen = s.Screen;
            Assert.Contains("Title: <- | About Us Today |", screen);
            Assert.Contains(s.Server.State.Data.about.MSG, screen);
        }

        [Fact]
        public void Contact_shows_the_shop_dials_mails_and_opens_links()
        {
            using var s = new Session("dev-registered");
            s.Tap("More", "Contact");
            var screen = s.Screen;
            Assert.Contains("Corner Store\n<location.png> | 14 Market Road, Shivaji Nagar, Pune 411005\n<phone.png> | 9822012345\n<email.png> | hello@cornerstore.example", screen);
            Assert.Contains("PAYTM : https://paytm.example/cornerstore\nGoogle Play : https://upi.example/pay/cornerstore", screen);
            s.Tap("Call Now");
            // Call Now offers both shop numbers in an action sheet, and picking one dials it.
            Assert.Contains("Action sheet: Call\n  [ 9822012345 ] [ 02025531234 ] [ Cancel ]", s.Screen);
            s.Tap("9822012345");
            s.Tap("hello@cornerstore.example", "Whatsapp Us", "PAYTM", "Google Play");
            // The WhatsApp request uses the mobile number with a 91 prefix, and the pay links open
            // in the browser.
            Assert.Equal(new[]
            {
                "Dial: 9822012345", "Email to: hello@cornerstore.example", "Open: whatsapp://send?phone=919822012345",
                "Browser: https://paytm.example/cornerstore", "Browser: https://upi.example/pay/cornerstore",
            }, s.Phone.DeviceRequests);
        }

        /// <summary>
        /// PAYLINK holds the PAYTM link, then optionally "`!~" and the Google Play link. Empty
        /// shows neither, and a value that starts with the separator shows only Google Play.
        /// </summary>
        [Theory]
        [InlineData("", null, null)]
        [InlineData("https://pay.example/a", "https://pay.example/a", null)]
        [InlineData("`!~https://pay.example/b", null, "https://pay.example/b")]
        public void Contact_shows_and_opens_only_the_pay_links_it_has(string paylink, string paytm, string gplay)
        {
            using var s = new Session("dev-registered");
            s.Server.State.Data.shop["PAYLINK"] = paylink;
            s.Tap("More", "Contact");
            var screen = s.Screen;
            foreach (var (label, link) in new[] { ("PAYTM", paytm), ("Google Play", gplay) })
            {
                // A missing link hides its label; a present one is shown and opens in the browser
                // when tapped.
                if (link == null) { Assert.DoesNotContain(label, screen); continue; }
                Assert.Contains(label + " : " + link, screen);
                s.Tap(label);
                Assert.Equal("Browser: " + link, s.Phone.DeviceRequests.Last());
            }
        }

        [Fact]
        public void Share_sends_the_servers_message_to_the_share_sheet()
        {
            using var s = new Session("dev-registered");
            s.Tap("More", "Share this App");
            // The share text joins the server's two message lines with Environment.NewLine.
            Assert.Equal("Share: Order your stationery from Corner Store!" + Environment.NewLine + "Get the app: https://cornerstore.example/app", s.Phone.DeviceRequests.Single());
            Assert.Equal("Shared Successfully", s.Phone.Toasts.Last());
        }

        [Fact]
        public void Feedback_refuses_empty_remarks_and_sends_others()
        {
            using var s = new Session("dev-registered");
            // Sending with empty remarks is refused with a toast.
            s.Tap("More", "Send Feedback", "Send");
            Assert.Equal("Please enter some title / Description", s.Phone.Toasts.Last());
            s.Phone.Type("txtRemarks", "Great shop");
            s.Down();
            s.Tap("Send");
            s.Up();
            // With the server down, the feedback fails with a toast and nothing is stored.
            Assert.Equal("Sorry but due to some technical reasons we have not received your feedback. Please try again in some time.", s.Phone.Toasts.Last());
            Assert.Empty(s.Device.Feedback);
            s.Tap("Send Feedback", "Send");
            Assert.Equal("Thanks for your feedback.", s.Phone.Toasts.Last());
            // A retry once the server is back stores exactly the one remark.
            Assert.Equal(new[] { "Great shop" }, s.Device.Feedback);
        }
    }
}
