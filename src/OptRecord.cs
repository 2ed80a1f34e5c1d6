/*
 * EDNS OPT pseudo-record that carries a list of options with fixed class and TTL values.
 */
using System.Collections.Generic;

namespace midaLio
{
	internal sealed class OptRecord : DnsRecord
	{
		public List<EdnsOption> Options = new List<EdnsOption>();

		public OptRecord(byte[] name)
			: base(name)
		{
			// Discards whatever name reached the base constructor.
			base.Name = null;
			RecordType = DnsRecordType.RR_OPT;
			RecordClass = 1440;
			Ttl = 4500u;
		}
	}
}
