/*
 * Uses Harmony to wrap PlayerDamageReceiver.ReceiveAttack so that one recorded local punch against
 * a remote player carries raw damage of twice the target's larger health value. A first-priority
 * prefix swaps the incoming attack for a boosted copy and saves the original. A last-priority
 * prefix puts the original back, and a finalizer does the same if anything throws. The swap
 * happens only when the contact matches the recorded punch, the rigs and Lore session line up, and
 * a reflection-bound PlayerApi confirms the lobby and network state. Install must run first,
 * binding to the Fusion assembly is cached per assembly, and Uninstall resets all static state.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace KratosPunchCompanion;

/// <summary>
/// Optional Fusion integration that raises the raw damage of the local player's tracked punch
/// against a remote player, once Fusion's own lobby, scene and combat checks allow the attack.
/// The original attack is restored after Fusion's receiver prefix has run.
/// </summary>
internal static class KratosFusionPlayerPunch
{
    /// <summary>
    /// Non-null only while both patches are applied; it is the installed flag and also the Harmony
    /// id that RunsBeforeFusion looks for in Fusion's ordering constraints.
    /// </summary>
    static Harmony hooks;
    /// <summary>
    /// The ReceiveAttack method that is patched, and whose patch list is inspected to verify prefix
    /// order.
    /// </summary>
    static MethodInfo receiver;
    static PlayerApi api;
    /// <summary>
    /// Last assembly TryBind tried, so a failed binding is not rebuilt on every hit against the
    /// same assembly.
    /// </summary>
    static Assembly attemptedAssembly;
    static Action<string> log;
    /// <summary>
    /// Limits runtime-exception logging to one report per binding; TryBind clears it when it binds
    /// a new assembly.
    /// </summary>
    static bool runtimeFailureReported;
    /// <summary>
    /// Caps the success log at three lines per install.
    /// </summary>
    static int successfulBoostsReported;
    /// <summary>
    /// Health above this is rejected, and twice this equals MaximumRawDamage, so any accepted
    /// health keeps the boosted value inside the raw cap.
    /// </summary>
    const float MaximumSupportedHealth = 100000000f;
    const float MaximumRawDamage = 200000000f;

    internal static bool IsInstalled => hooks != null;

    internal static void Install(Action<string> logger)
    {
        // Repeat calls do nothing, and non-Android platforms are never patched.
        if (hooks != null || Application.platform != RuntimePlatform.Android) return;
        log = logger;
        var patcher = new Harmony("norletec.kratos.fusionplayerpunch");
        try
        {
            receiver = AccessTools.DeclaredMethod(typeof(Il2CppSLZ.Marrow.PlayerDamageReceiver),
                nameof(Il2CppSLZ.Marrow.PlayerDamageReceiver.ReceiveAttack),
                new[] { typeof(Il2CppSLZ.Marrow.Combat.Attack) });
            // When the method is missing, the null-conditional yields null, which is not void, so
            // a missing method also throws here.
            if (receiver?.ReturnType != typeof(void)) throw new MissingMethodException(nameof(Il2CppSLZ.Marrow.PlayerDamageReceiver.ReceiveAttack));
            var before = AccessTools.Method(typeof(KratosFusionPlayerPunch), nameof(BeforePlayerAttack));
            var after = AccessTools.Method(typeof(KratosFusionPlayerPunch), nameof(RestoreAfterFusion));
            var finalize = AccessTools.Method(typeof(KratosFusionPlayerPunch), nameof(AfterPlayerAttack));
            // Boost at the first prefix priority and restore at the last, so Fusion's prefix runs in between.
            patcher.Patch(receiver, prefix: new HarmonyMethod(before) { priority = Priority.First }, finalizer: new HarmonyMethod(finalize));
            // Second Patch call on the same method; Priority.Last makes this restoring prefix run
            // after Fusion's prefix.
            patcher.Patch(receiver, prefix: new HarmonyMethod(after) { priority = Priority.Last });
            hooks = patcher;
            // If Fusion is already known, bind now; otherwise binding happens lazily at the first
            // punch that reaches the Fusion gate.
            if (KratosPunchMod.TryGetKnownFusion(out var fusion) && fusion != null) TryBind(fusion);
        }
        catch (Exception e)
        {
            // Removes any partial patch so a failure leaves ReceiveAttack untouched, and hooks
            // stays null so a later Install can try again.
            patcher.UnpatchSelf();
            receiver = null;
            logger($"Kratos Fusion player punch unavailable: {e.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Clears every static field, including the log budget and failure flag, so the next Install
    /// starts fresh.
    /// </summary>
    internal static void Uninstall()
    {
        hooks?.UnpatchSelf();
        hooks = null;
        receiver = null;
        api = null;
        attemptedAssembly = null;
        log = null;
        runtimeFailureReported = false;
        successfulBoostsReported = 0;
    }

    static bool TryBind(Assembly assembly)
    {
        // Same assembly returns the cached outcome, whether it succeeded or failed.
        if (attemptedAssembly == assembly) return api != null;
        attemptedAssembly = assembly;
        // Cleared before construction so a throwing constructor leaves api null and later calls
        // return false.
        api = null;
        runtimeFailureReported = false;
        try
        {
            api = new PlayerApi(assembly);
            Report("Kratos Fusion player-punch API verified.");
            return true;
        }
        catch (Exception e)
        {
            Report($"Kratos Fusion player-punch API unavailable: {e.GetBaseException().Message}");
            return false;
        }
    }

    static void Report(string message)
    {
        // Logging errors are swallowed so they never escape from inside a Harmony patch.
        try { log?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Leaves __state null unless it replaced __0; both restore paths rely on that to do nothing
    /// for unboosted attacks.
    /// </summary>
    static void BeforePlayerAttack(Il2CppSLZ.Marrow.PlayerDamageReceiver __instance, ref Il2CppSLZ.Marrow.Combat.Attack __0,
        out Il2CppSLZ.Marrow.Combat.Attack __state)
    {
        __state = null;
        var punch = KratosPunchMod.CurrentPlayerPunch;
        // Once a punch claim is marked used, it cannot boost a second attack.
        if (hooks == null || punch == null || punch.Used) return;
        try
        {
            var attack = __0;
            // The attack must be the blunt contact this module recorded, on this receiver.
            if (!(__instance && attack != null && punch.Target && attack.collider == punch.Target &&
                attack.attackType == Il2CppSLZ.Marrow.Data.AttackType.Blunt &&
                float.IsFinite(attack.damage) && attack.damage > 0f) ||
                punch.Target.GetComponentInParent<Il2CppSLZ.Marrow.PlayerDamageReceiver>() != __instance) return;
            // The attack's proxy root must resolve through the rig cache to the same rig that
            // threw the recorded punch.
            var proxy = attack.proxy;
            var target = __instance.health;
            var targetRig = target ? target._rigManager : null;
            if (!proxy || !proxy.root || Il2CppSLZ.Marrow.RigManager.Cache.Get(proxy.root) != punch.Rig)
            {
                KratosPunchMod.TracePunchGate("Fusion player attack has no exact local fist owner");
                return;
            }
            // The health owner and the collider's own body ancestor must be the remote rig.
            // A collider can share generic PlayerDamageReceiver code without sharing this rig identity.
            if (!targetRig || targetRig == punch.Rig || targetRig.health != target ||
                punch.Target.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != targetRig)
            {
                KratosPunchMod.TracePunchGate("Fusion player target health is not bound to the contacted remote rig");
                return;
            }
            // Avatar replacement can be queued after a rig already has a health owner.
            // Hold this receiver until Fusion's own finalized owner for the rig can be checked.
            if (targetRig._avatarDirty)
            {
                KratosPunchMod.TracePunchGate("Fusion player target avatar swap is pending");
                return;
            }
            // The local Lore session must still belong to the punching rig and avatar.
            if (!KratosPunchMod.TryLocalLore(punch.Source, punch.SourceCollider, out var owner, out var avatar) ||
                owner != punch.Rig || avatar != punch.Avatar)
            {
                KratosPunchMod.TracePunchGate("Fusion player punch has no ready exact local Lore session");
                return;
            }
            if (!KratosPunchMod.TryGetKnownFusion(out var fusion) || fusion == null)
            {
                KratosPunchMod.TracePunchGate("Fusion player punch has no active Fusion API assembly");
                return;
            }
            // A failed binding has already been reported by TryBind, so no gate trace is needed
            // here.
            if (!TryBind(fusion)) return;
            // Resolve and validate Fusion's current owner before spending the original swing.
            // That keeps a lobby or remote-representation failure ordinary.
            if (!api.TryGetAllowedPlayer(targetRig, out var player, out var reason))
            {
                KratosPunchMod.TracePunchGate($"Fusion player punch: {reason}");
                return;
            }
            if (!RunsBeforeFusion(fusion))
            {
                KratosPunchMod.TracePunchGate("Fusion player-punch serialization patch order could not be verified");
                return;
            }
            // Health is read only after every gate passes, so a rejected target never affects the
            // damage.
            var maximumHealth = target.max_Health;
            var currentHealth = target.curr_Health;
            if (!float.IsFinite(maximumHealth) || !float.IsFinite(currentHealth) ||
                maximumHealth <= 0f || currentHealth <= 0f ||
                maximumHealth > MaximumSupportedHealth || currentHealth > MaximumSupportedHealth)
            {
                KratosPunchMod.TracePunchGate("Fusion player target health is nonfinite, nonpositive, or above 100000000 HP");
                return;
            }
            // Example: max 100 and current 80 give 200; max 100 with current 150 gives 300.
            var boosted = Mathf.Max(maximumHealth, currentHealth) * 2f;
            if (!float.IsFinite(boosted) || boosted > MaximumRawDamage) return;
            // When the stock swing already meets the boosted value, it is left as is and the claim
            // stays unused.
            if (attack.damage >= boosted) return;
            // Build a copy so the caller's original attack is never mutated.
            var amplified = new Il2CppSLZ.Marrow.Combat.Attack
            {
                damage = boosted,
                normal = attack.normal,
                origin = attack.origin,
                direction = attack.direction,
                backFacing = attack.backFacing,
                OrderInPool = attack.OrderInPool,
                collider = attack.collider,
                attackType = attack.attackType,
                proxy = proxy
            };
            // Mark the claim used and replace the argument only after Fusion accepts the target.
            punch.Used = true;
            // The original is kept so RestoreAfterFusion can hand it back after Fusion's prefix.
            __state = attack;
            __0 = amplified;
            // Only the first three boosts are logged, to keep the log short.
            if (successfulBoostsReported < 3)
            {
                successfulBoostsReported++;
                Report(FormattableString.Invariant($"Kratos Fusion player punch boosted: raw={boosted:R}, maxHP={maximumHealth:R}, currentHP={currentHealth:R}."));
            }
        }
        catch (Exception e)
        {
            // Reports only the first failure per binding. __0 is reassigned only at the very end,
            // so a throw leaves the stock attack in place.
            if (runtimeFailureReported) return;
            runtimeFailureReported = true;
            Report($"Kratos Fusion player punch kept stock damage after a runtime check failed: {e.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Finalizer that runs whether or not ReceiveAttack threw; returning __exception passes the
    /// same exception, or null, through unchanged.
    /// </summary>
    static Exception AfterPlayerAttack(Exception __exception, Il2CppSLZ.Marrow.Combat.Attack __state, ref Il2CppSLZ.Marrow.Combat.Attack __0)
    {
        RestoreAfterFusion(__state, ref __0);
        return __exception;
    }

    /// <summary>
    /// Runs as the last prefix, so Fusion's prefix sees the boosted copy while the original method
    /// body gets the original attack back.
    /// </summary>
    static void RestoreAfterFusion(Il2CppSLZ.Marrow.Combat.Attack __state, ref Il2CppSLZ.Marrow.Combat.Attack __0)
    {
        // Return the caller to the same object even if the game throws after Fusion's inner prefix.
        if (__state != null) __0 = __state;
    }

    /// <summary>
    /// True only if Fusion's ReceiveAttack prefix from this exact assembly has priority strictly
    /// between 0 and Priority.First, and does not ask to run before this module's Harmony id. That
    /// places it after the boost and before the Priority.Last restore.
    /// </summary>
    static bool RunsBeforeFusion(Assembly assembly)
    {
        // Null when the method has no patches at all.
        var prefixes = Harmony.GetPatchInfo(receiver)?.Prefixes;
        if (prefixes == null) return false;
        return prefixes.Any(patch => patch.PatchMethod.DeclaringType?.Assembly == assembly &&
            patch.PatchMethod.DeclaringType.FullName == "LabFusion.Patching.PlayerDamageReceiverPatches" &&
            patch.PatchMethod.Name == "ReceiveAttack" && patch.priority > 0 &&
            patch.priority < Priority.First &&
            !patch.before.Contains(hooks.Id, StringComparer.Ordinal));
    }

    /// <summary>
    /// Binds Fusion members by reflection. The constructor throws on any missing type or member, so
    /// a constructed instance has every field set.
    /// </summary>
    sealed class PlayerApi
    {
        public readonly Assembly Assembly;
        readonly MethodInfo tryGetPlayer;
        readonly MethodInfo canAttack;
        readonly PropertyInfo networkEntity;
        readonly PropertyInfo hasRig;
        readonly PropertyInfo receivedPose;
        readonly PropertyInfo registered;
        readonly PropertyInfo destroyed;
        readonly PropertyInfo isOwner;
        readonly Func<bool> hasServer;
        readonly Func<bool> isLevelNetworked;
        readonly Func<bool> isLoading;
        readonly Func<bool> interactionDisabled;
        readonly PropertyInfo lobbyInfo;
        readonly PropertyInfo friendlyFire;
        readonly PropertyInfo mortality;
        readonly PropertyInfo knockout;

        internal PlayerApi(Assembly assembly)
        {
            Assembly = assembly;
            // Passing true makes GetType throw instead of returning null for a missing type.
            Type FusionType(string name) => assembly.GetType("LabFusion." + name, true);
            var NetworkPlayer = FusionType("Entities.NetworkPlayer");
            var NetworkEntity = FusionType("Entities.NetworkEntity");
            // Looks up the overload TryGetPlayer(RigManager, out NetworkPlayer), with the out
            // parameter expressed as a by-ref type.
            tryGetPlayer = FusionType("Entities.NetworkPlayerManager").GetMethod("TryGetPlayer", new[] { typeof(Il2CppSLZ.Marrow.RigManager), NetworkPlayer.MakeByRefType() });
            canAttack = FusionType("Player.NetworkCombatManager").GetMethod("CanAttack", new[] { NetworkPlayer });
            networkEntity = Property(NetworkPlayer, "NetworkEntity");
            hasRig = Property(NetworkPlayer, "HasRig");
            receivedPose = Property(NetworkPlayer, "HasReceivedPose");
            registered = Property(NetworkEntity, "IsRegistered");
            destroyed = Property(NetworkEntity, "IsDestroyed");
            isOwner = Property(NetworkEntity, "IsOwner");
            // Static bool property getters become delegates so the gate can call them without
            // reflection each time.
            hasServer = ReadBool(FusionType("Network.NetworkInfo"), "HasServer");
            isLevelNetworked = ReadBool(FusionType("Scene.NetworkSceneManager"), "IsLevelNetworked");
            // IsLoading is a static parameterless method rather than a property.
            isLoading = FusionType("Scene.FusionSceneManager").GetMethod("IsLoading", Type.EmptyTypes)
                .CreateDelegate<Func<bool>>();
            interactionDisabled = ReadBool(FusionType("Player.LocalControls"), "DisableInteraction");
            lobbyInfo = Property(FusionType("Network.LobbyInfoManager"), "LobbyInfo");
            // The lobby settings are looked up on the declared type of the LobbyInfo property.
            friendlyFire = Property(lobbyInfo.PropertyType, "FriendlyFire");
            mortality = Property(lobbyInfo.PropertyType, "Mortality");
            knockout = Property(lobbyInfo.PropertyType, "Knockout");
        }

        /// <summary>
        /// Runs checks in a fixed order and sets reason before each one, so a false return carries
        /// the first check that failed.
        /// </summary>
        internal bool TryGetAllowedPlayer(Il2CppSLZ.Marrow.RigManager target, out object player, out string reason)
        {
            player = null;
            reason = "no active Fusion session";
            if (!hasServer()) return false;
            // A server alone is not enough: the level must be networked, loaded and interactive.
            reason = "current level is not networked";
            if (!isLevelNetworked()) return false;
            reason = "level is loading";
            if (isLoading()) return false;
            reason = "local interaction is disabled";
            if (interactionDisabled()) return false;
            reason = "lobby settings are unavailable";
            // LobbyInfo is static, hence the null target.
            var lobby = lobbyInfo.GetValue(null); if (lobby == null) return false;
            reason = "host friendly fire is disabled";
            // A value that is not a bool counts as a denial, here and in every check below.
            var value = friendlyFire.GetValue(lobby); if (!(value is bool f && f)) return false;
            reason = "host mortality is disabled";
            value = mortality.GetValue(lobby); if (!(value is bool m && m)) return false;
            // Knockout must be off: a false value passes.
            reason = "host knockout is enabled";
            value = knockout.GetValue(lobby); if (!(value is bool k && !k)) return false;
            // The second slot receives TryGetPlayer's out argument after Invoke.
            var arguments = new object[] { target, null };
            reason = "contacted rig is not a registered Fusion player";
            value = tryGetPlayer.Invoke(null, arguments);
            // The player must be both reported found and actually written into the out slot.
            if (!(value is bool found && found) || !(arguments[1] is object candidate)) return false;
            reason = "remote rig is not ready";
            value = hasRig.GetValue(candidate); if (!(value is bool rig && rig)) return false;
            reason = "remote player pose has not arrived";
            value = receivedPose.GetValue(candidate); if (!(value is bool pose && pose)) return false;
            reason = "remote player has no network entity";
            var entity = networkEntity.GetValue(candidate); if (entity == null) return false;
            reason = "remote player entity is unregistered";
            value = registered.GetValue(entity); if (!(value is bool isRegistered && isRegistered)) return false;
            reason = "remote player entity is destroyed";
            value = destroyed.GetValue(entity); if (!(value is bool isDestroyed && !isDestroyed)) return false;
            // A locally owned entity is not a remote player, so only non-owned entities pass.
            reason = "target representation is locally owned";
            value = isOwner.GetValue(entity); if (!(value is bool owned && !owned)) return false;
            // Fusion's own combat check has the final say.
            reason = "Fusion CanAttack denied this target";
            // CanAttack is static and takes the NetworkPlayer found above.
            value = canAttack.Invoke(null, new[] { candidate });
            if (!(value is bool permitted && permitted)) return false;
            // Success clears reason and returns the player object.
            player = candidate; reason = "";
            return true;
        }

        /// <summary>
        /// Throws instead of returning null, so a missing member stops construction.
        /// </summary>
        static PropertyInfo Property(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        /// <summary>
        /// Binds the property's getter as a static Func&lt;bool&gt;; it fails for instance
        /// properties.
        /// </summary>
        static Func<bool> ReadBool(Type type, string name) => Property(type, name).GetMethod!.CreateDelegate<Func<bool>>();
    }
}
