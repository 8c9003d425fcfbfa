/*
 * Defines a line of a note or an order, with quantity, price, discount and VAT fields, and
 * DiscountTypeEnum with the values Amount (0) and Percent (1). TotalPriceIncVat is computed on
 * each read and is not a data member, so it is not sent over the wire.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Policy;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public enum DiscountTypeEnum
    {
        [EnumMember]
        Amount=0,

        [EnumMember]
        Percent=1
    }

    [DataContract]
    public class Item
    {
        [DataMember]
        public string ArticleNumber { get; set; }

        [DataMember]
        public string ArticleText { get; set; }

        [DataMember]
        public string AdditionalText { get; set; }

        [DataMember]
        public double Quantity { get; set; }

        [DataMember]
        public double TotalPriceExlVat { get; set; }
        
        [DataMember]
        public double Discount { get; set; }

        [DataMember]
        public DiscountTypeEnum DiscountType { get; set; }

        [DataMember]
        public double DeliveredQuantity { get; set; }

        [DataMember]
        public double Vat { get; set; }

        [DataMember]
        public bool VatIncluded { get; set; }

        public double TotalPriceIncVat
        {
            get
            {
                // When VatIncluded is true, the stored total is returned unchanged apart from
                // rounding.
                double totalIncVat = TotalPriceExlVat;

                if (!VatIncluded)
                {
                    // Vat is a percentage: a total of 100 at a Vat of 25 becomes 125.
                    totalIncVat = TotalPriceExlVat * (1 + Vat / 100);
                }

                // Rounds to two decimals by formatting with a 0.00 pattern and parsing the text
                // back, so 33.3333 becomes 33.33. Both steps use the current culture, so the
                // parser reads the same decimal separator the formatter writes.
                totalIncVat = Convert.ToDouble(string.Format("{0:0.00}", totalIncVat));

                return totalIncVat;
            }
        }
        [DataMember]
        public int RowNumber { get; set; }

        public override string ToString()
        {
            return String.Format("\nItem:\nArticleNumber: {0}\nArticleText: {1}\nAdditionalText: {2}\nQuantity: {3}\nTotPriceExVat: {4}\nDiscount: {5}\nDiscountType: {6}\nDeliveredQuantity: {7}\nVat: {8}\nVatIncluded: {9}\nTotPriceIncVat: {10}\nRowNumber: {11}", 
                                    ArticleNumber, ArticleText, AdditionalText, Quantity, TotalPriceExlVat, Discount, DiscountType, DeliveredQuantity, Vat, VatIncluded, 
                                    TotalPriceIncVat, RowNumber);
        }

 
    }
}
