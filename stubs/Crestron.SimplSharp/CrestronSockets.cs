/*
 * Stand-in for the Crestron SDK (Crestron.SimplSharp.CrestronSockets), which only a Crestron
 * processor provides. UDPServer does real UDP with .NET's sockets. Its LAN is this machine's
 * loopback: it binds the given port on 127.0.0.1, and what is sent to the mDNS group 224.0.0.251
 * goes to 127.0.0.1 at that port.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_OPERATION_PENDING
    }

    public delegate void UDPServerReceiveCallback(UDPServer server, int length);

    public class SocketException : Exception
    {
        public SocketException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A UDP socket bound to one port on the loopback.
    /// </summary>
    public sealed class UDPServer
    {
        private const string MulticastGroup = "224.0.0.251";

        private readonly int port;

        private Socket socket;

        public UDPServer(string address, int port, int bufferSize, EthernetAdapterType adapter)
        {
            this.port = port;
            this.IncomingDataBuffer = new byte[bufferSize];
        }

        public byte[] IncomingDataBuffer { get; }

        public string IPAddressLastMessageReceivedFrom { get; private set; }

        public SocketErrorCodes EnableUDPServer()
        {
            this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            this.socket.Bind(new IPEndPoint(System.Net.IPAddress.Loopback, this.port));
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisableUDPServer()
        {
            this.socket.Close();
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>
        /// Waits for one datagram, copies it into IncomingDataBuffer, then calls back with its
        /// length; a failed receive calls back with zero.
        /// </summary>
        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveCallback callback)
        {
            EndPoint sender = new IPEndPoint(System.Net.IPAddress.Any, 0);
            this.socket.BeginReceiveFrom(this.IncomingDataBuffer, 0, this.IncomingDataBuffer.Length, SocketFlags.None, ref sender, result =>
            {
                int length = 0;
                try
                {
                    length = this.socket.EndReceiveFrom(result, ref sender);
                    this.IPAddressLastMessageReceivedFrom = ((IPEndPoint)sender).Address.ToString();
                }
                catch (System.Net.Sockets.SocketException)
                {
                }

                callback(this, length);
            }, null);
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] data, int length, string address, int port)
        {
            string target = address == MulticastGroup ? "127.0.0.1" : address;
            this.socket.SendTo(data, length, SocketFlags.None, new IPEndPoint(System.Net.IPAddress.Parse(target), port));
            return SocketErrorCodes.SOCKET_OK;
        }
    }
}
