/*
 * Names the HTTP methods that LocalTransport sends.
 */
namespace midaLio
{
    internal enum HttpMethod : int {
        Get,
        Post,
        Put
    }
}
