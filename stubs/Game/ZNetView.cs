// Stand-in for the game's ZNetView component, which ties a GameObject to its ZDO (the host game is not here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    internal ZDO m_zdo;
    readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        var scene = ZNetScene.instance;
        m_zdo = scene != null && scene.m_tempCurrentZDO != null ? scene.m_tempCurrentZDO
            : ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        if (scene == null || scene.m_tempCurrentZDO == null)
        {
            m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        scene?.AddInstance(m_zdo, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (!IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void SetPersistent(bool persistent) => m_zdo.Persistent = persistent;
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid() && IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, scale);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo == null ? 0L : m_zdo.GetOwner(), method, parameters);

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out var method)) method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }

    public void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);
    // The object goes with its ZDO, as the game's ZNetScene.Destroy does.
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }
}
