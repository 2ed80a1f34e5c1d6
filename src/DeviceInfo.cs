namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Partner Device JSON sub-element used for polling to identify event source.
    /// </summary>
    internal sealed class DeviceInfo
    {
        /// <summary>
        /// Gets or sets the device type.
        /// </summary>
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the iid.
        /// </summary>
        [JsonProperty("iid")]
        public InstanceId Iid { get; set; }

        /// <summary>
        /// Gets or sets the openAPIAuthToken.
        /// </summary>
        [JsonProperty("openAPIAuthToken")]
        public string OpenApiAuthToken { get; set; }

        /// <summary>
        /// Gets or sets the ip address.
        /// </summary>
        [JsonProperty("ip_address")]
        public string IpAddress { get; set; }

        /// <summary>
        /// Gets or sets the mac address.
        /// </summary>
        [JsonProperty("mac_address")]
        public string MacAddress { get; set; }
    }
}
