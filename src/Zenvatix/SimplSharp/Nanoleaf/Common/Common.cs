/*
 * Declares the callback signatures shared between the transport and its owner, covering value
 * changes, scenes, transitions and logging.
 */
using Crestron.SimplSharp;

namespace Zenvatix.SimplSharp.Nanoleaf.Common
{
    public delegate void NanoleafDelegate();
    public delegate void NanoleafUShortDelegate(ushort value);
    public delegate void NanoleafBoolDelegate(bool value);
    public delegate void NanoleafIntDelegate(int value);
    public delegate void NanoleafLongDelegate(long value);
    public delegate bool NanoleafBoolReturnDelegate();
    public delegate void NanoleafDoubleDelegate(double value);
    public delegate void NanoleafStringDelegate(string value);
    public delegate void NanoleafStringArrayDelegate(string[] value);
    public delegate void NanoleafSceneDelegate(ushort idx, SimplSharpString scene);
    public delegate void NanoleafSimplSharpStringDelegate(SimplSharpString value);
    /// <summary>
    /// fmt uses string.Format placeholders such as "{0} - {1}" with args to match; module and
    /// methodId name the source.
    /// </summary>
    public delegate void NanoleafLogDelegate(string module, string methodId, string fmt, params object[] args);
    /// <summary>
    /// A null duration means no transition time was given.
    /// </summary>
    public delegate void NanoleafTransitionedLevelDelegate(double level, long? durationSecs);
}
