/*
 * Hooks the stock hand punch and NPC health damage so that, while the local player wears a
 * supported avatar with a level-five Lore session, a verified stock punch that lowers a living
 * NPC's HP then queues that NPC's native death, and it also installs, updates and removes the
 * companion components. BeginStockPunch saves the outer thread-static state and builds a
 * PunchContext for an NPC hit or a PlayerPunch for a hit on another rig. BeforeNpcDamage and
 * AfterNpcDamage wrap SubBehaviourHealth.TakeDamage to confirm the HP drop inside that same punch.
 * ObserveStockPunch kills the puppet only if every identity still matches, and EndStockPunch
 * restores the saved state and logs the outcome. Session gates read a "CleanupIsland" child of the
 * controller rig, where child names hold variable values and active flags hold state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;
using MelonLoader;
using MelonLoader.Preferences;
using MelonLoader.Utils;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace KratosPunchCompanion;

public sealed partial class KratosPunchMod : MelonMod
{
    private const string KratosBarcodePrefix = "NORLETEC.KratosPowerPlaytest.Avatar.";

    /// <summary>
    /// IsSupportedAvatar accepts exactly these five barcodes; only LoreAvatarBarcode gets the
    /// profile-specific diagnostics in TraceLocalLoreGate.
    /// </summary>
    internal const string CalmAvatarBarcode =
        "NORLETEC.KratosPowerPlaytest.Avatar.KratosPowerPlaytest";

    internal const string AngeredAvatarBarcode =
        "NORLETEC.KratosPowerPlaytest.Avatar.Kratos2Angered";

    internal const string FuryAvatarBarcode =
        "NORLETEC.KratosPowerPlaytest.Avatar.Kratos3SpartanFury";

    internal const string GodOfWarAvatarBarcode =
        "NORLETEC.KratosPowerPlaytest.Avatar.Kratos4GodOfWar";

    internal const string LoreAvatarBarcode =
        "NORLETEC.KratosPowerPlaytest.Avatar.Kratos5LoreAccurate";

    /// <summary>
    /// Child transform name that TryGetLocalLoreForCarry requires under the avatar.
    /// </summary>
    private const string RequiredMarker = "KratosPrivateOneHitCompanion";

    /// <summary>
    /// Child transform name that TryGetLocalPublicLore and TraceLocalLoreGate require under the
    /// avatar.
    /// </summary>
    private const string PublicReleaseMarker = "KratosNativeRelease";

    /// <summary>
    /// Handed to KratosFusionAssemblyCache; its TryGet result decides whether the loaded Fusion
    /// assembly counts as known.
    /// </summary>
    private static readonly Version KnownFusionVersion = new(1, 14, 2, 0);

    /// <summary>
    /// Guards creation and disposal of fusionAssemblyCache and the clearing of the server-state
    /// reader.
    /// </summary>
    private static readonly object fusionCacheGate = new();

    private static KratosFusionAssemblyCache? fusionAssemblyCache;

    /// <summary>
    /// Ordinal set of gate reasons already logged; TracePunchGate caps it at 16 entries, so each
    /// distinct reason is logged at most once per install.
    /// </summary>
    private static readonly HashSet<string> reportedPunchGates =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Same names and expected states as the Flag checks in HasExactLoreSession, used only by
    /// TraceLocalLoreGate to name the first failing flag; both lists must change together.
    /// </summary>
    private static readonly (string Name, bool Expected)[] requiredLoreFlags =
    [
        ("OwnerValid", true),
        ("Ready", true),
        ("SessionActive", true),
        ("SessionValid", true),
        ("Busy", false),
        ("DeathPending", false),
        ("InternalHeightTransition", false)
    ];

    /// <summary>
    /// Set by InstallPunchHooks and cleared by UninstallPunchHooks; every log call goes through
    /// ?.Invoke, so logging stops once it is null.
    /// </summary>
    private static Action<string>? punchLog;

    /// <summary>
    /// Stopwatch timestamp before which Trace stays silent.
    /// </summary>
    private static long nextTrace;

    /// <summary>
    /// Counts success lines written by Trace; it stops logging after 3.
    /// </summary>
    private static int successfulNpcTraces;

    /// <summary>
    /// Set only after both patches apply; every hook checks it, so the hooks do nothing once
    /// uninstall clears it.
    /// </summary>
    private static bool installed;

    private static ReferenceCheck selfReference;

    private static ReferenceCheck physicsReference;

    /// <summary>
    /// Thread-static, so nested or concurrent punches on different threads never share a context;
    /// BeginStockPunch sets it, the health hooks and ObserveStockPunch read it, and EndStockPunch
    /// restores the outer value.
    /// </summary>
    [ThreadStatic]
    private static PunchContext? activePunch;

    /// <summary>
    /// Thread-static like activePunch; it holds a local punch that landed on another rig and is
    /// exposed read-only through CurrentPlayerPunch.
    /// </summary>
    [ThreadStatic]
    private static PlayerPunch? playerPunch;

    internal static PlayerPunch? CurrentPlayerPunch => playerPunch;

    /// <summary>
    /// Captures the local hand, its collider, the struck collider and the local rig and avatar for
    /// a hit on another rig; Used is the only mutable field.
    /// </summary>
    internal sealed class PlayerPunch
    {
        public readonly HandSFX Source;
        public readonly Collider SourceCollider;
        public readonly Collider Target;
        public readonly RigManager Rig;
        public readonly Avatar Avatar;
        public bool Used;

        public PlayerPunch(
            HandSFX source,
            Collider sourceCollider,
            Collider target,
            RigManager rig,
            Avatar avatar)
        {
            Source = source;
            SourceCollider = sourceCollider;
            Target = target;
            Rig = rig;
            Avatar = avatar;
        }
    }

    /// <summary>
    /// Carries the outer activePunch and playerPunch through Harmony's __state from the prefix to
    /// the finalizer.
    /// </summary>
    private readonly record struct PunchScope(PunchContext? Npc, PlayerPunch? Player);

    /// <summary>
    /// Per-punch NPC state: readonly fields capture identities at punch start, AfterNpcDamage fills
    /// VictimHealth, BeforeHp and AfterHp, ObserveStockPunch sets StockAccepted, Consumed and
    /// NativeDefeatQueued, and Stage always holds the latest reason that EndStockPunch logs.
    /// </summary>
    private sealed class PunchContext
    {
        public readonly HandSFX Source;
        public readonly Collider SourceCollider;
        public readonly RigManager Rig;
        public readonly Avatar Avatar;
        public readonly Collider Target;
        public readonly Rigidbody Body;
        public readonly MuscleCollisionBroadcaster Broadcaster;
        public readonly PuppetMaster Puppet;
        public readonly object? FusionEntity;
        public readonly int MuscleIndex;
        public bool StockAccepted;
        public bool Consumed;
        public bool NativeDefeatQueued;
        public SubBehaviourHealth? VictimHealth;
        public float BeforeHp;
        public float AfterHp;
        public string Stage;

        public PunchContext(
            HandSFX source,
            Collider sourceCollider,
            RigManager rig,
            Avatar avatar,
            Collider target,
            Rigidbody body,
            MuscleCollisionBroadcaster broadcaster,
            PuppetMaster puppet,
            object? fusionEntity)
        {
            Source = source;
            SourceCollider = sourceCollider;
            Rig = rig;
            Avatar = avatar;
            Target = target;
            Body = body;
            Broadcaster = broadcaster;
            Puppet = puppet;
            FusionEntity = fusionEntity;
            // Captured once so MatchesNpcTarget can later detect that the broadcaster was
            // reassigned to another muscle.
            MuscleIndex = broadcaster.muscleIndex;
            // Stays as the logged reason when no health call inside the punch matched this
            // context.
            Stage = "stock punch produced no matched NPC health call";
        }
    }

    /// <summary>
    /// Passes the pre-damage HP from BeforeNpcDamage to AfterNpcDamage for the same call.
    /// </summary>
    private readonly record struct DamageSnapshot(PunchContext Punch, float Before);

    public override void OnInitializeMelon()
    {
        // Punch hooks go first; each companion component after them receives the same message
        // logger.
        InstallPunchHooks(HarmonyInstance, LoggerInstance.Msg, LoggerInstance.Error);
        KratosBoothStatsMirror.Install(message => LoggerInstance.Msg(message));
        KratosJumpGrunts.Install(message => LoggerInstance.Msg(message));
        KratosLoreLift.Install(message => LoggerInstance.Msg(message));
        KratosQuestPerformance.Install(message => LoggerInstance.Msg(message));
        KratosGrabGuard.Install(message => LoggerInstance.Msg(message));
        KratosHeightMenuHandoff.Install(message => LoggerInstance.Msg(message));
        KratosHeightRequest.Install(message => LoggerInstance.Msg(message));
        KratosHeightMenuPreview.Install(message => LoggerInstance.Msg(message));
    }

    /// <summary>
    /// Resolves the exact PunchAttack and TakeDamage overloads and checks their return types before
    /// patching; on any failure UninstallPunchHooks runs UnpatchSelf, which removes every patch
    /// owned by this Harmony instance, not just these.
    /// </summary>
    internal static void InstallPunchHooks(
        Harmony owner,
        Action<string> log,
        Action<string> logError)
    {
        punchLog = log;
        try
        {
            var punch = AccessTools.DeclaredMethod(typeof(HandSFX), "PunchAttack",
                new[] { typeof(CollisionCollector.RelevantCollision), typeof(float), typeof(float) });
            var health = AccessTools.DeclaredMethod(typeof(SubBehaviourHealth), "TakeDamage",
                new[] { typeof(int), typeof(Attack) });
            // A missing method gives a null ReturnType, which fails the comparison and lands in
            // the catch.
            if (punch?.ReturnType != typeof(bool) || health?.ReturnType != typeof(float))
                throw new MissingMethodException("Verified stock punch or NPC health API unavailable.");

            // Health belongs to the AI side, so the NPC hook has no player knowledge.
            owner.Patch(health, prefix: Patch(nameof(BeforeNpcDamage)),
                postfix: Patch(nameof(AfterNpcDamage)));
            // The health hooks are already in place here, so no punch context can be created
            // without the hooks that fill it.
            owner.Patch(punch, prefix: Patch(nameof(BeginStockPunch)),
                postfix: Patch(nameof(ObserveStockPunch)),
                finalizer: Patch(nameof(EndStockPunch)));
            // Set last so no hook acts while patching is only partly done.
            installed = true;
            log("Lore Accurate stock punch and NPC health hooks installed.");
        }
        catch (Exception exception)
        {
            UninstallPunchHooks(owner);
            logError("Lore Accurate punch boost disabled: " + exception.GetBaseException().Message);
        }
    }

    public override void OnUpdate()
    {
        KratosJumpGrunts.Update();
        KratosQuestPerformance.Update();
        KratosGrabGuard.Update();
        KratosHeightMenuHandoff.Update();
        KratosHeightRequest.Update();
        KratosHeightMenuPreview.Update();
    }

    public override void OnFixedUpdate() => KratosLoreLift.FixedUpdate();

    public override void OnDeinitializeMelon()
    {
        KratosBoothStatsMirror.Uninstall();
        KratosJumpGrunts.Uninstall();
        KratosQuestPerformance.Uninstall();
        KratosGrabGuard.Uninstall();
        KratosLoreLift.Uninstall();
        KratosHeightMenuPreview.Uninstall();
        KratosHeightMenuHandoff.Uninstall();
        KratosHeightRequest.Uninstall();
        // Punch hooks come off last; its UnpatchSelf also removes any patches the companions
        // placed on this Harmony instance.
        UninstallPunchHooks(HarmonyInstance);
    }

    internal static void UninstallPunchHooks(Harmony owner)
    {
        // Cleared first so any hook still running sees the flag and stops; the thread-static punch
        // fields are cleared only for the calling thread.
        installed = false;
        activePunch = null;
        playerPunch = null;
        reportedPunchGates.Clear();
        successfulNpcTraces = 0;
        punchLog = null;
        nextTrace = 0;
        // Reload must not carry observer or discovery state across the plugin boundary.
        lock (fusionCacheGate)
        {
            fusionAssemblyCache?.Dispose();
            fusionAssemblyCache = null;
            KratosFusionServerStateReader.Clear();
        }
        owner.UnpatchSelf();
    }

    /// <summary>
    /// Builds a HarmonyMethod for the named private static hook on this class.
    /// </summary>
    private static HarmonyMethod Patch(string name)
        => new(typeof(KratosPunchMod), name);

    // Shared punch props self-scope across simultaneous player/NPC HandSFX calls.
    private static void BeginStockPunch(
        HandSFX __instance,
        CollisionCollector.RelevantCollision c,
        out PunchScope __state)
    {
        // The outer values are saved and cleared before any early return, so an inner punch never
        // sees an outer context; EndStockPunch puts them back.
        __state = new PunchScope(activePunch, playerPunch);
        playerPunch = null;
        activePunch = null;
        if (!installed)
            return;
        try
        {
            if (c == null)
                return;

            var self = c.colliderSelf;
            var other = c.collider;
            var body = c.rigidbody;
            // Only a collider that belongs to the reported rigidbody counts, so a stale or
            // mismatched collision is ignored.
            if (!other || !body || other.attachedRigidbody != body)
            {
                return;
            }
            // Any hit under a RigManager is treated as a player hit and returns here, so rigs
            // never reach the NPC path.
            var player = other.GetComponentInParent<RigManager>()
                || body.GetComponentInParent<RigManager>();
            if (player)
            {
                // A PlayerPunch is recorded only when KratosFusionPlayerPunch is installed and the
                // punch comes from the local Lore hand.
                if (KratosFusionPlayerPunch.IsInstalled
                    && TryLocalLore(__instance, self, out var rig, out var avatar))
                    playerPunch = new PlayerPunch(
                        __instance, self, other, rig, avatar!);
                return;
            }

            // The NPC path needs a muscle broadcaster with a nonnegative muscle index.
            var broadcaster = body.GetComponent<MuscleCollisionBroadcaster>();
            if (!broadcaster || broadcaster.muscleIndex < 0)
                return;
            var puppet = broadcaster.puppetMaster;
            if (!LivingNpc(puppet)
                || !TryLocalLore(__instance, self, out var localRig, out var localAvatar))
                return;
            object? fusionEntity = null;
            string? fusionReason;
            // When the Fusion gate refuses, its reason is logged once and no context is made.
            if (!TryGetPunchSession(puppet, out fusionEntity, out fusionReason))
            {
                TracePunchGate(fusionReason!);
                return;
            }
            // fusionEntity stays null when no network session is active; ObserveStockPunch
            // compares it by reference later.
            activePunch = new PunchContext(
                __instance, self, localRig, localAvatar!, other, body, broadcaster, puppet,
                fusionEntity);
        }
        catch (Exception exception)
        {
            // The outer state is still restored by EndStockPunch even after this failure.
            activePunch = null;
            TracePunchGate("punch setup failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Postfix on PunchAttack, run after the stock punch and its inner health calls on the same
    /// thread.
    /// </summary>
    private static void ObserveStockPunch(bool __result)
    {
        // Kill inside this matched transaction so stock punch is the only authority path.
        var punch = activePunch;
        if (punch == null)
            return;
        // Recorded before any other check so EndStockPunch logs only punches the stock code
        // accepted.
        punch.StockAccepted = __result;
        // A null VictimHealth means AfterNpcDamage never verified an HP drop during this punch.
        if (!__result || !installed || punch.Consumed || punch.VictimHealth == null)
            return;
        try
        {
            // The Lore session, rig and avatar are checked again because they can change while the
            // stock punch runs.
            if (!(TryLocalLore(punch.Source, punch.SourceCollider, out var rig,
                        out var avatar)
                && rig == punch.Rig && avatar == punch.Avatar))
            {
                punch.Stage =
                    "local Lore permission ended before NPC death could be queued";
                return;
            }
            var health = punch.VictimHealth;
            // HP must still equal exactly the value AfterNpcDamage recorded; any later change to
            // health rejects the kill.
            if (!MatchesNpcTarget(punch, health, punch.MuscleIndex)
                || health.cur_hp != punch.AfterHp)
            {
                punch.Stage =
                    "NPC identity or main HP changed before death could be queued";
                return;
            }
            // Fusion entity identity is compared by reference, so any change in session or NPC
            // ownership since punch start stops the kill.
            if (!TryGetPunchSession(punch.Puppet, out var currentFusionEntity)
                || !ReferenceEquals(currentFusionEntity, punch.FusionEntity))
            {
                punch.Stage =
                    "Fusion session or NPC ownership changed before the punch boost";
                return;
            }
            // Set before Kill so any health calls that Kill triggers are ignored by the hooks and
            // the kill cannot be tried twice.
            punch.Consumed = true;
            // Kill queues the exact same transition stock NPC death uses.
            punch.Puppet.Kill();
            // The kill counts only if the puppet reports Dead straight after Kill.
            if (punch.Puppet.state != PuppetMaster.State.Dead)
            {
                punch.Stage = "stock NPC death queue was not confirmed";
                return;
            }
            // The saved native bonus is cleared only without a network session.
            if (currentFusionEntity == null)
                ClearMatchingNativeBonus(punch);
            punch.NativeDefeatQueued = true;
            punch.Stage = $"native NPC death queued after stock main HP {punch.BeforeHp:0.####} to {punch.AfterHp:0.####}";
        }
        catch (Exception)
        {
            // After an error the context is marked consumed, so no later hook in this punch
            // retries.
            punch.Consumed = true;
            punch.Stage = "NPC death was not confirmed after a runtime error";
        }
    }

    /// <summary>
    /// When the owned profile's OnePendingNpcHit marker is active and the saved
    /// NativeDeferredPunchDamage record names this collider, body and puppet, the record's Cleanup
    /// UltEvent holder is invoked; any error is swallowed.
    /// </summary>
    private static void ClearMatchingNativeBonus(PunchContext punch)
    {
        try
        {
            var island = FindOwnedCleanupIsland(
                punch.Rig, punch.Avatar, punch.Rig.physicsRig);
            var bonus = island?.Find("OnePendingNpcHit");
            if (!bonus || !bonus.gameObject.activeSelf)
                return;
            var saved = island!.Find("NativeDeferredPunchDamage");
            if (saved
                && MatchesSavedContact(saved, "SavedCollider", punch.Target)
                && MatchesSavedContact(saved, "SavedBody", punch.Body)
                && MatchesSavedContact(saved, "SavedPuppet", punch.Puppet))
            {
                saved.Find("Cleanup")?.GetComponent<UltEventHolder>()?.Invoke();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The named token must have exactly one child whose name parses as a signed invariant-culture
    /// integer equal to the target's instance ID; for example a child named "-4182" matches an
    /// object whose GetInstanceID returns -4182.
    /// </summary>
    private static bool MatchesSavedContact(Transform bonus, string name, Object target)
    {
        var token = bonus.Find(name);
        return token
            && token.childCount == 1
            && int.TryParse(token.GetChild(0).name,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var id)
            && id == target.GetInstanceID();
    }

    /// <summary>
    /// Harmony finalizer that always restores the outer scope, even when the punch throws; only
    /// accepted punches without an exception are logged, success through the rate-limited Trace and
    /// failure through the deduplicated TracePunchGate.
    /// </summary>
    private static Exception? EndStockPunch(
        Exception? __exception,
        PunchScope __state)
    {
        var punch = activePunch;
        activePunch = __state.Npc;
        playerPunch = __state.Player;
        if (__exception == null && punch != null && punch.StockAccepted)
        {
            if (punch.NativeDefeatQueued)
                Trace(punch.Stage);
            else
            {
                TracePunchGate(punch.Stage);
            }
        }
        // Returning the exception unchanged lets Harmony rethrow it.
        return __exception;
    }

    private static void BeforeNpcDamage(
        SubBehaviourHealth __instance,
        int m,
        Attack attack,
        out DamageSnapshot? __state)
    {
        __state = null;
        var punch = activePunch;
        // Only the first matching health call in a punch is snapshotted, because VictimHealth is
        // set once a call is verified.
        if (punch == null || punch.Consumed || punch.VictimHealth != null || !installed)
            return;
        try
        {
            if (!MatchesNpcDamage(punch, __instance, m, attack))
                return;
            // Snapshot the native subtraction target before original mutates it.
            var before = __instance.cur_hp;
            // Snapshots only when current HP is finite and between float.Epsilon and 1 inclusive;
            // a value of 0 or above 1 leaves the default Stage in place.
            if (!FiniteIn(before, float.Epsilon, 1f))
                return;
            punch.Stage = "matched stock NPC health call";
            __state = new DamageSnapshot(punch, before);
        }
        catch (Exception)
        {
            punch.Stage = "stock NPC health identity could not be verified";
        }
    }

    private static void AfterNpcDamage(
        SubBehaviourHealth __instance,
        int m,
        Attack attack,
        DamageSnapshot? __state)
    {
        // The snapshot's punch must still be this thread's active punch and not yet consumed.
        if (__state is not { Punch: { } punch } snapshot
            || !ReferenceEquals(activePunch, punch)
            || punch.Consumed
            || !installed)
            return;
        try
        {
            if (!MatchesNpcDamage(punch, __instance, m, attack))
            {
                punch.Stage = "target no longer matched the stock NPC hit";
                return;
            }
            var after = __instance.cur_hp;
            if (!float.IsFinite(after))
            {
                punch.Stage =
                    "NPC main HP was nonfinite";
                return;
            }
            // HP at or below zero means the stock hit already caused the defeat, so no kill is
            // queued.
            if (after <= 0f)
            {
                punch.Stage = "stock punch already depleted NPC main HP";
                return;
            }
            // Zero means stock defeat state. Any increase is not damage.
            if (after > snapshot.Before)
            {
                punch.Stage = "stock punch HP change did not qualify";
                return;
            }
            punch.VictimHealth = __instance;
            punch.BeforeHp = snapshot.Before;
            punch.AfterHp = after;
            punch.Stage = "verified damage call in the stock punch";
        }
        catch (Exception)
        {
            // Marked consumed so ObserveStockPunch skips this punch.
            punch.Consumed = true;
            punch.Stage = "stock NPC HP change could not be verified";
        }
    }

    /// <summary>
    /// Unlike the public check, it needs RequiredMarker rather than PublicReleaseMarker, does not
    /// require the rig to be Player.RigManager, and fails whenever Fusion is unknown or has an
    /// active or unreadable server.
    /// </summary>
    internal static bool TryGetLocalLoreForCarry(
        RigManager? rig,
        out Avatar? avatar)
    {
        avatar = rig ? rig.avatar : null;
        if (!rig || !avatar || rig._avatarDirty || !rig.health
            || !rig.health.alive || rig.health.deathIsImminent
            || !IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)
            || !avatar!.transform.Find(RequiredMarker))
            return false;
        var physics = rig.physicsRig;
        return physics && HasExactLoreSession(rig, avatar!, physics)
            && NoFusionSession();
    }

    /// <summary>
    /// Exposes the public Lore check unchanged.
    /// </summary>
    internal static bool TryGetLocalLoreForCodeMod(
        RigManager? rig,
        out Avatar? avatar)
        => TryGetLocalPublicLore(rig, out avatar);

    /// <summary>
    /// Succeeds only for the local player's rig that is alive, not dying, not mid avatar swap,
    /// wearing a supported barcode with PublicReleaseMarker, and holding an exact level-five
    /// session.
    /// </summary>
    private static bool TryGetLocalPublicLore(
        RigManager? rig,
        out Avatar? avatar)
    {
        avatar = rig ? rig.avatar : null;
        if (!rig || rig != Player.RigManager || !avatar
            || rig._avatarDirty || !rig.health || !rig.health.alive
            || rig.health.deathIsImminent
            || !IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)
            || !avatar!.transform.Find(PublicReleaseMarker))
            return false;
        var physics = rig.physicsRig;
        return physics && HasExactLoreSession(rig, avatar!, physics);
    }

    /// <summary>
    /// Returns null below one million or for non-finite values; 1_234_567_000 gives "1,234.57 M",
    /// 3e12 gives "3 T", 1.5e15 gives "1.5 QUAD", and 2e18 falls through to "2E+18".
    /// </summary>
    internal static string? CompactStrength(float value)
    {
        // Culture-pinned, unit-boundary notation keeps the booth report locale-stable.
        if (!float.IsFinite(value) || value < 1_000_000f)
            return null;
        return value switch
        {
            < 1_000_000_000_000f => Scaled(1_000_000, "M"),
            < 1_000_000_000_000_000f => Scaled(1_000_000_000_000, "T"),
            < 1_000_000_000_000_000_000f => Scaled(1_000_000_000_000_000, "QUAD"),
            _ => value.ToString("0.##E+0", CultureInfo.InvariantCulture)
        };

        string Scaled(double units, string suffix) =>
            (value / units).ToString("#,0.##", CultureInfo.InvariantCulture) + " "
            + suffix;
    }

    /// <summary>
    /// rig is always set to the local player rig, even on failure; a failed Lore check logs a
    /// diagnosis, while the later hand checks fail silently.
    /// </summary>
    internal static bool TryLocalLore(
        HandSFX? source,
        Collider? sourceCollider,
        out RigManager rig,
        out Avatar? avatar)
    {
        rig = Player.RigManager;
        if (!TryGetLocalPublicLore(rig, out avatar) || !source)
        {
            TraceLocalLoreGate(source, rig, avatar);
            return false;
        }
        var physics = rig.physicsRig;
        var hand = source._physHand;
        // The physics hand must belong to the local physics rig and have a hand rigidbody.
        if (!physics || !hand || hand.physBody != physics
            || !hand.rbHand)
            return false;
        var actualHand = hand.hand;
        // Only an empty left or right hand of that rig counts; holding anything or being attached
        // to a receiver refuses the punch.
        if (!actualHand
            || (actualHand != physics.leftHand
                && actualHand != physics.rightHand)
            || actualHand.HasAttachedObject()
            || actualHand.AttachedReceiver)
            return false;
        // The colliding part must be the hand or finger collider on that hand's rigidbody.
        return sourceCollider
            && sourceCollider!.attachedRigidbody == hand.rbHand
            && (sourceCollider == hand.handCol
                || sourceCollider == hand.fingersCol);
    }

    internal static bool IsSupportedAvatar(string? barcode)
        => barcode == CalmAvatarBarcode
            || barcode == AngeredAvatarBarcode
            || barcode == FuryAvatarBarcode
            || barcode == GodOfWarAvatarBarcode
            || barcode == LoreAvatarBarcode;

    /// <summary>
    /// Needs the unique owned profile with SelectedLevel "5" and all seven state flags in their
    /// expected positions.
    /// </summary>
    private static bool HasExactLoreSession(
        RigManager rig,
        Avatar avatar,
        PhysicsRig physics)
    {
        var island = FindOwnedCleanupIsland(rig, avatar, physics);
        return island != null
            && Record(island, "SelectedLevel") == "5"
            && Flag(island, "OwnerValid", true)
            && Flag(island, "Ready", true)
            && Flag(island, "SessionActive", true)
            && Flag(island, "SessionValid", true)
            && Flag(island, "Busy", false)
            && Flag(island, "DeathPending", false)
            && Flag(island, "InternalHeightTransition", false);
    }

    /// <summary>
    /// Scans direct children of the controller rig for active CleanupIsland objects whose SelfRef
    /// and RetainedPhysicsRef match this avatar and physics rig; none or more than one match
    /// returns null, so ownership must be unique.
    /// </summary>
    internal static Transform? FindOwnedCleanupIsland(
        RigManager rig,
        Avatar avatar,
        PhysicsRig physics)
    {
        if (!rig.controllerRig)
            return null;
        var controller = rig.controllerRig.transform;
        Transform? owned = null;
        for (var i = 0; i < controller.childCount; i++)
        {
            var child = controller.GetChild(i);
            if (!child
                || child!.name != "CleanupIsland"
                || !child.gameObject.activeInHierarchy
                || !ReferenceMatches(child, "SelfRef",
                    avatar.GetInstanceID())
                || !ReferenceMatches(child, "RetainedPhysicsRef",
                    physics.GetInstanceID()))
                continue;
            if (owned != null)
                return null;
            owned = child;
        }
        return owned;
    }

    /// <summary>
    /// A variable is the name of the single child under Variables/name; a missing token or one with
    /// zero or several children returns null.
    /// </summary>
    internal static string? Record(Transform island, string name)
    {
        var token = island.Find("Variables/" + name);
        return token && token.childCount == 1
            ? token.GetChild(0).name
            : null;
    }

    /// <summary>
    /// Accepts either {"instanceID": n} or {"m_FileID": n, "m_PathID": 0}; for example
    /// {"m_FileID":42,"m_PathID":0} matches instance ID 42, and text that is not JSON returns
    /// false.
    /// </summary>
    internal static bool ParseReference(string value, int instanceId)
    {
        // Stock ScriptableVariable<Object> writes this exact two-field document.
        try
        {
            using var document = JsonDocument.Parse(value);
            var root = document.RootElement;
            return root.TryGetProperty("instanceID", out var json)
                ? json.TryGetInt32(out var current) && current == instanceId
                : root.TryGetProperty("m_FileID", out var fileId)
                    && fileId.TryGetInt32(out var currentFileId)
                    && currentFileId == instanceId
                    && root.TryGetProperty("m_PathID", out var pathId)
                    && pathId.TryGetInt32(out var currentPathId)
                    && currentPathId == 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A flag's value is the active state of State/name; a missing flag fails for both expected
    /// values.
    /// </summary>
    internal static bool Flag(Transform island, string name, bool expected)
    {
        var flag = island.Find("State/" + name);
        return flag && flag.gameObject.activeSelf == expected;
    }

    /// <summary>
    /// True when Fusion is known and either absent or reporting no server; an unknown version or an
    /// unreadable server status (null) gives false.
    /// </summary>
    internal static bool NoFusionSession()
        => TryGetKnownFusion(out var fusion)
            && (fusion == null || ReadFusionHasServer(fusion) == false);

    /// <summary>
    /// Lazy double-checked creation: Volatile.Read is the fast path and the lock makes sure only
    /// one cache instance is built.
    /// </summary>
    internal static bool TryGetKnownFusion(out Assembly? fusion)
    {
        var cache = Volatile.Read(ref fusionAssemblyCache);
        if (cache == null)
        {
            lock (fusionCacheGate)
            {
                cache = fusionAssemblyCache
                    ??= new KratosFusionAssemblyCache(KnownFusionVersion);
            }
        }
        return cache.TryGet(out fusion);
    }

    private static bool? ReadFusionHasServer(Assembly fusion)
        => KratosFusionServerStateReader.Read(fusion);

    private static bool TryGetPunchSession(PuppetMaster puppet, out object? entity)
        => TryGetPunchSession(puppet, out entity, out _);

    /// <summary>
    /// Fusion absent or no server gives true with a null entity; an unknown version or unreadable
    /// status gives false with a reason; an active server hands the owned-NPC lookup to
    /// KratosFusionNpcPunch, which sets entity and reason.
    /// </summary>
    private static bool TryGetPunchSession(
        PuppetMaster puppet,
        out object? entity,
        out string? reason)
    {
        entity = null;
        reason = "Fusion version is unsupported or multiple Fusion assemblies are loaded";
        if (!TryGetKnownFusion(out var fusion))
            return false;
        if (fusion == null)
            return true;
        var serverActive = ReadFusionHasServer(fusion);
        if (serverActive == false)
            return true;
        reason = "Fusion server status is unavailable";
        return serverActive == true
            && KratosFusionNpcPunch.TryGetOwnedNpc(fusion, puppet, out entity, out reason);
    }

    /// <summary>
    /// Diagnoses only a punch from the local physics hand on a marked supported avatar, testing in
    /// gate order so the first failing reason is logged.
    /// </summary>
    private static void TraceLocalLoreGate(
        HandSFX? source,
        RigManager? rig,
        Avatar? avatar)
    {
        if (!rig || !avatar || !source || !source._physHand
            || source._physHand!.physBody != rig.physicsRig
            || !avatar.transform.Find(PublicReleaseMarker)
            || !IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
            return;
        var isLore = rig.AvatarCrate?.Barcode?.ID == LoreAvatarBarcode;
        var physics = rig.physicsRig;
        var island = physics == null
            ? null
            : FindOwnedCleanupIsland(rig, avatar, physics);
        if (!island)
        {
            // Missing-profile and level messages are logged only for the Lore barcode.
            if (isLore) TracePunchGate(
                "Lore has no unique owned profile for this physics rig");
            return;
        }
        if (Record(island!, "SelectedLevel") != "5")
        {
            if (isLore) TracePunchGate(
                "Lore profile has not selected level five");
            return;
        }
        if (rig._avatarDirty)
        {
            TracePunchGate("Lore avatar swap is still pending");
            return;
        }
        if (!rig.health || !rig.health.alive
            || rig.health.deathIsImminent)
        {
            TracePunchGate("Lore player is not alive and ready");
            return;
        }
        foreach (var (name, expected) in requiredLoreFlags)
            if (!Flag(island!, name, expected))
            {
                TracePunchGate(
                    "Lore profile flag is not ready: " + name);
                return;
            }
    }

    internal static void TracePunchGate(string reason)
    {
        try
        {
            // At most 16 distinct reasons are ever logged; duplicates and logging errors are
            // ignored.
            if (reportedPunchGates.Count >= 16
                || !reportedPunchGates.Add(reason))
                return;
            punchLog?.Invoke("Lore punch unavailable: " + reason);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any puppet under a RigManager is rejected, so player rigs never count as NPCs.
    /// </summary>
    private static bool LivingNpc(PuppetMaster? puppet)
    {
        if (!puppet || !puppet.gameObject.activeInHierarchy || !puppet.isAlive
            || puppet.isDead || puppet.isKilling || puppet.hasBeenDespawned
            || puppet.GetComponentInParent<RigManager>())
            return false;
        return puppet.state == PuppetMaster.State.Alive;
    }

    /// <summary>
    /// Matches only a blunt attack on the captured collider with finite positive damage, plus the
    /// full target check.
    /// </summary>
    private static bool MatchesNpcDamage(
        PunchContext punch,
        SubBehaviourHealth health,
        int muscle,
        Attack attack)
        => attack != null
            && attack.collider == punch.Target
            && attack.attackType == AttackType.Blunt
            && float.IsFinite(attack.damage) && attack.damage > 0f
            && MatchesNpcTarget(punch, health, muscle);

    /// <summary>
    /// Re-verifies every identity captured at punch start and checks that the muscle index is
    /// within the health's muscle array.
    /// </summary>
    private static bool MatchesNpcTarget(
        PunchContext punch,
        SubBehaviourHealth health,
        int muscle)
    {
        // cur_hp is unclamped native persistent state, so stock multipliers cannot be recomputed.
        if (!punch.Target || !punch.Body
            || punch.Target!.attachedRigidbody != punch.Body
            || !punch.Broadcaster || punch.Broadcaster!.puppetMaster != punch.Puppet
            || punch.Broadcaster.muscleIndex != punch.MuscleIndex
            || !LivingNpc(punch.Puppet)
            || muscle != punch.MuscleIndex || health == null
            || health.Pointer == IntPtr.Zero || health.muscles == null
            || muscle >= health.muscles!.Length || !(health.maxHitPoints > 0f)
            || !FiniteIn(health.bluntMult, 0f, float.MaxValue))
            return false;
        var behaviour = health.behaviour;
        var nav = behaviour?.TryCast<BehaviourBaseNav>();
        // The behaviour must cast to BehaviourBaseNav and its health must be the same native
        // object, compared by pointer.
        if (nav == null || !nav || !nav!.gameObject.activeInHierarchy
            || nav!.puppetMaster != punch.Puppet
            || nav!.health == null
            || nav!.health!.Pointer != health.Pointer
            || nav!.GetComponentInParent<RigManager>())
            return false;
        return !IsExplicitlyInvulnerable(nav)
            && !IsExplicitlyInvulnerable(punch.Puppet!)
            && !IsExplicitlyInvulnerable(punch.Target!);
    }

    private static bool IsExplicitlyInvulnerable(Component component)
    {
        // Only an Enemy_Health on or above the component with invulnerable set blocks the punch.
        var enemy = component.GetComponentInParent<Enemy_Health>();
        return enemy && enemy!.invulnerable;
    }

    /// <summary>
    /// Both bounds are inclusive; NaN and infinities fail.
    /// </summary>
    private static bool FiniteIn(float value, float minimum, float maximum)
        => float.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// Writes at most 3 success lines per install, at least half a second apart, since Frequency/2
    /// ticks is half a second.
    /// </summary>
    private static void Trace(string stage)
    {
        try
        {
            if (successfulNpcTraces >= 3)
                return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (now < nextTrace)
                return;
            nextTrace = now + System.Diagnostics.Stopwatch.Frequency / 2;
            ++successfulNpcTraces;
            punchLog?.Invoke("Lore punch: " + stage);
        }
        catch (Exception)
        {
        }
    }

    private readonly record struct ReferenceCheck(
        string Value,
        int InstanceId,
        bool Matches);
}
