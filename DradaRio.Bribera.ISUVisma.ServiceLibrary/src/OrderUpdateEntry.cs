/*
 * Pairs a row number with a delivered quantity, both zero on a new instance. The service contract
 * takes these as the values of the dictionary passed to OrderCreateNote.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderUpdateEntry
    {
        public OrderUpdateEntry()
        {
            RowNumber = 0;
            DeliveredQuantity = 0;
        }

        [DataMember]
        public int RowNumber { get; set; }

        [DataMember]
        public double DeliveredQuantity { get; set; }

        public override string ToString()
        {
            return RowNumber + "\n" + DeliveredQuantity;
        }
    }
}
