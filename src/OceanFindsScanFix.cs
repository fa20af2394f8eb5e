/*
 * Replaces the periodic scans of OceanFinds' Keep and Finds types with indexed lookups patched in
 * through Harmony. TryPatch resolves their static fields and methods by reflection, adds postfixes
 * on ZDOExtraData int writes that feed keepCandidates, and adds prefixes on Keep.Tick and
 * Finds.OpenTick that refill the mod's own watched and unopened lists and stamp its lastScan
 * fields. The candidate set is shared between write tracking and the refresh, so it is only
 * touched under its lock. The first refresh seeds it from a full read-back, and a single audit
 * follows after a delay.
 */
using HarmonyLib;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.Reflection;
using System;
using UnityEngine;

namespace Ryverheim;

// OceanFinds re-enumerates the ZDO data every 30s: Keep.Tick reads the watched wrecks' RaidKey/HaulKey
// markers and Finds.OpenTick re-discovers unopened finds.
// FastScan keeps an index of RaidKey/HaulKey=1 writes plus a watched-list seed and checks the
// candidates by value, not merely by key presence. Unopened finds are read from the game's hash
// index for the item tag, only once ZNet exists. Any failure switches the fast scan off for the
// session and OceanFinds runs unchanged.
static class OceanFindsScanFix
{
  const float Interval = 30f;
  const float KeepAuditDelay = 60f;
  const string VerifiedVersion = "0.7.50";
  static readonly HashSet<ZDOID> keepCandidates = new HashSet<ZDOID>();
  /// <summary>
  /// NaN means no audit is scheduled; KeepPrefix then sets it to now plus KeepAuditDelay, and after
  /// the one audit it becomes +Infinity so now &gt;= keepAuditAt stays false.
  /// </summary>
  static float keepAuditAt = float.NaN;
  static ConfigEntry<bool> enabled;
  static ManualLogSource log;
  static bool broken;
  static FieldInfo keepLast, findsLast;
  static List<ZDOID> watched, unopened;
  static int raidKey, haulKey, tagKey, openedKey;
  static Func<HashSet<string>> fired;
  static Func<ZDO, string> raidMark, haulMark;
  /// <summary>
  /// False until the index holds a full read-back, or the empty state after Reset; RefreshKeep
  /// seeds when it is false.
  /// </summary>
  static bool keepIndexReady;

  /// <summary>
  /// Returns the Harmony instance on success, and null when OceanFinds is absent, its version
  /// differs, or any member is missing or of the wrong type; a partial patch is undone first. The
  /// lists are the mod's own static objects, so later Clear/AddRange calls change what OceanFinds
  /// sees, while the key hashes are read once.
  /// </summary>
  internal static Harmony TryPatch(ConfigFile config, ManualLogSource logger)
  {
    log = logger;
    enabled = config.Bind("OceanFinds", "FastScan", true,
      "Index OceanFinds keep markers and use the game's data index for unopened finds. Can be switched live.");
    var keep = AccessTools.TypeByName("OceanFinds.Keep");
    var finds = AccessTools.TypeByName("OceanFinds.Finds");
    if (keep == null || finds == null) return null;
    var version = Chainloader.PluginInfos.TryGetValue("bruceirons.OceanFinds", out var info)
      ? info.Metadata.Version.ToString() : "?";
    if (version != VerifiedVersion)
    {
      log.LogWarning($"OceanFinds {version} is not the verified {VerifiedVersion}: fast scan off, OceanFinds runs unchanged.");
      return null;
    }
    Harmony harmony = null;
    try
    {
      keepLast = Need(AccessTools.Field(keep, "lastScan"), "Keep.lastScan");
      findsLast = Need(AccessTools.Field(finds, "lastScan"), "Finds.lastScan");
      watched = (List<ZDOID>)Need(AccessTools.Field(keep, "watched"), "Keep.watched").GetValue(null);
      unopened = (List<ZDOID>)Need(AccessTools.Field(finds, "unopened"), "Finds.unopened").GetValue(null);
      raidKey = (int)Need(AccessTools.Field(keep, "RaidKey"), "Keep.RaidKey").GetValue(null);
      haulKey = (int)Need(AccessTools.Field(keep, "HaulKey"), "Keep.HaulKey").GetValue(null);
      tagKey = (int)Need(AccessTools.Field(finds, "Tag"), "Finds.Tag").GetValue(null);
      openedKey = (int)Need(AccessTools.Field(finds, "OpenedKey"), "Finds.OpenedKey").GetValue(null);
      fired = AccessTools.MethodDelegate<Func<HashSet<string>>>(
        Need(AccessTools.Method(keep, "Fired"), "Keep.Fired"), null, true);
      raidMark = AccessTools.MethodDelegate<Func<ZDO, string>>(
        Need(AccessTools.Method(keep, "RaidMark"), "Keep.RaidMark"), null, true);
      haulMark = AccessTools.MethodDelegate<Func<ZDO, string>>(
        Need(AccessTools.Method(keep, "HaulMark"), "Keep.HaulMark"), null, true);
      // Due and the refreshes read and write these fields as float, so any other type is rejected
      // before anything is patched.
      if (keepLast.FieldType != typeof(float) || findsLast.FieldType != typeof(float))
        throw new MissingMemberException("lastScan is not float");
      harmony = new Harmony("ryverheim.physics.oceanfinds");
      broken = false;
      // A fresh patch starts unseeded and unscheduled, so the next refresh rebuilds the index from
      // the data.
      lock (keepCandidates)
      {
        keepCandidates.Clear();
        keepIndexReady = false;
        keepAuditAt = float.NaN;
      }
      var intKey = new Type[] { typeof(ZDOID), typeof(int), typeof(int) };
      var trackWrite = new HarmonyMethod(typeof(OceanFindsScanFix), nameof(TrackKeepWrite));
      harmony.Patch(Need(AccessTools.Method(typeof(ZDOExtraData), "Set", intKey), "ZDOExtraData.Set(int)"),
        postfix: trackWrite);
      harmony.Patch(Need(AccessTools.Method(typeof(ZDOExtraData), "Add", intKey), "ZDOExtraData.Add(int)"),
        postfix: trackWrite);
      harmony.Patch(Need(AccessTools.Method(typeof(ZDOExtraData), "Reset", Type.EmptyTypes), "ZDOExtraData.Reset"),
        postfix: new HarmonyMethod(typeof(OceanFindsScanFix), nameof(ResetKeepIndex)));
      harmony.Patch(Need(AccessTools.Method(keep, "Tick"), "Keep.Tick"),
        prefix: new HarmonyMethod(typeof(OceanFindsScanFix), nameof(KeepPrefix)));
      harmony.Patch(Need(AccessTools.Method(finds, "OpenTick"), "Finds.OpenTick"),
        prefix: new HarmonyMethod(typeof(OceanFindsScanFix), nameof(OpenPrefix)));
      log.LogInfo($"OceanFinds fast scan ready (enabled={enabled.Value}).");
      return harmony;
    }
    catch (Exception e)
    {
      harmony?.UnpatchSelf();
      log.LogWarning($"OceanFinds fast scan unavailable, OceanFinds runs unchanged: {e.Message}");
      return null;
    }
  }

