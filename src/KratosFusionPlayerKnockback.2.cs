/*
 * Adds player-versus-player punch knockback for networked sessions in which both players run this
 * code. On the punching side, Harmony patches on the fist punch and the player damage receiver
 * capture a confirmed blunt hit from the local fist into another player. After the punch returns
 * true, a hint is written into the local player's network metadata: hashed lobby, sender, target
 * and avatar, a token, the level, and an attack fingerprint. On the receiving side, health patches
 * prove that stock damage lowered local health, and the attacked-by-player event turns that into a
 * received entry. Metadata change events turn hints into advertised entries. MatchPending pairs
 * the two, and Launch pushes the local physics rig; Update rebinds and resets the shared static
 * state when the assembly or connection changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using UnityEngine;
namespace KratosPunchCompanion;

/// <summary>
/// All state is static and shared by the patch callbacks, the event handlers and Update; Reset is
/// the single place that clears the per-connection part of it.
/// </summary>
internal static class KratosFusionPlayerKnockback
{
    /// <summary>
    /// Hint keys are this prefix followed by exactly one digit from 0 to 3, as checked by
    /// IsHintKey.
    /// </summary>
    private const string KeyPrefix = "norletec.kratos.knockback.hit.v2.";
    /// <summary>
    /// Maximum gap in seconds between a received hit and its advertised hint; Prune also drops
    /// received and advertised entries older than this.
    /// </summary>
    private const double MatchSeconds = .8;
    /// <summary>
    /// Cap on the received and advertised lists; when a list is full, its oldest entry is removed
    /// before a new one is added.
    /// </summary>
    private const int MaxPending = 16;

    /// <summary>
    /// Non-null only after every patch has been applied, so it doubles as the installed flag that
    /// Update and the hooks test.
    /// </summary>
    private static HarmonyLib.Harmony hooks;
    private static FusionApi api;
    /// <summary>
    /// The assembly an API was last built for, kept even when construction failed, so a failing
    /// assembly is not retried on every Update.
    /// </summary>
    private static Assembly attempted;
    private static Action<string> log;
    /// <summary>
    /// Lets Warn log only its first message until Uninstall clears the flag.
    /// </summary>
    private static bool reported;
    private static double nextBind;
    private static Connection connection;
    /// <summary>
    /// Regenerated for each new connection and prefixed to every token, so tokens from an earlier
    /// connection cannot equal new ones.
    /// </summary>
    private static string nonce = "";
    private static int sequence;
    /// <summary>
    /// Set once a hint write succeeds, so ClearPublished knows that slots must be overwritten.
    /// </summary>
    private static bool published;
    private static readonly List<Received> received = new();
    private static readonly List<Advertised> advertised = new();
    /// <summary>
    /// Tokens already paired, kept for 3 seconds, so one hint can launch at most once even though
    /// its advertised entry stays listed.
    /// </summary>
    private static readonly List<Consumed> consumed = new();
    /// <summary>
    /// Single-slot handoff from AfterLocalDamage to OnAttacked; it is cleared when read, so each
    /// piece of damage evidence is used at most once.
    /// </summary>
    private static DamageEvidence evidence;
    /// <summary>
    /// Per-thread punch in progress. BeginPunch moves the previous value into Harmony state and
    /// EndPunch restores it, so a nested punch call cannot clobber the outer one.
    /// </summary>
    [ThreadStatic] private static Punch punch;

    /// <summary>
    /// Runs only on the Windows player and only once. It checks both signatures and return types
    /// before patching, and any failure removes every patch that was already applied.
    /// </summary>
    internal static void Install(Action<string> logger)
    {
        if (hooks != null
            || Application.platform != RuntimePlatform.WindowsPlayer)
        {
            return;
        }

        log = logger;
        var harmony = new HarmonyLib.Harmony(
            "norletec.kratos.fusionplayerknockback");
        try
        {
            var fist = AccessTools.DeclaredMethod(
                typeof(HandSFX), nameof(HandSFX.PunchAttack),
                new[]
                {
                    typeof(CollisionCollector.RelevantCollision), typeof(float),
                    typeof(float)
                });
            var receiver = AccessTools.DeclaredMethod(
                typeof(PlayerDamageReceiver), nameof(
                    PlayerDamageReceiver.ReceiveAttack),
                new[] { typeof(Il2CppSLZ.Marrow.Combat.Attack) });
            // If a signature does not match, DeclaredMethod yields null, the null-conditional
            // gives a null type, and the comparison fails, so this also covers methods that are
            // missing.
            if (fist?.ReturnType != typeof(bool)
                || receiver?.ReturnType != typeof(void))
            {
                throw new MissingMethodException(
                    "Expected the stock fist and player receiver methods.");
            }

            // The postfix has priority 0, so it runs after default-priority postfixes. By then the
            // receiver prefix below may have built the hint for this punch.
            harmony.Patch(
                fist, prefix: HM(nameof(BeginPunch)),
                postfix: HM(nameof(CompletePunch), 0),
                finalizer: HM(nameof(EndPunch), 400));
            // Priority 800 places this prefix ahead of default-priority prefixes on the receiver.
            harmony.Patch(
                receiver,
                prefix: HM(nameof(BeforeOutgoingPlayerHit), 800));

            // DeclaredMethod finds only a declaration on the given type, so the base class and the
            // player subclass are each patched where they declare the method.
            foreach (var type in new[] { typeof(Health), typeof(Player_Health) })
            {
                var method = AccessTools.DeclaredMethod(
                    type, nameof(Health.OnReceivedDamage),
                    new[]
                    {
                        typeof(Il2CppSLZ.Marrow.Combat.Attack),
                        typeof(PlayerDamageReceiver.BodyPart)
                    });
                if (method?.ReturnType != typeof(void))
                {
                    throw new MissingMethodException(type.FullName,
                        nameof(Health.OnReceivedDamage));
                }

                harmony.Patch(
                    method, prefix: HM(nameof(BeforeLocalDamage)),
                    postfix: HM(nameof(AfterLocalDamage)));
            }

            hooks = harmony;
            // Binds to the multiplayer assembly at once instead of waiting for the first throttled
            // call.
            Update();
            Emit("Kratos Fusion player knockback ready; recipients "
                + "also need the companion. Stock damage is unchanged.");
        }
        catch (Exception error)
        {
            harmony.UnpatchSelf();
            hooks = null;
            Emit("Kratos Fusion player knockback unavailable: "
                + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Meant to be called repeatedly. It runs at most every 0.25 seconds and keeps the API, the
    /// connection snapshot and the published hints in step with the current session.
    /// </summary>
    internal static void Update()
    {
        if (hooks == null || Now < nextBind)
        {
            return;
        }

        nextBind = Now + .25;
        try
        {
            // With no known assembly, per-connection state is dropped, but the existing API object
            // stays attached.
            if (!KratosPunchMod.TryGetKnownFusion(out var assembly)
                || assembly == null)
            {
                Reset();
                return;
            }

            // A different assembly detaches the old event handlers before building a new wrapper;
            // a construction failure leaves api null until the assembly changes again.
            if (!ReferenceEquals(attempted, assembly))
            {
                Reset();
                api?.Detach();
                api = null;
                attempted = assembly;
                try
                {
                    api = new FusionApi(assembly);
                }
                catch (Exception error)
                {
                    Warn("API unavailable: " + error.GetBaseException().Message);
                }
            }

            if (api == null)
            {
                return;
            }

            // Any change of local player, lobby or tag starts a fresh connection with a new nonce.
            // Reset also zeroes the sequence and forgets published slots.
            var current = api.ReadConnection();
            if (!SameConnection(connection, current))
            {
                Reset();
                connection = current;
                nonce = Guid.NewGuid().ToString("N");
            }

            if (connection == null)
            {
                return;
            }

            // Once knockback is no longer enabled for the local rig, hints that were already
            // published are overwritten so that peers stop matching them.
            if (published
                && !KratosNpcKnockback.IsEnabledFor(Player.RigManager, out _))
            {
                ClearPublished();
            }

            Prune();
        }
        catch (Exception error)
        {
            // Any unexpected error drops per-connection state, so no hit can match until the next
            // successful bind.
            Reset();
            Warn("kept stock physics after " + error.GetType().Name);
        }
    }

    /// <summary>
    /// ClearPublished runs first because it needs api and connection to still be set to write the
    /// off values.
    /// </summary>
    internal static void Uninstall()
    {
        try { ClearPublished(); } catch { }
        hooks?.UnpatchSelf();
        hooks = null;
        api?.Detach();
        api = null;
        attempted = null;
        Reset();
        nextBind = 0;
        reported = false;
        log = null;
    }

    /// <summary>
    /// Builds a Harmony method that refers to a private static method of this class by name, at the
    /// given priority (400 when omitted).
    /// </summary>
    private static HarmonyMethod HM(string name, int priority = 400)
        => new(typeof(KratosFusionPlayerKnockback), name) { priority = priority };

    /// <summary>
    /// Harmony prefix on the fist punch. It records a punch only when the struck collider belongs
    /// to a player damage receiver and OwnFist confirms the fist, giving the local rig and level.
    /// </summary>
    private static void BeginPunch(
        HandSFX __instance, CollisionCollector.RelevantCollision c,
        out Punch __state)
    {
        __state = punch;
        punch = null;
        if (hooks == null || api == null || connection == null || c == null)
        {
            return;
        }

        try
        {
            if (!c.collider
                || !c.collider.GetComponentInParent<PlayerDamageReceiver>()
                || !KratosNpcKnockback.OwnFist(
                    __instance, c.colliderSelf, out var rig, out _, out var level))
            {
                return;
            }

            punch = new Punch(__instance, c.colliderSelf, c.collider, rig, level);
        }
        catch { }
    }

    /// <summary>
    /// Prefix on the player receiver, called while the punch is in progress. Only a recorded punch
    /// that has no hint yet qualifies, so each punch yields at most one hint.
    /// </summary>
    private static void BeforeOutgoingPlayerHit(
        PlayerDamageReceiver __instance,
        Il2CppSLZ.Marrow.Combat.Attack __0)
    {
        var pending = punch;
        if (pending is not { Hint: null } || api == null || connection == null)
        {
            return;
        }

        try
        {
            // The attack must be blunt with finite positive damage, hit exactly the recorded
            // collider on this receiver, and come from the recording rig with its fist still at
            // the same level.
            if (!__instance || __0 == null
                || __0.attackType != Il2CppSLZ.Marrow.Data.AttackType.Blunt
                || !float.IsFinite(__0.damage) || __0.damage <= 0
                || __0.collider != pending.Target
                || __0.collider.GetComponentInParent<PlayerDamageReceiver>()
                    != __instance
                || !__0.proxy || !__0.proxy.root
                || RigManager.Cache.Get(__0.proxy.root) != pending.Rig
                || !KratosNpcKnockback.OwnFist(
                    pending.Source, pending.Own, out var sender, out _,
                    out var level)
                || sender != pending.Rig || level != pending.Level)
            {
                return;
            }

            var health = __instance.health;
            var victim = health ? health._rigManager : null;
            // The victim must be a different, remote, networked player that the library lets the
            // local player attack (TryPlayer with localOwner false, then Allows).
            if (!victim || victim == sender
                || victim.health != health
                || __0.collider.GetComponentInParent<RigManager>() != victim
                || !api.TryPlayer(victim, false, out var remote, out var id)
                || !api.Allows(remote))
            {
                return;
            }

            var current = api.ReadConnection();
            // The connection is read again so that a hint is never stamped with a session that
            // changed during the hit.
            if (!SameConnection(connection, current))
            {
                return;
            }

            // The receiver builds the same fingerprint from its own copy of the attack, which is
            // how MatchPending pairs the two sides.
            var fingerprint = Fingerprint(__0, __instance.bodyPart);
            // Stopping at int.MaxValue keeps the increment below from overflowing into a repeated
            // or negative token.
            if (!fingerprint.IsFinite || sequence == int.MaxValue)
            {
                return;
            }

            pending.Connection = connection;
            // The token is the nonce, a hyphen and the incremented sequence, so the third hint of
            // a connection ends in "-3". The target is the victim's hashed platform ID.
            pending.Hint = new Hint(
                connection.Lobby, connection.LocalTag, api.Tag(id), Hash(
                    sender.AvatarCrate?.Barcode?.ID ?? ""), nonce + "-" + (++sequence)
                .ToString(CultureInfo.InvariantCulture),
                level, fingerprint);
            pending.Sequence = sequence;
        }
        catch (Exception error)
        {
            Warn("sender hint skipped after " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Postfix on the punch. It publishes only when the punch method returned true, the connection
    /// is unchanged on both checks, and the same rig still owns the fist at the hint's level.
    /// </summary>
    private static void CompletePunch(bool __result)
    {
        var pending = punch;
        if (!__result || pending == null || pending.Hint == null
            || pending.Connection == null || api == null)
        {
            return;
        }

        try
        {
            var current = api.ReadConnection();
            if (!SameConnection(pending.Connection, current)
                || !SameConnection(pending.Connection, connection)
                || !KratosNpcKnockback.OwnFist(
                    pending.Source, pending.Own, out var sender, out _,
                    out var level)
                || sender != pending.Rig || level != pending.Hint.Level)
            {
                return;
            }

            // Hints rotate through four keys, so the last four stay readable at once. For example,
            // the hint of sequence 6 writes slot 2. IsHintKey accepts only slots 0 to 3.
            if (api.Write(
                pending.Connection, KeyPrefix + (pending.Sequence % 4)
                    .ToString(CultureInfo.InvariantCulture),
                pending.Hint.Encode()))
            {
                published = true;
            }
        }
        catch (Exception error)
        {
            Warn("confirmed hit publication skipped after "
                + error.GetType().Name);
        }
    }

    /// <summary>
    /// Finalizer that runs even when the punch throws. It restores the outer punch and returns the
    /// exception unchanged, so Harmony rethrows it.
    /// </summary>
    private static Exception EndPunch(
        Exception __exception, Punch __state)
    {
        punch = __state;
        return __exception;
    }

    /// <summary>
    /// Samples health before stock damage, but only for the local rig's own living health in a
    /// lobby where Rules allow knockback; otherwise the state stays null and the postfix does
    /// nothing.
    /// </summary>
    private static void BeforeLocalDamage(
        Health __instance,
        Il2CppSLZ.Marrow.Combat.Attack __0, out HealthSample? __state)
    {
        __state = null;
        if (api == null || connection == null || __0 == null
            || __0.attackType != Il2CppSLZ.Marrow.Data.AttackType.Blunt
            || !float.IsFinite(__0.damage) || __0.damage <= 0)
        {
            return;
        }

        try
        {
            var rig = Player.RigManager;
            if (!rig || !__instance || rig.health != __instance
                || __instance._rigManager != rig
                || rig._avatarDirty || !__instance.alive
                || !float.IsFinite(__instance.curr_Health)
                || __instance.curr_Health <= 0 || !api.Rules())
            {
                return;
            }

            __state = new HealthSample(rig, __instance.curr_Health);
        }
        catch { }
    }

    /// <summary>
    /// Records evidence only when stock damage actually lowered local health and the rig did not
    /// change in between. Blocked or zero-damage hits therefore never launch.
    /// </summary>
    private static void AfterLocalDamage(
        Health __instance,
        Il2CppSLZ.Marrow.Combat.Attack __0, HealthSample? __state)
    {
        if (!__state.HasValue || !__instance || __0 == null)
        {
            return;
        }

        try
        {
            var rig = __state.Value.Rig;
            var after = __instance.curr_Health;
            if (rig != Player.RigManager || rig.health != __instance
                || __instance._rigManager != rig
                || !float.IsFinite(after) || after >= __state.Value.Before)
            {
                return;
            }

            // Stock received values decide; this only preserves Kratos'
            // attack/ray for the physically received recipient event.
            evidence = new DamageEvidence(
                __0, rig, __instance, __state.Value.Before, after, Now);
        }
        catch { }
    }

    /// <summary>
    /// Handler for the library's attacked-by-player event; Attach closes T over the player ID type.
    /// It needs evidence for this same attack object that is at most 100 milliseconds old.
    /// </summary>
    private static void OnAttacked<T>(
        Il2CppSLZ.Marrow.Combat.Attack attack,
        PlayerDamageReceiver.BodyPart part, T sender)
    {
        if (api == null || connection == null || sender == null
            || attack == null
            || attack.attackType != Il2CppSLZ.Marrow.Data.AttackType.Blunt
            || !float.IsFinite(attack.damage) || attack.damage <= 0)
        {
            return;
        }

        try
        {
            // The evidence is taken and cleared before any check, so a mismatch also discards it.
            var stock = evidence;
            evidence = null;
            if (stock == null
                || stock.Attack.Pointer != attack.Pointer
                || Now - stock.At > .100
                || !stock.Rig
                || stock.Rig != Player.RigManager
                || stock.Rig.health != stock.Health
                || !stock.Rig.physicsRig)
            {
                return;
            }

            // The sender must be a remote player whose current avatar is a supported Kratos
            // avatar.
            if (!api.TrySender(sender, out _, out _))
            {
                return;
            }

            var fingerprint = Fingerprint(attack, part);
            if (!fingerprint.IsFinite)
            {
                return;
            }

            // Stale entries are pruned first, so the cap below evicts live entries only when 16
            // fresh hits are pending.
            Prune();
            if (received.Count >= MaxPending)
            {
                received.RemoveAt(0);
            }

            received.Add(new Received(
                sender, fingerprint, stock.Rig, stock.Rig.physicsRig,
                stock.Health, Now));
            MatchPending();
        }
        catch (Exception error)
        {
            Warn("receiver kept stock physics after " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Handler for metadata changes on any player ID. Only the four hint keys are considered, and
    /// the hint must name this lobby, the local player as target, the event's sender, and the
    /// sender's current avatar hash.
    /// </summary>
    private static void OnMetadata<T>(T sender, string key, string value)
    {
        if (api == null || connection == null || sender == null
            || !IsHintKey(key))
        {
            return;
        }

        try
        {
            if (!Hint.TryDecode(value, out var hint) || hint == null
                || hint.Lobby != connection.Lobby
                || hint.Target != connection.LocalTag
                || hint.Sender != api.Tag(sender)
                || !api.TrySender(sender, out var rig, out _)
                || hint.Avatar != Hash(rig.AvatarCrate?.Barcode?.ID ?? ""))
            {
                return;
            }

            Prune();
            // A rewritten slot replaces that sender's earlier entry for the same key, so each
            // sender has at most four advertised hints.
            advertised.RemoveAll(x => ReferenceEquals(x.Sender, sender) && x.Key == key);
            if (advertised.Count >= MaxPending)
            {
                advertised.RemoveAt(0);
            }

            advertised.Add(new Advertised(sender, key, value, hint, Now));
            MatchPending();
        }
        catch (Exception error)
        {
            Warn("metadata hint ignored after " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Pairs received hits with advertised hints. It walks received backwards so that RemoveAt(i)
    /// does not shift entries that have not been visited yet.
    /// </summary>
    private static void MatchPending()
    {
        if (api == null || connection == null
            || !SameConnection(connection, api.ReadConnection()))
        {
            return;
        }

        for (var i = received.Count - 1; i >= 0; i--)
        {
            var hit = received[i];
            // Pairs need the same sender object, matching fingerprints, timestamps at most 0.8
            // seconds apart, and a token not yet consumed from that sender.
            var pair = advertised.FirstOrDefault(x =>
                ReferenceEquals(x.Sender, hit.Sender)
                && x.Hint.Fingerprint.Matches(hit.Fingerprint)
                && Math.Abs(x.At - hit.At) <= MatchSeconds
                && !consumed.Any(c => ReferenceEquals(c.Sender, hit.Sender)
                    && c.Token == x.Hint.Token));
            if (pair == null)
            {
                continue;
            }

            // The hit and token are spent before the final checks, so a pair that fails those
            // checks is never tried again.
            received.RemoveAt(i);
            consumed.Add(new Consumed(hit.Sender, pair.Hint.Token, Now));
            // The metadata slot must still hold the exact value that was advertised; a value
            // overwritten by a later hint or by off cancels the launch.
            if (api.Read(hit.Sender, pair.Key) != pair.Value
                || !api.TrySender(hit.Sender, out var rig, out _)
                || pair.Hint.Avatar != Hash(rig.AvatarCrate?.Barcode?.ID ?? "")
                || !api.Rules()
                || hit.Rig != Player.RigManager
                || !hit.Rig || hit.Rig._avatarDirty
                || hit.Rig.health != hit.Health
                || !hit.Health || hit.Health._rigManager != hit.Rig
                || hit.Rig.physicsRig != hit.Physics
                || !api.TryPlayer(hit.Rig, true, out _, out _))
            {
                continue;
            }

            Launch(hit, pair.Hint);
        }
    }

    /// <summary>
    /// Applies the knockback. Any invalid body aborts the whole launch rather than pushing only
    /// part of the rig.
    /// </summary>
    private static void Launch(
        Received hit, Hint hint)
    {
        var physics = hit.Physics;
        if (!physics || !physics.gameObject.activeInHierarchy
            || !hit.Rig.avatar || physics.avatar != hit.Rig.avatar
            || physics.GetComponentInParent<RigManager>() != hit.Rig)
        {
            return;
        }

        var rigidbodies = physics.selfRbs;
        // Accepts between 1 and 24 self rigidbodies.
        if (rigidbodies == null || rigidbodies.Count is < 1 or > 24)
        {
            return;
        }

        var targets = new List<Rigidbody>(rigidbodies.Count);
        var seen = new HashSet<int>();
        foreach (var body in rigidbodies)
        {
            // Each body must belong to this physics rig, be active, have finite velocity of at
            // most 50 (squared magnitude 2500) and positive finite mass, and appear only once.
            if (!body || !body.transform.IsChildOf(physics.transform)
                || body.GetComponentInParent<RigManager>() != hit.Rig
                || !body.gameObject.activeInHierarchy
                || !Finite(body.velocity.x, body.velocity.y, body.velocity.z)
                || !float.IsFinite(body.mass) || body.mass <= 0
                || body.velocity.sqrMagnitude > 2500
                || !seen.Add(body.GetInstanceID()))
            {
                return;
            }

            if (!body.isKinematic)
            {
                targets.Add(body);
            }
        }

        if (targets.Count == 0)
        {
            return;
        }

        var fp = hint.Fingerprint;
        // The sender's attack direction is normalized and scaled by the level speed. For example,
        // direction (0, 0, 2) at a speed of 10 gives (0, 0, 10); the bound of 1600.01 caps the
        // speed near 40.
        var force = new Vector3(fp.Dx, fp.Dy, fp.Dz).normalized
            * KratosNpcKnockback.SpeedForLevel(hint.Level);
        if (!Finite(force.x, force.y, force.z)
            || force.sqrMagnitude is <= 0 or > 1600.01f)
        {
            return;
        }

        foreach (var body in targets)
        {
            // VelocityChange ignores mass, so every non-kinematic body gains the same velocity and
            // the rig moves as one piece.
            body.AddForce(force, ForceMode.VelocityChange);
        }
    }

    private static HintFingerprint Fingerprint(
        Il2CppSLZ.Marrow.Combat.Attack attack,
        PlayerDamageReceiver.BodyPart part)
        => new((int)part, attack.origin.x, attack.origin.y, attack.origin.z,
            attack.direction.x, attack.direction.y, attack.direction.z);

    /// <summary>
    /// Accepts exactly the prefix plus one character from 0 to 3. The suffix 3 passes, while 4 or
    /// 10 fail.
    /// </summary>
    private static bool IsHintKey(string key)
        => key.Length == KeyPrefix.Length + 1
            && key.StartsWith(KeyPrefix, StringComparison.Ordinal)
            && key[^1] is >= '0' and <= '3';

    /// <summary>
    /// Received and advertised entries expire after MatchSeconds. Consumed tokens last 3 seconds
    /// and are capped at the 64 most recent, which sit at the end because entries are appended in
    /// time order.
    /// </summary>
    private static void Prune()
    {
        var before = Now - MatchSeconds;
        received.RemoveAll(x => x.At < before);
        advertised.RemoveAll(x => x.At < before);
        consumed.RemoveAll(x => x.At < Now - 3d);
        if (consumed.Count > 64)
        {
            consumed.RemoveRange(0, consumed.Count - 64);
        }
    }

    /// <summary>
    /// Writes off into all four slots, which TryDecode rejects. The flag is cleared even when the
    /// connection changed and nothing could be written.
    /// </summary>
    private static void ClearPublished()
    {
        if (published && api != null && connection != null
            && SameConnection(connection, api.ReadConnection()))
        {
            for (var i = 0; i < 4; i++)
            {
                api.Write(connection, KeyPrefix
                    + i.ToString(CultureInfo.InvariantCulture), "off");
            }
        }

        published = false;
    }

    /// <summary>
    /// Clears only per-connection state; hooks, the API, the bound assembly and the throttle
    /// survive.
    /// </summary>
    private static void Reset()
    {
        received.Clear();
        advertised.Clear();
        consumed.Clear();
        evidence = null;
        punch = null;
        connection = null;
        nonce = "";
        sequence = 0;
        published = false;
    }

    /// <summary>
    /// A null connection is never the same as anything. Local is compared by reference, because ==
    /// on object is reference equality.
    /// </summary>
    private static bool SameConnection(Connection a, Connection b)
        => a != null && b != null && a.Local == b.Local
            && a.Lobby == b.Lobby && a.LocalTag == b.LocalTag;

    /// <summary>
    /// Also subscribed to the initial local metadata event, so applying fresh metadata drops
    /// pending state as well.
    /// </summary>
    private static void OnDisconnect() => Reset();
    /// <summary>
    /// Monotonic seconds derived from Stopwatch ticks, so timing windows are unaffected by changes
    /// to the wall clock.
    /// </summary>
    private static double Now
        => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    /// <summary>
    /// Round-trip format, so the receiver parses exactly the float that the sender held.
    /// </summary>
    private static string F(float value)
        => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// First 16 hex characters of a SHA-256 over UTF-8, which matches TryDecode's demand for 16 hex
    /// digits in each identity field.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16];

    private static bool Finite(float x, float y, float z)
        => float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);
    private static float LengthSquared(float x, float y, float z)
        => x * x + y * y + z * z;

    /// <summary>
    /// Logs only the first warning; later failures are silent until Uninstall resets the flag.
    /// </summary>
    private static void Warn(string message)
    {
        if (reported)
        {
            return;
        }

        reported = true;
        Emit("Kratos Fusion knockback " + message);
    }

    private static void Emit(string message)
    {
        try { log?.Invoke(message); } catch { }
    }

    /// <summary>
    /// State for one punch on one thread. Hint, Connection and Sequence stay unset until the
    /// receiver prefix accepts the hit.
    /// </summary>
    private sealed class Punch
    {
        internal readonly HandSFX Source;
        internal readonly Collider Own;
        internal readonly Collider Target;
        internal readonly RigManager Rig;
        internal readonly int Level;
        internal Hint Hint;
        internal Connection Connection;
        internal int Sequence;

        public Punch(
            HandSFX source, Collider own, Collider target, RigManager rig, int level)
        {
            Source = source;
            Own = own;
            Target = target;
            Rig = rig;
            Level = level;
        }
    }

    /// <summary>
    /// Local is the library's local player ID object; Lobby hashes the lobby ID and code, and
    /// LocalTag hashes the platform ID.
    /// </summary>
    private sealed record Connection(object Local, string Lobby, string LocalTag);
    private sealed record Received(
        object Sender, HintFingerprint Fingerprint, RigManager Rig,
        PhysicsRig Physics, Health Health, double At);
    private sealed record Advertised(
        object Sender, string Key, string Value, Hint Hint, double At);
    private sealed record Consumed(object Sender, string Token, double At);
    private sealed record DamageEvidence(
        Il2CppSLZ.Marrow.Combat.Attack Attack, RigManager Rig, Health Health,
        float Before, float After, double At);
    private readonly record struct HealthSample(RigManager Rig, float Before);

    /// <summary>
    /// Body part, attack origin and direction, shared by sender and receiver for pairing.
    /// </summary>
    internal readonly record struct HintFingerprint(
        int Part, float Ox, float Oy, float Oz, float Dx, float Dy, float Dz)
    {
        internal bool IsFinite
        {
            get
            {
                // Part must be 0 to 255, and the direction's squared length must lie between
                // 0.000001 and 1000000, which means a length between 0.001 and 1000.
                if (Part is < 0 or > 255 || !KratosFusionPlayerKnockback
                    .Finite(Ox, Oy, Oz) || !KratosFusionPlayerKnockback
                    .Finite(Dx, Dy, Dz))
                {
                    return false;
                }

                var d = KratosFusionPlayerKnockback.LengthSquared(Dx, Dy, Dz);
                return d is > 0.000001f and < 1000000f;
            }
        }

        /// <summary>
        /// Requires the same part, origins within 0.02 of each other (squared distance 0.0004), and
        /// direction cosine at least 0.999, about 2.6 degrees.
        /// </summary>
        internal bool Matches(HintFingerprint other)
        {
            if (!IsFinite || !other.IsFinite || Part != other.Part)
            {
                return false;
            }

            var o = KratosFusionPlayerKnockback.LengthSquared(
                Ox - other.Ox, Oy - other.Oy, Oz - other.Oz);
            var da = MathF.Sqrt(KratosFusionPlayerKnockback.LengthSquared(Dx, Dy, Dz));
            var db = MathF.Sqrt(KratosFusionPlayerKnockback.LengthSquared(
                other.Dx, other.Dy, other.Dz));
            var alignment = (Dx * other.Dx + Dy * other.Dy + Dz * other.Dz)
                / (da * db);
            return float.IsFinite(o) && o <= .0004f
                && float.IsFinite(alignment) && alignment >= .999f;
        }
    }

    internal sealed record Hint(
        string Lobby, string Sender, string Target, string Avatar,
        string Token, int Level, HintFingerprint Fingerprint)
    {
        /// <summary>
        /// Fourteen pipe-separated fields led by the format marker 1; floats use round-trip text.
        /// </summary>
        internal string Encode()
            => string.Join("|", "1", Lobby, Sender, Target, Avatar, Token,
                Level.ToString(CultureInfo.InvariantCulture),
                Fingerprint.Part.ToString(CultureInfo.InvariantCulture),
                KratosFusionPlayerKnockback.F(Fingerprint.Ox),
                KratosFusionPlayerKnockback.F(Fingerprint.Oy),
                KratosFusionPlayerKnockback.F(Fingerprint.Oz),
                KratosFusionPlayerKnockback.F(Fingerprint.Dx),
                KratosFusionPlayerKnockback.F(Fingerprint.Dy),
                KratosFusionPlayerKnockback.F(Fingerprint.Dz));

        /// <summary>
        /// Rejects anything over 512 characters or not exactly 14 fields, including the off marker,
        /// which is a single field. Lobby, sender, target and avatar must each be 16 hex digits.
        /// </summary>
        internal static bool TryDecode(string value, out Hint hint)
        {
            hint = null;
            if (value == null || value.Length > 512)
            {
                return false;
            }

            var parts = value.Split('|');
            // The token allows 3 to 48 ASCII letters, digits or hyphens, enough for a 32-character
            // nonce plus a sequence. NumberStyles.None makes signed level and part values fail.
            if (parts.Length != 14 || parts[0] != "1"
                || parts.Skip(1).Take(4).Any(x => x.Length != 16
                    || !x.All(Uri.IsHexDigit))
                || parts[5].Length is < 3 or > 48
                || !parts[5].All(x => char.IsAsciiLetterOrDigit(x) || x == '-')
                || !int.TryParse(parts[6], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var level)
                || level is < 1 or > 5
                || !int.TryParse(parts[7], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var part))
            {
                return false;
            }

            var nums = new float[6];
            for (var i = 0; i < nums.Length; i++)
            {
                if (!float.TryParse(parts[i + 8], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out nums[i]))
                {
                    return false;
                }
            }

            var fp = new HintFingerprint(part, nums[0], nums[1], nums[2],
                nums[3], nums[4], nums[5]);
            // Origin and direction must pass the same finiteness and length limits that the sender
            // applied.
            if (!fp.IsFinite)
            {
                return false;
            }

            hint = new Hint(parts[1], parts[2], parts[3], parts[4], parts[5],
                level, fp);
            return true;
        }
    }

    /// <summary>
    /// Reflection wrapper over the multiplayer assembly. The constructor resolves every member by
    /// name, throws on any missing one or on a name or version mismatch, then subscribes the four
    /// handlers.
    /// </summary>
    private sealed class FusionApi
    {
        private readonly Func<bool> hasServer;
        private readonly Func<bool> networked;
        private readonly Func<bool> loading;
        private readonly Func<bool> disabled;
        private readonly PropertyInfo lobby, lobbyId, lobbyCode, friendlyFire;
        private readonly PropertyInfo mortality, knockout, local, valid;
        private readonly PropertyInfo platform, small, playerId, hasRig, pose;
        private readonly PropertyInfo entity, registered, queued, destroyed;
        private readonly PropertyInfo owner, rigRefs, rigManager, playerMetadata;
        private readonly PropertyInfo metadata, localMetadata;
        private readonly MethodInfo byRig, byId, canAttack, getMetadata;
        private readonly MethodInfo setMetadata, removeLocalMetadata;
        private readonly List<(EventInfo E, Delegate H)> events = new();

        internal FusionApi(Assembly assembly)
        {
            // GetType is called with throwOnError true, so an unknown type name throws instead of
            // returning null.
            Type T(string name) => assembly.GetType("LabFusion." + name, true);
            if (assembly.GetName().Name != "LabFusion"
                || assembly.GetName().Version != new Version(1, 14, 2, 0))
            {
                throw new NotSupportedException("Expected Fusion 1.14.2.");
            }

            var networkPlayer = T("Entities.NetworkPlayer");
            var playerId = T("Player.PlayerID");
            var playerIds = T("Player.PlayerIDManager");
            hasServer = Bool(T("Network.NetworkInfo"), "HasServer");
            networked = Bool(T("Scene.NetworkSceneManager"), "IsLevelNetworked");
            loading = M(T("Scene.FusionSceneManager"), "IsLoading",
                Type.EmptyTypes).CreateDelegate<Func<bool>>();
            disabled = Bool(T("Player.LocalControls"), "DisableInteraction");
            lobby = P(T("Network.LobbyInfoManager"), "LobbyInfo");
            lobbyId = P(lobby.PropertyType, "LobbyID");
            lobbyCode = P(lobby.PropertyType, "LobbyCode");
            friendlyFire = P(lobby.PropertyType, "FriendlyFire");
            mortality = P(lobby.PropertyType, "Mortality");
            knockout = P(lobby.PropertyType, "Knockout");
            local = P(playerIds, "LocalID");
            valid = P(playerId, "IsValid");
            platform = P(playerId, "PlatformID");
            small = P(playerId, "SmallID");
            byRig = M(T("Entities.NetworkPlayerManager"), "TryGetPlayer",
                new[] { typeof(RigManager), networkPlayer.MakeByRefType() });
            byId = M(T("Entities.NetworkPlayerManager"), "TryGetPlayer",
                new[] { typeof(byte), networkPlayer.MakeByRefType() });
            canAttack = M(T("Player.NetworkCombatManager"), "CanAttack",
                new[] { networkPlayer });
            this.playerId = P(networkPlayer, "PlayerID");
            hasRig = P(networkPlayer, "HasRig");
            pose = P(networkPlayer, "HasReceivedPose");
            entity = P(networkPlayer, "NetworkEntity");
            registered = P(entity.PropertyType, "IsRegistered");
            queued = P(entity.PropertyType, "IsQueued");
            destroyed = P(entity.PropertyType, "IsDestroyed");
            owner = P(entity.PropertyType, "IsOwner");
            rigRefs = P(networkPlayer, "RigRefs");
            rigManager = P(rigRefs.PropertyType, "RigManager");
            playerMetadata = P(playerId, "Metadata");
            metadata = P(playerMetadata.PropertyType, "Metadata");
            localMetadata = P(T("Player.LocalPlayer"), "Metadata");
            getMetadata = M(metadata.PropertyType, "GetMetadata", new[] { typeof(string) });
            setMetadata = M(metadata.PropertyType, "TrySetMetadata",
                new[] { typeof(string), typeof(string) });
            removeLocalMetadata = M(metadata.PropertyType, "ForceRemoveLocalMetadata",
                new[] { typeof(string) });
            // If any subscription fails, those already added are removed before rethrowing, so a
            // failed wrapper leaves no live handlers.
            try
            {
                Attach(T("Player.LocalHealth"), "OnAttackedByPlayer",
                    nameof(OnAttacked), playerId);
                Attach(playerId, "OnMetadataChangedEvent",
                    nameof(OnMetadata), playerId);
                Attach(T("Utilities.MultiplayerHooking"), "OnDisconnected",
                    nameof(OnDisconnect));
                Attach(T("Player.LocalPlayer"), "OnApplyInitialMetadata",
                    nameof(OnDisconnect));
            }
            catch
            {
                Detach();
                throw;
            }
        }

        /// <summary>
        /// Knockback needs a server, a networked level that is not loading, interaction enabled,
        /// and lobby settings with friendly fire and mortality on and knockout off.
        /// </summary>
        internal bool Rules()
        {
            if (!hasServer() || !networked() || loading() || disabled())
            {
                return false;
            }

            var settings = lobby.GetValue(null);
            return settings != null
                && friendlyFire.GetValue(settings) is bool ff && ff
                && mortality.GetValue(settings) is bool mortal && mortal
                && knockout.GetValue(settings) is bool ko && !ko;
        }

        /// <summary>
        /// Returns null unless a server, a valid local ID, a non-blank lobby ID and code, and a
        /// platform ID are all present.
        /// </summary>
        internal Connection ReadConnection()
        {
            var settings = hasServer() ? lobby.GetValue(null) : null;
            if (settings == null
                || local.GetValue(null) is not { } id
                || valid.GetValue(id) is not bool usable || !usable
                || lobbyId.GetValue(settings) is not string uuid
                || string.IsNullOrWhiteSpace(uuid)
                || lobbyCode.GetValue(settings) is not string code
                || string.IsNullOrWhiteSpace(code)
                || platform.GetValue(id) is not string platformId
                || string.IsNullOrWhiteSpace(platformId))
            {
                return null;
            }

            return new Connection(id, Hash(uuid + "\n" + code), Hash(platformId));
        }

        /// <summary>
        /// Uses the same hash as LocalTag, so a sender's tag equals the tag that player computes
        /// for itself; a missing platform ID gives an empty string.
        /// </summary>
        internal string Tag(object id)
            => platform.GetValue(id) is string value && !string.IsNullOrWhiteSpace(value)
                ? Hash(value) : "";

        /// <summary>
        /// localOwner true looks up the local player, which must be owned here; false looks up a
        /// remote player, who must also have received a pose.
        /// </summary>
        internal bool TryPlayer(
            RigManager rig, bool localOwner, out object player, out object id)
        {
            player = null;
            id = null;
            if (!rig || rig._avatarDirty || !Rules())
            {
                return false;
            }

            var args = new object[] { rig, null };
            if (byRig.Invoke(null, args) is not true || args[1] == null
                || !ValidPlayer(args[1], localOwner)
                || playerId.GetValue(args[1]) is not { } value
                || valid.GetValue(value) is not true)
            {
                return false;
            }

            player = args[1];
            id = value;
            return true;
        }

        /// <summary>
        /// Resolves a remote player ID through its small ID byte and rejects the local ID. The rig
        /// must be live, allowed to be attacked, on a supported avatar, and carry a
        /// KratosNativeRelease child.
        /// </summary>
        internal bool TrySender(
            object id, out RigManager rig, out object player)
        {
            rig = null;
            player = null;
            if (!Rules() || valid.GetValue(id) is not true
                || small.GetValue(id) is not byte smallId
                || local.GetValue(null) is not { } localId || localId == id)
            {
                return false;
            }

            var args = new object[] { smallId, null };
            if (byId.Invoke(null, args) is not true || args[1] == null
                || !ValidPlayer(args[1], false)
                || playerId.GetValue(args[1]) != id
                || !Allows(args[1])
                || rigRefs.GetValue(args[1]) is not { } refs
                || rigManager.GetValue(refs) is not RigManager manager
                || !manager || manager._avatarDirty || !manager.avatar
                || !manager.avatar.gameObject.activeInHierarchy
                || !KratosPunchMod.IsSupportedAvatar(manager.AvatarCrate?.Barcode?.ID)
                || !manager.avatar.transform.Find("KratosNativeRelease"))
            {
                return false;
            }

            rig = manager;
            player = args[1];
            return true;
        }

        private bool ValidPlayer(object player, bool localOwner)
        {
            if (hasRig.GetValue(player) is bool hasPlayerRig && hasPlayerRig
                && (localOwner
                    || pose.GetValue(player) is bool posed && posed)
                && entity.GetValue(player) is { } net
                && registered.GetValue(net) is bool isRegistered && isRegistered
                && queued.GetValue(net) is bool isQueued && !isQueued
                && destroyed.GetValue(net) is bool isDestroyed && !isDestroyed)
            {
                // The entity's owner flag must equal localOwner, so remote players owned locally
                // are refused.
                return object.Equals(owner.GetValue(net), localOwner);
            }

            return false;
        }

        internal bool Allows(object player)
            => Rules() && canAttack.Invoke(null, new[] { player }) is true;

        /// <summary>
        /// Returns null when the ID has no metadata bag, and also when the value is not a string.
        /// </summary>
        internal string Read(object id, string key)
            => playerMetadata.GetValue(id) is { } bag
                && metadata.GetValue(bag) is { } data
                    ? getMetadata.Invoke(data, new object[] { key }) as string
                    : null;

        /// <summary>
        /// Writes only while the expected connection is still current. The finally step runs after
        /// every attempt, including a set that fails or throws.
        /// </summary>
        internal bool Write(Connection expected, string key, string value)
        {
            if (!SameConnection(expected, ReadConnection())
                || localMetadata.GetValue(null) is not { } bag
                || metadata.GetValue(bag) is not { } data)
            {
                return false;
            }

            try
            {
                return setMetadata.Invoke(
                    data, new object[] { key, value }) is true;
            }
            finally
            {
                removeLocalMetadata.Invoke(data, new object[] { key });
            }
        }

        /// <summary>
        /// Subscribes a private static handler of this class to a public static event, closing it
        /// over the generic type when one is given, and records the pair for Detach.
        /// </summary>
        private void Attach(
            Type type, string name, string methodName, Type generic = null)
        {
            var e = type.GetEvent(name, BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMemberException(type.FullName, name);
            var method = typeof(KratosFusionPlayerKnockback)
                .GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic);
            if (generic != null)
            {
                method = method.MakeGenericMethod(generic);
            }

            var handler = method.CreateDelegate(e.EventHandlerType);
            e.AddEventHandler(null, handler);
            events.Add((e, handler));
        }

        /// <summary>
        /// Removes every recorded handler and empties the list, so calling it again does nothing.
        /// </summary>
        internal void Detach()
        {
            foreach (var item in events)
            {
                item.E.RemoveEventHandler(null, item.H);
            }

            events.Clear();
        }

        /// <summary>
        /// Throwing here makes any missing member fail the whole constructor instead of leaving a
        /// null to fail later.
        /// </summary>
        private static PropertyInfo P(Type type, string name)
            => type.GetProperty(name)
                ?? throw new MissingMemberException(type.FullName, name);

        private static MethodInfo M(Type type, string name, Type[] signature)
            => type.GetMethod(name, signature)
                ?? throw new MissingMethodException(type.FullName, name);

        /// <summary>
        /// Binds a static bool property getter directly as a delegate, so Rules avoids reflection
        /// invocation on each call.
        /// </summary>
        private static Func<bool> Bool(Type type, string name)
            => P(type, name).GetMethod.CreateDelegate<Func<bool>>();
    }
}
