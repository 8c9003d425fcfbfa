/*
 * Collects Visma articles keyed by lower-cased article number and merges duplicates. When an
 * article number reappears, its prices are appended to the stored article instead of replacing it,
 * so one entry can gather prices from several price lists.
 */
using log4net;
using System;
using System.Collections.Generic;


namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable()]
    public class ArticleDictionary : Dictionary<string, VismaArticleEntry>
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(ArticleDictionary));

        /// <summary>
        /// Only the prices of a later duplicate are kept and its other fields are dropped. The key
        /// is lower-cased, so "ABC1" and "abc1" share one entry.
        /// </summary>
        public void Add(VismaArticleEntry article)
        {
            if(this.ContainsKey(article.ArticleNumber.ToLower()))
            {
                foreach (PriceListPrice price in article.Prices.Values)
                {
                    log.Debug("Article " + article.ArticleNumber + " already exists, adding price for pricelist " + price.Id);
                    this[article.ArticleNumber.ToLower()].Prices.Add(price);
                }
                return;
            }
            base.Add(article.ArticleNumber.ToLower(), article);
        }
    }
}
