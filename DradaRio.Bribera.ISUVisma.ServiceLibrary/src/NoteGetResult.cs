/*
 * Carries the outcome of NoteGet. Unlike the other get results, the constructor does not create
 * Entry, so it stays null until assigned and ToString then prints an empty last line.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class NoteGetResult :Result
    {
        [DataMember]
        public Note Entry { get; set; }

        public NoteGetResult()
        {
            Status = ResultStatusEnum.Ok;
            Message = "";
        }

        public override string ToString()
        {
            return "NoteGetResult:\n" + Status + "\n" + Message + "\n" + Entry;
        }
    }
}
