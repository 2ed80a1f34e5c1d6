/*
 * Names DNS resource record types by their standard numeric type codes.
 */
namespace midaLio
{
    internal enum DnsRecordType : int {
        RR_AAAA = 28,
        RR_ANY = 255,
        RR_NSEC = 47,
        RR_OPT = 41,
        RR_PTR = 12,
        RR_SRV = 33,
        RR_TXT = 16,
        RR_A = 1
    }
}
