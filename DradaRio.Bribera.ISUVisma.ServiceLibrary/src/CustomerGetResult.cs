/*
 * Carries the outcome of CustomerGet: the inherited status and message plus one customer. The
 * constructor sets the customer to an empty Customer, so Entry is not null on a result built in
 * code.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class CustomerGetResult : Result
    {
        [DataMember]
        public Customer Entry { get; set; }

        public CustomerGetResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            Entry = new Customer();
        }

        public override string ToString()
        {
            return "CustomerGetResult:\n" + Status + "\n" + Message + "\n" + Entry;
        }

    }


}
