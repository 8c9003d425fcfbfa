/*
 * Base outcome type, with a status that starts as Ok and a message that starts empty. ToString
 * prints them one per line under a heading.
 */
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
	[DataContract]
	public class Result
	{
		[DataMember]
		public ResultStatusEnum Status { get; set; }

		[DataMember]
		public string Message { get; set; }


		public Result()
		{
			Status = ResultStatusEnum.Ok;
			Message = "";
		}

		public override string ToString()
		{
			return "Result:\n" + Status + "\n" + Message;
		}
	}
}
