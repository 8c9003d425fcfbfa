/*
 * Carries the outcome of OrderAdd: status, message and an order id, which the constructor sets to
 * an empty string. ToString prints the three values one per line after a heading.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderAddResult : Result
    {
        [DataMember]
        public string OrderId { get; set; }

        public OrderAddResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            OrderId = "";
        }

        public override string ToString()
        {
            return "OrderAddResult:\n"+Status+"\n"+Message+"\n"+OrderId;
        }
    }
}
