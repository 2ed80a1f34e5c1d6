/*
 * Checks how LicenceMonitor settles its status, usability and trial state: with no server, with a
 * server that refuses, with offline keys, and when a licence count is enforced. Each scenario runs
 * in its own private method, handed to Isolated.Run by a Fact. The scenarios that need a server
 * point LICENCE_SERVER_URL at a FakeHttp before building the monitor. The monitors share the
 * LicenceManager instance, which OfflineKeys drives directly.
 */
using midaLio;
using Xunit;

namespace Zenvatix.SimplSharp.Nanoleaf.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Only the two flags vary. RefusingServer expects "api-key" and "product" back in the
        /// request body.
        /// </summary>
        private static LicenceMonitor Monitor(bool limitEnforced, bool trialEnabled) => new LicenceMonitor("api-key", "product", "secret", limitEnforced, trialEnabled);

        private static void NoServerWithTrial()
        {
            // The handler result is read after NotifyStatusChanged. If the handler was never
            // invoked, received stays null and the final assertion throws.
            LicenceMonitor monitor = Monitor(false, true);
            LicenceStateChangedArgs received = null;
            monitor.StatusHandler((sender, args) => received = args);
            monitor.NotifyStatusChanged();

            Assert.Equal(LicenceStatus.NoContact, monitor.LicenceState());
            Assert.True(monitor.IsUsable());
            Assert.True(monitor.IsTrial());
            // Compares the arguments' usable, trial and status values in one tuple, so all three
            // must match what the monitor itself reports.
            Assert.Equal((true, true, LicenceStatus.NoContact), (received.IsUsable(), received.IsTrial(), received.GetStatus()));
        }

        private static void NoServerWithoutTrial()
        {
            LicenceMonitor monitor = Monitor(false, false);

            // Without the trial flag the same NoContact state leaves the monitor unusable, so the
            // trial is the only difference from NoServerWithTrial.
            Assert.Equal(LicenceStatus.NoContact, monitor.LicenceState());
            Assert.False(monitor.IsUsable());
        }

        [Fact]
        public void WithoutServerOnlyTheTrialMakesItUsable()
        {
            Isolated.Run(NoServerWithTrial);
            Isolated.Run(NoServerWithoutTrial);
        }

        private static void RefusingServer()
        {
            // Every request gets 403 with status LicenceInvalid and count 0.
            using var server = new FakeHttp(request => (403, "{\"status\":\"LicenceInvalid\",\"data\":{\"count\":0}}"));
            Environment.SetEnvironmentVariable("LICENCE_SERVER_URL", $"http://127.0.0.1:{server.Port}/check");

            LicenceMonitor monitor = Monitor(false, false);

            // The status comes from the body's status field.
            Assert.Equal(LicenceStatus.LicenceInvalid, monitor.LicenceState());
            // Contains is used, so the body may carry fields beyond the API key, the product and
            // the MAC reported by the LicenceManager instance.
            Assert.Contains($"\"api_key\":\"api-key\",\"product_id\":\"product\",\"mac_address\":\"{LicenceManager.GetInstance().GetMacAddress()}\"", server.Next());
            Assert.False(monitor.IsUsable());
        }

        [Fact]
        public void RefusalFromTheServerGivesItsStatus() => Isolated.Run(RefusingServer);

        private static void OfflineKeys()
        {
            LicenceMonitor monitor = Monitor(false, true);
            // An empty key with the trial enabled leaves the trial running.
            monitor.ApplyOfflineKey(string.Empty);
            Assert.True(monitor.IsTrial());

            // The trial has run its course: a wrong key neither logs in nor starts another.
            LicenceManager.GetInstance().StopTrial();
            // Console output is captured to read the log line. The finally block restores the
            // writer even if ApplyOfflineKey throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                monitor.ApplyOfflineKey("ab-cd-ef");
            }
            finally
            {
                Console.SetOut(console);
            }

            // The key is logged upper-cased with its dashes removed, so "ab-cd-ef" appears as
            // ABCDEF.
            Assert.Contains("Invalid offline key entered [ABCDEF]", log.ToString());
            Assert.False(monitor.IsActive());
            Assert.False(monitor.IsTrial());
            Assert.False(monitor.IsUsable());
        }

        [Fact]
        public void WrongOfflineKeyIsLoggedAndDoesNotRestartTheTrial() => Isolated.Run(OfflineKeys);

        private static void LimitEnforced()
        {
            // This refusal reports count 1, unlike RefusingServer's 0.
            using var server = new FakeHttp(request => (403, "{\"status\":\"LicenceInvalid\",\"data\":{\"count\":1}}"));
            Environment.SetEnvironmentVariable("LICENCE_SERVER_URL", $"http://127.0.0.1:{server.Port}/check");
            LicenceMonitor first = Monitor(true, true);
            LicenceMonitor second = Monitor(true, true);
            // A null value means the second monitor's handler never fired, and Assert.True on null
            // fails.
            bool? secondUsable = null;
            second.StatusHandler((sender, args) => secondUsable = args.IsUsable());

            Assert.True(first.IsUsable());
            Assert.False(second.IsUsable());

            // Disposing the first monitor frees its place. The second then becomes usable and
            // notifies its handler.
            first.Dispose();

            Assert.True(second.IsUsable());
            Assert.True(secondUsable);
        }

        [Fact]
        public void PastTheLicenceCountIsNotUsableUntilAnotherGoes() => Isolated.Run(LimitEnforced);
    }
}
