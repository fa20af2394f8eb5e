/*
 * Swaps unusable waterfall materials in another plugin for generated transparent fallbacks on
 * Vulkan, and can add band sheets, a veil and foam particles of its own. Install checks the exact
 * plugin build, then uses Harmony transpilers to insert a static adapter call right after chosen
 * calls in that plugin's spawn methods. Each adapter takes the returned value and returns the same
 * value or a fallback. Sheet renderers seen through AddRenderer are kept in waterSheets, and Tick
 * refreshes them on timers: it builds band children from the original mesh, rebinds their
 * material, steps pre-baked foam frames, keeps extras on the nearest two, and runs a renderer
 * audit. All state is static, so Install must come before Tick, and Close undoes every patch and
 * frees every generated object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ryverheim {
	// Route only waterfall paths: the original river shader remains first.
	internal static class WaterfallFallback {
		/// <summary>
		/// Install goes on only when the plugin loaded under this id has the expected version and
		/// its assembly's manifest module id equals ModuleId; any other build is left unpatched.
		/// </summary>
		private const string PluginId = "com.bogey.riversandlakes";
		private const string ModuleId = "94fcd466-413e-40ca-8582-fe139028af74";

		/// <summary>
		/// Incremented by EnterFall and decremented by LeaveFall around BuildFallEffects, so
		/// FallWater swaps the body material only for AcquireWaterMaterial calls made inside that
		/// method.
		/// </summary>
		private static int fallDepth;
		/// <summary>
		/// Maps each patched source method to its own map from target call to adapter. AdaptCalls
		/// looks it up by the method being transpiled, and CloseWaterfalls clears it.
		/// </summary>
		private static readonly Dictionary<MethodBase, Dictionary<MethodInfo,
				MethodInfo>> routes = new Dictionary<MethodBase,
				Dictionary<MethodInfo, MethodInfo>>();
		private static readonly string[] SheetShaders = { "Legacy Shaders/Transparent/Diffuse", "Unlit/Transparent", "Sprites/Default", "UI/Default" };
		private static readonly string[] MistShaders = { "Sprites/Default", "Particles/Standard Unlit", "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive", "UI/Default" };
		private static Harmony patches;
		private static ManualLogSource log;
		/// <summary>
		/// Created before the waterfalls switch is checked, so nearby-material repair runs even
		/// when waterfall routing is turned off.
		/// </summary>
		private static VulkanNearbyMaterials nearbyMaterials;
		/// <summary>
		/// Textures owned by the sheet and mist fallback materials; CloseWaterfalls destroys them
		/// together with the materials.
		/// </summary>
		private static Texture2D streaks;
		private static Texture2D puff;
		private static Material sheet;
		private static Material mist;
		private static bool listedShaders;
		private static bool warnedSheet;
		private static bool warnedMist;
		/// <summary>
		/// Each of these is set the first time its fallback is handed out, so the matching log line
		/// is written once, and usedSheet also turns on the sheet animation in Tick.
		/// </summary>
		private static bool usedSheet;
		private static bool usedMist;
		private static bool usedBody;
		private static float retrySheetAt;
		private static float retryMistAt;
		/// <summary>
		/// CPU copy of the 64x64 streak pixels that Tick shifts into sheetFrame; sheetRow holds the
		/// last shift applied, and -1 forces the next Tick to rewrite.
		/// </summary>
		private static Color32[] sheetBase;
		private static Color32[] sheetFrame;
		private static int sheetRow = -1;

		private const string SheetObjectName = "waterfall_sheet";
		private const string SheetMeshName = "RiversAndLakesFallSheet";
		internal const string BandSheetObjectName = "ryverheim_waterfall_band_sheet";
		private const string BandShaderName = "Legacy Shaders/Transparent/Diffuse";
		private const string SpriteShaderName = "Sprites/Default";
		private const string VeilObjectName = "ryverheim_waterfall_veil";
		private const string ImpactObjectName = "ryverheim_waterfall_impact_foam";
		private const string CascadeObjectName = "ryverheim_waterfall_cascade_foam";
		/// <summary>
		/// Only _Color is ever written: it carries the band tint. The two look properties are read
		/// from the original sheet's property block.
		/// </summary>
		private static readonly int BandTintProperty = Shader.PropertyToID("_Color");
		private static readonly int LookDeepProperty = Shader.PropertyToID("_WwLookDeep");
		private static readonly int LookShallowProperty = Shader.PropertyToID("_WwLookShallow");
		private static readonly List<WaterSheet> waterSheets = new();
		/// <summary>
		/// Bound to the plugin's own lava test, so lava sheets passed to AddRenderer are never
		/// tracked.
		/// </summary>
		private static Func<MeshRenderer, bool> isLavaSheet;
		private static WaterfallAuditClock auditClock;
		/// <summary>
		/// When band sheets are on, InstallWaterSheets forces hideOriginalSheet on as well.
		/// </summary>
		private static bool nativeSheetEnabled;
		private static bool hideOriginalSheet;
		private static bool warnedBands;
		private static Material bandMaterial;
		private static Texture2D bandTexture;
		private static Texture2D[] foamFrames;
		/// <summary>
		/// Index of the foam frame last bound to bandMaterial; -1 makes AnimateBands bind on its
		/// next call.
		/// </summary>
		private static int bandFrame = -1;
		/// <summary>
		/// Times in realtimeSinceStartup seconds: sheets refresh every 3 s, bindings are checked
		/// every 0.25 s, a failed material build waits 5 s, and the repair summary is logged at
		/// most once per 60 s.
		/// </summary>
		private static double nextSheetRefresh;
		private static double nextBandBindingCheck;
		private static double nextBandMaterialRetry;
		private static double nextBandRepairLog;
		private static double lastBandRepair;
		private static int bandRepairs;
		private static WaterfallEffectOptions extraOptions;
		/// <summary>
		/// Handle of the scene the current extras belong to. It starts null, so the first
		/// TickWaterfallExtras call always counts as a scene change.
		/// </summary>
		private static int? extrasScene;
		private static double nextExtrasAt;
		private static Material veilMaterial;
		private static Material foamMaterial;
		private static Texture2D veilTexture;
		private static Texture2D foamTexture;
		private static bool animateVeil;
		/// <summary>
		/// One tracked plugin sheet: the original renderer and mesh, plus the band child and
		/// veil/foam extras built from them. Failed stops further band builds for this entry.
		/// </summary>
		private sealed class WaterSheet {
			internal MeshRenderer Original;
			internal Mesh OriginalMesh;
			internal MeshRenderer Bands;
			internal Mesh BandMesh;
			internal bool Failed;
			internal WaterfallExtraRenderers Extras;
		}

		/// <summary>
		/// Exact name match against the four objects this class creates.
		/// </summary>
		internal static bool IsOwnedWaterfallRenderer(string name) => name
				== BandSheetObjectName || name == VeilObjectName
				|| name == ImpactObjectName || name == CascadeObjectName;

		internal static void Install(ManualLogSource logger, bool waterfalls,
				bool nativeWaterSheet, bool hideOriginal,
				bool repairNearby, WaterfallEffectOptions extraEffects) {
			// In batch mode or on another graphics API nothing is set up; patches and
			// nearbyMaterials stay null, so Tick does nothing.
			if (Application.isBatchMode
					|| SystemInfo.graphicsDeviceType
					!= GraphicsDeviceType.Vulkan) return;
			BepInEx.PluginInfo info;
			// A missing plugin entry, or one whose instance object is gone, leaves everything
			// unpatched.
			if (!BepInEx.Bootstrap.Chainloader.PluginInfos
					.TryGetValue(PluginId, out info)
					|| !info.Instance) return;
			var module = info.Instance.GetType().Assembly;
			// The version and module id must both match; otherwise only an info line is logged and
			// no patch is applied.
			if (info.Metadata.Version != new Version(1, 2, 1)
					|| module.ManifestModule.ModuleVersionId
					.ToString() != ModuleId) {
				logger.LogInfo("Waterfall fallback skipped for an unverified RiversAndLakes build.");
				return;
			}
			log = logger;
			try {
				// GetType with throwOnError true sends a missing type to the catch below, which
				// undoes whatever was already set up.
				Type bundle = module.GetType(
						"RiversAndLakes.Rendering.WaterShaderBundle", true);
				nearbyMaterials = new VulkanNearbyMaterials(logger, bundle,
						repairNearby);
				if (!waterfalls) return;
				Type plan = module.GetType(
						"RiversAndLakes.Gameplay.PlanVolumeManager", true);
				Type sheets = module.GetType(
						"RiversAndLakes.Rendering.WaterfallSheets", true);
				Type effects = module.GetType(
						"RiversAndLakes.Rendering.WaterfallEffects", true);
				// Each Route call checks its contract and throws on a mismatch before any
				// transpiler is applied. Several routes may share one source method, such as the
				// three on the sheets Spawn.
				Route(plan, "BuildFallEffects", 2, bundle, "get_Available",
						nameof(AllowFall));
				Route(plan, "BuildFallEffects", 2, bundle, "get_LavaAvailable",
						nameof(ClassifyLava));
				Route(sheets, "Spawn", 5, bundle, "get_FallAvailable",
						nameof(AllowSheet));
				Route(sheets, "Spawn", 5, bundle, "AcquireFallMaterial",
						nameof(ChooseSheet));
				Route(sheets, "Spawn", 5, sheets, "AddRenderer",
						nameof(TrackWaterSheet));
				Route(effects, "Spawn", 5, bundle, "AcquireMistMaterial",
						nameof(ChooseMist));
				Route(effects, "SpawnImpacts", 4, bundle, "AcquireMistMaterial",
						nameof(ChooseMist));
				// The postfix can only turn the plugin's answer to true for materials made here;
				// it never forces false.
				var shared = AccessTools.DeclaredMethod(bundle,
						"IsSharedMaterial", new[] { typeof(Material) });
				if (shared is null || !shared.IsStatic
						|| shared.ReturnType != typeof(bool))
					throw new InvalidOperationException(
							"Unexpected RaL shared material contract.");
				patches = new Harmony("ryverheim.physics.riversandlakes.waterfalls");
				patches.Patch(shared, postfix: new HarmonyMethod(typeof(
						WaterfallFallback), nameof(KeepSharedMaterial)));
				// Single throws unless exactly one two-parameter BuildFallEffects exists, which
				// the prefix/finalizer pair below depends on.
				var fall = plan.GetDeclaredMethods().Single(m =>
						m.Name == "BuildFallEffects"
						&& m.GetParameters().Length == 2);
				// The body hook is optional: when AcquireWaterMaterial is missing or returns
				// another type, only a warning is logged and the other routes still go in.
				var body = plan.GetDeclaredMethods().FirstOrDefault(m =>
						m.Name == "AcquireWaterMaterial"
						&& m.GetParameters().Length == 0);
				if (body is not null
						&& body.ReturnType == typeof(Material)) {
					// A finalizer runs even when BuildFallEffects throws, so fallDepth is unwound
					// in both cases.
					patches.Patch(fall,
							prefix: new HarmonyMethod(typeof(
							WaterfallFallback), nameof(EnterFall)),
							finalizer: new HarmonyMethod(typeof(
							WaterfallFallback), nameof(LeaveFall)));
					patches.Patch(body, postfix: new HarmonyMethod(typeof(
							WaterfallFallback), nameof(FallWater)));
				} else log.LogWarning("Waterfall body material hook unavailable.");
				// One transpiler per source method; AdaptCalls handles every route registered for
				// it.
				foreach (var route in routes.Keys)
					patches.Patch(route, transpiler: new HarmonyMethod(typeof(
							WaterfallFallback), nameof(AdaptCalls)));
				InstallWaterSheets(sheets, nativeWaterSheet, hideOriginal,
						extraEffects);
				log.LogInfo("Vulkan waterfall compatibility ready for RiversAndLakes 1.2.1.");
			} catch (Exception e) {
				logger.LogWarning("Waterfall fallback unavailable: "
						+ e.GetBaseException().Message);
				CloseWaterfalls();
			}
		}

		/// <summary>
		/// __0 is the first argument by Harmony's naming rule. The result is overwritten only for
		/// the four fallback materials and only with true.
		/// </summary>
		private static void KeepSharedMaterial(Material __0, ref bool __result) {
			if (__0 && (__0 == bandMaterial || __0 == veilMaterial
					|| __0 == sheet || __0 == mist)) __result = true;
		}

		/// <summary>
		/// Finds exactly one source method by name and parameter count, and exactly one target by
		/// name. The adapter must take one parameter of the target's return type and return that
		/// same type. That way it consumes the value the call left on the stack and leaves a
		/// replacement, keeping the IL stack balanced.
		/// </summary>
		private static void Route(Type owner, string method, int parameters,
				Type callOwner, string call, string adapter) {
			var source = owner.GetDeclaredMethods().Single(m => m.Name
					== method && m.GetParameters().Length == parameters);
			var target = callOwner.GetDeclaredMethods().Single(m => m.Name == call);
			var patch = AccessTools.DeclaredMethod(typeof(WaterfallFallback),
					adapter);
			if (!target.IsStatic || target.ReturnType != patch.ReturnType
					|| patch.GetParameters().Single().ParameterType
					!= target.ReturnType)
				throw new InvalidOperationException(
						"Unexpected rendering contract: " + call);
			// Dictionary.Add throws if the same target is routed twice for one source.
			if (!routes.TryGetValue(source, out var roles))
				routes.Add(source, roles = new Dictionary<MethodInfo,
						MethodInfo>());
			roles.Add(target, patch);
		}

		/// <summary>
		/// Every routed target must occur exactly once in the method's IL, or the enumeration
		/// throws and Harmony rejects the patch. After each matching call the adapter call is
		/// emitted, so for example a call returning a bool from get_Available is followed by
		/// AllowFall(bool), which takes that bool and pushes the final one.
		/// </summary>
		private static IEnumerable<CodeInstruction> AdaptCalls(
				IEnumerable<CodeInstruction> instructions, MethodBase original) {
			var calls = routes[original];
			var list = instructions.ToList();
			foreach (var pair in calls)
				if (list.Count(i => i.Calls(pair.Key)) != 1)
					throw new InvalidOperationException(
							"Unexpected call count: " + pair.Key.Name);
			foreach (var instruction in list) {
				yield return instruction;
				if (instruction.opcode == OpCodes.Call
						&& instruction.operand is MethodInfo call
						&& calls.TryGetValue(call, out var replacement))
					yield return new CodeInstruction(OpCodes.Call, replacement);
			}
		}

		/// <summary>
		/// nearbyMaterials is ticked first so it still runs when waterfall patches are absent.
		/// </summary>
		internal static void Tick() {
			nearbyMaterials?.Tick();
			if (patches is null) return;
			TickWaterSheets();
			// The sheet fallback is animated only after it has actually replaced a material.
			if (!usedSheet || !sheet) return;
			if (sheet.shader && sheet.shader.name == SpriteShaderName && streaks
					&& sheetBase is not null && streaks.isReadable) {
				// Scrolls a full cycle about every 1.54 s, the same way as the texture offset below:
				// at Time.time = 1, Repeat(-0.65, 1) = 0.35 and 0.35 * 64 = 22.4, giving row 22;
				// the modulo keeps the index below 64.
				int row = (int)(Mathf.Repeat(-Time.time * 0.65f, 1f) * 64) % 64;
				// Skips the texture upload when the shift has not changed since the last frame.
				if (row == sheetRow) return;
				sheetRow = row;
				// Output row y takes base row (y + row) % 64, so the streak pattern wraps instead
				// of running off the texture.
				for (int y = 0; y < 64; y++)
					Array.Copy(sheetBase, ((y + row) % 64) * 64,
							sheetFrame, y * 64, 64);
				streaks.SetPixels32(sheetFrame);
				// Rebuilds mipmaps and keeps the texture readable, which the next rewrite needs.
				streaks.Apply(true, false);
			} else if (sheet.HasProperty("_MainTex")
					&& sheet.shader.name != "Custom/Water")
				sheet.SetTextureOffset("_MainTex", new Vector2(0,
						Mathf.Repeat(-Time.time * 0.65f, 1f)));
		}

		internal static void Close() {
			// The finally block closes the waterfall part even if disposing the nearby repair
			// throws.
			try {
				nearbyMaterials?.Dispose();
			} finally {
				nearbyMaterials = null;
				CloseWaterfalls();
			}
		}

		/// <summary>
		/// Unpatching comes first, so no patched plugin method reaches the adapters while their
		/// state is being freed. All flags and timers are then reset so a later Install starts
		/// clean.
		/// </summary>
		private static void CloseWaterfalls() {
			patches?.UnpatchSelf();
			patches = null;
			CloseWaterSheets();
			routes.Clear();
			if (sheet) UnityEngine.Object.Destroy(sheet);
			if (mist) UnityEngine.Object.Destroy(mist);
			if (streaks) UnityEngine.Object.Destroy(streaks);
			if (puff) UnityEngine.Object.Destroy(puff);
			sheet = mist = null;
			streaks = puff = null;
			usedBody = false;
			fallDepth = 0;
			listedShaders = warnedSheet = warnedMist = usedSheet = usedMist = false;
			retrySheetAt = retryMistAt = 0f;
		}

		/// <summary>
		/// A shader counts as supported only if the device can run it and it is not Unity's
		/// internal error shader, which replaces shaders that failed to load.
		/// </summary>
		private static bool Supported(Shader shader) => shader
				&& shader.isSupported && shader.name
				!= NearbyMaterialPolicy.ErrorShader;
		private static bool Usable(Material material) => material && Supported(
				material.shader);
		/// <summary>
		/// These adapters only ever turn false into true; a true original passes through without
		/// creating anything. Thanks to short-circuiting, Ensure(true) runs only when Ensure(false)
		/// fails.
		/// </summary>
		private static bool AllowFall(bool original) => original
				|| Ensure(false) || Ensure(true);
		private static bool AllowSheet(bool original) => original || Ensure(false);
		/// <summary>
		/// Object-to-bool conversion: the result is true if either fallback material currently
		/// exists.
		/// </summary>
		private static bool ClassifyLava(bool original) => original || sheet
				|| mist;

		private static void EnterFall() { fallDepth++; }
		/// <summary>
		/// Returning the exception unchanged lets it keep propagating; the guard stops the depth
		/// from going below zero.
		/// </summary>
		private static Exception LeaveFall(Exception __exception) {
			if (fallDepth > 0) fallDepth--;
			return __exception;
		}
		private static void FallWater(ref Material __result) {
			// Outside BuildFallEffects, or when the plugin's material is usable, or when no
			// fallback can be made, the original result is kept.
			if (fallDepth == 0 || Usable(__result) || !Ensure(false)) return;
			if (!usedBody) log.LogInfo("Using animated fallback for RiversAndLakes waterfall body: "
					+ sheet.shader.name);
			usedBody = true;
			__result = sheet;
		}
		private static Material ChooseSheet(Material original) {
			// Like ChooseMist below, the usable original wins and the fallback is used only when
			// Ensure succeeds.
			if (Usable(original) || !Ensure(false)) return original;
			if (!usedSheet) log.LogInfo("Using animated fallback for RiversAndLakes waterfall sheet: "
					+ sheet.shader.name);
			usedSheet = true;
			return sheet;
		}
		private static Material ChooseMist(Material original) {
			if (Usable(original) || !Ensure(true)) return original;
			if (!usedMist) log.LogInfo("Using soft particle fallback for RiversAndLakes waterfall mist/spray: "
					+ mist.shader.name);
			usedMist = true;
			return mist;
		}

		/// <summary>
		/// True when the sheet (false) or mist (true) fallback material is usable. Otherwise the
		/// preferred shaders are tried in order, with Shader.Find first and then among all loaded
		/// shaders; mist copies a loaded water particle material on that shader when there is one.
		/// A failure lists the loaded shaders once, warns once per kind and waits 5 s.
		/// </summary>
		private static bool Ensure(bool particles) {
			if (Usable(particles ? mist : sheet)) return true;
			if (Time.time < (particles ? retryMistAt : retrySheetAt)) return false;
			string failure = "no supported shader";
			var names = particles ? MistShaders : SheetShaders;
			var shaders = Resources.FindObjectsOfTypeAll<Shader>();
			bool Try(Shader shader) {
				if (!Supported(shader)) return false;
				var template = particles ? Resources.FindObjectsOfTypeAll<Material>()
						.FirstOrDefault(material => Usable(material)
						&& material.shader == shader && IsWaterParticle(material.name))
						: null;
				return TryMakeMaterial(shader, template, particles, ref failure);
			}
			foreach (var name in names)
				if (Try(Shader.Find(name))) return true;
			foreach (var name in names)
				if (Try(shaders.FirstOrDefault(candidate => Supported(candidate)
						&& candidate.name == name))) return true;
			if (!listedShaders) {
				listedShaders = true;
				log.LogInfo("Loaded shaders: " + string.Join(", ", shaders.Select(
						shader => shader.name + (Supported(shader) ? "" : " (unsupported)"))));
			}
			if (particles) {
				if (!warnedMist) log.LogWarning("Waterfall mist/spray fallback unavailable: " + failure);
				warnedMist = true;
				retryMistAt = Time.time + 5f;
			} else {
				if (!warnedSheet) log.LogWarning("Waterfall sheet fallback unavailable: " + failure);
				warnedSheet = true;
				retrySheetAt = Time.time + 5f;
			}
			return false;
		}

		/// <summary>
		/// Case-insensitive substring test on any of four words, so a name like "SplashFX" matches.
		/// </summary>
		private static bool IsWaterParticle(string name) => name.IndexOf("water",
				StringComparison.OrdinalIgnoreCase) >= 0
				|| name.IndexOf("foam", StringComparison.OrdinalIgnoreCase) >= 0
				|| name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
				|| name.IndexOf("splash",
						StringComparison.OrdinalIgnoreCase) >= 0;

		/// <summary>
		/// Copies the template when one is given, otherwise builds from the shader. It rejects
		/// materials without _MainTex or below render queue 3000, the transparent range. On success
		/// the material and texture move into sheet/streaks or mist/puff. The finally block
		/// destroys both whenever they were not adopted, including early false returns; failure is
		/// filled in only when an exception occurs.
		/// </summary>
		private static bool TryMakeMaterial(Shader shader, Material template,
				bool particles, ref string failure) {
			Material created = null;
			Texture2D texture = null;
			try {
				created = template ? new Material(template)
						: new Material(shader);
				if (!created.HasProperty("_MainTex")
						|| created.renderQueue < 3000) return false;
				texture = MakeTexture(particles);
				created.SetTexture("_MainTex", texture);
				if (created.GetTexture("_MainTex") != texture
						|| !Usable(created)) return false;
				created.name = particles ? "Ryverheim waterfall mist"
						: "Ryverheim waterfall flow";
				created.hideFlags = HideFlags.HideAndDontSave;
				if (particles) {
					mist = created;
					puff = texture;
				} else {
					sheet = created;
					streaks = texture;
				}
				log.LogInfo("Selected waterfall " + (particles ? "mist/spray"
						: "sheet") + " shader: " + shader.name);
				return true;
			} catch (Exception e) {
				failure = shader.name + ": " + e.GetBaseException().Message;
				return false;
			} finally {
				if (created != sheet && created != mist) {
					if (created) UnityEngine.Object.Destroy(created);
					if (texture) UnityEngine.Object.Destroy(texture);
				}
			}
		}

		/// <summary>
		/// Builds a 64x64 RGBA texture with mipmaps. The non-particle path also replaces sheetBase
		/// and sheetFrame and resets sheetRow, so every such call restarts the Tick animation.
		/// </summary>
		internal static Texture2D MakeTexture(bool particles) {
			const int size = 64;
			var pixels = new Color32[size * size];
			for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
				float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
				if (particles) {
					// Radial falloff: alpha = (1 - 4r²)², where r is the UV distance from the
					// centre, so alpha is about 1 at the centre and 0 at r = 0.5, the edge
					// midpoints.
					float falloff = Mathf.Clamp01(1f - 4f * ((u - 0.5f) * (u - 0.5f)
							+ (v - 0.5f) * (v - 0.5f)));
					pixels[y * size + x] = new Color(0.9f, 0.96f, 1f, falloff * falloff);
					continue;
				}
				float pi2 = 2f * Mathf.PI;
				// About nine streaks across u, warped by a slower sine of u and v. froth = wave²
				// times 0.6 to 1.0, which moves the colour from (0.5, 0.74, 0.82, 0.32) at froth 0
				// to (0.93, 0.96, 0.99, 0.80) at froth 1.
				float wave = 0.5f + 0.5f * Mathf.Sin(pi2 * 9f * u
						+ 1.4f * Mathf.Sin(pi2 * (2f * u + v)));
				float froth = wave * wave * (0.6f + 0.4f
						* Mathf.Cos(pi2 * (3f * u - v)));
				pixels[y * size + x] = new Color(0.5f + 0.43f * froth,
						0.74f + 0.22f * froth, 0.82f + 0.17f * froth,
						0.32f + 0.48f * froth);
			}
			var texture = new Texture2D(size, size, TextureFormat.RGBA32, true) {
				hideFlags = HideFlags.HideAndDontSave,
				wrapMode = particles ? TextureWrapMode.Clamp
						: TextureWrapMode.Repeat
			};
			try {
				texture.SetPixels32(pixels);
				if (!particles) {
					// Keep CPU pixels so the sheet rows can be rewritten
					// instead of animating UVs.
					sheetBase = pixels;
					sheetFrame = new Color32[pixels.Length];
					sheetRow = -1;
					texture.Apply(true, false);
				} else texture.Apply(true, true);
				return texture;
			} catch {
				UnityEngine.Object.Destroy(texture);
				throw;
			}
		}

		/// <summary>
		/// Release, Clear and IsLavaSheet must all exist, or Install fails and rolls back.
		/// Disabling only the original MeshRenderer keeps its GameObject active, so band children
		/// parented under it still render.
		/// </summary>
		private static void InstallWaterSheets(Type sheets, bool enableNative,
				bool hideOriginal, WaterfallEffectOptions effects) {
			var lava = AccessTools.DeclaredMethod(sheets, "IsLavaSheet",
					new[] { typeof(MeshRenderer) });
			var release = AccessTools.DeclaredMethod(sheets, "Release",
					new[] { typeof(GameObject) });
			var clear = AccessTools.DeclaredMethod(sheets, "Clear",
					Type.EmptyTypes);
			if (lava is null || release is null || clear is null)
				throw new InvalidOperationException(
						"Waterfall sheet lifecycle contract changed.");
			// CreateDelegate throws unless IsLavaSheet is static with exactly this signature;
			// Install's catch handles that.
			isLavaSheet = (Func<MeshRenderer, bool>)Delegate.CreateDelegate(
					typeof(Func<MeshRenderer, bool>), lava);
			patches.Patch(release, prefix: new HarmonyMethod(typeof(
					WaterfallFallback), nameof(BeforeSheetRelease)));
			patches.Patch(clear, prefix: new HarmonyMethod(typeof(
					WaterfallFallback), nameof(DropWaterSheets)));
			nativeSheetEnabled = enableNative;
			hideOriginalSheet = hideOriginal || enableNative;
			nextSheetRefresh = nextBandRepairLog = nextBandMaterialRetry
					= nextBandBindingCheck = 0.0;
			bandRepairs = 0;
			auditClock = new WaterfallAuditClock(120);
			extraOptions = effects;
		}

		/// <summary>
		/// Runs after the plugin's AddRenderer and always returns the renderer unchanged. It tracks
		/// only non-lava objects named waterfall_sheet whose mesh has the expected name.
		/// </summary>
		private static MeshRenderer TrackWaterSheet(MeshRenderer renderer) {
			if (renderer && renderer.name == SheetObjectName && isLavaSheet
					!= null && !isLavaSheet(renderer)
					&& renderer.GetComponent<MeshFilter>() is { } filter
					&& filter.sharedMesh is { } original && original
					&& original.name == SheetMeshName) {
				if (hideOriginalSheet) renderer.enabled = false;
				// With no sheets tracked the refresh timer may be far in the future; zeroing it
				// makes the first new sheet get bands on the next tick instead of up to 3 s later.
				if (waterSheets.Count == 0) nextSheetRefresh = 0;
				waterSheets.Add(new WaterSheet { Original = renderer,
					OriginalMesh = original });
				auditClock?.SheetAdded(Time.realtimeSinceStartupAsDouble);
			}
			return renderer;
		}

		/// <summary>
		/// Order per call: audit check, 3 s refresh, 0.25 s binding repair with a 60 s summary,
		/// frame animation, then extras. auditClock is null until InstallWaterSheets, so nothing
		/// runs before that.
		/// </summary>
		private static void TickWaterSheets() {
			if (auditClock is null) return;
			double now = Time.realtimeSinceStartupAsDouble;
			var player = Player.m_localPlayer;
			if (auditClock.TryStart(UnityEngine.SceneManagement.SceneManager
					.GetActiveScene().handle, now, player))
				AuditRenderers(player.transform.position);
			if (now >= nextSheetRefresh && waterSheets.Count > 0) {
				nextSheetRefresh = now + 3;
				RefreshWaterSheets();
			}
			if (nativeSheetEnabled && waterSheets.Count > 0
					&& now >= nextBandBindingCheck) {
				nextBandBindingCheck = now + 0.25;
				RepairBandBindings(now);
				// The warning reports how many rebinds happened since the last summary and the
				// time of the latest one, then the count restarts.
				if (bandRepairs > 0 && now >= nextBandRepairLog) {
					log.LogWarning($"Waterfall band bindings repairs={bandRepairs} last={lastBandRepair:F2}s");
					bandRepairs = 0;
					nextBandRepairLog = now + 60;
				}
			}
			if (bandMaterial && bandTexture && waterSheets.Count > 0)
				AnimateBands(now);
			if (nativeSheetEnabled && extraOptions.Any)
				TickWaterfallExtras(now, player);

		}

		private static void RefreshWaterSheets() {
			// Iterates backwards so RemoveAt does not skip the next entry.
			for (int i = waterSheets.Count - 1; i >= 0; --i) {
				var entry = waterSheets[i];
				if (!entry.Original || !entry.OriginalMesh) {
					RemoveWaterSheet(i);
					continue;
				}
				// Applied on every refresh, so the original stays hidden even if something enables
				// it again.
				if (hideOriginalSheet) entry.Original.enabled = false;
				// Bands are built at most once per entry: existing bands, a failed entry or an
				// inactive object skip the build. When no band material can be made, the entry is
				// simply tried again on the next refresh.
				if (!nativeSheetEnabled || entry.Failed
						|| !entry.Original.gameObject.activeInHierarchy
						|| entry.Bands) continue;
				try {
					// Clears leftovers first, such as a band mesh whose object was destroyed
					// elsewhere.
					DestroyBandSheet(entry);
					if (EnsureBandMaterial()) BuildBandSheet(entry);
				} catch (Exception e) {
					// A failure marks the entry Failed for good; only a new tracking of the sheet
					// tries again.
					DestroyBandSheet(entry);
					entry.Failed = true;
					log.LogWarning("Waterfall band sheet hidden at " + RendererPath(entry.Original) + ": "
							+ e.GetBaseException().Message);
				}
			}
		}

		private static void RepairBandBindings(double now) {
			foreach (var entry in waterSheets) {
				var bands = entry.Bands;
				if (!bands || !bands.gameObject.activeInHierarchy) continue;
				// A band counts as broken when the shared material is unusable, the frame texture
				// is gone, or the renderer now holds another material. A rebuilt material also
				// counts, because the old one it pointed at was destroyed.
				bool broken = !Usable(bandMaterial) || !bandTexture
						|| bands.sharedMaterial != bandMaterial;
				if (!broken) continue;
				// If no material can be made, the rest of the list is skipped too;
				// EnsureBandMaterial throttles further attempts to every 5 s.
				if (!EnsureBandMaterial()) return;
				bands.sharedMaterial = bandMaterial;
				// A rebind is counted only when the assignment actually held.
				if (bands.sharedMaterial != bandMaterial) continue;
				++bandRepairs;
				lastBandRepair = now;
			}
		}

		/// <summary>
		/// Tries each preferred name with Shader.Find first, then scans every loaded shader for the
		/// same names in the same order. If all fail, it waits 5 s before retrying and warns only
		/// once.
		/// </summary>
		private static bool EnsureBandMaterial() {
			if (Usable(bandMaterial) && bandTexture) return true;
			double now = Time.realtimeSinceStartupAsDouble;
			if (now < nextBandMaterialRetry) return false;
			string[] shaderNames = { BandShaderName, SpriteShaderName };
			foreach (var name in shaderNames) {
				var shader = Shader.Find(name);
				if (Supported(shader) && TryCreateBandMaterial(shader))
					return true;
			}
			var shaders = Resources.FindObjectsOfTypeAll<Shader>();
			foreach (var name in shaderNames) {
				var shader = shaders.FirstOrDefault(candidate => Supported(
						candidate) && candidate.name == name);
				if (Supported(shader) && TryCreateBandMaterial(shader))
					return true;
			}
			nextBandMaterialRetry = now + 5.0;
			if (!warnedBands) {
				log.LogWarning("Waterfall band sheet hidden because no supported transparent shader is available.");
				warnedBands = true;
			}
			return false;
		}

		/// <summary>
		/// The material needs _MainTex, _Color and a queue of at least 3000. Existing foam frames
		/// are reused when all 32 are still alive; otherwise a new set is built. On success the old
		/// material is destroyed, and the old frames too when they were replaced. The finally block
		/// frees the new material or frames when they were not adopted.
		/// </summary>
		private static bool TryCreateBandMaterial(Shader shader) {
			Material created = null;
			Texture2D[] frames = null;
			try {
				created = new Material(shader) { name = "Ryverheim waterfall foam bands",
					hideFlags = HideFlags.HideAndDontSave };
				if (!created.HasTexture("_MainTex")
						|| !created.HasColor(BandTintProperty)
						|| created.renderQueue < 3000) return false;
				frames = foamFrames;
				if (frames is null || frames.Any(texture => !texture)) {
					frames = new Texture2D[WaterfallBandPattern.FrameCount];
					BuildFoamFrames(frames);
				}
				created.SetTexture("_MainTex", frames[0]);
				if (created.GetTexture("_MainTex") != frames[0]
						|| !Usable(created)) return false;
				var oldMaterial = bandMaterial;
				var oldFrames = foamFrames;
				bandMaterial = created;
				foamFrames = frames;
				if (oldMaterial) UnityEngine.Object.Destroy(oldMaterial);
				if (!ReferenceEquals(oldFrames, frames)) DestroyFrames(oldFrames);
				bandTexture = frames[0];
				// Forces AnimateBands to bind the current frame on its next call.
				bandFrame = -1;
				log.LogInfo("Selected waterfall band shader: " + shader.name);
				return true;
			} catch (Exception e) {
				log.LogWarning("Could not create waterfall band material: "
						+ e.GetBaseException().Message);
				return false;
			} finally {
				if (created && created != bandMaterial)
					UnityEngine.Object.Destroy(created);
				if (!ReferenceEquals(frames, foamFrames))
					DestroyFrames(frames);
			}
		}

		/// <summary>
		/// Samples the band pattern once on a 128x128 grid and then shifts it per frame: offset =
		/// frame * 128 / frames.Length, which is 4 rows per frame for 32 frames.
		/// </summary>
		private static void BuildFoamFrames(Texture2D[] frames) {
			const int resolution = WaterfallBandPattern.TextureSize;
			var noise = new (float Stream, float Clusters)[resolution
					* resolution];
			for (int row = 0; row < resolution; ++row)
				for (int column = 0; column < resolution; ++column)
					noise[row * resolution + column] = WaterfallBandPattern
							.Sample((column + 0.5f) / resolution,
							(row + 0.5f) / resolution);
			var pixels = new Color32[resolution * resolution];
			for (int frame = 0; frame < frames.Length; ++frame) {
				int offset = frame * resolution / frames.Length;
				for (int row = 0; row < resolution; ++row) {
					// Rows 0 to 90 are the core band, with v = row / 87. Rows 91 and up are the
					// edge band, with v = (row - 96) / 31, giving 0 at row 96 and 1 at row 127.
					// CreateBandMesh maps its UVs onto these same rows.
					bool edge = row >= 91;
					float v = edge ? (row - WaterfallBandPattern.ApronRow) / 31f
							: row / (float)WaterfallBandPattern.ToeRow;
					// The stream scrolls by the offset and the clusters by twice it. For frame 5
					// (offset 20), row 30 reads the stream of noise row 10, and row 100 reads the
					// clusters of noise row (100 - 40 + 256) % 128 = 60.
					int streamRow = (row - offset + resolution) % resolution;
					int clusterRow = (row - offset * 2 + resolution * 2)
							% resolution;
					for (int column = 0; column < resolution; ++column) {
						var animated = WaterfallBandPattern.Compose(
								noise[streamRow * resolution + column].Stream,
								noise[clusterRow * resolution + column]
								.Clusters, v, edge);
						pixels[row * resolution + column] = new Color(
								0.86f * animated.Tint,
								0.95f * animated.Tint,
								animated.Tint, animated.Highlight);
					}
				}
				frames[frame] = new Texture2D(resolution, resolution,
						TextureFormat.RGBA32, true) {
					name = "Ryverheim waterfall foam " + frame,
					hideFlags = HideFlags.HideAndDontSave,
					wrapModeU = TextureWrapMode.Repeat,
					wrapModeV = TextureWrapMode.Clamp
				};
				frames[frame].SetPixels32(pixels);
				frames[frame].Apply(true, true);
			}
		}

		private static void DestroyFrames(Texture2D[] frames) {
			if (frames is null) return;
			foreach (var texture in frames)
				if (texture) UnityEngine.Object.Destroy(texture);
		}

		private static void AnimateBands(double now) {
			// Frame changes swap which pre-baked texture the material shows; no pixels are
			// rewritten.
			int frame = WaterfallBandPattern.Frame(now);
			if (frame == bandFrame) return;
			bandFrame = frame;
			bandMaterial.SetTexture("_MainTex", foamFrames[frame]);
		}

		/// <summary>
		/// Requires a readable mesh with exactly three triangle submeshes. Submesh 0 builds the
		/// core and also takes submesh 2's triangles as its edge; submesh 1 builds the veil.
		/// </summary>
		private static Mesh CreateBandMesh(Mesh original, int subMesh) {
			if (!original.isReadable || original.subMeshCount != 3
					|| original.GetTopology(subMesh) != MeshTopology.Triangles)
				throw new InvalidOperationException("Expected a readable RaL mesh with three submeshes.");
			var triangles = original.GetTriangles(subMesh);
			var edgeMarks = new HashSet<int>();
			if (subMesh == 0 && HasTriangles(original, 2)) {
				var edge = original.GetTriangles(2);
				edgeMarks.UnionWith(edge);
				triangles = triangles.Concat(edge).ToArray();
			}
			// The loop below reads core.Vertices as the source index for each output vertex, and
			// core.Triangles is used as the output index list.
			var core = WaterfallSheetData.SelectCore(original.vertexCount,
					triangles);
			var packedUv = new List<Vector4>();
			var closures = new List<Vector4>();
			var veil = new List<Vector4>();
			original.GetUVs(0, packedUv);
			original.GetUVs(1, closures);
			original.GetUVs(3, veil);
			var allVertices = original.vertices;
			var allNormals = original.normals;
			if (packedUv.Count != original.vertexCount
					|| allNormals.Length != original.vertexCount)
				throw new InvalidOperationException(
						"Expected RaL UV0 and normals for each vertex.");
			// The path range is measured over edge vertices only; with no edge both ends are 0.
			float minPath = edgeMarks.Count == 0 ? 0 : edgeMarks.Min(
					v => packedUv[v].y);
			float maxPath = edgeMarks.Count == 0 ? 0 : edgeMarks.Max(
					v => packedUv[v].y);
			int vertexCount = core.Vertices.Length;
			var vertices = new Vector3[vertexCount];
			var normals = new Vector3[vertexCount];
			var uv = new Vector2[vertexCount];
			var colors = new Color32[vertexCount];
			for (int i = 0; i < vertexCount; ++i) {
				int source = core.Vertices[i];
				vertices[i] = allVertices[source];
				normals[i] = allNormals[source];
				var packed = packedUv[source];
				float veilMask = veil.Count == original.vertexCount
						? Mathf.Clamp01(veil[source].x) : 0;
				bool edge = edgeMarks.Contains(source);
				// Edge vertices use their path position normalised over the edge range. For
				// example, with a path range from 2 to 6, y = 4 gives v = 0.5, row 111.5 and uv.y
				// = 112 / 128 = 0.875. Core vertices use UV0.z raised by up to 0.12 where the UV3
				// veil mask is set.
				float v = edge ? Mathf.InverseLerp(minPath, maxPath,
						packed.y) : Mathf.Clamp01(packed.z + 0.12f * veilMask);
				float row = edge ? Mathf.Lerp(WaterfallBandPattern.ApronRow, 127, v)
						: v * WaterfallBandPattern.ToeRow;
				// The veil uses the raw packed coordinates instead, since its own texture repeats
				// vertically.
				uv[i] = subMesh == 1
						? new Vector2(packed.x * 0.15f, packed.y + 0.31f)
						: new Vector2(packed.x * 0.12f,
						(row + 0.5f) / WaterfallBandPattern.TextureSize);
				// Alpha comes from VertexAlpha with UV0.z and UV1.y; a mesh without a full UV1
				// passes 0.
				float closure = closures.Count == original.vertexCount
						? closures[source].y : 0;
				colors[i] = new Color(1, 1, 1,
						WaterfallBandPattern.VertexAlpha(packed.z,
						closure));
			}
			var mesh = new Mesh {
				name = subMesh == 0 ? "Ryverheim waterfall band core"
						: "Ryverheim waterfall band veil",
				hideFlags = HideFlags.HideAndDontSave,
				indexFormat = vertexCount > 65535
						? IndexFormat.UInt32 : IndexFormat.UInt16
			};
			try {
				// Vertices are set before triangles, because Unity rejects triangle indices beyond
				// the current vertex count.
				mesh.vertices = vertices;
				mesh.normals = normals;
				mesh.uv = uv;
				mesh.colors32 = colors;
				mesh.triangles = core.Triangles;
				mesh.RecalculateBounds();
				return mesh;
			} catch {
				UnityEngine.Object.Destroy(mesh);
				throw;
			}
		}

		/// <summary>
		/// The object stays inactive until the mesh, material and tint are set. It is parented with
		/// worldPositionStays false, so the mesh's local coordinates line up with the original's.
		/// The entry's fields are set only after everything succeeds; on failure both objects are
		/// destroyed and the exception goes to RefreshWaterSheets.
		/// </summary>
		private static void BuildBandSheet(WaterSheet entry) {
			var original = entry.OriginalMesh;
			var bandMesh = CreateBandMesh(original, 0);
			GameObject bandObject = null;
			try {
				bandObject = new GameObject(BandSheetObjectName) {
					hideFlags = HideFlags.HideAndDontSave };
				bandObject.SetActive(false);
				var bandTransform = bandObject.transform;
				bandTransform.SetParent(entry.Original.transform, false);
				bandObject.layer = entry.Original.gameObject.layer;
				var filter = bandObject.AddComponent<MeshFilter>();
				filter.sharedMesh = bandMesh;
				var band = bandObject.AddComponent<MeshRenderer>();
				band.shadowCastingMode = ShadowCastingMode.Off;
				band.receiveShadows = false;
				band.reflectionProbeUsage = ReflectionProbeUsage.Off;
				band.sharedMaterial = bandMaterial;
				if (band.sharedMaterial != bandMaterial || !Usable(bandMaterial))
					throw new InvalidOperationException("The waterfall band material could not be assigned.");
				ApplyBandTint(entry.Original, band);
				bandObject.SetActive(true);
				log.LogInfo("Waterfall band sheet " + RendererPath(band) + " uses shader=" + bandMaterial.shader.name);
				entry.BandMesh = bandMesh;
				entry.Bands = band;
			} catch {
				if (bandObject) {
					bandObject.SetActive(false);
					UnityEngine.Object.Destroy(bandObject);
				}
				if (bandMesh) UnityEngine.Object.Destroy(bandMesh);
				throw;
			}
		}

		private static void ApplyBandTint(Renderer original, Renderer replacement) {
			var source = new MaterialPropertyBlock();
			original.GetPropertyBlock(source);
			// The deep colour's w, clamped and scaled by 0.25, is the blend weight. For example, w
			// = 0.8 gives 0.2, so the tint is 80 percent white and 20 percent shallow colour. A
			// block without these values gives weight 0 and plain white.
			float depth = Mathf.Clamp01(source.GetVector(LookDeepProperty).w) * 0.25f;
			var color = source.GetVector(LookShallowProperty);
			var sampled = new Color(Mathf.Clamp01(color.x),
					Mathf.Clamp01(color.y), Mathf.Clamp01(color.z), 1f);
			// Clearing first leaves _Color as the only value in the replacement's block.
			source.Clear();
			source.SetColor(BandTintProperty,
					Color.Lerp(Color.white, sampled, depth));
			replacement.SetPropertyBlock(source);
		}

		/// <summary>
		/// Runs before the plugin releases a GameObject. Every tracked sheet under it, or already
		/// destroyed, loses its bands and entry first.
		/// </summary>
		private static void BeforeSheetRelease(GameObject __0) {
			if (!__0) return;
			for (int i = waterSheets.Count - 1; i >= 0; --i) {
				var renderer = waterSheets[i].Original;
				if (!renderer || renderer.transform.IsChildOf(__0.transform))
					RemoveWaterSheet(i);
			}
		}

		private static void DestroyBandSheet(WaterSheet entry) {
			// Extras are children of the band object, so they are taken down before it.
			DestroyWaterfallExtras(entry);
			if (entry.Bands) DestroyExtraObject(entry.Bands.gameObject);
			if (entry.BandMesh) UnityEngine.Object.Destroy(entry.BandMesh);
			entry.Bands = null;
			entry.BandMesh = null;
		}

		private static void RemoveWaterSheet(int index) {
			DestroyBandSheet(waterSheets[index]);
			waterSheets.RemoveAt(index);
		}

		/// <summary>
		/// Runs before the plugin's Clear. Shared veil/foam materials are freed here only after
		/// every extra using them is gone.
		/// </summary>
		private static void DropWaterSheets() {
			foreach (var entry in waterSheets)
				DestroyBandSheet(entry);
			waterSheets.Clear();
			if (extraOptions.Any) ReleaseExtraMaterials();
		}

		/// <summary>
		/// Stops the audit and all ticking work: auditClock becomes null, and TickWaterSheets
		/// returns early while it is null.
		/// </summary>
		private static void CloseWaterSheets() {
			DropWaterSheets();
			DestroyBandMaterial();
			auditClock = null;
			isLavaSheet = null;
			nativeSheetEnabled = hideOriginalSheet = warnedBands = false;
			CloseWaterfallExtras();
		}

		private static void DestroyBandMaterial() {
			if (bandMaterial) UnityEngine.Object.Destroy(bandMaterial);
			DestroyFrames(foamFrames);
			bandMaterial = null; bandTexture = null; foamFrames = null;
			bandFrame = -1;
		}

		/// <summary>
		/// Logs at most 120 renderers whose bounds lie within 80 m of the given position (squared
		/// distance 6400), each once by instance id. Tracked sheets and their bands are written
		/// first, so the budget cannot be used up before them.
		/// </summary>
		private static void AuditRenderers(Vector3 position) {
			int lines = 0;
			var seen = new HashSet<int>();
			var block = new MaterialPropertyBlock();
			void Write(Renderer renderer, string origin, bool tracked) {
				if (lines >= 120 || !renderer || renderer.bounds.SqrDistance(position)
						> 80f * 80f || !seen.Add(renderer.GetInstanceID()))
					return;
				var materials = renderer.sharedMaterials;
				string path = RendererPath(renderer);
				bool broken = materials.Length == 0 || materials.Any(
						material => !Usable(material));
				bool waterName = renderer.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
						|| renderer.name.IndexOf("fall", StringComparison.OrdinalIgnoreCase) >= 0
						|| renderer.name.IndexOf("foam", StringComparison.OrdinalIgnoreCase) >= 0
						|| path.IndexOf("RiversAndLakes", StringComparison.OrdinalIgnoreCase) >= 0;
				// Untracked renderers are skipped when they are disabled and not water-named, or
				// healthy, not water-named and more than 12 m away. A broken untracked renderer at
				// 30 m is logged, a healthy unrelated one at 30 m is not.
				if (!tracked && ((!renderer.enabled && !waterName)
						|| (!broken && !waterName && renderer.bounds.SqrDistance(
						position) > 12f * 12f)))
					return;
				try {
					var filter = renderer.GetComponent<MeshFilter>();
					var mesh = filter ? filter.sharedMesh : null;
					string topology = mesh ? string.Join(",", Enumerable.Range(0,
						mesh.subMeshCount).Select(index => $"{index}:{mesh.GetTopology(index)}/{mesh.GetIndexCount(index)}")) : "-";
					// The same block is refilled for the whole renderer and then per material
					// slot, so each mpb flag describes only its own level.
					renderer.GetPropertyBlock(block);
					bool propertyBlock = !block.isEmpty;
					var slots = new string[materials.Length];
					for (int i = 0; i < slots.Length; ++i) {
						renderer.GetPropertyBlock(block, i);
						var material = materials[i];
						var shader = material ? material.shader : null;
						string detail = material
								? $"{material.name}#{material.GetInstanceID()}/{(shader ? shader.name : "-")} supported={Supported(shader)} keywords={string.Join("|", material.shaderKeywords)}"
								: "missing";
						slots[i] = $"{i}:{detail} mpb={!block.isEmpty}";
					}
					log.LogInfo($"Renderer audit {path} id={renderer.GetInstanceID()} enabled={renderer.enabled} "
							+ $"active={renderer.gameObject.activeInHierarchy} visible={renderer.isVisible} broken={broken} "
							+ $"mesh={(mesh ? mesh.name + "#" + mesh.GetInstanceID() : "-")} sub=[{topology}] "
							+ $"mpb={propertyBlock} materials=[{string.Join(", ", slots)}] source={origin}");
				} catch (Exception e) {
					log.LogWarning($"Renderer audit {path} id={renderer.GetInstanceID()} enabled={renderer.enabled} "
							+ $"error={e.GetBaseException().Message}");
				}
				++lines;
			}
			foreach (var entry in waterSheets) {
				string bandState = entry.Bands ? "bands-active"
						: entry.Failed ? "bands-failed"
						: nativeSheetEnabled ? "bands-waiting" : "bands-disabled";
				Write(entry.Original, "RaL freshwater Spawn/" + bandState, true);
				Write(entry.Bands, "Ryverheim band material", true);
			}
			foreach (var renderer in UnityEngine.Object.FindObjectsByType<Renderer>(
					FindObjectsSortMode.None)) {
				if (lines >= 120) break;
				Write(renderer, "-", false);
			}
			log.LogInfo($"Renderer audit done: {lines} line(s) within 80 m. nativeSheet={nativeSheetEnabled}");
		}

		/// <summary>
		/// Prepends each parent's name, e.g. Root/Child/waterfall_sheet.
		/// </summary>
		internal static string RendererPath(Renderer renderer) {
			string path = renderer.name;
			for (var parent = renderer.transform.parent; parent; parent = parent.parent)
				path = parent.name + "/" + path;
			return path;
		}

		private static void TickWaterfallExtras(double now, Player player) {
			int scene = UnityEngine.SceneManagement.SceneManager
					.GetActiveScene().handle;
			// On a scene change every extra and the shared materials are dropped, and selection
			// runs again at once.
			if (extrasScene != scene) {
				foreach (var entry in waterSheets)
					DestroyWaterfallExtras(entry);
				ReleaseExtraMaterials();
				extrasScene = scene;
				nextExtrasAt = now;
			}
			// The veil scroll is set every tick, while selection below runs only every 0.5 s.
			if (animateVeil && veilMaterial)
				veilMaterial.SetTextureOffset("_MainTex", new Vector2(0,
						WaterfallBandPattern.VeilScrollOffset(now)));
			if (now < nextExtrasAt) return;
			nextExtrasAt = now + 0.5;
			// With no player or no usable band material nothing is chosen, so the next loop
			// removes all extras.
			var chosen = player && Usable(bandMaterial)
					? SelectExtraWaterfalls(player.transform.position)
					: Array.Empty<(WaterSheet Sheet, float Distance)>();
			foreach (var entry in waterSheets)
				if (entry.Extras != null
						&& !chosen.Any(choice => choice.Sheet == entry))
					DestroyWaterfallExtras(entry);
			// Recomputed each selection, so the veil scrolls only while a chosen waterfall has
			// one.
			animateVeil = false;
			foreach (var choice in chosen) {
				var entry = choice.Sheet;
				if (entry.Extras is null)
					entry.Extras = PrepareWaterfallExtras(entry);
				var extras = entry.Extras;
				if (extras.Veil) animateVeil = true;
				// choice.Distance is a squared distance from Bounds.SqrDistance.
				bool emit = WaterfallEffectsData.Emit(choice.Distance);
				SetFoamEmission(extras.Impact, emit);
				SetFoamEmission(extras.Cascade, emit);
			}
		}

		/// <summary>
		/// Only active bands still holding the current band material qualify. Candidates are sorted
		/// by squared distance, ties broken by instance id so the order stays stable, and the
		/// nearest two are kept.
		/// </summary>
		private static (WaterSheet Sheet, float Distance)[] SelectExtraWaterfalls(
				Vector3 player) {
			var candidates = new List<(WaterSheet Sheet, float Distance)>();
			foreach (var entry in waterSheets) {
				if (!entry.Bands || entry.Bands.sharedMaterial != bandMaterial
						|| !entry.Bands.gameObject.activeInHierarchy) continue;
				float distance = entry.Bands.bounds.SqrDistance(player);
				if (WaterfallEffectsData.Eligible(entry.Extras != null,
						entry.Bands.isVisible, distance))
					candidates.Add((entry, distance));
			}
			return candidates.OrderBy(choice => choice.Distance)
					.ThenBy(choice => choice.Sheet.Bands.GetInstanceID())
					.Take(WaterfallEffectsData.WaterfallLimit).ToArray();
		}

		private static WaterfallExtraRenderers PrepareWaterfallExtras(
				WaterSheet entry) {
			// Each extra is optional; a failed or disabled one stays null and the others are still
			// made.
			var extras = new WaterfallExtraRenderers();
			if (extraOptions.Veil) TryCreateVeil(entry, extras);
			if (extraOptions.Impact) extras.Impact = TryCreateFoam(entry, false);
			if (extraOptions.Cascade) extras.Cascade = TryCreateFoam(entry, true);
			return extras;
		}

		/// <summary>
		/// Safe on a destroyed mesh or an out-of-range slot, and needs at least one triangle.
		/// </summary>
		private static bool HasTriangles(Mesh mesh, int slot) => mesh
				&& mesh.isReadable && slot < mesh.subMeshCount
				&& mesh.GetTopology(slot) == MeshTopology.Triangles
				&& mesh.GetIndexCount(slot) >= 3;

		private static void TryCreateVeil(WaterSheet entry,
				WaterfallExtraRenderers extras) {
			var original = entry.OriginalMesh;
			// The veil is made only while bands use the legacy transparent shader, and it uses the
			// same shader for its own material.
			if (!HasTriangles(original, 1) || !Usable(bandMaterial)
					|| bandMaterial.shader.name != BandShaderName) return;
			Mesh veilMesh = null;
			GameObject veil = null;
			try {
				// One veil material is shared by every veil until ReleaseExtraMaterials frees it.
				if (!Usable(veilMaterial))
					veilMaterial = CreateEffectMaterial(bandMaterial.shader,
							"Ryverheim waterfall fine veil", true,
							out veilTexture);
				if (!Usable(veilMaterial)) return;
				veilMesh = CreateBandMesh(original, 1);
				// If the veil mesh has no surface by the WaterfallEffectsData test, it is freed
				// and no veil object is made.
				if (!WaterfallEffectsData.HasSurface(Array.ConvertAll(
						veilMesh.vertices, ToNumerics), veilMesh.triangles)) {
					UnityEngine.Object.Destroy(veilMesh);
					return;
				}
				veil = CreateExtraObject(entry, VeilObjectName);
				veil.AddComponent<MeshFilter>().sharedMesh = veilMesh;
				var renderer = veil.AddComponent<MeshRenderer>();
				SetLightAndShadows(renderer);
				renderer.sharedMaterial = veilMaterial;
				if (renderer.sharedMaterial != veilMaterial)
					throw new InvalidOperationException("The generated veil material could not be assigned.");
				ApplyBandTint(entry.Original, renderer);
				veil.SetActive(true);
				extras.Veil = veil;
				extras.VeilMesh = veilMesh;
				log.LogInfo("Waterfall extras veil path=" + RendererPath(renderer));
			} catch (Exception e) {
				DestroyExtraObject(veil);
				if (veilMesh) UnityEngine.Object.Destroy(veilMesh);
				log.LogWarning("Waterfall veil skipped: "
						+ e.GetBaseException().Message);
			}
		}

		private static ParticleSystem TryCreateFoam(WaterSheet entry,
				bool cascade) {
			GameObject foam = null;
			try {
				// Cascade foam seeds from the edge submesh and impact foam from the core.
				if (!FindFoamSeed(entry.OriginalMesh, cascade, out var seed))
					return null;
				// The foam material is looked up like the band shader: Shader.Find first, then a
				// scan of loaded shaders. It is shared by every foam system.
				if (!Usable(foamMaterial)) {
					var shader = Shader.Find(SpriteShaderName);
					if (!Supported(shader))
						shader = Resources.FindObjectsOfTypeAll<Shader>()
								.FirstOrDefault(candidate => Supported(candidate)
								&& candidate.name == SpriteShaderName);
					if (!Supported(shader)) return null;
					foamMaterial = CreateEffectMaterial(shader,
							"Ryverheim waterfall soft foam", false,
							out foamTexture);
				}
				if (!Usable(foamMaterial)) return null;
				foam = CreateExtraObject(entry, cascade ? CascadeObjectName
						: ImpactObjectName);
				// Positions are in the band object's local space, which matches the original mesh
				// because the bands sit at identity under the original.
				foam.transform.localPosition = ToUnity(seed.Centre);
				foam.transform.localRotation = Quaternion.LookRotation(
						ToUnity(seed.Direction), Vector3.up);
				var particles = foam.AddComponent<ParticleSystem>();
				ConfigureFoam(particles, cascade, seed.Width);
				var renderer = foam.GetComponent<ParticleSystemRenderer>();
				SetLightAndShadows(renderer);
				renderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
				renderer.sharedMaterial = foamMaterial;
				if (renderer.sharedMaterial != foamMaterial)
					throw new InvalidOperationException("The generated foam material could not be assigned.");
				foam.SetActive(true);
				// The system starts playing with emission off; SetFoamEmission turns emission on
				// while the waterfall is near enough.
				particles.Play(false);
				log.LogInfo("Waterfall extras foam path=" + RendererPath(renderer));
				return particles;
			} catch (Exception e) {
				DestroyExtraObject(foam);
				log.LogWarning("Waterfall foam skipped: "
						+ e.GetBaseException().Message);
				return null;
			}
		}

		/// <summary>
		/// Local simulation keeps particles with the waterfall and there is no gravity. The edge
		/// radius is half the seed width, e.g. width 3 gives a 1.5 m half-length. At most about 7.2
		/// impact particles (8/s over 0.9 s) or 6.5 cascade ones (5/s over 1.3 s) are alive at
		/// once, under the caps of 12 and 8.
		/// </summary>
		private static void ConfigureFoam(ParticleSystem particles, bool cascade,
				float width) {
			var main = particles.main;
			main.playOnAwake = false;
			main.loop = true;
			main.simulationSpace = ParticleSystemSimulationSpace.Local;
			main.gravityModifier = 0f;
			main.maxParticles = cascade ? WaterfallEffectsData.CascadeParticleLimit
					: WaterfallEffectsData.ImpactParticleLimit;
			main.startLifetime = cascade
					? new ParticleSystem.MinMaxCurve(0.8f, 1.3f)
					: new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
			main.startSpeed = cascade
					? new ParticleSystem.MinMaxCurve(0.45f, 1f)
					: new ParticleSystem.MinMaxCurve(0.22f, 0.7f);
			main.startSize3D = true;
			main.startSizeX = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
			main.startSizeY = cascade
					? new ParticleSystem.MinMaxCurve(0.55f, 0.95f)
					: new ParticleSystem.MinMaxCurve(0.26f, 0.55f);
			main.startSizeZ = 1f;
			var emission = particles.emission;
			emission.rateOverTime = cascade ? 5f : 8f;
			emission.enabled = false;
			var shape = particles.shape;
			shape.enabled = true;
			shape.shapeType = ParticleSystemShapeType.SingleSidedEdge;
			shape.radius = width * 0.5f;
			shape.randomDirectionAmount = 0.1f;
			var size = particles.sizeOverLifetime;
			size.enabled = true;
			// Size grows from 0.6 to 1.4 times its start size over a particle's life.
			size.size = new ParticleSystem.MinMaxCurve(1f,
					AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
			var color = particles.colorOverLifetime;
			color.enabled = true;
			var gradient = new Gradient();
			// Alpha fades in to 0.73 by 17 percent of life, drops to 0.45 at 62 percent and
			// reaches 0 at the end.
			gradient.SetKeys(new[] {
				new GradientColorKey(new Color(0.84f, 0.94f, 1f), 0f),
				new GradientColorKey(Color.white, 1f)
			}, new[] {
				new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.73f, 0.17f),
				new GradientAlphaKey(0.45f, 0.62f), new GradientAlphaKey(0f, 1f)
			});
			color.color = new ParticleSystem.MinMaxGradient(gradient);
			var lights = particles.lights;
			lights.enabled = false;
			var collision = particles.collision;
			collision.enabled = false;
		}

		private static bool FindFoamSeed(Mesh original, bool cascade,
				out WaterfallEffectsData.FoamSeed seed) {
			seed = default;
			int slot = cascade ? 2 : 0;
			if (!HasTriangles(original, slot)) return false;
			// Same vertex selection as CreateBandMesh. Returns false when normals or UV0 do not
			// cover every vertex, and converts data to System.Numerics for WaterfallEffectsData.
			var core = WaterfallSheetData.SelectCore(original.vertexCount,
					original.GetTriangles(slot));
			var allVertices = original.vertices;
			var allNormals = original.normals;
			var packedUv = new List<Vector4>();
			original.GetUVs(0, packedUv);
			if (allNormals.Length != original.vertexCount
					|| packedUv.Count != original.vertexCount) return false;
			int count = core.Vertices.Length;
			var vertices = new System.Numerics.Vector3[count];
			var normals = new System.Numerics.Vector3[count];
			var uv = new System.Numerics.Vector4[count];
			for (int i = 0; i < count; ++i) {
				int source = core.Vertices[i];
				vertices[i] = ToNumerics(allVertices[source]);
				normals[i] = ToNumerics(allNormals[source]);
				var packed = packedUv[source];
				uv[i] = new System.Numerics.Vector4(packed.x, packed.y,
						packed.z, packed.w);
			}
			return WaterfallEffectsData.TryFoamSeed(vertices, normals, uv,
					core.Triangles, cascade, out seed);
		}

		/// <summary>
		/// The veil texture is 128x256 and repeats, the foam texture 32x32 and clamped; alpha comes
		/// from the veil sample's second value or SoftFoam. Clearing the locals before returning
		/// hands ownership to the caller; any early null return lets the finally block free both
		/// objects. Exceptions are not caught here.
		/// </summary>
		private static Material CreateEffectMaterial(Shader shader, string name,
				bool veil, out Texture2D ownedTexture) {
			ownedTexture = null;
			Material created = null;
			Texture2D texture = null;
			try {
				created = new Material(shader) { name = name,
					hideFlags = HideFlags.HideAndDontSave };
				if (!created.HasTexture("_MainTex")
						|| !created.HasColor(BandTintProperty)
						|| created.renderQueue < 3000) return null;
				int width = veil ? 128 : 32;
				int height = veil ? 2 * width : width;
				texture = new Texture2D(width, height, TextureFormat.RGBA32,
						true) {
					name = name,
					hideFlags = HideFlags.HideAndDontSave,
					wrapMode = veil ? TextureWrapMode.Repeat
							: TextureWrapMode.Clamp
				};
				var pixels = new Color32[width * height];
				for (int y = 0; y < height; ++y)
					for (int x = 0; x < width; ++x) {
						float u = (x + 0.5f) / width, v = (y + 0.5f) / height;
						float alpha = veil
								? WaterfallBandPattern.SampleVeil(u, v).Highlight
								: WaterfallEffectsData.SoftFoam(u, v);
						pixels[y * width + x] = new Color(0.9f, 0.96f, 1f,
								alpha);
					}
				texture.SetPixels32(pixels);
				texture.Apply(true, true);
				created.SetTexture("_MainTex", texture);
				if (created.GetTexture("_MainTex") != texture
						|| !Usable(created)) return null;
				// One queue above the bands, so veils draw after the band sheet.
				if (veil) created.renderQueue = bandMaterial.renderQueue + 1;
				ownedTexture = texture;
				var result = created;
				created = null;
				texture = null;
				return result;
			} finally {
				if (created) UnityEngine.Object.Destroy(created);
				if (texture) UnityEngine.Object.Destroy(texture);
			}
		}

		/// <summary>
		/// Made inactive so callers can finish setup first. It is parented to the band renderer and
		/// shares its layer, so the caller must have live bands.
		/// </summary>
		private static GameObject CreateExtraObject(WaterSheet entry,
				string name) {
			var extra = new GameObject(name) {
				hideFlags = HideFlags.HideAndDontSave };
			extra.SetActive(false);
			extra.transform.SetParent(entry.Bands.transform, false);
			extra.layer = entry.Bands.gameObject.layer;
			return extra;
		}

		private static void SetLightAndShadows(Renderer renderer) {
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
			renderer.lightProbeUsage = LightProbeUsage.Off;
		}

		private static Vector3 ToUnity(System.Numerics.Vector3 value) =>
				new Vector3(value.X, value.Y, value.Z);
		private static System.Numerics.Vector3 ToNumerics(Vector3 value) =>
				new System.Numerics.Vector3(value.x, value.y, value.z);

		private static void SetFoamEmission(ParticleSystem particles,
				bool enabled) {
			if (!particles) return;
			var emission = particles.emission;
			// Writes only on a change, so repeated selections every 0.5 s do not reset emission.
			if (emission.enabled != enabled) emission.enabled = enabled;
		}

		/// <summary>
		/// Destroy takes effect later in the frame; deactivating, clearing the mesh material and
		/// detaching first stop the object from rendering or showing under its parent in the
		/// meantime.
		/// </summary>
		private static void DestroyExtraObject(GameObject obj) {
			if (!obj) return;
			obj.SetActive(false);
			var renderer = obj.GetComponent<MeshRenderer>();
			if (renderer) renderer.sharedMaterial = null;
			obj.transform.SetParent(null, false);
			UnityEngine.Object.Destroy(obj);
		}

		private static void DestroyWaterfallExtras(WaterSheet entry) {
			var extras = entry.Extras;
			if (extras is null) return;
			DestroyExtraObject(extras.Veil);
			if (extras.VeilMesh) UnityEngine.Object.Destroy(extras.VeilMesh);
			if (extras.Impact) DestroyExtraObject(extras.Impact.gameObject);
			if (extras.Cascade) DestroyExtraObject(extras.Cascade.gameObject);
			entry.Extras = null;
		}

		/// <summary>
		/// These materials and textures are shared by all extras and must be freed only after every
		/// extra that uses them is gone.
		/// </summary>
		private static void ReleaseExtraMaterials() {
			if (veilMaterial) UnityEngine.Object.Destroy(veilMaterial);
			if (foamMaterial) UnityEngine.Object.Destroy(foamMaterial);
			if (veilTexture) UnityEngine.Object.Destroy(veilTexture);
			if (foamTexture) UnityEngine.Object.Destroy(foamTexture);
			foamMaterial = veilMaterial = null;
			foamTexture = veilTexture = null;
			animateVeil = false;
		}

		private static void CloseWaterfallExtras() {
			ReleaseExtraMaterials();
			extraOptions = default;
			extrasScene = null;
			nextExtrasAt = 0;
		}

		/// <summary>
		/// Any field may be null when its option is off or its creation failed;
		/// DestroyWaterfallExtras checks each one.
		/// </summary>
		private sealed class WaterfallExtraRenderers {
			internal GameObject Veil;
			internal Mesh VeilMesh;
			internal ParticleSystem Impact;
			internal ParticleSystem Cascade;
		}
	}
}
