/*
 * Serializable holder for one article line's number, net price, count and discount; it has no
 * logic.
 */
using System;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable]
    public class NoteArticle
    {
        public string ArticleNumber { get; set; }
        public double NetPrice { get; set; }
        public double Count { get; set; }
        public double Discount { get; set; }
    }
}
