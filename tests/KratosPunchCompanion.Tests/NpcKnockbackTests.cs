/*
 * Checks the outgoing knockback toggle in the Kratos power menu, under the Android platform
 * setting. The placeholder button starts at LATER and reads OFF after the first frame. A
 * left-pointer press turns it ON, with a white label and an active highlight, and a level-three
 * punch then sets every muscle body's velocity to 10 along z. Knockback off, or an avatar crate
 * with another barcode, stops the launch. A new rig turns knockback off and returns the old menu's
 * label to LATER.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class NpcKnockbackTests : ModTest
{
    /// <summary>
    /// The three label texts the button cycles through; the line break is part of each.
    /// </summary>
    private const string Later = "KNOCKBACK\nLATER", Off = "KNOCKBACK\nOFF", On = "KNOCKBACK\nON";

    public NpcKnockbackTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void PressTurnsItOnAndAPunchLaunchesEveryLimbAtTheLevelSpeed()
    {
        var player = new PlayerRig(level: "3");
        var menu = new PowerMenu(player);
        var npc = LaunchableNpc();
        Start();
        Assert.Contains("Kratos outgoing knockback ready; default OFF for all five power levels.", Log);

        // The label reads OFF only after a frame has run.
        Frame();
        Assert.Equal(Off, menu.Label.text);
        menu.Press();

        Assert.Equal(On, menu.Label.text);
        Assert.Equal(Color.white, menu.Label.color);
        Assert.True(menu.Highlight.activeSelf);
        Assert.True(player.Punch(npc.LimbCollider, 0.2f));
        // Both muscles are launched, including the second limb that was not struck.
        Assert.All(npc.Puppet.muscles, muscle => Assert.Equal(new Vector3(0, 0, 10), muscle.marrowBody._rigidbody.velocity));
    }

    [Fact]
    public void OffOrInAnUnsupportedAvatarThePunchDoesNotLaunch()
    {
        var player = new PlayerRig(level: "3");
        var menu = new PowerMenu(player);
        var npc = LaunchableNpc();
        Start();
        Frame();

        player.Punch(npc.LimbCollider, 0.2f);
        Assert.Equal(Vector3.zero, npc.Limb.velocity);

        menu.Press();
        // Another barcode makes the worn avatar unsupported, even though knockback is on.
        player.Rig.AvatarCrate = new AvatarCrate { Barcode = new Barcode { ID = "Someone.Else.Avatar" } };
        player.Punch(npc.LimbCollider, 0.2f);

        Assert.Equal(Vector3.zero, npc.Limb.velocity);
        // Both punches still dealt stock damage: 1 − 0.2 − 0.2 = 0.6.
        Assert.Equal(0.6f, npc.Health.cur_hp, 0.0001f);
    }

    [Fact]
    public void ARigChangeTurnsItOffAndGivesTheOldButtonBack()
    {
        var first = new PlayerRig(level: "3");
        var firstMenu = new PowerMenu(first);
        var npc = LaunchableNpc();
        Start();
        Frame();
        firstMenu.Press();

        var second = new PlayerRig(level: "3");
        var secondMenu = new PowerMenu(second);
        // Thread.Sleep passes 300 ms of wall-clock time, which Frame does not, before the frame
        // that follows the second rig's creation.
        Thread.Sleep(300);
        Frame();
        second.Punch(npc.LimbCollider, 0.2f);

        Assert.Equal(Later, firstMenu.Label.text);
        Assert.Equal(Off, secondMenu.Label.text);
        Assert.Equal(Vector3.zero, npc.Limb.velocity);
    }

    /// <summary>An NPC whose puppet lists two muscle bodies, the struck limb first.</summary>
    private static Npc LaunchableNpc()
    {
        // The second body's broadcaster has muscle index 1, matching its place in the puppet's
        // muscle array. Health gets the same count of two muscles.
        var npc = new Npc();
        var other = Build.Component<Rigidbody>("Limb2", npc.Puppet.transform);
        var broadcaster = other.gameObject.AddComponent<MuscleCollisionBroadcaster>();
        broadcaster.puppetMaster = npc.Puppet;
        broadcaster.muscleIndex = 1;
        npc.Puppet.muscles = new[] { MuscleOf(npc.Limb), MuscleOf(other) };
        npc.Health.muscles = new[] { new Muscle(), new Muscle() };
        return npc;
    }

    private static Muscle MuscleOf(Rigidbody body)
    {
        // The MarrowBody's _rigidbody is the limb body itself, so the velocity asserts read that
        // Rigidbody.
        var marrow = body.gameObject.AddComponent<MarrowBody>();
        marrow._rigidbody = body;
        return new Muscle { marrowBody = marrow };
    }

    /// <summary>
    /// The avatar's power menu as the avatar ships it: the open panel with the placeholder
    /// knockback button (no UI Button, so the grab guard does not take it), two pointers whose press
    /// event first marks the press unconsumed and then records the forward plane hit, and the menu
    /// state objects a press needs.
    /// </summary>
    internal sealed class PowerMenu
    {
        public readonly Text Label;
        private readonly RectTransform button;
        private readonly UltEventHolder left;

        /// <summary>
        /// The button sits at its placeholder's origin with a centred pivot, 100 × 40. Each
        /// pointer's PlanePoint copies its position, so a press lands on the button's centre.
        /// </summary>
        public PowerMenu(PlayerRig player)
        {
            var menu = Build.Object("KratosNativeMenuIntegration_DRAFT", player.Avatar.transform).transform;
            var placeholder = Build.Path(menu, "KratosPowerMenu/KnockbackPlaceholder");
            button = Build.Component<RectTransform>("KnockbackButton", placeholder);
            button.sizeDelta = new Vector2(100, 40);
            button.pivot = new Vector2(0.5f, 0.5f);
            button.gameObject.AddComponent<Image>();
            Label = Build.Component<Text>("KnockbackLabel", button);
            Label.text = Later;
            // The pointers must be built after the button, because each reads the button's
            // position.
            left = Pointer(menu, "Left");
            Pointer(menu, "Right");
            foreach (var state in new[] { "MenuOpenState", "LocalOwnerAndControllerReady",
                "UNVERIFIED_SelectionPermissionForControlledGameTest",
                "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted" })
                Build.Path(menu, state);
        }

        /// <summary>
        /// Looked up on each read: this class never creates the highlight, so it exists only once
        /// something else adds it under the button.
        /// </summary>
        public GameObject Highlight => button.Find("KratosKnockbackOnHighlight").gameObject;

        /// <summary>The left pointer presses on the button's centre.</summary>
        public void Press() => left.Invoke();

        /// <summary>
        /// Both markers start inactive. The press event activates UnconsumedPress first and then
        /// FiniteForwardPlaneHit, in the order the persistent calls are added.
        /// </summary>
        private UltEventHolder Pointer(Transform menu, string side)
        {
            var pointer = Build.Object("NativeOwnMathPointer_" + side + "NativePointer", menu).transform;
            var unconsumed = Build.Object("UnconsumedPress", pointer, false);
            var planeHit = Build.Object("FiniteForwardPlaneHit", pointer, false);
            Build.Object("PlanePoint", pointer).transform.position = button.position;
            var press = Build.Component<UltEventHolder>("HitCandidatesOnPressOnly", pointer);
            press.Event._PersistentCalls.Add(SetActive(unconsumed));
            press.Event._PersistentCalls.Add(SetActive(planeHit));
            return press;
        }

        /// <summary>
        /// A persistent call to SetActive with the single argument true.
        /// </summary>
        private static PersistentCall SetActive(GameObject target) => new()
        {
            Target = target, MethodName = "SetActive", PersistentArguments = new[] { new PersistentArgument { Bool = true } },
        };
    }
}
