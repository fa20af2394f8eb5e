/*
 * Caps how many fixed physics steps one slow frame can run by setting Unity's
 * Time.maximumDeltaTime to the configured step count times fixedDeltaTime, and puts the earlier
 * cap back when the count is zero or the plugin is destroyed. Awake binds the settings, installs
 * the optional Harmony patches, applies the cap and opens the first timing window. Each Update
 * checks whether other code changed either time value, re-applies the cap when a setting changes,
 * counts frames cut short by the cap and logs a summary every ten real seconds. FixedUpdate counts
 * physics steps for that summary.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ryverheim;

[BepInPlugin("ryverheim.physics", "Dorvivio: Ryverheim", "0.3.24")]
[BepInDependency("bruceirons.OceanFinds", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.bogey.riversandlakes", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class RyverheimPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Only logged when it changes; no setting reads it.
    /// </summary>
    private enum Preset
    {
        Off,
        Potato,
        Normal,
        High,
    }
    
    /// <summary>
    /// Each index matches GetSimulationDistance(index), and DescribeDistance checks one preset per
    /// name.
    /// </summary>
    private static readonly string[] DistanceNames = { "Low", "Medium", "Classic", "High", "VeryHigh", "Ultra" };

    /// <summary>
    /// Zero turns the override off; any other value is multiplied by fixedDeltaTime to get the cap.
    /// </summary>
    private ConfigEntry<int> steps = null!;
    private int lastSteps = -1;
    /// <summary>
    /// True while the cap in Time.maximumDeltaTime was written here, so RestoreLimit writes back
    /// only a value this plugin replaced.
    /// </summary>
    private bool ownsLimit;
    /// <summary>
    /// previousLimit is the cap before the override, appliedLimit is the value written, and
    /// lastFixedDelta is the fixedDeltaTime that value was computed from.
    /// </summary>
    private float previousLimit, appliedLimit, lastFixedDelta;
    private ConfigEntry<bool> logGraphics = null!;
    private ConfigEntry<Preset> preset = null!;
    /// <summary>
    /// Each patch field stays null unless its feature is enabled and its target method is found;
    /// OnDestroy removes whichever are set.
    /// </summary>
    private Harmony? introPatch;
    private Harmony? distancePatch;
    private Harmony? lightPatch;
    private Harmony? oceanPatch;
    /// <summary>
    /// Holds whether last frame's cap was overwritten, so a run of overwritten frames logs one
    /// warning.
    /// </summary>
    private bool warned;
    /// <summary>
    /// Set by the config event and cleared by Update on the main thread.
    /// </summary>
    private volatile bool settingChanged;
    private double startGame, startReal;
    private int frames, fixedSteps, clipped;

    /// <summary>
    /// Used both as a postfix and as a direct call, so the limit of 15 holds after each time the
    /// game applies its light settings.
    /// </summary>
    private static void ApplyMediumLights() => LightLod.m_lightLimit = 15;

    /// <summary>
    /// Postfix that replaces whatever distance the game would have requested.
    /// </summary>
    private static void RequestClassic(ref SimulationDistance __result) => __result = SimulationDistance.OriginalDistance;

    /// <summary>
    /// The first preset whose near, far and classic values all match gives the name, otherwise
    /// "Custom". The width is (2 × total + 1) × 32 m, so a total of 4 gives 9 × 32 = 288 m.
    /// </summary>
    private static string DescribeDistance(SimulationDistance distance)
    {
        string name = "Custom";
        for (int index = 0; index < DistanceNames.Length; ++index)
        {
            SimulationDistance candidate = SimulationDistance.GetSimulationDistance(index);
            if (candidate.NearSimulationDistance == distance.NearSimulationDistance
                && candidate.FarSimulationDistance == distance.FarSimulationDistance
                && candidate.IsClassic == distance.IsClassic)
            {
                name = DistanceNames[index];
                break;
            }
        }
        return $"{name}/{(2 * distance.TotalSimulationDistance + 1) * 32}m";
    }

    /// <summary>
    /// Each part reports "unavailable", or -1 for instances, when its singleton is null, so this
    /// can run in menus before a world loads.
    /// </summary>
    private static string SceneTelemetry()
    {
        Player player = Player.m_localPlayer;
        string buildTool = null == player
            ? "unavailable"
            : player.InPlaceMode()
                || player.InRepairMode()
                || null != player.GetBuildTool()
                || null != player.RightItem?.m_shared?.m_buildPieces
                || null != player.LeftItem?.m_shared?.m_buildPieces
                    ? "equipped"
                    : "stowed";

        GraphicsSettingsManager? manager = GraphicsSettingsManager.Instance;
        string localDistance = null == manager ? "unavailable" : DescribeDistance(manager.GetSimulationDistance());

        ZNet? network = ZNet.instance;
        string syncedDistance = null == network ? "unavailable" : DescribeDistance(network.GetSyncedSimulationDistance());

        int instances = ZNetScene.instance == null ? -1 : ZNetScene.instance.NrOfInstances();

        return $"menuDrawDistance={localDistance} syncedDrawDistance={syncedDistance} instances={instances} buildTool={buildTool}";
    }

    /// <summary>
    /// Stores game time and real time together, so the summary's game/real ratio shows how much
    /// time the cap dropped.
    /// </summary>
    private void BeginWindow()
    {
        startGame = Time.timeAsDouble;
        startReal = Time.realtimeSinceStartupAsDouble;
        frames = fixedSteps = clipped = 0;
    }

    private void LogPreset(object? sender, EventArgs args) =>
        Logger.LogInfo($"Reserved preset: {preset.Value}.");

    private void Awake()
    {
        // Each waterfall option is read once here, so a later edit has no effect until the next
        // launch.
        bool fallback = Config.Bind("Compatibility", "VulkanWaterfalls", true,
            "Use client-side fallback materials for unsupported RiversAndLakes 1.2.1 waterfalls on Vulkan. Restart to change.").Value;
        bool nativeSheet = Config.Bind("Compatibility", "VulkanWaterfallNativeSheet", false,
            "Experimental freshwater sheet with animated foam bands. Requires VulkanWaterfalls. Restart to change.").Value;
        bool hideOriginal = Config.Bind("Compatibility", "VulkanWaterfallHideOriginalSheet", true,
            "Hide the original RaL freshwater sheet on Vulkan. Native sheet mode always hides the original. Restart to change.").Value;
        bool repairNearby = Config.Bind("Compatibility", "VulkanWaterfallRepairNearby", true,
            "Repair unsupported renderer materials on confirmed RaL objects on Vulkan. Vanilla renderers remain audit-only. Restart to change.").Value;
        bool parallaxBands = Config.Bind("Compatibility", "WaterfallParallaxBands", false,
            "Add a faster pass of falling bands on the RaL veil. Requires the animated freshwater sheet. Restart to change.").Value;
        bool impactFoam = Config.Bind("Compatibility", "WaterfallImpactFoam", false,
            "Add drifting foam at the foot of the animated freshwater sheet. Restart to change.").Value;
        bool cascadeFoam = Config.Bind("Compatibility", "WaterfallCascadeFoam", false,
            "Add elongated foam over a suitable RaL apron. Restart to change.").Value;
        WaterfallEffectOptions waterfallEffects = new(parallaxBands, impactFoam, cascadeFoam);
        WaterfallFallback.Install(Logger, fallback, nativeSheet, hideOriginal, repairNearby, waterfallEffects);
        // Kept as an entry and read at every summary, so turning it on takes effect without a
        // restart.
        logGraphics = Config.Bind("Diagnostics", "LogQualitySettings", false,
            "Log current Unity graphics settings every ten seconds.");
        preset = Config.Bind("Preset", "Profile", Preset.Off,
            "Reserved profile name. No settings are applied.");
        preset.SettingChanged += LogPreset;
        // Logs the starting value once, because SettingChanged fires only on later edits.
        LogPreset(null, EventArgs.Empty);

        if (Config.Bind("Intro", "SkipIntroLogos", false,
            "Skip startup logos on next launch.").Value)
        {
            // The patch is installed only if both Start and the _showLogos field exist, since the
            // prefix writes that field by name.
            var loader = AccessTools.TypeByName("SceneLoader");
            var start = null == loader ? null : AccessTools.Method(loader, "Start");
            if (null != start && null != AccessTools.Field(loader, "_showLogos"))
            {
                introPatch = new Harmony("ryverheim.physics.intro");
                introPatch.Patch(start, prefix: new HarmonyMethod(typeof(RyverheimPlugin), nameof(SkipLogos)));
            }
            else Logger.LogWarning("SceneLoader logo control unavailable.");
        }

        if (Config.Bind("Preset", "RequestClassicDistance", false,
            "Request Classic 288 m during game distance negotiation. Restart to change.").Value)
        {
            var request = AccessTools.Method(typeof(ZNet), "GetDesiredSimulationDistance");
            if (null != request)
            {
                distancePatch = new Harmony("ryverheim.physics.classic");
                distancePatch.Patch(request, postfix: new HarmonyMethod(typeof(RyverheimPlugin), nameof(RequestClassic)));
            }
            else Logger.LogWarning("Classic distance request unavailable.");
        }

        if (Config.Bind("Preset", "MediumActivePointLights", false,
            "Limit active point lights to 15 after the game applies graphics settings. Restart to change.").Value)
        {
            var lod = AccessTools.Method(typeof(GraphicsSettingsManager), "ApplyLightLod");
            if (null != lod)
            {
                lightPatch = new Harmony("ryverheim.physics.lights");
                lightPatch.Patch(lod, postfix: new HarmonyMethod(typeof(RyverheimPlugin), nameof(ApplyMediumLights)));
                // Applied now as well, so the limit holds before the game next applies its light
                // settings.
                ApplyMediumLights();
            }
            else Logger.LogWarning("Active point lights preset unavailable.");
        }

        oceanPatch = OceanFindsScanFix.TryPatch(Config, Logger);
        // Bind and subscribe before ApplyIfChanged so the first cap uses the loaded value and
        // later edits are seen.
        steps = PhysicsStepRange.Bind(Config, Logger);
        steps.SettingChanged += OnSettingChanged;
        ApplyIfChanged();
        BeginWindow();
    }

    /// <summary>
    /// Called once per physics step, so fixedSteps divided by frames gives the steps run per frame.
    /// </summary>
    private void FixedUpdate() => ++fixedSteps;

    private void OnSettingChanged(object? sender, EventArgs args) => settingChanged = true;

    /// <summary>
    /// Harmony passes the private _showLogos field by reference through the three-underscore
    /// prefix, and the prefix clears it before Start runs.
    /// </summary>
    private static void SkipLogos(ref bool ____showLogos) => ____showLogos = false;

    private void Update()
    {
        WaterfallFallback.Tick();

        float limit = Time.maximumDeltaTime;
        // An overwrite counts only while this plugin owns the cap.
        bool overwritten = ownsLimit && limit != appliedLimit;
        if (overwritten && !warned)
            Logger.LogWarning($"maximumDeltaTime overwritten: expected={appliedLimit:R}, observed={limit:R}.");
        // Resets once the value matches again, so a later overwrite warns again.
        warned = overwritten;

        // The cap was computed from the old fixedDeltaTime, so a new step length needs a new cap.
        bool fixedDeltaChanged = Time.fixedDeltaTime != lastFixedDelta;
        if (fixedDeltaChanged)
            Logger.LogWarning($"fixedDeltaTime changed: {lastFixedDelta:R} -> {Time.fixedDeltaTime:R} (external writer).");

        // The window restarts and the frame is skipped, so no window mixes two caps.
        if (settingChanged || steps.Value != lastSteps || fixedDeltaChanged)
        {
            settingChanged = false;
            ApplyIfChanged();
            BeginWindow();
            return;
        }

        ++frames;
        // A frame is clipped when its scaled real length went past the cap and Unity shortened
        // deltaTime to it. With 3 steps of 0.02 s the cap is 0.06 s, so a 0.1 s frame at timeScale
        // 1 gets deltaTime 0.06 and counts.
        if (Time.unscaledDeltaTime * Time.timeScale > limit && Mathf.Approximately(Time.deltaTime, limit))
            ++clipped;

        double real = Time.realtimeSinceStartupAsDouble - startReal;
        // The window is measured in real seconds, so a low timeScale does not stretch it.
        if (real >= 10.0)
        {
            if (logGraphics.Value)
                Logger.LogInfo($"QualitySettings {DateTimeOffset.Now:o} {SceneTelemetry()} lodBias={QualitySettings.lodBias:R} pixelLightCount={QualitySettings.pixelLightCount} shadowDistance={QualitySettings.shadowDistance:R} shadowCascades={QualitySettings.shadowCascades} shadowResolution={QualitySettings.shadowResolution} maximumLODLevel={QualitySettings.maximumLODLevel} activePointLights={LightLod.m_lightLimit} pointLightShadows={LightLod.m_shadowLimit} resolution={Screen.width}x{Screen.height} targetFrameRate={Application.targetFrameRate}");
            double game = Time.timeAsDouble - startGame;
            Logger.LogInfo($"steps={lastSteps} game_s={game:F3} real_s={real:F3} game/real={game / real:F3} " +
                $"frames={frames} clipped={clipped} fixed/frame={fixedSteps / (double)frames:F3}");
            BeginWindow();
        }
    }

    private void ApplyIfChanged()
    {
        // Both values are recorded before the zero check, so Update stops re-applying even while
        // the override is off.
        lastFixedDelta = Time.fixedDeltaTime;
        lastSteps = steps.Value;
        if (0 == lastSteps)
        {
            RestoreLimit();
            Logger.LogInfo($"Physics override off. maximumDeltaTime={Time.maximumDeltaTime:R} s.");
            return;
        }
        // previousLimit is saved only when the cap is not yet owned or something else changed it.
        // If the cap goes from 3 steps to 5, it keeps the game's original value and is not set to
        // 0.06.
        if (!ownsLimit || Time.maximumDeltaTime != appliedLimit)
            previousLimit = Time.maximumDeltaTime;
        Time.maximumDeltaTime = lastSteps * lastFixedDelta;
        appliedLimit = Time.maximumDeltaTime;
        ownsLimit = true;
        Logger.LogInfo($"Physics steps={lastSteps}, fixedDeltaTime={lastFixedDelta:R} s, maximumDeltaTime={appliedLimit:R} s.");
    }

    private void RestoreLimit()
    {
        // If another writer replaced the cap, its value is left in place and ownership is still
        // given up.
        if (ownsLimit && Time.maximumDeltaTime == appliedLimit)
        {
            Time.maximumDeltaTime = previousLimit;
            Logger.LogInfo($"Restored maximumDeltaTime={Time.maximumDeltaTime:R} s.");
        }
        ownsLimit = false;
    }

    private void OnDestroy()
    {
        WaterfallFallback.Close();
        oceanPatch?.UnpatchSelf();
        lightPatch?.UnpatchSelf();
        distancePatch?.UnpatchSelf();
        introPatch?.UnpatchSelf();
        // Both fields start null and are set only in Awake, so they are checked before
        // unsubscribing.
        if (null != preset) preset.SettingChanged -= LogPreset;
        if (null != steps) steps.SettingChanged -= OnSettingChanged;
        // Runs last, after the patches are removed, so the cap goes back to its earlier value.
        RestoreLimit();
    }
}
