/*
 * Turns a stock bare-hand punch into a kill: when the punch lowers a living NPC's main HP without
 * emptying it, the NPC is killed outright. Harmony wraps HandSFX.PunchAttack with a prefix,
 * postfix and finalizer, and SubBehaviourHealth.TakeDamage with a prefix and postfix. The punch
 * prefix stores a thread-static PunchContext, the health hooks that run inside the stock call
 * verify and record the HP drop, and the punch postfix re-checks everything before calling
 * PuppetMaster.Kill. Eligibility needs the local rig in a supported avatar with a marker child,
 * plus exactly one owned "CleanupIsland" whose children report level five and ready flags. The
 * finalizer restores the context saved by the prefix, and all logging is deduplicated or budgeted.
 */
using HarmonyLib;
using Il2CppUltEvents;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using BoneLib;
using MelonLoader;
using UnityEngine;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Globalization;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

public sealed partial class KratosPunchMod : MelonMod
{
    /// <summary>
    /// IsSupportedAvatar accepts exactly the five barcodes built on this prefix; only
    /// LoreAvatarBarcode changes which gate reasons TraceLocalLoreGate reports.
    /// </summary>
    private const string KratosBarcodePrefix = "NORLETEC.KratosPowerPlaytest.Avatar.";
    internal const string CalmAvatarBarcode = KratosBarcodePrefix + "KratosPowerPlaytest";
    internal const string AngeredAvatarBarcode = KratosBarcodePrefix + "Kratos2Angered";
    internal const string FuryAvatarBarcode = KratosBarcodePrefix + "Kratos3SpartanFury";
    internal const string GodOfWarAvatarBarcode = KratosBarcodePrefix + "Kratos4GodOfWar";
    internal const string LoreAvatarBarcode = KratosBarcodePrefix + "Kratos5LoreAccurate";
    /// <summary>
    /// Handed to KratosFusionAssemblyCache when the cache is first built; TryGetKnownFusion fails
    /// whenever that cache's TryGet fails.
    /// </summary>
    private static readonly Version KnownFusionVersion = new(1, 14, 2, 0);
    /// <summary>
    /// Guards lazy creation of the assembly cache, and its disposal together with the clearing of
    /// KratosFusionServerStateReader on uninstall.
    /// </summary>
    private static readonly object fusionCacheGate = new();
    private static KratosFusionAssemblyCache? fusionAssemblyCache;
    /// <summary>
    /// Carry checks require this child under the avatar, while the punch and code-mod paths require
    /// PublicReleaseMarker instead.
    /// </summary>
    private const string RequiredMarker = "KratosPrivateOneHitCompanion";
    private const string PublicReleaseMarker = "KratosNativeRelease";
    /// <summary>
    /// Each distinct gate reason is logged once, up to 16 reasons in all; UninstallPunchHooks
    /// clears the set so a reinstall logs them again.
    /// </summary>
    private static readonly HashSet<string> reportedPunchGates = new(StringComparer.Ordinal);
    /// <summary>
    /// TraceLocalLoreGate walks these pairs to name the first failing flag, and they repeat the
    /// flags HasExactLoreSession checks; if one list changes without the other, the trace no longer
    /// explains the real gate.
    /// </summary>
    private static readonly (string Name, bool Expected)[] requiredLoreFlags =
    [
        ("OwnerValid", true), ("Ready", true), ("SessionActive", true),
        ("SessionValid", true), ("Busy", false), ("DeathPending", false),
        ("InternalHeightTransition", false)
    ];
    /// <summary>
    /// Null after uninstall, so Trace and TracePunchGate then do nothing.
    /// </summary>
    private static Action<string>? punchLog;
    /// <summary>
    /// Stopwatch timestamp before which Trace stays silent.
    /// </summary>
    private static long nextTrace;
    /// <summary>
    /// Counts logged success traces; Trace stops at three.
    /// </summary>
    private static int successfulNpcTraces;
    /// <summary>
    /// Set only after both patches succeed, and cleared first on uninstall; every hook returns
    /// early while it is false.
    /// </summary>
    private static bool installed;
    private static ReferenceCheck selfReference;
    private static ReferenceCheck physicsReference;
    /// <summary>
    /// The NPC punch in progress on this thread: BeginStockPunch sets it, the health hooks and
    /// ObserveStockPunch read it, and EndStockPunch restores the previous value.
    /// </summary>
    [ThreadStatic] private static PunchContext? activePunch;
    /// <summary>
    /// A punch on a player rig, recorded only when KratosFusionPlayerPunch.IsInstalled is true and
    /// the local Lore checks pass.
    /// </summary>
    [ThreadStatic] private static PlayerPunch? playerPunch;
    internal static PlayerPunch? CurrentPlayerPunch => playerPunch;

