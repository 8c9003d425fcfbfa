/*
 * Carries the outcome of OrderGet: status, message and one order. The constructor sets Entry to an
 * empty Order, so ToString can print it without meeting a null entry.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderGetResult : Result
    {
        [DataMember]
        public Order Entry { get; set; }

        public OrderGetResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            Entry = new Order();
        }

        public override string ToString()
        {
            return "OrderGetResult:\n"+Status+"\n"+Message+"\n" + Entry;
        }
    }
}
