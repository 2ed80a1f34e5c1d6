namespace midaLio
{
    /// <summary>
    /// The attributes JSON sub-element of a synced device; nothing reads its members.
    /// </summary>
    internal sealed class DeviceAttributes
    {
    }
}
