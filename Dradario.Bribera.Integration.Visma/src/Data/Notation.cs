/*
 * Builds one sales record, a receipt or a z-report, from text lines whose fields are separated by
 * '§'. AddRow sends each line to AddReceiptRow or AddZRow according to the Type fixed in the
 * constructor. Both read the first field as a tag (R for a receipt line, A for an article, O for
 * rounding, P for a payment), append text or article rows to the article list, and add payment
 * amounts to Payments by id. Receipts start with a placeholder header row at index 0, which
 * ArticleList rewrites from ReceiptNumber and ReportDate on every read. Z-report parsing logs and
 * skips bad lines, while receipt parsing rethrows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using log4net;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    /// <summary>Represents receipt or z-row object with payment
    /// methods and articles</summary>
    [Serializable]
    public class Notation
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Shared by all instances and used as the article number of every O rounding row, so it
        /// must be set before such rows are parsed.
        /// </summary>
        public static string RoundingArticle { get; set; }
        public string CustomerId { get; set; }
        public DateTime? ReportDate { get; set; }
        public string ReceiptNumber { get; set; }
        public NotationType Type { get; protected set; }

        /// <summary>
        /// Counts every row in the list, including the receipt header row and text rows, not only
        /// articles.
        /// </summary>
        public int RowCount
        {
            get
            {
                return articleList.Count();
            }
        }

        public void AddArticle(NotationArticle article)
        {
            articleList.Add(article);
        }

        private List<NotationArticle> articleList;

        /// <summary>
        /// For a receipt, the header text is rebuilt from ReceiptNumber and ReportDate each time
        /// this getter runs; a null ReportDate leaves the date part empty.
        /// </summary>
        public List<NotationArticle> ArticleList
        {
            get
            {
                if (Type == NotationType.Receipt)
                {
                    // Append receiptdate to receipt document header
                    this.articleList[0].Text = string.Format("Kvitto {0}, {1:yyyy-MM-dd HH:mm:ss}"
                        , ReceiptNumber, ReportDate);
                }
                return articleList;
            }
        }

        /// <summary>
        /// Payment totals keyed by payment id, summed over all P rows of this notation.
        /// </summary>
        public Dictionary<string, double> Payments { get; set; }

        /// <summary>Create notatuon from z-report or from receipt
        /// </summary>
        /// <param name="notationType">Report type makes the difference
        /// which type of row will be possible to add</param>
        public Notation(NotationType notationType)
        {
            // The type is fixed here and decides both which parser AddRow uses and whether a
            // header row is reserved at index 0.
            Type = notationType;
            articleList = new List<NotationArticle>();
            Payments = new Dictionary<string, double>();

            // Add header text
            if (this.Type == NotationType.Receipt)
            {
                //  Add header text. ReportDate is not known yet
                articleList.Add(new NotationArticle
                {
                    ArticleNumber = "",
                    Count = 0,
                    Discount = 0,
                    PriceIncludingVat = 0,
                    Text = "HEADER [to be changed]",
                    Type = NotationArticleType.Text
                });
            }
        }

        /// <summary>
        /// Receipts go to AddReceiptRow; every other type, including ZReport, goes to AddZRow.
        /// </summary>
        public void AddRow(string s)
        {
            switch (Type)
            {
                case NotationType.Receipt:
                    AddReceiptRow(s);
                    break;
                default:
                    AddZRow(s);
                    break;
            }
        }

        /// <summary>
        /// Handles one z-report line. Blank lines and lines with fewer than two fields are ignored.
        /// A line whose fields cannot be read, such as an A row with too few fields or a
        /// non-numeric price, is logged and skipped, and rows added before it stay.
        /// </summary>
        protected void AddZRow(string s)
        {
            if (s.Trim() == "")
            {
                return;
            }
            // Fields are split on '§', so A§1001§12,50§2§10§percent gives article 1001, price
            // 12.5, count 2 and a 10 percent discount.
            string[] arr = s.Split('§');
            if (arr.Count() < 2)
            {
                return;
            }

            string reportDate = "";

            // Decimal commas are turned into points and parsed with en-US rules, so both 12,50 and
            // 12.50 read as 12.5 whatever the machine culture.
            var culture = new CultureInfo("en-US");
            try
            {
                var na = new NotationArticle();

                switch (arr[0].ToUpper())
                {
                    case "R":
                        // Receipt row
                        na.Type = NotationArticleType.Text;
                        na.Text = string.Format("Kvitto: {0}, {1}", arr[1], arr[2]);
                        // Kept so that the date of the R row can set ReportDate below.
                        reportDate = arr[2];
                        articleList.Add(na);
                        break;
                    case "A":
                        na.Type = NotationArticleType.Article;
                        na.ArticleNumber = arr[1];
                        na.PriceIncludingVat = Convert.ToDouble(arr[2].Replace(",", "."), culture);
                        na.Count = Convert.ToDouble(arr[3].Replace(",", "."), culture);
                        na.Discount = Convert.ToDouble(arr[4].Replace(",", "."), culture);
                        // Only the word percent, in any letter case, gives a percentage discount;
                        // any other value means a currency amount.
                        na.DiscountType = arr[5].ToLower() == "percent"
                            ? DiscountTypeEnum.Percent
                            : DiscountTypeEnum.Currency;
                        // credit or return are using discount currency
                        if (na.Count < 0)
                        {
                            // Any discount on a negative-count line is discarded, so the row keeps
                            // its full price with no reduction.
                            na.Discount = 0;
                            na.DiscountType = DiscountTypeEnum.Currency;
                        }
                        articleList.Add(na);
                        break;
                    case "O":
                        // Add rounding as an artcile
                        na.Type = NotationArticleType.Article;
                        // The rounding amount becomes a one-unit article under the shared
                        // RoundingArticle number; the second field is not used.
                        na.ArticleNumber = RoundingArticle;
                        na.PriceIncludingVat = Convert.ToDouble(arr[2].Replace(",", "."), culture);
                        na.Count = 1;
                        na.Discount = 0;
                        na.DiscountType = DiscountTypeEnum.Currency;
                        articleList.Add(na);
                        break;
                    case "P":
                        var paymentId = arr[1];
                        var paymentAmount = Convert.ToDouble(arr[2].Replace(",", "."), culture);

                        // Repeated ids are summed, so P§cash§100 followed by P§cash§50 leaves cash
                        // at 150.
                        if (Payments.ContainsKey(paymentId))
                        {
                            Payments[paymentId] += paymentAmount;
                        }
                        else
                        {
                            Payments.Add(paymentId, paymentAmount);
                        }
                        break;
                    default:
                        break;
                }

                // Replace report date if not set by receipt row
                DateTime date;
                // Only the first parsable date is kept, since ReportDate is never overwritten here
                // once set. TryParse uses the current culture, and a failed parse leaves
                // ReportDate unset.
                if (!this.ReportDate.HasValue && DateTime.TryParse(reportDate, out date))
                {
                    this.ReportDate = date;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Unable to create NotationArticle from z-report file string [{0}].", s));
                log.Error(e);
            }
        }

        /// <summary>
        /// Handles one receipt line with the same tags as AddZRow, but without its negative-count
        /// rule or date capture. A line that fails to parse is logged and then rethrown as a new
        /// exception, so the caller sees the failure.
        /// </summary>
        protected void AddReceiptRow(string s)
        {
            var culture = new CultureInfo("en-US");

            // A blank line splits into a single field and is dropped by the length check below.
            string[] arr = s.Split('§');
            if (arr.Count() < 2)
            {
                return;
            }

            try
            {
                var na = new NotationArticle();

                switch (arr[0].ToUpper())
                {
                    case "R":
                        // Receipt row
                        na.Type = NotationArticleType.Text;
                        na.Text = string.Format("Kvitto: {0}, {1}", arr[1], arr[2]);
                        articleList.Add(na);
                        break;
                    case "A":
                        na.Type = NotationArticleType.Article;
                        na.ArticleNumber = arr[1];
                        na.PriceIncludingVat = Convert.ToDouble(arr[2].Replace(",", "."), culture);
                        na.Count = Convert.ToDouble(arr[3].Replace(",", "."), culture);
                        na.Discount = Convert.ToDouble(arr[4].Replace(",", "."), culture);
                        na.DiscountType = arr[5].ToLower() == "percent"
                            ? DiscountTypeEnum.Percent
                            : DiscountTypeEnum.Currency;
                        articleList.Add(na);
                        break;
                    case "O":
                        // Add rounding as an artcile
                        na.Type = NotationArticleType.Article;
                        na.ArticleNumber = RoundingArticle;
                        na.PriceIncludingVat = Convert.ToDouble(arr[2].Replace(",", "."), culture);
                        na.Count = 1;
                        na.Discount = 0;
                        na.DiscountType = DiscountTypeEnum.Currency;
                        articleList.Add(na);
                        break;
                    case "P":
                        var paymentId = arr[1];
                        var paymentAmount = Convert.ToDouble(arr[2].Replace(",", "."), culture);

                        if (Payments.ContainsKey(paymentId))
                        {
                            Payments[paymentId] += paymentAmount;
                        }
                        else
                        {
                            Payments.Add(paymentId, paymentAmount);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Unable to create NotationArticle from receipt file string [{0}].", s));
                log.Error(e);
                // The original exception is not attached; its details appear only in the log lines
                // above.
                throw new Exception("Unable to create NotationArticle");
            }
        }

        /// <summary>Update header dependant on type and values collected.
        /// Used with receipt when last receipt row and date is known.</summary>
        protected void SetHeaderText()
        {
            // Only receipts have a header row to update; for a z-report nothing changes.
            switch (Type)
            {
                case NotationType.ZReport:
                    break;
                case NotationType.Receipt:
                    this.articleList[0].Text = string.Format("Kvitto {0}, {1:yyyy-MM-dd HH:mm:ss}"
                        , ReceiptNumber, ReportDate);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Goes through ArticleList, so for a receipt the header text is refreshed as a side
        /// effect; rows are numbered from 0, as in 0=[...]1=[...].
        /// </summary>
        public override string ToString()
        {
            string arts = "";
            string pays = "";

            var i = 0;
            foreach (var na in ArticleList)
            {
                arts += string.Format("{0}=[{1}]", i++, na.ToString());
            }

            foreach (string key in Payments.Keys)
            {
                pays += string.Format("{0}=[{1}]", key, Payments[key].ToString());
            }

            return string.Format("Type: [{0}], CustomerId: [{1}], ReportDate: [{2}], ReceiptNumber: [{3}], Articles: [{4}], Payments: [{5}]"
                , Type, CustomerId, ReportDate, ReceiptNumber, arts, pays);
        }

    }
}
