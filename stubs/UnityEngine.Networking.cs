/*
 * Stand-in for Unity's networking module (UnityEngine.Networking, the high-level API). It holds
 * only what the mod and the other stand-in files call. One process is the host: server and client
 * are both active, every live NetworkIdentity gets an id that FindLocalObject resolves, the
 * [Server] attribute is a plain marker (such a method is a plain call), and
 * NetworkWriter/NetworkReader really write and read bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>An object's network id; Invalid (all bits set) names no object.</summary>
    public struct NetworkInstanceId
    {
        readonly uint id;

        internal NetworkInstanceId(uint value) { id = value; }

        public static NetworkInstanceId Invalid { get { return new NetworkInstanceId(uint.MaxValue); } }

        internal uint Value { get { return id; } }

        public override bool Equals(object obj) { return obj is NetworkInstanceId o && o.id == id; }

        public override int GetHashCode() { return (int)id; }

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) { return a.id == b.id; }

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) { return a.id != b.id; }
    }

    /// <summary>Gives its object a network id when it first wakes, as spawning does on a host.</summary>
    public sealed class NetworkIdentity : MonoBehaviour
    {
        static uint lastId;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        NetworkInstanceId id = NetworkInstanceId.Invalid;

        public NetworkInstanceId netId { get { return id; } }

        void Awake()
        {
            id = new NetworkInstanceId(++lastId);
            spawned[id.Value] = this;
        }

        void OnDestroy() { spawned.Remove(id.Value); }
    }

    /// <summary>A script on a networked object; synced fields are plain fields here.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        uint dirtyBits;

        /// <summary>Marks synced fields as changed; with no remote peers nothing is sent.</summary>
        public void SetDirtyBit(uint dirtyBit) { dirtyBits |= dirtyBit; }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) { return false; }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    /// <summary>The session's manager; the one that woke last is the singleton.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        void Awake() { singleton = this; }
    }

    /// <summary>The host's server side: always active.</summary>
    public static class NetworkServer
    {
        public static bool active { get { return true; } }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return NetworkIdentity.spawned.TryGetValue(netId.Value, out var n) && n ? n.gameObject : null;
        }
    }

    /// <summary>The host's client side: always active.</summary>
    public static class NetworkClient
    {
        public static bool active { get { return true; } }
    }

    /// <summary>The host's client view of the objects: the same ones the server has.</summary>
    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) { return NetworkServer.FindLocalObject(netId); }
    }

    /// <summary>Writes values as little-endian bytes.</summary>
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }

        public void Write(byte value) { writer.Write(value); }

        public void Write(bool value) { writer.Write(value); }

        public void Write(int value) { writer.Write(value); }

        public void Write(uint value) { writer.Write(value); }

        public void Write(float value) { writer.Write(value); }

        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }

        public void Write(NetworkInstanceId value) { writer.Write(value.Value); }
    }

    /// <summary>Reads back what a NetworkWriter wrote, in the same order.</summary>
    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }

        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public byte ReadByte() { return reader.ReadByte(); }

        public bool ReadBoolean() { return reader.ReadBoolean(); }

        public int ReadInt32() { return reader.ReadInt32(); }

        public uint ReadUInt32() { return reader.ReadUInt32(); }

        public float ReadSingle() { return reader.ReadSingle(); }

        public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }

        public NetworkInstanceId ReadNetworkId() { return new NetworkInstanceId(reader.ReadUInt32()); }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerAttribute : Attribute { }
}
