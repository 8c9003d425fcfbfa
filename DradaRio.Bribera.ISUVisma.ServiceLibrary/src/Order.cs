/*
 * Holds an order as a WCF data contract: header fields, totals, an invoice number and a list of
 * items. The total including VAT and the invoiced flag are computed on each read and are not data
 * members. The InvoiceNumber setter maps the value "0" to an empty string, which IsInvoiced then
 * reads as not invoiced.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class Order
    {
        [DataMember]
        public double OrderNumber { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string OrderText { get; set; }

        [DataMember]        
        public string Contact { get; set; }
        
        [DataMember]
        public string CustomerNumber { get; set; }

        [DataMember]
        public double TotalPriceExVat { get; set; }

        /// <summary>
        /// Adds the two stored totals, so 800 excluding VAT and 200 VAT give 1000. It does not use
        /// the items or their rates.
        /// </summary>
        public double TotalpriceIncVat
        {
            get { return TotalPriceExVat + TotalVat; }
        }

        [DataMember]
        public string OrderDate { get; set; }

        [DataMember]
        public string InvoiceNumber {
            get { return _invoiceNumber; }
            set
            {
                // Only the exact string "0" is mapped. Values such as "00" or " 0", and null, are
                // stored as given.
                if(value == "0")
                    _invoiceNumber = "";
                else
                {
                    _invoiceNumber = value;
                }
            } 
        }

        private string _invoiceNumber;

        [DataMember]
        public double TotalVat { get; set; }
        
        [DataMember]
        public List<Item> Items { get; set; }

        /// <summary>
        /// A null number, as a new order or a deserialised order that had no InvoiceNumber member
        /// has, counts as not invoiced, as the empty string does.
        /// </summary>
        public bool IsInvoiced
        {
            get
            {
                if (string.IsNullOrEmpty(_invoiceNumber))
                    return false;
                return true;
            }
        }

        [DataMember]
        public bool IncludeVatOnAllArticles { get; set; }


        /// <summary>
        /// Items starts as an empty list so ToString can loop over it. IncludeVatOnAllArticles
        /// keeps its default of false.
        /// </summary>
        public Order()
        {
            OrderNumber = 0.0;
            CustomerName = "";
            Contact = "";
            CustomerNumber = "";
            TotalPriceExVat = 0.0;
            TotalVat = 0.0;
            OrderDate = "";
            _invoiceNumber = "";
            OrderText = "";
            Items = new List<Item>();
        }
        /// <summary>
        /// Each item's ToString begins with a newline, so items follow the header lines without any
        /// separator added here.
        /// </summary>
        public override string ToString()
        {
            string orderString = string.Format("OrderNumber: {0}\nCustomerName: {1}\nOrderText: {2}\nContact: {3}\nCustmerNumber: {4}\nTotPriceExVat: {5}\nTotPriceIncVat: {6}\nOrderDate: {7}\nInvoiceNumber: {8}\nTotalVat: {9}\nIsInvoiced: {10}\nIncludeVatOnAllArticles: {11}",
                OrderNumber, CustomerName, OrderText, Contact, CustomerNumber, TotalPriceExVat, TotalpriceIncVat, OrderDate, InvoiceNumber, TotalVat, IsInvoiced, IncludeVatOnAllArticles);
            foreach (var item in Items)
            {
                orderString += item.ToString();
            }
            return orderString;
        }

    }
}
