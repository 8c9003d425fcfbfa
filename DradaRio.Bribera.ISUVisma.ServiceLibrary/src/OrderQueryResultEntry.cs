/*
 * Holds one order summary returned by OrderQuery. It has the same header fields and invoice-number
 * rule as Order but no order text or items. The total including VAT and the invoiced flag are
 * computed on each read and are not data members.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderQueryResultEntry
    {

        [DataMember]
        public double OrderNumber { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string Contact { get; set; }

        [DataMember]
        public string CustomerNumber { get; set; }

        [DataMember]
        public double TotalPriceExVat { get; set; }

        public double TotalpriceIncVat
        {
            // Adds the two stored totals instead of applying a rate, so 500 excluding VAT plus 125
            // VAT gives 625.
            get { return TotalPriceExVat + TotalVat; }
        }
        
        [DataMember]
        public double TotalVat { get; set; }
        
        [DataMember]
        public string OrderDate { get; set; }

        [DataMember]
        public string InvoiceNumber
        {
            get { return _invoiceNumber; }
            set
            {
                // Maps "0" to an empty string, so an entry that arrives with invoice number "0"
                // reports IsInvoiced as false.
                if (value == "0")
                    _invoiceNumber = "";
                else
                {
                    _invoiceNumber = value;
                }
            }
        }

        /// <summary>
        /// No constructor sets this, so it is null until InvoiceNumber is assigned. IsInvoiced reads
        /// null as not invoiced, as it reads "".
        /// </summary>
        private string _invoiceNumber;

        public bool IsInvoiced
        {
            get
            {
                if (string.IsNullOrEmpty(_invoiceNumber))
                    return false;
                return true;
            }
        }

        public override string ToString()
        {
            // Prints ten values, one per line, with no labels. The argument order is the only key
            // to which line holds which value.
            string resultEntry =
                string.Format("{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}\n{7}\n{8}\n{9}", OrderNumber, CustomerName, Contact,
                    CustomerNumber, TotalPriceExVat, TotalpriceIncVat, TotalVat, OrderDate, InvoiceNumber, IsInvoiced);
            return resultEntry;
        }

    }
}
