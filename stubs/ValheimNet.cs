// Stand-in for Valheim's network and world layer on one local peer: ZDO data, ZNetView RPCs (delivered at once to the
// view's own handlers, since this peer stands for every peer), ZNetScene's prefabs and instances, and the ground and water
// heights that World sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// Not the game's hash, so values computed here match only other values hashed by this same
    /// method.
    /// </summary>
    public static int GetStableHashCode(this string text)
    { unchecked { uint hash = 2166136261; foreach (char c in text) hash = (hash ^ c) * 16777619; return (int)hash; } }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    static uint next;
    public readonly ZDOID m_uid = new(ZDOMan.GetSessionID(), ++next);
    readonly Dictionary<string, object> values = new();
    T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
    public void Set(string name, float value) => values[name] = value; public void Set(string name, int value) => values[name] = value;
    public void Set(string name, long value) => values[name] = value; public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value; public void Set(string name, Vector3 value) => values[name] = value;
    public void Set(string name, ZDOID value) => values[name] = value;
    public float GetFloat(string name, float fallback = 0f) => Get(name, fallback); public int GetInt(string name, int fallback = 0) => Get(name, fallback);
    public long GetLong(string name, long fallback = 0L) => Get(name, fallback); public bool GetBool(string name, bool fallback = false) => Get(name, fallback);
    public string GetString(string name, string fallback = "") => Get(name, fallback); public Vector3 GetVec3(string name, Vector3 fallback) => Get(name, fallback);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
    /// <summary>
    /// Always true, where in the game ownership depends on which peer holds the object.
    /// </summary>
    public bool IsOwner() => true;
}

public static class ZDOMan { public static long GetSessionID() => 1L; }

public class ZNet
{
    public static ZNet instance = new();
    public DateTime GetTime() => new DateTime(2026, 1, 1).AddSeconds(Time.time);
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent; public ZDO.ObjectType m_type;
    ZDO m_zdo; readonly Dictionary<string, Delegate> m_functions = new();
    void Awake() { m_zdo = new ZDO(); ZNetScene.instance?.m_instances.Add(m_zdo.m_uid, this); }
    void OnDestroy() { ZNetScene.instance?.m_instances.Remove(m_zdo.m_uid); m_zdo = null; }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZDOMan.GetSessionID(), method, parameters);
    /// <summary>
    /// The target argument is ignored, and the sender given to the handler is always the local
    /// session id, where the game routes the call to the target peer.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out var f)) return;
        var types = f.Method.GetParameters().Select(p => p.ParameterType).ToArray();
        var args = new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray();
        for (int i = 1; i < args.Length && i < types.Length; i++)
            if (args[i] is IConvertible && types[i].IsPrimitive && args[i].GetType() != types[i]) args[i] = Convert.ChangeType(args[i], types[i]);
        f.DynamicInvoke(args);
    }
}

public class ZSyncTransform : MonoBehaviour { public bool m_syncBodyVelocity; }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    Dictionary<int, GameObject> m_namedPrefabs = new();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new();
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZoneSystem
{
    public static ZoneSystem instance = new();
    public float GetGroundHeight(Vector3 p) => World.Ground(p.x, p.z);
    /// <summary>
    /// Every zone counts as loaded here, unlike the game.
    /// </summary>
    public bool IsZoneLoaded(Vector3 p) => true;
}

public class WaterVolume : MonoBehaviour { }

public class Floating : MonoBehaviour
{
    /// <summary>The sea level where the ground lies below it, and -10000 (no water) elsewhere.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previous) => World.Ground(p.x, p.z) < World.Water ? World.Water : -10000f;
}
