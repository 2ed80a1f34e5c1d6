/*
 * Builds a record whose byte array has one bit set for each listed record type. The constructor
 * first finds the largest type value, sizes the array to hold it, then sets the bit for each type.
 */
using System;

namespace midaLio
{
    /// <summary>
    /// MDNS Resource Record: Next Secure Requests.
    /// </summary>
    internal sealed class NsecRecord : DnsRecord
    {
        /// <summary>
        /// Types available.
        /// </summary>
        public byte[] typeBitmap;

        /// <summary>
        /// Initializes a new instance of the <see cref="NsecRecord"/> class.
        /// </summary>
        /// <param name="name">Name of resource record.</param>
        /// <param name="types">Types available.</param>
        public NsecRecord(byte[] name, DnsRecordType[] types) : base(name)
        {
            this.RecordType = DnsRecordType.RR_NSEC;
            this.RecordClass = 0x8001;
            byte highest = 0;
            if (types != null)
            {
                foreach (DnsRecordType type in types)
                {
                    // The cast keeps only the low eight bits of each type value, and both the
                    // sizing and the bit setting use that byte.
                    highest = Math.Max(highest, (byte)type);
                }
            }

            // The length comes from the largest value: a highest value of 33 gives 33 / 8 + 1 = 5
            // bytes. Null or empty types give a single zero byte.
            this.typeBitmap = new byte[(highest / 8) + 1];
            if (types != null)
            {
                foreach (DnsRecordType type in types)
                {
                    // Bits are numbered from the most significant end. Type 33 lands in byte 4
                    // with mask 1 << (7 - 1) = 0x40.
                    this.typeBitmap[(byte)type / 8] |= (byte)(1 << (7 - ((byte)type % 8)));
                }
            }
        }
    }
}
