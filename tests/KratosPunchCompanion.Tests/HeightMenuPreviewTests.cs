/*
 * Checks the height panel's preview mode. The up control and slider change only the preview text,
 * while the avatar's native step count and avatar stay untouched until Apply commits the height.
 * Uninstall removes Apply, moves the up control back and restores the native labels and slider. A
 * panel whose heading leaves no room for Apply is left unchanged, and the reason is logged.
 */
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class HeightMenuPreviewTests : ModTest
{
    [Fact]
    public void ControlsMoveOnlyThePreviewApplyCommitsItAndUninstallRestoresTheMenu()
    {
        var world = new HeightWorld();
        var panel = world.Panel.transform;
        Start();
        Frame();

        Assert.Equal(("NORMAL HEIGHT", "7ft 8in", "6ft 4in  MIN", "10ft 0in  MAX"),
            (world.Heading.text, world.Value.text, world.Minimum.text, world.Maximum.text));
        // Apply sits at x = -250, and the up control moves in to 194 from the 400 it returns to
        // after Stop.
        Assert.Equal(-250f, panel.Find("ApplyHeight").GetComponent<UnityEngine.RectTransform>().anchoredPosition.x);
        Assert.Equal(194f, panel.Find("HeightUp").GetComponent<UnityEngine.RectTransform>().anchoredPosition.x);

        world.Up();
        Assert.Equal(("NORMAL HEIGHT 7ft 8in", "PREVIEW 7ft 9in", 30), (world.Heading.text, world.Value.text, world.Value.fontSize));
        world.Slider.value = 12f;
        Assert.Equal("PREVIEW 8ft 10in", world.Value.text);
        // Previewing must not step the native height or swap the avatar.
        Assert.Equal((0, world.Player.Avatar), (world.NativeSteps, world.Player.Rig.avatar));

        world.PressApply();
        // 8ft 10in is 106 inches, and at 0.0254 m per inch the committed height is about 2.6924 m.
        Assert.Equal(106 * 0.0254f, world.Player.Rig.avatar.height, 4);

        Stop();
        Assert.Equal(("CURRENT HEIGHT", "7ft 8in", 40, "MIN", "MAX"),
            (world.Heading.text, world.Value.text, world.Value.fontSize, world.Minimum.text, world.Maximum.text));
        // The slider is back at 8 with whole-number steps, as before install.
        Assert.Equal((8f, true), (world.Slider.value, world.Slider.wholeNumbers));
        Assert.Null(panel.Find("ApplyHeight"));
        Assert.Equal(400f, panel.Find("HeightUp").GetComponent<UnityEngine.RectTransform>().anchoredPosition.x);
        // After uninstall, the up control goes through the native step again.
        world.Up();
        Assert.Equal(1, world.NativeSteps);
    }

    [Fact]
    public void PanelWithoutRoomForApplyIsLeftAsItWas()
    {
        // A 500-wide heading leaves no space for Apply, so the mod must log this exactly once and
        // keep the native labels.
        var world = new HeightWorld(headingWidth: 500f);
        Start();
        Frame();

        Assert.Equal(1, Logged("Kratos height preview unavailable: The saved height panel has no space for the Apply control."));
        Assert.Null(world.Panel.transform.Find("ApplyHeight"));
        Assert.Equal(("CURRENT HEIGHT", "MIN"), (world.Heading.text, world.Minimum.text));
        world.Up();
        Assert.Equal(1, world.NativeSteps);
    }
}
