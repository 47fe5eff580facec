using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class WeatherSyncTests : ModTest
{
    public WeatherSyncTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void WithNoServerEveryPadPressRunsOnTheLocalConsoleAtOnce()
    {
        var console = new WeatherConsole();
        var player = new LocalRig(new Vector3(0, 1.6f, 0));
        Start();

        Press(player, console.Pad("Storm"));
        Press(player, console.Pad("Rain"));

        Assert.True(console.Touch("Storm").activeSelf);
        Assert.True(console.Touch("Rain").activeSelf);
        Assert.DoesNotContain("Olympus shared weather unavailable", Log);
    }

    /// <summary>Aims the left hand at the pad and pulls and releases its trigger, one frame each.</summary>
    private void Press(LocalRig player, Transform pad)
    {
        player.Aim(player.Left, pad);
        Frame();
        player.Left.PrimaryInteractionButton = true;
        Frame();
        player.Left.PrimaryInteractionButton = false;
        Frame();
    }
}
