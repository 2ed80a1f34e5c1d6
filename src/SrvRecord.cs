/*
 * Holds a DNS SRV record's owner name, port and target as raw bytes, with a fixed record class.
 */
namespace midaLio
{
	internal sealed class SrvRecord : DnsRecord
	{
		public ushort Port;

		public byte[] Target;

		public SrvRecord(byte[] name, ushort port, byte[] target)
			: base(name)
		{
			RecordType = DnsRecordType.RR_SRV;
			RecordClass = 32769;
			Port = port;
			Target = target;
		}
	}
}
