/*
 * Carries the outcome of NoteAdd: status, message and a note id. The constructor leaves NoteId
 * null, and ToString prints only the status and the message.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class NoteAddResult : Result
    {
        [DataMember]
        public string NoteId { get; set; }

        public NoteAddResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
        }

        public override string ToString()
        {
            return "NoteAddResult:\n" + Status + "\n" + Message;
        }
    }
}
