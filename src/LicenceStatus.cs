using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace midaLio
{
    /// <summary>
    /// Lists licence check outcomes: zero means valid, and each other value names one failure
    /// cause.
    /// </summary>
    internal enum LicenceStatus : int {
        Valid = 0,
        LicenceInvalid = 1,
        BadApiKey = 2,
        InvalidProduct = 3,
        LicenceExpired = 4,
        LicenceRevoked = 5,
        NoContact = 6,
        EvaluationLicence = 7
    }
}
