/*
 * Maps JSON with requestId and payload members onto two properties through Newtonsoft.Json
 * attributes.
 */
using Newtonsoft.Json;

namespace midaLio
{
	internal sealed class SyncReply
	{
		private string requestId;

		private SyncResponse payload;

		[JsonProperty("requestId")]
		public string RequestId
		{
			get
			{
				return requestId;
			}
			set
			{
				requestId = value;
			}
		}

		[JsonProperty("payload")]
		public SyncResponse Payload
		{
			get
			{
				return payload;
			}
			set
			{
				payload = value;
			}
		}
	}
}
