/*
 * Turns '§'-separated text lines into the rows of one customer's note. Each AddRow call splits a
 * line and picks the row type from its first field. "R" builds a receipt text row and returns its
 * transaction time, "A" builds an article row, and any other tag adds a row left at its default
 * values. A line that fails to parse is logged and left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    public class ZCustomerNotation
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string CustomerId { get; set; }
        public DateTime? ReportDate { get; set; }

        /// <summary>
        /// Created empty in the constructor, and RowList returns this same list, so callers can see
        /// and change the stored rows.
        /// </summary>
        private List<ZNoteArticle> rows;

        public int RowCount
        {
            get
            {
                return rows.Count;
            }
        }

        public List<ZNoteArticle> RowList
        {
            get
            {
                return rows;
            }
        }


        public ZCustomerNotation()
            : base()
        {
            rows = new List<ZNoteArticle>();
        }

        public string AddRow(string s)
        {
            // Blank lines and lines with fewer than two fields add nothing and return an empty
            // string.
            if (s.Trim() == "")
                return "";

            string[] fields = s.Split('§');
            if (fields.Count() < 2)
            {
                return "";
            }

            string retval = "";

            ZNoteArticle row = new ZNoteArticle();
            try
            {
                switch (fields[0].ToUpper())
                {
                    case "R":
                        row.Type = ZNoteArticleType.Text;
                        // An "R" line needs three fields. For example, "R§42" passes the two-field
                        // check but throws here, so nothing is added and "" is returned.
                        row.Text = "Receipt: " + fields[1] + ", Transaction time: " + fields[2];
                        retval = fields[2];
                        break;
                    case "A":
                        row.Type = ZNoteArticleType.Article;
                        row.ArticleNumber = fields[1];
                        // Numbers are parsed with the current culture's format. A missing or
                        // non-numeric field drops the whole row.
                        row.NetPrice = Convert.ToDouble(fields[2]);
                        row.Count = Convert.ToDouble(fields[3]);
                        row.Discount = Convert.ToDouble(fields[4]);
                        break;
                    default:
                        break;
                }
                rows.Add(row);
            }
            catch (Exception ex)
            {
                // ignore this row, but not unseen
                log.Error(string.Format("Row [{0}] could not be read and is left out. Error: {1}", s, ex.Message));
            }

            return retval;
        }
    }

    public class ZNoteArticle
    {
        public string ArticleNumber { get; set; }
        public double NetPrice { get; set; }
        public double Count { get; set; }
        public double Discount { get; set; }
        public string Text { get; set; }
        public ZNoteArticleType Type { get; set; }
    }
}
