/*
 * Builds a text resource record. The constructor fixes the record type and two inherited numeric
 * values and starts with an empty key-to-value map, and SetEntry then fills that map.
 */
using System.Collections.Generic;

namespace midaLio
{
    /// <summary>
    /// MDNS Resource Record: Text.
    /// </summary>
    internal sealed class TxtRecord : DnsRecord
    {
        /// <summary>
        /// Text entries.
        /// </summary>
        public Dictionary<string, string> entries;

        /// <summary>
        /// Initializes a new instance of the <see cref="TxtRecord"/> class.
        /// </summary>
        /// <param name="name">Name of resource record.</param>
        public TxtRecord(byte[] name) : base(name)
        {
            this.RecordType = DnsRecordType.RR_TXT;
            this.RecordClass = 0x8001;
            this.Ttl = 4500;
            // SetEntry writes through the indexer, so setting the same key twice replaces the
            // earlier value instead of throwing.
            this.entries = new Dictionary<string, string>();
        }

        /// <summary>
        /// Adds a Text entry.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        public void SetEntry(string key, string value) => this.entries[key] = value;
    }
}
