/*
 * Tests an avatar browser station on the Olympus map, run as on Android. Each test builds the
 * station's button and status label under a map object, starts the mod and steps frames. The first
 * test also builds the game's pop-up menu and a local rig. It expects the station's prompt, the
 * stock browser opened with both avatar categories, and both categories cleared once the menu
 * closes. The second test expects a station rebuilt under the same map to be found again. Dispose
 * clears the UI rig singleton that GameMenu sets.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class AvatarBrowserTests : ModTest
{
    public AvatarBrowserTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void TriggerOnOpenShowsEveryAvatarInTheStockBrowserUntilItCloses()
    {
        var station = new Station(Build.Object("Olympus_Map").transform);
        var player = new LocalRig(new Vector3(0, 1.6f, 0));
        var popup = GameMenu();
        var panel = popup.avatarsPanelView;
        // The rig stands at (0, 1.6, 0) and its left hand aims at the button at (0, 1, 2). The
        // first frame is expected to read this as "Press trigger to browse"; the second test aims
        // nowhere and expects "Approach to browse".
        player.Aim(player.Left, station.Button);
        Start();

        Frame();
        Assert.Equal("ALL AVATARS\nPress trigger to browse", station.Status.text);

        // The primary button is pressed before the frame, so the station sees the trigger on that
        // frame.
        player.Left.PrimaryInteractionButton = true;
        Frame();
        Assert.True(popup.m_IsActivated);
        Assert.True(panel.canvas.activeSelf);
        Assert.True(panel.includeInternalAvatars && panel.includeExternalAvatars);
        Assert.Equal("ALL AVATARS\nStock avatar browser opened", station.Status.text);

        // The menu is closed from the game's side. After the next frame both categories are
        // expected off again, as GameMenu built the panel.
        popup.Deactivate();
        Frame();
        Assert.False(panel.includeInternalAvatars || panel.includeExternalAvatars);
        Assert.False(popup.m_IsActivated);
    }

    [Fact]
    public void DestroyedStationIsFoundAgainAndRebound()
    {
        var map = Build.Object("Olympus_Map").transform;
        var first = new Station(map);
        Start();
        Frame();
        Assert.Equal("ALL AVATARS\nApproach to browse", first.Status.text);

        // The button's parent is the OlympusAvatarBrowser object, so destroying it removes the
        // whole first station. The label and pointers go with it.
        UnityEngine.Object.Destroy(first.Button.parent.gameObject);
        var second = new Station(map);
        Frame();

        Assert.Equal("ALL AVATARS\nApproach to browse", second.Status.text);
        // A left ray under the new station object shows the beams were built again for it.
        Assert.NotNull(second.Button.parent.Find("OlympusAvatarBrowserLeftRay"));
    }

    public override void Dispose()
    {
        base.Dispose();
        // GameMenu publishes a static UI rig, so it is cleared for the next test.
        UIRig.Instance = null;
    }

    /// <summary>The game's UI rig with its closed pop-up menu, whose avatar panel shows neither
    /// avatar category, and the two hands' UI inputs.</summary>
    private static PopUpMenuView GameMenu()
    {
        var ui = Build.Component<UIRig>("UIRig");
        ui.popUpMenu = Build.Component<PopUpMenuView>("PopUpMenu", ui.transform);
        // The menu starts inactive and the canvas hidden, so the assertions after the trigger show
        // the press opened them.
        ui.popUpMenu.gameObject.SetActive(false);
        var panel = ui.popUpMenu.avatarsPanelView = Build.Component<AvatarsPanelView>("AvatarsPanel", ui.popUpMenu.transform);
        panel.canvas = Build.Object("Canvas", panel.transform, active: false);
        ui.leftUIController = Build.Component<UIControllerInput>("LeftUIController", ui.transform);
        ui.leftUIController.isLeft = true;
        ui.rightUIController = Build.Component<UIControllerInput>("RightUIController", ui.transform);
        UIRig.Instance = ui;
        return ui.popUpMenu;
    }

    /// <summary>The map's browser station: the OPEN button at (0, 1, 2) facing -z, the status
    /// label, and the console pointer whose material the beams reuse.</summary>
    private sealed class Station
    {
        public readonly Transform Button;
        public readonly Text Status;

        public Station(Transform map)
        {
            var station = Build.Object("OlympusAvatarBrowser", map).transform;
            Button = Build.Component<BoxCollider>("OpenAllAvatarsButton", station).transform;
            Button.position = new Vector3(0, 1, 2);
            Button.localScale = new Vector3(0.4f, 0.2f, 0.05f);
            Status = Build.Component<Text>("Label", Build.Object("AvatarBrowserStatus", station).transform);
            Status.text = "map text";
            // Only the first station under a map builds the console pointer. A rebuilt station
            // reuses that pointer and its material.
            if (!map.Find("OlympusConsolePointers"))
                Build.Component<LineRenderer>("LeftConsolePointer", Build.Object("OlympusConsolePointers", map).transform).sharedMaterial = new Material();
        }
    }
}
