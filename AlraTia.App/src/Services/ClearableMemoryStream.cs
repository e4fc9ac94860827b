/*
 * A MemoryStream that zeroes its entire underlying buffer on dispose, before the memory is
 * released.
 */
using System.IO;
using System.Security.Cryptography;

namespace AlraTia.App.Services;

internal sealed class ClearableMemoryStream : MemoryStream
{
    protected override void Dispose(bool disposing)
    {
        if (disposing && TryGetBuffer(out ArraySegment<byte> buffer) && buffer.Array is not null)
            CryptographicOperations.ZeroMemory(buffer.Array);
        base.Dispose(disposing);
    }
}
