/*
 * Reads and writes DNS messages (RFC 1035) as multicast DNS uses them (RFC 6762). GetBytes writes a
 * query: the header, the questions and the records, where only OPT records carry data, since the
 * module sends nothing else. Parse reads a received datagram, following compressed names, and keeps
 * its A, AAAA, PTR, SRV and TXT records; other types are skipped. The lookups then join the PTR
 * record of a service to the SRV, TXT and A records of the instance that it names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;

namespace midaLio
{
    /// <summary>
    /// MDNS Message.
    /// </summary>
    internal sealed class DnsPacket
    {
        /// <summary>
        /// Questions.
        /// </summary>
        public List<DnsRecord> Questions = new List<DnsRecord>();

        /// <summary>
        /// Answer records.
        /// </summary>
        public List<DnsRecord> Answers = new List<DnsRecord>();

        /// <summary>
        /// Authority records.
        /// </summary>
        public List<DnsRecord> Authorities = new List<DnsRecord>();

        /// <summary>
        /// Additional records.
        /// </summary>
        public List<DnsRecord> AdditionalRecords = new List<DnsRecord>();

        /// <summary>
        /// Datagram being read.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Number of bytes of the datagram.
        /// </summary>
        private int length;

        /// <summary>
        /// Position of the next byte to read.
        /// </summary>
        private int offset;

        /// <summary>
        /// Turns a dotted name into wire-format labels.
        /// </summary>
        /// <param name="name">Dotted name, such as "_nanoleafapi._tcp.local".</param>
        /// <returns>Each label after its length, then a zero byte.</returns>
        public static byte[] EncodeName(string name)
        {
            List<byte> bytes = new List<byte>();
            foreach (string label in name.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                byte[] text = Encoding.UTF8.GetBytes(label);
                bytes.Add((byte)text.Length);
                bytes.AddRange(text);
            }

            bytes.Add(0);
            return bytes.ToArray();
        }

        /// <summary>
        /// Returns the message in wire format.
        /// </summary>
        /// <returns>Message bytes.</returns>
        public byte[] GetBytes()
        {
            // Id zero and no flags: a standard query, as mDNS sends it.
            List<byte> bytes = new List<byte>();
            WriteUShort(bytes, 0);
            WriteUShort(bytes, 0);
            WriteUShort(bytes, this.Questions.Count);
            WriteUShort(bytes, this.Answers.Count);
            WriteUShort(bytes, this.Authorities.Count);
            WriteUShort(bytes, this.AdditionalRecords.Count);
            foreach (DnsRecord question in this.Questions)
            {
                bytes.AddRange(question.Name ?? new byte[1]);
                WriteUShort(bytes, (int)question.RecordType);
                WriteUShort(bytes, question.RecordClass);
            }

            foreach (DnsRecord record in this.Records())
            {
                bytes.AddRange(record.Name ?? new byte[1]);
                WriteUShort(bytes, (int)record.RecordType);
                WriteUShort(bytes, record.RecordClass);
                WriteUShort(bytes, (int)(record.Ttl >> 16));
                WriteUShort(bytes, (int)(record.Ttl & 0xFFFF));
                List<byte> recordData = new List<byte>();
                if (record is OptRecord options)
                {
                    foreach (EdnsOption option in options.Options)
                    {
                        WriteUShort(recordData, option.Code);
                        WriteUShort(recordData, option.Data.Length);
                        recordData.AddRange(option.Data);
                    }
                }

                WriteUShort(bytes, recordData.Count);
                bytes.AddRange(recordData);
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Reads a received datagram.
        /// </summary>
        /// <param name="buffer">Buffer that holds the datagram.</param>
        /// <param name="length">Size of the datagram.</param>
        /// <returns>False when the datagram is malformed or cut short.</returns>
        public bool Parse(byte[] buffer, ushort length)
        {
            this.data = buffer;
            this.length = Math.Min(length, buffer.Length);
            this.offset = 4;
            try
            {
                int questions = this.ReadUShort();
                int answers = this.ReadUShort();
                int authorities = this.ReadUShort();
                int additional = this.ReadUShort();
                for (int i = 0; i < questions; i++)
                {
                    DnsRecord question = new DnsRecord(this.ReadName());
                    question.RecordType = (DnsRecordType)this.ReadUShort();
                    question.RecordClass = this.ReadUShort();
                    this.Questions.Add(question);
                }

                this.ReadRecords(answers, this.Answers);
                this.ReadRecords(authorities, this.Authorities);
                this.ReadRecords(additional, this.AdditionalRecords);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the instance names that the PTR records give for a service.
        /// </summary>
        /// <param name="service">Service name, such as "_nanoleafapi._tcp.local".</param>
        /// <returns>Instance names.</returns>
        public List<string> GetInstanceNames(string service)
        {
            return this.Records().OfType<PtrRecord>().Where(r => SameName(r.Name, service)).Select(r => NameText(r.Target)).ToList();
        }

        /// <summary>
        /// Asks whether the message holds the SRV record of an instance.
        /// </summary>
        /// <param name="name">Instance name.</param>
        /// <returns>Indicator.</returns>
        public bool HasService(string name) => this.GetService(name) != null;

        /// <summary>
        /// Returns the port of an instance's SRV record.
        /// </summary>
        /// <param name="name">Instance name.</param>
        /// <returns>Port.</returns>
        public ushort GetServicePort(string name) => this.GetService(name).Port;

        /// <summary>
        /// Returns the address that an A record gives for the target of an instance's SRV record.
        /// </summary>
        /// <param name="name">Instance name.</param>
        /// <returns>Address, or null where no A record gives it.</returns>
        public IPAddress GetServiceAddress(string name)
        {
            string target = NameText(this.GetService(name).Target);
            ARecord address = this.Records().OfType<ARecord>().FirstOrDefault(r => SameName(r.Name, target));
            return address == null ? null : new IPAddress(address.Address);
        }

        /// <summary>
        /// Returns the TXT entries of an instance.
        /// </summary>
        /// <param name="name">Instance name.</param>
        /// <returns>Entries by key, empty where there is no TXT record.</returns>
        public Dictionary<string, string> GetTextRecords(string name)
        {
            return this.Records().OfType<TxtRecord>().FirstOrDefault(r => SameName(r.Name, name))?.entries ?? new Dictionary<string, string>();
        }

        private static void WriteUShort(List<byte> bytes, int value)
        {
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)value);
        }

        /// <summary>
        /// Turns a wire-format name into its dotted form; names compare case-insensitively.
        /// </summary>
        private static string NameText(byte[] name)
        {
            List<string> labels = new List<string>();
            for (int i = 0; name != null && i < name.Length && name[i] != 0; i += name[i] + 1)
            {
                labels.Add(Encoding.UTF8.GetString(name, i + 1, name[i]));
            }

            return string.Join(".", labels);
        }

        private static bool SameName(byte[] name, string text)
        {
            return string.Equals(NameText(name), text, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<DnsRecord> Records()
        {
            return this.Answers.Concat(this.Authorities).Concat(this.AdditionalRecords);
        }

        private SrvRecord GetService(string name)
        {
            return this.Records().OfType<SrvRecord>().FirstOrDefault(r => SameName(r.Name, name));
        }

        private void ReadRecords(int count, List<DnsRecord> records)
        {
            for (int i = 0; i < count; i++)
            {
                byte[] name = this.ReadName();
                DnsRecordType type = (DnsRecordType)this.ReadUShort();
                ushort recordClass = this.ReadUShort();
                uint ttl = ((uint)this.ReadUShort() << 16) | this.ReadUShort();
                int size = this.ReadUShort();
                int end = this.offset + size;
                DnsRecord record = null;
                switch (type)
                {
                    case DnsRecordType.RR_A:
                        record = new ARecord(name, this.ReadBytes(4));
                        break;
                    case DnsRecordType.RR_AAAA:
                        record = new AaaaRecord(name, this.ReadBytes(16));
                        break;
                    case DnsRecordType.RR_PTR:
                        record = new PtrRecord(name, this.ReadName());
                        break;
                    case DnsRecordType.RR_SRV:
                        // Priority and weight come before the port, and the module uses neither.
                        this.ReadBytes(4);
                        record = new SrvRecord(name, this.ReadUShort(), this.ReadName());
                        break;
                    case DnsRecordType.RR_TXT:
                        // Each entry is one length-prefixed string, "key=value" or a bare key.
                        TxtRecord text = new TxtRecord(name);
                        while (this.offset < end)
                        {
                            string entry = Encoding.UTF8.GetString(this.ReadBytes(this.ReadBytes(1)[0]));
                            int equals = entry.IndexOf('=');
                            if (entry.Length > 0)
                            {
                                text.SetEntry(equals < 0 ? entry : entry.Substring(0, equals), equals < 0 ? string.Empty : entry.Substring(equals + 1));
                            }
                        }

                        record = text;
                        break;
                }

                if (this.offset > end || end > this.length)
                {
                    throw new FormatException("Record data overruns its length");
                }

                this.offset = end;
                if (record != null)
                {
                    record.RecordClass = recordClass;
                    record.Ttl = ttl;
                    records.Add(record);
                }
            }
        }

        /// <summary>
        /// Reads a name, following compression pointers, and returns it uncompressed.
        /// </summary>
        private byte[] ReadName()
        {
            List<byte> name = new List<byte>();
            int position = this.offset;
            bool jumped = false;
            while (true)
            {
                int size = this.ByteAt(position);
                if ((size & 0xC0) == 0xC0)
                {
                    // A pointer must point back, and the name's length limit ends any loop.
                    int target = ((size & 0x3F) << 8) | this.ByteAt(position + 1);
                    if (target >= position)
                    {
                        throw new FormatException("Name pointer does not point back");
                    }

                    if (!jumped)
                    {
                        this.offset = position + 2;
                    }

                    jumped = true;
                    position = target;
                }
                else if (size > 63 || name.Count + size > 254)
                {
                    throw new FormatException("Name label or length is too long");
                }
                else
                {
                    for (int i = 0; i <= size; i++)
                    {
                        name.Add(this.ByteAt(position + i));
                    }

                    position += size + 1;
                    if (size == 0)
                    {
                        if (!jumped)
                        {
                            this.offset = position;
                        }

                        return name.ToArray();
                    }
                }
            }
        }

        private byte ByteAt(int position)
        {
            if (position >= this.length)
            {
                throw new FormatException("The packet is cut short");
            }

            return this.data[position];
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = this.ByteAt(this.offset + i);
            }

            this.offset += count;
            return bytes;
        }

        private ushort ReadUShort()
        {
            byte[] bytes = this.ReadBytes(2);
            return (ushort)((bytes[0] << 8) | bytes[1]);
        }
    }
}
