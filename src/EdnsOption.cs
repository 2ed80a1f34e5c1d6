/*
 * Holds one option as a numeric code plus raw bytes. BuildQuery creates one with code 4 and an
 * eight-byte payload and adds it to an OptRecord's list.
 */
namespace midaLio
{
    /// <summary>
    /// MDNS options.
    /// </summary>
    internal sealed class EdnsOption
    {
        /// <summary>
        /// Option Code.
        /// </summary>
        public ushort Code;

        /// <summary>
        /// Option Data (raw).
        /// </summary>
        public byte[] Data;

        /// <summary>
        /// Initialises a new instance of the <see cref="EdnsOption"/> class.
        /// </summary>
        /// <param name="code">Option Code.</param>
        /// <param name="data">Option Data (raw).</param>
        public EdnsOption(ushort code, byte[] data)
        {
            this.Code = code;
            // The array is stored by reference, so later writes to the caller's buffer show up in
            // Data.
            this.Data = data;
        }
    }
}
