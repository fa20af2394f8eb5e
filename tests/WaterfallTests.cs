/*
 * These tests cover the plug-in's Vulkan fallbacks for the RiversAndLakes waterfalls. Start plans
 * one fall per top and loads the mod, and Run lets the falls spawn. The tests then find objects by
 * name and check materials, shaders, patches under the Owner Harmony id and log lines. Cases
 * include when patching is skipped, the rollback on an unexpected call shape, shared fallback
 * materials surviving a release, the native band sheet and its repair, the renderer audit, and the
 * extras for the nearest two falls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Rendering;
using UnityEngine;
using Xunit;

namespace Ryverheim.Tests;

public class WaterfallTests
{
    /// <summary>
    /// This config line turns on the native band sheet, which the band tests build on.
    /// </summary>
    private const string Native = "[Compatibility]\nVulkanWaterfallNativeSheet = true\n";
    /// <summary>
    /// This is the Harmony id the plug-in's waterfall patches use; skip and rollback cases expect
    /// nothing left under it.
    /// </summary>
    private const string Owner = "ryverheim.physics.riversandlakes.waterfalls";

    /// <summary>The game's world with one waterfall planned per top, and the plug-in loaded with the mod.</summary>
    private static Player Start(Host host, params Vector3[] tops)
    {
        var player = host.World();
        // The falls are added to the mod's plan list before the mod loads.
        PlanVolumeManager.Falls.AddRange(tops.Select(top => new FallPlan { Top = top }));
        host.Load(Host.RiversAndLakes);
        return player;
    }

    private static T[] All<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID).Where(c => c.name == name).ToArray();

    private static T Under<T>(GameObject root, string name) where T : Component =>
        All<T>(name).SingleOrDefault(c => c.transform.IsChildOf(root.transform));

    private static GameObject Root(int index) =>
        All<MeshRenderer>("waterfall_sheet")[index].transform.parent.gameObject;

    [Fact]
    public void OnVulkanTheModsWaterfallsUseTheFallbacks()
    {
        using var host = new Host("", "-force-vulkan");
        Start(host, new Vector3(0, 8, 10));
        host.Run(1);
        Assert.Contains("Vulkan waterfall compatibility ready for RiversAndLakes 1.2.1.", host.Log);
        Assert.Contains("Selected waterfall sheet shader: Legacy Shaders/Transparent/Diffuse", host.Log);
        Assert.Contains("Selected waterfall mist/spray shader: Sprites/Default", host.Log);
        var sheet = All<MeshRenderer>("waterfall_sheet").Single().sharedMaterial;
        Assert.Equal("Ryverheim waterfall flow", sheet.name);
        // The sheet and the fall body share one fallback material, and every mist and impact
        // renderer gets the mist material.
        Assert.Same(sheet, All<MeshRenderer>("fall_body_water").Single().sharedMaterial);
        foreach (var mist in All<ParticleSystemRenderer>("waterfall_mist").Concat(All<ParticleSystemRenderer>("waterfall_impact")))
            Assert.Equal("Ryverheim waterfall mist", mist.sharedMaterial.name);
        Assert.True(sheet.shader.isSupported);
        Assert.True(All<ParticleSystemRenderer>("waterfall_mist").Single().sharedMaterial.shader.isSupported);
        var offset = sheet.GetTextureOffset("_MainTex");
        host.Run(0.1);
        // The texture offset changes within 0.1 s, which shows that the sheet scrolls.
        Assert.NotEqual(offset, sheet.GetTextureOffset("_MainTex"));
    }

    [Fact]
    public void OnSpritesTheSheetStreaksRunDownTheTextureAsTheOffsetDoes()
    {
        using var host = new Host("", "-force-vulkan");
        // With these two shaders destroyed, the sheet falls back to Sprites, where the streaks
        // move inside the texture itself.
        Object.Destroy(Shader.Find("Legacy Shaders/Transparent/Diffuse"));
        Object.Destroy(Shader.Find("Unlit/Transparent"));
        Start(host, new Vector3(0, 8, 10));
        host.Run(1);
        var streaks = (Texture2D)All<MeshRenderer>("waterfall_sheet").Single().sharedMaterial.GetTexture("_MainTex");
        var before = streaks.GetPixels32();
        host.Run(0.1);
        var after = streaks.GetPixels32();
        // The offset path samples v - 0.65 t, so a streak moves to higher rows: 0.1 s is about 4 rows.
        bool Moved(int rows) => Enumerable.Range(0, 64 * 64).All(i => after[i].Equals(before[(i + (64 - rows) * 64) % (64 * 64)]));
        // At 0.65 per second over 0.1 s across 64 rows, the shift is about 4.2 rows; any shift
        // from 1 to 8 passes, which allows slack in frame timing.
        Assert.Contains(Enumerable.Range(1, 8), Moved);
    }

    [Theory]
    [InlineData("")]
    [InlineData("", "-force-vulkan", "-batchmode")]
    [InlineData("[Compatibility]\nVulkanWaterfalls = false\n", "-force-vulkan")]
    public void NothingIsPatchedOffVulkanInBatchModeOrWhenSwitchedOff(string config, params string[] commandLine)
    {
        using var host = new Host(config, commandLine);
        Start(host, new Vector3(0, 8, 10));
        host.Run(6);
        Assert.Empty(Host.Patched(Owner));
        Assert.DoesNotContain("Ryverheim waterfall", host.Log);
        Assert.All(All<MeshRenderer>("waterfall_sheet"), sheet => Assert.Equal("RiversAndLakes fall sheet", sheet.sharedMaterial.name));
        // Switched off, the nearby material audit still runs.
        Assert.Equal(config.Length > 0, host.Log.Contains("Vulkan material audit complete"));
    }

    /// <summary>
    /// This replaces the registered PluginInfo for the mod's GUID with one that has the given
    /// version and instance.
    /// </summary>
    private static void Register(string version, BaseUnityPlugin instance)
    {
        var info = new PluginInfo();
        typeof(PluginInfo).GetProperty("Metadata").SetValue(info, new BepInPlugin("com.bogey.riversandlakes", "RiversAndLakes", version));
        typeof(PluginInfo).GetProperty("Instance").SetValue(info, instance);
        Chainloader.PluginInfos["com.bogey.riversandlakes"] = info;
    }

    [Fact]
    public void OnlyTheVerifiedBuildIsPatched()
    {
        using (var host = new Host("", "-force-vulkan"))
        {
            Chainloader.Load(new[] { Host.RiversAndLakes });
            // The instance is the real mod's, but the version is not the verified one.
            Register("1.2.0", Chainloader.PluginInfos["com.bogey.riversandlakes"].Instance);
            host.Load();
            Assert.Contains("Waterfall fallback skipped for an unverified RiversAndLakes build.", host.Log);
            Assert.Empty(Host.Patched(Owner));
        }
        using (var host = new Host("", "-force-vulkan"))
        {
            // Right version, but the plug-in's assembly has another module id.
            Chainloader.Load(new[] { Host.OceanFinds });
            Register("1.2.1", Chainloader.PluginInfos["bruceirons.OceanFinds"].Instance);
            host.Load();
            Assert.Contains("Waterfall fallback skipped for an unverified RiversAndLakes build.", host.Log);
            Assert.Empty(Host.Patched(Owner));
        }
    }

    /// <summary>Another patch that makes Spawn ask for FallAvailable twice.</summary>
    private static IEnumerable<CodeInstruction> AskTwice(IEnumerable<CodeInstruction> code) =>
        code.Prepend(new CodeInstruction(OpCodes.Pop))
            .Prepend(new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(WaterShaderBundle), "FallAvailable")));

    [Fact]
    public void AMismatchedCallShapeRollsEverythingBack()
    {
        using var host = new Host("", "-force-vulkan");
        host.World();
        PlanVolumeManager.Falls.Add(new FallPlan { Top = new Vector3(0, 8, 10) });
        var other = new Harmony("tests.other-mod");
        // The other mod's transpiler is applied before the plug-in loads.
        other.Patch(AccessTools.Method(typeof(WaterfallSheets), "Spawn"), transpiler: new HarmonyMethod(typeof(WaterfallTests), nameof(AskTwice)));
        try
        {
            host.Load(Host.RiversAndLakes);
            host.Run(1);
        }
        finally
        {
            other.UnpatchSelf();
        }
        Assert.Contains("Waterfall fallback unavailable: Unexpected call count: get_FallAvailable", host.Log);
        Assert.Empty(Host.Patched(Owner));
        // After the rollback, no waterfall sheet exists.
        Assert.Empty(All<MeshRenderer>("waterfall_sheet"));
    }

    [Fact]
    public void OnlyTheFallbacksCountAsSharedSoAReleaseKeepsThem()
    {
        using var host = new Host("", "-force-vulkan");
        Start(host, new Vector3(0, 8, 10), new Vector3(10, 8, 10));
        host.Run(1);
        // The second fall's materials are taken so that releasing the first root can show that
        // shared ones survive.
        var sheet = All<MeshRenderer>("waterfall_sheet")[1].sharedMaterial;
        var mist = All<ParticleSystemRenderer>("waterfall_mist")[1].sharedMaterial;
        Assert.True(WaterShaderBundle.IsSharedMaterial(sheet));
        Assert.True(WaterShaderBundle.IsSharedMaterial(mist));
        // A fresh material with the same shader is not shared, so the check looks at the object
        // itself and not at its shader.
        Assert.False(WaterShaderBundle.IsSharedMaterial(new Material(Shader.Find("Sprites/Default"))));
        WaterfallSheets.Release(Root(0));
        // Unity's bool conversion is false for destroyed objects; both materials are still alive.
        Assert.True(sheet);
        Assert.True(mist);
    }

    [Fact]
    public void NativeBandsAreBuiltAnimatedAndHideTheSheet()
    {
        using var host = new Host(Native, "-force-vulkan");
        Start(host, new Vector3(0, 8, 10));
        host.Run(1);
        var sheet = All<MeshRenderer>("waterfall_sheet").Single();
        var band = Under<MeshRenderer>(sheet.gameObject, "ryverheim_waterfall_band_sheet");
        Assert.Contains("Selected waterfall band shader: Legacy Shaders/Transparent/Diffuse", host.Log);
        Assert.Contains($"Waterfall band sheet {Root(0).name}/waterfall_sheet/ryverheim_waterfall_band_sheet uses shader=", host.Log);
        // The original sheet renderer is turned off while its band child draws.
        Assert.False(sheet.enabled);
        Assert.True(band.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        var frame = band.sharedMaterial.GetTexture("_MainTex");
        host.Run(0.2);
        // Bands animate by swapping the frame texture, so after 0.2 s the texture is a different
        // object.
        Assert.NotSame(frame, band.sharedMaterial.GetTexture("_MainTex"));
    }

    [Fact]
    public void ReleasedOrClearedSheetsDropTheirBands()
    {
        using var host = new Host(Native, "-force-vulkan");
        Start(host, new Vector3(0, 8, 10), new Vector3(10, 8, 10));
        host.Run(1);
        var bands = new[] { 0, 1 }.Select(fall => Under<MeshRenderer>(Root(fall), "ryverheim_waterfall_band_sheet")).ToArray();
        Assert.All(bands, band => Assert.True(band));
        WaterfallSheets.Release(Root(0));
        // Release destroys only the released fall's band, and Clear destroys the rest.
        Assert.False(bands[0]);
        Assert.True(bands[1]);
        WaterfallSheets.Clear();
        Assert.False(bands[1]);
    }

    [Theory]
    [InlineData("true", false)]
    [InlineData("false", true)]
    public void TheOriginalSheetIsHiddenAsConfigured(string hide, bool shown)
    {
        using var host = new Host($"[Compatibility]\nVulkanWaterfallHideOriginalSheet = {hide}\n", "-force-vulkan");
        Start(host, new Vector3(0, 8, 10));
        host.Run(4);
        Assert.Equal(shown, All<MeshRenderer>("waterfall_sheet").Single().enabled);
    }

    [Fact]
    public void ABrokenBandBindingIsRepaired()
    {
        using var host = new Host(Native, "-force-vulkan");
        Start(host, new Vector3(0, 8, 10));
        host.Run(1);
        var band = All<MeshRenderer>("ryverheim_waterfall_band_sheet").Single();
        var material = band.sharedMaterial;
        // The next run puts the band's own material back and counts one repair.
        band.sharedMaterial = new Material(Shader.Find("Standard"));
        host.Run(0.3);
        Assert.Same(material, band.sharedMaterial);
        Assert.Contains("Waterfall band bindings repairs=1 last=", host.Log);
        // Once the material itself is destroyed, the repair gives the band a new foam-bands
        // material.
        Object.Destroy(material);
        host.Run(0.3);
        Assert.True(band.sharedMaterial);
        Assert.Equal("Ryverheim waterfall foam bands", band.sharedMaterial.name);
    }

    [Fact]
    public void TheRendererAuditListsSheetsBandsAndNearbyRenderers()
    {
        using var host = new Host(Native, "-force-vulkan");
        Start(host, new Vector3(0, 8, 10), new Vector3(500, 8, 500));
        // No audit runs by 4.5 s, and one has run by 5.5 s. The fall at (500, 8, 500) lies beyond
        // the 80 m range, so it is never listed.
        host.Run(4.5);
        Assert.DoesNotContain("Renderer audit", host.Log);
        host.Run(1);
        Assert.Contains($"Renderer audit {Root(0).name}/waterfall_sheet id=", host.Log);
        Assert.Contains("source=RaL freshwater Spawn/bands-active", host.Log);
        Assert.Contains("source=Ryverheim band material", host.Log);
        Assert.Contains($"Renderer audit {Root(0).name}/waterfall_mist id=", host.Log);
        Assert.DoesNotContain($"Renderer audit {Root(1).name}", host.Log);
        Assert.Matches(@"Renderer audit done: \d+ line\(s\) within 80 m\.", host.Log);
    }

    [Fact]
    public void ExtrasFollowTheNearestTwoAndEmitWithin30m()
    {
        using var host = new Host(Native + "WaterfallParallaxBands = true\nWaterfallImpactFoam = true\nWaterfallCascadeFoam = true\n", "-force-vulkan");
        // The falls sit at z = 10, 20 and −25, and only the nearest two get the veil and both
        // foams.
        var player = Start(host, new Vector3(0, 8, 10), new Vector3(0, 8, 20), new Vector3(0, 8, -25));
        string[] Extras(int fall) => new[] { "ryverheim_waterfall_veil", "ryverheim_waterfall_impact_foam", "ryverheim_waterfall_cascade_foam" }
            .Where(name => Under<Transform>(Root(fall), name)).ToArray();
        bool Emitting(int fall) => Under<ParticleSystem>(Root(fall), "ryverheim_waterfall_impact_foam").emission.enabled;
        host.Run(1);
        Assert.Equal(3, Extras(0).Length);
        Assert.Equal(3, Extras(1).Length);
        Assert.Empty(Extras(2));
        Assert.True(Emitting(0));
        // From z = −5, the falls at z = 10 and −25 are the nearest two, so the fall at z = 20
        // loses its extras.
        player.transform.position = new Vector3(0, 0, -5);
        host.Run(1);
        Assert.Empty(Extras(1));
        Assert.Equal(3, Extras(2).Length);
        // From z = 42, the falls at z = 20 and 10 are the nearest two, so the fall at −25 drops
        // out.
        player.transform.position = new Vector3(0, 0, 42);
        host.Run(1);
        Assert.Empty(Extras(2));
        // The first is 32 m off: still chosen, but past the 30 m of emission.
        Assert.False(Emitting(0));
        Assert.True(Emitting(1));
    }
}
