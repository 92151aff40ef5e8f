// Stand-in for the game's networked world state (global namespace): ZDOs keyed by ZDOID in the
// ZDOMan, the ZNetView that binds a game object to its ZDO, ZNetScene's prefabs and ZPackage.
// One process plays the only peer, so an RPC reaches its handler at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public uint DataRevision { get; private set; }
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public bool IsOwner() => m_owner == ZDOMan.instance.m_sessionID;
    public void SetOwner(long uid) => m_owner = uid;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) { m_ints[hash] = value; DataRevision++; }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value; DataRevision++; }
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    public readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, m_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    internal void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    // Every peer of this one-process world already holds every ZDO, so there is nothing to send.
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance != null)
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f))
            f.DynamicInvoke(new object[] { ZDOMan.instance.m_sessionID }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab && prefab.name == name);
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new MemoryStream()) { }
    public ZPackage(string base64) : this(new MemoryStream(Convert.FromBase64String(base64))) { }

    private ZPackage(MemoryStream stream)
    {
        m_stream = stream;
        m_writer = new BinaryWriter(stream);
        m_reader = new BinaryReader(stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same hash on every run.
    public static int GetStableHashCode(this string text)
    {
        // The game computes its stable hash with a different formula, so a hash from this stub
        // does not equal the game's hash of the same string.
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return unchecked((int)hash);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
