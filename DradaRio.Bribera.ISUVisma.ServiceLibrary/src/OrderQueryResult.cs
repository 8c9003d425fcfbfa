/*
 * Carries the outcome of OrderQuery: status, message and a list of summary entries, which is empty
 * on a new result. ToString prints a heading, the status and the message, and then each entry,
 * with each entry's own fields on separate lines.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderQueryResult : Result
    {
        [DataMember]
        public List<OrderQueryResultEntry> ResultList { get; set; }

        public OrderQueryResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            ResultList = new List<OrderQueryResultEntry>();
        }
        public override string ToString()
        {
            string ret = "OrderQueryResult:\n" + Status + "\n" + Message;
            foreach (var s in ResultList)
            {
                ret += "\n" + s.ToString();
            }
            return ret;


        }
    }
}
