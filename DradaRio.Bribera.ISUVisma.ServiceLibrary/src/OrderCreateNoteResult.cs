/*
 * Carries the outcome of OrderCreateNote: status, message, a note id and a backorder id. Both ids
 * start as empty strings, and ToString prints all four values one per line after a heading.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class OrderCreateNoteResult : Result
    {
        [DataMember]
        public string NoteId { get; set; }

        [DataMember]
        public string BackorderId { get; set; }

        public OrderCreateNoteResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
            NoteId = "";
            BackorderId = "";
        }

        public override string ToString()
        {
            return "OrderCreateNoteResult:\n" + Status + "\n" + Message + "\n" + NoteId+"\n"+BackorderId;
        }
    }
}
