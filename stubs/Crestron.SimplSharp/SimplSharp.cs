/*
 * Stand-in for the Crestron SDK (Crestron.SimplSharp), which only a Crestron processor provides.
 * It holds the members that the module calls, doing their work with .NET's own classes: the log
 * goes to the console, work items to the thread pool, and the LAN adapter is this machine's first
 * network interface.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// A string handed between SIMPL+ and SIMPL#.
    /// </summary>
    public sealed class SimplSharpString
    {
    }

    /// <summary>
    /// The processor's error log: here, the console.
    /// </summary>
    public static class ErrorLog
    {
        public static void Notice(string message) => Console.WriteLine("Notice: " + message);

        public static void Warn(string message) => Console.WriteLine("Warning: " + message);

        public static void Error(string message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>
    /// Runs work on a pool thread.
    /// </summary>
    public static class CrestronInvoke
    {
        public static void BeginInvoke(WaitCallback callback) => ThreadPool.QueueUserWorkItem(callback);
    }

    /// <summary>
    /// A lock that one thread holds at a time.
    /// </summary>
    public sealed class CCriticalSection
    {
        private readonly object gate = new object();

        public void Enter() => Monitor.Enter(this.gate);

        public void Leave() => Monitor.Exit(this.gate);
    }

    /// <summary>
    /// A timer that calls back after dueTime milliseconds, then every repeatTime milliseconds.
    /// </summary>
    public sealed class CTimer
    {
        private readonly Timer timer;

        public CTimer(TimerCallback callback, object state, long dueTime, long repeatTime)
        {
            this.timer = new Timer(callback, state, dueTime, repeatTime);
        }
    }

    public enum EthernetAdapterType
    {
        EthernetLANAdapter
    }

    /// <summary>
    /// Reads the settings of this machine's network adapters.
    /// </summary>
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type) => 0;

        /// <summary>
        /// The MAC address, as "aa:bb:cc:dd:ee:ff", of the first interface that has one.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Select(adapter => adapter.GetPhysicalAddress().GetAddressBytes())
                .FirstOrDefault(bytes => bytes.Length == 6 && bytes.Any(b => b != 0)) ?? new byte[6];
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }

    /// <summary>
    /// An IP address, handed on to .NET's own.
    /// </summary>
    public sealed class IPAddress : System.Net.IPAddress
    {
        public IPAddress(byte[] address)
            : base(address)
        {
        }

        public static new IPAddress Parse(string address) => new IPAddress(System.Net.IPAddress.Parse(address).GetAddressBytes());
    }
}
