// Stand-in for the game's own types that the plug-in names: the local player, the network and
// scene singletons, graphics settings, light limits, draw-distance presets, water volumes, zones
// and the intro scene loader. Only what the plug-in, the mods' stand-ins and the host call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable
{
    public List<string> m_pieces = new();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name = "";
            /// <summary>Set on tools that build (the hammer, the hoe); null on every other item.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_placeMode;
    public bool m_repairMode;

    public ItemDrop.ItemData RightItem { get; set; }
    public ItemDrop.ItemData LeftItem { get; set; }

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public bool InPlaceMode() => m_placeMode;
    public bool InRepairMode() => m_repairMode;

    /// <summary>The item in hand that carries build pieces, while the player is placing or repairing.</summary>
    public ItemDrop.ItemData GetBuildTool() =>
        !m_placeMode && !m_repairMode ? null
        : RightItem?.m_shared.m_buildPieces != null ? RightItem
        : LeftItem?.m_shared.m_buildPieces != null ? LeftItem : null;
}

/// <summary>
/// A draw-distance preset: near and far zone rings around the player. The width of the area is
/// (2 × total + 1) zones of 32 m.
/// </summary>
public sealed class SimulationDistance
{
    private static readonly SimulationDistance[] Presets =
    {
        new(1, 1, false), new(2, 1, false), new(2, 2, true), new(3, 2, false), new(3, 3, false), new(4, 4, false),
    };

    private SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }

    /// <summary>Classic, the game's original distance.</summary>
    public static SimulationDistance OriginalDistance => Presets[2];
    public int NearSimulationDistance { get; }
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }
    public int TotalSimulationDistance => NearSimulationDistance + FarSimulationDistance;

    /// <summary>Low, Medium, Classic, High, VeryHigh, Ultra by index.</summary>
    public static SimulationDistance GetSimulationDistance(int index) => Presets[System.Math.Clamp(index, 0, Presets.Length - 1)];
}

public static class LightLod
{
    public static int m_lightLimit = -1;
    public static int m_shadowLimit = -1;
}

public class GraphicsSettingsManager : MonoBehaviour
{
    private static readonly int[] LightLimits = { 4, 8, 25, -1 };
    private static readonly int[] ShadowLimits = { 0, 2, 4, -1 };

    public static GraphicsSettingsManager Instance { get; private set; }
    /// <summary>The menu's draw distance, as an index of SimulationDistance's presets.</summary>
    public int m_simulationDistance = 1;
    /// <summary>The menu's point light setting, from 0 (low) to 3 (unlimited).</summary>
    public int m_pointLights = 2;

    private void Awake() => Instance = this;

    private void Start() => ApplySettings();

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public SimulationDistance GetSimulationDistance() => SimulationDistance.GetSimulationDistance(m_simulationDistance);

    /// <summary>Applies the menu's graphics settings; the player does this from the settings menu.</summary>
    public void ApplySettings()
    {
        QualitySettings.pixelLightCount = System.Math.Max(1, m_pointLights * 2);
        ApplyLightLod();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLightLod()
    {
        LightLod.m_lightLimit = LightLimits[m_pointLights];
        LightLod.m_shadowLimit = ShadowLimits[m_pointLights];
    }
}

/// <summary>
/// The session. It opens the ZDO store on Awake, negotiates the session's draw distance when the
/// world starts (in a local game, the host's own wish is what is synced) and closes the store on
/// shutdown.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private SimulationDistance synced = SimulationDistance.OriginalDistance;

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    private void Start()
    {
        synced = GetDesiredSimulationDistance();
        Debug.Log($"ZNet: session draw distance near={synced.NearSimulationDistance} far={synced.FarSimulationDistance}");
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZDOExtraData.Reset();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SimulationDistance GetDesiredSimulationDistance() =>
        GraphicsSettingsManager.Instance ? GraphicsSettingsManager.Instance.GetSimulationDistance() : SimulationDistance.OriginalDistance;

    public SimulationDistance GetSyncedSimulationDistance() => synced;
}

/// <summary>Keeps the scene object made for each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDO, GameObject> m_instances = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject CreateObject(ZDO zdo, string prefab)
    {
        var go = new GameObject(prefab);
        go.transform.position = zdo.m_position;
        m_instances[zdo] = go;
        return go;
    }

    public int NrOfInstances() => m_instances.Count;
}

public class WaterVolume : MonoBehaviour
{
    private static readonly int WaterTime = Shader.PropertyToID("_WaterTime");
    public MeshRenderer m_waterSurface;

    /// <summary>The water surface's shader animates by the game's clock.</summary>
    private void Update()
    {
        if (m_waterSurface && m_waterSurface.sharedMaterial) m_waterSurface.sharedMaterial.SetFloat(WaterTime, Time.time);
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public static class ZoneSystem
{
    public const float ZoneSize = 64f;

    public static Vector2i GetZone(Vector3 point) =>
        new((int)System.MathF.Floor((point.x + ZoneSize / 2) / ZoneSize), (int)System.MathF.Floor((point.z + ZoneSize / 2) / ZoneSize));
}

/// <summary>The intro scene: it shows the studio logos unless its private _showLogos is cleared.</summary>
public class SceneLoader : MonoBehaviour
{
    private bool _showLogos = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Debug.Log(_showLogos ? "SceneLoader: showing intro logos." : "SceneLoader: intro logos skipped.");
}
