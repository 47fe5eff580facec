using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion.Tests;

/// <summary>
/// The local rig wearing a height-ready Kratos avatar of 92 in with its power menu open: the saved
/// height panel, two press pointers, the three height events wired to the native height commands,
/// the height coordinator with its island and a seed asset to copy. The avatar's UltEvent graph is
/// the host's, so its commands here do what the graph would: inspect moves the island under the
/// rig and writes the transaction, prepare hands the staged copy to the stock switch with its
/// transfer records, poll and release are counted.
/// </summary>
internal sealed class HeightWorld
{
    public const string MenuPath = "KratosNativeMenuIntegration_DRAFT", Expiry = "10";
    public readonly PlayerRig Player;
    public readonly Transform Menu, Coordinator, Island, Staging;
    public readonly GameObject Panel, Pending, PollWhilePending;
    public readonly Slider Slider;
    public readonly Text Heading, Value, Minimum, Maximum;
    private readonly UltEventHolder up, press;
    private readonly GameObject pressHit;
    private readonly Transform pressPoint;
    /// <summary>The copy the prepare phase handed to the stock switch.</summary>
    public Avatar Incoming;
    public int Polls, Releases, NativeSteps;
    /// <summary>Runs in the prepare phase just before the stock switch.</summary>
    public Action BeforeSwitch;

    public HeightWorld(float headingWidth = 700f)
    {
        Player = new PlayerRig();
        var avatar = Player.Avatar;
        avatar.height = 92 * 0.0254f;
        Build.Object("KratosDynamicHeight", avatar.transform);

        Menu = Build.Object(MenuPath, avatar.transform).transform;
        Build.Object("MenuOpenState", Menu);
        Build.Object("LocalOwnerAndControllerReady", Menu);
        Build.Object("NativeOwnSliderDragLease", Menu, active: false);
        Build.Path(Menu, "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted");
        Panel = Build.Object("KratosPowerMenu", Menu);
        Command(Menu, "OpenMenu", Call(Panel, "SetActive", true));

        var panel = Panel.transform;
        Place(panel, "HeightHeading", 0, 120, headingWidth, 60);
        Heading = Label(panel, "CurrentHeightHeading", "CURRENT HEIGHT");
        Value = Label(panel, "HeightValue", "7ft 8in");
        Value.fontSize = 40;
        Minimum = Label(panel, "HeightMinimum", "MIN");
        Maximum = Label(panel, "HeightMaximum", "MAX");
        Slider = Place(panel, "HeightSlider", 0, 0, 300, 40).gameObject.AddComponent<Slider>();
        Slider.maxValue = 16;
        Slider.wholeNumbers = true;
        Slider.SetValueWithoutNotify(8);
        foreach (var arrow in new[] { "HeightUp", "HeightUpBorder", "HeightUpLabel", "HeightDown", "HeightDownBorder", "HeightDownLabel" })
            Place(panel, arrow, 400, arrow.StartsWith("HeightUp") ? 40 : -40, 60, 60);
        panel.Find("HeightDown").gameObject.AddComponent<Button>();

        foreach (var side in new[] { "Left", "Right" })
        {
            var pointer = Build.Object("NativeOwnMathPointer_" + side + "NativePointer", Menu).transform;
            var available = Build.Object("UnconsumedPress", pointer, active: false);
            var hit = Build.Object("FiniteForwardPlaneHit", pointer, active: false);
            var point = Build.Object("PlanePoint", pointer).transform;
            var holder = Command(pointer, "HitCandidatesOnPressOnly",
                Call(available, "SetActive", true), Call(Command(pointer, "HitCandidates"), "Invoke"));
            if (side == "Left") (press, pressHit, pressPoint) = (holder, hit, point);
        }

        Coordinator = Build.Object("NativeHeightCoordinator", avatar.transform).transform;
        foreach (var (request, native) in new[] { ("HeightUpRequested", "HeightOneInchHigher"),
            ("HeightDownRequested", "HeightOneInchLower"), ("HeightSliderRequested_ReadNativeSliderValue", "CommitHeightSliderOnRelease") })
        {
            var command = Command(Coordinator, native);
            On(command, () => NativeSteps++);
            var holder = Command(Menu, "IntegrationInterfaces_UNCONNECTED/" + request, Call(command, "Invoke"));
            if (request == "HeightUpRequested") up = holder;
        }
        Command(Coordinator, "KratosHeightSeed", Call(SeedAsset(), "GetInstanceID"));

        Island = Build.Object("HeightIsland", Coordinator).transform;
        Pending = Build.Object("Pending", Island, active: false);
        PollWhilePending = Build.Object("PollWhilePending", Island);
        Staging = Build.Object("InactiveIncomingStaging", Island).transform;
        Build.Record(Island, "RequestedIndex", "16");
        Build.Record(Island, "RequestedMeters", "2.3367999");
        Build.Object("Committed", Build.Path(Island, "Phases"), active: false);
        Build.Object("Cancelled", Build.Path(Island, "Phases"), active: false);
        Command(Island, "Phases/DispatchPreparedIndex");
        On(Command(Island, "Phases/PollRetainedRigAlive"), () => Polls++);
        On(Command(Island, "CancelPendingHeight"), () => Pending.SetActive(false));
        On(Command(Player.Island, "Entries/ReleaseAfterInternalHeight"), () => Releases++);
        On(Command(Island, "Phases/InspectOwnCurrentAvatarAndPhysics"), Inspect);
        On(Command(Island, "Phases/InspectRenameAndPrepareInactiveIncoming"), Prepare);
    }

