using System;

namespace Renmenia.Globals
{
    // Opens the LAN relay; LanProxyService.CreateRelay unless a caller supplies another.
    internal delegate LanTcpRelay LanRelayFactory(LanNetwork network, int port, LanCoreInbounds core, Action failed, Action<int> countedBytes);
}
