/*
 * Audits renderers for materials whose shaders are unsupported and, when repair is enabled, swaps
 * in working copies. Tick drives the work: it starts a scan when the clock allows, then inspects
 * renderers from a snapshot in slices of about 2 ms per call, so one audit spans many calls. Each
 * broken slot passes through InspectSlot, GetReplacement and GetCopy, which build or reuse a
 * cached copy, and ReportSwap records each applied swap per renderer and slot. The swaps, copies
 * and ownedCopies collections are shared state: ReleaseUnusedCopies prunes copies that are no
 * longer installed, and Dispose restores originals and destroys copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Ryverheim.ShaderFallback;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ryverheim;

internal sealed class VulkanNearbyMaterials : IDisposable
{
    private const string RalRoot = "RiversAndLakes_";
    private const string SpriteShader = "Sprites/Default";
    /// <summary>
    /// Squared 40 m range, compared against squared distances so no square roots are needed; a
    /// renderer within it of the player or of a waterfall's bounds counts as nearby.
    /// </summary>
    private const float RadiusSquared = NearbyMaterialPolicy.Radius * NearbyMaterialPolicy.Radius;
    private readonly ManualLogSource log;
    private readonly bool repairEnabled;
    private readonly Assembly ralAssembly;
    /// <summary>
    /// Read at each scan start for the asset bundle; when the type has no such field this is null,
    /// and the null-conditional read in StartScan tolerates that.
    /// </summary>
    private readonly FieldInfo bundleField;
    /// <summary>
    /// Every non-public static Shader or Material field on the given type; their current values
    /// fill ralAssets, which tells whether a shader or material instance belongs to that type's
    /// assets.
    /// </summary>
    private readonly FieldInfo[] assetFields;
    private readonly int waterTime = Shader.PropertyToID("_WaterTime");
    /// <summary>
    /// Gate consulted before each new scan; Tick starts a scan only when TryStart returns true.
    /// </summary>
    private readonly WaterfallAuditClock clock = new(30.0);
    private readonly HashSet<UnityEngine.Object> ralAssets = new();
    private readonly List<Bounds> waterfalls = new();
    private readonly List<Material> slots = new();
    /// <summary>
    /// Per-renderer scratch list of slot swaps waiting to be applied together in one
    /// SetSharedMaterials call.
    /// </summary>
    private readonly List<(int Slot, Material Original, Material Replacement, string Detail)> pending = new();
    private readonly List<MonoBehaviour> components = new();
    /// <summary>
    /// Applied swaps keyed by renderer, then slot, where slot -1 means a particle trail material;
    /// ReleaseUnusedCopies and Dispose read it to find what is still installed and to restore it.
    /// </summary>
    private readonly Dictionary<Renderer, Dictionary<int, Swap>> swaps = new();
    /// <summary>
    /// Cache of created copies keyed by source material, target shader and kind, so broken slots
    /// that share a material reuse one copy.
    /// </summary>
    private readonly Dictionary<(Material, Shader, NearbyMaterialKind), Material> copies = new();
    /// <summary>
    /// Every copy this class created, tracked apart from the cache so that copies dropped from it
    /// can still be destroyed.
    /// </summary>
    private readonly HashSet<Material> ownedCopies = new();
    /// <summary>
    /// Renderer snapshot for the scan in progress; null means no scan is running.
    /// </summary>
    private Renderer[] scan;
    private WaterVolume[] volumes;
    /// <summary>
    /// Name-to-shader map built lazily by Resolve and cleared with the scan, so shaders loaded
    /// later are picked up.
    /// </summary>
    private Dictionary<string, Shader> loadedShaders;
    private Texture2D particleTexture;
    private Vector3 playerPosition;
    private string bundleName;
    private int scanIndex;
    private int scannedScene;
    private int brokenSlots;
    private int replacedSlots;
    /// <summary>
    /// Real-time seconds after which the water copies next receive the vanilla water time.
    /// </summary>
    private double nextWaterSync;

    /// <summary>
    /// Original holds the material that was in the slot before the first swap, and it is kept even
    /// when a later swap replaces an earlier replacement.
    /// </summary>
    private sealed class Swap
    {
        internal Material Original;
        internal Material Replacement;
    }

    /// <summary>
    /// Reads the reflection handles once; the assembly of waterBundle identifies owned components
    /// and names the assembly in diagnostics.
    /// </summary>
    internal VulkanNearbyMaterials(ManualLogSource logger, Type waterBundle, bool repairEnabled)
    {
        log = logger;
        this.repairEnabled = repairEnabled;
        ralAssembly = waterBundle.Assembly;
        bundleField = waterBundle.GetField("s_bundle", BindingFlags.NonPublic | BindingFlags.Static);
        assetFields = waterBundle.GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(Shader) || field.FieldType == typeof(Material)).ToArray();
    }

    /// <summary>
    /// Called repeatedly. Each call syncs water time at most every 0.1 s, drops a scan whose scene
    /// has changed, starts a new scan only when the clock permits, and inspects renderers until 2
    /// ms have passed; once the snapshot is used up it logs the totals.
    /// </summary>
    internal void Tick()
    {
        var now = Time.realtimeSinceStartupAsDouble;
        // The sync does nothing until a repair has created copies.
        if (repairEnabled && copies.Count > 0 && now >= nextWaterSync)
        {
            nextWaterSync = now + 0.1;
            UpdateWaterTime();
        }

        var scene = SceneManager.GetActiveScene().handle;
        // A scene change invalidates the snapshot and the cached lookups; copies no longer
        // installed are released whether or not repair is enabled.
        if (scan != null && scannedScene != scene)
        {
            scan = null;
            volumes = null;
            loadedShaders = null;
            ReleaseUnusedCopies();
        }

        var player = Player.m_localPlayer;
        if (scan == null)
        {
            if (!clock.TryStart(scene, now, player)) return;
            try
            {
                StartScan(scene, player.transform.position);
            }
            catch (Exception error)
            {
                scan = null;
                log.LogWarning($"Vulkan material audit could not start: {error.GetBaseException().Message}");
                return;
            }
        }

        var watch = Stopwatch.StartNew();
        // The stopwatch starts at zero, so at least one renderer is inspected whenever any remain;
        // the index advances before Inspect, so a renderer that throws is skipped rather than
        // retried.
        while (scanIndex < scan.Length && watch.Elapsed.TotalMilliseconds < 2.0)
        {
            var renderer = scan[scanIndex++];
            // Renderers destroyed after the snapshot compare false and are skipped.
            if (!renderer) continue;
            try
            {
                Inspect(renderer);
            }
            catch (Exception error)
            {
                log.LogWarning($"Vulkan material audit error path={WaterfallFallback.RendererPath(renderer)} reason={error.GetBaseException().Message}");
            }
        }

        // A partial scan resumes from scanIndex on the next call.
        if (scanIndex < scan.Length) return;
        scan = null;
        volumes = null;
        loadedShaders = null;
        if (repairEnabled) ReleaseUnusedCopies();
        log.LogInfo(
            $"Vulkan material audit complete radius=40m waterfalls={waterfalls.Count} unsupported={brokenSlots} replaced={replacedSlots} repair={repairEnabled}");
    }

    /// <summary>
    /// Resets the counters and collects this scan's reference data: the live owned asset instances,
    /// a snapshot of all renderers including inactive ones, and the bounds of waterfall sheets
    /// whose mesh name has the expected prefix.
    /// </summary>
    private void StartScan(int scene, Vector3 position)
    {
        scannedScene = scene;
        playerPosition = position;
        scanIndex = replacedSlots = brokenSlots = 0;
        waterfalls.Clear();
        ralAssets.Clear();
        var bundle = bundleField?.GetValue(null) as AssetBundle;
        // A bundle that is present but unnamed gets a fixed name for the log; with no bundle,
        // bundleName stays null and slots report (unknown).
        bundleName = bundle ? string.IsNullOrEmpty(bundle.name) ? "riversandlakes_water.bundle" : bundle.name : null;
        foreach (var field in assetFields)
        {
            var asset = field.GetValue(null) as UnityEngine.Object;
            // The explicit null test catches plain nulls before the Unity liveness check.
            if (asset != null && asset) ralAssets.Add(asset);
        }

        scan = UnityEngine.Object.FindObjectsByType<Renderer>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var renderer in scan)
        {
            if (!renderer || renderer.name != "waterfall_sheet") continue;
            var filter = renderer.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh &&
                filter.sharedMesh.name.StartsWith("RiversAndLakesFall", StringComparison.Ordinal))
                waterfalls.Add(renderer.bounds);
        }
    }

    /// <summary>
    /// Handles one renderer. It returns early unless a shared slot or the trail is broken, then
    /// computes nearness and gathers ownership once. It asks InspectSlot about each slot, applies
    /// all replacements in one call, and re-reads the slots to report which swaps took.
    /// </summary>
    private void Inspect(Renderer renderer)
    {
        renderer.GetSharedMaterials(slots);
        var particles = renderer as ParticleSystemRenderer;
        if ((!particles || !Broken(particles.trailMaterial)) &&
            !slots.Any(Broken)) return;

        var bounds = renderer.bounds;
        var nearFall = false;
        foreach (var waterfall in waterfalls)
        {
            // Per-axis gap between the two boxes, clamped to zero where they overlap. For example,
            // a waterfall max x of 10 and a renderer min x of 15 give a gap vector of (5,0,0),
            // whose squared length 25 is within the 1600 limit.
            var gap = Vector3.Max(Vector3.zero, Vector3.Max(waterfall.min - bounds.max, bounds.min - waterfall.max));
            if (gap.sqrMagnitude > RadiusSquared) continue;
            nearFall = true;
            break;
        }

        var nearPlayer = bounds.SqrDistance(playerPosition) <= RadiusSquared;
        var path = WaterfallFallback.RendererPath(renderer);
        var ralObject = ConfirmOwnership(renderer, path, out var attachedAssembly,
            out var protection);
        var particleOwner = particles || renderer is TrailRenderer;
        pending.Clear();
        for (var index = 0; index < slots.Count; index++)
        {
            var source = slots[index];
            var replacement = InspectSlot(renderer, path, index, source, particleOwner,
                ralObject, attachedAssembly, protection, nearPlayer, nearFall,
                out var applyMessage);
            if (!replacement) continue;
            // The slot list also serves as the new material array passed to SetSharedMaterials.
            slots[index] = replacement;
            pending.Add((index, source, replacement, applyMessage));
        }

        if (pending.Count > 0)
        {
            try
            {
                renderer.SetSharedMaterials(slots);
            }
            finally
            {
                // Re-reading the slots even when the set throws lets ReportSwap compare what the
                // renderer actually holds with what was requested.
                renderer.GetSharedMaterials(slots);
                foreach (var request in pending)
                    ReportSwap(renderer, request.Slot, request.Original, request.Replacement,
                        request.Detail, request.Slot < slots.Count &&
                                        slots[request.Slot] == request.Replacement);
            }
        }

        // The trail is handled apart from the shared slots and is reported as slot -1.
        var trail = particles ? particles.trailMaterial : null;
        if (!Broken(trail)) return;
        var replacementTrail = InspectSlot(renderer, path, -1, trail, true, ralObject,
            attachedAssembly, protection, nearPlayer, nearFall, out var trailMessage);
        if (!replacementTrail) return;
        try
        {
            particles.trailMaterial = replacementTrail;
        }
        finally
        {
            ReportSwap(renderer, -1, trail, replacementTrail, trailMessage,
                particles.trailMaterial == replacementTrail);
        }
    }

    /// <summary>
    /// Searches the renderer and its parents, including inactive components, for a MonoBehaviour
    /// from the stored assembly. It reports that assembly's name, or else the first live
    /// component's assembly as a hint. It sets protection for a vanilla water surface (path plus a
    /// WaterVolume using this renderer) or a waterfall renderer by name, and returns true for a
    /// matching component or a path with RalRoot at its start or after a slash.
    /// </summary>
    private bool ConfirmOwnership(Renderer renderer, string path,
        out string attachedAssembly, out string protection)
    {
        components.Clear();
        renderer.GetComponentsInParent(true, components);
        var ralComponent = components.FirstOrDefault(component =>
            component && component.GetType().Assembly == ralAssembly);
        var evidence = ralComponent ? ralComponent : components.FirstOrDefault(component => component);
        attachedAssembly = evidence
            ? evidence.GetType().Assembly.GetName().Name
            : null;
        var vanillaSurface = components.Any(component =>
            component is WaterVolume volume && volume.m_waterSurface == renderer);
        protection = NearbyMaterialPolicy.IsVanillaWaterSurface(path, vanillaSurface)
            ? "vanilla-WaterSurface"
            : WaterfallFallback.IsOwnedWaterfallRenderer(renderer.name)
                ? "Ryverheim-waterfall-effect"
                : null;
        return ralComponent ||
               path.StartsWith(RalRoot, StringComparison.Ordinal) ||
               path.IndexOf("/" + RalRoot, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Returns a working replacement for one broken slot, or null. A slot is counted and logged
    /// only when it is near the player, near a waterfall or tied to owned assets; repair also needs
    /// NearbyMaterialPolicy.ShouldRepair to agree, given ownership and protection.
    /// </summary>
    private Material InspectSlot(Renderer renderer, string path, int slot, Material source,
        bool particles, bool ralObject, string attachedAssembly, string protection,
        bool nearPlayer, bool nearFall, out string replacementMessage)
    {
        replacementMessage = null;
        if (!Broken(source)) return null;
        var shader = source.shader;
        var shaderName = shader ? shader.name : "(missing)";
        // Excluding the internal error shader keeps it from counting as an owned shader even if it
        // appears in ralAssets.
        var ownedShader = shader && shaderName != NearbyMaterialPolicy.ErrorShader &&
                          ralAssets.Contains(shader);
        var ownedMaterial = ralAssets.Contains(source);
        var ralShader = shaderName.StartsWith("RiversAndLakes/", StringComparison.Ordinal);
        var ownedAsset = ralObject || ownedShader || ownedMaterial || ralShader;
        if (!nearPlayer && !nearFall && !ownedAsset) return null;

        brokenSlots++;
        var assembly = ownedAsset ? ralAssembly.GetName().Name : attachedAssembly ?? "(unknown)";
        var bundle = ownedShader && bundleName != null ? bundleName : "(unknown)";
        // Names the strongest check that matched, in order: shader instance, material instance,
        // shader name, hierarchy, then the attached component hint.
        var evidence = ownedShader
            ? "shader-instance"
            : ownedMaterial
                ? "material-instance"
                : ralShader
                    ? "shader-name"
                    : ralObject
                        ? "hierarchy/component"
                        : attachedAssembly == null
                            ? "unknown"
                            : "component-hint";
        var zone = ZoneSystem.GetZone(renderer.bounds.center);
        var diagnostic =
            $"path={path} zone={zone} type={renderer.GetType().Name} slot={(slot < 0 ? "trail" : slot.ToString())} " +
            $"material={source.name} shader={shaderName} supported={(shader && shader.isSupported)} " +
            $"queue={source.renderQueue} passes={source.passCount} " +
            $"assembly={assembly} bundle={bundle} evidence={evidence}";
        log.LogInfo($"Vulkan unsupported material {diagnostic}");
        if (!NearbyMaterialPolicy.ShouldRepair(repairEnabled, ralObject, protection != null))
        {
            // The blocked line is logged only when repair is on and the slot is near a waterfall
            // or tied to owned assets.
            if (repairEnabled && (nearFall || ownedAsset))
                log.LogInfo($"Vulkan material repair blocked {diagnostic} reason={protection ?? "outside-RaL-ownership"}");
            return null;
        }

        var kind = NearbyMaterialPolicy.Classify(particles, ownedAsset, shaderName, source.name, renderer.name);
        try
        {
            var replacement = GetReplacement(source, kind, renderer.bounds.center, out var detail);
            // A copy is accepted only if its own shader works; otherwise the slot is logged as
            // unresolved with the reason from GetReplacement.
            if (replacement && !Broken(replacement))
            {
                replacementMessage =
                    $"{diagnostic} target={replacement.name}/{replacement.shader.name} via={detail}";
                return replacement;
            }
            log.LogInfo($"Vulkan material unresolved {diagnostic} reason={detail}");
        }
        catch (Exception error)
        {
            log.LogWarning($"Vulkan material unresolved {diagnostic} reason={error.GetBaseException().Message}");
        }

        return null;
    }

    /// <summary>
    /// A missing material counts as not broken, while a material with no shader counts as broken;
    /// otherwise NearbyMaterialPolicy.IsBroken decides from the shader name and support flag.
    /// </summary>
    private static bool Broken(Material material)
    {
        if (!material) return false;
        var shader = material.shader;
        return !shader || NearbyMaterialPolicy.IsBroken(shader.name, shader.isSupported);
    }

    /// <summary>
    /// Water slots copy the material of the nearest visible vanilla water surface instead of the
    /// source. Other kinds look up a usable shader by the source shader's name, or the sprite
    /// shader for particles, and copy onto it. Compatible materials that are opaque and textured can
    /// fall back to a mapped Standard copy.
    /// </summary>
    private Material GetReplacement(Material source, NearbyMaterialKind kind, Vector3 position, out string detail)
    {
        if (kind == NearbyMaterialKind.Water)
        {
            var surface = FindWaterSurface(position);
            detail = surface
                ? WaterfallFallback.RendererPath(surface)
                : "no-visible-WaterSurface";
            if (!surface) return null;
            var vanilla = surface.sharedMaterial;
            // The water copy keeps the vanilla shader, and waterStep receives the kind name from
            // GetCopy.
            var waterCopy = GetCopy(vanilla, vanilla.shader, kind, false, out var waterStep);
            if (!waterCopy) detail = $"native-copy-rejected-{waterStep}";
            return waterCopy;
        }

        var sourceShader = source.shader;
        var requested = kind == NearbyMaterialKind.Particles
            ? SpriteShader
            : sourceShader ? sourceShader.name : string.Empty;
        var target = Resolve(requested);
        if (target)
        {
            var exact = GetCopy(source, target, kind, kind == NearbyMaterialKind.Particles, out detail);
            if (exact) return exact;
        }
        else detail = "no-compatible-shader";

        if (kind == NearbyMaterialKind.Compatible && IsOpaqueTextured(source))
        {
            var standard = Resolve("Standard");
            if (standard != null && standard)
                return GetCopy(source, standard, kind, true, out detail);
        }

        return null;
    }

    /// <summary>
    /// Returns a cached copy for the key if it is live and working, or builds one. Water is a plain
    /// clone. Particles first try a copy that keeps the texture, else a fresh material on the
    /// target shader with a generated texture, raised to queue 3000 or above. Other kinds use
    /// MaterialCopy.TryCreate. A copy that fails any check is destroyed in finally, because copy is
    /// cleared only after it is stored.
    /// </summary>
    private Material GetCopy(Material source, Shader target, NearbyMaterialKind kind, bool mapped, out string detail)
    {
        var key = (source, target, kind);
        detail = kind.ToString();
        if (copies.TryGetValue(key, out var cached) && cached && !Broken(cached)) return cached;

        Material copy = null;
        try
        {
            if (kind == NearbyMaterialKind.Water)
            {
                copy = new Material(source);
            }
            else if (kind == NearbyMaterialKind.Particles)
            {
                if (MaterialCopy.HasMainTexture(source))
                    copy = MaterialCopy.TryCreate(source, target, mapped, out _);
                if (!copy)
                {
                    if (!particleTexture) particleTexture = WaterfallFallback.MakeTexture(true);
                    copy = new Material(target);
                    // A return here still runs finally, which destroys the half-built copy.
                    if (!copy.HasTexture("_MainTex")) return null;
                    copy.SetTexture("_MainTex", particleTexture);
                    if (copy.GetTexture("_MainTex") != particleTexture) return null;
                }

                // The queue is read again after setting, so a value the material refuses causes
                // the copy to be rejected.
                if (copy.renderQueue < 3000) copy.renderQueue = 3000;
                if (copy.renderQueue < 3000) return null;
            }
            else
            {
                copy = MaterialCopy.TryCreate(source, target, mapped, out detail);
            }

            // Also rejects any copy whose shader differs from the requested target.
            if (!copy || Broken(copy) || copy.shader != target) return null;
            copy.name = $"{source.name} (Ryverheim Vulkan)";
            // Hidden and never saved, so the copy is reached only through this class, which
            // destroys it in ReleaseUnusedCopies or Dispose.
            copy.hideFlags = HideFlags.HideAndDontSave;
            copies[key] = copy;
            ownedCopies.Add(copy);
            // detail is reset because TryCreate may have overwritten it.
            detail = kind.ToString();
            var result = copy;
            copy = null;
            return result;
        }
        finally
        {
            if (copy) UnityEngine.Object.Destroy(copy);
        }
    }

    /// <summary>
    /// Among the cached WaterVolume surfaces that are enabled, visible, active and using a working
    /// Custom/Water shader, picks the one whose bounds are closest to position by squared distance;
    /// on a tie the first one found is kept.
    /// </summary>
    private MeshRenderer FindWaterSurface(Vector3 position)
    {
        if (volumes == null) volumes = UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None);
        MeshRenderer result = null;
        var best = float.PositiveInfinity;
        foreach (var volume in volumes)
        {
            var surface = volume ? volume.m_waterSurface : null;
            if (!surface || !surface.enabled || !surface.isVisible || !surface.gameObject.activeInHierarchy)
                continue;
            var material = surface.sharedMaterial;
            if (!material || Broken(material) || material.shader.name != "Custom/Water")
                continue;
            var distance = surface.bounds.SqrDistance(position);
            if (distance >= best) continue;
            best = distance;
            result = surface;
        }

        return result;
    }

    /// <summary>
    /// Tries Shader.Find first and accepts the result only on an exact name match. Otherwise it
    /// uses a map of every usable loaded shader, built once per scan, where the first shader seen
    /// for a name wins.
    /// </summary>
    private Shader Resolve(string name)
    {
        static bool UsableShader(Shader shader)
        {
            return shader && !NearbyMaterialPolicy.IsBroken(shader.name, shader.isSupported);
        }

        if (string.IsNullOrEmpty(name) || name == NearbyMaterialPolicy.ErrorShader) return null;
        var exact = Shader.Find(name);
        if (UsableShader(exact) && exact.name == name) return exact;
        if (loadedShaders == null)
        {
            loadedShaders = new Dictionary<string, Shader>(StringComparer.Ordinal);
            foreach (var shader in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (!UsableShader(shader) ||
                    loadedShaders.ContainsKey(shader.name)) continue;
                loadedShaders.Add(shader.name, shader);
            }
        }

        return loadedShaders.TryGetValue(name, out exact) && UsableShader(exact) ? exact : null;
    }

    private static bool IsOpaqueTextured(Material source)
    {
        // Qualifies a ground material for the Standard fallback: an Opaque tag, a queue from 0 to
        // 2500, no alpha test, blend or premultiply keyword, and a main texture.
        return source.GetTag("RenderType", false) == "Opaque" &&
               source.renderQueue >= 0 && source.renderQueue <= 2500 &&
               !source.IsKeywordEnabled("_ALPHATEST_ON") &&
               !source.IsKeywordEnabled("_ALPHABLEND_ON") &&
               !source.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON") &&
               MaterialCopy.HasMainTexture(source);
    }

    /// <summary>
    /// Logs a rejection, or records and logs an applied swap. When the slot's previous replacement
    /// is the material now being replaced, the earlier original is carried forward, so a restore
    /// returns to the first material rather than an intermediate copy.
    /// </summary>
    private void ReportSwap(Renderer renderer, int slot, Material original,
        Material replacement, string message, bool applied)
    {
        if (!applied)
        {
            log.LogWarning($"Vulkan material assignment rejected {message}");
            return;
        }

        if (!swaps.TryGetValue(renderer, out var rendererSwaps))
            swaps.Add(renderer, rendererSwaps = new Dictionary<int, Swap>());
        if (rendererSwaps.TryGetValue(slot, out var previous) &&
            previous.Replacement == original) original = previous.Original;
        rendererSwaps[slot] = new Swap { Original = original, Replacement = replacement };
        replacedSlots++;
        log.LogInfo($"Vulkan material replacement {message}");
    }

    /// <summary>
    /// Copies the vanilla _WaterTime value into each water copy, because a cloned material does not
    /// follow later changes to its source.
    /// </summary>
    private void UpdateWaterTime()
    {
        foreach (var pair in copies)
        {
            var (vanilla, _, kind) = pair.Key;
            var copy = pair.Value;
            if (kind == NearbyMaterialKind.Water && vanilla && copy && vanilla != copy &&
                vanilla.HasFloat(waterTime) && copy.HasFloat(waterTime))
                copy.SetFloat(waterTime, vanilla.GetFloat(waterTime));
        }
    }

    /// <summary>
    /// Keeps only swaps whose replacement is still in its slot and forgets destroyed renderers and
    /// overwritten slots; it then drops cache entries and destroys owned copies that are no longer
    /// installed.
    /// </summary>
    private void ReleaseUnusedCopies()
    {
        var installed = new HashSet<Material>();
        foreach (var renderer in swaps.Keys.ToArray())
        {
            if (!renderer)
            {
                swaps.Remove(renderer);
                continue;
            }

            renderer.GetSharedMaterials(slots);
            var particles = renderer as ParticleSystemRenderer;
            var rendererSwaps = swaps[renderer];
            foreach (var slot in rendererSwaps.Keys.ToArray())
            {
                // Slot -1 reads the trail; a slot past the current array length counts as gone.
                var current = slot < 0
                    ? particles ? particles.trailMaterial : null
                    : slot < slots.Count ? slots[slot] : null;
                if (current && current == rendererSwaps[slot].Replacement)
                    installed.Add(current);
                else rendererSwaps.Remove(slot);
            }
            if (rendererSwaps.Count == 0) swaps.Remove(renderer);
        }

        foreach (var key in copies.Keys.ToArray())
        {
            var copy = copies[key];
            if (!installed.Contains(copy)) copies.Remove(key);
        }
        foreach (var copy in ownedCopies.ToArray())
        {
            if (installed.Contains(copy)) continue;
            if (copy) UnityEngine.Object.Destroy(copy);
            ownedCopies.Remove(copy);
        }
    }

    /// <summary>
    /// Puts each recorded original back where its replacement is still installed. Renderers that
    /// policy now protects, or that throw, are skipped and their replacements kept alive; all other
    /// owned copies are destroyed. The particle texture is destroyed only when nothing was
    /// retained, since a retained particle copy may still use it.
    /// </summary>
    public void Dispose()
    {
        var retained = new HashSet<Material>();
        foreach (var pair in swaps)
        {
            if (!pair.Key) continue;
            try
            {
                var path = WaterfallFallback.RendererPath(pair.Key);
                var ralObject = ConfirmOwnership(pair.Key, path, out _, out var protection);
                // Repair is forced on here, so the decision depends only on ownership and
                // protection.
                if (!NearbyMaterialPolicy.ShouldRepair(true, ralObject, protection != null))
                {
                    foreach (var swap in pair.Value.Values) retained.Add(swap.Replacement);
                    log.LogInfo($"Vulkan material restore blocked path={path} reason={protection ?? "outside-RaL-ownership"}");
                    continue;
                }
                pair.Key.GetSharedMaterials(slots);
                var changed = false;
                foreach (var item in pair.Value)
                {
                    var slot = item.Key;
                    var swap = item.Value;
                    if (slot < 0)
                    {
                        if (pair.Key is ParticleSystemRenderer particles &&
                            particles.trailMaterial == swap.Replacement)
                            particles.trailMaterial = swap.Original;
                    }
                    else if (slot < slots.Count && slots[slot] == swap.Replacement)
                    {
                        slots[slot] = swap.Original;
                        changed = true;
                    }
                }

                // The slots are written back in one call, and only when at least one of them
                // changed.
                if (changed) pair.Key.SetSharedMaterials(slots);
            }
            catch (Exception error)
            {
                foreach (var swap in pair.Value.Values) retained.Add(swap.Replacement);
                log.LogWarning($"Vulkan material restore: {error.GetBaseException().Message}");
            }
        }

        foreach (var copy in ownedCopies)
            if (copy && !retained.Contains(copy)) UnityEngine.Object.Destroy(copy);
        if (particleTexture && retained.Count == 0) UnityEngine.Object.Destroy(particleTexture);
        swaps.Clear();
        copies.Clear();
        ownedCopies.Clear();
        scan = null;
    }
}
