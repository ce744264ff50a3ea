// Stand-in for the CyriBex.Core routed sender check (RoutedSender, RoutedSenderRules): the peer a routed packet arrived from, and whether its claimed sender is that peer.
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class RoutedSender
    {
        // The peer whose connection carried the packet; 0 when it came from this process or no peer owns the connection.
        public static long ArrivalPeer(ZRoutedRpc routed, ZRpc rpc)
        {
            if (rpc == null) return 0L;
            List<ZNetPeer> peers = ZNet.instance == null ? null : ZNet.instance.m_peers;
            if (peers != null)
                foreach (ZNetPeer peer in peers)
                    if (peer != null && peer.m_rpc == rpc) return peer.m_uid;
            return rpc.m_peer == null ? 0L : rpc.m_peer.m_uid;
        }
    }

    public static class RoutedSenderRules
    {
        // A packet is authentic when the check is off, when no arrival peer can be named, or when the claimed sender is that peer.
        public static bool Authentic(bool enforce, long claimed, long arrival) => !enforce || arrival == 0L || claimed == arrival;
    }
}
