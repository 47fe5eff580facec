/*
 * Checks the height Apply press on a HeightWorld. A valid request swaps a scaled copy onto the
 * rig, releases the old profile once, and holds polling until the swap settles. An avatar whose
 * height marker is inactive is refused with nothing changed.
 */
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class HeightRequestTests : ModTest
{
    [Fact]
    public void ApplyingHundredInchesSwapsInAScaledCopyAndReleasesTheOldProfile()
    {
        var world = new HeightWorld();
        var rig = world.Player.Rig;
        Start();
        Frame();

        // Eight one-inch steps take the recorded index from 16 (92 in, 2.3368 m) to 24, which is
        // 100 in, and 100 × 0.0254 = 2.54 m.
        world.Up(8);
        world.PressApply();

        var copy = world.Incoming;
        Assert.Equal(copy, rig.avatar);
        Assert.Equal(("24", "2.54"), (world.Record("RequestedIndex"), world.Record("RequestedMeters")));
        // The copy is scaled by requested over worn height, 100 / 92 ≈ 1.087.
        Assert.Equal(100f / 92f, copy.transform.localScale.y, 5);
        Assert.Equal(2.54f, copy.height, 4);
        Assert.Equal(1, world.Releases);
        Assert.False(world.PollWhilePending.activeSelf);

        // Polling stays off while the rig's swap is dirty. Clearing the dirty flag and the on-deck
        // avatar lets the next frame poll exactly once.
        Frame();
        Assert.Equal(0, world.Polls);
        world.SettleSwap();
        Frame();
        Assert.Equal(1, world.Polls);
    }

    [Fact]
    public void AvatarThatLostItsHeightMarkerIsRefusedAndNothingIsSwapped()
    {
        var world = new HeightWorld();
        var rig = world.Player.Rig;
        Start();
        Frame();

        world.Up(8);
        world.Player.Avatar.transform.Find("KratosDynamicHeight").gameObject.SetActive(false);
        world.PressApply();

        Assert.Equal(world.Player.Avatar, rig.avatar);
        // Index still 16, nothing staged, not pending, and the island is still under the
        // coordinator.
        Assert.Equal(("16", 0, false), (world.Record("RequestedIndex"), world.Staging.childCount, world.Pending.activeSelf));
        Assert.Equal(world.Coordinator, world.Island.parent);
        Assert.DoesNotContain("height change", Log);
    }
}
