// Stand-in for the RiversAndLakes mod 1.2.1: it loads its water shaders from its bundle into
// private static fields, builds the rivers and waterfalls planned in the world under
// RiversAndLakes_ roots, reports its features available only where its shaders are supported (so
// on Vulkan it builds no fall), and destroys the materials it does not share when a fall is
// released.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Rendering;

namespace RiversAndLakes {
	[BepInPlugin("com.bogey.riversandlakes", "RiversAndLakes", "1.2.1")]
	public class RiversAndLakesPlugin : BaseUnityPlugin {
		void Awake() {
			WaterShaderBundle.Load();
		}

		void Update() {
			PlanVolumeManager.Tick();
		}

		void OnDestroy() {
			WaterfallSheets.Clear();
		}
	}
}

namespace RiversAndLakes.Gameplay {
	/// <summary>A waterfall that the world plans: its top, drop and width.</summary>
	public sealed class FallPlan {
		public Vector3 Top;
		public float Height = 8f;
		public float Width = 4f;
		public bool Lava;
		internal bool Tried;
		internal GameObject Built;
	}

	/// <summary>A river or lava stretch that the world plans, centred at Position.</summary>
	public sealed class RiverPlan {
		public Vector3 Position;
		public Vector3 Size = new Vector3(6f, 0f, 20f);
		public bool Lava;
		internal GameObject Built;
	}

	public static class PlanVolumeManager {
		public static readonly List<FallPlan> Falls = new List<FallPlan>();
		public static readonly List<RiverPlan> Rivers = new List<RiverPlan>();
		static readonly List<FallPlan> built = new List<FallPlan>();
		static int count;

		/// <summary>Builds what was planned since the last frame and releases unplanned falls.</summary>
		internal static void Tick() {
			foreach (var river in Rivers)
				if (!river.Built) river.Built = BuildRiver(river, ++count);
			foreach (var fall in Falls.Where(plan => !plan.Tried)) {
				fall.Tried = true;
				fall.Built = BuildFallEffects(fall, ++count);
				if (fall.Built) built.Add(fall);
			}
			for (int i = built.Count - 1; i >= 0; --i) {
				if (Falls.Contains(built[i])) continue;
				WaterfallSheets.Release(built[i].Built);
				built.RemoveAt(i);
			}
		}

		/// <summary>The fall body, its sheet, mist and impacts; null when the mod cannot draw it.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static GameObject BuildFallEffects(FallPlan plan, int index) {
			if (!WaterShaderBundle.Available) return null;
			if (plan.Lava && !WaterShaderBundle.LavaAvailable) return null;
			var root = new GameObject("RiversAndLakes_Fall" + index);
			root.transform.position = plan.Top - new Vector3(0f, plan.Height, 0f);
			var body = Quad("fall_body_water", root.transform, plan.Width, 2f);
			body.sharedMaterial = plan.Lava ? WaterShaderBundle.LavaMaterial
					: AcquireWaterMaterial();
			WaterfallSheets.Spawn(root.transform, plan.Width, plan.Height, plan.Lava, index);
			WaterfallEffects.Spawn(root.transform, plan.Width, plan.Height, 40f, index);
			WaterfallEffects.SpawnImpacts(root.transform, plan.Width, 3, index);
			return root;
		}

		/// <summary>A fresh copy of the water material for one fall body.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Material AcquireWaterMaterial() {
			return new Material(WaterShaderBundle.WaterMaterial) { name = "RiversAndLakes fall water" };
		}

		static GameObject BuildRiver(RiverPlan plan, int index) {
			var root = new GameObject("RiversAndLakes_River" + index);
			root.transform.position = plan.Position;
			var surface = Quad(plan.Lava ? "lava_surface" : "river_surface", root.transform,
					plan.Size.x, plan.Size.z);
			surface.sharedMaterial = plan.Lava ? WaterShaderBundle.LavaMaterial
					: WaterShaderBundle.WaterMaterial;
			if (plan.Lava) return root;
			var spray = new GameObject("river_spray");
			spray.transform.SetParent(root.transform, false);
			spray.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>()
					.sharedMaterial = WaterShaderBundle.SprayMaterial;
			return root;
		}

		/// <summary>A flat readable quad on the ground, width by length, centred on its parent.</summary>
		internal static MeshRenderer Quad(string name, Transform parent, float width, float length) {
			var obj = new GameObject(name);
			obj.transform.SetParent(parent, false);
			var mesh = new Mesh { name = name };
			mesh.vertices = new[] {
				new Vector3(-width / 2, 0, -length / 2), new Vector3(width / 2, 0, -length / 2),
				new Vector3(-width / 2, 0, length / 2), new Vector3(width / 2, 0, length / 2) };
			mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
			mesh.RecalculateBounds();
			obj.AddComponent<MeshFilter>().sharedMesh = mesh;
			return obj.AddComponent<MeshRenderer>();
		}
	}
}

