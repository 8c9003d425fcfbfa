/*
 * Lists the four outcome levels a Result can report. With no explicit values they are numbered 0
 * to 3 in order, so Ok is also the default of the type.
 */
using System.Runtime.Serialization;
namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
	[DataContract]
	public enum ResultStatusEnum
	{
		[EnumMember]
		Ok,

		[EnumMember]
		Warning,

		[EnumMember]
		Error,

		[EnumMember]
		Fatal
	}
}
