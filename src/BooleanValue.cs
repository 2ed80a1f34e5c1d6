/*
 * Wraps a single boolean that Json.NET serializes under the JSON key "value".
 */
using Newtonsoft.Json;

namespace midaLio
{
	internal sealed class BooleanValue
	{
		private bool value;

		[JsonProperty("value")]
		public bool Value
		{
			get
			{
				return this.value;
			}
			set
			{
				this.value = value;
			}
		}
	}
}
