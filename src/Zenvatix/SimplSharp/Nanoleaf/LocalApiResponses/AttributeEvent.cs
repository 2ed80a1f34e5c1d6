namespace Zenvatix.SimplSharp.Nanoleaf.LocalApiResponses
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A change of one attribute of the panel's state or effects.
    /// </summary>
    internal sealed class AttributeEvent : EventstreamEvent
    {
        /// <summary>
        /// Gets or sets the attribute code.
        /// </summary>
        [JsonProperty("attr")]
        public int Attr { get; set; }

        /// <summary>
        /// Gets or sets the attribute's new value.
        /// </summary>
        [JsonProperty("value")]
        public JToken Value { get; set; }
    }
}
