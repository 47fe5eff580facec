/*
 * Checks the companion weather pointer on the Olympus console. An aimed trigger turns on the pad's
 * HandTouch. Uninstalling restores the native pointers and status texts. An incomplete console,
 * whether a pad is missing from the start or a part is destroyed while bound, leaves the native
 * pointers on and logs the reason.
 */
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class WeatherPointerTests : ModTest
{
    public WeatherPointerTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void AimedTriggerFiresThePadAndUninstallGivesTheConsoleBack()
    {
        var console = new WeatherConsole();
        var player = new LocalRig(new Vector3(0, 1.6f, 0));
        player.Aim(player.Left, console.Pad("Storm"));
        Start();

        Frame();
        var beam = console.Surface.Find("OlympusWeatherCompanionLeftRay").GetComponent<LineRenderer>();
        // The native pointer rig is switched off while the companion ray is in use.
        Assert.False(console.NativePointers.activeSelf);
        Assert.True(beam.enabled);
        // Storm is pad 2 at x (2 − 6.5) × 0.25 = −1.125 on the surface at y 1. Its collider's
        // front face is at z 2 − 0.05/2 = 1.975.
        Assert.Equal(new Vector3(-1.125f, 1, 1.975f), beam.GetPosition(1));
        Assert.Equal("CONTROLS: POINT AND PULL TRIGGER", console.ControllerStatus.text);
        Assert.Equal("POINTERS: AIM + TRIGGER", console.PointerStatus.text);

        player.Left.PrimaryInteractionButton = true;
        Frame();
        // Only Storm's HandTouch comes on when the trigger is pulled.
        Assert.Equal(["Storm"], WeatherConsole.Pads.Where(pad => console.Touch(pad).activeSelf));

        Stop();
        Assert.True(console.NativePointers.activeSelf);
        // The ray object is destroyed on uninstall, so the Unity object compares as false.
        Assert.False(beam);
        Assert.Equal("c0", console.ControllerStatus.text);
        Assert.Equal("p0", console.PointerStatus.text);
    }

    [Fact]
    public void ConsoleWithoutTheRainPadIsReportedOnceAndKeepsItsPointers()
    {
        var console = new WeatherConsole(without: "Rain");
        Start();

        Frame();
        // The second frame, more than a second later, must not log the missing pad again.
        Thread.Sleep(1100);
        Frame();

        Assert.Equal(1, Logged("Olympus weather pointer unavailable: Missing native weather control Rain"));
        Assert.True(console.NativePointers.activeSelf);
        Assert.Equal("c0", console.ControllerStatus.text);
    }

    [Theory]
    [InlineData("Olympus_WeatherConsole_Surface/WorldConsoleCanvas")]
    [InlineData("OlympusConsolePointers/QuarterSecondProximityTimer")]
    public void ConsolePartDestroyedWhileBoundGivesTheNativePointersBack(string part)
    {
        var console = new WeatherConsole();
        Start();
        Frame();
        Assert.False(console.NativePointers.activeSelf);

        // Destroying either console part after binding must release the console on the next frame.
        UnityEngine.Object.Destroy(console.Map.Find(part).gameObject);
        Frame();

        Assert.True(console.NativePointers.activeSelf);
        Assert.Contains("Olympus weather pointer unavailable: The exact native Olympus weather console is incomplete.", Log);
    }
}
