// Stand-in for AlexPilotti.FTPS.Client.FTPStream of the AlexPilotti FTPS client library, which
// NuGet does not serve: the downloaded file, read from memory.
using System.IO;

namespace AlexPilotti.FTPS.Client {
    public class FTPStream : MemoryStream {
    }
}
