/*
 * Covers MdnsServer discovery and DnsPacket parsing. A registered handler receives each parsed
 * answer until it is removed. The prebuilt query is compared byte by byte. Parse must refuse every
 * truncated datagram and a self-referencing name pointer.
 */
using System.Collections.Concurrent;
using Crestron.SimplSharp;
using midaLio;
using Xunit;

namespace Zenvatix.SimplSharp.Nanoleaf.Tests
{
    public class MdnsTests
    {
        private static void Discovery()
        {
            var found = new BlockingCollection<DiscoveredService>();
            EventHandler<DiscoveredService> handler = (sender, service) => found.Add(service);
            // The handler is added before Start, so the first answer can reach it.
            MdnsServer.AddDiscoveryHandler(handler);
            MdnsServer.Start();

            Feedback.SendMdns(Feedback.MdnsAnswer("Living Room", 16021, new byte[] { 10, 1, 2, 3 }));
            Assert.True(found.TryTake(out DiscoveredService service, 5000));
            // Prefix is the instance name and suffix the service type. The address and port come
            // from the answer's records, and the TXT pairs become a dictionary.
            Assert.Equal(("Living Room", "_nanoleafapi._tcp.local", "10.1.2.3", 16021), (service.GetPrefix(), service.GetSuffix(), service.GetAddress().ToString(), (int)service.GetPort()));
            Assert.Equal(new Dictionary<string, string> { ["id"] = "AA:BB", ["md"] = "NL29" }, service.GetTextRecords());

            Feedback.SendMdns(Feedback.MdnsAnswer("Living Room", 16022, null));
            Assert.True(found.TryTake(out service, 5000));
            // Without address bytes in the answer, the reported address is 127.0.0.1.
            Assert.Equal(IPAddress.Parse("127.0.0.1"), service.GetAddress());

            MdnsServer.RemoveDiscoveryHandler(handler);
            Feedback.SendMdns(Feedback.MdnsAnswer("Living Room", 16023, null));
            // Once the handler is removed, nothing arrives within a second.
            Assert.False(found.TryTake(out service, 1000));

            // The query that Start prebuilt: one PTR question of class IN, and the OPT record
            // whose option 4 carries 00 7C and the MAC.
            string mac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
            byte[] expected = new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 }
                .Concat(DnsPacket.EncodeName("_nanoleafapi._tcp.local")).Concat(new byte[] { 0, 12, 0, 1 })
                .Concat(new byte[] { 0, 0, 41, 0x05, 0xA0, 0, 0, 0x11, 0x94, 0, 12, 0, 4, 0, 8, 0, 0x7C })
                .Concat(mac.Split(':').Select(part => Convert.ToByte(part, 16))).ToArray();
            // BuildQuery for the single service name must equal these bytes, with the MAC turned
            // from colon-separated hex into raw bytes.
            Assert.Equal(expected, MdnsServer.BuildQuery(new[] { "_nanoleafapi._tcp.local" }).GetBytes());
        }

        [Fact]
        public void AnswerReachesTheDiscoveryHandler() => Isolated.Run(Discovery);

        [Fact]
        public void CutOrMalformedDatagramIsRefused()
        {
            byte[] answer = Feedback.MdnsAnswer("Living Room", 16021, new byte[] { 127, 0, 0, 1 });
            Assert.True(new DnsPacket().Parse(answer, (ushort)answer.Length));
            // Every strict prefix of a valid answer, down to zero bytes, must be refused.
            for (int length = 0; length < answer.Length; length++)
            {
                Assert.False(new DnsPacket().Parse(answer, (ushort)length));
            }

            // A name pointer that points at itself.
            byte[] loop = { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 12, 0, 1 };
            // Parse must return false here instead of following the pointer forever.
            Assert.False(new DnsPacket().Parse(loop, (ushort)loop.Length));
        }
    }
}
