// Stand-in for the game's networked object data: ZDOIDs, ZDOs, the ZDO manager and ZDOExtraData,
// a typed store keyed by ZDOID and hash with a per-type hash index. Every ZDO write goes through
// ZDOExtraData's Set (a value already there) or Add (a new one).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // These hashes differ from those of the game's own GetStableHashCode, which is not FNV-1a.
        // A hash made here matches only hashes made in this program, not keys the game has saved.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => $"{UserID}:{ID}";
}

public sealed class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;

    /// <summary>
    /// A change raises no data revision here. In the game, Set bumps the ZDO's revision when
    /// ZDOExtraData reports a change, so that the change is sent to peers.
    /// </summary>
    public void Set(int hash, int value) => ZDOExtraData.Write(m_uid, hash, value);
    public void Set(int hash, long value) => ZDOExtraData.Write(m_uid, hash, value);
    public void Set(int hash, string value) => ZDOExtraData.Write(m_uid, hash, value);
    public void Set(int hash, byte[] value) => ZDOExtraData.Write(m_uid, hash, value);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.GetInt(m_uid, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => ZDOExtraData.GetLong(m_uid, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.GetString(m_uid, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, hash, defaultValue);
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// A fixed id of 1, where the game uses a session id generated for each session.
    /// </summary>
    private readonly long sessionID = 1;
    private uint nextUid;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextUid), m_position = position };
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);
}

public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    private static readonly Dictionary<(ZDOID, int), int> s_ints = new();
    private static readonly Dictionary<(ZDOID, int), long> s_longs = new();
    private static readonly Dictionary<(ZDOID, int), string> s_strings = new();
    private static readonly Dictionary<(ZDOID, int), byte[]> s_byteArrays = new();
    /// <summary>For each type and hash, the ids that hold a value of it.</summary>
    private static readonly Dictionary<(Type, int), HashSet<ZDOID>> s_byHash = new();

    internal static void Write(ZDOID zid, int hash, int value)
    {
        if (s_ints.ContainsKey((zid, hash))) Set(zid, hash, value);
        else Add(zid, hash, value);
    }

    internal static void Write(ZDOID zid, int hash, long value)
    {
        if (s_longs.ContainsKey((zid, hash))) Set(zid, hash, value);
        else Add(zid, hash, value);
    }

    internal static void Write(ZDOID zid, int hash, string value)
    {
        if (s_strings.ContainsKey((zid, hash))) Set(zid, hash, value);
        else Add(zid, hash, value);
    }

    internal static void Write(ZDOID zid, int hash, byte[] value)
    {
        if (s_byteArrays.ContainsKey((zid, hash))) Set(zid, hash, value);
        else Add(zid, hash, value);
    }

    /// <summary>Overwrites a value; returns whether it changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Set(ZDOID zid, int hash, int value) => Store(s_ints, Type.Int, zid, hash, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Add(ZDOID zid, int hash, int value) => Store(s_ints, Type.Int, zid, hash, value);

    public static bool Set(ZDOID zid, int hash, long value) => Store(s_longs, Type.Long, zid, hash, value);
    public static void Add(ZDOID zid, int hash, long value) => Store(s_longs, Type.Long, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, string value) => Store(s_strings, Type.String, zid, hash, value);
    public static void Add(ZDOID zid, int hash, string value) => Store(s_strings, Type.String, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, byte[] value) => Store(s_byteArrays, Type.ByteArray, zid, hash, value);
    public static void Add(ZDOID zid, int hash, byte[] value) => Store(s_byteArrays, Type.ByteArray, zid, hash, value);

    private static bool Store<T>(Dictionary<(ZDOID, int), T> map, Type type, ZDOID zid, int hash, T value)
    {
        bool changed = !map.TryGetValue((zid, hash), out var old) || !EqualityComparer<T>.Default.Equals(old, value);
        map[(zid, hash)] = value;
        if (!s_byHash.TryGetValue((type, hash), out var ids)) s_byHash.Add((type, hash), ids = new HashSet<ZDOID>());
        ids.Add(zid);
        return changed;
    }

    public static int GetInt(ZDOID zid, int hash, int defaultValue = 0) => s_ints.GetValueOrDefault((zid, hash), defaultValue);
    public static long GetLong(ZDOID zid, int hash, long defaultValue = 0) => s_longs.GetValueOrDefault((zid, hash), defaultValue);
    public static string GetString(ZDOID zid, int hash, string defaultValue = "") => s_strings.GetValueOrDefault((zid, hash), defaultValue);
    public static byte[] GetByteArray(ZDOID zid, int hash, byte[] defaultValue = null) => s_byteArrays.GetValueOrDefault((zid, hash), defaultValue);

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        s_byHash.TryGetValue((type, hash), out var ids) ? new List<ZDOID>(ids) : new List<ZDOID>();

    /// <summary>Forgets every value, as when a world closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Reset()
    {
        s_ints.Clear();
        s_longs.Clear();
        s_strings.Clear();
        s_byteArrays.Clear();
        s_byHash.Clear();
    }
}
