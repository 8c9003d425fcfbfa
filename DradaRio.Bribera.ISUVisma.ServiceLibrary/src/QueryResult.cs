/*
 * Carries the outcome of ArticleQuery, CustomerQuery and NoteQuery: status, message and a list of
 * strings, which is empty on a new result. ToString prints a heading, the status and the message,
 * and then each string on its own line.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class QueryResult :Result
    {
        [DataMember]
        public List<string> ResultList { get; set; }

        public QueryResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            ResultList = new List<string>();
        }

        public override string ToString()
        {
            string ret = "QueryResult:\n" + Status + "\n" + Message;
            foreach (var s in ResultList)
            {
                ret += "\n" + s;
            }
            return ret;


        }
    }
}
