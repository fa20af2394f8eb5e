/*
 * Tests the RiversAndLakes Vulkan material audit, run through the Ryverheim loader with the
 * -force-vulkan switch. The tests cover which nearby renderers it inspects, how it swaps broken
 * slots for copies of the game's water material, and how it undoes that on shutdown or a scene
 * change. The classification, repair and copy rules are also checked directly. Each test builds a
 * fresh Host, so timers and the mods' static lists start as at launch.
 */
using System.Linq;
using System.Threading;
using HarmonyLib;
using RiversAndLakes.Gameplay;
using Ryverheim.ShaderFallback;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Ryverheim.Tests;

public class NearbyMaterialTests
{
    /// <summary>The game's water at -20 m, a river of the mod 10 m off, and a broken hull that is not the mod's.</summary>
    private static (MeshRenderer River, MeshRenderer Hull, MeshRenderer Water) World(Host host)
    {
        host.World();
        var water = Host.Quad("WaterSurface", new Vector3(-20, 0, 0), "Custom/Water");
        water.transform.SetParent(new GameObject("Water").transform, true);
        // The WaterVolume points at the game's water renderer, whose material the river's copy is
        // later built from.
        water.transform.parent.gameObject.AddComponent<WaterVolume>().m_waterSurface = water;
        var hull = Host.Quad("Shipwreck_hull", new Vector3(6, 0, 6), "Hidden/InternalErrorShader");
        // Registering a river plan before loading makes the mod build the river_surface renderer
        // that the final line picks out.
        PlanVolumeManager.Rivers.Add(new RiverPlan { Position = new Vector3(0, 0, 10) });
        host.Load(Host.RiversAndLakes);
        host.Run(0.1);
        return (Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Single(r => r.name == "river_surface"), hull, water);
    }

