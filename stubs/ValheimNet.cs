// Stand-in for Valheim's network layer, not the real thing: one world and one peer (this machine).
// ZPackage is a real little-endian binary codec; a ZDO keeps keyed values and a revision; an RPC is
// delivered at once when its target is this peer, and nowhere otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }

    public ZPackage(byte[] data) : this(new MemoryStream(data)) { }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream);
        m_reader = new BinaryReader(stream);
    }

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public bool ReadBool() => m_reader.ReadBoolean();
    public long ReadLong() => m_reader.ReadInt64();

    public byte[] ReadByteArray()
    {
        var length = m_reader.ReadInt32();
        var data = m_reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return data;
    }

    public byte[] GetArray() => m_stream.ToArray();
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public static class ZDOVars
{
    public static readonly string s_inUse = "InUse";
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;

    public ZDOID m_uid;

    // Rises with every change of a value.
    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, int value) => Put(name, value);
    public void Set(string name, long value) => Put(name, value);
    public void Set(string name, byte[] value) => Put(name, value);

    /// <summary>
    /// A key set as long and read as int throws InvalidCastException in this stub; Valheim keeps
    /// ints and longs apart and returns the default instead.
    /// </summary>
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) ? (int)v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => m_values.TryGetValue(name, out var v) ? (long)v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => m_values.TryGetValue(name, out var v) ? (byte[])v : defaultValue;

    private void Put(string name, object value)
    {
        m_values[name] = value;
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextID;

    public ZDOMan(long sessionID) => m_sessionID = sessionID;

    public static long GetSessionID() => instance.m_sessionID;

    public ZDO CreateNewZDO() => new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextID) };

    // Sends a ZDO to a peer ahead of the usual sync. This peer is the only one, and has it already.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

public class ZNet
{
    public static ZNet instance;

    private static readonly DateTime s_worldStart = new DateTime(2026, 1, 1);

    // World time runs with the frames.
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    // A world object gets a ZDO owned by this peer; a prefab is never awake and has none.
    private void Awake()
    {
        m_functions = new Dictionary<string, Delegate>();
        m_zdo = ZDOMan.instance.CreateNewZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    private void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        var self = ZDOMan.GetSessionID();
        if (target != self || !m_functions.TryGetValue(method, out var f)) return;
        f.DynamicInvoke(new object[] { self }.Concat(parameters).ToArray());
    }
}

// The game's registry of prefabs by name.
public class ZNetScene
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
}

public class Game
{
    public static Game instance;

    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}
