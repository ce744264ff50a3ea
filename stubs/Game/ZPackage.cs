// Stand-in for the game's ZPackage class, a byte buffer for network messages (the host game is not here).
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Writing and reading share one stream and one position, so SetPos(0) is needed before reading
/// back what was written. Byte arrays and nested packages carry an int length prefix. RPC
/// parameters are written by their runtime type, with null written as an empty string. They are
/// read back by the type the receiver declares.
/// </summary>
public class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? "")) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public short ReadShort() => m_reader.ReadInt16();
    public byte ReadByte() => m_reader.ReadByte();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }

    // Parameters of RPCs, written and read by their runtime type.
    public void WriteParameters(object[] parameters)
    {
        foreach (var p in parameters)
            switch (p)
            {
                case int i: Write(i); break; case uint u: Write(u); break; case long l: Write(l); break;
                case float f: Write(f); break; case double d: Write(d); break; case bool b: Write(b); break;
                case string s: Write(s); break; case Vector3 v: Write(v); break; case Quaternion q: Write(q); break;
                case ZDOID z: Write(z); break; case byte[] a: Write(a); break; case ZPackage k: Write(k); break;
                case null: Write(""); break;
                default: throw new ArgumentException("unsupported RPC parameter " + p.GetType());
            }
    }
    public object ReadParameter(Type type)
    {
        if (type == typeof(int)) return ReadInt(); if (type == typeof(uint)) return ReadUInt(); if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle(); if (type == typeof(double)) return ReadDouble(); if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString(); if (type == typeof(Vector3)) return ReadVector3(); if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID(); if (type == typeof(byte[])) return ReadByteArray(); if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("unsupported RPC parameter " + type);
    }
}
