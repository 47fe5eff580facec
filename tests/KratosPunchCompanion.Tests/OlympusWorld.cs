using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion.Tests;

/// <summary>
/// The local player as the Olympus stations see it: a rig wearing a plain avatar, its controller
/// rig with the head and two hand controllers (facing +z, aimed at nothing until a test aims
/// them), and the skeleton's chest.
/// </summary>
internal sealed class LocalRig
{
    public readonly RigManager Rig;
    public readonly BaseController Left;

    public LocalRig(Vector3 head)
    {
        Rig = Build.Component<RigManager>("[RigManager (Olympus)]");
        Rig.avatar = Build.Component<Avatar>("Body", Rig.transform);
        var controllers = Build.Component<ControllerRig>("ControllerRig", Rig.transform);
        controllers.manager = Rig;
        Rig.controllerRig = controllers;
        controllers.m_head = Build.Object("Head", controllers.transform).transform;
        controllers.m_head.position = head;
        Left = controllers.leftController = Hand("LeftController", controllers);
        controllers.rightController = Hand("RightController", controllers);
        var skeleton = Build.Component<GameWorldSkeletonRig>("GameWorldSkeletonRig", Rig.transform);
        skeleton.manager = Rig;
        skeleton.m_chest = Build.Object("Chest", skeleton.transform).transform;
        Rig.virtualHeptaRig = skeleton;
        Player.RigManager = Rig;
    }

    private static BaseController Hand(string name, ControllerRig controllers)
    {
        var hand = Build.Component<BaseController>(name, controllers.transform);
        hand.contRig = controllers;
        hand.transform.position = new Vector3(0, -10, 0);
        return hand;
    }

    /// <summary>Holds the hand two units in front of the target, pointing at it along +z.</summary>
    public void Aim(BaseController hand, Transform target) { hand.transform.position = target.position + new Vector3(0, 0, -2); }
}

/// <summary>
/// The Olympus map's weather console: fourteen pads in a row facing -z at z 2, each with an
/// inactive HandTouch, the canvas with its two status texts, the native pointer rig with its
/// ray material and proximity loop, and the weather root.
/// </summary>
internal sealed class WeatherConsole
{
    public static readonly string[] Pads = ["Clear", "Overcast", "Storm", "Mist", "Rain", "Lightning", "Lightweight", "Balanced",
        "RainfallLow", "RainfallMedium", "RainfallHigh", "HazeLow", "HazeMedium", "HazeHigh"];
    public readonly Transform Map, Surface, Controls;
    public readonly GameObject NativePointers;
    public readonly Text ControllerStatus, PointerStatus;

    public WeatherConsole(string without = null)
    {
        Map = Build.Object("Olympus_Map").transform;
        Surface = Build.Object("Olympus_WeatherConsole_Surface", Map).transform;
        Surface.position = new Vector3(0, 1, 2);
        Controls = Build.Object("WeatherControls", Surface).transform;
        for (var index = 0; index < Pads.Length; index++)
        {
            if (Pads[index] == without) continue;
            var pad = Build.Component<BoxCollider>(Pads[index], Controls).transform;
            pad.localPosition = new Vector3((index - 6.5f) * 0.25f, 0, 0);
            pad.localScale = new Vector3(0.2f, 0.2f, 0.05f);
            Build.Object("HandTouch", pad, active: false);
        }
        var canvas = Build.Object("WorldConsoleCanvas", Surface).transform;
        canvas.localPosition = new Vector3(0, 0.5f, 0);
        ControllerStatus = Build.Component<Text>("ControllerStatus", canvas);
        ControllerStatus.text = "c0";
        PointerStatus = Build.Component<Text>("PointerStatus", canvas);
        PointerStatus.text = "p0";
        NativePointers = Build.Object("OlympusConsolePointers", Map);
        Build.Component<LineRenderer>("LeftConsolePointer", NativePointers.transform).sharedMaterial = new Material();
        Build.Component<DelayedUltEventHolder>("QuarterSecondProximityTimer", NativePointers.transform);
        Build.Component<UltEventHolder>("ProximityCheckEveryQuarterSecond", NativePointers.transform);
        Build.Object("OlympusWeather", Map);
    }

    public Transform Pad(string name) => Controls.Find(name);
    public GameObject Touch(string name) => Controls.Find(name + "/HandTouch").gameObject;
}
