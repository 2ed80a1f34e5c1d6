/*
 * Talks to the vendor cloud over HTTPS. RefreshToken posts the account and client credentials and
 * keeps the bearer token from the reply, and GetLocalConnections then posts a sync request with
 * that token and maps each returned device to a LocalConnection. Both go through PostRequestAsync,
 * which builds a fresh client for each call and turns every failure into a logged null result. The
 * token starts null, so GetLocalConnections returns null until a token request has succeeded.
 */
namespace midaLio
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Authentication;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Zenvatix.SimplSharp.Nanoleaf.Common;

    /// <summary>
    /// Transport for Nanoleaf interactions using the cloud API.
    /// </summary>
    internal sealed class NanoleafCloudTransport
    {
        /// <summary>
        /// Stores Nanoleaf account username.
        /// </summary>
        private string username;

        /// <summary>
        /// Stores Nanoleaf account password.
        /// </summary>
        private string password;

        /// <summary>
        /// Stores the access token for API requests.
        /// </summary>
        private string accessToken;

        /// <summary>
        /// Stores the client ID for API retrieval.
        /// </summary>
        private string clientId;

        /// <summary>
        /// Stores the client secret for API retrieval.
        /// </summary>
        private string clientSecret;

        /// <summary>
        /// Logging delegate.
        /// </summary>
        private NanoleafLogDelegate logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="NanoleafCloudTransport"/> class.
        /// </summary>
        /// <param name="username">Nanoleaf account Username.</param>
        /// <param name="password">Nanoleaf account Password.</param>
        /// <param name="clientId">Partner ID.</param>
        /// <param name="clientSecret">Partner Secret.</param>
        public NanoleafCloudTransport(string username, string password, string clientId, string clientSecret)
        {
            // Credentials are only stored here. Nothing is sent until RefreshToken is called.
            this.username = username;
            this.password = password;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        /// <summary>
        /// Returns the logging delegate.
        /// </summary>
        /// <returns>Logging delegate.</returns>
        public NanoleafLogDelegate GetLogger() => this.logger;

        /// <summary>
        /// Sets the logging delegate.
        /// </summary>
        /// <param name="logger">Logging delegate.</param>
        public void SetLogger(NanoleafLogDelegate logger) => this.logger = logger;

        /// <summary>
        /// Obtains the Auth.
        /// </summary>
        public void RefreshToken() => this.RequestToken();

        /// <summary>
        /// Asks if the token has been retrieved.
        /// </summary>
        /// <returns>Indicator.</returns>
        public bool HasAccessToken() => this.accessToken != null;

        /// <summary>
        /// Points a cloud URL at the scheme and host that NANOLEAF_CLOUD_URL names, where it is set.
        /// </summary>
        /// <param name="url">Cloud URL.</param>
        /// <returns>URL to send the request to.</returns>
        private static string CloudUrl(string url)
        {
            string cloud = Environment.GetEnvironmentVariable("NANOLEAF_CLOUD_URL");
            return string.IsNullOrEmpty(cloud) ? url : cloud.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// Handles a POST request.
        /// </summary>
        /// <param name="url">Request path.</param>
        /// <param name="body">Request message.</param>
        /// <param name="useToken">Indicates whether the request should contain the auth token.</param>
        /// <returns>Task.</returns>
        private async Task<string> PostRequestAsync(string url, string body, bool useToken)
        {
            try
            {
                using HttpClientHandler handler = new HttpClientHandler();

                // Use TLS 1.2
                handler.SslProtocols = SslProtocols.Tls12;
                // A new handler and client are created for each request and disposed when the
                // using scope ends, and passing true makes the client dispose the handler too.
                // With the 5 s timeout, a slow reply becomes a caught exception and a null result.
                using var client = new HttpClient(handler, true);

                // Give Nanoleaf cloud 5 seconds to respond
                client.Timeout = TimeSpan.FromSeconds(5.0);

                // Add auth token if the request needs it
                if (useToken)
                {
                    // An authenticated request made before a token exists returns null without any
                    // network call.
                    if (this.accessToken == null)
                    {
                        this.GetLogger()?.Invoke("NanoleafCloudTransport", "PostRequestAsync", "Access token has not been retrieved.");
                        return null;
                    }

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.accessToken);
                }

                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                // ConfigureAwait(false) lets the continuation run on a pool thread. This matters
                // because both callers block on .Result, and resuming on a captured context could
                // deadlock them.
                var response = await client.PostAsync(CloudUrl(url), content).ConfigureAwait(continueOnCapturedContext: false);
                if (response == null)
                {
                    this.GetLogger()?.Invoke("NanoleafCloudTransport", "PostRequestAsync", "Server is unreachable");
                    return null;
                }

                // A non-success status is logged together with the URL and yields null; the body
                // of that reply is never read.
                if (!response.IsSuccessStatusCode)
                {
                    this.GetLogger()?.Invoke("NanoleafCloudTransport", "PostRequestAsync", "Response Code \"{0}\" for request \"{1}\"", response.StatusCode, url);
                    return null;
                }

                // On success the raw body text is returned, and the caller does the parsing.
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // Network, TLS and timeout failures all end here as a logged null, so callers see
                // the same failure value for every cause.
                this.GetLogger()?.Invoke("NanoleafCloudTransport", "PostRequestAsync", "{0} - {1}", ex.Message, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Requests the Auth token.
        /// </summary>
        private void RequestToken()
        {
            try
            {
                // JsonConvert.ToString quotes and escapes each credential, so quotes or
                // backslashes in a password still produce valid JSON. Blocking on .Result makes
                // this call synchronous.
                string response = this.PostRequestAsync("https://my.nanoleaf.me/api/v2/partner/token", "{\"username\":" + JsonConvert.ToString(this.username) + ", \"password\":" + JsonConvert.ToString(this.password) + ", \"client_id\":" + JsonConvert.ToString(this.clientId) + ", \"client_secret\":" + JsonConvert.ToString(this.clientSecret) + "}", false).Result;
                if (response != null)
                {
                    // The reply's access token becomes the access token. A null response leaves any
                    // earlier token in place.
                    this.accessToken = JsonConvert.DeserializeObject<TokenResponse>(response).AccessToken;
                }
                else
                {
                    this.GetLogger()?.Invoke("NanoleafCloudTransport", "GetToken", "Token could not be retrieved.");
                }
            }
            catch (Exception ex)
            {
                this.GetLogger()?.Invoke("NanoleafCloudTransport", "GetToken", "{0} - {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Retrieves a list of the Nanoleaf light devices available for the user.
        /// </summary>
        /// <returns>Nanoleaf Credentials response.</returns>
        public List<LocalConnection> GetLocalConnections()
        {
            try
            {
                // A new GUID gives each sync request its own id. Because useToken is true, this
                // returns null without a network call until a token exists.
                string response = this.PostRequestAsync("https://integrations.nanoleaf.me/api/v1/crestron/intents", "{\"requestId\": \"" + Guid.NewGuid().ToString() + "\", \"inputs\": [{\"intent\": \"action.devices.SYNC\"}]}", true).Result;
                if (response != null)
                {
                    SyncReply sync = JsonConvert.DeserializeObject<SyncReply>(response);
                    List<LocalConnection> connections = new List<LocalConnection>();
                    // An empty device list returns null rather than an empty list, the same value
                    // a failed request gives.
                    if (sync.Payload.Devices.Length == 0)
                    {
                        this.GetLogger()?.Invoke("NanoleafCloudTransport", "GetLocalConnections", "No devices found for the given Nanoleaf account.");
                        return null;
                    }

                    // Each device needs at least one other-device id, a name object and custom
                    // data. If any is missing, the exception is caught below and the whole call
                    // returns null, discarding devices already mapped.
                    foreach (SyncDevice device in sync.Payload.Devices)
                    {
                        LocalConnection connection = new LocalConnection();
                        connection.SetId(device.OtherDeviceIds[0].DeviceId);
                        connection.SetName(device.Name.Name);
                        connection.SetAddress(device.CustomData.IpAddress);
                        // The same fixed value 16021 is passed for every device, whatever the
                        // cloud reports; the other values come from each device's reply data.
                        connection.SetPort(16021);
                        connection.SetToken(device.CustomData.OpenApiAuthToken);
                        connection.SetMacAddress(device.CustomData.MacAddress);
                        connections.Add(connection);
                    }

                    return connections;
                }

                // Reached when PostRequestAsync returned null, whether for a missing token, a bad
                // status or a network error.
                this.GetLogger()?.Invoke("NanoleafCloudTransport", "GetLocalConnections", "Devices could not be retrieved for the given Nanoleaf account.");
                return null;
            }
            catch (Exception ex)
            {
                this.GetLogger()?.Invoke("NanoleafCloudTransport", "GetLocalConnections", "{0} - {1}", ex.Message, ex.StackTrace);
                return null;
            }
        }
    }
}
