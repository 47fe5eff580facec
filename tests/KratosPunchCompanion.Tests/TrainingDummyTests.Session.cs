/*
 * Plays a Fusion session in which the local player owns the bag. The owner's punch is published as
 * player metadata. A remote player's readout then follows that published reading. Dispose
 * disconnects the network so the next test starts with no session.
 */
using Il2CppSLZ.Marrow;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed partial class TrainingDummyTests
{
    /// <summary>
    /// Metadata key under which the prop's owner publishes its latest bag reading.
    /// </summary>
    private const string Key = "norletec.olympus.zeus.hit.v1";

    public override void Dispose()
    {
        // Disconnects before the base teardown so the session does not carry into the next test.
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Fact]
    public void InASessionThePropsOwnerPublishesItsReadingAndAnotherPlayersReadoutShowsIt()
    {
        var owner = new PlayerRig(level: "3");
        var other = new PlayerRig(level: "3", local: false);
        var bag = new Bag(kinematic: false);
        var session = new FusionSession(owner.Rig, other.Rig);
        Start();
        // The first frame binds the bag and makes it a network prop of the local player.
        Frame();

        owner.Punch(bag.Collider, 37f);
        Frame();
        var prop = ObjectDestructibleExtender.Cache.Get(bag.Top.GetComponent<ObjectDestructible>());
        var reading = session.LocalId.Metadata.Metadata.GetMetadata(Key);
        // The reading is the prop's ID, then 1, then the 37 HP of the punch.
        Assert.Equal(prop.ID + ":1:37", reading);

        session.PlayRemote(other.Rig);
        other.Punch(bag.Collider, 12f);
        Assert.StartsWith("INCOMING HP: 12\n", bag.Readout.text);
        // Republishing the owner's reading switches the readout from the remote 12 back to the
        // owner's 37.
        session.LocalId.Metadata.Metadata.TrySetMetadata(Key, reading);

        Assert.Equal("INCOMING HP: 37\nVITALITY EQUIV: 3.7\n10 HP = 1 vitality capacity", bag.Readout.text);
    }
}
