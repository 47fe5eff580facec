/*
 * Patches the player damage receiver's attack method on Android so that a qualifying fist hit from
 * the local player on a remote player carries damage of twice the target's health while prefixes
 * in a set priority window run. Install registers a high-priority prefix that swaps the attack
 * argument, plus a priority-zero prefix and a finalizer that put the original back, and binds a
 * reflected Fusion API once its assembly is known. The swapping prefix runs a chain of gates, each
 * tracing why it kept stock damage, and boosts only when the session, lobby settings, target
 * player and patch order all check out. All state is static and shared, and Uninstall clears it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class KratosFusionPlayerPunch
{
    /// <summary>
    /// Non-null only after both patches were applied; every hook and policy check treats null as
    /// not installed.
    /// </summary>
    private static Harmony hooks;
    private static MethodInfo receiver;
    /// <summary>
    /// Bound to attemptedAssembly; stays null after a failed bind so that the same assembly is not
    /// retried.
    /// </summary>
    private static PlayerApi api;
    private static Assembly attemptedAssembly;
    private static Action<string> log;
    /// <summary>
    /// Limits runtime failure logging to one message per binding attempt.
    /// </summary>
    private static bool runtimeFailureReported;
    /// <summary>
    /// Counts logged boosts so that only the first three are reported.
    /// </summary>
    private static int successfulBoostsReported;
    /// <summary>
    /// Health above this is refused, so after doubling, raw damage stays at or under
    /// MaximumRawDamage.
    /// </summary>
    private const float MaximumSupportedHealth = 100000000f;
    private const float MaximumRawDamage = 200000000f;

    internal static bool IsInstalled => hooks != null;

    internal static void Install(Action<string> logger)
    {
        // Does nothing when already installed or when not running on Android.
        if (hooks != null || Application.platform != RuntimePlatform.Android) return;
        log = logger;
        var candidate = new Harmony("norletec.kratos.fusionplayerpunch");
        try
        {
            // Requires the overload taking a single Attack and returning void; otherwise the
            // exception path leaves nothing patched.
            receiver = AccessTools.DeclaredMethod(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack),
                new[] { typeof(Attack) });
            if (receiver?.ReturnType != typeof(void)) throw new MissingMethodException(nameof(PlayerDamageReceiver.ReceiveAttack));
            var prefix = AccessTools.Method(typeof(KratosFusionPlayerPunch), nameof(BeforePlayerAttack));
            var restore = AccessTools.Method(typeof(KratosFusionPlayerPunch), nameof(RestoreAfterFusion));
            var cleanup = AccessTools.Method(typeof(KratosFusionPlayerPunch), nameof(AfterPlayerAttack));
            // Harmony runs higher priorities first, so the 800 prefix swaps in the boosted attack,
            // prefixes between 800 and 0 see it, and the priority-0 prefix restores the original
            // before the method body; the finalizer restores it again when the call ends,
            // including when it throws.
            candidate.Patch(receiver, prefix: new HarmonyMethod(prefix) { priority = 800 }, finalizer: new HarmonyMethod(cleanup));
            candidate.Patch(receiver, prefix: new HarmonyMethod(restore) { priority = 0 });
            // Assigned only after both patches succeed, so IsInstalled never reports a half-done
            // install.
            hooks = candidate;
            // Binds now if the Fusion assembly is already known; otherwise binding happens on the
            // first qualifying hit.
            if (KratosPunchMod.TryGetKnownFusion(out var assembly) && assembly != null) TryBind(assembly);
        }
        catch (Exception ex)
        {
            // Removes any patch this instance had already applied before the failure.
            candidate.UnpatchSelf();
            receiver = null;
            logger($"Kratos Fusion player punch unavailable: {ex.GetBaseException().Message}");
        }
    }

    internal static void Uninstall()
    {
        // Resets every static, including the boost log count, so a later Install starts from
        // scratch.
        hooks?.UnpatchSelf();
        hooks = null;
        receiver = null;
        api = null;
        attemptedAssembly = null;
        log = null;
        runtimeFailureReported = false;
        successfulBoostsReported = 0;
    }

    private static bool TryBind(Assembly assembly)
    {
        // Repeat calls for the same assembly return the cached result without new reflection; a
        // different assembly triggers a fresh bind.
        if (attemptedAssembly == assembly) return api != null;
        attemptedAssembly = assembly;
        api = null;
        runtimeFailureReported = false;
        try
        {
            api = new PlayerApi(assembly);
            Report("Kratos Fusion player-punch API verified.");
            return true;
        }
        catch (Exception ex)
        {
            Report($"Kratos Fusion player-punch API unavailable: {ex.GetBaseException().Message}");
            return false;
        }
    }

    private static void Report(string message)
    {
        // Logger exceptions are swallowed so that a failing logger cannot break a patch.
        try { log?.Invoke(message); } catch { }
    }

    /// <summary>
    /// __state stays null unless the attack was swapped, which tells both restore steps whether to
    /// act.
    /// </summary>
    private static void BeforePlayerAttack(PlayerDamageReceiver __instance, ref Attack __0, out Attack __state)
    {
        __state = null;
        var punch = KratosPunchMod.CurrentPlayerPunch;
        // Each punch boosts at most one attack, because Used is set once a swap happens.
        if (hooks == null || punch == null || punch.Used) return;
        try
        {
            var attack = __0;
            // Only a finite, positive blunt hit on exactly the collider the punch recorded, under
            // this same receiver, qualifies.
            if (!__instance || attack == null || !punch.Target || attack.collider != punch.Target ||
                attack.attackType != AttackType.Blunt || !float.IsFinite(attack.damage) ||
                attack.damage <= 0f ||
                punch.Target.GetComponentInParent<PlayerDamageReceiver>() != __instance) return;
            var proxy = attack.proxy;
            var health = __instance.health;
            var rig = health ? health._rigManager : null;
            // The attack proxy's root must resolve to the punch's own rig, so hits from any other
            // source keep stock damage.
            if (!proxy || !proxy.root || RigManager.Cache.Get(proxy.root) != punch.Rig) { KratosPunchMod.TracePunchGate("Fusion player attack has no exact local fist owner"); return; }
            // The receiver's health must belong to a rig other than the puncher's, and the
            // contacted collider must sit under that same rig.
            if (!rig || rig == punch.Rig || rig.health != health || punch.Target.GetComponentInParent<RigManager>() != rig)
            { KratosPunchMod.TracePunchGate("Fusion player target health is not bound to the contacted remote rig"); return; }
            if (rig._avatarDirty) { KratosPunchMod.TracePunchGate("Fusion player target avatar swap is pending"); return; }
            // The local session must still resolve to the same rig and avatar that the punch was
            // recorded with.
            if (!KratosPunchMod.TryLocalLore(punch.Source, punch.SourceCollider, out var lore, out var avatar) ||
                lore != punch.Rig || avatar != punch.Avatar)
            { KratosPunchMod.TracePunchGate("Fusion player punch has no ready exact local Lore session"); return; }
            if (!KratosPunchMod.TryGetKnownFusion(out var fusion) || fusion == null)
            { KratosPunchMod.TracePunchGate("Fusion player punch has no active Fusion API assembly"); return; }
            // A failed bind has already been reported inside TryBind, so no trace is written here.
            if (!TryBind(fusion)) return;
            if (!api.TryGetAllowedPlayer(rig, out var owner, out var reason))
            { KratosPunchMod.TracePunchGate("Fusion player punch: " + reason); return; }
            // The prefix list is read fresh on every hit, so any change in order since Install is
            // caught before a swap.
            if (!RunsBeforeFusion(fusion)) { KratosPunchMod.TracePunchGate("Fusion player-punch serialization patch order could not be verified"); return; }
            var maxHealth = health.max_Health;
            var currentHealth = health.curr_Health;
            if (!float.IsFinite(maxHealth) || !float.IsFinite(currentHealth) || maxHealth <= 0f ||
                currentHealth <= 0f || maxHealth > MaximumSupportedHealth || currentHealth > MaximumSupportedHealth)
            { KratosPunchMod.TracePunchGate("Fusion player target health is nonfinite, nonpositive, or above 100000000 HP"); return; }
            // Twice the larger of max and current health; for example, max 100 and current 80 give
            // raw 200. An attack already at or above that is left alone.
            var raw = Math.Max(maxHealth, currentHealth) * 2f;
            if (!float.IsFinite(raw) || raw > MaximumRawDamage) return;
            if (attack.damage >= raw) return;
            // A new Attack is built instead of editing the original, so restoring the saved object
            // brings back the untouched stock values.
            var stronger = new Attack
            {
                damage = raw,
                normal = attack.normal,
                origin = attack.origin,
                direction = attack.direction,
                backFacing = attack.backFacing,
                OrderInPool = attack.OrderInPool,
                collider = attack.collider,
                attackType = attack.attackType,
                proxy = proxy
            };
            punch.Used = true;
            __state = attack;
            __0 = stronger;
            if (successfulBoostsReported < 3)
            {
                successfulBoostsReported++;
                Report(FormattableString.Invariant($"Kratos Fusion player punch boosted: raw={raw:R}, maxHP={maxHealth:R}, currentHP={currentHealth:R}."));
            }
        }
        catch (Exception ex)
        {
            // An exception before the swap leaves stock damage in place; only the first failure
            // per binding is logged.
            if (runtimeFailureReported) return;
            runtimeFailureReported = true; Report($"Kratos Fusion player punch kept stock damage after a runtime check failed: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Returns the incoming exception unchanged, so this finalizer only restores the argument and
    /// never swallows or replaces an error.
    /// </summary>
    private static Exception AfterPlayerAttack(Exception __exception, Attack __state, ref Attack __0)
    {
        RestoreAfterFusion(__state, ref __0);
        return __exception;
    }

    private static void RestoreAfterFusion(Attack __state, ref Attack __0)
    {
        // Null state means no swap happened, so the argument is left as the caller passed it.
        if (__state != null) __0 = __state;
    }

    /// <summary>
    /// True only when the bound assembly's ReceiveAttack prefix on this same method has a priority
    /// strictly between 0 and 800 and does not ask to run before this Harmony instance, which
    /// places it after the swap and before the restore.
    /// </summary>
    private static bool RunsBeforeFusion(Assembly assembly)
    {
        var patches = Harmony.GetPatchInfo(receiver)?.Prefixes;
        if (patches == null) return false;
        return patches.Any(patch =>
            patch.PatchMethod.DeclaringType?.Assembly == assembly &&
            patch.PatchMethod.DeclaringType.FullName == "LabFusion.Patching.PlayerDamageReceiverPatches" &&
            patch.PatchMethod.Name == "ReceiveAttack" && patch.priority is > 0 and < 800 &&
            !patch.before.Contains(hooks.Id, StringComparer.Ordinal));
    }

    /// <summary>
    /// Lets weapon code reuse the session, lobby and target checks and the same prefix window, but
    /// tests the before list against the caller's ownerId. reason names the first failing check and
    /// is empty on success.
    /// </summary>
    internal static bool TryGetWeaponPlayerPolicy(RigManager target, string ownerId, out string reason)
    {
        reason = "Fusion player API is not installed";
        if (hooks == null || !KratosPunchMod.TryGetKnownFusion(out var assembly) ||
            assembly == null || !TryBind(assembly)) return false;
        if (!api.TryGetAllowedPlayer(target, out _, out reason)) return false;
        var patches = Harmony.GetPatchInfo(receiver)?.Prefixes;
        reason = "Fusion weapon serialization order is unavailable";
        if (patches == null || !patches.Any(patch =>
                patch.PatchMethod.DeclaringType?.Assembly == assembly &&
                patch.PatchMethod.DeclaringType.FullName == "LabFusion.Patching.PlayerDamageReceiverPatches" &&
                patch.PatchMethod.Name == "ReceiveAttack" && patch.priority is > 0 and < 800 &&
                !patch.before.Contains(ownerId, StringComparer.Ordinal))) return false;
        reason = "";
        return true;
    }

    /// <summary>
    /// Resolves Fusion types and members by name once; the constructor throws when a type or
    /// property is missing, which TryBind turns into an unbound state.
    /// </summary>
    private sealed class PlayerApi
    {
        public readonly Assembly Assembly;
        private readonly MethodInfo tryGetPlayer, canAttack;
        private readonly PropertyInfo networkEntity, hasRig, receivedPose, registered, destroyed, isOwner, lobbyInfo, friendlyFire, mortality, knockout;
        private readonly Func<bool> hasServer, isLevelNetworked, isLoading, interactionDisabled;

        internal PlayerApi(Assembly assembly)
        {
            Assembly = assembly;
            // GetType with throwOnError set to true raises an exception for a missing type instead
            // of returning null.
            static Type FusionType(string name, Assembly assembly) => assembly.GetType("LabFusion." + name, true);
            var playerType = FusionType("Entities.NetworkPlayer", assembly);
            var entityType = FusionType("Entities.NetworkEntity", assembly);
            tryGetPlayer = FusionType("Entities.NetworkPlayerManager", assembly).GetMethod("TryGetPlayer", new[] { typeof(RigManager), playerType.MakeByRefType() });
            canAttack = FusionType("Player.NetworkCombatManager", assembly).GetMethod("CanAttack", new[] { playerType });
            networkEntity = Property(playerType, "NetworkEntity");
            hasRig = Property(playerType, "HasRig");
            receivedPose = Property(playerType, "HasReceivedPose");
            registered = Property(entityType, "IsRegistered");
            destroyed = Property(entityType, "IsDestroyed");
            isOwner = Property(entityType, "IsOwner");
            hasServer = ReadBool(FusionType("Network.NetworkInfo", assembly), "HasServer");
            isLevelNetworked = ReadBool(FusionType("Scene.NetworkSceneManager", assembly), "IsLevelNetworked");
            isLoading = FusionType("Scene.FusionSceneManager", assembly).GetMethod("IsLoading", Type.EmptyTypes).CreateDelegate<Func<bool>>();
            interactionDisabled = ReadBool(FusionType("Player.LocalControls", assembly), "DisableInteraction");
            lobbyInfo = Property(FusionType("Network.LobbyInfoManager", assembly), "LobbyInfo");
            // The lobby setting properties are looked up on whatever type the LobbyInfo property
            // declares.
            friendlyFire = Property(lobbyInfo.PropertyType, "FriendlyFire");
            mortality = Property(lobbyInfo.PropertyType, "Mortality");
            knockout = Property(lobbyInfo.PropertyType, "Knockout");
        }

        internal bool TryGetAllowedPlayer(RigManager target, out object player, out string reason)
        {
            // reason is set before each check, so a false return always carries the message of the
            // first check that failed.
            player = null; reason = "no active Fusion session";
            if (!hasServer()) return false;
            reason = "current level is not networked"; if (!isLevelNetworked()) return false;
            reason = "level is loading"; if (isLoading()) return false;
            reason = "local interaction is disabled"; if (interactionDisabled()) return false;
            reason = "lobby settings are unavailable";
            var lobby = lobbyInfo.GetValue(null); if (lobby == null) return false;
            // The as bool? cast turns null or a non-bool value into a failure; friendly fire and
            // mortality must be true, and knockout must be exactly false.
            reason = "host friendly fire is disabled"; if (friendlyFire.GetValue(lobby) as bool? != true) return false;
            reason = "host mortality is disabled"; if (mortality.GetValue(lobby) as bool? != true) return false;
            reason = "host knockout is enabled"; if (knockout.GetValue(lobby) as bool? != false) return false;
            // Reflection writes TryGetPlayer's out argument back into arguments[1], which is read
            // after the call.
            var arguments = new object[] { target, null };
            reason = "contacted rig is not a registered Fusion player";
            if (tryGetPlayer.Invoke(null, arguments) is not true || arguments[1] == null) return false;
            var value = arguments[1];
            reason = "remote rig is not ready"; if (hasRig.GetValue(value) as bool? != true) return false;
            reason = "remote player pose has not arrived"; if (receivedPose.GetValue(value) as bool? != true) return false;
            reason = "remote player has no network entity"; var entity = networkEntity.GetValue(value);
            if (entity == null) return false;
            reason = "remote player entity is unregistered"; if (registered.GetValue(entity) as bool? != true) return false;
            reason = "remote player entity is destroyed"; if (destroyed.GetValue(entity) as bool? != false) return false;
            // The target entity must be owned remotely, so a locally owned representation is
            // refused.
            reason = "target representation is locally owned"; if (isOwner.GetValue(entity) as bool? != false) return false;
            reason = "Fusion CanAttack denied this target";
            if (canAttack.Invoke(null, new[] { value }) as bool? != true) return false;
            player = value; reason = ""; return true;
        }

        private static PropertyInfo Property(Type type, string name) =>
            type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        /// <summary>
        /// Binds a static bool property's getter into a delegate, so each gate is a direct call
        /// instead of PropertyInfo.GetValue.
        /// </summary>
        private static Func<bool> ReadBool(Type type, string name) =>
            Property(type, name).GetMethod.CreateDelegate<Func<bool>>();
    }
}
