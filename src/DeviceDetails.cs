namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Leaf Partner Device JSON sub-element used for polling to identify event source.
    /// </summary>
    internal sealed class DeviceDetails
    {
        /// <summary>
        /// Gets or sets the manufacturer.
        /// </summary>
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the software version.
        /// </summary>
        [JsonProperty("swVersion")]
        public string SwVersion { get; set; }
    }
}
