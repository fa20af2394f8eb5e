/*
 * These tests check the plug-in's cap on physics steps per frame, which is set from the [Physics]
 * text passed to Host. The cap is applied as Time.maximumDeltaTime, equal to steps times
 * fixedDeltaTime. It is applied again when the setting or fixedDeltaTime changes, watched for
 * outside overwrites and restored on quit. HostLoop.Frame feeds a single frame of a given length,
 * while host.Run advances whole seconds.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Ryverheim.Tests;

public class PhysicsTests
{
    /// <summary>
    /// With the 0.02 s fixed step, three steps give a 0.06 s limit, as the first test's log line
    /// shows.
    /// </summary>
    private const string Three = "[Physics]\nMaxPhysicsStepsPerFrame = 3\n";

    [Fact]
    public void CapCutsSlowFramesAndTheSummaryCountsThem()
    {
        using var host = new Host(Three);
        host.Load();
        // The loop runs 600 frames of 1/60 s, except that every hundredth frame up to 500 lasts
        // 0.25 s, giving five slow frames that the summary's clipped count must match.
        for (int frame = 1; frame <= 600; ++frame)
            HostLoop.Frame(frame % 100 == 0 && frame <= 500 ? 0.25f : 1f / 60);
        Assert.Contains("Physics steps=3, fixedDeltaTime=0.02 s, maximumDeltaTime=0.06 s.", host.Log);
        var summary = Regex.Match(host.Log, @"steps=3 game_s=\S+ real_s=\S+ game/real=(\S+) frames=\d+ clipped=(\d+) fixed/frame=(\S+)");
        Assert.True(summary.Success, host.Log);
        Assert.Equal("5", summary.Groups[2].Value);
        // Each slow frame runs 0.06 s of game time instead of 0.25 s.
        Assert.InRange(double.Parse(summary.Groups[1].Value), 0.89, 0.92);
        // Game time is 595/60 + 5 × 0.06 ≈ 10.22 s, which is about 511 fixed steps of 0.02 s over
        // 600 frames, or roughly 0.85 per frame.
        Assert.InRange(double.Parse(summary.Groups[3].Value), 0.8, 0.9);
    }

    [Fact]
    public void ShutdownRestoresTheLimitAndRemovesEveryPatch()
    {
        // Every preset is turned on and both mods are loaded on Vulkan, so quitting has many
        // patches to remove.
        using var host = new Host(Three + "[Intro]\nSkipIntroLogos = true\n[Preset]\nRequestClassicDistance = true\nMediumActivePointLights = true\n",
            "-force-vulkan");
        host.World();
        host.Load(Host.OceanFinds, Host.RiversAndLakes);
        host.Run(1);
        Assert.NotEmpty(Host.Patched());
        HostLoop.Quit();
        // 1/3 s is the limit that was in place before the plug-in changed it, and quitting puts it
        // back.
        Assert.Contains("Restored maximumDeltaTime=0.33333334 s.", host.Log);
        Assert.Equal(1f / 3, Time.maximumDeltaTime);
        Assert.Empty(Host.Patched());
    }

    [Fact]
    public void OutOfRangeStepsAreClampedWithAWarning()
    {
        // The setting of 15 is clamped to 10, which gives 10 × 0.02 = 0.2 s.
        using var host = new Host("[Physics]\nMaxPhysicsStepsPerFrame = 15\n");
        host.Load();
        Assert.Contains("Physics.MaxPhysicsStepsPerFrame value 15 is outside 0..10. Using 10.", host.Log);
        Assert.Equal(0.2f, Time.maximumDeltaTime, 5);
    }

    [Fact]
    public void AnOverwriteWarnsOnceWhileItLasts()
    {
        using var host = new Host(Three);
        host.Load();
        host.Run(0.1);
        // This is an outside write. The warning is logged once while it lasts; setting 0.06 back
        // ends it, so the later 0.4 warns again.
        Time.maximumDeltaTime = 0.5f;
        host.Run(1);
        Assert.Equal(1, host.Count("maximumDeltaTime overwritten: expected=0.06, observed=0.5."));
        Time.maximumDeltaTime = 0.06f;
        host.Run(0.1);
        Time.maximumDeltaTime = 0.4f;
        host.Run(0.1);
        Assert.Equal(1, host.Count("observed=0.4."));
    }

    [Fact]
    public void AChangedStepCountReappliesAndOffRestoresTheGamesLimit()
    {
        using var host = new Host(Three);
        host.Load();
        host.Run(0.1);
        // Changing the config entry takes effect on the next frame: 5 × 0.02 = 0.1 s.
        var steps = host.Entry<int>("Physics", "MaxPhysicsStepsPerFrame");
        steps.Value = 5;
        host.Run(0.1);
        Assert.Equal(0.1f, Time.maximumDeltaTime, 5);
        // Halving fixedDeltaTime makes the plug-in recompute the limit: 5 × 0.01 = 0.05 s.
        Time.fixedDeltaTime = 0.01f;
        host.Run(0.1);
        Assert.Contains("fixedDeltaTime changed: 0.02 -> 0.01 (external writer).", host.Log);
        Assert.Equal(0.05f, Time.maximumDeltaTime, 5);
        // Zero turns the override off and returns the 1/3 s limit found at load.
        steps.Value = 0;
        host.Run(0.1);
        Assert.Contains("Physics override off.", host.Log);
        Assert.Equal(1f / 3, Time.maximumDeltaTime);
    }

    [Fact]
    public void ShutdownLeavesAnotherWritersLimit()
    {
        using var host = new Host(Three);
        host.Load();
        host.Run(0.1);
        // Another writer changed the limit before quit, so the plug-in leaves 0.5 in place and
        // logs no restore.
        Time.maximumDeltaTime = 0.5f;
        HostLoop.Quit();
        Assert.Equal(0.5f, Time.maximumDeltaTime);
        Assert.DoesNotContain("Restored", host.Log);
    }
}
