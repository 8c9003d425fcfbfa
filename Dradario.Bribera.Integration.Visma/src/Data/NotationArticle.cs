/*
 * Describes one notation line: article number, price including VAT, count, discount, free text,
 * line type and discount type. ToString gives a one-line bracketed dump of every field for
 * logging.
 */
using System;
using System.Linq;

namespace Dradario.Bribera.Integration.Visma.Service.Data
{
    [Serializable()]
    public class NotationArticle
    {
        public string ArticleNumber { get; set; }
        public double PriceIncludingVat { get; set; }
        public double Count { get; set; }
        public double Discount { get; set; }
        public string Text { get; set; }

        public NotationArticleType Type { get; set; }
        public DiscountTypeEnum DiscountType { get; set; }

        public override string ToString()
        {
            return string.Format("Type: [{0}], ArticleNumber: [{1}], PriceIncludingVat: [{2}], Count: [{3}], Discount: [{4}], Text: [{5}], DiscountType: [{6}]", this.Type, this.ArticleNumber, this.PriceIncludingVat, this.Count, this.Discount, this.Text, this.DiscountType);
        }
    }
}
