/*
 * Checks the grab guard bound to the avatar menu's knockback placeholder button. A press from
 * either native pointer toggles it, and the label shows the state. While it is on, a Crablet
 * cannot attach to the player's head. The constructor builds the menu hierarchy by path, including
 * the state objects and two pointers whose press events activate marker objects. The guard binds
 * only when the button is not interactable and the avatar barcode is supported. Stop puts the
 * placeholder label back.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class GrabGuardTests : ModTest
{
    /// <summary>
    /// The placeholder label text, expected both after uninstall and whenever the guard never
    /// binds.
    /// </summary>
    private const string Later = "KNOCKBACK\nLATER";
    private readonly PlayerRig player;
    private readonly Button button;
    private readonly Text label;
    private readonly UltEventHolder leftPress, rightPress;
    private readonly Rigidbody head;
    private readonly TriggerRefProxy proxy;
    private readonly BehaviourCrablet crablet;

    /// <summary>
    /// The local Lore player with a head body, its avatar menu holding the unclaimed placeholder
    /// button (a 100 x 100 rect at the origin) and both native pointers aimed at it, and a Crablet.
    /// </summary>
    public GrabGuardTests() : base(RuntimePlatform.Android)
    {
        player = new PlayerRig();
        // Gives the rig a torso with a head body and points the proxy at that head as a player
        // target, so AttachToFace has a real face to grab.
        player.Physics.torso = Build.Component<PhysTorso>("Torso", player.Physics.transform);
        head = player.Physics.torso.rbHead = Build.Component<Rigidbody>("Head", player.Physics.torso.transform);
        proxy = player.Rig.gameObject.AddComponent<TriggerRefProxy>();
        proxy.targetHead = head;
        proxy.triggerType = TriggerRefProxy.TriggerType.Player;
        crablet = Build.Component<BehaviourCrablet>("Crablet");

        var menu = Build.Object("KratosNativeMenuIntegration_DRAFT", player.Avatar.transform).transform;
        var rect = Build.Path(menu, "KratosPowerMenu/KnockbackPlaceholder/KnockbackButton").gameObject.AddComponent<RectTransform>();
        (rect.sizeDelta, rect.pivot) = (new Vector2(100f, 100f), new Vector2(0.5f, 0.5f));
        button = rect.gameObject.AddComponent<Button>();
        // The placeholder starts non-interactable. The theory shows that an interactable button
        // keeps the guard from binding.
        button.interactable = false;
        label = Build.Component<Text>("KnockbackLabel", rect);
        label.text = Later;
        // Creates objects at these paths under the menu; only their presence is set up here.
        foreach (var state in new[] { "MenuOpenState", "LocalOwnerAndControllerReady", "UNVERIFIED_SelectionPermissionForControlledGameTest",
                     "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted" })
            Build.Path(menu, state);
        leftPress = Pointer(menu, "Left");
        rightPress = Pointer(menu, "Right");
    }

    /// <summary>A native pointer whose press event first marks the press unconsumed and the hit valid.</summary>
    private static UltEventHolder Pointer(Transform menu, string side)
    {
        var pointer = Build.Object("NativeOwnMathPointer_" + side + "NativePointer", menu).transform;
        Build.Object("PlanePoint", pointer);
        var press = Build.Component<UltEventHolder>("HitCandidatesOnPressOnly", pointer);
        // Each press event activates two inactive marker objects under its pointer.
        foreach (var marker in new[] { "UnconsumedPress", "FiniteForwardPlaneHit" })
            press.Event._PersistentCalls.Add(new PersistentCall
            {
                Target = Build.Object(marker, pointer, active: false), MethodName = "SetActive",
                PersistentArguments = new[] { new PersistentArgument { Bool = true } },
            });
        return press;
    }

    /// <summary>
    /// True when the Crablet attaches to the head. The tests pair it with a check of attachedHead.
    /// </summary>
    private bool CrabletAttaches() => crablet.AttachToFace(head, proxy, true, true);

    [Fact]
    public void PressTurnsTheGuardOnAndTheCrabletCannotAttachUntilUninstall()
    {
        Start();
        Frame();
        Assert.Equal("KNOCKBACK\n(NPC) OFF", label.text);

        // A single press turns the guard on, and the Crablet must then fail and leave attachedHead
        // null.
        leftPress.Invoke();

        Assert.Equal("KNOCKBACK\n(NPC) ON", label.text);
        Assert.False(CrabletAttaches());
        Assert.Null(crablet.attachedHead);
        Stop();
        Assert.Equal(Later, label.text);
    }

    [Fact]
    public void BothPointersInOneFrameToggleOnceAndALaterPressTurnsItOff()
    {
        Start();
        Frame();

        leftPress.Invoke();
        // The second pointer's press in the same frame must not toggle again, so the guard stays
        // on.
        rightPress.Invoke();
        Assert.Equal("KNOCKBACK\n(NPC) ON", label.text);
        Frame();
        // After a frame passes, one press toggles the guard off and the Crablet can attach again.
        rightPress.Invoke();

        Assert.Equal("KNOCKBACK\n(NPC) OFF", label.text);
        Assert.True(CrabletAttaches());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InteractableButtonOrUnsupportedBarcodeNeverBinds(bool interactable)
    {
        if (interactable) button.interactable = true;
        else player.Rig.AvatarCrate.Barcode.ID = "NORLETEC.KratosPowerPlaytest.Avatar.KratosFanEdit";
        Start();
        Frame();

        leftPress.Invoke();

        Assert.Equal(Later, label.text);
        Assert.True(CrabletAttaches());
        Assert.Same(head, crablet.attachedHead);
    }
}
