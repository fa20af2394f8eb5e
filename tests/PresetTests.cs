/*
 * These tests check the [Intro], [Preset] and [Diagnostics] options against the game's classes
 * inside Host. They cover the intro skip, a Classic simulation distance synced whatever the menu
 * holds, and a light limit of 15 held after settings are applied. They also cover the ten-second
 * quality-settings line, with and without a world, and the reserved-preset log. The last test
 * calls the private DescribeDistance by reflection and needs no Host.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Ryverheim.Tests;

public class PresetTests
{
    [Fact]
    public void SkipIntroLogosClearsTheLoadersLogos()
    {
        using var host = new Host("[Intro]\nSkipIntroLogos = true\n");
        host.World();
        host.Load();
        host.Run(0.1);
        Assert.Contains("SceneLoader: intro logos skipped.", host.Log);
        Assert.DoesNotContain("showing intro logos", host.Log);
    }

    [Fact]
    public void RequestClassicDistanceSyncsClassicWhateverTheMenuSays()
    {
        using var host = new Host("[Preset]\nRequestClassicDistance = true\n");
        host.World();
        // The menu is set to index 4, which is VeryHigh in the last test's table, yet the synced
        // distance is still the Classic instance.
        GraphicsSettingsManager.Instance.m_simulationDistance = 4;
        host.Load();
        host.Run(0.1);
        Assert.Same(SimulationDistance.OriginalDistance, ZNet.instance.GetSyncedSimulationDistance());
    }

    [Fact]
    public void MediumActivePointLightsHoldsFifteenAfterEachApply()
    {
        using var host = new Host("[Preset]\nMediumActivePointLights = true\n");
        host.World();
        host.Load();
        // The limit of 15 holds right after load and again after the game applies settings with
        // point lights set to 3.
        Assert.Equal(15, LightLod.m_lightLimit);
        host.Run(0.1);
        GraphicsSettingsManager.Instance.m_pointLights = 3;
        GraphicsSettingsManager.Instance.ApplySettings();
        Assert.Equal(15, LightLod.m_lightLimit);
    }

    [Fact]
    public void QualitySettingsAreLoggedEveryTenSeconds()
    {
        using var host = new Host("[Diagnostics]\nLogQualitySettings = true\n");
        // Place mode turned on here shows up as buildTool=equipped in the logged line.
        host.World().m_placeMode = true;
        host.Load();
        // 10.1 s is just past the ten-second logging interval.
        host.Run(10.1);
        Assert.Matches(@"QualitySettings \S+ menuDrawDistance=Medium/224m syncedDrawDistance=Medium/224m instances=0 buildTool=equipped lodBias=1 pixelLightCount=4 shadowDistance=150 .* activePointLights=25 .* resolution=1920x1080 targetFrameRate=-1", host.Log);
    }

    [Fact]
    public void TelemetryReadsUnavailableBeforeAWorldExists()
    {
        // Without host.World(), the telemetry reports unavailable and instances=-1.
        using var host = new Host("[Diagnostics]\nLogQualitySettings = true\n");
        host.Load();
        host.Run(10.1);
        Assert.Contains("menuDrawDistance=unavailable syncedDrawDistance=unavailable instances=-1 buildTool=unavailable", host.Log);
    }

    [Fact]
    public void TheReservedPresetIsLoggedAtStartAndOnChange()
    {
        using var host = new Host("[Preset]\nProfile = Potato\n");
        var plugin = host.Load();
        Assert.Contains("Reserved preset: Potato.", host.Log);
        // The private preset entry is read by reflection, and its Value is set to an enum parsed
        // from the property's own type. The new log line appears right after the set, with no
        // frame run in between.
        var entry = AccessTools.Field(typeof(RyverheimPlugin), "preset").GetValue(plugin);
        var value = entry.GetType().GetProperty("Value");
        value.SetValue(entry, Enum.Parse(value.PropertyType, "High"));
        Assert.Contains("Reserved preset: High.", host.Log);
    }

    [Fact]
    public void DescribeDistanceNamesEachPresetAndCustom()
    {
        var describe = AccessTools.Method(typeof(RyverheimPlugin), "DescribeDistance");
        string Describe(SimulationDistance distance) => (string)describe.Invoke(null, new object[] { distance });
        var names = new[] { "Low/160m", "Medium/224m", "Classic/288m", "High/352m", "VeryHigh/416m", "Ultra/544m" };
        // Indexes 0 to 5 map to the six preset names with their distances.
        for (int index = 0; index < names.Length; ++index)
            Assert.Equal(names[index], Describe(SimulationDistance.GetSimulationDistance(index)));
        // An instance built through the non-public constructor is not one of the presets, so it is
        // described as Custom with its distance.
        var custom = (SimulationDistance)Activator.CreateInstance(typeof(SimulationDistance),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { 5, 1, false }, null);
        Assert.Equal("Custom/416m", Describe(custom));
    }
}