    /// <summary>
    /// Punch hooks go in first; InstallPunchHooks catches its own failures, so the companion
    /// features still install if the punch hooks cannot.
    /// </summary>
    public override void OnInitializeMelon()
    {
        InstallPunchHooks(HarmonyInstance, LoggerInstance.Msg, LoggerInstance.Error);
        KratosBoothStatsMirror.Install(message => LoggerInstance.Msg(message));
        KratosJumpGrunts.Install(message => LoggerInstance.Msg(message));
        KratosLoreLift.Install(message => LoggerInstance.Msg(message));
        KratosQuestPerformance.Install(message => LoggerInstance.Msg(message));
        KratosGrabGuard.Install(message => LoggerInstance.Msg(message));
        KratosHeightMenuHandoff.Install(message => LoggerInstance.Msg(message));
        KratosHeightRequest.Install(message => LoggerInstance.Msg(message));
        KratosHeightMenuPreview.Install(message => LoggerInstance.Msg(message));
        KratosLegSupport.Install(message => LoggerInstance.Msg(message));
        KratosCompanionStrength.Install(message => LoggerInstance.Msg(message));
        KratosLoreDamageProtection.Install(message => LoggerInstance.Msg(message));
        KratosBoothCompactStrength.Install(message => LoggerInstance.Msg(message));
        KratosWristCompactStrength.Install(message => LoggerInstance.Msg(message));
        KratosNpcKnockback.Install(message => LoggerInstance.Msg(message));
        OlympusTrainingDummy.Install(message => LoggerInstance.Msg(message));
        OlympusWeatherPointer.Install(message => LoggerInstance.Msg(message));
        OlympusWeatherSync.Install(message => LoggerInstance.Msg(message));
        OlympusAvatarBrowser.Install(message => LoggerInstance.Msg(message));
        OlympusBodyMallStation.Install(message => LoggerInstance.Msg(message));
        KratosFusionPvpConsent.Install(message => LoggerInstance.Msg(message));
    }

