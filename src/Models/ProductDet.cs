/*
 * A product row and its picture rows as plain properties, with each product carrying its own list
 * of PrdImg entries in PIMG. No code here links IMG1 to IMG3 with IMGYESNO1 to IMGYESNO3 or with
 * PIMG, and prices and flags are kept as given.
 */
using System.Collections.Generic;

namespace ObmeDor.Models
{
    /// <summary>
    /// A product of getPrdList, with its pictures in PIMG.
    /// </summary>
    public class ProductDet
    {
        public string PRD_CODE { get; set; }
        public string PRD_NAME { get; set; }
        public string CATEGORY { get; set; }
        public string SUBCATG { get; set; }
        public string IMG { get; set; }
        public string IMG1 { get; set; }
        public string IMG2 { get; set; }
        public string IMG3 { get; set; }
        public int IMGYESNO1 { get; set; }
        public int IMGYESNO2 { get; set; }
        public int IMGYESNO3 { get; set; }
        public string TIMG { get; set; }
        public int INNERPACK { get; set; }
        /// <summary>
        /// MRP, RATE and DISC are independent values, and no rate is derived from MRP and DISC
        /// here.
        /// </summary>
        public double MRP { get; set; }
        public double RATE { get; set; }
        public double DISC { get; set; }
        public double GSTTAX { get; set; }
        public int MOQ { get; set; }
        public string PRD_UNIT { get; set; }
        public string PRD_DESC { get; set; }
        /// <summary>
        /// OUTOFSTOCK is an int flag, not a bool.
        /// </summary>
        public int OUTOFSTOCK { get; set; }
        public string BACKCOLOR { get; set; }
        /// <summary>
        /// This stays null unless it is filled. ProductImg binds such a list directly as its items
        /// source.
        /// </summary>
        public List<PrdImg> PIMG { get; set; }
    }

    /// <summary>
    /// This is one picture of a product. PRD_CODE and PRD_CODE1 are independent strings.
    /// </summary>
    public class PrdImg
    {
        public string PRD_IMG { get; set; }
        public string PRD_CODE { get; set; }
        public string PRD_CODE1 { get; set; }
    }
}
