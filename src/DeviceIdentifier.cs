namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// API Callback for Refreshing the Nanoleaf Token.
    /// </summary>
    internal sealed class DeviceIdentifier
    {
        /// <summary>
        /// Gets or sets device ID.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
    }
}