    /// <summary>
    /// Runs after every mod has initialized; these four install only on Android.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        if (Application.platform != RuntimePlatform.Android) return;
        KratosFusionPlayerPunch.Install(message => LoggerInstance.Msg(message));
        KratosChaosBladeDamage.Install(message => LoggerInstance.Msg(message));
        KratosFusionPlayerKnockback.Install(message => LoggerInstance.Msg(message));
        KratosUphillProbe.Install(message => LoggerInstance.Msg(message));
    }

    /// <summary>
    /// Resolves the exact stock overloads, checks their return types, then patches the health call
    /// before the punch call. Any failure unpatches through UninstallPunchHooks, and UnpatchSelf
    /// removes every patch owned by this Harmony instance, not only these two.
    /// </summary>
    internal static void InstallPunchHooks(
        HarmonyLib.Harmony owner,
        Action<string> log,
        Action<string> logError)
    {
        punchLog = log;
        try
        {
            // Exact parameter lists make a changed signature fail here instead of binding to a
            // different overload.
            var stock = AccessTools.DeclaredMethod(typeof(HandSFX), nameof(HandSFX.PunchAttack),
                [typeof(CollisionCollector.RelevantCollision), typeof(float), typeof(float)]);
            var take = AccessTools.DeclaredMethod(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage),
                [typeof(int), typeof(Attack)]);
            // ObserveStockPunch binds __result as bool, and the health hooks expect TakeDamage's
            // float result; any other shape disables the feature.
            if (stock?.ReturnType != typeof(bool) || take?.ReturnType != typeof(float))
                throw new MissingMethodException("Verified stock punch or NPC health API unavailable.");
            // Health hooks go in first, so the punch hooks never run without the health hooks that
            // feed them VictimHealth.
            owner.Patch(take, prefix: Patch(nameof(BeforeNpcDamage)), postfix: Patch(nameof(AfterNpcDamage)));
            owner.Patch(stock,
                prefix: Patch(nameof(BeginStockPunch)), postfix: Patch(nameof(ObserveStockPunch)),
                finalizer: Patch(nameof(EndStockPunch)));
            installed = true;
            log("Lore Accurate stock punch and NPC health hooks installed.");
        }
        catch (Exception error)
        {
            UninstallPunchHooks(owner);
            logError("Lore Accurate punch boost disabled: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Runs once per frame; the features are independent, so their order carries no data between
    /// them.
    /// </summary>
    public override void OnUpdate()
    {
        KratosJumpGrunts.Update();
        KratosQuestPerformance.Update();
        KratosGrabGuard.Update();
        KratosHeightMenuHandoff.Update();
        KratosHeightRequest.Update();
        KratosHeightMenuPreview.Update();
        KratosCompanionStrength.Update();
        KratosNpcKnockback.Update();
        KratosFusionPlayerKnockback.Update();
        OlympusTrainingDummy.Update();
        OlympusWeatherPointer.Update();
        OlympusWeatherSync.Update();
        OlympusAvatarBrowser.Update();
        OlympusBodyMallStation.Update();
        KratosFusionPvpConsent.Tick();
    }

    /// <summary>
    /// The lift runs on the physics step rather than per frame.
    /// </summary>
    public override void OnFixedUpdate()
    {
        KratosLoreLift.FixedUpdate();
    }

    /// <summary>
    /// Companion features are removed before the punch hooks, because UninstallPunchHooks ends with
    /// UnpatchSelf.
    /// </summary>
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
        OlympusWeatherSync.Uninstall();
        OlympusWeatherPointer.Uninstall();
        OlympusTrainingDummy.Uninstall();
        KratosChaosBladeDamage.Uninstall();
        KratosFusionPlayerKnockback.Uninstall();
        KratosNpcKnockback.Uninstall();
        KratosUphillProbe.Uninstall();
        KratosFusionPlayerPunch.Uninstall();
        KratosWristCompactStrength.Uninstall();
        KratosBoothCompactStrength.Uninstall();
        KratosLoreDamageProtection.Uninstall();
        KratosLegSupport.Uninstall();
        KratosCompanionStrength.Uninstall();
        OlympusAvatarBrowser.Uninstall();
        OlympusBodyMallStation.Uninstall();
        KratosFusionPvpConsent.Uninstall();
        UninstallPunchHooks(HarmonyInstance);
    }

    /// <summary>
    /// Resets all static state, so a reinstall starts with empty log budgets and no stale punch.
    /// installed is cleared first so any hook still running returns early.
    /// </summary>
    internal static void UninstallPunchHooks(HarmonyLib.Harmony owner)
    {
        installed = false;
        activePunch = null;
        playerPunch = null;
        reportedPunchGates.Clear();
        successfulNpcTraces = 0;
        punchLog = null;
        nextTrace = 0;
        lock (fusionCacheGate)
        {
            fusionAssemblyCache?.Dispose();
            fusionAssemblyCache = null;
            KratosFusionServerStateReader.Clear();
        }
        owner.UnpatchSelf();
    }

    /// <summary>
    /// Harmony resolves the name to a static method declared on this class.
    /// </summary>
    private static HarmonyMethod Patch(string name) { return new(typeof(KratosPunchMod), name); }

    /// <summary>
    /// Saves the previous thread-static contexts into __state before clearing them, so the
    /// finalizer can restore them even if the stock call throws. activePunch stays null unless
    /// every check passes.
    /// </summary>
    private static void BeginStockPunch(HandSFX __instance,
        CollisionCollector.RelevantCollision c, out PunchScope __state)
    {
        __state = new(activePunch, playerPunch); playerPunch = null; activePunch = null;
        if (!installed) return;
        try
        {
            if (c == null) return;
            var source = c.colliderSelf; var target = c.collider; var body = c.rigidbody;
            // The reported collider must belong to the reported body, so the saved target and body
            // always describe the same limb.
            if (!target || !body || target.attachedRigidbody != body) return;
            // A hit on any player rig never takes the NPC path; it can only record a PlayerPunch.
            if (target.GetComponentInParent<RigManager>() || body.GetComponentInParent<RigManager>())
            {
                if (KratosFusionPlayerPunch.IsInstalled
                    && TryLocalLore(__instance, source, out var indirectRig, out var indirectAvatar))
                    playerPunch = new(__instance, source, target, indirectRig, indirectAvatar);
                return;
            }
            // NPC limbs are recognised by a MuscleCollisionBroadcaster with a non-negative muscle
            // index.
            var broadcaster = body.GetComponent<MuscleCollisionBroadcaster>();
            if (!broadcaster || broadcaster.muscleIndex < 0) return;
            var puppet = broadcaster.puppetMaster;
            if (!LivingNpc(puppet) || !TryLocalLore(__instance, source, out var rig, out var avatar)) return;
            object? fusionEntity;
            // Offline, the entity is null; in an online session, only an NPC owned by this player
            // yields an entity, and any other case logs its reason.
            if (!TryGetPunchSession(puppet, out fusionEntity, out var reason)) { TracePunchGate(reason); return; }
            activePunch = new(__instance, source, rig, avatar, target, body,
                broadcaster, puppet, fusionEntity);
        }
        catch (Exception error)
        {
            activePunch = null;
            TracePunchGate("punch setup failed: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Runs after PunchAttack returns. It acts only when AfterNpcDamage recorded VictimHealth
    /// during this call and the stock punch returned true.
    /// </summary>
    private static void ObserveStockPunch(bool __result)
    {
        var punch = activePunch;
        if (punch is null) return;
        punch.StockAccepted = __result;
        if (!__result || !installed || punch.Consumed || punch.VictimHealth is not { } victim) return;
        try
        {
            // The same rig and avatar must still pass the local Lore checks, because the stock
            // call may have changed the player's state.
            if (!TryLocalLore(punch.Source, punch.SourceCollider, out var rig, out var avatar)
                || rig != punch.Rig || avatar != punch.Avatar)
            {
                punch.Stage = "local Lore permission ended before NPC death could be queued"; return;
            }
            // HP must still equal the value recorded right after the damage call; any other change
            // in between cancels the kill.
            if (!MatchesNpcTarget(punch, victim, punch.MuscleIndex)
                || victim.cur_hp != punch.AfterHp)
            {
                punch.Stage = "NPC identity or main HP changed before death could be queued"; return;
            }
            object? fusionEntity;
            // Ownership must resolve to the very same entity object captured at the start of the
            // punch.
            if (!TryGetPunchSession(punch.Puppet, out fusionEntity) || fusionEntity != punch.FusionEntity)
            {
                punch.Stage = "Fusion session or NPC ownership changed before the punch boost"; return;
            }
            // Marked consumed before Kill, so a damage call raised inside Kill is ignored by the
            // health hooks and a second kill cannot run.
            punch.Consumed = true;
            punch.Puppet.Kill();
            // Kill is counted only when the puppet's state becomes Dead.
            if (punch.Puppet.state != PuppetMaster.State.Dead)
            {
                punch.Stage = "stock NPC death queue was not confirmed"; return;
            }
            // The native pending-hit cleanup runs only offline, when no session entity is
            // involved.
            if (fusionEntity is null) ClearMatchingNativeBonus(punch);
            punch.NativeDefeatQueued = true;
            punch.Stage = $"native NPC death queued after stock main HP {punch.BeforeHp:0.####} to {punch.AfterHp:0.####}";
        }
        catch (Exception)
        {
            // After an error the punch is spent, so nothing later retries the kill.
            punch.Consumed = true;
            punch.Stage = "NPC death was not confirmed after a runtime error";
        }
    }

    /// <summary>
    /// If the owned island's "OnePendingNpcHit" is active and "NativeDeferredPunchDamage" saved
    /// this same collider, body and puppet, its Cleanup UltEvent is invoked. Errors are swallowed
    /// so a queued kill still stands.
    /// </summary>
    private static void ClearMatchingNativeBonus(PunchContext punch)
    {
        try
        {
            var island = FindOwnedCleanupIsland(punch.Rig, punch.Avatar, punch.Rig.physicsRig);
            var bonus = island?.Find("OnePendingNpcHit");
            if (!bonus || !bonus.gameObject.activeSelf) return;
            var native = island!.Find("NativeDeferredPunchDamage");
            if (native && MatchesSavedContact(native, "SavedCollider", punch.Target)
                && MatchesSavedContact(native, "SavedBody", punch.Body)
                && MatchesSavedContact(native, "SavedPuppet", punch.Puppet))
                native.Find("Cleanup")?.GetComponent<UltEventHolder>()?.Invoke();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The saved instance ID is the name of the only child; a leading sign is allowed, so a child
    /// named "-1234" matches an object whose GetInstanceID returns -1234.
    /// </summary>
    private static bool MatchesSavedContact(Transform saved, string name, Object target)
    {
        var child = saved.Find(name);
        return child && child.childCount == 1
            && int.TryParse(child.GetChild(0).name, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var id) && id == target.GetInstanceID();
    }

    /// <summary>
    /// Finalizer that runs on success and on exception, and always restores the contexts saved by
    /// the prefix. It logs only when the stock punch accepted and nothing threw: success goes
    /// through the budgeted Trace, failures through the deduplicated gate log.
    /// </summary>
    private static Exception? EndStockPunch(Exception? __exception, PunchScope __state)
    {
        var punch = activePunch;
        activePunch = __state.Npc;
        playerPunch = __state.Player;
        if (__exception is null && punch is { StockAccepted: true })
        {
            if (punch.NativeDefeatQueued) Trace(punch.Stage);
            else TracePunchGate(punch.Stage);
        }
        // Returning the exception unchanged lets it propagate as if unpatched.
        return __exception;
    }

    /// <summary>
    /// Only the first matching health call of a punch is snapshotted, because VictimHealth stays
    /// null until AfterNpcDamage records one.
    /// </summary>
    private static void BeforeNpcDamage(SubBehaviourHealth __instance, int m,
        Attack attack, out DamageSnapshot? __state)
    {
        __state = null;
        var punch = activePunch;
        if (punch is null || punch.Consumed || punch.VictimHealth is not null || !installed) return;
        try
        {
            if (!MatchesNpcDamage(punch, __instance, m, attack)) return;
            var before = __instance.cur_hp;
            // Main HP must lie within [float.Epsilon, 1]; zero, negative, NaN or values above 1
            // skip the boost.
            if (!FiniteIn(before, float.Epsilon, 1f)) return;
            punch.Stage = "matched stock NPC health call";
            __state = new(punch, before);
        }
        catch (Exception)
        {
            punch.Stage = "stock NPC health identity could not be verified";
        }
    }

    /// <summary>
    /// Requires that the same punch is still active; the reference check means a context swapped in
    /// by a nested punch is never written through this snapshot.
    /// </summary>
    private static void AfterNpcDamage(SubBehaviourHealth __instance, int m,
        Attack attack, DamageSnapshot? __state)
    {
        if (__state is not { } state || !ReferenceEquals(activePunch, state.Punch)
            || state.Punch.Consumed || !installed) return;
        var punch = state.Punch;
        try
        {
            if (!MatchesNpcDamage(punch, __instance, m, attack))
            { punch.Stage = "target no longer matched the stock NPC hit"; return; }
            var health = __instance.cur_hp;
            if (!float.IsFinite(health)) { punch.Stage = "NPC main HP was nonfinite"; return; }
            // HP at zero means the stock punch already killed the NPC, so no boost is needed.
            if (health <= 0f)
            { punch.Stage = "stock punch already depleted NPC main HP"; return; }
            // Equal HP still qualifies. For example, 0.8 to 0.5 or 0.8 to 0.8 is recorded, while
            // 0.8 to 0.9 is rejected.
            if (health > state.Before)
            { punch.Stage = "stock punch HP change did not qualify"; return; }
            punch.VictimHealth = __instance; punch.BeforeHp = state.Before; punch.AfterHp = health;
            punch.Stage = "verified damage call in the stock punch";
        }
        catch (Exception)
        {
            punch.Consumed = true;
            punch.Stage = "stock NPC HP change could not be verified";
        }
    }

    /// <summary>
    /// Unlike the public check, this one needs RequiredMarker, does not require the rig to be
    /// BoneLib's local rig, and fails whenever an online session is active or its state cannot be
    /// read.
    /// </summary>
    internal static bool TryGetLocalLoreForCarry(RigManager rig, out Avatar avatar)
    {
        avatar = rig ? rig.avatar : null!;
        if (!rig || !avatar || rig._avatarDirty || !rig.health || !rig.health.alive
            || rig.health.deathIsImminent
            || !IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)
            || !avatar.transform.Find(RequiredMarker)) return false;
        var physics = rig.physicsRig;
        return physics && HasExactLoreSession(rig, avatar, physics) && NoFusionSession();
    }

    internal static bool TryGetLocalLoreForCodeMod(RigManager rig, out Avatar avatar)
    {
        return TryGetLocalPublicLore(rig, out avatar);
    }

    /// <summary>
    /// The rig must be BoneLib's local player rig, alive and not dying, with no avatar swap pending
    /// and the release marker under the avatar.
    /// </summary>
    private static bool TryGetLocalPublicLore(RigManager rig, out Avatar avatar)
    {
        avatar = rig ? rig.avatar : null!;
        if (!rig || rig != BoneLib.Player.RigManager || !avatar || rig._avatarDirty
            || !rig.health || !rig.health.alive || rig.health.deathIsImminent
            || !IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)
            || !avatar.transform.Find(PublicReleaseMarker)) return false;
        var physics = rig.physicsRig;
        return physics && HasExactLoreSession(rig, avatar, physics);
    }

    /// <summary>
    /// Returns null for nonfinite values or values below one million. For example, 2,500,000 gives
    /// "2.5 M", 3e12 gives "3 T", 1e15 gives "1 QUAD", and 1.5e18 falls through to "1.5E+18".
    /// </summary>
    internal static string? CompactStrength(float value)
    {
        if (!float.IsFinite(value) || value < 1_000_000f) return null;
        string Format(double units, string suffix)
        { return (value / units).ToString("#,0.##", CultureInfo.InvariantCulture)
            + " " + suffix; }
        return value < 1_000_000_000_000f ? Format(1_000_000, "M")
            : value < 1_000_000_000_000_000f ? Format(1_000_000_000_000, "T")
            : value < 1_000_000_000_000_000_000f ? Format(1_000_000_000_000_000, "QUAD")
            : value.ToString("0.##E+0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The punching hand must be the left or right hand of the local physics rig and hold nothing,
    /// with no object or receiver attached. The collider must be that hand's hand or fingers
    /// collider on rbHand. Only a failed public Lore check is traced.
    /// </summary>
    internal static bool TryLocalLore(
        HandSFX source, Collider sourceCollider,
        out RigManager rig, out Avatar avatar)
    {
        rig = BoneLib.Player.RigManager;
        if (!TryGetLocalPublicLore(rig, out avatar) || !source) { TraceLocalLoreGate(source, rig, avatar); return false; }
        var physics = rig.physicsRig;
        var physHand = source._physHand;
        if (!physics || !physHand || physHand.physBody != physics || !physHand.rbHand) return false;
        var hand = physHand.hand;
        if (!hand || (hand != physics.leftHand && hand != physics.rightHand)
            || hand.HasAttachedObject() || hand.AttachedReceiver)
            return false;
        return sourceCollider && sourceCollider.attachedRigidbody == physHand.rbHand
            && (sourceCollider == physHand.handCol || sourceCollider == physHand.fingersCol);
    }

    /// <summary>
    /// Exact ordinal equality against the five barcodes; null and any other string give false.
    /// </summary>
    internal static bool IsSupportedAvatar(string? barcode)
    {
        return barcode == CalmAvatarBarcode || barcode == AngeredAvatarBarcode
            || barcode == FuryAvatarBarcode || barcode == GodOfWarAvatarBarcode
            || barcode == LoreAvatarBarcode;
    }

    /// <summary>
    /// SelectedLevel must be exactly the string "5", and every flag must match its expected active
    /// state.
    /// </summary>
    private static bool HasExactLoreSession(
        RigManager rig, Avatar avatar, PhysicsRig physics)
    {
        var island = FindOwnedCleanupIsland(rig, avatar, physics);
        return island != null
            && Record(island, "SelectedLevel") == "5"
            && Flag(island, "OwnerValid", true) && Flag(island, "Ready", true)
            && Flag(island, "SessionActive", true) && Flag(island, "SessionValid", true)
            && Flag(island, "Busy", false) && Flag(island, "DeathPending", false)
            && Flag(island, "InternalHeightTransition", false);
    }

    /// <summary>
    /// Scans only the direct children of the controller rig. It returns null when no child matches,
    /// or when two or more do, so a duplicate profile disables everything that depends on it.
    /// </summary>
    internal static Transform? FindOwnedCleanupIsland(
        RigManager rig, Avatar avatar, PhysicsRig physics)
    {
        if (!rig.controllerRig) return null;
        var container = rig.controllerRig.transform;
        Transform? owned = null;
        for (var index = 0; index < container.childCount; index++)
        {
            var child = container.GetChild(index);
            if (!child || child.name != "CleanupIsland" || !child.gameObject.activeInHierarchy
                || !ReferenceMatches(child, "SelfRef", avatar.GetInstanceID())
                || !ReferenceMatches(child, "RetainedPhysicsRef",
                    physics.GetInstanceID())) continue;
            if (owned != null) return null;
            owned = child;
        }
        return owned;
    }

    /// <summary>
    /// Checks the island's SelfRef or RetainedPhysicsRef record against the instance id. The last
    /// record, id and result are kept per reference, so an unchanged record is not parsed again.
    /// </summary>
    private static bool ReferenceMatches(Transform island, string name, int instanceId)
    {
        var value = Record(island, name);
        ref var last = ref name == "SelfRef" ? ref selfReference : ref physicsReference;
        if (last.Value != value || last.InstanceId != instanceId)
            last = new(value, instanceId, value != null && ParseReference(value, instanceId));
        return last.Matches;
    }

    /// <summary>
    /// The value is the name of the single child under Variables/name; a missing entry, or zero or
    /// several children, yields null.
    /// </summary>
    internal static string? Record(Transform island, string name)
    {
        var child = island.Find("Variables/" + name);
        return child && child.childCount == 1 ? child.GetChild(0).name : null;
    }

    /// <summary>
    /// Accepts {"instanceID": n}, or {"m_FileID": n, "m_PathID": 0}; for example, {"m_FileID": 42,
    /// "m_PathID": 0} matches instance 42. Malformed JSON returns false.
    /// </summary>
    internal static bool ParseReference(string value, int instanceId)
    {
        try
        {
            using var document = JsonDocument.Parse(value);
            var root = document.RootElement;
            if (root.TryGetProperty("instanceID", out var modern))
                return modern.TryGetInt32(out var id) && id == instanceId;
            return root.TryGetProperty("m_FileID", out var file)
                && file.TryGetInt32(out var actual) && actual == instanceId
                && root.TryGetProperty("m_PathID", out var path)
                && path.TryGetInt32(out var pathValue) && pathValue == 0;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// A flag is the activeSelf state of its State/name child; a missing child gives false,
    /// whatever value is expected.
    /// </summary>
    internal static bool Flag(Transform island, string name, bool expected)
    {
        var child = island.Find("State/" + name);
        return child && child.gameObject.activeSelf == expected;
    }

    /// <summary>
    /// True when the assembly check passes with no assembly, or when the loaded assembly reports no
    /// server. An unreadable status counts as a session.
    /// </summary>
    internal static bool NoFusionSession()
    {
        if (!TryGetKnownFusion(out var fusion)) return false;
        if (fusion is not null)
        {
            var state = ReadFusionHasServer(fusion);
            return state.HasValue && !state.Value;
        }
        return true;
    }

    /// <summary>
    /// Double-checked lazy creation: Volatile.Read skips the lock once the cache exists, and the
    /// lock makes sure only one cache is ever built.
    /// </summary>
    internal static bool TryGetKnownFusion(out Assembly? fusion)
    {
        var cache = Volatile.Read(ref fusionAssemblyCache);
        if (cache is null)
        {
            lock (fusionCacheGate)
            {
                cache = fusionAssemblyCache ?? (fusionAssemblyCache =
                    new KratosFusionAssemblyCache(KnownFusionVersion));
            }
        }
        return cache.TryGet(out fusion);
    }

    private static bool? ReadFusionHasServer(Assembly fusion)
    {
        return KratosFusionServerStateReader.Read(fusion);
    }

    private static bool TryGetPunchSession(PuppetMaster puppet, out object? entity)
        => TryGetPunchSession(puppet, out entity, out _);

    /// <summary>
    /// Succeeds with a null entity offline or when no server is running. With a server, it succeeds
    /// only if KratosFusionNpcPunch yields an owned entity. The reason is overwritten step by step,
    /// so it names the last check reached; a null status fails with the "unavailable" reason.
    /// </summary>
    private static bool TryGetPunchSession(
        PuppetMaster puppet, out object? entity, out string reason)
    {
        entity = null;
        reason = "Fusion version is unsupported or multiple Fusion assemblies are loaded";
        if (!TryGetKnownFusion(out var fusion)) return false;
        if (fusion is null) return true;
        var state = ReadFusionHasServer(fusion);
        if (state.HasValue && !state.Value) return true;
        reason = "Fusion server status is unavailable";
        return state == true
            && KratosFusionNpcPunch.TryGetOwnedNpc(fusion, puppet, out entity, out reason);
    }

    /// <summary>
    /// Returns silently unless the punch plausibly comes from this rig in a supported avatar that
    /// carries the marker. The profile and level messages are limited to the Lore barcode; the
    /// later checks report for every supported avatar.
    /// </summary>
    private static void TraceLocalLoreGate(HandSFX source, RigManager rig, Avatar avatar)
    {
        if (!rig || !avatar || !source || !source._physHand
            || source._physHand.physBody != rig.physicsRig
            || !avatar.transform.Find(PublicReleaseMarker)
            || !IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) return;
        var isLore = rig.AvatarCrate?.Barcode?.ID == LoreAvatarBarcode;
        var physics = rig.physicsRig;
        var island = physics
            ? FindOwnedCleanupIsland(rig, avatar, physics)
            : null;
        if (!island)
        {
            if (isLore)
                TracePunchGate("Lore has no unique owned profile for this physics rig");
            return;
        }
        if (Record(island, "SelectedLevel") != "5")
        {
            if (isLore)
                TracePunchGate("Lore profile has not selected level five");
            return;
        }
        if (rig._avatarDirty)
        {
            TracePunchGate("Lore avatar swap is still pending");
            return;
        }
        if (!rig.health || !rig.health.alive || rig.health.deathIsImminent)
        {
            TracePunchGate("Lore player is not alive and ready");
            return;
        }
        foreach (var flag in requiredLoreFlags)
            if (!Flag(island, flag.Name, flag.Expected))
            {
                TracePunchGate("Lore profile flag is not ready: " + flag.Name);
                return;
            }
    }

    /// <summary>
    /// Failures inside logging are swallowed so they cannot interrupt the punch.
    /// </summary>
    internal static void TracePunchGate(string reason)
    {
        try
        {
            if (reportedPunchGates.Count >= 16 || !reportedPunchGates.Add(reason)) return;
            punchLog?.Invoke("Lore punch unavailable: " + reason);
        }
        catch { }
    }

    /// <summary>
    /// Puppets under a RigManager are players and never count as NPCs.
    /// </summary>
    private static bool LivingNpc(PuppetMaster puppet)
    {
        if (!puppet || !puppet.gameObject.activeInHierarchy || !puppet.isAlive ||
            puppet.isDead || puppet.isKilling || puppet.hasBeenDespawned ||
            puppet.GetComponentInParent<RigManager>()) return false;
        return puppet.state == PuppetMaster.State.Alive;
    }

    /// <summary>
    /// The attack must be a blunt hit on the same collider with finite positive damage.
    /// </summary>
    private static bool MatchesNpcDamage(PunchContext punch, SubBehaviourHealth health,
        int muscle, Attack attack)
    {
        return attack != null
               && attack.collider == punch.Target
               && attack.attackType == AttackType.Blunt
               && float.IsFinite(attack.damage) && attack.damage > 0 &&
               MatchesNpcTarget(punch, health, muscle);
    }

    /// <summary>
    /// Re-verifies every identity captured at the start of the punch. The health object must be the
    /// one held by the same puppet's nav behaviour, matched by native pointer, and the muscle index
    /// must be in range.
    /// </summary>
    private static bool MatchesNpcTarget(PunchContext punch, SubBehaviourHealth health, int muscle)
    {
        if (!punch.Target || !punch.Body || punch.Target.attachedRigidbody != punch.Body ||
            !punch.Broadcaster || punch.Broadcaster.puppetMaster != punch.Puppet ||
            punch.Broadcaster.muscleIndex != punch.MuscleIndex || !LivingNpc(punch.Puppet) ||
            muscle != punch.MuscleIndex || health == null || health.Pointer == IntPtr.Zero ||
            health.muscles == null || muscle >= health.muscles.Length) return false;
        // Written as !(x > 0) so that a NaN maximum is rejected as well.
        if (!(health.maxHitPoints > 0) || !FiniteIn(health.bluntMult, 0, float.MaxValue)) return false;
        var behaviour = health.behaviour?.TryCast<BehaviourBaseNav>();
        if (behaviour == null || !behaviour
            || !behaviour.gameObject.activeInHierarchy
            || behaviour.puppetMaster != punch.Puppet || behaviour.health == null
            || behaviour.health.Pointer != health.Pointer
            || behaviour.GetComponentInParent<RigManager>())
            return false;
        return !IsExplicitlyInvulnerable(behaviour)
               && !IsExplicitlyInvulnerable(punch.Puppet)
               && !IsExplicitlyInvulnerable(punch.Target);
    }

    /// <summary>
    /// A component with no Enemy_Health above it counts as vulnerable.
    /// </summary>
    private static bool IsExplicitlyInvulnerable(Component component)
    {
        var health = component.GetComponentInParent<Enemy_Health>();
        return health && health.invulnerable;
    }

    private static bool FiniteIn(float value, float minimum, float maximum)
    {
        return float.IsFinite(value) && value >= minimum && value <= maximum;
    }

    /// <summary>
    /// Logs at most three successes per install, at least half a second apart; a call inside the
    /// window is dropped without using up the budget.
    /// </summary>
    private static void Trace(string stage)
    {
        try
        {
            const int traceBudget = 3;
            if (successfulNpcTraces >= traceBudget) return;
            var now = Stopwatch.GetTimestamp();
            if (now < nextTrace) return;
            nextTrace = now + Stopwatch.Frequency / 2;
            successfulNpcTraces++;
            punchLog?.Invoke("Lore punch: " + stage);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Snapshot of a punch that hit a player rig, captured by BeginStockPunch and exposed through
    /// CurrentPlayerPunch.
    /// </summary>
    internal sealed class PlayerPunch
    {
        public readonly HandSFX Source;
        public readonly Collider SourceCollider, Target;
        public readonly RigManager Rig;
        public readonly Avatar Avatar;
        public bool Used;
        public PlayerPunch(HandSFX source, Collider sourceCollider, Collider target, RigManager rig, Avatar avatar)
        { Source = source; SourceCollider = sourceCollider; Target = target; Rig = rig; Avatar = avatar; }
    }
    /// <summary>
    /// Carries the saved thread-static contexts from the prefix to the finalizer through Harmony's
    /// __state.
    /// </summary>
    private readonly record struct PunchScope(PunchContext? Npc, PlayerPunch? Player);
    private readonly record struct ReferenceCheck(string? Value, int InstanceId, bool Matches);
    /// <summary>
    /// Readonly fields fix the identities captured at the start of the punch. Mutable fields track
    /// progress: StockAccepted, VictimHealth with its HP pair, Consumed, then NativeDefeatQueued.
    /// Stage keeps the latest outcome for logging.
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

        public PunchContext(HandSFX source, Collider sourceCollider, RigManager rig,
            Avatar avatar, Collider target, Rigidbody body,
            MuscleCollisionBroadcaster broadcaster, PuppetMaster puppet, object? fusionEntity)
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
            // Captured once, so a broadcaster whose muscle index changes later fails
            // MatchesNpcTarget.
            MuscleIndex = broadcaster.muscleIndex;
            // Stays as the logged reason when no health call matched the punch.
            Stage = "stock punch produced no matched NPC health call";
        }
    }

    /// <summary>
    /// Carries the HP read before the damage call from the prefix to the postfix.
    /// </summary>
    private readonly record struct DamageSnapshot(PunchContext Punch, float Before);
}
