// Stand-in for the commercial Xceed Zip for .NET library: only the three types that
// TransferLibrary's fields name (TransferLibrary.ServerConnection.cs:86-88). No zip work is done there.
namespace Xceed.Zip
{
    /// <summary>
    /// Empty here, unlike Xceed Zip, whose ZipEvents raises progress events.
    /// </summary>
    public class ZipEvents
    {
    }

    public enum EncryptionMethod
    {
        WinZipAes
    }
}

namespace Xceed.Compression
{
    public enum CompressionMethod
    {
        Deflated
    }
}
