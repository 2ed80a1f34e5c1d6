namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Effects JSON sub-element of the panel info.
    /// </summary>
    internal sealed class DeviceEffects
    {
        /// <summary>
        /// Gets or sets the name of the selected effect.
        /// </summary>
        [JsonProperty("select")]
        public string Select { get; set; }

        /// <summary>
        /// Gets or sets the names of the effects on the panel.
        /// </summary>
        [JsonProperty("effectsList")]
        public string[] EffectsList { get; set; }
    }
}
