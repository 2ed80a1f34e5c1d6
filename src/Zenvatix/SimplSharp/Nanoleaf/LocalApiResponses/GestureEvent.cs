namespace Zenvatix.SimplSharp.Nanoleaf.LocalApiResponses
{
    using Newtonsoft.Json;

    /// <summary>
    /// A gesture made on the panel.
    /// </summary>
    internal sealed class GestureEvent : EventstreamEvent
    {
        /// <summary>
        /// Gets or sets the gesture number.
        /// </summary>
        [JsonProperty("gesture")]
        public int Gesture { get; set; }
    }
}
