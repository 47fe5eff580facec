/*
 * Drives the uphill probe through its BoneMenu buttons on a grounded rig. A flat capture stores a
 * baseline and logs it. A later comparison logs that baseline again beside the current readings. A
 * capture on a slope logs a hint instead, and a comparison without a baseline reports that one is
 * needed.
 */
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class UphillProbeTests : ModTest
{
    private readonly PlayerRig player = new();

    /// <summary>BoneLib's menu has started; the rig stands grounded on level ground.</summary>
    public UphillProbeTests() : base(RuntimePlatform.Android)
    {
        // The probe adds its page under Page.Root, so a root page must exist before Start.
        Page.Root = new Page("BoneMenu", Color.white);
        _ = new Legs(player);
        player.Physics.physG = Build.Component<PhysGrounder>("Grounder", player.Physics.transform);
        // Full foot support and the default up normal make the starting ground count as flat.
        player.Physics.footSupported = 1f;
    }

    public override void Dispose()
    {
        base.Dispose();
        // Clears the root page so the next test does not find this test's probe page.
        Page.Root = null;
    }

    private static void Press(string button)
    {
        // Single throws if the page or button is missing or duplicated, so a renamed button fails
        // the test.
        Page.Root.Pages.Single(page => page.Name == "Kratos uphill probe").Elements
            .Single(element => element.ElementName == button).Invoke();
    }

    [Fact]
    public void FlatCaptureIsLoggedBesideTheSlope()
    {
        Start();

        Press("Capture flat ground");
        player.Physics.stepState = PhysicsRig.StepState.Forward;
        // A normal of (0, 1, 1) normalizes to a Y of 1/√2, about 0.70711, as logged.
        player.Physics.grounderNormal = new Vector3(0f, 1f, 1f);
        player.Physics.footSupported = 0.5f;
        Press("Compare current slope");

        const string flat = "Kratos uphill probe flat: Standing, grounded=True, normalY=1, support=1, bodyKg=120, footMax=350, kneeXMax=5000, kneeZMax=6000";
        // The flat line appears twice: once at capture and once beside the comparison.
        Assert.Equal(2, Logged(flat));
        Assert.Contains("Kratos uphill probe current: Forward, grounded=True, normalY=0.70711, support=0.5, bodyKg=120, footMax=350, kneeXMax=5000, kneeZMax=6000", Log);
    }

    [Fact]
    public void CaptureOnASlopeLogsTheHintAndStoresNothing()
    {
        // A normal of (1, 1, 0) is a slope, so the capture is refused before any baseline exists.
        player.Physics.grounderNormal = new Vector3(1f, 1f, 0f);
        Start();

        Press("Capture flat ground");
        // Standing flat afterwards does not help, because the refused capture stored nothing to
        // compare against.
        player.Physics.grounderNormal = Vector3.up;
        Press("Compare current slope");

        Assert.Contains("Kratos uphill probe: stand on flat ground wearing Kratos to capture a baseline.", Log);
        Assert.Contains("Kratos uphill probe: capture flat ground first on this Kratos avatar.", Log);
        Assert.DoesNotContain("Kratos uphill probe flat:", Log);
    }
}
