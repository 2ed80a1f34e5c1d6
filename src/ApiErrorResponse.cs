namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Nanoleaf Cloud Token response.
    /// </summary>
    internal sealed class ApiErrorResponse
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        [JsonProperty("error_code")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the limits sub-element.
        /// </summary>
        [JsonProperty("data")]
        public ValidityInfo Data { get; set; }
    }
}
