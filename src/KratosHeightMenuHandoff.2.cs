/*
 * Carries an open power menu across a height-driven avatar swap. A Harmony prefix on
 * RigManager.SwapAvatar checks several things before the swap: the player's living supported
 * avatar has its menu and panel open, and exactly one matching height transaction and an
 * authorized transfer record exist. It then stores a single pending Handoff. Update polls that
 * handoff and drops it on any mismatch, rig change or expiry. Once the destination avatar reports
 * committed status, the requested height and a ready session, Update reopens the menu through the
 * new avatar's own OpenMenu event. BeforeSwap stays inert until Install succeeds, and Uninstall
 * clears all shared state.
 */
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class KratosHeightMenuHandoff
{
    private const string MenuPath = "KratosNativeMenuIntegration_DRAFT";
    private const string PanelName = "KratosPowerMenu";
    private const string Waiting = "waiting-for-native-avatar-and-profile";
    /// <summary>
    /// HeightTolerance is in meters, compared against parsed meters and avatar.height. Timeout is
    /// in seconds and caps how long past capture a handoff may wait.
    /// </summary>
    private const float HeightTolerance = 0.005f, Timeout = 5f;
    private static HarmonyLib.Harmony hooks;
    private static System.Action<string> log;
    /// <summary>
    /// The one in-flight handoff: written by BeforeSwap, read and cleared by Update, null whenever
    /// nothing is tracked.
    /// </summary>
    private static Handoff pending;

    internal static void Install(System.Action<string> logger)
    {
        // A second Install is a no-op. hooks is set only after patching succeeds, so a failed
        // attempt can be tried again.
        if (hooks != null) return;
        var patch = new HarmonyLib.Harmony("norletec.kratos.heightmenu");
        try
        {
            var target = HarmonyLib.AccessTools.DeclaredMethod(typeof(RigManager), "SwapAvatar",
                new[] { typeof(Il2CppSLZ.VRMK.Avatar) });
            // A missing overload yields null, whose ReturnType is also null, so that case lands in
            // the throw path too.
            if (target?.ReturnType != typeof(void))
                throw new System.MissingMethodException("Expected the stock Avatar overload of RigManager.SwapAvatar.");
            patch.Patch(target, prefix: new HarmonyLib.HarmonyMethod(typeof(KratosHeightMenuHandoff), nameof(BeforeSwap)));
            // log and hooks are assigned only after Patch returns, so BeforeSwap returns at once
            // until the hook is fully in place.
            log = logger; hooks = patch;
        }
        catch (System.Exception exception)
        {
            // Removes any partial patching under this Harmony id so a later Install starts from
            // nothing.
            patch.UnpatchSelf();
            logger("Kratos height menu handoff unavailable: " + exception.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    { pending = null; hooks?.UnpatchSelf(); hooks = null; log = null; }

    /// <summary>
    /// Compares against the height transaction stored as Island, not against the cleanup island.
    /// </summary>
    internal static bool IsTracking(Transform island) => pending?.Island == island;
    private static void BeforeSwap(RigManager __instance, Il2CppSLZ.VRMK.Avatar __0)
    {
        try
        {
            if (hooks == null || !__instance || Player.RigManager != __instance) return;
            // Every swap of the player's rig discards the previous handoff first, so a rejected
            // swap leaves nothing pending.
            pending = null;
            var rig = __instance; var source = rig.avatar; var physics = rig.physicsRig;
            // The incoming avatar must still be inactive and parented to the rig. An identical
            // avatar or a dirty rig means there is no height change to follow.
            if (!source || !__0 || source == __0 || !physics || rig._avatarDirty || !LivingKratos(rig)
                || __0.gameObject.activeSelf || __0.transform.parent != rig.transform) return;
            var menu = source.transform.Find(MenuPath);
            // Capture happens only when the source menu is visibly open and its OpenMenu event
            // resolves to exactly one panel, which must also be active.
            if ((menu ? menu.Find("MenuOpenState") : null) is not { } open || !open || !open.gameObject.activeInHierarchy
                || !TryFindMenuCommand(menu, out _, out var panel)
                || !panel.activeInHierarchy) return;
            var island = KratosPunchMod.FindOwnedCleanupIsland(rig, source, physics);
            var level = island ? KratosPunchMod.Record(island, "SelectedLevel") : null;
            if (!island || !KratosPunchMod.Flag(island, "InternalHeightTransition", true)
                || !KratosPunchMod.Flag(island, "SessionActive", true) || level is not ("1" or "2" or "3" or "4" or "5")) return;
            var transaction = FindHeightTransaction(rig, source, __0);
            var now = UnityEngine.Time.realtimeSinceStartup;
            if (!transaction || !TryGetHeightRequest(transaction, now, out var height, out var expires)) return;
            var transfer = __0.transform.Find("NativePowerProfiles/CleanupIsland");
            // The transfer record on the incoming avatar must reference that same avatar. It must
            // also match the source level and, compared as raw text, the transaction's expiry.
            if (!transfer || !KratosPunchMod.Flag(transfer, "TransferAuthorized", true)
                || !MatchesReference(transfer, "TransferSelfRef", __0) || KratosPunchMod.Record(transfer, "TransferLevel") != level
                || KratosPunchMod.Record(transfer, "TransferExpires") != KratosPunchMod.Record(transaction, "Expiry")) return;
            pending = new(rig, physics, source, __0, transaction, open.gameObject, panel, level, height, expires);
        }
        catch (System.Exception exception)
        {
            // Exceptions never escape into SwapAvatar; the prefix returns void, so the original
            // swap always runs.
            pending = null; log?.Invoke("Kratos height menu handoff skipped: " + exception.GetBaseException().Message);
        }
    }

    internal static void Update()
    {
        var request = pending; if (request == null) return;
        try
        {
            var rig = Player.RigManager;
            // Losing the captured rig, physics rig, transaction or destination, or reaching
            // Expires, ends tracking.
            if (!rig || rig != request.Rig || !LivingKratos(rig) || rig.physicsRig != request.Physics
                || !request.Island || !request.Destination || UnityEngine.Time.realtimeSinceStartup >= request.Expires)
            { pending = null; return; }
            var status = KratosPunchMod.Record(request.Island, "Status");
            var avatar = rig.avatar;
            // The swap is not yet applied. Tracking continues only while the transaction still
            // waits and the source menu and panel stay open, so closing the menu cancels.
            if (avatar == request.Source)
            {
                if (status != Waiting || request.SourceOpen == null || !request.SourceOpen.activeInHierarchy
                    || request.SourcePanel == null || !request.SourcePanel.activeInHierarchy) pending = null;
                return;
            }
            // An avatar that is neither source nor destination, or a status other than waiting or
            // committed, cancels.
            if (avatar != request.Destination || status is not (Waiting or "committed")) { pending = null; return; }
            // A dirty rig or a still-waiting status only defers the check to a later call.
            if (rig._avatarDirty || status != "committed") return;
            var height = avatar.height;
            // Example: requested 1.800 m with an actual 1.804 m passes; an actual 1.806 m is off
            // by more than 0.005 and cancels.
            if (!float.IsFinite(height) || System.MathF.Abs(height - request.Height) > HeightTolerance) { pending = null; return; }
            var island = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, request.Physics);
            var destinationMenu = avatar.transform.Find(MenuPath);
            // Unlike the checks above, an unready destination session returns without clearing, so
            // it is retried until Expires.
            if (!island || destinationMenu == null || !destinationMenu.gameObject.activeInHierarchy
                || !KratosPunchMod.Flag(island, "OwnerValid", true) || !KratosPunchMod.Flag(island, "Ready", true)
                || !KratosPunchMod.Flag(island, "SessionActive", true) || !KratosPunchMod.Flag(island, "SessionValid", true)
                || KratosPunchMod.Record(island, "SelectedLevel") != request.Level
                || !Active(destinationMenu, "LocalOwnerAndControllerReady")) return;
            // Cleared before Invoke, so a throwing or re-entrant command cannot fire the menu
            // twice.
            pending = null;
            // Invokes only if the destination menu is not already open, so an open menu is never
            // toggled.
            if (!Active(destinationMenu, "MenuOpenState")
                && TryFindMenuCommand(destinationMenu, out var command, out _)) command.Invoke();
        }
        catch (System.Exception exception)
        {
            pending = null; log?.Invoke("Kratos height menu handoff stopped: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// health must exist and also pass Unity's bool check for a live object before alive is read.
    /// </summary>
    private static bool LivingKratos(RigManager rig)
        => rig.health is { } health && health && health.alive && !health.deathIsImminent
           && KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID);
    private static Transform FindHeightTransaction(RigManager rig, Il2CppSLZ.VRMK.Avatar source,
                                                   Il2CppSLZ.VRMK.Avatar destination)
    {
        // Scans only direct children of the rig.
        var root = rig.transform; Transform result = null;
        for (var index = 0; index < root.childCount; index++)
        {
            var child = root.GetChild(index);
            if (!child || child.name != "HeightIsland" || !Active(child, "Pending")
                || KratosPunchMod.Record(child, "Status") != Waiting
                || !MatchesReference(child, "SourceAvatarRef", source)
                || !MatchesReference(child, "IncomingAvatarRef", destination)
                || !MatchesReference(child, "IncomingRootRef", destination.gameObject)
                || !MatchesReference(child, "RigReference", rig)) continue;
            // A second match makes the transaction ambiguous, so null is returned rather than
            // either candidate.
            if (result) return null; result = child;
        }
        return result;
    }

    private static bool TryGetHeightRequest(Transform island, float now, out float height, out float expires)
    {
        height = expires = 0f;
        // NumberStyles.None accepts digits only, so signs, spaces or separators fail. Index 0..44
        // counts whole inches above MinimumInches, and RequestedMeters must equal (MinimumInches +
        // index) * MetersPerInch within tolerance.
        if (!int.TryParse(KratosPunchMod.Record(island, "RequestedIndex"), System.Globalization.NumberStyles.None,
                         System.Globalization.CultureInfo.InvariantCulture, out var index)
            || index is < 0 or > 44 || !float.TryParse(KratosPunchMod.Record(island, "RequestedMeters"),
                         System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out height)
            || !float.IsFinite(height) || System.MathF.Abs(height - (KratosHeightRequest.MinimumInches + index) * KratosHeightRequest.MetersPerInch) > HeightTolerance
            || !float.TryParse(KratosPunchMod.Record(island, "Expiry"), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out expires)
            || !float.IsFinite(expires) || !float.IsFinite(now) || expires <= now) return false;
        // Example: now 100 and stored expiry 130 gives 105; a stored 103 stays 103.
        expires = System.MathF.Min(expires, now + Timeout);
        return true;
    }

    private static bool MatchesReference(Transform island, string record, UnityEngine.Object value)
    {
        var text = KratosPunchMod.Record(island, record);
        // Null records and records longer than 128 characters fail before parsing is attempted.
        return text != null && text.Length <= 128 && KratosPunchMod.ParseReference(text, value.GetInstanceID());
    }

    private static bool Active(Transform parent, string path)
    { var child = parent.Find(path); return child && child.gameObject.activeInHierarchy; }

    internal static bool TryFindMenuCommand(Transform menu, out Il2CppUltEvents.UltEventHolder open, out GameObject panel)
    {
        open = menu.Find("OpenMenu")?.GetComponent<Il2CppUltEvents.UltEventHolder>(); panel = null;
        var calls = open ? open.Event?._PersistentCalls : null;
        // An event with no persistent calls, or with more than 32, is refused.
        if (calls == null || calls.Count == 0 || calls.Count > 32) return false;
        for (var index = 0; index < calls.Count; index++)
        {
            var call = calls[index];
            Il2CppReferenceArray<Il2CppUltEvents.PersistentArgument> args;
            // A call counts only if it is SetActive with a single true bool argument, aimed at a
            // GameObject named PanelName.
            if (call.MethodName != "SetActive" || (args = call.PersistentArguments) == null
                || args.Length != 1 || !args[0].Bool || call.Target?.TryCast<GameObject>() is not { } target
                || !target || target.name != PanelName) continue;
            // Two qualifying calls make the panel ambiguous and fail the lookup.
            if (panel) return false; panel = target;
        }
        // Returns through UnityEngine.Object's bool conversion, true only when one live panel was
        // found.
        return panel;
    }

    /// <summary>
    /// Island holds the height transaction; Level, Height and Expires are the values validated at
    /// capture.
    /// </summary>
    private sealed record Handoff(RigManager Rig, PhysicsRig Physics, Il2CppSLZ.VRMK.Avatar Source,
                                 Il2CppSLZ.VRMK.Avatar Destination, Transform Island, GameObject SourceOpen,
                                 GameObject SourcePanel, string Level, float Height, float Expires);
}
