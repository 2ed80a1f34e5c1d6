/*
 * Stand-in for the Crestron SDK (Crestron.SimplSharp.Cryptography), which only a Crestron
 * processor provides: MD5 handed on to .NET's own.
 */
namespace Crestron.SimplSharp.Cryptography
{
    public sealed class MD5
    {
        private readonly System.Security.Cryptography.MD5 hash = System.Security.Cryptography.MD5.Create();

        public static MD5 Create() => new MD5();

        public byte[] ComputeHash(byte[] buffer) => this.hash.ComputeHash(buffer);
    }
}
