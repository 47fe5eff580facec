/*
 * Scales melee damage from the two chaos blade spawnables and the pair spawnable while the local
 * rig holds them at an equipped strength level. Collision prefixes on StabSlash and ImpactSFX, and
 * StabSlash.FixedUpdate for joint-driven hits, record a Contact in the thread-static `active`. The
 * damage prefixes for NPC health, player receivers and destructible props look that contact up and
 * re-check it against the incoming Attack. They then swap in a copy of the Attack carrying scaled
 * damage, and finalizers put the caller's original Attack back. Level 5 does not scale NPC hits;
 * it records health after the native hit and then calls PuppetMaster.Kill, while player and prop
 * hits at level 5 get a damage value large enough to defeat them.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

static class KratosChaosBladeDamage
{
    /// <summary>
    /// Barcode IDs accepted by FindBlade are this prefix followed by one of three blade names.
    /// </summary>
    const string BarcodePrefix = "NORLETEC.KratosPowerPlaytest.Spawnable.";
    /// <summary>
    /// Ceiling for any replacement damage. Prop hits at level 5 use it directly, and TryMultiply
    /// refuses products above it: 20,000,000 at level 4 gives 320,000,000 and is rejected.
    /// </summary>
    const float MaximumRawDamage = 200000000f;

    /// <summary>
    /// One validated blade hit: the blade component, its spawn root, host, struck collider and
    /// body, and the holder's rig, avatar and level captured when the hit began.
    /// </summary>
    sealed class Contact
    {
        internal readonly Component Source;
        internal readonly Transform Root;
        internal readonly InteractableHost Host;
        internal readonly Collider Target;
        internal readonly Rigidbody Body;
        internal readonly RigManager Rig;
        internal readonly Avatar Avatar;
        internal readonly int Level;
        /// <summary>
        /// True when ResolveContact built the contact inside FixedUpdate, where no collision
        /// finalizer runs EndContact, so AfterNpc has to kill the puppet itself.
        /// </summary>
        internal readonly bool FromJoint;
        /// <summary>
        /// Health through AfterHp are filled only by AfterNpc at level 5; EndContact kills only if
        /// cur_hp still equals AfterHp.
        /// </summary>
        internal SubBehaviourHealth Health;
        internal PuppetMaster Puppet;
        internal object Entity;
        internal float AfterHp;

        public Contact(Component source, Transform root,
            InteractableHost host, Collider target, Rigidbody body,
            RigManager rig, Avatar avatar, int level, bool fromJoint = false)
        {
            Source = source;
            Root = root;
            Host = host;
            Target = target;
            Body = body;
            Rig = rig;
            Avatar = avatar;
            Level = level;
            FromJoint = fromJoint;
        }
    }
    /// <summary>
    /// Carries the unscaled Attack and the hp before the hit from BeforeNpc to AfterNpc and
    /// RestoreNpc.
    /// </summary>
    sealed record NpcSample(Contact Contact, Attack Original,
        float Before, PuppetMaster Puppet, object Entity);
    /// <summary>
    /// Holds the unscaled Attack for the player and prop finalizers.
    /// </summary>
    sealed record PlayerSample(Attack Original);
    /// <summary>
    /// Values of active and fixedSource saved when FixedUpdate begins, so nested or repeated steps
    /// unwind to what was there before.
    /// </summary>
    readonly record struct FrameState(Contact Previous,
        StabSlash PreviousSource);

    /// <summary>
    /// Non-null means installed. It is assigned only after every patch succeeds, and the prefixes
    /// check it, so the hooks do nothing while patching is still under way.
    /// </summary>
    static Harmony hooks;
    static Action<string> log;
    /// <summary>
    /// Limits Report to a single log line until Uninstall resets it.
    /// </summary>
    static bool warned;
    /// <summary>
    /// Contact for the collision or fixed step now running on this thread; the damage prefixes
    /// reached from inside that call read it.
    /// </summary>
    [ThreadStatic]
    static Contact active;
    /// <summary>
    /// StabSlash whose FixedUpdate is running on this thread, used by ResolveContact when no
    /// collision contact matches.
    /// </summary>
    [ThreadStatic]
    static StabSlash fixedSource;

    /// <summary>
    /// Levels outside 1 to 4 map to 1, which TryMultiply refuses; level 5 is handled as a defeat by
    /// each caller instead.
    /// </summary>
    internal static float MultiplierForLevel(int level) => level switch
    {
        1 => 2f,
        2 => 4f,
        3 => 8f,
        4 => 16f,
        _ => 1f
    };

    internal static void Install(Action<string> logger)
    {
        // Installs once, and only when running on Android.
        if (hooks != null ||
            Application.platform != RuntimePlatform.Android) return;
        var h = new Harmony("norletec.kratos.chaosbladedamage");
        try
        {
            var stab = AccessTools.DeclaredMethod(typeof(StabSlash),
                nameof(StabSlash.ProcessCollision), new[] {
                    typeof(UnityEngine.Collision), typeof(bool)
                });
            var impact = AccessTools.DeclaredMethod(typeof(ImpactSFX),
                nameof(ImpactSFX.ImpactSound), new[] {
                    typeof(UnityEngine.Collision)
                });
            var fixedUpdate = AccessTools.DeclaredMethod(typeof(StabSlash),
                nameof(StabSlash.FixedUpdate), Type.EmptyTypes);
            var prop = AccessTools.DeclaredMethod(
                typeof(ObjectDestructible),
                nameof(ObjectDestructible.ReceiveAttack),
                new[] { typeof(Attack) });
            var npc = AccessTools.DeclaredMethod(
                typeof(SubBehaviourHealth),
                nameof(SubBehaviourHealth.TakeDamage),
                new[] { typeof(int), typeof(Attack) });
            var player = AccessTools.DeclaredMethod(
                typeof(PlayerDamageReceiver),
                nameof(PlayerDamageReceiver.ReceiveAttack),
                new[] { typeof(Attack) });
            // A missing method yields null, which never equals a return type, so absence and
            // signature mismatch both throw into the catch.
            if (stab?.ReturnType != typeof(void) ||
                impact?.ReturnType != typeof(void) ||
                npc?.ReturnType != typeof(float) ||
                player?.ReturnType != typeof(void) ||
                fixedUpdate?.ReturnType != typeof(void) ||
                prop?.ReturnType != typeof(void))
                throw new MissingMethodException(
                    "Exact native blade and damage API unavailable.");
            // Prefix priority 0 runs after higher-priority prefixes, and the finalizer restores
            // active even when the collision code throws.
            h.Patch(stab, prefix: Patch(nameof(BeginStab), 0),
                finalizer: Patch(nameof(EndContact)));
            h.Patch(impact, prefix: Patch(nameof(BeginImpact), 0),
                finalizer: Patch(nameof(EndContact)));
            h.Patch(fixedUpdate, prefix: Patch(nameof(BeginJointStep), 0),
                finalizer: Patch(nameof(EndJointStep)));
            // Priority 800 runs before default-priority prefixes from other patches, so they see
            // the scaled Attack.
            h.Patch(prop, prefix: Patch(nameof(BeforeProp), 800),
                finalizer: Patch(nameof(RestoreProp)));
            h.Patch(npc, prefix: Patch(nameof(BeforeNpc), 400),
                postfix: Patch(nameof(AfterNpc)),
                finalizer: Patch(nameof(RestoreNpc)));
            h.Patch(player, prefix: Patch(nameof(BeforePlayer), 800),
                finalizer: Patch(nameof(RestorePlayer)));
            // A second prefix at priority 0 runs after the 800 and default ones and hands the
            // original Attack back through the PlayerSample it receives.
            h.Patch(player, prefix: Patch(nameof(RestoreAfterFusion), 0));
            // Set last, after every patch succeeded, which arms all the prefixes at once.
            hooks = h;
            log = logger;
            logger("Kratos held Chaos Blade damage ready: "
                   + "2x/4x/8x/16x and native Lore defeat.");
        }
        catch (Exception e)
        {
            // Removes whatever patches were applied before the failure, leaving native behaviour
            // untouched.
            h.UnpatchSelf();
            logger("Kratos Chaos Blade damage unavailable: "
                   + e.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    {
        hooks?.UnpatchSelf();
        hooks = null;
        active = null;
        fixedSource = null;
        log = null;
        warned = false;
    }

    /// <summary>
    /// Builds a HarmonyMethod on this class with the given priority; without an argument it uses
    /// 400.
    /// </summary>
    static HarmonyMethod Patch(string method, int priority = 400) =>
        new(typeof(KratosChaosBladeDamage), method) { priority = priority };

    /// <summary>
    /// __state carries the previous active value to EndContact, which puts it back.
    /// </summary>
    static void BeginStab(StabSlash __instance, UnityEngine.Collision c,
        out Contact __state) =>
        Begin(__instance, __instance ? __instance._host : null, c,
            out __state);

    static void BeginImpact(ImpactSFX __instance, UnityEngine.Collision c,
        out Contact __state) =>
        Begin(__instance, __instance ? __instance._host : null, c,
            out __state);

    static void Begin(Component source, InteractableHost host,
        UnityEngine.Collision c, out Contact previous)
    {
        // Clears active before any check, so a hit that fails validation cannot reuse an older
        // contact.
        previous = active;
        active = null;
        if (hooks == null ||
            source == null || host == null || c == null) return;
        try
        {
            Collider target = c.collider;
            Rigidbody body = c.rigidbody;
            // The struck collider must belong to the struck rigidbody, the source must sit on a
            // blade spawnable, and the local rig must both have a level equipped and hold the
            // host.
            if (target == null || body == null ||
                target.attachedRigidbody != body ||
                !FindBlade(source, host, out Transform root) ||
                !KratosCompanionStrength.TryGetEquippedLevel(out RigManager rig,
                out Avatar avatar, out PhysicsRig physics, out int level) ||
                !HeldBy(host, rig, physics)) return;
            active = new Contact(source, root, host, target, body,
                rig, avatar, level);
        }
        catch (Exception e) { Report(e); }
    }

    /// <summary>
    /// Succeeds only for a Poolee whose crate barcode is one of the three blade IDs and whose own
    /// transform has a child named KratosChaosBlade. The host must be that transform or one of its
    /// descendants.
    /// </summary>
    static bool FindBlade(Component source, InteractableHost host,
        out Transform root)
    {
        root = null;
        Poolee pool = source.GetComponentInParent<Poolee>();
        string id = pool ? pool.SpawnableCrate?.Barcode?.ID : null;
        if (id != BarcodePrefix + "BladeOfChaosLeft" &&
            id != BarcodePrefix + "BladeOfChaosRight" &&
            id != BarcodePrefix + "BladesOfChaosPair") return false;
        // Walks up from the source and stops at the Poolee transform. GetComponentInParent
        // guarantees that transform is reached.
        for (Transform t = source.transform; t; t = t.parent)
        {
            if (t == pool.transform && t.Find("KratosChaosBlade"))
            {
                if (host.transform != t &&
                    !host.transform.IsChildOf(t)) return false;
                root = t;
                return true;
            }
            if (t == pool.transform) break;
        }
        return false;
    }

    /// <summary>
    /// True only if one or two hands hold the host and every one of them is the rig's physics left
    /// or right hand, attached to this same host pointer. With zero hands it is false.
    /// </summary>
    static bool HeldBy(InteractableHost host, RigManager rig,
        PhysicsRig physics)
    {
        int count = host.HandCount();
        if (count is < 1 or > 2) return false;
        bool owned = false;
        for (int i = 0; i < count; i++)
        {
            Hand hand = host.GetHand(i);
            if (!hand || hand.manager != rig ||
                (hand != physics.leftHand && hand != physics.rightHand) ||
                !hand.HasAttachedObject() || !hand.AttachedReceiver ||
                hand.AttachedReceiver.Host?.Pointer != host.Pointer)
                return false;
            owned = true;
        }
        return owned;
    }

    /// <summary>
    /// Repeats every check from Begin and requires the same root, rig, avatar and level, so a blade
    /// dropped or a level changed since the hit began stops the scaling.
    /// </summary>
    static bool StillOwned(Contact contact) =>
        contact.Source && contact.Root && contact.Target && contact.Body &&
        contact.Target.attachedRigidbody == contact.Body &&
        FindBlade(contact.Source, contact.Host, out Transform root) &&
        root == contact.Root &&
        KratosCompanionStrength.TryGetEquippedLevel(out RigManager rig,
            out Avatar avatar, out PhysicsRig physics, out int level) &&
        rig == contact.Rig && avatar == contact.Avatar &&
        level == contact.Level && HeldBy(contact.Host, rig, physics);

    /// <summary>
    /// Accepts only a swipe, stab or smack with finite positive damage on the contact's collider,
    /// whose proxy root resolves to the holder's own rig.
    /// </summary>
    static bool MatchesAttack(Contact contact, Attack attack) =>
        attack != null && attack.collider == contact.Target &&
        attack.attackType is AttackType.Swipe or AttackType.Stab
            or AttackType.Smack &&
        float.IsFinite(attack.damage) && attack.damage > 0f &&
        attack.proxy && attack.proxy.root &&
        RigManager.Cache.Get(attack.proxy.root) == contact.Rig &&
        StillOwned(contact);

    /// <summary>
    /// Opens a fresh frame for joint hits: active is cleared and the running StabSlash becomes
    /// fixedSource while hooks is installed.
    /// </summary>
    static void BeginJointStep(StabSlash __instance,
        out FrameState __state)
    {
        __state = new FrameState(active, fixedSource);
        active = null;
        fixedSource = hooks != null && __instance ? __instance : null;
    }

    /// <summary>
    /// Restores both thread-statics and returns the exception unchanged, so any error is rethrown
    /// as it was.
    /// </summary>
    static Exception EndJointStep(Exception __exception,
        FrameState __state)
    {
        active = __state.Previous;
        fixedSource = __state.PreviousSource;
        return __exception;
    }

    /// <summary>
    /// Uses the collision contact when its target is the attacked collider. Otherwise, during
    /// FixedUpdate, it builds a joint contact after the same blade, level and hold checks.
    /// </summary>
    static Contact ResolveContact(Attack attack)
    {
        Contact current = active;
        if (current != null && attack != null &&
            current.Target == attack.collider) return current;
        StabSlash source = fixedSource;
        if (hooks == null || !source || attack == null ||
            !attack.collider || !attack.collider.attachedRigidbody ||
            !source._host || !JointTarget(source, attack.collider) ||
            !FindBlade(source, source._host, out Transform root) ||
            !KratosCompanionStrength.TryGetEquippedLevel(out RigManager rig,
                out Avatar avatar, out PhysicsRig physics, out int level) ||
            !HeldBy(source._host, rig, physics)) return null;
        // The contact is stored in active so later damage calls in the same step reuse it until
        // EndJointStep restores the saved value.
        return active = new Contact(source, root, source._host,
            attack.collider, attack.collider.attachedRigidbody,
            rig, avatar, level, true);
    }

    /// <summary>
    /// A joint matches when its collider is the target or shares the target's attached rigidbody.
    /// </summary>
    static bool SameJointTarget(Collider joint, Collider target) =>
        joint &&
        (joint == target ||
         (joint.attachedRigidbody &&
          joint.attachedRigidbody == target.attachedRigidbody));

    static bool JointTarget(StabSlash source, Collider target)
    {
        var points = source.stabPoints;
        // Arrays above 16 points or blades, or above 32 joints, are skipped and count as no match.
        if (points != null && points.Length <= 16)
            for (int p = 0; p < points.Length; p++)
            {
                var joints = points[p]?.stabJoints;
                if (joints == null || joints.Length > 32) continue;
                for (int j = 0; j < joints.Length; j++)
                    if (joints[j] != null &&
                        SameJointTarget(joints[j].collider, target))
                        return true;
            }
        var blades = source.slashBlades;
        if (blades == null || blades.Length > 16) return false;
        for (int b = 0; b < blades.Length; b++)
        {
            var joints = blades[b]?.bladeJoints;
            if (joints == null || joints.Length > 32) continue;
            for (int j = 0; j < joints.Length; j++)
                if (joints[j] != null &&
                    SameJointTarget(joints[j].collider, target))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false, and leaves damage native, when TryGetKnownFusion fails. With a null assembly
    /// or no session it succeeds with a null entity; otherwise the NPC must be one TryGetOwnedNpc
    /// accepts.
    /// </summary>
    static bool Session(PuppetMaster puppet, out object entity)
    {
        entity = null;
        if (!KratosPunchMod.TryGetKnownFusion(out var assembly))
            return false;
        return assembly == null || KratosPunchMod.NoFusionSession() ||
               KratosFusionNpcPunch.TryGetOwnedNpc(assembly, puppet,
                   out entity);
    }

    static bool NpcTarget(Contact contact, SubBehaviourHealth health,
        int muscle, out PuppetMaster puppet)
    {
        puppet = null;
        // Targets under any RigManager are players and never count as NPCs here; the muscle index
        // must also fall inside health.muscles.
        if (health == null || health.Pointer == IntPtr.Zero ||
            !contact.Body ||
            contact.Target.GetComponentInParent<RigManager>() ||
            health.muscles == null ||
            muscle < 0 || muscle >= health.muscles.Length)
            return false;
        var broadcaster = contact.Body
            .GetComponent<MuscleCollisionBroadcaster>();
        puppet = broadcaster ? broadcaster.puppetMaster : null;
        BehaviourBaseNav behaviour = health.behaviour?.TryCast<BehaviourBaseNav>();
        // The body's broadcaster must name this muscle, and its puppet must be fully alive and
        // active. The nav behaviour must also point back to that puppet and to the same native
        // health object.
        if (!broadcaster || broadcaster.muscleIndex != muscle ||
            !puppet || !puppet.isAlive || puppet.isDead ||
            puppet.isKilling || puppet.hasBeenDespawned ||
            puppet.state != PuppetMaster.State.Alive ||
            !puppet.gameObject.activeInHierarchy ||
            behaviour == null ||
            !behaviour.gameObject.activeInHierarchy ||
            behaviour.puppetMaster != puppet ||
            behaviour.health is not { } navHealth ||
            navHealth.Pointer != health.Pointer ||
            behaviour.GetComponentInParent<RigManager>())
            return false;
        return !Invulnerable(behaviour) && !Invulnerable(puppet) &&
               !Invulnerable(contact.Target);
    }

    /// <summary>
    /// True when an Enemy_Health above the component is marked invulnerable; callers then skip
    /// scaling.
    /// </summary>
    static bool Invulnerable(Component component) =>
        component.GetComponentInParent<Enemy_Health>() is { } health &&
        health.invulnerable;

    /// <summary>
    /// Native 25 at level 2 gives 100 and succeeds. Level 5, zero or negative damage, non-finite
    /// values, or results above MaximumRawDamage all fail.
    /// </summary>
    internal static bool TryMultiply(float nativeDamage, int level,
        out float damage)
    {
        damage = nativeDamage * MultiplierForLevel(level);
        return level is >= 1 and <= 4 && float.IsFinite(nativeDamage) &&
               nativeDamage > 0f && float.IsFinite(damage) &&
               damage > 0f && damage <= MaximumRawDamage;
    }

    static void BeforeNpc(SubBehaviourHealth __instance, int m,
        ref Attack attack, out NpcSample __state)
    {
        __state = null;
        try
        {
            if (hooks == null || ResolveContact(attack) is not { } contact ||
                !MatchesAttack(contact, attack) ||
                !NpcTarget(contact, __instance, m, out var puppet) ||
                !Session(puppet, out var entity)) return;
            float before = __instance.cur_hp;
            // An NPC already at zero or non-finite hp is left alone.
            if (!float.IsFinite(before) || before <= 0f) return;
            __state = new NpcSample(contact, attack, before, puppet, entity);
            // Below level 5 the Attack is swapped for a scaled copy. At level 5 it stays native
            // and only the sample is kept for AfterNpc.
            if (contact.Level < 5 &&
                TryMultiply(attack.damage, contact.Level, out float damage))
                attack = Copy(attack, damage);
        }
        catch (Exception e) { Report(e); }
    }

    static void AfterNpc(SubBehaviourHealth __instance, int m,
        Attack attack, bool __runOriginal, NpcSample __state)
    {
        try
        {
            // At level 5 the contact must still be the active one, the same puppet must still
            // qualify, and hp must have stayed positive without rising above its value before the
            // hit.
            if (!__runOriginal || __state is not { } s ||
                active != s.Contact || s.Contact.Level != 5 ||
                !MatchesAttack(s.Contact, attack) ||
                !NpcTarget(s.Contact, __instance, m, out var p) ||
                p != s.Puppet || !float.IsFinite(__instance.cur_hp) ||
                __instance.cur_hp <= 0f ||
                __instance.cur_hp > s.Before) return;
            s.Contact.Health = __instance;
            s.Contact.Puppet = p;
            s.Contact.AfterHp = __instance.cur_hp;
            s.Contact.Entity = s.Entity;
            // Joint contacts have no EndContact, so the kill happens here after the session entity
            // is confirmed unchanged.
            if (s.Contact.FromJoint && Session(p, out var entity) &&
                entity == s.Entity) p.Kill();
        }
        catch (Exception e) { Report(e); }
    }

    static Exception RestoreNpc(Exception __exception,
        NpcSample __state, ref Attack attack)
    {
        // Puts the caller's original Attack back into the argument whether or not the native call
        // threw.
        if (__state is { } s) attack = s.Original;
        return __exception;
    }

    static Exception EndContact(Exception __exception,
        Contact __state)
    {
        Contact current = active;
        try
        {
            // Kills only a recorded level-5 target that is still alive, unchanged since AfterNpc,
            // held by the same blade and owned by the same session entity. The finally block then
            // restores the previous contact.
            if (__exception == null && current is { Level: 5 } &&
                current.Health is { } health &&
                current.Puppet is { } puppet &&
                StillOwned(current) &&
                health.cur_hp == current.AfterHp &&
                current.Body.GetComponent<MuscleCollisionBroadcaster>() is
                { } broadcaster &&
                NpcTarget(current, health, broadcaster.muscleIndex,
                    out var live) && live == puppet &&
                Session(puppet, out var entity) && entity == current.Entity)
                puppet.Kill();
        }
        catch (Exception e) { Report(e); }
        finally { active = __state; }
        return __exception;
    }

    static void BeforePlayer(PlayerDamageReceiver __instance,
        ref Attack __0, out PlayerSample __state)
    {
        __state = null;
        try
        {
            if (hooks == null || ResolveContact(__0) is not { } contact ||
                !__instance ||
                !MatchesAttack(contact, __0) ||
                contact.Target.GetComponentInParent<PlayerDamageReceiver>()
                    != __instance) return;
            Health health = __instance.health;
            RigManager hit = health ? health._rigManager : null;
            // The victim must be another rig, not the holder's, with a consistent avatar and
            // health state, and TryGetWeaponPlayerPolicy must allow it.
            if (!hit || hit == contact.Rig || hit._avatarDirty ||
                hit.health != health ||
                contact.Target.GetComponentInParent<RigManager>() != hit ||
                !KratosFusionPlayerPunch.TryGetWeaponPlayerPolicy(hit,
                    hooks.Id, out var policy)) return;
            float max = health.max_Health;
            float current = health.curr_Health;
            if (!float.IsFinite(max) || !float.IsFinite(current) ||
                max <= 0f || current <= 0f || max > 100000000f ||
                current > 100000000f) return;
            float damage;
            // Level 5 uses twice the larger of max and current health: max 100 and current 80 give
            // 200.
            if (contact.Level == 5) damage = MathF.Max(max, current) * 2f;
            else if (!TryMultiply(__0.damage, contact.Level, out damage))
                return;
            // The copy is never applied when it would not raise the native damage.
            if (!float.IsFinite(damage) || damage > MaximumRawDamage ||
                damage <= __0.damage) return;
            __state = new PlayerSample(__0);
            __0 = Copy(__0, damage);
        }
        catch (Exception e) { Report(e); }
    }

    static void RestoreAfterFusion(PlayerSample __state,
        ref Attack __0)
    {
        if (__state is { } s) __0 = s.Original;
    }

    static Exception RestorePlayer(Exception __exception,
        PlayerSample __state, ref Attack __0)
    {
        RestoreAfterFusion(__state, ref __0);
        return __exception;
    }

    /// <summary>
    /// Same pattern as BeforePlayer, but the collider must resolve to this destructible.
    /// </summary>
    static void BeforeProp(ObjectDestructible __instance,
        ref Attack __0, out PlayerSample __state)
    {
        __state = null;
        try
        {
            if (!__instance ||
                ResolveContact(__0) is not { } contact ||
                !MatchesAttack(contact, __0) ||
                contact.Target.GetComponentInParent<ObjectDestructible>()
                    != __instance) return;
            float damage;
            // Level 5 sets damage to the ceiling rather than scaling the native value.
            if (contact.Level == 5)
                damage = MaximumRawDamage;
            else if (!TryMultiply(__0.damage, contact.Level, out damage))
                return;
            if (damage <= __0.damage) return;
            __state = new PlayerSample(__0);
            __0 = Copy(__0, damage);
        }
        catch (Exception e) { Report(e); }
    }

    static Exception RestoreProp(Exception __exception,
        PlayerSample __state, ref Attack __0)
    {
        RestoreAfterFusion(__state, ref __0);
        return __exception;
    }

    /// <summary>
    /// Builds a new Attack so the caller's object keeps its own damage; only the damage value
    /// differs from the source.
    /// </summary>
    static Attack Copy(Attack attack, float damage) => new()
    {
        damage = damage,
        normal = attack.normal,
        origin = attack.origin,
        direction = attack.direction,
        backFacing = attack.backFacing,
        OrderInPool = attack.OrderInPool,
        collider = attack.collider,
        attackType = attack.attackType,
        proxy = attack.proxy
    };

    /// <summary>
    /// Logs only the first failure after install, and exceptions thrown by the logger are
    /// swallowed.
    /// </summary>
    static void Report(Exception error)
    {
        if (warned) return;
        warned = true;
        try
        {
            log?.Invoke("Chaos Blade kept native damage after a check failed: "
                        + error.GetBaseException().Message);
        }
        catch { }
    }
}
