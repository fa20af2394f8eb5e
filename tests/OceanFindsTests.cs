/*
 * These tests exercise the plug-in's fast scan for the OceanFinds mod through the test Host. Each
 * test seeds ZDOs that carry the mod's hashed keys, loads the mod beside the plug-in and advances
 * simulated time. It then checks the mod's private lists, the plug-in's index and the log. Those
 * static fields are read by reflection, so the tests depend on the exact names watched, unopened
 * and keepCandidates. Each test builds its own Host in a using block, and Wrecks runs before Load
 * so the first scan already sees the seeded objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using OceanFinds;
using UnityEngine;
using Xunit;

namespace Ryverheim.Tests;

public class OceanFindsTests
{
    /// <summary>
    /// These are the four hashed keys that Wrecks writes. A wreck counts as marked only when Raid
    /// or Haul is nonzero, which the expectation of three watched wrecks bears out, and a find
    /// counts as unopened while Opened is zero.
    /// </summary>
    private static readonly int Raid = "oceanfinds_raid".GetStableHashCode();
    private static readonly int Haul = "oceanfinds_haul".GetStableHashCode();
    private static readonly int Tag = "oceanfinds_tag".GetStableHashCode();
    private static readonly int Opened = "oceanfinds_opened".GetStableHashCode();

    /// <summary>
    /// This reads a static field by name through AccessTools; GetValue(null) only works for static
    /// fields, and a renamed field makes this throw.
    /// </summary>
    private static T Field<T>(Type type, string name) =>
        (T)AccessTools.Field(type, name).GetValue(null);

    /// <summary>
    /// The plug-in's keep-candidate index is reached through its type's full name in the plug-in
    /// assembly, so tests can read it and also remove entries to simulate a lost write.
    /// </summary>
    private static HashSet<ZDOID> Index() =>
        Field<HashSet<ZDOID>>(typeof(RyverheimPlugin).Assembly.GetType("Ryverheim.OceanFindsScanFix"), "keepCandidates");

    /// <summary>Three marked wrecks, one calm one, two unopened finds, an opened one and an empty one.</summary>
    private static ZDO[] Wrecks(Host host)
    {
        // The world is created first so that ZDOMan.instance is available for the objects made
        // below.
        host.World();
        var zdos = ZDOMan.instance;
        ZDO Make() => zdos.CreateNewZDO(Vector3.zero);
        var wrecks = new[] { Make(), Make(), Make(), Make(), Make() };
        wrecks[0].Set(Raid, 1);
        wrecks[1].Set(Raid, 1);
        wrecks[2].Set(Haul, 1);
        // Wreck 3 carries both keys set to zero. The audit's expected=3 in the repair test shows
        // that zero values don't make a candidate.
        wrecks[3].Set(Raid, 0);
        wrecks[3].Set(Haul, 0);
        // Three finds with Opened set to 0, 0 and 1 give two unopened finds; each has a tag and a
        // one-byte item blob.
        foreach (var open in new[] { 0L, 0L, 1L })
        {
            var find = Make();
            find.Set(Tag, "Amber");
            find.Set(ZDOVars.s_items, new byte[] { 1 });
            find.Set(Opened, open);
        }
        // This object has a tag but no items, so the open scan's candidates=4 counts it alongside
        // the three finds while unopened stays at 2.
        Make().Set(Tag, "Empty");
        return wrecks;
    }

    [Fact]
    public void FastScanFillsTheModsListsAndIndexesLaterWrites()
    {
        using var host = new Host();
        var wrecks = Wrecks(host);
        host.Load(Host.OceanFinds);
        // One second of simulated time is enough for the first scan to run.
        host.Run(1);
        Assert.Contains("OceanFinds fast scan ready", host.Log);
        // Both lists are sorted by ID before comparing, so the order of the mod's list doesn't
        // affect the check.
        Assert.Equal(wrecks.Take(3).Select(w => w.m_uid).OrderBy(id => id.ID), Field<List<ZDOID>>(typeof(Keep), "watched").OrderBy(id => id.ID));
        Assert.Equal(2, Field<List<ZDOID>>(typeof(Finds), "unopened").Count);
        Assert.Contains("OceanFinds fast scan open: candidates=4 unopened=2", host.Log);
        // One event fires for each of the three watched wrecks.
        Assert.Equal(3, host.Count("event fired."));
        // Marking wreck 4 after the first scan is a later write that the index has to catch
        // without a full rescan.
        wrecks[4].Set(Raid, 1);
        // The next keep scan reports four candidates (wrecks 0, 1, 2 and 4) but only one newly
        // watched, because the three that already fired are dropped.
        host.Run(31);
        Assert.Contains(wrecks[4].m_uid, Index());
        Assert.Contains("OceanFinds fast scan keep: candidates=4 watched=1", host.Log);
        // The mod fires each wreck once and never runs its own slow scan.
        Assert.Equal(4, host.Count("event fired."));
        Assert.DoesNotContain("slow keep scan", host.Log);
        // Another 30 s reaches the audit, which logs ok exactly once because the index still
        // matches.
        host.Run(30);
        Assert.Equal(1, host.Count("OceanFinds keep audit ok"));
    }

    [Fact]
    public void TheAuditRepairsAnIndexThatLostAWrite()
    {
        using var host = new Host();
        var wrecks = Wrecks(host);
        host.Load(Host.OceanFinds);
        // After the second scan the fired wrecks are no longer watched, so only the audit can
        // bring a lost one back.
        host.Run(31);
        // Taking wreck 1 out of the index simulates a write the index missed.
        Index().Remove(wrecks[1].m_uid);
        host.Run(30);
        // Expected counts the three marked wrecks and indexed counts the two left, so one is
        // missing; the audit adds it back.
        Assert.Contains("OceanFinds keep audit mismatch: expected=3 indexed=2 missing=1 extra=0 repaired=True", host.Log);
        Assert.Contains(wrecks[1].m_uid, Index());
    }

    [Fact]
    public void ResetEmptiesTheIndex()
    {
        using var host = new Host();
        Wrecks(host);
        host.Load(Host.OceanFinds);
        host.Run(1);
        // Resetting the game's extra data has to empty the plug-in's index straight away, before
        // any frame runs.
        ZDOExtraData.Reset();
        Assert.Empty(Index());
        host.Run(30);
        // The next keep scan then finds no candidates at all.
        Assert.Contains("OceanFinds fast scan keep: candidates=0 watched=0 ms=", host.Log);
        Assert.Contains("seed=False", host.Log);
    }

    [Fact]
    public void AnotherVersionOfTheModIsLeftUnpatched()
    {
        using var host = new Host();
        Wrecks(host);
        // The mod is loaded through the Chainloader directly so its metadata can be replaced
        // before the plug-in loads; host.Load() is then called with no mod argument.
        Chainloader.Load(new[] { Host.OceanFinds });
        // Metadata is set by reflection to the same GUID and name with an older version, so only
        // the version check differs.
        typeof(PluginInfo).GetProperty("Metadata").SetValue(Chainloader.PluginInfos["bruceirons.OceanFinds"],
            new BepInPlugin("bruceirons.OceanFinds", "OceanFinds", "0.7.49"));
        host.Load();
        host.Run(1);
        Assert.Contains("OceanFinds 0.7.49 is not the verified 0.7.50: fast scan off, OceanFinds runs unchanged.", host.Log);
        // Nothing is patched under the plug-in's Harmony id, and the mod's own slow scan watches
        // the three marked wrecks.
        Assert.Empty(Host.Patched("ryverheim.physics.oceanfinds"));
        Assert.Contains("OceanFinds: slow keep scan watched=3", host.Log);
    }

    /// <summary>
    /// This Harmony prefix throws, so every call to GetAllZDOIDsWithHash fails while the patch is
    /// in place.
    /// </summary>
    private static bool LoseIndex() => throw new InvalidOperationException("index lost");

    [Fact]
    public void AFailureSwitchesTheFastScanOffForTheSession()
    {
        using var host = new Host();
        Wrecks(host);
        host.Load(Host.OceanFinds);
        var failing = new Harmony("tests.failing-index");
        // The patch goes on after Load, so the plug-in's setup succeeds and the failure hits the
        // first scan.
        failing.Patch(AccessTools.Method(typeof(ZDOExtraData), nameof(ZDOExtraData.GetAllZDOIDsWithHash)),
            prefix: new HarmonyMethod(typeof(OceanFindsTests), nameof(LoseIndex)));
        try
        {
            host.Run(1);
        }
        finally
        {
            // The patch is removed in finally so the failure can't reach later tests. From this
            // point the method works again, which lets the rest of the test show that the fast
            // scan stays off anyway.
            failing.UnpatchSelf();
        }
        Assert.Contains("OceanFinds fast scan failed, switched off for this session", host.Log);
        host.Run(31);
        Assert.DoesNotContain("OceanFinds fast scan keep:", host.Log);
        Assert.Contains("OceanFinds: slow keep scan watched=3", host.Log);
    }
}
