namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Nanoleaf light control response.
    /// </summary>
    internal sealed class ApiResponse
    {
        /// <summary>
        /// Gets or sets the data array.
        /// </summary>
        [JsonProperty("data")]
        public OAuthUser[] Data { get; set; }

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
    }
}