    /// <summary>The value of one of the height island's records.</summary>
    public string Record(string name) => Island.Find("Variables/" + name).GetChild(0).name;

    /// <summary>The menu's up control, pressed the given number of times.</summary>
    public void Up(int times = 1)
    {
        for (var step = 0; step < times; step++) up.Invoke();
    }

    /// <summary>The left pointer presses on the Apply control.</summary>
    public void PressApply()
    {
        pressHit.SetActive(true);
        pressPoint.position = Panel.transform.Find("ApplyHeight").position;
        press.Invoke();
    }

    /// <summary>The host's next step settles the swap the stock switch made.</summary>
    public void SettleSwap()
    {
        Player.Rig._avatarDirty = false;
        Player.Rig._avatarOnDeck = null;
    }

    /// <summary>The graph commits the transaction and ends its pending phase.</summary>
    public void Commit()
    {
        Build.Record(Island, "Status", "committed");
        Pending.SetActive(false);
    }

    /// <summary>The graph gives the new avatar its own ready power profile.</summary>
    public void AddIncomingProfile()
    {
        Build.Record(Player.AddIsland("5"), "SelfRef", Build.Reference(Incoming));
    }

    private void Inspect()
    {
        var rig = Player.Rig;
        Pending.SetActive(true);
        Island.SetParent(rig.transform, false);
        Build.Record(Island, "SourceAvatarRef", Build.Reference(Player.Avatar));
        Build.Record(Island, "RigReference", Build.Reference(rig));
        Build.Record(Island, "Status", "waiting-for-native-avatar-and-profile");
        Build.Record(Island, "Expiry", Expiry);
        Build.Flag(Player.Island, "InternalHeightTransition", true);
    }

    private void Prepare()
    {
        var root = Staging.GetChild(0);
        root.SetParent(Player.Rig.transform, false);
        Incoming = root.GetComponent<Avatar>();
        Build.Record(Island, "IncomingAvatarRef", Build.Reference(Incoming));
        Build.Record(Island, "IncomingRootRef", Build.Reference(root.gameObject));
        var transfer = Build.Path(root, "NativePowerProfiles/CleanupIsland");
        Build.Flag(transfer, "TransferAuthorized", true);
        Build.Record(transfer, "TransferSelfRef", Build.Reference(Incoming));
        Build.Record(transfer, "TransferLevel", "5");
        Build.Record(transfer, "TransferExpires", Expiry);
        BeforeSwitch?.Invoke();
        Player.Rig.SwitchAvatar(Incoming);
    }

    /// <summary>The avatar's prefab: inactive, in no scene, both height markers, a closed menu.</summary>
    private static GameObject SeedAsset()
    {
        var seed = GameObject.Asset("Kratos");
        seed.SetActive(false);
        seed.AddComponent<Avatar>().height = 92 * 0.0254f;
        Build.Object("KratosDynamicHeight", seed.transform);
        Build.Object("KratosDynamicHeightSeed", seed.transform);
        var menu = Build.Object(MenuPath, seed.transform).transform;
        Build.Object("MenuOpenState", menu, active: false);
        Build.Object("LocalOwnerAndControllerReady", menu);
        Command(menu, "OpenMenu", Call(Build.Object("KratosPowerMenu", menu, active: false), "SetActive", true));
        return seed;
    }

    public static UltEventHolder Command(Transform parent, string path, params PersistentCall[] calls)
    {
        var holder = Build.Path(parent, path).gameObject.AddComponent<UltEventHolder>();
        foreach (var call in calls) holder.Event._PersistentCalls.Add(call);
        return holder;
    }

    public static void On(UltEventHolder holder, System.Action action) => holder.Event.DynamicCalls += action;

    private static PersistentCall Call(UnityEngine.Object target, string method, params bool[] arguments) => new()
    {
        Target = target, MethodName = method,
        PersistentArguments = arguments.Select(value => new PersistentArgument { Bool = value }).ToArray(),
    };

    private static RectTransform Place(Transform panel, string name, float x, float y, float width, float height)
    {
        var rect = Build.Object(name, panel).AddComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    private static Text Label(Transform panel, string name, string text)
    {
        var label = Place(panel, name, 0, 60, 300, 60).gameObject.AddComponent<Text>();
        label.text = text;
        return label;
    }
}
