/*
 * Checks, on Android, that the started mod shows the wrist menu's strength figures compactly in
 * that one Text and brings back the full figures once deinitialised.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class WristCompactStrengthTests : ModTest
{
    /// <summary>
    /// 500000000 is expected to read 500 M and 1,000,000, with its separators, 1 M; GRIP 40 stays
    /// as written.
    /// </summary>
    private const string Full = "UPPER STR\n500000000\nLOWER STR\n1,000,000\nGRIP\n40";
    private readonly PlayerRig player = new();
    private readonly Text values;

    public WristCompactStrengthTests() : base(RuntimePlatform.Android)
    {
        values = Build.Path(player.Avatar.transform, "KratosNativeMenuIntegration_DRAFT/KratosPowerMenu/KratosLiveStats/Values")
            .gameObject.AddComponent<Text>();
    }

    [Fact]
    public void WristStatsReadCompactUntilUninstall()
    {
        Start();

        values.text = Full;

        Assert.Equal("UPPER STR\n500 M\nLOWER STR\n1 M\nGRIP\n40", values.text);

        // Stop deinitialises the mod here, so Dispose does not repeat it.
        Stop();

        Assert.Equal(Full, values.text);
    }

    [Fact]
    public void AnotherTextOrANegativeNumberStaysAsWritten()
    {
        // Same avatar, but outside the KratosLiveStats/Values path.
        var other = Build.Component<Text>("Other", player.Avatar.transform);
        Start();

        other.text = Full;
        values.text = "UPPER STR\n-500000000\nLOWER STR\n-1000000\nGRIP\n40";

        Assert.Equal(Full, other.text);
        Assert.Equal("UPPER STR\n-500000000\nLOWER STR\n-1000000\nGRIP\n40", values.text);
    }
}
