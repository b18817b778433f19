/*
 * Drives the catalogue screens end to end through a Session. Each test taps labels in order and
 * reads the rendered screen as text: "Title:" lines, "## " headings, "- " list rows and "Card n/m
 * (view)" carousel markers. Some tests change the server state first, under its lock, so that
 * prices, stock or cart contents are known before the screens are checked.
 */
using System.Linq;
using ShopServer;
using Xunit;

namespace ObmeDor.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// The expected stationery category page, with two headings. Each row is image | name |
        /// count, so Pens has 02 subcategories.
        /// </summary>
        const string Stationery = "## Popular Categories\n- <pens.jpg> | Pens | 02\n- <notebooks.jpg> | Notebooks | 01\n## More Categories\n- <office.jpg> | Office Supplies | 02";

        /// <summary>
        /// Counts list rows, which are the lines starting with "- ". For example, the Stationery
        /// constant gives 3.
        /// </summary>
        static int Rows(string screen) => screen.Split('\n').Count(l => l.StartsWith("- "));

        [Fact]
        public void Home_shows_main_categories_and_cart_badge_and_back_asks_to_exit()
        {
            using (var s = new Session("dev-registered"))
            {
                Assert.Contains("Title: Asha Patil | <cart.png>\n- <stationery.jpg>\n- <art_craft.jpg>", s.Screen);
                // Adds a cart line straight into the device state under the server lock, then taps
                // Orders and Home so the title bar reloads and the badge reads 1.
                lock (s.Server.State.Lock) s.Device.Cart.Add(new Line { PRD_CODE = "1002", QTY = 5 });
                s.Tap("Orders", "Home");
                Assert.Contains("Title: Asha Patil | <cart.png> | 1\n", s.Screen);
                s.Tap("art_craft.jpg");
                Assert.Contains("--- Category ---\nTitle: <- | Art & Craft |", s.Screen);
                // The first Back leaves Category. The second, on the home screen, brings up the
                // exit question instead of closing.
                s.Phone.Back();
                s.Phone.Back();
                Assert.Contains("Do you want to exit?", s.Screen);
                s.Tap("No");
                Assert.False(s.Phone.Closed);
                // After "No", the app is still open, and a further Back asks again. "Yes" then
                // closes it.
                s.Phone.Back();
                s.Tap("Yes");
                Assert.True(s.Phone.Closed);
            }
        }

        [Fact]
        public void Category_groups_under_headings_filters_and_opens_subcategories()
        {
            using (var s = new Session("dev-registered"))
            {
                s.Tap("stationery.jpg");
                Assert.Contains("Title: <- | Stationery |", s.Screen);
                Assert.Contains(Stationery, s.Screen);
                // "NOTE" matches "Notebooks" regardless of case. Pens is hidden, and so is the
                // "More Categories" heading, because it has no matching rows left.
                s.Phone.Type("Search", "NOTE");
                var screen = s.Screen;
                Assert.Contains("## Popular Categories\n- <notebooks.jpg> | Notebooks | 01", screen);
                Assert.DoesNotContain("Pens", screen);
                Assert.DoesNotContain("More Categories", screen);
                // Clearing the search restores the full grouped list.
                s.Phone.Type("Search", "");
                Assert.Contains(Stationery, s.Screen);
                s.Tap("Pens");
                Assert.Contains("--- SubCatg ---\nTitle: <- | Pens |", s.Screen);
            }
        }

        [Fact]
        public void Subcategories_show_counts_and_open_products()
        {
            using (var s = new Session("dev-registered"))
            {
                // Tap with several labels taps them one after another, here the category image and
                // then the subcategory.
                s.Tap("stationery.jpg", "Office Supplies");
                Assert.Contains("Title: <- | Office Supplies |", s.Screen);
                Assert.Contains("- <staplers.jpg> | Staplers & Pins | 02\n- <files.jpg> | Files & Folders | 01", s.Screen);
                s.Tap("Files & Folders");
                var screen = s.Screen;
                Assert.Contains("--- Product ---\nTitle: <- | Files & Folders |", screen);
                Assert.Contains("Clear Bag File A4", screen);
            }
        }

        [Fact]
        public void Products_show_prices_and_stock_filter_and_open_the_tapped_one()
        {
            using (var s = new Session("dev-registered"))
            {
                // Setting RATE to 80 makes Net Amt (80.00) differ from MRP (₹85.00) for product
                // 1004, while 1005 keeps equal values.
                lock (s.Server.State.Lock) s.Server.State.Data.products.Find(p => p.PRD_CODE == "1004").RATE = 80;
                s.Tap("stationery.jpg", "Notebooks", "Ruled Notebooks");
                Assert.Contains("- <notebook_a4.jpg> | A4 Ruled Notebook 200 Pages | No. of Pcs : 12 | MRP : ₹85.00 | Net Amt : 80.00\n"
                    + "- <notebook_a5.jpg> | A5 Ruled Notebook 100 Pages | No. of Pcs : 6 | MRP : ₹40.00 | Net Amt : 40.00 | Out of Stock", s.Screen);
                // A lowercase "a5" still matches, so only one row is left.
                s.Phone.Type("Search", "a5");
                var screen = s.Screen;
                Assert.Equal(1, Rows(screen));
                Assert.Contains("A5 Ruled Notebook 100 Pages", screen);
                s.Tap("A5 Ruled Notebook 100 Pages");
                // The detail page opens on the tapped product's place in the list, here the second
                // of two cards.
                Assert.Contains("Card 2/2 (cview)\nA5 Ruled Notebook 100 Pages\nCODE | 1005", s.Screen);
            }
        }

        [Fact]
        public void Detail_shows_cards_swipes_specification_and_opens_picture()
        {
            using (var s = new Session("dev-registered"))
            {
                s.Tap("stationery.jpg", "Notebooks", "Ruled Notebooks", "A4 Ruled Notebook 200 Pages");
                Assert.Contains("Title: <- | A4 Ruled Notebook 200 Pages |", s.Screen);
                // cview1 is the picture carousel and cview is the product carousel. Opening a
                // product also sets App.pKey to its code.
                Assert.Contains("Card 1/1 (cview1)\n<notebook_a4.jpg>\nCard 1/2 (cview)\nA4 Ruled Notebook 200 Pages\nCODE | 1004\nCATEGORY | Notebooks\n"
                    + "SUB CATEGORY | Ruled Notebooks\nGST % | 12.00 %\nMRP | ₹85.00\n[ More Details ]\n[ Book Now ]", s.Screen);
                Assert.Equal("1004", App.pKey);
                s.Tap("More Details");
                Assert.Contains("Packing\n12\nMinimum Order Qty\n12\nUnit\nPcs\nDescription\nHard bound, 70 gsm paper.\n[ Close ]", s.Screen);
                s.Tap("Close");
                // Swiping the product carousel left moves to the next product and updates the
                // title and App.pKey to 1005.
                s.Phone.Swipe("left", "cview");
                var screen = s.Screen;
                Assert.Contains("Title: <- | A5 Ruled Notebook 100 Pages |", screen);
                Assert.Contains("Card 1/1 (cview1)\n<notebook_a5.jpg>\nCard 2/2 (cview)\nA5 Ruled Notebook 100 Pages\nCODE | 1005", screen);
                Assert.Equal("1005", App.pKey);
                s.Tap("More Details");
                screen = s.Screen;
                Assert.Contains("Packing\n6\nUnit\nPcs\nDescription\nSoft cover pocket notebook.", screen);
                // Product 1005 shows no Minimum Order Qty row, while 1004 shows 12, so that row
                // appears only for some products.
                Assert.DoesNotContain("Minimum Order Qty", screen);
                s.Tap("Close", "notebook_a5.jpg");
                Assert.Contains("--- ProductImg ---\nTitle: <- | A5 Ruled Notebook 100 Pages\n<notebook_a5.jpg>", s.Screen);
            }
        }

        [Fact]
        public void Search_tab_lists_every_product_filters_and_opens_detail()
        {
            using (var s = new Session("dev-registered"))
            {
                s.Tap("Search");
                // With no search text, all nine products are listed.
                Assert.Equal(9, Rows(s.Screen));
                s.Phone.Type("Search", "stapler");
                var screen = s.Screen;
                Assert.Equal(2, Rows(screen));
                Assert.Contains("| Stapler No. 10 |", screen);
                Assert.Contains("| Stapler Pins No. 10 |", screen);
                s.Tap("Stapler Pins No. 10");
                Assert.Contains("Card 7/9 (cview)\nStapler Pins No. 10\nCODE | 1007", s.Screen);
            }
        }

        [Fact]
        public void Category_shows_only_the_groups_that_have_categories()
        {
            using (var s = new Session("dev-registered"))
            {
                s.Tap("art_craft.jpg");
                var screen = s.Screen;
                Assert.Contains("## Art Supplies\n- <colours.jpg> | Colours | 01", screen);
                // Splitting on "## " gives 2 parts only when there is exactly one heading, so
                // groups without categories are not shown.
                Assert.Equal(2, screen.Split("## ").Length);
            }
        }

        [Fact]
        public void Detail_shows_discount_rows_only_with_a_discount_and_opens_the_picture_in_front()
        {
            using (var s = new Session("dev-registered"))
            {
                s.Tap("Search", "Blue Ball Pen");
                var screen = s.Screen;
                // Blue Ball Pen has three pictures. Swiping cview1 left brings the second picture
                // forward, and tapping it opens that picture.
                Assert.Contains("Card 1/3 (cview1)\n<pen_blue.jpg>", screen);
                Assert.Contains("MRP | ₹10.00\n[ More Details ]", screen);
                s.Phone.Swipe("left", "cview1");
                s.Tap("pen_blue_2.jpg");
                Assert.Contains("--- ProductImg ---\nTitle: <- | Blue Ball Pen\n<pen_blue_2.jpg>", s.Screen);
                s.Phone.Back();
                // Two swipes move from product 1001 to 1003, which has a discount: MRP ₹60.00 less
                // ₹6.00 gives a net amount of ₹54.00. The discount rows are missing for the ₹10.00
                // pen.
                s.Phone.Swipe("left", "cview");
                s.Phone.Swipe("left", "cview");
                Assert.Contains("CODE | 1003\nCATEGORY | Pens\nSUB CATEGORY | Gel Pens\nGST % | 18.00 %\nMRP | ₹60.00\nDiscount % | ₹6.00\nNet Amount | ₹54.00\n[ More Details ]", s.Screen);
            }
        }
    }
}
