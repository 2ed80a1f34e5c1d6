/*
 * Holds what every DNS resource record has: a name in wire format, a type, a class and a time to
 * live. A plain record is a question: a PTR question of class IN, as a query asks for a service.
 */
namespace midaLio
{
    /// <summary>
    /// MDNS Resource Record.
    /// </summary>
    internal class DnsRecord
    {
        /// <summary>
        /// Name in wire format; null is the root name.
        /// </summary>
        public byte[] Name;

        /// <summary>
        /// Record type.
        /// </summary>
        public DnsRecordType RecordType;

        /// <summary>
        /// Record class; its top bit is mDNS's cache-flush or unicast-response flag.
        /// </summary>
        public ushort RecordClass;

        /// <summary>
        /// Time to live in seconds.
        /// </summary>
        public uint Ttl;

        /// <summary>
        /// Initializes a new instance of the <see cref="DnsRecord"/> class.
        /// </summary>
        /// <param name="name">Name of resource record.</param>
        public DnsRecord(byte[] name)
        {
            this.Name = name;
            this.RecordType = DnsRecordType.RR_PTR;
            this.RecordClass = 1;
        }
    }
}
