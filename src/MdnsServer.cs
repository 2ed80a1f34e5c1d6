/*
 * Runs a multicast DNS query client. Start, under the shared lock, reads the LAN adapter's MAC,
 * builds one query for the service name with BuildQuery, opens a UDP socket on the standard mDNS
 * group and port, and starts both a receive loop and a repeating send timer. OnDataReceived turns
 * each matching reply into a DiscoveredService, passes it to every handler added through
 * AddDiscoveryHandler, and then rearms the receive. SendBonjourRequest and the timer send the same
 * prebuilt bytes under the same lock, so Start must have run before either one sends.
 */
using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Zenvatix.SimplSharp.Nanoleaf.Common;

namespace midaLio
{
    /// <summary>
    /// Mdns Service.
    /// </summary>
    internal static class MdnsServer
    {
        /// <summary>
        /// Nanoleaf MDNS received event handler.
        /// </summary>
        private static EventHandler<DiscoveredService> discoveryHandler;

        /// <summary>
        /// Stores portable thread synchronisation.
        /// </summary>
        private static CCriticalSection syncLock = new CCriticalSection();

        /// <summary>
        /// The UDP server.
        /// </summary>
        private static UDPServer udpServer;

        /// <summary>
        /// Timer for resending requests every two minutes.
        /// </summary>
        private static CTimer pollTimer;

        /// <summary>
        /// Whether we've initialised or not.
        /// </summary>
        private static bool initialised = false;

        /// <summary>
        /// Precompiled MDNS Request.
        /// </summary>
        private static byte[] request;

        /// <summary>
        /// MAC Address as defined during initialisation.
        /// </summary>
        private static byte[] macAddress;

        /// <summary>
        /// Debug delegate.
        /// </summary>
        private static NanoleafLogDelegate traceLogger;

        /// <summary>
        /// Error Logging delegate.
        /// </summary>
        private static NanoleafLogDelegate errorLogger;

