/*
 * Checks the Olympus training bag against the mod. A bound bag shows each punch as incoming HP and
 * vitality (HP / 10) and never breaks. Uninstalling removes the added components and puts back the
 * authored text. A kinematic bag is never bound, and its failure is logged once after the load
 * retries.
 */
using System.Diagnostics;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed partial class TrainingDummyTests : ModTest
{
    /// <summary>
    /// The readout's authored text; it must come back after uninstall and must stay when binding
    /// fails.
    /// </summary>
    private const string Authored = "ZEUS";

    public TrainingDummyTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void ThePunchedBagShowsTheHitAndUninstallGivesTheReadoutBack()
    {
        var player = new PlayerRig(level: "3");
        var bag = new Bag(kinematic: false);
        Start();
        Assert.Contains("Olympus Zeus bag ready; native incoming HP and vitality-capacity equivalent (10 HP = 1), with an unbreakable target.", Log);

        // The first frame binds the bag; only after it do punches reach the readout.
        Frame();
        Assert.True(player.Punch(bag.Collider, 37f));
        // A second 37 HP punch still shows 37, so the readout is per hit and not a running total.
        Assert.True(player.Punch(bag.Collider, 37f));

        // 37 HP / 10 gives the vitality equivalent of 3.7.
        Assert.Equal("INCOMING HP: 37\nVITALITY EQUIV: 3.7\n10 HP = 1 vitality capacity", bag.Readout.text);
        Assert.True(bag.Top.activeSelf);
        // The bag stays active and alive after two hits because its health is refilled after each
        // hit.
        Assert.False(bag.Top.GetComponent<ObjectDestructible>()._isDead);
        Assert.Contains("Olympus Zeus bag received native TakeDamage: 37 HP; per-hit refill active.", Log);

        Stop();
        Assert.Equal(Authored, bag.Readout.text);
        // Stop removes the components the add-on put on BagTop.
        Assert.Null(bag.Top.GetComponent<ObjectDestructible>());
        Assert.Null(bag.Top.GetComponent<ImpactSFX>());
    }

    [Fact]
    public void AKinematicBagIsNotBoundAndIsReportedOnceAfterTheRetries()
    {
        const string failure = "Olympus Zeus bag could not bind BagTop after load retries; check this map and companion version.";
        var bag = new Bag(kinematic: true);
        Start();
        Frame();
        Assert.DoesNotContain(failure, Log);

        // The retries are a second apart on the host's tick count, ten of them.
        var clock = Stopwatch.StartNew();
        // Polls for up to 15 s, running a frame every 200 ms, until the failure appears in the
        // log.
        while (!Log.Contains(failure) && clock.Elapsed < TimeSpan.FromSeconds(15)) { Thread.Sleep(200); Frame(); }
        // A further 1.1 s and frame check that the failure is not logged a second time.
        Thread.Sleep(1100);
        Frame();

        Assert.Equal(1, Logged(failure));
        // More than 9 s must pass before the failure, matching retries spread a second apart.
        Assert.True(clock.Elapsed > TimeSpan.FromSeconds(9));
        Assert.Equal(Authored, bag.Readout.text);
        Assert.Null(bag.Top.GetComponent<ObjectDestructible>());
    }

    /// <summary>
    /// The map's hanging training bag: Olympus_Map/OlympusTrainingDummy with the BagTop entity (one
    /// body, one joint, one solid collider, layer 15) and the readout holding one Text.
    /// </summary>
    private sealed class Bag
    {
        public readonly GameObject Top;
        public readonly Collider Collider;
        public readonly Text Readout;

        public Bag(bool kinematic)
        {
            var marker = Build.Path(Build.Object("Olympus_Map").transform, "OlympusTrainingDummy");
            Top = Build.Object("BagTop", marker);
            Top.layer = 15;
            // A kinematic body makes the bag unbindable, which the retry test relies on.
            Top.AddComponent<Rigidbody>().isKinematic = kinematic;
            Top.AddComponent<MarrowEntity>();
            Top.AddComponent<ConfigurableJoint>();
            Collider = Top.AddComponent<BoxCollider>();
            Readout = Build.Component<Text>("Label", Build.Object("TrainingDamageReadout", marker).transform);
            Readout.text = Authored;
        }
    }
}
