/*
 * Drives the left Chaos Blade's stab, slash and smack paths against an NPC limb and a breakable
 * prop, and checks how the mod scales stock damage by the selected level. Each test builds the
 * rig, blade and targets before Start, then calls the blade's collision methods by hand instead of
 * waiting for physics. The Blade helper assembles the poolee, barcode, grip, StabSlash edge and
 * ImpactSFX. It wires the player's right hand to the grip only when the blade is held, which is
 * the case that separates boosted hits from stock ones.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed partial class ChaosBladeDamageTests : ModTest
{
    public ChaosBladeDamageTests() : base(RuntimePlatform.Android) { }

    [Fact]
    public void HeldBladeStabsAtLevelTwoDealFourTimesTheStockDamage()
    {
        var player = new PlayerRig(level: "2");
        var blade = new Blade(player, held: true);
        var npc = new Npc();
        var prop = Prop();
        Start();
        // The startup log lists the per-level multipliers and must appear before any hit is
        // checked.
        Assert.Contains("Kratos held Chaos Blade damage ready: 2x/4x/8x/16x and native Lore defeat.", Log);

        blade.Stab(npc.LimbCollider, 0.1f);
        blade.Stab(prop.GetComponentInChildren<Collider>(true), 5f);

        // The NPC starts at 1 HP. A 0.1 stock stab times 4 takes 0.4, leaving 0.6. The prop's 100
        // health minus a 5 stock stab times 4 (20) leaves 80.
        Assert.Equal(0.6f, npc.Health.cur_hp, 0.0001f);
        Assert.Equal(80f, prop._health);
    }

    [Fact]
    public void AtLevelFiveTheStruckNpcIsKilledAndASlashedPropTakesTheCeiling()
    {
        var player = new PlayerRig(level: "5");
        var blade = new Blade(player, held: true);
        var npc = new Npc();
        var prop = Prop();
        Start();

        blade.Stab(npc.LimbCollider, 0.1f);
        blade.Slash(prop.GetComponentInChildren<Collider>(true));

        // At level 5 the NPC loses only the stock 0.1. The kill comes from the puppet being set
        // dead, not from its HP reaching zero.
        Assert.Equal(0.9f, npc.Health.cur_hp, 0.0001f);
        Assert.Equal(PuppetMaster.State.Dead, npc.Puppet.state);
        // The slash applies the 2e8 ceiling, so health is 100 minus 2e8 and the prop is marked
        // dead despite needing ten hits.
        Assert.Equal(100f - 2e8f, prop._health);
        Assert.True(prop._isDead);
    }

    [Fact]
    public void TheSameStabWithTheBladeNotHeldIsStockDamage()
    {
        var player = new PlayerRig(level: "2");
        var blade = new Blade(player, held: false);
        var npc = new Npc();
        Start();

        blade.Stab(npc.LimbCollider, 0.1f);

        // Without a hand holding the grip, the same level-2 stab takes only the stock 0.1 and the
        // puppet stays alive.
        Assert.Equal(0.9f, npc.Health.cur_hp, 0.0001f);
        Assert.Equal(PuppetMaster.State.Alive, npc.Puppet.state);
    }

    [Fact]
    public void AHeldBladesSmackAtLevelThreeDealsEightTimesTheStockDamageAndAnUnheldOnesIsStock()
    {
        var player = new PlayerRig(level: "3");
        var held = new Blade(player, held: true);
        var loose = new Blade(player, held: false);
        var npc = new Npc();
        var other = new Npc("Ford 2");
        Start();

        held.Smack(npc.LimbCollider, 0.1f);
        loose.Smack(other.LimbCollider, 0.1f);

        // The held smack takes 8 × 0.1 = 0.8, leaving 0.2. The loose blade's smack on the second
        // NPC stays at the stock 0.1.
        Assert.Equal(0.2f, npc.Health.cur_hp, 0.0001f);
        Assert.Equal(0.9f, other.Health.cur_hp, 0.0001f);
    }

    /// <summary>A breakable prop with 100 health that breaks after ten hits.</summary>
    private static ObjectDestructible Prop()
    {
        // The prop needs a rigidbody and a child collider. The tests reach that collider with
        // GetComponentInChildren(true), which also finds inactive children.
        var prop = Build.Component<ObjectDestructible>("Crate");
        prop._rb = prop.gameObject.AddComponent<Rigidbody>();
        prop.reqHitCount = 10;
        Build.Component<Collider>("CrateCollider", prop.transform);
        return prop;
    }

    /// <summary>
    /// The left chaos blade spawnable: a poolee named by its crate, with the KratosChaosBlade marker,
    /// a grab host, the blade's stab and slash component and its impact, which smacks; held, it
    /// sits in the player's right hand, which carries the rig's trigger proxy.
    /// </summary>
    private sealed class Blade
    {
        private readonly StabSlash edge;
        private readonly ImpactSFX impact;

        public Blade(PlayerRig player, bool held)
        {
            // Gives the player's rig the trigger proxy, as the fist tests do, so hits from the
            // blade can be tied to the local rig.
            player.Rig.gameObject.AddComponent<TriggerRefProxy>();
            var root = Build.Component<Poolee>("BladeOfChaosLeft [0]");
            // The crate barcode is what identifies this poolee as the left Chaos Blade.
            root.SpawnableCrate = new SpawnableCrate
            {
                Barcode = new Barcode { ID = "NORLETEC.KratosPowerPlaytest.Spawnable.BladeOfChaosLeft" },
            };
            var body = root.gameObject.AddComponent<Rigidbody>();
            var host = root.gameObject.AddComponent<InteractableHost>();
            var grip = root.gameObject.AddComponent<Grip>();
            grip.Host = host;
            // Child marker object carried by the blade spawnable.
            Build.Object("KratosChaosBlade", root.transform);
            edge = Build.Component<StabSlash>("Edge", root.transform);
            edge._host = host;
            // The impact component shares the grab host with the edge, so a smack and a stab
            // resolve the same holding hand.
            impact = edge.gameObject.AddComponent<ImpactSFX>();
            impact._host = host;
            impact.attackType = AttackType.Smack;
            // An unheld blade returns here with an empty host hand list and no joint to its body.
            if (!held) return;
            // Connects the right hand's joint to the blade's body, makes the grip the hand's
            // attached receiver and adds the hand to the host. Together these mark the blade as
            // held by this player.
            var hand = player.Physics.rightHand;
            hand.joint = hand.gameObject.AddComponent<ConfigurableJoint>();
            hand.joint.connectedBody = body;
            hand.AttachedReceiver = grip;
            host.Hands.Add(hand);
        }

        /// <summary>The blade's tip enters the collider at the given speed.</summary>
        public void Stab(Collider target, float speed) => edge.ProcessCollision(new Collision
        {
            collider = target, rigidbody = target.attachedRigidbody, relativeVelocity = new Vector3(0, 0, speed),
        }, true);

        /// <summary>The blade's flat strikes the collider at the given speed.</summary>
        public void Smack(Collider target, float speed) => impact.ImpactSound(new Collision
        {
            collider = target, rigidbody = target.attachedRigidbody, relativeVelocity = new Vector3(0, 0, speed),
        });

        /// <summary>A physics step with the collider lying on the blade's edge.</summary>
        public void Slash(Collider target)
        {
            // Replaces the edge's slash blades with a single joint whose collider is the target,
            // so the next FixedUpdate sees that collider lying on the edge.
            edge.slashBlades = new[] { new StabSlash.SlashBlade { bladeJoints = new[] { new StabSlash.StabJoint { collider = target } } } };
            edge.FixedUpdate();
        }
    }
}
