// Stand-in for the game's ZDOExtraData class, the value tables of all ZDOs (the host game is not here).
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats;

    internal static BinarySearchDictionary<int, T> Row<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, bool create)
    {
        if (!table.TryGetValue(id, out var row) && create) table[id] = row = new BinarySearchDictionary<int, T>();
        return row;
    }
    internal static bool TryGet<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        value = default;
        return table.TryGetValue(id, out var row) && row.TryGetValue(hash, out value);
    }
    internal static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash)
        => table.TryGetValue(id, out var row) && row.Remove(hash);

    /// <summary>
    /// These Set methods return nothing, whereas the game's return whether the value changed, which
    /// its ZDO uses to decide on a revision bump.
    /// </summary>
    public static void Set(ZDOID id, int hash, float value) => Row(s_floats, id, true)[hash] = value;
    public static void Set(ZDOID id, int hash, int value) => Row(s_ints, id, true)[hash] = value;
    public static void Set(ZDOID id, int hash, long value) => Row(s_longs, id, true)[hash] = value;
    public static void Set(ZDOID id, int hash, string value) => Row(s_strings, id, true)[hash] = value;
    public static void Set(ZDOID id, int hash, Vector3 value) => Row(s_vec3, id, true)[hash] = value;
    public static void Set(ZDOID id, int hash, Quaternion value) => Row(s_quats, id, true)[hash] = value;
    public static void Set(ZDOID id, int hash, byte[] value) => Row(s_byteArrays, id, true)[hash] = value;

    public static void Release(ZDOID id)
    {
        s_floats.Remove(id); s_ints.Remove(id); s_longs.Remove(id); s_strings.Remove(id);
        s_vec3.Remove(id); s_quats.Remove(id); s_byteArrays.Remove(id);
    }

    /// <summary>
    /// Only the float table is copied here; the other tables are read live when SaveChunks writes
    /// them, while the game copies every value table for the save.
    /// </summary>
    public static void PrepareSave()
    {
        s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
        foreach (var pair in s_floats) s_saveFloats[pair.Key] = new BinarySearchDictionary<int, float>(pair.Value);
    }
    public static void ClearSave() => s_saveFloats = null;
}
