/* Stand-in for the game's ZPackage: a byte buffer that values are written into and read back out of
   in the same order (not the game's code; written from the mod's calls). */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>A binary package: Write appends at the position, Read reads from it.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    /// <summary>An empty package.</summary>
    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    /// <summary>A package holding these bytes, positioned at the start.</summary>
    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    /// <summary>A package from the text GetBase64 made.</summary>
    public ZPackage(string data) : this(Convert.FromBase64String(data)) { }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }

    /// <summary>A length, then the bytes.</summary>
    public void Write(byte[] data)
    {
        Write(data.Length);
        m_writer.Write(data);
    }

    /// <summary>A whole package, nested: its bytes with their length.</summary>
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());

    /// <summary>A nested package, positioned at its start.</summary>
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>Every byte written, whatever the position.</summary>
    public byte[] GetArray() => m_stream.ToArray();

    /// <summary>The bytes as text, for storing in a string.</summary>
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}
