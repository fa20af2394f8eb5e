// The start: does the game's and the loader's part for the plug-in. The game's folder is the
// working directory. It reads -force-vulkan and -batchmode, builds a small world, loads the three
// plug-ins through the Chainloader, runs about two simulated minutes of frames and quits.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using RiversAndLakes.Gameplay;
using UnityEngine;

HostLoop.Reset(args);

new GameObject("SceneLoader").AddComponent<SceneLoader>();
new GameObject("GraphicsSettingsManager").AddComponent<GraphicsSettingsManager>().m_simulationDistance = 4;
new GameObject("_NetScene").AddComponent<ZNet>();
var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
var player = new GameObject("Player").AddComponent<Player>();

// Wrecks and finds as the game stores them: markers and tags in the ZDOs' extra data.
int raid = "oceanfinds_raid".GetStableHashCode(), haul = "oceanfinds_haul".GetStableHashCode();
int tag = "oceanfinds_tag".GetStableHashCode(), opened = "oceanfinds_opened".GetStableHashCode();
ZDO Spawn(string prefab, float x, float z)
{
    var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, z));
    scene.CreateObject(zdo, prefab);
    return zdo;
}
Spawn("wreck", 60, 10).Set(raid, 1);
Spawn("wreck", 70, -20).Set(raid, 1);
Spawn("wreck", -80, 40).Set(haul, 1);
var calm = Spawn("wreck", 90, 90);
calm.Set(raid, 0);
calm.Set(haul, 0);
var raidedLater = Spawn("wreck", -60, -60);
foreach (var (item, open) in new[] { ("Amber", 0L), ("Pearl", 0L), ("Coins", 1L) })
{
    var find = Spawn("find", 20, -40);
    find.Set(tag, item);
    find.Set(ZDOVars.s_items, new byte[] { 1, 2, 3 });
    find.Set(opened, open);
}
Spawn("find", 25, -45).Set(tag, "Empty");

// Two waterfalls near the player and one far off, rivers, and the game's own water.
PlanVolumeManager.Falls.Add(new FallPlan { Top = new Vector3(10, 8, 15) });
PlanVolumeManager.Falls.Add(new FallPlan { Top = new Vector3(-12, 10, 20), Width = 5 });
PlanVolumeManager.Falls.Add(new FallPlan { Top = new Vector3(400, 12, 400) });
PlanVolumeManager.Rivers.Add(new RiverPlan { Position = new Vector3(0, 0, 25) });
PlanVolumeManager.Rivers.Add(new RiverPlan { Position = new Vector3(15, 0, -10), Lava = true });
PlanVolumeManager.Rivers.Add(new RiverPlan { Position = new Vector3(300, 0, 300) });
var water = new GameObject("Water");
var surface = Quad("WaterSurface", new Vector3(-20, 0, 0), new Material(Shader.Find("Custom/Water")) { name = "water_mat" });
surface.transform.SetParent(water.transform, true);
water.AddComponent<WaterVolume>().m_waterSurface = surface;
Quad("Shipwreck_hull", new Vector3(6, 0, 6), new Material(Shader.Find("Hidden/InternalErrorShader")) { name = "hull_mat" });
Quad("Shipwreck_hull", new Vector3(500, 0, 500), new Material(Shader.Find("Hidden/InternalErrorShader")) { name = "hull_mat" });

Chainloader.Load(new[] { "Ryverheim", "OceanFinds", "RiversAndLakes" }.Select(System.Reflection.Assembly.Load));

// About two minutes at 60 frames a second, with a slow frame every seven seconds.
for (int frame = 1; frame <= 120 * 60; ++frame)
{
    HostLoop.Frame(frame % 420 == 0 ? 0.25f : 1f / 60);
    if (frame == 45 * 60) raidedLater.Set(raid, 1);
    if (frame == 70 * 60) player.transform.position = new Vector3(398, 0, 390);
}
HostLoop.Quit();

static MeshRenderer Quad(string name, Vector3 position, Material material)
{
    var obj = new GameObject(name);
    obj.transform.position = position;
    var mesh = new Mesh { name = name };
    mesh.vertices = new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) };
    mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
    mesh.RecalculateBounds();
    obj.AddComponent<MeshFilter>().sharedMesh = mesh;
    var renderer = obj.AddComponent<MeshRenderer>();
    renderer.sharedMaterial = material;
    return renderer;
}
