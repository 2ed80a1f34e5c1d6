/*
 * Holds an IPv4 address record whose raw address bytes can be packed into one big-endian unsigned
 * integer.
 */
namespace midaLio
{
	internal sealed class ARecord : DnsRecord
	{
		public byte[] Address;

		public ARecord(byte[] name, byte[] data)
			: base(name)
		{
			RecordType = DnsRecordType.RR_A;
			RecordClass = 32769;
			// Keeps a reference to the caller's array, not a copy, so later changes to that array
			// show up here.
			Address = data;
		}

		public uint AddressValue()
		{
			// Needs at least four bytes, and Address[0] becomes the high byte: bytes 192,168,1,10
			// give 0xC0A8010A.
			return (uint)((Address[0] << 24) | (Address[1] << 16) | (Address[2] << 8)) | Address[3];
		}
	}
}
