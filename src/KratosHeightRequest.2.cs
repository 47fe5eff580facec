/*
 * Changes the local player's avatar height by cloning a hidden seed avatar, scaling the clone and
 * letting UltEvent command objects on the current avatar swap it in. A Harmony postfix on
 * RigManager.SwitchAvatar releases the old profile once that swap succeeds. Install must succeed
 * first, because TryApply refuses every request while hooks is null. TryApply checks the rig and
 * island hierarchy, writes the request into record object names, runs the inspect and prepare
 * commands and stores a Transaction in pendingSwap. Update, when called repeatedly, polls that
 * transaction or settles it. Only one request can be in flight, since pendingSwap and applying are
 * shared static state.
 */
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosHeightRequest
{
    /// <summary>
    /// Accepted range is 76 to 120 inches, so the requested index (inches minus 76) runs from 0 to
    /// 44, and 92 inches means a scale factor of 1.
    /// </summary>
    internal const int MinimumInches = 76;
    internal const int NormalInches = 92;
    internal const int MaximumInches = 120;
    /// <summary>
    /// Converts inches to meters, for example 92 * 0.0254 = 2.3368 m.
    /// </summary>
    internal const float MetersPerInch = .0254f;
    /// <summary>
    /// Names of child objects whose activeSelf marks an avatar as height-capable, or as a seed
    /// asset.
    /// </summary>
    private const string Marker = "KratosDynamicHeight";
    private const string SeedMarker = "KratosDynamicHeightSeed";

    /// <summary>
    /// Assigned only when Install patches successfully, so failed installs log through the caller's
    /// logger and later messages are dropped.
    /// </summary>
    private static Action<string>? log;
    private static Harmony? hooks;
    /// <summary>
    /// Last seed asset found outside the avatar, reused when the seed reference points back at the
    /// avatar itself.
    /// </summary>
    private static GameObject? cachedSeed;
    private static Transaction? pendingSwap;
    /// <summary>
    /// Blocks reentry while TryApply runs the avatar's commands.
    /// </summary>
    private static bool applying;

    internal static void Install(Action<string> logger)
    {
        // Calling Install again after a successful patch does nothing.
        if (hooks != null)
            return;

        Harmony patches = new("examplemods.kratos.compactheight");
        try
        {
            MethodInfo? switchAvatar = AccessTools.DeclaredMethod(
                typeof(RigManager), nameof(RigManager.SwitchAvatar), [typeof(Avatar)]);
            // A missing method gives a null ReturnType, which also fails this check and throws.
            if (switchAvatar?.ReturnType != typeof(bool))
                throw new MissingMethodException(
                    "Expected the stock Avatar overload of RigManager.SwitchAvatar.");

            patches.Patch(switchAvatar,
                postfix: new HarmonyMethod(typeof(KratosHeightRequest), nameof(AfterSwitch)));
            hooks = patches;
            log = logger;
        }
        catch (Exception exception)
        {
            // Removes anything this Harmony id may have patched before the failure.
            patches.UnpatchSelf();
            logger("Kratos height changes unavailable: " + exception.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    {
        // A transaction the game has already queued is left to the game; any other one is
        // cancelled before the patch is removed.
        Transaction? transaction = pendingSwap;
        if (transaction != null && !GameOwnsQueue(transaction.Rig, transaction.Incoming))
            Settle(transaction, true);
        pendingSwap = null;
        hooks?.UnpatchSelf();
        hooks = null;
        log = null;
        cachedSeed = null;
    }

    internal static bool IsSupported(Avatar? avatar) =>
        avatar && HasMarker(avatar!.transform, Marker);

    /// <summary>
    /// Returns true only when the rig ends up holding the clone, either as its avatar or queued on
    /// deck; any other outcome after the records change is rolled back in finally.
    /// </summary>
    internal static bool TryApply(RigManager? rig, Avatar? avatar, int inches)
    {
        if (hooks == null || applying || pendingSwap != null || inches < MinimumInches ||
            inches > MaximumInches)
            return false;

        applying = true;
        Transform? pollWhilePending = null;
        GameObject? pending = null;
        UltEventHolder? cancel = null;
        GameObject? clone = null;
        Avatar? incomingAvatar = null;
        Transform? coordinator = null;
        Transform? island = null;
        Transform? staging = null;
        // Before the record names are rewritten nothing needs undoing, so early returns skip the
        // rollback.
        bool recordsChanged = false;
        bool accepted = false;
        try
        {
            if (!IsReady(rig, avatar) || !KratosPunchMod.NoFusionSession())
                return false;

            float targetHeight = inches * MetersPerInch;
            // Requests within 5 mm of the current height are ignored; at 2.3368 m, a 92-inch
            // request returns false.
            if (!float.IsFinite(avatar!.height) ||
                MathF.Abs(avatar.height - targetHeight) <= .005f)
                return false;

            coordinator = avatar.transform.Find("NativeHeightCoordinator");
            island = coordinator ? coordinator.Find("HeightIsland") : null;
            if (!island || !coordinator)
                return false;

            GameObject? seedSource = FindSeed(coordinator, avatar);
            Transform phases = island!.Find("Phases");
            UltEventHolder? inspectCommand = FindCommand(phases, "InspectOwnCurrentAvatarAndPhysics");
            UltEventHolder? prepareCommand = FindCommand(phases, "InspectRenameAndPrepareInactiveIncoming");
            UltEventHolder? dispatchCommand = FindCommand(phases, "DispatchPreparedIndex");
            UltEventHolder? pollCommand = FindCommand(phases, "PollRetainedRigAlive");
            pollWhilePending = island.Find("PollWhilePending");
            PhysicsRig physicsRig = rig!.physicsRig;
            Transform? cleanupIsland = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physicsRig);
            UltEventHolder? releaseCommand = FindCommand(
                cleanupIsland, "Entries/ReleaseAfterInternalHeight");
            cancel = FindCommand(island, "CancelPendingHeight");
            pending = island.Find("Pending")?.gameObject;
            staging = island.Find("InactiveIncomingStaging");
            Transform? requestedIndex = FindRecord(island, "RequestedIndex");
            Transform? requestedMeters = FindRecord(island, "RequestedMeters");
            // Every command and record must exist, Pending must be inactive, staging must be empty
            // and the dispatch command must carry no persistent calls, or nothing is changed.
            if (!seedSource || !inspectCommand || !prepareCommand || !dispatchCommand || !pollCommand ||
                !pollWhilePending || !releaseCommand || !cancel || !pending ||
                pending!.activeSelf || !staging || staging!.childCount != 0 ||
                !requestedIndex || !requestedMeters ||
                dispatchCommand!.Event?._PersistentCalls is { Count: > 0 })
                return false;

            Vector3 sourceScale = seedSource!.transform.localScale;
            // The scale components must be finite and positive because they are multiplied by the
            // height factor.
            if (!(FinitePositive(sourceScale.x) && FinitePositive(sourceScale.y)) ||
                !FinitePositive(sourceScale.z))
                return false;

            string originalIndex = requestedIndex!.name;
            string originalMeters = requestedMeters!.name;
            // For 100 inches the index record becomes "24" and the meters record holds the
            // round-trip form of 2.54, written with the invariant culture so the decimal separator
            // does not depend on locale.
            requestedIndex.name = (inches - MinimumInches).ToString(CultureInfo.InvariantCulture);
            requestedMeters.name = targetHeight.ToString("R", CultureInfo.InvariantCulture);
            recordsChanged = true;
            inspectCommand!.Invoke();
            // Inspect signals acceptance by activating Pending; otherwise the names are restored
            // and finally still returns the island.
            if (!pending.activeSelf)
            {
                requestedIndex.name = originalIndex;
                requestedMeters.name = originalMeters;
                return false;
            }

            // Inspect runs arbitrary persistent calls, so the player rig, avatar, parenting and
            // stored references are checked again before cloning.
            if (BoneLib.Player.RigManager != rig || rig!.avatar != avatar ||
                rig._avatarDirty || island.parent != rig.transform ||
                staging.parent != island || staging.childCount != 0 ||
                !MatchesReference(island, "SourceAvatarRef", avatar) ||
                !MatchesReference(island, "RigReference", rig))
                return false;

            // The seed asset is inactive, so the clone is created inactive under staging and must
            // be the staging object's only child.
            clone = UnityEngine.Object.Instantiate(seedSource, staging, false);
            if (!clone || clone.activeSelf || clone.transform.parent != staging ||
                staging.childCount != 1)
                return false;
            // Scales by inches / 92, for example 100 gives about 1.087, 76 about 0.826 and 120
            // about 1.304.
            clone.transform.localScale = sourceScale * (inches / (float)NormalInches);
            incomingAvatar = clone.GetComponent<Avatar>();
            if (!incomingAvatar || !IsSupported(incomingAvatar) ||
                !HasMarker(clone.transform, SeedMarker))
                return false;

            // Turns off PollWhilePending; while the transaction is pending, Update invokes the
            // poll command itself.
            pollWhilePending!.gameObject.SetActive(false);
            // Recorded before prepare runs, so AfterSwitch can match a SwitchAvatar call made
            // during prepare.
            pendingSwap = new Transaction(rig, physicsRig, avatar, incomingAvatar!, coordinator,
                island, pending, pollCommand!, cancel!, releaseCommand!);
            prepareCommand!.Invoke();
            accepted = OwnsIncoming(rig, incomingAvatar);
            return accepted;
        }
        catch (Exception exception)
        {
            // An exception after prepare may still have handed the clone to the rig; in that case
            // it counts as accepted and is not rolled back.
            accepted = OwnsIncoming(rig, incomingAvatar);
            log?.Invoke("Kratos could not start the height change: " +
                exception.GetBaseException().Message);
            return accepted;
        }
        finally
        {
            // Rollback: clear the transaction, cancel while Pending is active, destroy the clone
            // only while it is still inactive under staging and not the rig's avatar, then put the
            // island back.
            if (recordsChanged && !accepted)
            {
                pendingSwap = null;
                try
                {
                    if (pending && pending!.activeSelf && cancel)
                        cancel!.Invoke();
                    if (clone && staging && clone!.transform.parent == staging &&
                        !clone.activeInHierarchy &&
                        !(rig && rig!.avatar && rig.avatar.gameObject == clone))
                        UnityEngine.Object.Destroy(clone);
                    ReturnOrDisposeIsland(island, coordinator, rig);
                }
                catch (Exception exception)
                {
                    log?.Invoke("Kratos could not clear the height request: " +
                        exception.GetBaseException().Message);
                }
            }
            applying = false;
        }
    }

    /// <summary>
    /// The game holds the swap when the rig is marked dirty and the clone is the avatar on deck.
    /// </summary>
    private static bool GameOwnsQueue(RigManager? rig, Avatar? incoming) =>
        rig && incoming && rig!._avatarDirty && rig._avatarOnDeck == incoming;

    private static bool OwnsIncoming(RigManager? rig, Avatar? incoming) =>
        rig && incoming && (rig!.avatar == incoming ||
        GameOwnsQueue(rig, incoming));

    /// <summary>
    /// Harmony postfix: __0 is the Avatar argument and __result the return value. Only a successful
    /// switch to this transaction's clone, on the current player rig with the same physics rig,
    /// fires the release command. pendingSwap is left for Update to settle.
    /// </summary>
    private static void AfterSwitch(RigManager __instance, Avatar __0, bool __result)
    {
        Transaction? transaction = __result ? pendingSwap : null;
        if (transaction == null || __instance != transaction.Rig ||
            __0 != transaction.Incoming)
            return;
        try
        {
            if (__instance && BoneLib.Player.RigManager == __instance &&
                __instance.avatar == __0 &&
                __instance.physicsRig == transaction.Physics &&
                transaction.Source && transaction.ReleaseSource)
                transaction.ReleaseSource!.Invoke();
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos could not release the previous height profile: " +
                exception.GetBaseException().Message);
        }
    }
    internal static void Update()
    {
        Transaction? transaction = pendingSwap;
        if (transaction == null)
            return;

        try
        {
            // Once Pending is gone or inactive, the transaction is settled without cancelling,
            // unless KratosHeightMenuHandoff still tracks a live island, in which case it is kept.
            if (transaction.Island == null || transaction.Pending == null ||
                !transaction.Pending.activeSelf)
            {
                if (!transaction.Island || !KratosHeightMenuHandoff.IsTracking(transaction.Island))
                    Settle(transaction, false);
                return;
            }

            RigManager? rig = transaction.Rig;
            bool gameOwnsTransaction = GameOwnsQueue(rig, transaction.Incoming);
            // When the rig is gone or no longer the player's, a game-queued swap is only
            // forgotten, while any other is cancelled.
            if (!rig || BoneLib.Player.RigManager != rig)
            {
                if (gameOwnsTransaction)
                    pendingSwap = null;
                else
                    Settle(transaction, true);
                return;
            }
            // The game is processing the queued avatar, so there is nothing to poll this time.
            if (gameOwnsTransaction)
                return;

            // The avatar changed to something other than the source or the clone, so the request
            // is cancelled.
            if (!transaction.Incoming || (rig!.avatar != transaction.Source &&
                rig.avatar != transaction.Incoming))
            {
                Settle(transaction, true);
                return;
            }
            transaction.Poll!.Invoke();
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos height request stopped: " + exception.GetBaseException().Message);
            Settle(transaction, true);
        }
    }

    /// <summary>
    /// pendingSwap is cleared first and each step has its own try, so a failing cancel still lets
    /// the island be returned.
    /// </summary>
    private static void Settle(Transaction transaction, bool cancel)
    {
        pendingSwap = null;
        try
        {
            if (cancel && transaction.Pending != null && transaction.Pending!.activeSelf &&
                transaction.Cancel)
                transaction.Cancel!.Invoke();
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos could not cancel the height request: " +
                exception.GetBaseException().Message);
        }
        try
        {
            ReturnOrDisposeIsland(transaction.Island, transaction.Coordinator, transaction.Rig);
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos could not retire the height swap: " +
                exception.GetBaseException().Message);
        }
    }

    private static void ReturnOrDisposeIsland(Transform? island, Transform? coordinator,
        RigManager? rig)
    {
        // Does nothing unless the island is still parented to the rig.
        if (!island || !rig || island!.parent != rig!.transform)
            return;
        // Hides the phase outcome and polling objects and moves the island back under its
        // coordinator; without a coordinator the island is destroyed.
        if (coordinator)
        {
            island.Find("Phases/Committed")?.gameObject.SetActive(false);
            island.Find("Phases/Cancelled")?.gameObject.SetActive(false);
            island.Find("PollWhilePending")?.gameObject.SetActive(false);
            island.SetParent(coordinator, false);
        }
        else
            UnityEngine.Object.Destroy(island.gameObject);
    }

    /// <summary>
    /// Requires the local player's settled, living rig with a supported avatar, the menu open, the
    /// owner ready, the cleanup island's flags in their expected states and a selected level from 1
    /// to 5.
    /// </summary>
    private static bool IsReady(RigManager? rig, Avatar? avatar) =>
        rig && BoneLib.Player.RigManager == rig && avatar && rig!.avatar == avatar &&
        !rig._avatarDirty && rig.physicsRig && rig.health && rig.health.alive &&
        !rig.health.deathIsImminent &&
        KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID) && IsSupported(avatar) &&
        avatar!.transform.Find("KratosNativeMenuIntegration_DRAFT") is { } menu &&
        menu.Find("MenuOpenState")?.gameObject.activeInHierarchy == true &&
        menu.Find("LocalOwnerAndControllerReady") is { } ownerReady &&
        ownerReady.gameObject.activeInHierarchy &&
        KratosPunchMod.FindOwnedCleanupIsland(rig, avatar!, rig.physicsRig!) is { } island &&
        KratosPunchMod.Flag(island, "OwnerValid", true) &&
        KratosPunchMod.Flag(island, "Ready", true) &&
        KratosPunchMod.Flag(island, "SessionActive", true) &&
        KratosPunchMod.Flag(island, "SessionValid", true) &&
        KratosPunchMod.Flag(island, "Busy", false) &&
        KratosPunchMod.Flag(island, "InternalHeightTransition", false) &&
        KratosPunchMod.Record(island, "SelectedLevel") is "1" or "2" or "3" or "4" or "5";

    /// <summary>
    /// The seed is stored as the target of the only persistent call, GetInstanceID, on
    /// KratosHeightSeed. When that target is the avatar itself, which can happen on a clone, the
    /// avatar must carry SeedMarker and the cached seed is used instead. In every case the returned
    /// object must still pass IsSeedAsset.
    /// </summary>
    private static GameObject? FindSeed(Transform coordinator, Avatar avatar)
    {
        UltEventHolder? command = FindCommand(coordinator, "KratosHeightSeed");
        var calls = command?.Event?._PersistentCalls;
        if (calls == null || calls.Count != 1 ||
            calls[0].MethodName != nameof(GameObject.GetInstanceID) ||
            calls[0].Target?.TryCast<GameObject>() is not { } seed || !seed)
            return null;
        if (seed != avatar.gameObject && IsSeedAsset(seed))
            cachedSeed = seed;
        return seed != avatar.gameObject || HasMarker(avatar.transform, SeedMarker)
            ? IsSeedAsset(cachedSeed) ? cachedSeed! : null
            : null;
    }

    /// <summary>
    /// A seed asset is inactive, has no valid scene, carries both markers and has an Avatar
    /// component.
    /// </summary>
    private static bool IsSeedAsset(GameObject? root) =>
        root && !root!.activeSelf && !root.scene.IsValid() &&
        HasMarker(root.transform, Marker) && HasMarker(root.transform, SeedMarker) &&
        root.GetComponent<Avatar>();

    /// <summary>
    /// A marker counts only if the child exists and is itself active.
    /// </summary>
    private static bool HasMarker(Transform root, string name)
    {
        Transform? marker = root.Find(name);
        return marker && marker!.gameObject.activeSelf;
    }

    private static UltEventHolder? FindCommand(Transform? root, string name) =>
        root ? root!.Find(name)?.GetComponent<UltEventHolder>() : null;

    /// <summary>
    /// A record's value is the name of the single child of Variables/&lt;name&gt;; any other child
    /// count gives null.
    /// </summary>
    private static Transform? FindRecord(Transform island, string name) =>
        island.Find("Variables/" + name) is { } cell && cell.childCount == 1 ?
        cell.GetChild(0) : null;

    /// <summary>
    /// Stored references longer than 128 characters are rejected before being compared with the
    /// target's instance ID.
    /// </summary>
    private static bool MatchesReference(Transform island, string name,
        UnityEngine.Object target) =>
        KratosPunchMod.Record(island, name) is { Length: <=128 } reference &&
        KratosPunchMod.ParseReference(reference, target.GetInstanceID());

    private static bool FinitePositive(float value) => float.IsFinite(value) && value > 0f;

    /// <summary>
    /// Holds everything Update, Settle and AfterSwitch need for the single in-flight request.
    /// </summary>
    private sealed record Transaction(RigManager? Rig, PhysicsRig? Physics, Avatar Source,
        Avatar Incoming, Transform? Coordinator, Transform Island, GameObject Pending,
        UltEventHolder Poll, UltEventHolder Cancel, UltEventHolder ReleaseSource);
}
