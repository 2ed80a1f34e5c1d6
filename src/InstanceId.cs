namespace midaLio
{
    /// <summary>
    /// The instance id JSON sub-element of a device; nothing reads its members.
    /// </summary>
    internal sealed class InstanceId
    {
    }
}
