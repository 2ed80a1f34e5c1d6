namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Leaf Regions on the Leaf Gesture Device.
    /// </summary>
    internal sealed class ValueRange
    {
        /// <summary>
        /// Gets or sets a value indicating the value to remap the gesture to.
        /// </summary>
        [JsonProperty("value")]
        public int Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the maximum eligible remapping value.
        /// </summary>
        [JsonProperty("max")]
        public int Max { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the minimum eligible remapping value.
        /// </summary>
        [JsonProperty("min")]
        public int Min { get; set; }
    }
}