  static T Need<T>(T member, string name) where T : class
    => member ?? throw new MissingMemberException(name);

  /// <summary>
  /// Example: lastScan=100 and Time.time=130.5 give 30.5 &gt; 30, so a scan is due; the live config
  /// value and broken are checked on every call.
  /// </summary>
  static bool Due(FieldInfo last)
    => enabled.Value && !broken && ZDOMan.instance != null && Time.time - (float)last.GetValue(null) > Interval;

  static void Fail(Exception e)
  {
    broken = true;
    log.LogError($"OceanFinds fast scan failed, switched off for this session (OceanFinds runs unchanged): {e}");
  }

  /// <summary>
  /// Marks the index ready but empty, so the next refresh skips the read-back seed and relies on
  /// writes tracked from then on; the audit is rescheduled.
  /// </summary>
  static void ResetKeepIndex()
  {
    lock (keepCandidates)
    {
      keepCandidates.Clear();
      keepIndexReady = true;
      keepAuditAt = float.NaN;
    }
  }

  /// <summary>
  /// Only writes of value 1 to RaidKey or HaulKey are indexed; clearing writes are not tracked, so
  /// a stale id stays until a refresh finds neither marker at 1 and drops it.
  /// </summary>
  static void TrackKeepWrite(ZDOID zid, int hash, int value)
  {
    if (value != 1 || hash != raidKey && hash != haulKey || broken) return;
    try
    {
      lock (keepCandidates)
      {
        keepCandidates.Add(zid);
      }
    }
    catch (Exception e)
    {
      Fail(e);
    }
  }

  static bool HasActiveKeepMarker(ZDOID id)
    => ZDOExtraData.GetInt(id, raidKey, 0) == 1 || ZDOExtraData.GetInt(id, haulKey, 0) == 1;

