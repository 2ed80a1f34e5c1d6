/*
 * Holds an IPv6 address record in its own 16-byte buffer, filled from the caller's bytes.
 */
using System;

namespace midaLio
{
	internal sealed class AaaaRecord : DnsRecord
	{
		public byte[] Address = new byte[16];

		public AaaaRecord(byte[] name, byte[] address)
			: base(name)
		{
			RecordType = DnsRecordType.RR_AAAA;
			RecordClass = 32769;
			// Shorter input leaves the trailing bytes zero, and bytes beyond the sixteenth are
			// dropped.
			Array.Copy(address, Address, Math.Min(address.Length, 16));
		}
	}
}
