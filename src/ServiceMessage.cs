/*
 * Json.NET data object carrying message text and its type, serialized under the keys message_type
 * and message.
 */
using Newtonsoft.Json;

namespace midaLio
{
	internal sealed class ServiceMessage
	{
		private string messageType;

		private string message;

		[JsonProperty("message_type")]
		public string MessageType
		{
			get
			{
				return messageType;
			}
			set
			{
				messageType = value;
			}
		}

		[JsonProperty("message")]
		public string Message
		{
			get
			{
				return message;
			}
			set
			{
				message = value;
			}
		}
	}
}
