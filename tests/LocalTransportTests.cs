/*
 * Exercises LocalTransport against a FakeHttp panel on loopback with token "tok". One test checks
 * the request line and body that each setter sends. Another feeds server-sent event frames and
 * checks which delegates fire, in which order and with which scaled values. A third checks
 * GetPanelInfo parsing and its null result when nothing answers.
 */
using System.Collections.Concurrent;
using midaLio;
using Xunit;

namespace Zenvatix.SimplSharp.Nanoleaf.Tests
{
    public class LocalTransportTests
    {
        [Fact]
        public void EachSetterPutsItsBodyToItsPath()
        {
            using var panel = new FakeHttp();
            var transport = new LocalTransport("127.0.0.1", panel.Port, "tok");
            // Each entry pairs a command with its expected method, path and body. A null duration
            // omits the duration field. Adjust methods send "increment" instead of "value".
            // SelectEffect goes to /effects rather than /state.
            var commands = new (Action Send, string Request)[]
            {
                (() => transport.SetBrightness(50, 2), "PUT /api/v1/tok/state {\"brightness\":{\"value\":50,\"duration\":2}}"),
                (() => transport.SetBrightness(50, null), "PUT /api/v1/tok/state {\"brightness\":{\"value\":50}}"),
                (() => transport.AdjustBrightness(-10), "PUT /api/v1/tok/state {\"brightness\":{\"increment\":-10}}"),
                (() => transport.SetColorTemperature(4000), "PUT /api/v1/tok/state {\"ct\":{\"value\":4000}}"),
                (() => transport.AdjustColorTemperature(-200), "PUT /api/v1/tok/state {\"ct\":{\"increment\":-200}}"),
                (() => transport.SetSaturation(40), "PUT /api/v1/tok/state {\"sat\":{\"value\":40}}"),
                (() => transport.SetHue(120), "PUT /api/v1/tok/state {\"hue\":{\"value\":120}}"),
                (() => transport.SelectEffect("Forest"), "PUT /api/v1/tok/effects {\"select\":\"Forest\"}"),
            };
            // Each command is matched to the next recorded request, so requests must arrive one
            // per command and in table order.
            foreach (var command in commands)
            {
                command.Send();
                Assert.Equal(command.Request, panel.Next());
            }
        }

        [Fact]
        public void EventStreamReachesTheDelegatesScaled()
        {
            using var panel = new FakeHttp();
            var transport = new LocalTransport("127.0.0.1", panel.Port, "tok");
            // Take waits until an entry is added, so the assertions do not depend on when the
            // delegates run.
            var feedback = new BlockingCollection<string>();
            transport.PowerChanged = value => feedback.Add($"power {value}");
            transport.BrightnessChanged = value => feedback.Add($"brightness {value}");
            transport.HueChanged = value => feedback.Add($"hue {value}");
            transport.SaturationChanged = value => feedback.Add($"sat {value}");
            transport.ColorTemperatureChanged = value => feedback.Add($"ct {value}");
            transport.ColorModeReset = () => feedback.Add("reset");
            transport.EffectChanged = value => feedback.Add($"effect {value}");
            transport.EffectListChanged = value => feedback.Add($"effects {string.Join(",", value)}");
            transport.GestureReceived = value => feedback.Add($"gesture {value}");
            transport.ConnectionChanged = value => feedback.Add($"connected {value}");

            transport.StartWatching();
            // Watching subscribes to event ids 1 to 4 and reports the connection before any event
            // arrives.
            Assert.Equal("GET /api/v1/tok/events?id=1,2,3,4", panel.Next());
            Assert.Equal("connected True", feedback.Take());

            // State events, by attr: 1 power, 2 brightness 75 reported as 0.75, 3 hue 180 as 0.5,
            // 4 saturation 50 as 0.5, 5 colour temperature 2700 unscaled.
            panel.Push("id: 1\ndata: {\"events\":[{\"attr\":1,\"value\":true},{\"attr\":2,\"value\":75},{\"attr\":3,\"value\":180},{\"attr\":4,\"value\":50},{\"attr\":5,\"value\":2700}]}\n\n");
            // Attr 6 is the colour mode. "hs" gives reset then ct 0. "ct" gives reset, hue 0 and
            // sat 0. "effect" gives ct, hue and sat at 0 without a reset.
            panel.Push("id: 1\ndata: {\"events\":[{\"attr\":6,\"value\":\"hs\"},{\"attr\":6,\"value\":\"ct\"},{\"attr\":6,\"value\":\"effect\"}]}\n\n");
            // In the effects frame, the list (attr 2) is reported before the selected effect (attr
            // 1), even though the payload has them the other way round.
            panel.Push("id: 3\ndata: {\"events\":[{\"attr\":1,\"value\":\"Nemo\"},{\"attr\":2,\"value\":[\"Forest\",\"Nemo\"]}]}\n\n");
            // Cut-off JSON produces no entry, and the stream keeps delivering later frames.
            panel.Push("id: 1\ndata: {\"events\":[{\"attr\":2,\"value\":\n\n");
            panel.Push("id: 4\ndata: {\"events\":[{\"gesture\":2}]}\n\n");
            string[] expected =
            {
                "power True", "brightness 0.75", "hue 0.5", "sat 0.5", "ct 2700",
                "reset", "ct 0", "reset", "hue 0", "sat 0", "ct 0", "hue 0", "sat 0",
                "effects Forest,Nemo", "effect Nemo", "gesture 2",
            };
            // Takes exactly one entry per expected string, in order.
            Assert.Equal(expected, expected.Select(_ => feedback.Take()));

            // Ending the event stream reports a disconnect. Stopping afterwards reports connected
            // False a second time.
            panel.EndEvents();
            Assert.Equal("connected False", Feedback.Take(feedback));
            transport.StopWatching();
            Assert.Equal("connected False", feedback.Take());
        }

        [Fact]
        public void PanelInfoGivesNameAndStateOrNullWhenUnreachable()
        {
            string info = "{\"name\":\"Desk\",\"state\":{\"on\":{\"value\":true},\"brightness\":{\"value\":60,\"min\":0,\"max\":100},\"colorMode\":\"ct\"},\"effects\":{\"select\":\"Forest\",\"effectsList\":[\"Forest\"]}}";
            using var panel = new FakeHttp(request => (200, info));

            // GetPanelInfo issues a GET on the bare token path and maps the JSON onto CloudDevice.
            CloudDevice device = new LocalTransport("127.0.0.1", panel.Port, "tok").GetPanelInfo();

            Assert.Equal("GET /api/v1/tok", panel.Next());
            Assert.Equal("Desk", device.Name);
            Assert.True(device.State.On.Value);
            Assert.Equal(60, device.State.Brightness.Value);
            Assert.Equal("Forest", device.Effects.Select);
            // An endpoint where nothing answers yields null, not an exception.
            Assert.Null(new LocalTransport("127.0.0.1", FakeHttp.FreePort(), "tok").GetPanelInfo());
        }
    }
}
