// Stand-in for the game's ZRpc class, one peer's RPC channel (the host game is not here).
using System.Collections.Generic;

public class ZRpc
{
    public ZNetPeer m_peer;
    // No remote end is connected: calls are kept here instead of being sent.
    public readonly List<KeyValuePair<string, object[]>> m_sent = new List<KeyValuePair<string, object[]>>();
    public ZRpc(ZNetPeer peer = null) { m_peer = peer; }
    public void Invoke(string method, params object[] parameters) => m_sent.Add(new KeyValuePair<string, object[]>(method, parameters));
}
