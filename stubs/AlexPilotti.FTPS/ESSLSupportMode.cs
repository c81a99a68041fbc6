// Stand-in for AlexPilotti.FTPS.Common.ESSLSupportMode of the AlexPilotti FTPS client library,
// which NuGet does not serve: only the flags that Datafeed passes.
using System;

namespace AlexPilotti.FTPS.Common {
    [Flags]
    public enum ESSLSupportMode {
        ControlChannelRequired = 1,
        DataChannelRequested = 2
    }
}
