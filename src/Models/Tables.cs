using System.Collections.Generic;

namespace ObmeDor.Models
{
    /// <summary>
    /// A main category, category or subcategory row, and a menu entry of More.
    /// </summary>
    public class Tables
    {
        public int CCODE { get; set; }
        public string NAME { get; set; }
        public string CATEGORY { get; set; }
        public string PRD_IMAGE { get; set; }
        public int CNT { get; set; }
        public int ORD { get; set; }
        public int FAVORDER { get; set; }
    }

    /// <summary>
    /// One group of Category's grouped list, under its Heading.
    /// </summary>
    public class TablesGrp : List<Tables>
    {
        public string Heading { get; set; }
    }
}
