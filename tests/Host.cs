// Test helper: a fresh game folder, engine and loader per test, the console captured as the log.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ryverheim.Tests;

internal sealed class Host : IDisposable
{
    internal static readonly Assembly OceanFinds = typeof(global::OceanFinds.Keep).Assembly;
    internal static readonly Assembly RiversAndLakes = typeof(global::RiversAndLakes.Rendering.WaterShaderBundle).Assembly;
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    private readonly string previous = Directory.GetCurrentDirectory();
    private readonly string folder = Directory.CreateTempSubdirectory("ryverheim").FullName;

    /// <summary>config holds the lines of ryverheim.physics.cfg; commandLine the game's switches.</summary>
    internal Host(string config = "", params string[] commandLine)
    {
        Directory.SetCurrentDirectory(folder);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "ryverheim.physics.cfg"), config);
        Console.SetOut(log);
        HostLoop.Reset(commandLine);
        Chainloader.PluginInfos.Clear();
        // The mods keep static state for the process, as they do in the game: start each test
        // with the state of a fresh launch.
        foreach (var type in new[] { OceanFinds, RiversAndLakes }.SelectMany(a => a.GetTypes()))
            foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.Name == "lastScan") field.SetValue(null, -30f);
                else if (field.GetValue(null) is IEnumerable and not string)
                    field.FieldType.GetMethod("Clear")?.Invoke(field.GetValue(null), null);
    }

    internal string Log => log.ToString();

    internal int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    internal RyverheimPlugin Plugin => (RyverheimPlugin)Chainloader.PluginInfos["ryverheim.physics"].Instance;

    /// <summary>The game's own objects: scene loader, settings, session, scene and the local player.</summary>
    internal Player World()
    {
        new GameObject("SceneLoader").AddComponent<SceneLoader>();
        new GameObject("GraphicsSettingsManager").AddComponent<GraphicsSettingsManager>();
        new GameObject("_NetScene").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        return new GameObject("Player").AddComponent<Player>();
    }

    /// <summary>A flat 10 m square at position with one material on the given shader.</summary>
    internal static MeshRenderer Quad(string name, Vector3 position, string shader)
    {
        var obj = new GameObject(name);
        obj.transform.position = position;
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) };
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
        mesh.RecalculateBounds();
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = obj.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find(shader)) { name = name + "_mat" };
        return renderer;
    }

    internal RyverheimPlugin Load(params Assembly[] mods)
    {
        Chainloader.Load(mods.Append(typeof(RyverheimPlugin).Assembly));
        return Plugin;
    }

    internal void Run(double seconds, float frame = 1f / 60)
    {
        for (double time = 0; time < seconds; time += frame) HostLoop.Frame(frame);
    }

    internal ConfigEntry<T> Entry<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T), "");

    /// <summary>Methods that still carry a patch (Harmony also lists ones whose patches were removed).</summary>
    internal static MethodBase[] Patched(string owner = null) => Harmony.GetAllPatchedMethods()
        .Where(method => Harmony.GetPatchInfo(method)?.Owners.Any(o => owner == null || o == owner) == true).ToArray();

    public void Dispose()
    {
        HostLoop.Quit();
        Console.SetOut(console);
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(folder, true);
    }
}
