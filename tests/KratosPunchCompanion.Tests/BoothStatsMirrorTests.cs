/*
 * Tests that the body mall stats page mirrors the worn avatar's live stats in place of the stock
 * text. This happens when the selected crate's barcode is the worn Lore level. The page must show
 * the stock text again on close, or when a different level is selected. A chart step after the
 * game repaints stock text must mirror again. Close must then restore the repainted text.
 */
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppTMPro;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class BoothStatsMirrorTests : ModTest
{
    private const string Stock = "Height: 176 cm 5 ft 9 in\nMass: 80.00 kg\nAgility: 1.00 Ns\nSpeed: 1.00 m/s\n"
        + "Strength Upper: 1.00\nStrength Lower: 1.00\nVitality: 1.00\nIntelligence: 1.00";
    private const string Live = "Height: 180 cm 5 ft 10 in\nMass: 90.00 kg\nAgility: 2.00 Ns\nSpeed: 3.00 m/s\n"
        + "Strength Upper: 700.00\nStrength Lower: 650.50\nVitality: 4.00\nIntelligence: 5.00";
    private readonly AvatarsPanelView panel;
    private readonly TextMeshProUGUI label;

    /// <summary>The worn Lore avatar with its live stats, and the body mall panel showing its stats page.</summary>
    public BoothStatsMirrorTests()
    {
        var player = new PlayerRig();
        Build.Flag(player.Island, "OwnReadValid", true);
        var avatar = player.Avatar;
        (avatar.height, avatar.massTotal, avatar.agility, avatar.speed) = (1.8f, 90f, 2f, 3f);
        (avatar._strengthUpper, avatar._strengthLower, avatar.vitality, avatar.intelligence) = (700f, 650.5f, 4f, 5f);
        panel = Build.Component<AvatarsPanelView>("AvatarsPanel");
        panel.isBodyMall = true;
        panel.rigManager = player.Rig;
        panel.canvas = Build.Object("Canvas", panel.transform);
        panel.statsPage = Build.Object("StatsPage", panel.canvas.transform);
        panel.spiderChart = Build.Component<SpiderChart>("SpiderChart", panel.statsPage.transform);
        label = Build.Component<TextMeshProUGUI>("StatText", panel.spiderChart.transform);
        label.text = Stock;
        panel.spiderChart.statText = label;
    }

    private void Select(string level, string title)
    {
        panel.avatarSelection = new AvatarCrate { Barcode = new Barcode { ID = level }, Title = title };
        // SelectItem runs after the crate is set, so the mirror reads this selection.
        panel.SelectItem(0);
    }

    [Fact]
    public void SelectedWornLevelShowsLiveStatsUntilThePanelCloses()
    {
        Start();

        Select(Lore, "Kratos 5 Lore Accurate");
        Assert.Equal(Live, label.text);

        panel.Deactivate();
        Assert.Equal(Stock, label.text);
    }

    [Fact]
    public void SelectionOfAnotherLevelThanTheIslandsPutsTheStockTextBack()
    {
        Start();
        Select(Lore, "Kratos 5 Lore Accurate");
        Assert.Equal(Live, label.text);

        // A barcode other than the worn Lore level is expected to bring the stock text back.
        Select("NORLETEC.KratosPowerPlaytest.Avatar.Kratos3SpartanFury", "Kratos 3 Spartan Fury");

        Assert.Equal(Stock, label.text);
    }

    [Fact]
    public void ChartStepAfterAStockRepaintMirrorsAgainAndCloseRestoresTheNewStockText()
    {
        Start();
        Select(Lore, "Kratos 5 Lore Accurate");
        var repainted = Stock.Replace("Mass: 80.00", "Mass: 81.00");
        label.text = repainted;

        // The step must return true and replace the repainted stock text with the live text. The
        // repainted text is what close then restores.
        Assert.True(new SpiderChart._UpdateLoop_d__41 { __4__this = panel.spiderChart }.MoveNext());
        Assert.Equal(Live, label.text);

        panel.Deactivate();
        Assert.Equal(repainted, label.text);
    }
}
