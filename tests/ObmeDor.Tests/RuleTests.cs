/*
 * Uses xUnit theories to check how App.ConvertText formats numbers and dates by a form code, and
 * how StringNullOrEmptyBoolConverter maps a value to a bool with no parameter, "N" or "N1".
 */
using ObmeDor;
using ObmeDor.Services;
using Xunit;

namespace ObmeDor.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData(1234.5, "Amt", "₹1,234.50")]
        [InlineData(-1500.0, "DbCr", "₹1,500.00 Db")]
        [InlineData(1500.0, "DbCr", "₹1,500.00 Cr")]
        [InlineData(0.0, "DbCr", "₹0.00 Db")]
        [InlineData(1234567.0, "Num0", "12,34,567")]
        [InlineData(1234.5, "N2", "1234.50")]
        public void ConvertText_formats_numbers_in_its_forms(double value, string form, string expected)
        {
            // The cases show the forms: DbCr adds Db for negatives and for zero and Cr for
            // positives, Num0 groups digits Indian style (12,34,567), and N2 gives two decimals
            // without grouping.
            Assert.Equal(expected, App.ConvertText("N", value, form));
        }

        [Theory]
        [InlineData("05-03-2024", "Dt", "05/03/24")]
        [InlineData("05-03-2024", "", "05 Mar 2024")]
        [InlineData("2024/03/05", "Dt", "2024/03/05")]
        public void ConvertText_formats_dates_and_leaves_other_text(string text, string form, string expected)
        {
            // Under Dt, 05-03-2024 becomes 05/03/24, and under an empty form it becomes 05 Mar
            // 2024; 2024/03/05 comes back unchanged.
            Assert.Equal(expected, App.ConvertText("D", text, form));
        }

        [Theory]
        [InlineData("Blue only", null, true)]
        [InlineData(" ", null, false)]
        [InlineData(2.0, "N", true)]
        [InlineData(0, "N", false)]
        [InlineData(0, "N1", true)]
        [InlineData("", "N1", true)]
        [InlineData(1, "N1", false)]
        public void StringNull_converter_has_three_forms(object value, string parameter, bool expected)
        {
            // With no parameter, non-blank text gives true; "N" gives true for a nonzero number;
            // "N1" inverts this, so 0 and "" give true and 1 gives false.
            Assert.Equal(expected, new StringNullOrEmptyBoolConverter().Convert(value, typeof(bool), parameter, null));
        }
    }
}
