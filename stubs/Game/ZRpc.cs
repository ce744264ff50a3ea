// Stand-in for the game's ZRpc class, one peer's RPC channel (the host game is not here).
public class ZRpc
{
    public ZNetPeer m_peer;
    public ZRpc(ZNetPeer peer = null) { m_peer = peer; }
}
