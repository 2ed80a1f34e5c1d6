namespace Zenvatix.SimplSharp.Nanoleaf.LocalApiResponses
{
    /// <summary>
    /// One event of a panel's event stream.
    /// </summary>
    internal abstract class EventstreamEvent
    {
    }
}
