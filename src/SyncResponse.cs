/*
 * Json.NET envelope that pairs an agent user id with an array of SyncDevice entries, under the
 * keys agentUserId and devices.
 */
using Newtonsoft.Json;

namespace midaLio
{
	internal sealed class SyncResponse
	{
		private string agentUserId;

		/// <summary>
		/// Stays null until assigned, since no empty array is created here.
		/// </summary>
		private SyncDevice[] devices;

		[JsonProperty("agentUserId")]
		public string AgentUserId
		{
			get
			{
				return agentUserId;
			}
			set
			{
				agentUserId = value;
			}
		}

		[JsonProperty("devices")]
		public SyncDevice[] Devices
		{
			get
			{
				return devices;
			}
			set
			{
				devices = value;
			}
		}
	}
}
