/*
 * Runs test scenarios in fresh processes, serves fake HTTP and builds mDNS datagrams for the
 * tests. Isolated.Run starts dotnet on the test assembly with a type and method name, which
 * Isolated.Main uses to invoke that static method, turning its exception into a non-zero exit that
 * fails the calling test. FakeHttp answers each request through a supplied function and queues it
 * as a text line for Next, except that an /events request keeps its response open so Push can
 * write to it. Feedback waits on queued feedback values and builds compressed mDNS answers that
 * SendMdns delivers to the loopback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

// The licence manager and the mDNS listener are one a program, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvatix.SimplSharp.Nanoleaf.Tests
{
    /// <summary>
    /// Runs a static test method in a process of its own, as a newly started program: the licence
    /// manager and the mDNS listener are one a program.
    /// </summary>
    internal static class Isolated
    {
        public static void Run(Action scenario)
        {
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill up and stall the child.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Isolated).Assembly.Location);
            start.ArgumentList.Add(scenario.Method.DeclaringType.FullName);
            start.ArgumentList.Add(scenario.Method.Name);
            using Process child = Process.Start(start);
            Task<string> errors = child.StandardError.ReadToEndAsync();
            string output = child.StandardOutput.ReadToEnd();
            // The failure message carries the child's output, where Main prints the scenario's
            // exception.
            Assert.True(child.WaitForExit(60000), "the scenario did not end");
            Assert.True(child.ExitCode == 0, output + errors.Result);
        }

        public static int Main(string[] args)
        {
            try
            {
                // Only static non-public methods are found, so a scenario must be a private or
                // internal static method; reflection wraps anything the scenario throws in
                // TargetInvocationException.
                Type.GetType(args[0]).GetMethod(args[1], BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                return 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(ex.InnerException);
                return 1;
            }
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that records each request as "METHOD path body" and keeps
    /// event streams open for Push.
    /// </summary>
    internal sealed class FakeHttp : IDisposable
    {
        /// <summary>
        /// A request line is added only after its response has been sent or its event stream
        /// opened, so a request taken by Next has already been answered.
        /// </summary>
        public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
        /// <summary>
        /// Holds the header of the latest request only; each request overwrites it, with null when
        /// the header is absent.
        /// </summary>
        public string Authorization;
        public readonly int Port;
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<string, (int Status, string Body)> answer;
        private Stream events;

        public FakeHttp(Func<string, (int Status, string Body)> answer = null, int port = 0)
        {
            this.answer = answer ?? (request => (204, null));
            // With port 0 a free port is found by probing before the listener starts.
            this.Port = port != 0 ? port : FreePort();
            this.listener.Prefixes.Add($"http://127.0.0.1:{this.Port}/");
            this.listener.Start();
            Task.Run(this.Serve);
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free port, which is read back before the
            // probe releases it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string Next()
        {
            Assert.True(this.Requests.TryTake(out string request, 5000), "no request arrived");
            return request;
        }

        public void Push(string text)
        {
            // Waits up to 5 seconds for a client to open an event stream; only the latest opened
            // stream is kept.
            SpinWait.SpinUntil(() => this.events != null, 5000);
            this.events.Write(Encoding.UTF8.GetBytes(text));
            this.events.Flush();
        }

        public void EndEvents() => this.events.Close();

        public void Dispose() => this.listener.Close();

        /// <summary>
        /// Requests are handled one at a time on this loop; an event stream's response is left open
        /// rather than closed, so the loop moves on to the next request.
        /// </summary>
        private void Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }

                // Example: a POST to /api/v2/partner/token with body {"a":1} gives "POST
                // /api/v2/partner/token {"a":1}", while a GET without body gives "GET /path"
                // because TrimEnd drops the trailing space.
                string line = $"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {new StreamReader(context.Request.InputStream).ReadToEnd()}".TrimEnd();
                this.Authorization = context.Request.Headers["Authorization"];
                // Any path ending in /events, whatever its prefix or token, is taken as the event
                // stream.
                if (context.Request.Url.AbsolutePath.EndsWith("/events"))
                {
                    // The listener sends the headers with the first bytes, so an empty line opens the stream.
                    context.Response.SendChunked = true;
                    this.events = context.Response.OutputStream;
                    this.Push("\n");
                }
                else
                {
                    (int status, string body) = this.answer(line);
                    context.Response.StatusCode = status;
                    // A null body is written as empty, and no content type is set.
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body ?? string.Empty));
                    context.Response.Close();
                }

                this.Requests.Add(line);
            }
        }
    }

    internal static class Feedback
    {
        public static string Take(this BlockingCollection<string> feedback)
        {
            Assert.True(feedback.TryTake(out string value, 5000), "no feedback arrived");
            return value;
        }

        /// <summary>
        /// An mDNS answer for an instance of _nanoleafapi._tcp.local, its names compressed: PTR, SRV
        /// with the port, TXT, and an A record where an address is given.
        /// </summary>
        public static byte[] MdnsAnswer(string instance, int port, byte[] address)
        {
            // The 12-byte header: id 0, flags 0x8400, no questions, one answer (the PTR) and two
            // additional records, or three when an A record follows.
            var bytes = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, (byte)(address == null ? 2 : 3) };
            // Writes each label as a length byte and its ASCII bytes with no terminating zero;
            // callers end the name with a zero or a pointer.
            void Labels(params string[] labels) => labels.ToList().ForEach(label => bytes.AddRange(new[] { (byte)label.Length }.Concat(Encoding.ASCII.GetBytes(label))));
            // A compression pointer: the top two bits set, then the offset, so offset 12 gives the
            // bytes C0 0C.
            void Pointer(int at) => bytes.AddRange(new[] { (byte)(0xC0 | (at >> 8)), (byte)at });
            // Writes type, class bytes 0x80 0x01, TTL 120 and a two-byte length whose low byte is
            // patched after the data; the high byte stays 0, so the data must stay under 256 bytes
            // and the type under 256.
            void Record(int type, Action data)
            {
                bytes.AddRange(new byte[] { 0, (byte)type, 0x80, 1, 0, 0, 0, 120, 0, 0 });
                int start = bytes.Count;
                data();
                bytes[start - 1] = (byte)(bytes.Count - start);
            }

            // The service name starts at offset 12, right after the header, which is why the PTR
            // data ends its instance name with Pointer(12).
            Labels("_nanoleafapi", "_tcp", "local");
            bytes.Add(0);
            // Offsets are taken as names are written so later owners can point back; the PTR data
            // sets instanceAt before the SRV and TXT owners use it.
            int instanceAt = 0, hostAt = 0;
            Record(12, () =>
            {
                instanceAt = bytes.Count;
                Labels(instance);
                Pointer(12);
            });
            Pointer(instanceAt);
            Record(33, () =>
            {
                // Priority and weight are zero, then the port big-endian: port 16021 gives 0x3E
                // 0x95.
                bytes.AddRange(new byte[] { 0, 0, 0, 0, (byte)(port >> 8), (byte)port });
                hostAt = bytes.Count;
                Labels("panel");
                // Offset 30 is the local label: 12 header bytes, 13 for _nanoleafapi and 5 for
                // _tcp, so the host name reads panel.local.
                Pointer(30);
            });
            Pointer(instanceAt);
            // TXT strings use the same length-prefixed encoding as labels, without a terminating
            // zero.
            Record(16, () => Labels("id=AA:BB", "md=NL29"));
            if (address != null)
            {
                // The A record's owner points back to panel.local inside the SRV data.
                Pointer(hostAt);
                Record(1, () => bytes.AddRange(address));
            }

            return bytes.ToArray();
        }

        public static void SendMdns(byte[] datagram)
        {
            using var client = new UdpClient();
            client.Send(datagram, datagram.Length, "127.0.0.1", 5353);
        }
    }
}
