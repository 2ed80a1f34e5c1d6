/*
 * Holds one service found by network discovery: a full name split at its first dot into prefix and
 * suffix, plus a port, address and TXT records set afterwards. It derives from EventArgs so an
 * event can carry it. Two instances count as equal when port and address match, whatever their
 * names.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;

namespace midaLio
{
    internal sealed class DiscoveredService : EventArgs, IEquatable<DiscoveredService>
    {
        private string name;
        private string type;
        private ushort port;
        private IPAddress destination;
        private Dictionary<string, string> txtRecords;

        public DiscoveredService(string name)
        {
            this.SetFullName(name);
        }

        public string GetFullName()
        {
            // With an empty prefix no dot is added, so a name like ".x" is stored as prefix "" and
            // suffix "x" and comes back as "x".
            if (string.IsNullOrEmpty(this.GetPrefix()))
                return this.GetSuffix();
            else
                return this.GetPrefix() + "." + this.GetSuffix();
        }

        public void SetFullName(string name)
        {
            // Splits only at the first dot: "lamp._svc._tcp.local" gives prefix "lamp" and suffix
            // "_svc._tcp.local". A name with no dot becomes the suffix, with an empty prefix.
            int dot = name.IndexOf('.');
            if (dot >= 0)
            {
                this.SetPrefix(name.Substring(0, dot));
                this.SetSuffix(name.Substring(dot + 1));
            }
            else
            {
                this.SetPrefix(string.Empty);
                this.SetSuffix(name);
            }
        }

        public string GetPrefix()
        {
            return this.name;
        }

        private void SetPrefix(string name)
        {
            this.name = name;
        }

        public string GetSuffix()
        {
            return this.type;
        }

        private void SetSuffix(string type)
        {
            this.type = type;
        }

        public ushort GetPort()
        {
            return this.port;
        }

        public void SetPort(ushort port)
        {
            this.port = port;
        }

        public IPAddress GetAddress()
        {
            return this.destination;
        }

        public void SetAddress(IPAddress destination)
        {
            this.destination = destination;
        }

        public Dictionary<string, string> GetTextRecords()
        {
            return this.txtRecords;
        }

        public void SetTextRecords(Dictionary<string, string> txtRecords)
        {
            this.txtRecords = txtRecords;
        }

        /// <summary>
        /// Name and TXT records are ignored; only port and address decide equality.
        /// </summary>
        public bool Equals(DiscoveredService other)
        {
            return this.GetPort().Equals(other.GetPort()) && this.GetAddress().Equals(other.GetAddress());
        }
    }
}
