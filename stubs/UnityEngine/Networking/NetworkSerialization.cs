// Stand-in for UnityEngine.Networking (UNET) NetworkInstanceId, NetworkWriter, NetworkReader: not the real UNET; written for the TobiramaSenju plugin's host example.
using System;
using System.Buffers.Binary;
using System.Text;

namespace UnityEngine.Networking
{
    [Serializable]
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] private uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        internal static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId o) => m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)m_Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public override string ToString() => m_Value.ToString();
    }

    // Little-endian binary, UNET's layout: fixed-size integers and floats, strings as ushort byte count + UTF-8,
    // NetworkInstanceId / GameObject / NetworkIdentity as a packed uint netId (0 = none).
    public partial class NetworkWriter
    {
        private byte[] buf = new byte[64];
        private int pos;
        public NetworkWriter() { }
        public NetworkWriter(byte[] buffer) { buf = buffer ?? new byte[64]; }
        public short Position => (short)pos;
        public void SeekZero() { pos = 0; }
        public byte[] ToArray() { var r = new byte[pos]; Buffer.BlockCopy(buf, 0, r, 0, pos); return r; }
        public byte[] AsArray() => buf;
        private Span<byte> Take(int n)
        {
            if (pos + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + n));
            var s = new Span<byte>(buf, pos, n); pos += n; return s;
        }
        public void Write(byte v) { Take(1)[0] = v; }
        public void Write(sbyte v) { Write((byte)v); }
        public void Write(char v) { Write((byte)v); }
        public void Write(bool v) { Write((byte)(v ? 1 : 0)); }
        public void Write(short v) { BinaryPrimitives.WriteInt16LittleEndian(Take(2), v); }
        public void Write(ushort v) { BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v); }
        public void Write(int v) { BinaryPrimitives.WriteInt32LittleEndian(Take(4), v); }
        public void Write(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v); }
        public void Write(long v) { BinaryPrimitives.WriteInt64LittleEndian(Take(8), v); }
        public void Write(ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v); }
        public void Write(float v) { Write(BitConverter.SingleToInt32Bits(v)); }
        public void Write(double v) { Write(BitConverter.DoubleToInt64Bits(v)); }
        public void Write(string v)
        {
            if (v == null) { Write((ushort)0); return; }
            byte[] b = Encoding.UTF8.GetBytes(v);
            if (b.Length >= 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + b.Length);
            Write((ushort)b.Length); b.CopyTo(Take(b.Length));
        }
        public void Write(byte[] buffer, int count) { Write(buffer, 0, count); }
        public void Write(byte[] buffer, int offset, int count) { new ReadOnlySpan<byte>(buffer, offset, count).CopyTo(Take(count)); }
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0) { Write((ushort)0); return; }
            Write((ushort)count); Write(buffer, 0, count);
        }
        public void WriteBytesFull(byte[] buffer)
        {
            if (buffer == null) { Write((ushort)0); return; }
            Write((ushort)buffer.Length); Write(buffer, 0, buffer.Length);
        }
        public void WritePackedUInt32(uint v) { WritePackedUInt64(v); }
        public void WritePackedUInt64(ulong v)
        {
            if (v <= 240) { Write((byte)v); return; }
            if (v <= 2287) { Write((byte)((v - 240) / 256 + 241)); Write((byte)((v - 240) % 256)); return; }
            if (v <= 67823) { Write((byte)249); Write((byte)((v - 2288) / 256)); Write((byte)((v - 2288) % 256)); return; }
            int n = v <= 0xFFFFFFUL ? 3 : v <= 0xFFFFFFFFUL ? 4 : v <= 0xFFFFFFFFFFUL ? 5 : v <= 0xFFFFFFFFFFFFUL ? 6 : v <= 0xFFFFFFFFFFFFFFUL ? 7 : 8;
            Write((byte)(247 + n));
            for (int i = 0; i < n; i++) Write((byte)(v >> (8 * i)));
        }
        public void Write(Vector2 v) { Write(v.x); Write(v.y); }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Vector4 v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Color v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(Color32 v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(NetworkInstanceId v) { WritePackedUInt32(v.Value); }
        public void Write(NetworkIdentity v) { WritePackedUInt32(v ? v.netId.Value : 0u); }
        public void Write(Transform v) { Write(v ? v.gameObject : null); }
        public void Write(GameObject v)
        {
            if (!v) { WritePackedUInt32(0); return; }
            var id = v.GetComponent<NetworkIdentity>();
            if (id) { WritePackedUInt32(id.netId.Value); return; }
            Debug.LogWarning("NetworkWriter " + v + " has no NetworkIdentity");
            WritePackedUInt32(0);
        }
    }

    public partial class NetworkReader
    {
        private readonly byte[] buf;
        private int pos;
        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { buf = buffer ?? new byte[0]; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)pos;
        public int Length => buf.Length;
        public void SeekZero() { pos = 0; }
        private ReadOnlySpan<byte> Take(int n, string what)
        {
            if (n < 0 || pos + n > buf.Length) throw new IndexOutOfRangeException("NetworkReader:" + what + " out of range:" + this);
            var s = new ReadOnlySpan<byte>(buf, pos, n); pos += n; return s;
        }
        public byte ReadByte() => Take(1, "ReadByte")[0];
        public sbyte ReadSByte() => (sbyte)ReadByte();
        public char ReadChar() => (char)ReadByte();
        public bool ReadBoolean() => ReadByte() == 1;
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2, "ReadInt16"));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2, "ReadUInt16"));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4, "ReadInt32"));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4, "ReadUInt32"));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8, "ReadInt64"));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8, "ReadUInt64"));
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());
        public string ReadString()
        {
            ushort n = ReadUInt16();
            return n == 0 ? "" : Encoding.UTF8.GetString(Take(n, "ReadString").ToArray());
        }
        public byte[] ReadBytes(int count) => Take(count, "ReadBytes").ToArray();
        public byte[] ReadBytesAndSize() { ushort n = ReadUInt16(); return n == 0 ? new byte[0] : ReadBytes(n); }
        public uint ReadPackedUInt32()
        {
            ulong v = ReadPackedUInt64();
            if (v > uint.MaxValue) throw new IndexOutOfRangeException("ReadPackedUInt32() failure: " + v);
            return (uint)v;
        }
        public ulong ReadPackedUInt64()
        {
            byte a0 = ReadByte();
            if (a0 < 241) return a0;
            if (a0 <= 248) return 240 + 256 * (ulong)(a0 - 241) + ReadByte();
            if (a0 == 249) { ulong hi = ReadByte(); return 2288 + 256 * hi + ReadByte(); }
            int n = a0 - 247; ulong v = 0;
            for (int i = 0; i < n; i++) v |= (ulong)ReadByte() << (8 * i);
            return v;
        }
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject()
        {
            var id = ReadNetworkId();
            if (id.IsEmpty()) return null;
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
        public NetworkIdentity ReadNetworkIdentity() { var g = ReadGameObject(); return g ? g.GetComponent<NetworkIdentity>() : null; }
        public Transform ReadTransform() { var g = ReadGameObject(); return g ? g.transform : null; }
        public override string ToString() => "NetBuf sz:" + buf.Length + " pos:" + pos;
    }
}
