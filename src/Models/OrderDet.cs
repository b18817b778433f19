/*
 * Two plain property bags with upper-case names matching the server's row fields, one for order
 * rows and one for cart lines. They hold no behaviour or checks, and unset members keep the C#
 * defaults of 0 and null.
 */
namespace ObmeDor.Models
{
    /// <summary>
    /// An order of getBooking's summary, or one line of its details.
    /// </summary>
    public class OrderDet
    {
        /// <summary>
        /// The order number is a double here, not an integer.
        /// </summary>
        public double ORDNO { get; set; }
        public int SER_NO { get; set; }
        public string USERNAME { get; set; }
        /// <summary>
        /// Dates are kept as the strings received and are never parsed in this class.
        /// </summary>
        public string BILLDATE { get; set; }
        public string PAR_ADD1 { get; set; }
        public string PRD_CODE { get; set; }
        public string PRD_NAME { get; set; }
        public string IMAGENAME { get; set; }
        /// <summary>
        /// QTY and QUANTITY are separate values, and nothing here keeps them equal.
        /// </summary>
        public double QTY { get; set; }
        public double QUANTITY { get; set; }
        public double AMOUNT { get; set; }
        public string STATUS { get; set; }
        public string REMARKS { get; set; }
        public string COMMENT { get; set; }
        /// <summary>
        /// PRDSTATUS is an int flag, apart from the STATUS text.
        /// </summary>
        public int PRDSTATUS { get; set; }
    }

    /// <summary>
    /// A line of the cart (getCartDet).
    /// </summary>
    public class CartDet
    {
        public string PRD_CODE { get; set; }
        public string PRD_NAME { get; set; }
        public string IMAGENAME { get; set; }
        public double QTY { get; set; }
        public double RATE { get; set; }
        /// <summary>
        /// AMT is stored as given and is not computed from QTY and RATE here.
        /// </summary>
        public double AMT { get; set; }
        public string REMARKS { get; set; }
        public string BILLDATE { get; set; }
        public int PRDSTATUS { get; set; }
        /// <summary>
        /// The minimum order quantity is carried for the cart line alongside its unit.
        /// </summary>
        public int MOQ { get; set; }
        public string PRD_UNIT { get; set; }
    }
}
