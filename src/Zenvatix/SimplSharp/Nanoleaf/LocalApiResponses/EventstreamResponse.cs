namespace Zenvatix.SimplSharp.Nanoleaf.LocalApiResponses
{
    using Newtonsoft.Json;

    /// <summary>
    /// One data line of a panel's event stream.
    /// </summary>
    /// <typeparam name="T">Type of the events.</typeparam>
    internal sealed class EventstreamResponse<T>
        where T : EventstreamEvent
    {
        /// <summary>
        /// Gets or sets the events.
        /// </summary>
        [JsonProperty("events")]
        public T[] Events { get; set; }
    }
}
