namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Name JSON sub-element of a synced device.
    /// </summary>
    internal sealed class DeviceName
    {
        /// <summary>
        /// Gets or sets the name given to the device in the Nanoleaf app.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
