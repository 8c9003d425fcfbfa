/*
 * Carries the outcome of ArticleGet: the inherited status and message plus one article. The
 * constructor sets the article to an empty Article, so Entry is not null on a result built in
 * code.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class ArticleGetResult : Result
    {
        [DataMember]
        public Article Entry { get; set; }

        public ArticleGetResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            Entry = new Article();
        }

        public override string ToString()
        {
            return "ArticleGetResult:\n" + Status + "\n" + Message + "\n" + Entry;
        }

    }
}