    [Fact]
    public void TheModsBrokenSlotsAreRepairedAndPutBackOnShutdown()
    {
        using var host = new Host("", "-force-vulkan");
        var (river, hull, water) = World(host);
        var original = river.sharedMaterial;
        var hullMaterial = hull.sharedMaterial;
        // 0.1 s plus 4.8 s keeps the clock just under 5 s, so the river still has its original
        // material; the next 0.2 s crosses that point and the audit runs.
        host.Run(4.8);
        Assert.Same(original, river.sharedMaterial);
        host.Run(0.2);
        // Three slots are unsupported but only two are replaced, since the hull is not the mod's
        // and keeps its material.
        Assert.Contains("Vulkan material audit complete radius=40m waterfalls=0 unsupported=3 replaced=2 repair=True", host.Log);
        var copy = river.sharedMaterial;
        Assert.Equal("WaterSurface_mat (Ryverheim Vulkan)", copy.name);
        Assert.Equal("Custom/Water", copy.shader.name);
        Assert.Equal("Sprites/Default", Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None).Single().sharedMaterial.shader.name);
        Assert.Same(hullMaterial, hull.sharedMaterial);
        host.Run(1);
        // The copy follows the game's water clock.
        Assert.Equal(water.sharedMaterial.GetFloat(Shader.PropertyToID("_WaterTime")), copy.GetFloat(Shader.PropertyToID("_WaterTime")), 0.11);
        Assert.True(copy.GetFloat(Shader.PropertyToID("_WaterTime")) > 5);
        // Destroying the plugin's object is the shutdown path: the original comes back and the
        // copy is destroyed, so it converts to false.
        Object.Destroy(host.Plugin.gameObject);
        Assert.Same(original, river.sharedMaterial);
        Assert.False(copy);
    }

    [Fact]
    public void OnlyBrokenRenderersWithin40mOfThePlayerAreAudited()
    {
        using var host = new Host("", "-force-vulkan");
        host.World();
        Host.Quad("hull_near", new Vector3(0, 0, 44), "Hidden/InternalErrorShader");
        Host.Quad("hull_far", new Vector3(0, 0, 46), "Hidden/InternalErrorShader");
        host.Load(Host.RiversAndLakes);
        // Both centres lie past 40 m, but each quad reaches 5 m toward the player: hull_near's
        // edge is at 39 m, inside the radius, and hull_far's is at 41 m, outside it.
        host.Run(5.1);
        Assert.Contains("Vulkan unsupported material path=hull_near", host.Log);
        Assert.DoesNotContain("path=hull_far", host.Log);
    }

    /// <summary>Makes each logged slot take longer than the audit's 2 ms slice.</summary>
    private static void Slow() => Thread.Sleep(3);

    [Fact]
    public void ASceneChangeDropsTheScanAndReleasesCopiesNoLongerInstalled()
    {
        using var host = new Host("", "-force-vulkan");
        var (river, _, _) = World(host);
        var original = river.sharedMaterial;
        var slow = new Harmony("tests.slow-zones");
        // The prefix on GetZone makes each slot slower than the audit's time slice, so a scan
        // spreads over several frames.
        slow.Patch(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetZone)), prefix: new HarmonyMethod(typeof(NearbyMaterialTests), nameof(Slow)));
        try
        {
            host.Run(6);
            var copy = river.sharedMaterial;
            Assert.NotSame(original, copy);
            // Something else puts the original back; the next audit starts 30 s after the first.
            river.sharedMaterial = original;
            host.Run(28.8);
            int logged = host.Count("Vulkan unsupported material");
            while (host.Count("Vulkan unsupported material") == logged) HostLoop.Frame(1f / 60);
            SceneManager.LoadScene("next");
            HostLoop.Frame(1f / 60);
            // The copy is no longer installed, so the scene change destroys it within one frame.
            Assert.False(copy);
            // The interrupted scan never reports completion.
            Assert.Equal(1, host.Count("Vulkan material audit complete"));
            host.Run(6);
            // A new audit starts after the scene change and completes within 6 s.
            Assert.Equal(2, host.Count("Vulkan material audit complete"));
        }
        finally
        {
            slow.UnpatchSelf();
        }
    }

    [Fact]
    public void ClassificationOrderAndRepairRule()
    {
        // A true first argument gives Particles whatever the rest says. With the second argument
        // true, a Lava material stays Compatible even on river_mist, while Mist gives Particles. A
        // Fall shader is Water regardless, and lake_bed is Water only when the second argument is
        // true.
        Assert.Equal(NearbyMaterialKind.Particles, NearbyMaterialPolicy.Classify(true, true, "RiversAndLakes/Water", "lava", "river"));
        Assert.Equal(NearbyMaterialKind.Compatible, NearbyMaterialPolicy.Classify(false, true, "RiversAndLakes/Water", "Lava", "river_mist"));
        Assert.Equal(NearbyMaterialKind.Particles, NearbyMaterialPolicy.Classify(false, true, "RiversAndLakes/Water", "Mist", "river"));
        Assert.Equal(NearbyMaterialKind.Water, NearbyMaterialPolicy.Classify(false, false, "RiversAndLakes/Fall", "m", "o"));
        Assert.Equal(NearbyMaterialKind.Water, NearbyMaterialPolicy.Classify(false, true, "Standard", "m", "lake_bed"));
        Assert.Equal(NearbyMaterialKind.Compatible, NearbyMaterialPolicy.Classify(false, false, "Standard", "m", "lake_bed"));
        // Repair is allowed only for the pattern true, true, false.
        Assert.True(NearbyMaterialPolicy.ShouldRepair(true, true, false));
        Assert.False(NearbyMaterialPolicy.ShouldRepair(false, true, false));
        Assert.False(NearbyMaterialPolicy.ShouldRepair(true, false, false));
        Assert.False(NearbyMaterialPolicy.ShouldRepair(true, true, true));
    }

    [Fact]
    public void MaterialCopyKeepsTextureTintAndQueueOrNamesWhatFailed()
    {
        using var host = new Host();
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        var lava = new Material(Shader.Find("RiversAndLakes/Lava")) { renderQueue = 2450 };
        lava.SetTexture("_MainTex", texture);
        lava.SetTextureOffset("_MainTex", new Vector2(0.5f, 0));
        lava.SetTextureScale("_MainTex", new Vector2(4, 4));
        lava.SetColor("_Color", new Color(1, 0.3f, 0, 1));
        // The copy carries over the texture with its offset and scale, the tint and the render
        // queue.
        var copy = MaterialCopy.TryCreate(lava, Shader.Find("Standard"), true, out var rejection);
        Assert.Null(rejection);
        Assert.Same(texture, copy.GetTexture("_MainTex"));
        Assert.Equal(new Vector2(4, 4), copy.GetTextureScale("_MainTex"));
        Assert.Equal(new Vector2(0.5f, 0), copy.GetTextureOffset("_MainTex"));
        Assert.Equal(new Color(1, 0.3f, 0, 1), copy.GetColor("_Color"));
        Assert.Equal(2450, copy.renderQueue);
        // A source with no main texture is refused and named main-tex.
        Assert.Null(MaterialCopy.TryCreate(new Material(Shader.Find("RiversAndLakes/Lava")), Shader.Find("Standard"), true, out rejection));
        Assert.Equal("main-tex", rejection);
        // With Unlit/Transparent as target and false as third argument, the copy is refused as
        // color.
        Assert.Null(MaterialCopy.TryCreate(lava, Shader.Find("Unlit/Transparent"), false, out rejection));
        Assert.Equal("color", rejection);
    }
}
