/*
 * Tests sign-in and device sync of NanoleafCloudTransport against a FakeHttp server. Sync points
 * the transport at that server through the NANOLEAF_CLOUD_URL environment variable, calls
 * RefreshToken then GetLocalConnections, and can check the two recorded requests. The server tells
 * the calls apart only by a request line starting with POST /api/v2/partner/token; every other
 * request gets the sync answer wrapping the given device JSON, with the chosen status.
 */
using midaLio;
using Xunit;

namespace Zenvatix.SimplSharp.Nanoleaf.Tests
{
    public class CloudTransportTests
    {
        /// <summary>
        /// One device with its serial in otherDeviceIds and its name, address, token and MAC in
        /// name and customData; the first test expects these back, with port 16021 though the JSON
        /// names no port.
        /// </summary>
        private const string Device = "{\"id\":\"d1\",\"otherDeviceIds\":[{\"deviceId\":\"S123\"}],\"name\":{\"name\":\"Desk\"},\"customData\":{\"ip_address\":\"10.0.0.5\",\"openAPIAuthToken\":\"tok\",\"mac_address\":\"00:55:da:50:12:34\"}}";

        private static List<LocalConnection> Sync(string devices, int syncStatus = 200, int tokenStatus = 200, bool checkRequests = false)
        {
            using var cloud = new FakeHttp(request => request.StartsWith("POST /api/v2/partner/token")
                ? (tokenStatus, "{\"access_token\":\"abc\"}")
                : (syncStatus, "{\"requestId\":\"r\",\"payload\":{\"agentUserId\":\"u\",\"devices\":[" + devices + "]}}"));
            Environment.SetEnvironmentVariable("NANOLEAF_CLOUD_URL", $"http://127.0.0.1:{cloud.Port}");
            try
            {
                var transport = new NanoleafCloudTransport("user", "pass", "id", "secret");
                transport.RefreshToken();
                List<LocalConnection> connections = transport.GetLocalConnections();
                if (checkRequests)
                {
                    // Next takes requests in arrival order, so sign-in must have come before the
                    // sync.
                    Assert.Equal("POST /api/v2/partner/token {\"username\":\"user\", \"password\":\"pass\", \"client_id\":\"id\", \"client_secret\":\"secret\"}", cloud.Next());
                    Assert.StartsWith("POST /api/v1/crestron/intents {\"requestId\":", cloud.Next());
                    Assert.Equal("Bearer abc", cloud.Authorization);
                }

                return connections;
            }
            finally
            {
                // Cleared even when an assertion fails, so no later test is pointed at this closed
                // server.
                Environment.SetEnvironmentVariable("NANOLEAF_CLOUD_URL", null);
            }
        }

        [Fact]
        public void SignInThenSyncGivesOneConnectionPerDevice()
        {
            LocalConnection connection = Assert.Single(Sync(Device, checkRequests: true));

            Assert.Equal(("S123", "Desk", "10.0.0.5", 16021, "tok", "00:55:da:50:12:34"), (connection.GetId(), connection.GetName(), connection.GetAddress(), connection.GetPort(), connection.GetToken(), connection.GetMacAddress()));
        }

        [Fact]
        public void NoTokenEmptyListOrRefusalGivesNull()
        {
            // Each case must give null rather than an empty list: no sign-in, an empty devices
            // array, a refused sync and a refused sign-in.
            Assert.Null(new NanoleafCloudTransport("user", "pass", "id", "secret").GetLocalConnections());
            Assert.Null(Sync(string.Empty));
            Assert.Null(Sync(Device, syncStatus: 403));
            Assert.Null(Sync(Device, tokenStatus: 401));
        }
    }
}