        /// <summary>
        /// Register handler for Nanoleaf MDNS events.
        /// </summary>
        /// <param name="handler">Event handler.</param>
        public static void AddDiscoveryHandler(EventHandler<DiscoveredService> handler)
        {
            // This is a lock-free add. It reads the current delegate, builds a combined one, and
            // publishes it only if no other thread swapped the field in the meantime; otherwise it
            // retries with the value that won. Adding the same handler twice makes it run twice
            // per discovery.
            EventHandler<DiscoveredService> current = discoveryHandler;
            EventHandler<DiscoveredService> previous;
            do
            {
                previous = current;
                EventHandler<DiscoveredService> combined = (EventHandler<DiscoveredService>)Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref discoveryHandler, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Deregister handler for transport events.
        /// </summary>
        /// <param name="handler">Event handler.</param>
        public static void RemoveDiscoveryHandler(EventHandler<DiscoveredService> handler)
        {
            EventHandler<DiscoveredService> current = discoveryHandler;
            EventHandler<DiscoveredService> previous;
            do
            {
                previous = current;
                // Delegate.Remove drops the last occurrence of the handler. Removing a handler
                // that was never added changes nothing, and removing the only handler leaves the
                // field null, which the null-conditional invoke in OnDataReceived accepts.
                EventHandler<DiscoveredService> remaining = (EventHandler<DiscoveredService>)Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref discoveryHandler, remaining, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Gets or sets the debug delegate.
        /// </summary>
        /// <returns>Debug delegate.</returns>
        public static NanoleafLogDelegate GetTraceLogger() => traceLogger;

        /// <summary>
        /// Gets or sets the debug delegate.
        /// </summary>
        /// <param name="logger">Debug delegate.</param>
        public static void SetTraceLogger(NanoleafLogDelegate logger) => traceLogger = logger;

        /// <summary>
        /// Gets or sets the error delegate.
        /// </summary>
        /// <returns>Error delegate.</returns>
        public static NanoleafLogDelegate GetErrorLogger() => errorLogger;

        /// <summary>
        /// Gets or sets the error delegate.
        /// </summary>
        /// <param name="logger">Error delegate.</param>
        public static void SetErrorLogger(NanoleafLogDelegate logger) => errorLogger = logger;

        /// <summary>
        /// Logs messages to the error delegate.
        /// </summary>
        /// <param name="method">Method.</param>
        /// <param name="message">Message.</param>
        /// <param name="args">Arguments.</param>
        private static void Log(string method, string message, object[] args)
        {
            // Both loggers are optional, and a message is silently dropped when no delegate is
            // set. Log always goes to the error delegate, even for informational startup lines.
            MdnsServer.GetErrorLogger()?.Invoke("MdnsServer", method, message, args);
        }

        /// <summary>
        /// Logs debug messages to the debug delegate.
        /// </summary>
        /// <param name="method">Method.</param>
        /// <param name="message">Message.</param>
        /// <param name="args">Arguments.</param>
        private static void Trace(string method, string message, object[] args)
        {
            MdnsServer.GetTraceLogger()?.Invoke("MdnsServer", method, message, args);
        }

        /// <summary>
        /// Listens for Nanoleaf MDnS responses
        /// </summary>
        internal static void Start()
        {
            try
            {
                syncLock.Enter();
                // The flag makes repeated calls return without doing anything. It is set only at
                // the very end, so a failure partway through leaves it false and a later call runs
                // the whole setup again.
                if (!initialised)
                {
                    short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
                    string mac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, adapterId);
                    Log("Initialise", "Adapter MAC [{0}]", new object[] { mac });
                    Log("Initialise", "Zenvatix Nanoleaf Support Initialising", Array.Empty<object>());
                    // The MAC is parsed before BuildQuery runs because BuildQuery copies these six
                    // bytes into the query's option payload.
                    macAddress = new byte[6];
                    try
                    {
                        int index = 0;
                        // Each colon-separated hex pair becomes one byte, so "00:10:7f:aa:bb:cc"
                        // gives 0x00, 0x10, 0x7F, 0xAA, 0xBB, 0xCC. A non-hex part, a null string
                        // or a seventh part throws, while fewer than six parts leaves the
                        // remaining bytes zero.
                        foreach (string part in mac.Split(':'))
                        {
                            macAddress[index++] = System.Convert.ToByte(part, 16);
                        }
                    }
                    catch
                    {
                        // Any parse failure overwrites all six bytes with fixed values, including
                        // bytes an earlier part had already filled, so the query is always built
                        // with a full six-byte payload.
                        macAddress[0] = 0xDE;
                        macAddress[1] = 0xAD;
                        macAddress[2] = 0xBE;
                        macAddress[3] = 0xEF;
                        macAddress[4] = 0xCA;
                        macAddress[5] = 0xFE;
                    }

                    List<string> services = new List<string>();
                    services.Add("_nanoleafapi._tcp.local");
                    // The byte array is computed once here. The timer and manual sends reuse it
                    // unchanged for the life of the process.
                    request = BuildQuery(services.ToArray()).GetBytes();

                    Log("Initialise", "Initialising...", Array.Empty<object>());

                    try
                    {
                        // Binds to the standard mDNS group and port on the LAN adapter with a
                        // 4096-byte buffer. Any failure is rethrown as a SocketException that
                        // carries the original message.
                        udpServer = new UDPServer("224.0.0.251", 5353, 4096, EthernetAdapterType.EthernetLANAdapter);
                        udpServer.EnableUDPServer();
                    }
                    catch (Exception ex)
                    {
                        throw new SocketException("Unable to create Nanoleaf MDNS Listener - " + ex.Message);
                    }

                    // A pending result is normal for an asynchronous receive, so only other codes
                    // abort startup. OnDataReceived rearms this receive after every datagram to
                    // keep the loop going.
                    SocketErrorCodes result = udpServer.ReceiveDataAsync(new UDPServerReceiveCallback(OnDataReceived));
                    if (result != SocketErrorCodes.SOCKET_OK && result != SocketErrorCodes.SOCKET_OPERATION_PENDING)
                    {
                        // Releases the socket and its port, so a later call can bind them again.
                        udpServer.DisableUDPServer();
                        throw new SocketException("Unable to continue with Nanoleaf MDNS Listener - " + result.ToString());
                    }

                    Log("Initialise", "Asynchronous socket receive is ready - starting Bonjour polling", Array.Empty<object>());
                    // The first query goes out 5 s after start and then every 120 s. The callback
                    // takes the same lock as Start, so it cannot send before Start has released
                    // it.
                    pollTimer = new CTimer(OnPollTimer, null, 5000, 120000);
                    initialised = true;
                }

                return;
            }
            catch (Exception ex)
            {
                // Every failure, including the SocketExceptions above, reaches the caller as an
                // ApplicationException that holds only the inner message. The finally block still
                // releases the lock.
                throw new ApplicationException($"CriticalSection early termination - {ex.Message}");
            }
            finally
            {
                syncLock.Leave();
            }
        }

        /// <summary>
        /// Asks for one Bonjour refresh.
        /// </summary>
        public static void SendBonjourRequest()
        {
            try
            {
                syncLock.Enter();
                // Sends under the same lock as the timer, so the two never write to the socket at
                // once. Before Start has run, udpServer and request are null, and the resulting
                // exception comes back wrapped in an ApplicationException.
                udpServer.SendData(request, request.Length, "224.0.0.251", 5353);
                return;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Nanoleaf Manual Bonjour Request: CriticalSection early termination - {ex.Message}");
            }
            finally
            {
                syncLock.Leave();
            }
        }

        /// <summary>
        /// Event raised every two minutes - it resends the Bonjour request.
        /// </summary>
        /// <param name="state">Nulled.</param>
        private static void OnPollTimer(object state)
        {
            try
            {
                syncLock.Enter();
                // Repeats the manual send on each tick. The state argument is always null because
                // Start passes null to the timer.
                udpServer.SendData(request, request.Length, "224.0.0.251", 5353);
                return;
            }
            catch (Exception ex)
            {
                throw new ApplicationException($"Nanoleaf MdnsSender: CriticalSection early termination - {ex.Message}");
            }
            finally
            {
                syncLock.Leave();
            }
        }

        /// <summary>
        /// Handles incoming MDNS data.
        /// </summary>
        /// <param name="server">Server that received data.</param>
        /// <param name="length">Size received.</param>
        private static void OnDataReceived(UDPServer server, int length)
        {
            try
            {
                // A zero-length callback is only logged, and the receive below is still rearmed.
                if (length > 0)
                {
                    DnsPacket packet = new DnsPacket();
                    // Receives the shared incoming buffer and the byte count. When it returns
                    // false, the datagram is dropped and the sender's address is logged.
                    if (packet.Parse(server.IncomingDataBuffer, (ushort)length))
                    {
                        List<string> names = packet.GetInstanceNames("_nanoleafapi._tcp.local");
                        // Only names[0] is used, so at most one DiscoveredService is raised per
                        // datagram. A null or empty list, or a false result from HasService, raises
                        // nothing.
                        if (names != null && names.Count > 0 && packet.HasService(names[0]))
                        {
                            DiscoveredService service = new DiscoveredService(names[0]);
                            service.SetAddress(packet.GetServiceAddress(names[0]));
                            // When the packet yields no address for the name, the datagram's
                            // sender address is parsed from its text form and used instead.
                            if (service.GetAddress() == null)
                            {
                                service.SetAddress(IPAddress.Parse(server.IPAddressLastMessageReceivedFrom));
                            }

                            service.SetPort(packet.GetServicePort(names[0]));
                            service.SetTextRecords(packet.GetTextRecords(names[0]));

                            // Try and trap subscriber exceptions
                            try
                            {
                                // The sender is null because the class is static. A throwing
                                // subscriber is caught so it cannot stop the rearm below, but
                                // handlers later in the invocation list are skipped for that
                                // datagram.
                                discoveryHandler?.Invoke(null, service);
                            }
                            catch (Exception ex)
                            {
                                MdnsServer.Log("OnMdnsDataReceived", "Something went wrong in the subscriber! " + ex.Message, Array.Empty<object>());
                            }
                        }
                    }
                    else
                    {
                        MdnsServer.Log("OnMdnsDataReceived", "'{0}' packet decode failed", new object[] { server.IPAddressLastMessageReceivedFrom });
                    }
                }
                else
                {
                    MdnsServer.Log("OnMdnsDataReceived", "Zero byte callback - this isn't good", Array.Empty<object>());
                }
            }
            catch (Exception ex)
            {
                // Any other exception raised while handling the datagram goes to the trace
                // delegate rather than the error delegate, and the loop continues.
                MdnsServer.Trace("OnMdnsDataReceived", "The MDNS listener received a bad packet from '{0}'! '{1}'", new object[] { server.IPAddressLastMessageReceivedFrom, ex.Message });
            }

            // The rearm sits outside every try block, so each callback, good or bad, asks for the
            // next datagram.
            udpServer.ReceiveDataAsync(new UDPServerReceiveCallback(MdnsServer.OnDataReceived));
        }

        /// <summary>
        /// Prepares and returns the manual MDNS message for network transmission.
        /// </summary>
        /// <param name="names">Service names to ask for.</param>
        /// <returns>MDNS message.</returns>
        internal static DnsPacket BuildQuery(string[] names)
        {
            DnsPacket packet = new DnsPacket();

            // Queries
            foreach (string name in names)
            {
                // Adds one entry per service name, in array order.
                packet.Questions.Add(new DnsRecord(DnsPacket.EncodeName(name)));
            }

            // Options
            OptRecord options = new OptRecord(null);
            // The payload is eight bytes: two fixed leading bytes followed by the six MAC bytes
            // that Start parsed. If macAddress is still null, Array.Copy throws.
            byte[] data = new byte[8];
            data[0] = 0x00;
            data[1] = 0x7C;
            System.Array.Copy(MdnsServer.macAddress, 0, data, 2, 6);
            // The payload is wrapped as option code 4 inside an OptRecord built with a null name.
            options.Options.Add(new EdnsOption(4, data));
            packet.AdditionalRecords.Add(options);

            return packet;
        }

        /// <summary>
        /// Wraps a single string so it can travel through an EventArgs-based handler. The value
        /// stays null until SetMessage is called.
        /// </summary>
        internal sealed class MessageEventArgs : EventArgs
        {
            /// <summary>
            /// Text data that failed to get parsed.
            /// </summary>
            private string message;

            /// <summary>
            /// Gets the text data that failed to get parsed.
            /// </summary>
            /// <returns>Text data that failed to get parsed.</returns>
            public string GetMessage() => this.message;

            /// <summary>
            /// Sets the text data that failed to get parsed.
            /// </summary>
            /// <param name="message">Text data that failed to get parsed.</param>
            public void SetMessage(string message) => this.message = message;
        }
    }
}
