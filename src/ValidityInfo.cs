namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Limits JSON sub-element.
    /// </summary>
    internal sealed class ValidityInfo
    {
        /// <summary>
        /// Gets or sets the valid to.
        /// </summary>
        [JsonProperty("valid_to")]
        public long? ValidTo { get; set; }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
