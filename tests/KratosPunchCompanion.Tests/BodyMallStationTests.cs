/*
 * Tests the body mall station on the Olympus map. Each test builds the station, a local rig and a
 * loaded hub scene holding the game's booth, then steps frames. With a spawn marker, one frame is
 * expected to copy the booth under the spawn and bind it to the local rig. The copy must rest on
 * the spawn, with its own pedestal mesh and the station's status text. Confirming a selection must
 * apply the avatar only while the rig's avatar is not dirty. Without a marker, the station must
 * log once and stay unchanged. Dispose unloads the hub scene.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion.Tests;

public sealed class BodyMallStationTests : ModTest
{
    private Scene hub;

    public BodyMallStationTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void HubBoothIsCopiedOntoTheSpawnAndSelectsOnlyForTheReadyLocalRig()
    {
        var station = OlympusStation(spawn: true);
        var spawn = station.Find("BodyMallSpawn");
        var player = new LocalRig(Vector3.zero);
        HubBooth();
        Start();

        Frame();

        var placed = spawn.Find("NativeBodyMall");
        var panel = placed.Find("BodyMallController").GetComponent<AvatarsPanelView>();
        Assert.True(placed.gameObject.activeInHierarchy);
        Assert.Same(player.Rig, panel.rigManager);
        Assert.True(panel.canvas.activeInHierarchy);
        // The spawn is at y = 0, and the base collider's bottom sits 0.25 above the booth. The
        // copy must be shifted so that bottom lands exactly on 0, to four decimals.
        Assert.Equal(spawn.position.y, placed.Find("Colliders/Base").GetComponent<Collider>().bounds.min.y, 4);
        var pedestal = placed.Find("Art/Pedestal");
        // The pedestal renderer draws sub-mesh 1 of a combined batch in world space. The hub
        // pedestal sits at (10, 2.5, 0). Sub-mesh 1's vertices (9.5, 2.5, 0), (10.5, 2.5, 0) and
        // (10, 3.5, 0) minus that point give the expected local vertices. The copy must no longer
        // be batched.
        Assert.False(pedestal.GetComponent<MeshRenderer>().isPartOfStaticBatch);
        Assert.Equal([new(-0.5f, 0, 0), new(0.5f, 0, 0), new(0, 1, 0)], pedestal.GetComponent<MeshFilter>().sharedMesh.vertices.ToArray());
        Assert.Equal("BODY MALL\nNative booth · your avatar and favorites", station.Find("BodyMallStatus").GetComponent<Text>().text);

        var crate = new AvatarCrate { Title = "Ford" };
        panel.avatarSelection = crate;
        // A dirty avatar on the rig makes the confirm leave the avatar unchanged. The same confirm
        // after clearing the flag applies the crate.
        player.Rig._avatarDirty = true;
        panel.ConfirmSelection();
        Assert.Null(player.Rig.AvatarCrate);
        player.Rig._avatarDirty = false;
        panel.ConfirmSelection();
        Assert.Same(crate, player.Rig.AvatarCrate);
    }

    [Fact]
    public void StationWithoutSpawnPlacesNothingAndSaysSoOnce()
    {
        var station = OlympusStation(spawn: false);
        new LocalRig(Vector3.zero);
        HubBooth();
        Start();

        // Three frames show that the missing marker is reported once, not each frame.
        for (var frame = 0; frame < 3; frame++) Frame();

        Assert.Equal(1, Logged("Olympus BodyMall: Missing BodyMallSpawn marker."));
        // The status label is the station's only child, so nothing was placed.
        Assert.Equal(1, station.childCount);
    }

    public override void Dispose()
    {
        base.Dispose();
        SceneManager.UnloadScene(hub);
    }

    /// <summary>The map's station with its status label and, when asked, the spawn point at
    /// (0, 0, 5).</summary>
    private static Transform OlympusStation(bool spawn)
    {
        var station = Build.Path(Build.Object("Olympus_Map").transform, "OlympusBodyMallStation");
        if (spawn) Build.Object("BodyMallSpawn", station).transform.position = new Vector3(0, 0, 5);
        Build.Component<Text>("BodyMallStatus", station).text = "orig";
        return station;
    }

    /// <summary>
    /// A loaded hub scene holding the game's avatar booth at (10, 2, 0): its art, a pedestal drawn
    /// from the hub's combined static batch, the base collider whose bottom is 0.25 above the
    /// booth, the trigger, the body-log socket, the preview spot, and the booth's panel with its
    /// hidden canvas facing +z, lock, chart and a preview avatar from the hub session.
    /// </summary>
    private void HubBooth()
    {
        hub = SceneManager.CreateScene("Hub");
        var booth = Build.Object("bodyMall").transform;
        booth.position = new Vector3(10, 2, 0);
        var pedestal = Build.Path(booth, "Art/Pedestal");
        pedestal.localPosition = new Vector3(0, 0.5f, 0);
        // The first three vertices belong to another object at z = 9. They must not end up in the
        // pedestal's copy.
        var combined = new Mesh { vertices = new Vector3[] { new(0, 0, 9), new(1, 0, 9), new(0, 1, 9), new(9.5f, 2.5f, 0), new(10.5f, 2.5f, 0), new(10, 3.5f, 0) } };
        combined.subMeshCount = 2;
        combined.SetTriangles(new[] { 0, 1, 2 }, 0, false);
        combined.SetTriangles(new[] { 3, 4, 5 }, 1, false);
        pedestal.gameObject.AddComponent<MeshFilter>().sharedMesh = combined;
        var renderer = pedestal.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material() };
        // This marks sub-mesh 1 alone as the pedestal's part of the combined mesh.
        renderer.SetStaticBatchInfo(1, 1);
        var floor = Build.Component<BoxCollider>("Base", Build.Path(booth, "Colliders")).transform;
        floor.localPosition = new Vector3(0, 0.5f, 0);
        floor.localScale = new Vector3(2, 0.5f, 2);
        Build.Object("uiTrigger", booth);
        Build.Path(booth, "PullCordReceiver/socket_Authenticator");
        Build.Object("PreviewTransformZero", booth);
        var panel = Build.Component<AvatarsPanelView>("BodyMallController", booth);
        panel.isBodyMall = true;
        // The hub canvas is hidden; the first test expects the placed copy's canvas shown.
        panel.canvas = Build.Object("Canvas", panel.transform, active: false);
        panel.bodylogLock = Build.Object("Lock", panel.transform);
        panel.previewTransform = Build.Object("Preview", panel.transform).transform;
        panel.previewAvatar = Build.Component<Avatar>("HubPreview", panel.previewTransform);
        panel.spiderChart = Build.Component<SpiderChart>("Chart", panel.transform);
    }
}
