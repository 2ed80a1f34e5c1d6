namespace midaLio
{
    /// <summary>
    /// A user in the Nanoleaf cloud's reply; nothing reads its members.
    /// </summary>
    internal sealed class OAuthUser
    {
    }
}
