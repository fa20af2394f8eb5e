// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin, the Chainloader, config
// files and log sources, plus HarmonyX's UnpatchSelf, which ships with the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Only a GUID and flags are taken here, so no version is ever compared. BepInEx's
        /// BepInDependency can also carry a minimum version, and its loader checks it.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder is the working directory.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>Logger and Config are made from the class's BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Finds each BaseUnityPlugin with BepInPlugin in the assemblies, orders them so that each
        /// comes after the plug-ins it depends on (a missing soft dependency is skipped; a missing
        /// hard one keeps the plug-in from loading), and creates each on its own GameObject.
        /// </summary>
        public static void Load(IEnumerable<Assembly> assemblies)
        {
            // Plug-ins come only from the assemblies passed in. BepInEx finds them by scanning the
            // DLL files in its plugins folder.
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is not null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (PluginInfos.ContainsKey(guid) || !visiting.Add(guid)) return;
                var type = found[guid];
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (found.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID);
                    else if (dependency.Flags == BepInDependency.DependencyFlags.HardDependency)
                    {
                        Console.WriteLine($"[Error  :   BepInEx] {guid} is missing its dependency {dependency.DependencyGUID}");
                        return;
                    }
                }
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[guid] = info;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
            }
            foreach (var guid in found.Keys) Visit(guid);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console. In BepInEx a log source only raises an event, and the
        /// attached listeners, such as the console and the disk log, do the writing.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
