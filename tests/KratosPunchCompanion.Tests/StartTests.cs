/*
 * Starts the mod on an empty Android world and on a Windows world and compares the install lines
 * in the log. The Everywhere lines must appear on both platforms. The AndroidOnly lines must
 * appear only on Android.
 */
using MelonLoader;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class StartTests : ModTest
{
    /// <summary>
    /// Install lines expected on any platform.
    /// </summary>
    private static readonly string[] Everywhere =
    [
        "Lore Accurate stock punch and NPC health hooks installed.",
        "Kratos Body Mall stats mirror installed.",
        "Kratos jump grunts installed for confirmed takeoff.",
        "Kratos Lore Accurate carry assist installed.",
        "Kratos Avatar Booth compact strength installed.",
    ];

    /// <summary>
    /// Install lines expected only on Android.
    /// </summary>
    private static readonly string[] AndroidOnly =
    [
        "Kratos grab guard ready for the local avatar.",
        "Kratos experimental leg calibration, measured vertical support and foot torque installed.",
        "Kratos companion strength ready; native Calm and completed calibration are preserved.",
        "Kratos Lore Accurate local solo/Fusion sandbox damage protection is ready.",
        "Kratos compact wrist strength display is ready.",
        "Kratos outgoing knockback ready; default OFF for all five power levels.",
        "Olympus Zeus bag ready;",
        "Olympus weather pointer ready;",
        "Olympus Fusion weather ready;",
        "Olympus all-avatar browser ready;",
        "Olympus genuine BodyMall ready;",
        "Kratos held Chaos Blade damage ready: 2x/4x/8x/16x and native Lore defeat.",
        "Kratos Fusion player knockback ready;",
    ];

    public StartTests() : base(RuntimePlatform.Android) { }

    /// <summary>What the example does: the melon MelonInfo names runs a few frames in an empty
    /// world, and every add-on logs its install line.</summary>
    [Fact]
    public void TheNamedMelonStartsEveryAddOnInAnEmptyWorld()
    {
        // Reads the assembly's MelonInfo attribute and checks that it names KratosPunchMod as the
        // type to start.
        var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(typeof(KratosPunchMod).Assembly, typeof(MelonInfoAttribute));
        Assert.Equal(typeof(KratosPunchMod), info.SystemType);

        Start();
        // Five frames let each add-on finish any setup it leaves for later frames before the mod
        // stops.
        for (var frame = 0; frame < 5; frame++) Frame();
        Stop();

        foreach (var line in Everywhere.Concat(AndroidOnly)) Assert.Contains(line, Log);
        // No add-on may log that it is unavailable, even with no map objects present.
        Assert.DoesNotContain("unavailable", Log);
    }

    [Fact]
    public void OffAndroidOnlyTheUngatedAddOnsInstall()
    {
        // The platform is changed after the base class has set Android but before Start, so the
        // mod's gating sees Windows.
        Application.platform = RuntimePlatform.WindowsPlayer;

        Start();
        Frame();

        foreach (var line in Everywhere) Assert.Contains(line, Log);
        foreach (var line in AndroidOnly) Assert.DoesNotContain(line, Log);
    }
}
