namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// API Callback for Nanoleaf lighting changes.
    /// </summary>
    internal sealed class CloudDevice
    {
        /// <summary>
        /// Gets or sets The name of the device. This name is set in the nanoleaf app and the name can be updated at any time.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets The serial number of the device. Unique per device. Can be used to distinguish between two device with the same name.
        /// </summary>
        [JsonProperty("serialNo")]
        public string SerialNo { get; set; }

        /// <summary>
        /// Gets or sets The manufacturer of the device.
        /// </summary>
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets The model of the device.
        /// </summary>
        [JsonProperty("model")]
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the leaf properties.
        /// </summary>
        [JsonProperty("effects")]
        public DeviceEffects Effects { get; set; }

        /// <summary>
        /// Gets or sets Device state. Use this to determine the current state of the device.
        /// </summary>
        [JsonProperty("state")]
        public DeviceState State { get; set; }
    }
}
