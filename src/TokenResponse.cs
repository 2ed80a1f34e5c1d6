namespace midaLio
{
    using Newtonsoft.Json;

    /// <summary>
    /// Nanoleaf Cloud Token response.
    /// </summary>
    internal sealed class TokenResponse
    {
        /// <summary>
        /// Gets or sets the access token for later requests.
        /// </summary>
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
