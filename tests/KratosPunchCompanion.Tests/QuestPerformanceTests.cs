/*
 * Checks the Android trim of a supported avatar's hidden diagnostics by building that avatar's
 * objects and event lists on a player rig. The constructor builds a startup readout, an input
 * sampler, a six-call controller poll and a three-call lift observer. It keeps the original call
 * lists, the sampler object and the head constraint so the tests can compare against them. One
 * test expects the trim after a poll and a full restore after an avatar switch. The other expects
 * nothing to change for an unsupported barcode.
 */
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.UI;
using Xunit;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Calls = Il2CppSystem.Collections.Generic.List<Il2CppUltEvents.PersistentCall>;

namespace KratosPunchCompanion.Tests;

public sealed class QuestPerformanceTests : ModTest
{
    /// <summary>
    /// The rig whose avatar and island hold every object built below.
    /// </summary>
    private readonly PlayerRig player;
    private readonly GameObject sampler;
    private readonly ParentConstraint constraint;
    /// <summary>
    /// The menu's controller poll and the island's lift observer, whose call lists the add-on may
    /// shorten.
    /// </summary>
    private readonly UpdateEvents poll, observer;
    /// <summary>
    /// The original call lists; AssertUntouched requires the events to hold these exact list
    /// objects again.
    /// </summary>
    private readonly Calls pollCalls, observerCalls;

    /// <summary>
    /// The avatar's hidden startup readout (a disabled canvas under a head constraint), its input
    /// sampler, the menu's controller poll with its six calls, and the island's legacy lift observer.
    /// </summary>
    public QuestPerformanceTests() : base(RuntimePlatform.Android)
    {
        player = new PlayerRig();
        var avatar = player.Avatar.transform;
        var readout = Build.Object("TEMPORARY_NativeStartupReadout", avatar).transform;
        var head = Build.Object("HeadPositionAndRotation_NoHeadScale", readout).transform;
        constraint = head.gameObject.AddComponent<ParentConstraint>();
        // The readout canvas starts disabled, so the readout is hidden while the head constraint
        // that follows it still runs.
        Build.Component<Canvas>("TEMPORARY Native Stage Readout", head).enabled = false;
        var inputTrue = Build.Object("InputTrueSample", readout);
        var inputEver = Build.Object("InputEverTrue", readout);
        var status = Build.Component<Text>("Status5", readout);
        var leftStatus = Build.Component<Text>("StatusLeftMenu", readout);

        var samplerEvents = Build.Component<UpdateEvents>("TEMPORARY_LeftMenuInputSampler", avatar);
        sampler = samplerEvents.gameObject;
        Add(samplerEvents.UpdateEvent, Call("GetAppMenu"), Call("GetMenuButton"), Call("GetMenuTap"));
        // Indexes 3 through 19 add seventeen SetActive calls, so the sampler holds 3 + 17 + 1 = 21
        // calls in all.
        for (var index = 3; index < 20; index++) Add(samplerEvents.UpdateEvent, Call("SetActive", inputTrue));
        Add(samplerEvents.UpdateEvent, Call("set_text", leftStatus));

        poll = Build.Path(avatar, "KratosNativeMenuIntegration_DRAFT/LeftStickHoldClock/ControllerPoll").gameObject.AddComponent<UpdateEvents>();
        // Only the first two calls, GetAppMenu and SetBool on LeftStickHeld, are expected to
        // survive the trim.
        Add(poll.UpdateEvent, Call("GetAppMenu"),
            Call("SetBool", null, new PersistentArgument { String = "LeftStickHeld" }, new PersistentArgument()),
            Call("SetActive", inputTrue), Call("get_activeSelf", inputEver), Call("System.String.Format"), Call("set_text", status));
        pollCalls = poll.UpdateEvent._PersistentCalls;

        var mass = Build.Path(player.Island, "NativeLoreStockMass");
        var legacy = Build.Path(mass, "NativeLoreGrugLiftStrength");
        Build.Object("NeedsSupportRemoval", Build.Path(legacy, "L"), active: false);
        Build.Object("NeedsSupportRemoval", Build.Path(legacy, "R"), active: false);
        observer = Build.Path(mass, "StockMassApplied/PollLightArmsAfterNativeDistribution").gameObject.AddComponent<UpdateEvents>();
        // The two mass SetActive calls are kept; the third, on the legacy
        // ReadStockHoldEdgesAfterMass, is the one retired.
        Add(observer.LateUpdateEvent, Call("SetActive", Build.Path(mass, "NativeLoreLightArmsMass").gameObject),
            Call("SetActive", Build.Path(mass, "NativeLoreLightArmsMass/CheckOnlyActiveVerifiedLoreMass").gameObject),
            Call("SetActive", Build.Path(legacy, "ReadStockHoldEdgesAfterMass").gameObject));
        observerCalls = observer.LateUpdateEvent._PersistentCalls;
    }

    private static PersistentCall Call(string method, UnityEngine.Object target = null, params PersistentArgument[] arguments) =>
        new() { MethodName = method, Target = target, PersistentArguments = arguments };

    private static void Add(UltEvent target, params PersistentCall[] calls)
    {
        foreach (var call in calls) target._PersistentCalls.Add(call);
    }

    /// <summary>Waits out the add-on's quarter-second real-time poll spacing, then runs a frame.</summary>
    private void Poll()
    {
        // 260 ms is just over the quarter second, so the frame that follows is not skipped as too
        // early.
        Thread.Sleep(260);
        Frame();
    }

    private void AssertUntouched()
    {
        // Assert.Same checks reference identity, so a rebuilt list with equal contents would fail;
        // the original list must be put back.
        Assert.Same(pollCalls, poll.UpdateEvent._PersistentCalls);
        Assert.Same(observerCalls, observer.LateUpdateEvent._PersistentCalls);
        // Counts of 6 and 3 show that the original lists were not trimmed in place.
        Assert.Equal((6, 3), (pollCalls.Count, observerCalls.Count));
        Assert.True(sampler.activeSelf);
        Assert.True(constraint.enabled);
    }

    [Fact]
    public void SupportedAvatarIsTrimmedUntilTheAvatarChanges()
    {
        Start();
        Poll();

        // Comparing against a new list shows the trimmed calls sit in a different list, while
        // pollCalls still holds all six.
        Assert.Equal([pollCalls[0], pollCalls[1]], poll.UpdateEvent._PersistentCalls);
        Assert.Equal(observerCalls.Take(2), observer.LateUpdateEvent._PersistentCalls);
        Assert.False(sampler.activeSelf);
        Assert.False(constraint.enabled);
        Assert.Contains("Kratos retired the hidden controller diagnostics and kept both menu input calls.", Log);
        Assert.Contains("Kratos stopped head tracking for its hidden startup diagnostic.", Log);
        Assert.Contains("Kratos retired the legacy lift observer and kept the body mass checks.", Log);

        // Switching to a new avatar must undo every change, which the next poll and
        // AssertUntouched confirm.
        player.Rig.SwitchAvatar(Build.Component<Avatar>("Kratos (next)", player.Rig.transform));
        Poll();

        AssertUntouched();
    }

    [Fact]
    public void UnsupportedBarcodeLeavesTheAvatarAsItWas()
    {
        // A barcode outside the supported set must leave every call, the sampler and the
        // constraint as built.
        player.Rig.AvatarCrate.Barcode.ID = "NORLETEC.KratosPowerPlaytest.Avatar.KratosFanEdit";
        Start();
        Poll();

        AssertUntouched();
    }
}
