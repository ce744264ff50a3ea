// Stand-in for the game's ZNetPeer class, a connected player (the host game is not here).
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public ZRpc m_rpc;
    public ZNetPeer(long uid, string name) { m_uid = uid; m_playerName = name; m_rpc = new ZRpc(this); }
    public bool IsReady() => true;
}