namespace RiversAndLakes.Rendering {
	public static class WaterShaderBundle {
		static AssetBundle s_bundle;
		static Shader s_waterShader;
		static Shader s_fallShader;
		static Shader s_lavaShader;
		static Material s_waterMaterial;
		static Material s_fallMaterial;
		static Material s_sprayMaterial;
		static Material s_lavaMaterial;
		static Texture2D s_ripples;

		internal static Material WaterMaterial => s_waterMaterial;
		internal static Material LavaMaterial => s_lavaMaterial;
		internal static Material SprayMaterial => s_sprayMaterial;

		public static bool Available => s_waterShader && s_waterShader.isSupported;
		public static bool LavaAvailable => s_lavaShader && s_lavaShader.isSupported;
		public static bool FallAvailable => s_fallShader && s_fallShader.isSupported;

		internal static void Load() {
			s_bundle = AssetBundle.LoadFromFile(Path.Combine("BepInEx", "plugins",
					"RiversAndLakes", "riversandlakes_water.bundle"));
			s_waterShader = s_bundle.LoadAsset<Shader>("RiversAndLakes/Water");
			s_fallShader = s_bundle.LoadAsset<Shader>("RiversAndLakes/Fall");
			s_lavaShader = s_bundle.LoadAsset<Shader>("RiversAndLakes/Lava");
			s_ripples = new Texture2D(16, 16, TextureFormat.RGBA32, true) { name = "RiversAndLakes ripples" };
			s_ripples.SetPixels32(Enumerable.Range(0, 256).Select(i =>
					new Color32(40, 90, (byte)(120 + i % 16 * 8), 200)).ToArray());
			s_ripples.Apply(true, true);
			s_waterMaterial = Make(s_waterShader, "RiversAndLakes Water", new Color(0.2f, 0.45f, 0.55f, 0.8f));
			s_fallMaterial = Make(s_fallShader, "RiversAndLakes Fall", new Color(0.8f, 0.9f, 1f, 0.7f));
			s_sprayMaterial = new Material(s_fallShader) { name = "RiversAndLakes Mist" };
			s_lavaMaterial = Make(s_lavaShader, "RiversAndLakes Lava", new Color(1f, 0.35f, 0.1f, 1f));
			s_lavaMaterial.SetTextureScale("_MainTex", new Vector2(4f, 4f));
		}

		static Material Make(Shader shader, string name, Color tint) {
			var material = new Material(shader) { name = name };
			material.SetTexture("_MainTex", s_ripples);
			material.SetColor("_Color", tint);
			return material;
		}

		/// <summary>A fresh copy of the fall material for one sheet.</summary>
		public static Material AcquireFallMaterial() => new Material(s_fallMaterial) { name = "RiversAndLakes fall sheet" };

		/// <summary>A fresh copy of the mist material for one particle system.</summary>
		public static Material AcquireMistMaterial() => new Material(s_sprayMaterial) { name = "RiversAndLakes fall mist" };

		/// <summary>True for the bundle's own materials, which a release must not destroy.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static bool IsSharedMaterial(Material material) => material
				&& (material == s_waterMaterial || material == s_fallMaterial
				|| material == s_sprayMaterial || material == s_lavaMaterial);
	}

	public static class WaterfallSheets {
		static readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
		static readonly HashSet<MeshRenderer> lavaSheets = new HashSet<MeshRenderer>();

		/// <summary>
		/// The sheet's mesh has three triangle submeshes: the falling core (0), a veil layer just in
		/// front of it (1, marked in UV3.x) and the apron that runs on from the foot (2). UV0 holds
		/// (metres across, metres along the flow path, 0..1 down the fall, 0), UV1.y the closeness
		/// to the side edges.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static MeshRenderer Spawn(Transform parent, float width, float height, bool lava, int seed) {
			if (!WaterShaderBundle.FallAvailable) return null;
			var material = WaterShaderBundle.AcquireFallMaterial();
			if (lava) material.shader = WaterShaderBundle.LavaMaterial.shader;
			var obj = new GameObject("waterfall_sheet");
			obj.transform.SetParent(parent, false);
			obj.AddComponent<MeshFilter>().sharedMesh = SheetMesh(width, height);
			var renderer = obj.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = material;
			var look = new MaterialPropertyBlock();
			look.SetVector("_WwLookDeep", new Vector4(0.1f, 0.3f, 0.4f, 0.8f));
			look.SetVector("_WwLookShallow", new Vector4(0.5f, 0.8f, 0.9f, 1f));
			renderer.SetPropertyBlock(look);
			if (lava) lavaSheets.Add(renderer);
			return AddRenderer(renderer);
		}

