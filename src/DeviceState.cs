namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// State JSON sub-element of the panel info.
    /// </summary>
    internal sealed class DeviceState
    {
        /// <summary>
        /// Gets or sets whether the panel is on.
        /// </summary>
        [JsonProperty("on")]
        public BooleanValue On { get; set; }

        /// <summary>
        /// Gets or sets the brightness, 0 to 100.
        /// </summary>
        [JsonProperty("brightness")]
        public ValueRange Brightness { get; set; }

        /// <summary>
        /// Gets or sets the hue, 0 to 360.
        /// </summary>
        [JsonProperty("hue")]
        public ValueRange Hue { get; set; }

        /// <summary>
        /// Gets or sets the saturation, 0 to 100.
        /// </summary>
        [JsonProperty("sat")]
        public ValueRange Saturation { get; set; }

        /// <summary>
        /// Gets or sets the colour temperature in kelvin.
        /// </summary>
        [JsonProperty("ct")]
        public ValueRange ColorTemperature { get; set; }

        /// <summary>
        /// Gets or sets the colour mode: "hs", "ct" or "effect".
        /// </summary>
        [JsonProperty("colorMode")]
        public string ColorMode { get; set; }
    }
}
