// Stand-in for the Unity engine's clock, application and settings classes, scenes, Resources,
// Debug and AssetBundle: plain values and a simulated clock the host advances one frame at a time.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// deltaTime is the frame's real length times timeScale, cut to maximumDeltaTime; game time
    /// advances by it and real time by the uncut length.
    /// </summary>
    public static class Time
    {
        public static float maximumDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; }
        public static float timeScale { get; set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static double timeAsDouble { get; private set; }
        public static float time => (float)timeAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        internal static double fixedTimeAsDouble;

        internal static void Reset()
        {
            maximumDeltaTime = 1f / 3f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            deltaTime = unscaledDeltaTime = 0f;
            timeAsDouble = realtimeSinceStartupAsDouble = fixedTimeAsDouble = 0;
        }

        static Time() => Reset();

        internal static void Advance(float real)
        {
            unscaledDeltaTime = real;
            deltaTime = Math.Min(real * timeScale, maximumDeltaTime);
            timeAsDouble += deltaTime;
            realtimeSinceStartupAsDouble += real;
        }
    }

    public static class Application
    {
        public static bool isBatchMode => HostLoop.CommandLine.Contains("-batchmode");
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => HostLoop.CommandLine.Contains("-force-vulkan")
            ? Rendering.GraphicsDeviceType.Vulkan
            : Rendering.GraphicsDeviceType.Direct3D11;
    }

    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static int maximumLODLevel { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and inactive scene objects too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Shader.EnsureLoaded();
            return Object.Live.OfType<T>().ToArray();
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    /// <summary>An asset bundle; loading a shader from it finds the engine's shader of that name.</summary>
    public sealed class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => new() { name = System.IO.Path.GetFileName(path) };
        public T LoadAsset<T>(string name) where T : Object => Shader.Find(name) as T;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static int handle;
        internal static void Reset() => handle = 1;
        static SceneManager() => Reset();
        public static Scene GetActiveScene() => new() { handle = handle };
        /// <summary>A new scene gets a new handle.</summary>
        public static void LoadScene(string name) => ++handle;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
}
