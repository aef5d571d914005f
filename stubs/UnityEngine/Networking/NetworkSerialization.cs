// Stand-in for UnityEngine.Networking (UNET) NetworkInstanceId, NetworkWriter, NetworkReader: not the real UNET; written for the TobiramaSenju plugin's host example.
using System;
using System.Buffers.Binary;

namespace UnityEngine.Networking
{
    [Serializable]
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] private uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        internal static readonly NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId o) => m_Value == o.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    // Little-endian binary, UNET's layout: fixed-size integers and floats, strings as ushort byte count + UTF-8,
    // NetworkInstanceId / GameObject / NetworkIdentity as a packed uint netId (0 = none).
    public partial class NetworkWriter
    {
        private byte[] buf = new byte[64];
        private int pos;
        public NetworkWriter() { }
        public byte[] ToArray() { var r = new byte[pos]; Buffer.BlockCopy(buf, 0, r, 0, pos); return r; }
        private Span<byte> Take(int n)
        {
            if (pos + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + n));
            var s = new Span<byte>(buf, pos, n); pos += n; return s;
        }
        public void Write(byte v) { Take(1)[0] = v; }
        public void Write(bool v) { Write((byte)(v ? 1 : 0)); }
        public void Write(int v) { BinaryPrimitives.WriteInt32LittleEndian(Take(4), v); }
        public void Write(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v); }
        public void Write(float v) { Write(BitConverter.SingleToInt32Bits(v)); }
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
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(NetworkInstanceId v) { WritePackedUInt32(v.Value); }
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
        public NetworkReader(byte[] buffer) { buf = buffer ?? new byte[0]; }
        private ReadOnlySpan<byte> Take(int n, string what)
        {
            if (n < 0 || pos + n > buf.Length) throw new IndexOutOfRangeException("NetworkReader:" + what + " out of range:" + this);
            var s = new ReadOnlySpan<byte>(buf, pos, n); pos += n; return s;
        }
        public byte ReadByte() => Take(1, "ReadByte")[0];
        public bool ReadBoolean() => ReadByte() == 1;
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4, "ReadInt32"));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4, "ReadUInt32"));
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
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
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public GameObject ReadGameObject()
        {
            var id = ReadNetworkId();
            if (id.IsEmpty()) return null;
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
        public override string ToString() => "NetBuf sz:" + buf.Length + " pos:" + pos;
    }
}
