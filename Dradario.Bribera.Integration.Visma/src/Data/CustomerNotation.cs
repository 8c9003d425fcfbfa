/*
 * Holds one customer note: the customer id, an optional date, a receipt number and article lines.
 * AddArticle builds each line as a NoteArticle from its arguments and appends it.
 */
using System;
using System.Collections.Generic;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable()]
    public class CustomerNotation
    {
        public string CustomerId { get; set; }
        public DateTime? NoteDate { get; set; }
        public string ReceiptNumber { get; set; }
        
        /// <summary>
        /// The list is created in the constructor and never reassigned, so ArticleCount and
        /// ArticleList never see null. The getter hands out the live list, which callers can change
        /// directly.
        /// </summary>
        private List<NoteArticle> articleList;
        public int ArticleCount { get { return this.articleList.Count; } }
        public List<NoteArticle> ArticleList { get { return this.articleList; } }

        public CustomerNotation()
        {
            this.articleList = new List<NoteArticle>();
        }

        public void AddArticle(string articleNumber, double netPrice, double count, double discount)
        {
            NoteArticle article = new NoteArticle
            {
                ArticleNumber = articleNumber,
                NetPrice = netPrice,
                Count = count,
                Discount = discount
            };
            this.ArticleList.Add(article);
        }
    }
}
