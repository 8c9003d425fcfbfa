/*
 * Pairs each Visma article with the central article of the same number, keyed by lower-cased
 * article number, so both sources can be compared side by side. Either side may be added first. A
 * later call for the same number fills the other slot of the existing entry, and Describe prints
 * every pair to the console.
 */
using System;
using System.Collections.Generic;
using log4net;
using Dradario.Lagerkoll.CentralServiceLibrary;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    public class ComparedArticleEntryCollection : Dictionary<string, ComparedArticleEntry>
    {
        /// <summary>
        /// The logger is registered under ArticleDictionary's type, so its output appears under
        /// that logger's name.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(ArticleDictionary));

        public void AddVismaEntry(VismaArticleEntry article)
        {
            // A repeated number overwrites only the Visma slot and leaves any Central slot already
            // set in place.
            if (this.ContainsKey(article.ArticleNumber.ToLower()))
            {
                this[article.ArticleNumber.ToLower()].Visma = article;
                return;
            }
            ComparedArticleEntry entry = new ComparedArticleEntry { Visma = article  };
            this.Add(article.ArticleNumber.ToLower(), entry);
        }

        public void AddCentralEntry(ArticleEntry article)
        {
            if (this.ContainsKey(article.ArticleNumber.ToLower()))
            {
                this[article.ArticleNumber.ToLower()].Central = article;
                return;
            }
            ComparedArticleEntry entry = new ComparedArticleEntry { Central = article };
            this.Add(article.ArticleNumber.ToLower(), entry);
        }

        public void Describe()
        {
            foreach (var entry in this)
                Console.WriteLine(String.Format("ArticleNumber: [{0}], [{1}]", entry.Key, entry.Value.ToString()));
        }
    }
}
