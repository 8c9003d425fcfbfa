/*
 * Holds an article as a WCF data contract: identity, texts, unit, VAT rate, prices, stock figures,
 * and group and account keys. The constructor gives every string an empty value and every number
 * zero, so an article built in code prints and serialises without nulls. SetPrice stores the VAT
 * rate first and then fills both prices from the one passed in, through one of two private
 * helpers.
 */
using System;
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class Article
    {
        [DataMember]
        public string ArticleNumber { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Unit { get; set; }

        [DataMember]
        public double Vat { get; set; }

        [DataMember]
        public double PriceIncVat { get; set; }

       [DataMember]
        public double CostPrice { get; set; }

       [DataMember]
        public double PriceExVat { get; set; }

        [DataMember]
        public string Barcode { get; set; }

        [DataMember]
        public Boolean Active { get; set; }

        [DataMember]
        public DateTime LastModified { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public string GroupId { get; set; }

        [DataMember]
        public string SalesAccount { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string UnitId { get; set; }

        [DataMember]
        public double QuantityInStock { get; set; }

        [DataMember]
        public double QuantityReserved { get; set; }

        [DataMember]
        public bool IsStockGoods { get; set; }

        public Article()
        {
            ArticleNumber = "";
            Name = "";
            Description = "";
            Unit = "";
			UnitId = "";
            Vat = 0.0;
            PriceExVat = 0.00;
            PriceIncVat = 0.0;
            Barcode = "";
            Active = false;
            LastModified = DateTime.MinValue;
            GroupId = "";
            GroupName = "";
            SalesAccount = "";
            AccountId = "";
            IsStockGoods = false;
            QuantityInStock = 0.0;
            QuantityReserved = 0.0;
        }

        /// <summary>
        /// Vat is a percentage. It must be assigned before either helper runs, because both helpers
        /// build their multiplier from the property, not from an argument. When vatIncluded is true
        /// the price is taken as the price including VAT; otherwise it is taken as the price
        /// excluding VAT, and the other price is computed from it.
        /// </summary>
        public void SetPrice(double price, double vat, bool vatIncluded)
        {
            Vat = vat;

            if (vatIncluded)
            {
                SetPriceWithVat(price);
            }
            else
            {
                SetPriceWithoutVat(price);
            }
        }

        private void SetPriceWithoutVat(double price)
        {
            // A rate of 25 gives a multiplier of 1.25, so a price of 80 excluding VAT yields 100
            // including VAT. A rate of 0 leaves both prices equal.
            double vatMultiplier = (Vat / 100) + 1.0;

            PriceExVat = price;
            PriceIncVat = price * vatMultiplier;
        }

        private void SetPriceWithVat(double price)
        {
            double vatMultiplier = (Vat / 100) + 1.0;

            PriceIncVat = price;
            // Dividing by the same multiplier reverses the other helper: 100 including VAT at a
            // rate of 25 gives 80 excluding VAT.
            PriceExVat = price / vatMultiplier;
        }

        /// <summary>
        /// Prints fifteen values, one per line, in argument order. CostPrice, QuantityInStock,
        /// QuantityReserved and IsStockGoods are not printed.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}\n{7}\n{8}\n{9}\n{10}\n{11}\n{12}\n{13}\n{14}", 
                                    ArticleNumber, Name, Description, Unit, UnitId, Vat, PriceExVat, 
                                    PriceIncVat, Barcode, Active, LastModified, GroupId, GroupName, SalesAccount, AccountId);
        }
    }
}
