/*
 * Tests that the body mall stats page shows the Lore avatar's strengths in compact form. The form
 * applies while the panel is open and its cached preview is the current one. Each test opens the
 * panel, sets the chart's stock text and runs one step of the chart's update loop. Closing must
 * restore the stock text. A stale cached preview must leave the text as painted.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppTMPro;
using Xunit;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion.Tests;

public sealed class BoothCompactStrengthTests : ModTest
{
    /// <summary>
    /// 500000000.00 and 2500000.00 are expected to become "500 M" and "2.5 M"; Vitality keeps its
    /// two decimals.
    /// </summary>
    private const string Stock = "Strength Upper: 500000000.00\nStrength Lower: 2500000.00\nVitality: 1.00";
    private readonly AvatarsPanelView panel = Build.Component<AvatarsPanelView>("AvatarsPanel");
    private readonly SpiderChart chart;
    private readonly TextMeshProUGUI label;
    private readonly Barcode barcode = new() { ID = Lore };

    /// <summary>The body mall panel with its stats page open on the Lore avatar's preview.</summary>
    public BoothCompactStrengthTests()
    {
        panel.isBodyMall = true;
        panel.canvas = Build.Object("Canvas", panel.transform, active: false);
        panel.statsPage = Build.Object("StatsPage", panel.canvas.transform);
        chart = panel.spiderChart = Build.Component<SpiderChart>("SpiderChart", panel.statsPage.transform);
        label = chart.statText = Build.Component<TextMeshProUGUI>("StatText", chart.transform);
        panel.avatarSelection = new AvatarCrate { Barcode = barcode };
        panel.previewAvatar = chart.previewAvatar = Build.Component<Avatar>("Preview", panel.transform);
        // The cached preview under the selection's barcode is the panel's preview, which counts as
        // current.
        panel.cachedPreviews[barcode] = panel.previewAvatar;
    }

    /// <summary>The chart's update loop paints the stock text and steps.</summary>
    private void Paint()
    {
        label.text = Stock;
        // One step of the chart's update loop runs by hand, right after the stock text is painted.
        new SpiderChart._UpdateLoop_d__41 { __4__this = chart }.MoveNext();
    }

    [Fact]
    public void SelectedKratosPreviewShowsCompactStrengthUntilThePanelCloses()
    {
        Start();
        panel.Activate();

        Paint();

        Assert.Equal("Strength Upper: 500 M\nStrength Lower: 2.5 M\nVitality: 1.00", label.text);

        panel.Deactivate();

        Assert.Equal(Stock, label.text);
    }

    [Fact]
    public void StalePreviewLeavesTheText()
    {
        // A different avatar cached under the barcode makes the panel's preview stale.
        panel.cachedPreviews[barcode] = Build.Component<Avatar>("Earlier", panel.transform);
        Start();
        panel.Activate();

        Paint();

        Assert.Equal(Stock, label.text);
    }
}
