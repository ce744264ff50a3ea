// Stand-in for the game's ZRoutedRpc class; routed RPCs are delivered locally (one player who is also the server).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// InvokeRoutedRPC numbers the call, packs its parameters, serializes the message and feeds it
/// straight to RPC_RoutedRPC as if it came from the network. A message for this peer or for
/// everybody is handled here: by the registered global method when no ZDO is targeted, else by the
/// view of the target ZDO.
/// </summary>
public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO.UserID); pkg.Write(m_targetZDO.ID); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }
        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = new ZDOID(pkg.ReadLong(), pkg.ReadUInt()); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    public static long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public readonly bool m_server;
    long m_id, m_rpcMsgID = 1;

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }
    public void SetUID(long uid) => m_id = uid;
    /// <summary>
    /// Returns this instance's own UID from SetUID even when m_server is false, where the game
    /// gives the server peer's ID.
    /// </summary>
    public long GetServerPeerID() => m_id;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_msgID = m_id + m_rpcMsgID++, m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode() };
        data.m_parameters.WriteParameters(parameters);
        data.m_parameters.SetPos(0);
        var pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        RPC_RoutedRPC(null, pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (data.m_targetPeerID != m_id && m_server) RouteRPC(data);
    }

    // No other peers are connected: nothing leaves this process.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData rpcData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        var zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        var view = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }
}
