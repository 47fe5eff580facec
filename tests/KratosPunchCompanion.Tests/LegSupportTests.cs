/*
 * Checks leg support for a heavy Kratos avatar under the Android platform setting. On equip, the
 * knee servo's vertical drive is scaled by the logged mass ratio 120 / 80 = 1.5, and the feet
 * joint's slerp force by 1.2. Stop puts both back. While the mod drives the foot force, the
 * island's own foot-drive lifecycle is disabled. It is given back when level 1 is selected on a
 * mass change, and on Stop. Without the KratosNativeRelease marker nothing is written or logged.
 */
using Il2CppUltEvents;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class LegSupportTests : ModTest
{
    private readonly PlayerRig player = new();
    private readonly Legs legs;

    public LegSupportTests() : base(RuntimePlatform.Android)
    {
        legs = new Legs(player);
        // The lower strength of 500 is asserted unchanged after equip.
        player.Avatar._strengthLower = 500f;
    }

    /// <summary>The island's own foot-drive lifecycle: enabling applies, disabling restores.</summary>
    private LifeCycleEvents FootDriveLifecycle()
    {
        // The island's foot-drive graph: enabling the LifeCycleEvents invokes the apply holder,
        // and disabling it invokes the restore holder. The dirty marker starts inactive. The tests
        // read the mod taking over and giving back the foot drive from this component's enabled
        // state.
        var drive = Build.Path(player.Island, "NativeLoreStockMass/NativeLoreFootDrive");
        var apply = Build.Component<UltEventHolder>("ApplyFootDriveOnlyAfterVerifiedPhysicalMass", drive);
        var restore = Build.Component<UltEventHolder>("RestoreOwnedFootDrive", drive);
        Build.Object("OwnedFootDriveNeedsRestore", drive, active: false);
        var lifetime = Build.Path(player.Island, "NativeLoreStockMass/StockMassApplied/FootDriveOnlyWhilePhysicalMassVerified")
            .gameObject.AddComponent<LifeCycleEvents>();
        lifetime._EnableEvent._PersistentCalls.Add(new PersistentCall { Target = apply, MethodName = "Invoke" });
        lifetime._DisableEvent._PersistentCalls.Add(new PersistentCall { Target = restore, MethodName = "Invoke" });
        return lifetime;
    }

    private static void AssertDrive(JointDrive drive, float spring, float damper, float force)
    {
        // All three fields are compared as one tuple, so a failure shows the whole drive.
        Assert.Equal((spring, damper, force), (drive.positionSpring, drive.positionDamper, drive.maximumForce));
    }

    [Fact]
    public void HeavyKratosEquipCalibratesLowThenScalesSupportAndFootTorqueUntilUninstall()
    {
        var lifetime = FootDriveLifecycle();
        Start();

        player.Rig.SwitchAvatar(player.Avatar);

        Assert.Equal(500f, player.Avatar._strengthLower);
        // Each axis of the feet inertia tensor goes to 0.35. Without the release marker it keeps
        // 175.
        Assert.Equal(new Vector3(0.35f, 0.35f, 0.35f), legs.Feet.inertiaTensor);
        // Spring 1000, damper 100 and force 8000, each times 1.5.
        AssertDrive(legs.Servo.yDriveBase, 1500f, 150f, 12000f);
        // 350 baseline × 1.2 = 420.
        Assert.Equal(420f, legs.FeetJoint.slerpDrive.maximumForce, 0.001f);
        Assert.False(lifetime.enabled);
        Assert.Contains("Kratos vertical support mass=120, raw mass=80, spring=1500, damper=150, force=12000.", Log);
        Assert.Contains("Kratos foot torque mass=120, baseline=350, force=420.", Log);

        Stop();

        AssertDrive(legs.Servo.yDriveBase, 1000f, 100f, 8000f);
        Assert.Equal(350f, legs.FeetJoint.slerpDrive.maximumForce);
        Assert.True(lifetime.enabled);
    }

    [Fact]
    public void LevelOneHandsTheFootDriveBackOnTheNextMassChange()
    {
        var lifetime = FootDriveLifecycle();
        Start();
        player.Rig.SwitchAvatar(player.Avatar);

        // Level 1 and then a torso mass change trigger the hand-back. The foot force returns to
        // the 350 baseline and the lifecycle is re-enabled, but vertical support keeps its 1.5×
        // values.
        Build.Record(player.Island, "SelectedLevel", "1");
        player.Physics.torso.SetTorsoMass(10f);

        Assert.Equal(350f, legs.FeetJoint.slerpDrive.maximumForce);
        Assert.True(lifetime.enabled);
        AssertDrive(legs.Servo.yDriveBase, 1500f, 150f, 12000f);
    }

    [Fact]
    public void AFootDriveTheIslandAppliedIsTakenOverAndItsLifecycleGivenBack()
    {
        var lifetime = FootDriveLifecycle();
        // The lifecycle starts disabled, so its apply handler runs only when the test enables it
        // after equip. That stands for the island having written 400 itself, with its dirty marker
        // on.
        lifetime.enabled = false;
        var drive = player.Island.Find("NativeLoreStockMass/NativeLoreFootDrive");
        var dirty = drive.Find("OwnedFootDriveNeedsRestore").gameObject;
        // The island's records of its own write: the native force, the joint and the force it writes.
        Build.Path(drive, "OriginalMaximumForce").localPosition = new Vector3(350f, 0, 0);
        // The joint id is named with the invariant culture so it matches the feet joint's instance
        // id as text.
        Build.Object(legs.FeetJoint.GetInstanceID().ToString(System.Globalization.CultureInfo.InvariantCulture), Build.Path(drive, "FeetKneeJointId"));
        Build.Object("400", Build.Path(drive, "LastActualMaximumForce"));
        int applies = 0, restores = 0;
        HeightWorld.On(drive.Find("ApplyFootDriveOnlyAfterVerifiedPhysicalMass").GetComponent<UltEventHolder>(), () =>
        {
            applies++;
            legs.FeetJoint.slerpDrive = new JointDrive { maximumForce = 400f };
            dirty.SetActive(true);
        });
        HeightWorld.On(drive.Find("RestoreOwnedFootDrive").GetComponent<UltEventHolder>(), () =>
        {
            restores++;
            legs.FeetJoint.slerpDrive = new JointDrive { maximumForce = 350f };
            dirty.SetActive(false);
        });
        Build.Record(player.Island, "SelectedLevel", "1");
        Start();
        player.Rig.SwitchAvatar(player.Avatar);
        lifetime.enabled = true;
        Assert.Equal(400f, legs.FeetJoint.slerpDrive.maximumForce);

        // At level 5, the mass change makes the mod disable the lifecycle. Its disable event runs
        // restore once, giving back 350 and clearing the marker, and the mod then writes its own
        // 420.
        Build.Record(player.Island, "SelectedLevel", "5");
        player.Physics.torso.SetTorsoMass(10f);

        Assert.Equal((false, 1), (lifetime.enabled, restores));
        Assert.Equal(420f, legs.FeetJoint.slerpDrive.maximumForce, 0.001f);
        Assert.Contains("Kratos foot torque mass=120, baseline=350, force=420.", Log);

        Stop();

        // On Stop the lifecycle is re-enabled. Its enable event runs apply a second time; the
        // first run was the test's manual enable.
        Assert.Equal((true, 2), (lifetime.enabled, applies));
    }

    [Fact]
    public void WithoutTheReleaseMarkerNothingIsBoundOrWritten()
    {
        // The marker is removed before Start, so the equip that follows must leave inertia, servo
        // and log untouched.
        UnityEngine.Object.Destroy(player.Avatar.transform.Find("KratosNativeRelease").gameObject);
        Start();

        player.Rig.SwitchAvatar(player.Avatar);

        Assert.Equal(new Vector3(175f, 175f, 175f), legs.Feet.inertiaTensor);
        AssertDrive(legs.Servo.yDriveBase, 1000f, 100f, 8000f);
        Assert.DoesNotContain("Kratos legs", Log);
        Assert.DoesNotContain("Kratos vertical support", Log);
    }
}
