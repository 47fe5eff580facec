using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class StartTests : ModTest
{
    public StartTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void TheMelonTheAssemblyNamesStartsEveryAddOnInAnEmptyWorld()
    {
        var info = (MelonLoader.MelonInfoAttribute)Attribute.GetCustomAttribute(
            typeof(KratosPunchMod).Assembly, typeof(MelonLoader.MelonInfoAttribute));
        Assert.Equal(typeof(KratosPunchMod), info.SystemType);

        Start();
        for (var frame = 0; frame < 5; frame++) Frame();

        Assert.Contains("Lore Accurate stock punch and NPC health hooks installed.", Log);
        Assert.Contains("Kratos Body Mall stats mirror installed.", Log);
        Assert.Contains("Kratos jump grunts installed for confirmed takeoff.", Log);
        Assert.Contains("Kratos Lore Accurate carry assist installed.", Log);
        Assert.Contains("Kratos grab guard ready for the local avatar.", Log);
        Assert.DoesNotContain("unavailable", Log);
    }
}