		static Mesh SheetMesh(float width, float height) {
			const int columns = 4, rows = 8, apronRows = 3;
			const float apron = 3f;
			var vertices = new List<Vector3>();
			var normals = new List<Vector3>();
			var uv0 = new List<Vector4>();
			var uv1 = new List<Vector4>();
			var uv3 = new List<Vector4>();
			var submeshes = new List<int>[] { new List<int>(), new List<int>(), new List<int>() };
			void Grid(int submesh, int rowCount, Func<float, float, Vector3> at, Vector3 normal,
					Func<float, float> path, Func<float, float> down, float veil) {
				int first = vertices.Count;
				for (int row = 0; row <= rowCount; ++row)
					for (int column = 0; column <= columns; ++column) {
						float u = (float)column / columns, v = (float)row / rowCount;
						vertices.Add(at(u, v));
						normals.Add(normal);
						uv0.Add(new Vector4(u * width, path(v), down(v), 0f));
						uv1.Add(new Vector4(0f, Math.Abs(u - 0.5f) * 2f, 0f, 0f));
						uv3.Add(new Vector4(veil, 0f, 0f, 0f));
					}
				for (int row = 0; row < rowCount; ++row)
					for (int column = 0; column < columns; ++column) {
						int a = first + row * (columns + 1) + column, b = a + columns + 1;
						submeshes[submesh].AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
					}
			}
			Grid(0, rows, (u, v) => new Vector3((u - 0.5f) * width, height * (1 - v), 0f),
					new Vector3(0, 0, -1), v => v * height, v => v, 0f);
			Grid(1, rows, (u, v) => new Vector3((u - 0.5f) * width * 0.9f, height * (1 - v), -0.15f),
					new Vector3(0, 0, -1), v => v * height, v => v, 1f);
			Grid(2, apronRows, (u, v) => new Vector3((u - 0.5f) * width, 0f, -apron * v),
					Vector3.up, v => height + apron * v, v => 1f, 0f);
			var mesh = new Mesh { name = "RiversAndLakesFallSheet" };
			mesh.vertices = vertices.ToArray();
			mesh.normals = normals.ToArray();
			mesh.SetUVs(0, uv0);
			mesh.SetUVs(1, uv1);
			mesh.SetUVs(3, uv3);
			mesh.subMeshCount = 3;
			for (int i = 0; i < 3; ++i)
				mesh.SetIndices(submeshes[i].ToArray(), MeshTopology.Triangles, i);
			mesh.RecalculateBounds();
			return mesh;
		}

		/// <summary>Registers a sheet renderer so that Release and Clear can find it.</summary>
		public static MeshRenderer AddRenderer(MeshRenderer renderer) {
			renderers.Add(renderer);
			return renderer;
		}

		public static bool IsLavaSheet(MeshRenderer renderer) => lavaSheets.Contains(renderer);

		/// <summary>Destroys a fall: its objects, and every material of it that is not shared.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Release(GameObject fall) {
			if (!fall) return;
			foreach (var renderer in UnityEngine.Object.FindObjectsByType<Renderer>(
					FindObjectsInactive.Include, FindObjectsSortMode.None)) {
				if (!renderer.transform.IsChildOf(fall.transform)) continue;
				foreach (var material in renderer.sharedMaterials)
					if (material && !WaterShaderBundle.IsSharedMaterial(material))
						UnityEngine.Object.Destroy(material);
				if (renderer is MeshRenderer sheet) {
					renderers.Remove(sheet);
					lavaSheets.Remove(sheet);
				}
			}
			UnityEngine.Object.Destroy(fall);
		}

		/// <summary>Releases every fall that holds a sheet.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Clear() {
			foreach (var renderer in renderers.ToArray())
				if (renderer && renderer.transform.parent) Release(renderer.transform.parent.gameObject);
			renderers.Clear();
			lavaSheets.Clear();
		}
	}

	public static class WaterfallEffects {
		/// <summary>The mist that rises along the fall.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ParticleSystem Spawn(Transform parent, float width, float height, float rate, int seed) {
			var particles = Particles("waterfall_mist", parent, new Vector3(0f, height / 2, -0.5f),
					WaterShaderBundle.AcquireMistMaterial());
			particles.emission.rateOverTime = rate;
			particles.shape.radius = width / 2;
			return particles;
		}

		/// <summary>The splashes where the fall lands.</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ParticleSystem SpawnImpacts(Transform parent, float width, int bursts, int seed) {
			var particles = Particles("waterfall_impact", parent, new Vector3(0f, 0.2f, -1f),
					WaterShaderBundle.AcquireMistMaterial());
			particles.emission.rateOverTime = bursts * 10f;
			particles.shape.radius = width / 2;
			return particles;
		}

		static ParticleSystem Particles(string name, Transform parent, Vector3 local, Material material) {
			var obj = new GameObject(name);
			obj.transform.SetParent(parent, false);
			obj.transform.localPosition = local;
			var particles = obj.AddComponent<ParticleSystem>();
			particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
			particles.Play(true);
			return particles;
		}
	}
}
