/*
 * Carries the outcome of OrderDelivered: status, message and an order id. The constructor leaves
 * the order id null, and ToString then prints it as an empty last line.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderDeliveredResult : Result
    {
        [DataMember]
        public string OrderId { get; set; }

        public OrderDeliveredResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
        }

        public override string ToString()
        {
            return "OrderDeliveredResult:\n"+Status+"\n"+Message+"\n"+OrderId;
        }
    }
}
