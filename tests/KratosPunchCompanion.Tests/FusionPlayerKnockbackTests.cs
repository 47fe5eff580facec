using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class FusionPlayerKnockbackTests : ModTest
{
    private const string Slot = "norletec.kratos.knockback.hit.v2.1";
    private readonly PlayerRig attacker = new(level: "3");
    private readonly PlayerRig victim = new(barcode: "Someone.Else.Avatar", local: false);
    private readonly NpcKnockbackTests.PowerMenu menu;
    private readonly Collider chest;
    private readonly Rigidbody[] bodies;
    private readonly FusionSession session;

    public FusionPlayerKnockbackTests() : base(RuntimePlatform.Android)
    {
        attacker.Rig.gameObject.AddComponent<TriggerRefProxy>();
        menu = new NpcKnockbackTests.PowerMenu(attacker);
        chest = FusionDuel.Chest(victim);
        // The victim's own bodies: its two hands and the chest.
        bodies = victim.Physics.GetComponentsInChildren<Rigidbody>(true).ToArray();
        foreach (var body in bodies) victim.Physics.selfRbs.Add(body);
        session = new FusionSession(attacker.Rig, victim.Rig);
    }

    public override void Dispose()
    {
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Fact]
    public void TheAttackersHintAndTheVictimsHealthDropPushTheVictimsRigAtTheLevelSpeed()
    {
        var hint = Attack();
        Assert.Contains("Kratos Fusion player knockback ready; recipients also need the companion. Stock damage is unchanged.", Log);
        Assert.Matches("^" + Regex.Escape(string.Join("|", "1", Tag("lobby-1\nCODE"), Tag("1001"), Tag("1002"), Tag(Lore)))
            + @"\|[0-9a-f]{32}-1\|3\|1\|0\|0\|0\|0\|0\|1$", hint);

        BeVictim(hint);

        Assert.Equal(5f, FusionDuel.ReceiveSentHit());
        Assert.Equal(3, bodies.Length);
        Assert.All(bodies, body => Assert.Equal(new Vector3(0, 0, 10), body.velocity));
    }

    [Fact]
    public void AHintWithNoHealthDropMovesNothing()
    {
        var hint = Attack();
        BeVictim(hint);
        victim.Rig.health.healthMode = Health.HealthMode.Invincible;

        Assert.Equal(0f, FusionDuel.ReceiveSentHit());
        Assert.All(bodies, body => Assert.Equal(Vector3.zero, body.velocity));
    }

    /// <summary>The attacker turns knockback on in its power menu and punches the victim's chest;
    /// returns the hint the victim's client then reads in the attacker's metadata.</summary>
    private string Attack()
    {
        Start();
        Frame();
        menu.Press();
        Assert.True(attacker.Punch(chest, 5f));
        PlayerIDManager.LocalID = session.RemoteId;
        var hint = session.LocalId.Metadata.Metadata.GetMetadata(Slot);
        PlayerIDManager.LocalID = session.LocalId;
        return Assert.IsType<string>(hint);
    }

    /// <summary>The victim's client: its companion takes up the new connection on its next tick,
    /// then the attacker's hint arrives.</summary>
    private void BeVictim(string hint)
    {
        session.PlayRemote(victim.Rig);
        Thread.Sleep(300);
        Frame();
        session.LocalId.Metadata.Metadata.TrySetMetadata(Slot, hint);
    }

    /// <summary>A hint's tag of an id: the first 16 upper-case hex digits of its SHA-256.</summary>
    private static string Tag(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..16];
}
