/*
 * Holds a DNS PTR record whose owner and target names are raw bytes.
 */
namespace midaLio
{
	internal sealed class PtrRecord : DnsRecord
	{
		public byte[] Target;

		public PtrRecord(byte[] name, byte[] target)
			: base(name)
		{
			RecordType = DnsRecordType.RR_PTR;
			Target = target;
		}
	}
}
