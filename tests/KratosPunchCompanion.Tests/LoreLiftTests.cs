/*
 * Checks Lore lift on the right hand's grip joint. A held free body drops to 0.25 kg with gravity
 * off. One step later its inertia is scaled by the same 0.25 / 40 ratio. Mass, gravity and inertia
 * all come back on release. A re-grip before the next step keeps the body light. A body under
 * another rig, or a kinematic one, keeps its mass, and the skip is logged once.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class LoreLiftTests : ModTest
{
    /// <summary>
    /// Matched exactly, counted by Logged in the skip case.
    /// </summary>
    private const string Skipped = "Lore lift skipped: connected object is anchored or its physics assembly could not be verified.";
    private readonly Hand hand;
    private readonly ConfigurableJoint grip;

    /// <summary>The local Lore player with the carry marker and a grip joint on the right hand's body.</summary>
    public LoreLiftTests()
    {
        var player = new PlayerRig();
        Build.Object("KratosPrivateOneHitCompanion", player.Avatar.transform);
        hand = player.Physics.rightHand;
        grip = hand.gameObject.AddComponent<ConfigurableJoint>();
        // The hand's joint is the grip, so the grip's connectedBody is what the hand holds.
        hand.joint = grip;
    }

    [Fact]
    public void GrippedFreeBodyIsLightUntilReleased()
    {
        var crate = Build.Component<Rigidbody>("Crate");
        crate.mass = 40f;
        crate.inertiaTensor = new Vector3(2f, 4f, 8f);
        Start();

        grip.connectedBody = crate;
        // After the first frame, mass and gravity have changed but inertia is still the original.
        Frame(0.2f);
        Assert.Equal((0.25f, false), (crate.mass, crate.useGravity));
        Assert.Equal(new Vector3(2f, 4f, 8f), crate.inertiaTensor);
        Frame(0.2f);
        // 2 × 0.25 / 40 = 0.0125, and likewise 0.025 and 0.05.
        Assert.Equal(new Vector3(0.0125f, 0.025f, 0.05f), crate.inertiaTensor);

        hand.DetachJoint(false, null);
        Frame();

        Assert.Equal((40f, true), (crate.mass, crate.useGravity));
        Assert.Equal(new Vector3(2f, 4f, 8f), crate.inertiaTensor);
        Assert.Contains("Lore lift supported 40 kg at 0.25 kg held.", Log);
        Assert.Contains("Lore lift released 40 kg.", Log);
    }

    [Fact]
    public void AReGripBeforeTheNextStepKeepsTheBodyLight()
    {
        var crate = Build.Component<Rigidbody>("Crate");
        crate.mass = 40f;
        Start();
        grip.connectedBody = crate;
        Frame(0.2f);

        // Detach and re-attach happen before any frame runs.
        hand.DetachJoint(false, null);
        grip.connectedBody = crate;
        Frame(0.2f);
        Frame(0.2f);

        Assert.Equal((0.25f, false), (crate.mass, crate.useGravity));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BodyUnderAnotherRigOrKinematicKeepsItsMassAndLogsTheSkipOnce(bool underRig)
    {
        // underRig parents the crate to another RigManager and leaves it dynamic. The other case
        // has no parent but is kinematic, so each refusal is tested on its own.
        var crate = Build.Component<Rigidbody>("Crate", underRig ? Build.Component<RigManager>("Other rig").transform : null);
        crate.mass = 40f;
        crate.isKinematic = !underRig;
        Start();

        grip.connectedBody = crate;
        Frame(0.2f);
        Frame(0.2f);

        Assert.Equal((40f, true), (crate.mass, crate.useGravity));
        // Two frames of holding still give a single skip line.
        Assert.Equal(1, Logged(Skipped));
    }
}
