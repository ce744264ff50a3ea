// Stand-in for the game's RoutedMethod family, RPC handlers keyed by method hash (the host game is not here).
using System;

public interface RoutedMethodBase
{
    void Invoke(long sender, ZPackage pkg);
}

public class RoutedMethod : RoutedMethodBase
{
    readonly Delegate m_action;
    public RoutedMethod(Delegate action) { m_action = action; }
    public void Invoke(long sender, ZPackage pkg)
    {
        var types = m_action.GetType().GetMethod("Invoke").GetParameters();
        var args = new object[types.Length];
        args[0] = sender;
        for (int i = 1; i < types.Length; i++) args[i] = pkg.ReadParameter(types[i].ParameterType);
        m_action.DynamicInvoke(args);
    }
}
