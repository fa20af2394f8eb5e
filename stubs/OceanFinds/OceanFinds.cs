// Stand-in for the OceanFinds mod 0.7.50: Keep watches wrecks whose raid or haul marker is at 1 and
// fires each mark once; Finds lists tagged finds with items that are not opened yet. Each does its
// own slow full scan over all ZDOs when 30 s have passed since its lastScan, then acts on its list.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace OceanFinds
{
  [BepInPlugin("bruceirons.OceanFinds", "OceanFinds", "0.7.50")]
  public class OceanFindsPlugin : BaseUnityPlugin
  {
    void Update()
    {
      Keep.Tick();
      Finds.OpenTick();
    }
  }

  public static class Keep
  {
    const float Interval = 30f;
    static float lastScan = -Interval;
    static readonly List<ZDOID> watched = new List<ZDOID>();
    static readonly int RaidKey = "oceanfinds_raid".GetStableHashCode();
    static readonly int HaulKey = "oceanfinds_haul".GetStableHashCode();
    static readonly HashSet<string> fired = new HashSet<string>();

    static HashSet<string> Fired() => fired;
    static string RaidMark(ZDO zdo) => "raid:" + zdo.m_uid;
    static string HaulMark(ZDO zdo) => "haul:" + zdo.m_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Tick()
    {
      var manager = ZDOMan.instance;
      if (manager == null) return;
      if (Time.time - lastScan > Interval)
      {
        lastScan = Time.time;
        watched.Clear();
        foreach (var zdo in manager.m_objectsByID.Values)
          if (zdo.GetInt(RaidKey) == 1 || zdo.GetInt(HaulKey) == 1)
            watched.Add(zdo.m_uid);
        Debug.Log($"OceanFinds: slow keep scan watched={watched.Count}");
      }
      foreach (var id in watched)
      {
        var zdo = manager.GetZDO(id);
        if (zdo == null) continue;
        if (zdo.GetInt(RaidKey) == 1 && fired.Add(RaidMark(zdo)))
          Debug.Log($"OceanFinds: wreck {id} raided, raid event fired.");
        if (zdo.GetInt(HaulKey) == 1 && fired.Add(HaulMark(zdo)))
          Debug.Log($"OceanFinds: wreck {id} hauled, haul event fired.");
      }
    }
  }

  public static class Finds
  {
    const float Interval = 30f;
    static float lastScan = -Interval;
    static readonly List<ZDOID> unopened = new List<ZDOID>();
    static readonly int Tag = "oceanfinds_tag".GetStableHashCode();
    static readonly int OpenedKey = "oceanfinds_opened".GetStableHashCode();
    static readonly HashSet<ZDOID> reported = new HashSet<ZDOID>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenTick()
    {
      var manager = ZDOMan.instance;
      if (manager == null) return;
      if (Time.time - lastScan > Interval)
      {
        lastScan = Time.time;
        unopened.Clear();
        foreach (var zdo in manager.m_objectsByID.Values)
          if (zdo.GetString(Tag).Length > 0 && zdo.GetByteArray(ZDOVars.s_items) != null &&
              zdo.GetLong(OpenedKey) == 0L)
            unopened.Add(zdo.m_uid);
        Debug.Log($"OceanFinds: slow find scan unopened={unopened.Count}");
      }
      foreach (var id in unopened)
        if (reported.Add(id))
          Debug.Log($"OceanFinds: unopened find {id} ({manager.GetZDO(id)?.GetString(Tag)}).");
    }
  }
}
