/*
 * Drives NanoleafPanel end to end. A fake cloud supplies the token and the device entry with its
 * IP and auth token, and a FakeHttp on loopback plays the panel. Connect initialises the licence,
 * connects by name and checks the info and event requests. The tests then check that state
 * feedback is scaled, that commands are dropped without a licence, and that an mDNS answer at
 * another port moves the connection.
 */
using System.Collections.Concurrent;
using Xunit;

namespace Zenvatix.SimplSharp.Nanoleaf.Tests
{
    public class NanoleafPanelTests
    {
        /// <summary>
        /// Brightness 60, hue 90 and saturation 20 are reported as 0.6, 0.25 and 0.2. Colour
        /// temperature 2700 is passed through.
        /// </summary>
        private const string Info = "{\"name\":\"Living Room\",\"state\":{\"on\":{\"value\":true},\"brightness\":{\"value\":60},\"hue\":{\"value\":90},\"sat\":{\"value\":20},\"ct\":{\"value\":2700},\"colorMode\":\"hs\"},\"effects\":{\"select\":\"Forest\",\"effectsList\":[\"Forest\",\"Nemo\"]}}";

        /// <summary>
        /// Initialises a panel and connects it through a cloud that lists the given panel server.
        /// </summary>
        private static NanoleafPanel Connect(bool trial, FakeHttp panel, BlockingCollection<string> feedback)
        {
            using var cloud = new FakeHttp(request => (200, request.Contains("/token")
                ? "{\"access_token\":\"abc\"}"
                : "{\"payload\":{\"devices\":[{\"otherDeviceIds\":[{\"deviceId\":\"S1\"}],\"name\":{\"name\":\"Living Room\"},\"customData\":{\"ip_address\":\"127.0.0.1\",\"openAPIAuthToken\":\"tok\"}}]}}"));
            Environment.SetEnvironmentVariable("NANOLEAF_CLOUD_URL", $"http://127.0.0.1:{cloud.Port}");
            var nanoleaf = new NanoleafPanel();
            nanoleaf.PowerChanged = value => feedback.Add($"power {value}");
            nanoleaf.BrightnessChanged = value => feedback.Add($"brightness {value}");
            nanoleaf.HueChanged = value => feedback.Add($"hue {value}");
            nanoleaf.SaturationChanged = value => feedback.Add($"sat {value}");
            nanoleaf.ColorTemperatureChanged = value => feedback.Add($"ct {value}");
            nanoleaf.EffectListChanged = value => feedback.Add($"effects {string.Join(",", value)}");
            nanoleaf.EffectChanged = value => feedback.Add($"effect {value}");
            nanoleaf.ConnectionChanged = value => feedback.Add($"connected {value}");
            nanoleaf.LicenceChanged = value => feedback.Add($"licence {value}");

            // With the limit off, the licence feedback equals the trial flag.
            nanoleaf.Initialise("key", "client", "owner@example.com", false, trial);
            Assert.Equal($"licence {trial}", feedback.Take());
            // The name passed to Connect selects the cloud entry. The panel is then read once and
            // subscribed to events.
            nanoleaf.Connect("user", "pass", "id", "secret", "Living Room");
            Assert.Equal("GET /api/v1/tok", panel.Next());
            Assert.Equal("GET /api/v1/tok/events?id=1,2,3,4", panel.Next());
            return nanoleaf;
        }

        private static void TrialOn()
        {
            // GET requests get 200 and commands get 204. The port is fixed at 16021 because the
            // cloud entry gives an IP but no port.
            using var panel = new FakeHttp(request => (request.StartsWith("GET") ? 200 : 204, Info), 16021);
            var feedback = new BlockingCollection<string>();
            using NanoleafPanel nanoleaf = Connect(true, panel, feedback);
            // Initial state comes from the info read, and the connection is reported last.
            string[] first = { "power True", "brightness 0.6", "hue 0.25", "sat 0.2", "ct 2700", "effects Forest,Nemo", "effect Forest", "connected True" };
            Assert.Equal(first, first.Select(_ => feedback.Take()));

            nanoleaf.SetBrightness(40, 2);
            Assert.Equal("PUT /api/v1/tok/state {\"brightness\":{\"value\":40,\"duration\":2}}", panel.Next());
            // The echoed state event, not the command itself, produces the brightness feedback: 40
            // becomes 0.4.
            panel.Push("id: 1\ndata: {\"events\":[{\"attr\":2,\"value\":40}]}\n\n");
            Assert.Equal("brightness 0.4", feedback.Take());
        }

        [Fact]
        public void WithTrialConnectReportsStateAndCommandsReachThePanel() => Isolated.Run(TrialOn);

        private static void TrialOff()
        {
            using var panel = new FakeHttp(request => (200, Info), 16021);
            using NanoleafPanel nanoleaf = Connect(false, panel, new BlockingCollection<string>());

            // Without a trial the panel still connects, as Connect asserted, but the command sends
            // nothing within a second.
            nanoleaf.SelectEffect("Nemo");

            Assert.False(panel.Requests.TryTake(out _, 1000));
        }

        [Fact]
        public void WithoutLicenceCommandsAreDropped() => Isolated.Run(TrialOff);

        private static void Moved()
        {
            using var panel = new FakeHttp(request => (200, Info), 16021);
            using var moved = new FakeHttp(request => (request.StartsWith("GET") ? 200 : 204, Info));
            using NanoleafPanel nanoleaf = Connect(true, panel, new BlockingCollection<string>());

            // An answer for the same name at a different port makes the panel read info and
            // resubscribe there. Later commands go to the new endpoint.
            Feedback.SendMdns(Feedback.MdnsAnswer("Living Room", moved.Port, new byte[] { 127, 0, 0, 1 }));

            Assert.Equal("GET /api/v1/tok", moved.Next());
            Assert.Equal("GET /api/v1/tok/events?id=1,2,3,4", moved.Next());
            nanoleaf.SetHue(120);
            Assert.Equal("PUT /api/v1/tok/state {\"hue\":{\"value\":120}}", moved.Next());
        }

        [Fact]
        public void DiscoveryAtAnotherEndpointMovesTheConnection() => Isolated.Run(Moved);
    }
}