  static HashSet<ZDOID> ReadActiveKeepCandidates()
  {
    var found = new HashSet<ZDOID>(
      ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, raidKey));
    found.UnionWith(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, haulKey));
    found.RemoveWhere(id => !HasActiveKeepMarker(id));
    return found;
  }

  /// <summary>
  /// Must run with the keepCandidates lock held, as RefreshKeep does. After inactive ids are
  /// pruned, missing counts active ids absent from the index and extra counts indexed ids not among
  /// them: with actual {A,B,C} and index {A,B,D}, missing=1 and extra=3-(3-1)=1, so the index is
  /// replaced by actual.
  /// </summary>
  static void AuditKeepIndex()
  {
    var sw = System.Diagnostics.Stopwatch.StartNew();
    var actual = ReadActiveKeepCandidates();
    keepCandidates.RemoveWhere(id => !HasActiveKeepMarker(id));
    var indexed = keepCandidates.Count;
    var missing = 0;
    foreach (var id in actual)
      if (!keepCandidates.Contains(id)) missing++;
    var extra = indexed - (actual.Count - missing);
    var repaired = missing != 0 || extra != 0;
    if (repaired)
    {
      keepCandidates.Clear();
      keepCandidates.UnionWith(actual);
    }
    // Full read-back audits are a startup invariant; later health is carried by write tracking
    // and by watched ids being rechecked independently of the index.
    keepAuditAt = float.PositiveInfinity;
    log.Log(repaired ? LogLevel.Warning : LogLevel.Info,
      $"OceanFinds keep audit {(repaired ? "mismatch" : "ok")}: expected={actual.Count} " +
        $"indexed={indexed} missing={missing} extra={extra} repaired={repaired} " +
        $"ms={sw.Elapsed.TotalMilliseconds:F2}");
  }

  /// <summary>
  /// With audit alone, the index is checked and the method returns before the scan, leaving watched
  /// and lastScan untouched.
  /// </summary>
  static void RefreshKeep(ZDOMan manager, bool scan, bool audit)
  {
    List<ZDOID> found;
    HashSet<string> firedMarks;
    var sw = System.Diagnostics.Stopwatch.StartNew();
    bool seeded;
    int candidates;
    lock (keepCandidates)
    {
      seeded = !keepIndexReady;
      if (seeded)
      {
        keepCandidates.UnionWith(ReadActiveKeepCandidates());
        keepIndexReady = true;
      }
      foreach (var id in watched)
        if (!keepCandidates.Contains(id))
          log.LogWarning($"OceanFinds keep: watched id={id} not in index. Rechecking its markers.");

      if (audit) AuditKeepIndex();

      // Watched ids are added even when the index missed them, so the scan below rechecks them by
      // value.
      keepCandidates.UnionWith(watched);

      if (!scan) return;

      found = new List<ZDOID>();
      firedMarks = keepCandidates.Count > 0 ? fired() : null;
      // Ids with neither marker at 1 leave the index; the others stay and are reported when the
      // zdo exists and its raid or haul mark is not among the fired ones. With an empty index the
      // predicate never runs, so a null set is never read.
      keepCandidates.RemoveWhere(id =>
      {
        var raid = ZDOExtraData.GetInt(id, raidKey, 0) == 1;
        var haul = ZDOExtraData.GetInt(id, haulKey, 0) == 1;
        if (!raid && !haul) return true;
        var zdo = manager.GetZDO(id);
        if (zdo != null &&
            ((raid && !firedMarks.Contains(raidMark(zdo))) || (haul && !firedMarks.Contains(haulMark(zdo)))))
          found.Add(id);
        return false;
      });
      candidates = keepCandidates.Count;
    }
    // Refilled in place, outside the lock, with only the ids that still need handling.
    watched.Clear();
    watched.AddRange(found);
    keepLast.SetValue(null, Time.time);
    log.LogInfo($"OceanFinds fast scan keep: candidates={candidates} watched={found.Count} " +
      $"ms={sw.Elapsed.TotalMilliseconds:F2} seed={seeded} audit={audit}");
  }

  /// <summary>
  /// As a void prefix it lets Keep.Tick run afterwards. The audit timer starts on the first call
  /// with a ZDOMan even while fast scan is off, so switching it on after 60 seconds audits at once.
  /// </summary>
  static void KeepPrefix()
  {
    try
    {
      if (ZDOMan.instance == null || broken) return;
      var now = Time.time;
      if (float.IsNaN(keepAuditAt)) keepAuditAt = now + KeepAuditDelay;
      if (!enabled.Value) return;
      var scan = Due(keepLast);
      var audit = now >= keepAuditAt;
      if (scan || audit) RefreshKeep(ZDOMan.instance, scan, audit);
    }
    catch (Exception e)
    {
      Fail(e);
    }
  }

  /// <summary>
  /// Candidates come from the string hash index for the tag key; an id counts as unopened when its
  /// tag is non-empty, it carries an item byte array and its opened value is 0.
  /// </summary>
  static void OpenPrefix()
  {
    try
    {
      if (!Due(findsLast) || ZNet.instance == null) return;
      var sw = System.Diagnostics.Stopwatch.StartNew();
      var ids = ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, tagKey);
      var found = new List<ZDOID>();
      foreach (var id in ids)
      {
        var zdo = ZDOMan.instance.GetZDO(id);
        if (zdo != null && zdo.GetString(tagKey, "").Length > 0 &&
            zdo.GetByteArray(ZDOVars.s_items, null) != null && zdo.GetLong(openedKey, 0L) == 0L)
          found.Add(id);
      }
      unopened.Clear();
      unopened.AddRange(found);
      findsLast.SetValue(null, Time.time);
      log.LogInfo($"OceanFinds fast scan open: candidates={ids.Count} unopened={found.Count} " +
        $"ms={sw.Elapsed.TotalMilliseconds:F2}");
    }
    catch (Exception e)
    {
      Fail(e);
    }
  }
}
