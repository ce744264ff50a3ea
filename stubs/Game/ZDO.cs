// Stand-in for the game's ZDO class, the networked key/value record of one object (the host game is not here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;
    public bool Created;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    static int H(string name) => name.GetStableHashCode();
    public static KeyValuePair<int, int> GetHashZDOID(string name) => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;
    public bool IsValid() => !m_uid.IsNone();
    public void IncreaseDataRevision() => DataRevision++;

    /// <summary>
    /// Each Set here raises DataRevision even when the stored value is unchanged, whereas the game
    /// raises it only when the value actually changes.
    /// </summary>
    public void Set(int hash, float value) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(int hash, int value, bool okForNotOwner = false) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(int hash, long value) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(int hash, string value) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(int hash, Vector3 value) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(int hash, Quaternion value) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, byte[] value) { ZDOExtraData.Set(m_uid, hash, value); DataRevision++; }
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(string name, int value) => Set(H(name), value);
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(string name, byte[] value) => Set(H(name), value);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id) { Set(hashes.Key, id.UserID); Set(hashes.Value, (long)id.ID); }
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, hash, out float v) ? v : defaultValue;
    public bool GetFloat(int hash, out float value) => ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, hash, out value);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int v) ? v : defaultValue;
    public bool GetInt(int hash, out int value) => ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out value);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.TryGet(ZDOExtraData.s_longs, m_uid, hash, out long v) ? v : defaultValue;
    public bool GetLong(int hash, out long value) => ZDOExtraData.TryGet(ZDOExtraData.s_longs, m_uid, hash, out value);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.TryGet(ZDOExtraData.s_strings, m_uid, hash, out string v) ? v : defaultValue;
    public bool GetString(int hash, out string value) => ZDOExtraData.TryGet(ZDOExtraData.s_strings, m_uid, hash, out value);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, hash, out value);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.s_quats, m_uid, hash, out Quaternion v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.TryGet(ZDOExtraData.s_byteArrays, m_uid, hash, out byte[] v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public bool GetVec3(string name, out Vector3 value) => GetVec3(H(name), out value);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(H(name), defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key, 0L); uint id = (uint)GetLong(hashes.Value, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    public bool RemoveInt(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash);
    public bool RemoveFloat(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_floats, m_uid, hash);
    public bool RemoveLong(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_longs, m_uid, hash);
    public bool RemoveVec3(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_vec3, m_uid, hash);

    public void Serialize(ZPackage pkg) => Serialize(pkg, ZDOExtraData.Row(ZDOExtraData.s_floats, m_uid, false));
    /// <summary>
    /// Quaternion values are never written here, nor read back in Deserialize, though the game
    /// saves them with the other value tables; a rotation stored with Set is lost on a save and
    /// load.
    /// </summary>
    public void Serialize(ZPackage pkg, BinarySearchDictionary<int, float> floats)
    {
        pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation); pkg.Write(Persistent); pkg.Write(m_owner);
        Write(pkg, floats, pkg.Write);
        Write(pkg, ZDOExtraData.Row(ZDOExtraData.s_ints, m_uid, false), pkg.Write);
        Write(pkg, ZDOExtraData.Row(ZDOExtraData.s_longs, m_uid, false), pkg.Write);
        Write(pkg, ZDOExtraData.Row(ZDOExtraData.s_strings, m_uid, false), pkg.Write);
        Write(pkg, ZDOExtraData.Row(ZDOExtraData.s_vec3, m_uid, false), pkg.Write);
        Write(pkg, ZDOExtraData.Row(ZDOExtraData.s_byteArrays, m_uid, false), pkg.Write);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt(); m_position = pkg.ReadVector3(); m_rotation = pkg.ReadQuaternion(); Persistent = pkg.ReadBool(); m_owner = pkg.ReadLong();
        Read(pkg, ZDOExtraData.s_floats, pkg.ReadSingle);
        Read(pkg, ZDOExtraData.s_ints, pkg.ReadInt);
        Read(pkg, ZDOExtraData.s_longs, pkg.ReadLong);
        Read(pkg, ZDOExtraData.s_strings, pkg.ReadString);
        Read(pkg, ZDOExtraData.s_vec3, pkg.ReadVector3);
        Read(pkg, ZDOExtraData.s_byteArrays, pkg.ReadByteArray);
        DataRevision++;
    }

    static void Write<T>(ZPackage pkg, BinarySearchDictionary<int, T> row, System.Action<T> write)
    {
        pkg.Write(row == null ? 0 : row.Count);
        if (row == null) return;
        foreach (var pair in row) { pkg.Write(pair.Key); write(pair.Value); }
    }
    void Read<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, System.Func<T> read)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) { int key = pkg.ReadInt(); ZDOExtraData.Row(table, m_uid, true)[key] = read(); }
    }

    public override string ToString() => "ZDO " + m_uid;
}
