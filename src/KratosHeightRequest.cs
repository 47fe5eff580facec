/*
 * Resizes a supported avatar by driving a chain of UltEvent commands stored in the avatar's own
 * hierarchy, then letting the game's stock avatar switch commit the result. TryApply checks
 * readiness, writes the request into record object names, runs the inspect phase, places an
 * inactive scaled copy of a seed avatar in a staging slot, and runs the prepare phase, keeping
 * everything in one static pendingSwap transaction. A Harmony postfix on RigManager.SwitchAvatar
 * fires the release command once the game commits the copy. Update polls the transaction each
 * tick, and Settle cancels it and parks or destroys the island.
 */
using HarmonyLib;
using UnityEngine;
using System;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using BoneLib;               // Player.RigManager
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion {
    internal static class KratosHeightRequest {
        /// <summary>
        /// The request becomes an index of inches minus MinimumInches, so 76 maps to 0 and 120 maps
        /// to 44, and the clone's scale is the seed scale times inches/92.
        /// </summary>
        internal const int MinimumInches = 76;
        internal const int NormalInches = 92;
        internal const int MaximumInches = 120;
        internal const float MetersPerInch = 0.0254f;
        /// <summary>
        /// These are names of child objects that act as markers; HasMarker counts one only while it
        /// is active itself.
        /// </summary>
        private const string Marker = "KratosDynamicHeight";
        private const string SeedMarker = "KratosDynamicHeightSeed";
        /// <summary>
        /// Holds everything needed to poll, cancel or release one in-flight swap; while the Pending
        /// object is active, the request is live.
        /// </summary>
        private sealed record Transaction(RigManager Rig, PhysicsRig Physics, Avatar Source, Avatar Incoming,
            Transform Coordinator, Transform Island, GameObject Pending, UltEventHolder Poll,
            UltEventHolder Cancel, UltEventHolder ReleaseSource);
        private static Action<string> log;
        private static HarmonyLib.Harmony hooks;
        /// <summary>
        /// Holds the last inactive, scene-less seed asset seen by FindSeed; FindSeed only ever
        /// returns this cached object.
        /// </summary>
        private static GameObject cachedSeed;
        /// <summary>
        /// While pendingSwap is non-null, new requests are refused; applying blocks re-entry while
        /// TryApply is running, including calls made from the commands it invokes.
        /// </summary>
        private static Transaction pendingSwap;
        private static bool applying;

        internal static void Install(Action<string> logger) {
            // Repeat calls do nothing. A non-null hooks is the only sign of a successful install,
            // and TryApply checks it.
            if (hooks != null) return;
            var patcher = new HarmonyLib.Harmony("norletec.kratos.compactheight");
            try {
                var avatarSwitch = AccessTools.DeclaredMethod(typeof(RigManager), "SwitchAvatar",
                    new[] { typeof(Avatar) });
                // Only the bool-returning Avatar overload is patched, because AfterSwitch reads
                // __result as a bool.
                if (avatarSwitch?.ReturnType != typeof(bool))
                    throw new MissingMethodException("Expected the stock Avatar overload of RigManager.SwitchAvatar.");
                patcher.Patch(avatarSwitch,
                    postfix: new HarmonyMethod(typeof(KratosHeightRequest), nameof(AfterSwitch)));
                hooks = patcher;
                log = logger;
            } catch (Exception e) {
                // On failure the patcher unpatches itself and hooks stays null, so every later
                // TryApply returns false.
                patcher.UnpatchSelf(); logger("Kratos height changes unavailable: " + e.GetBaseException().Message);
            }
        }

        internal static void Uninstall() {
            var pending = pendingSwap;
            // If the game already has the clone queued, the swap is left to the game; otherwise
            // the request is cancelled and its island is parked.
            if (pending != null && !GameOwnsQueue(pending.Rig, pending.Incoming))
                Settle(pending, true);
            pendingSwap = null;
            hooks?.UnpatchSelf(); hooks = null; log = null; cachedSeed = null;
        }

        internal static bool IsSupported(Avatar avatar) => avatar &&
            HasMarker(avatar.transform, Marker);

        /// <summary>
        /// Returns true only when the game ends up holding the clone, either queued or committed;
        /// every other outcome is rolled back in finally.
        /// </summary>
        internal static bool TryApply(RigManager rig, Avatar avatar, int inches) {
            if (hooks == null || applying || pendingSwap != null
                || inches < MinimumInches || inches > MaximumInches) return false;
            applying = true;
            Transform staging = null; GameObject pending = null; UltEventHolder cancel = null; GameObject clone = null;
            Avatar incoming = null;
            Transform coordinator = null, island = null;
            bool armed = false, owned = false;
            try {
                if (!IsReady(rig, avatar) || !KratosPunchMod.NoFusionSession()) return false;
                float meters = inches * MetersPerInch;
                // A request within 5 mm of the current height is refused; for example, asking for
                // 100 inches (2.54 m) when the avatar is already 2.54 m does nothing.
                if (!float.IsFinite(avatar.height) || Mathf.Abs(avatar.height - meters) <= .005f) return false;

                coordinator = avatar.transform.Find("NativeHeightCoordinator");
                island = coordinator ? coordinator.Find("HeightIsland") : null;
                if (!island || !coordinator) return false;
                GameObject source = FindSeed(coordinator, avatar);
                Transform phases = island.Find("Phases");
                UltEventHolder inspect = FindCommand(phases, "InspectOwnCurrentAvatarAndPhysics");
                UltEventHolder prepare = FindCommand(phases, "InspectRenameAndPrepareInactiveIncoming");
                UltEventHolder dispatch = FindCommand(phases, "DispatchPreparedIndex");
                UltEventHolder poll = FindCommand(phases, "PollRetainedRigAlive");
                Transform pollWhilePending = island.Find("PollWhilePending");
                var physics = rig.physicsRig;
                UltEventHolder release = FindCommand(KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics),
                    "Entries/ReleaseAfterInternalHeight");
                cancel = FindCommand(island, "CancelPendingHeight");
                pending = island.Find("Pending")?.gameObject;
                staging = island.Find("InactiveIncomingStaging");
                Transform requestedIndex = FindRecord(island, "RequestedIndex");
                Transform requestedMeters = FindRecord(island, "RequestedMeters");
                // The checks in this condition change nothing. Pending must still be inactive,
                // staging must be empty, and dispatch must have no persistent calls yet.
                if (!source || !inspect || !prepare || !dispatch || !poll || !pollWhilePending || !release
                    || !cancel || !pending || pending.activeSelf || !staging || staging.childCount != 0
                    || !requestedIndex || !requestedMeters
                    || dispatch.Event?._PersistentCalls is { Count: > 0 })
                    return false;

                Vector3 seedScale = source.transform.localScale;
                if (!FinitePositive(seedScale.x) || !FinitePositive(seedScale.y) || !FinitePositive(seedScale.z))
                    return false;
                // The values are passed by renaming the single child of each record. Invariant
                // culture keeps the decimal point fixed, and "R" round-trips the float; 100 inches
                // gives index "24".
                string oldIndex = requestedIndex.name, oldMeters = requestedMeters.name;
                requestedIndex.name = (inches - MinimumInches).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                requestedMeters.name = meters.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                // From here on, armed makes finally clean up on failure. The inspect command is
                // expected to activate pending; if it does not, the names are restored.
                armed = true; inspect.Invoke();
                if (!pending.activeSelf) {
                    requestedIndex.name = oldIndex; requestedMeters.name = oldMeters;
                    return false;
                }
                // These are checked again after inspect because the invoked commands can change
                // the rig, the avatar, the island's parent or the recorded references.
                if (Player.RigManager != rig || rig.avatar != avatar || rig._avatarDirty
                    || island.parent != rig.transform || staging.parent != island || staging.childCount != 0
                    || !MatchesReference(island, "SourceAvatarRef", avatar)
                    || !MatchesReference(island, "RigReference", rig))
                    return false;

                // worldPositionStays is false, so the clone keeps the seed's local transform, and
                // it stays inactive because the seed itself is inactive.
                clone = UnityEngine.Object.Instantiate(source, staging, false);
                if (!clone || clone.activeSelf || clone.transform.parent != staging || staging.childCount != 1)
                    return false;
                // With a seed scale of 1, a request of 120 inches gives about 1.304 and 76 inches
                // gives about 0.826.
                clone.transform.localScale = seedScale * (inches / (float)NormalInches);
                incoming = clone.GetComponent<Avatar>();
                if (!incoming || !IsSupported(incoming) || !HasMarker(clone.transform, SeedMarker)) return false;

                // Update drives the poll command from now on. pendingSwap is set before prepare
                // runs, so a SwitchAvatar call made during prepare already matches this
                // transaction in AfterSwitch.
                pollWhilePending.gameObject.SetActive(false);
                pendingSwap = new Transaction(rig, physics, avatar, incoming, coordinator, island, pending,
                    poll, cancel, release);
                prepare.Invoke();
                owned = OwnsIncoming(rig, incoming);
                return owned;
            } catch (Exception e) {
                // Prepare may have handed the clone to the game before it threw, so ownership is
                // checked again rather than assumed to be false.
                owned = OwnsIncoming(rig, incoming);
                log?.Invoke("Kratos could not start the height change: " + e.GetBaseException().Message);
                return owned;
            } finally {
                // The clone is destroyed only if it is still inactive under staging and is not the
                // rig's avatar, so a body the game took is never removed.
                if (armed && !owned) {
                    pendingSwap = null;
                    try {
                        if (pending && pending.activeSelf && cancel) cancel.Invoke();
                        if (clone && staging && clone.transform.parent == staging && !clone.activeInHierarchy
                            && (!rig || !rig.avatar || rig.avatar.gameObject != clone))
                            UnityEngine.Object.Destroy(clone);
                        ReturnOrDisposeIsland(island, coordinator, rig);
                    } catch (Exception e) { log?.Invoke("Kratos could not clear the height request: " + e.GetBaseException().Message); }
                }
                applying = false;
            }
        }

        /// <summary>
        /// The game owns the queue when its dirty flag is set and the clone is the on-deck avatar.
        /// </summary>
        private static bool GameOwnsQueue(RigManager rig, Avatar incoming)
            => rig && incoming && rig._avatarDirty && rig._avatarOnDeck == incoming;

        // The game queue is the first owner of a valid candidate and the committed
        // body once a stock switch succeeds.
        private static bool OwnsIncoming(RigManager rig, Avatar incoming)
            => rig && incoming && (rig.avatar == incoming || GameOwnsQueue(rig, incoming));

        /// <summary>
        /// Acts only on a successful switch to this transaction's clone on its own rig. The source
        /// is released only when the local rig now wears the clone with the same physics rig, and
        /// pendingSwap stays set so Update can settle it.
        /// </summary>
        private static void AfterSwitch(RigManager __instance, Avatar __0, bool __result) {
            if (!__result || pendingSwap is not { } transaction
                || __instance != transaction.Rig
                || __0 != transaction.Incoming) return;
            try {
                if (__instance && Player.RigManager == __instance
                    && __instance.avatar == __0
                    && __instance.physicsRig == transaction.Physics
                    && transaction.Source && transaction.ReleaseSource)
                    transaction.ReleaseSource.Invoke();
            } catch (Exception e) {
                log?.Invoke("Kratos could not release the previous height profile: "
                    + e.GetBaseException().Message);
            }
        }

        internal static void Update() {
            if (pendingSwap is not { } transaction) return;
            try {
                // An inactive pending means the phases have finished. The transaction is retired
                // without cancelling, unless the menu handoff is still tracking the island, in
                // which case it is kept.
                if (!transaction.Island || !transaction.Pending || !transaction.Pending.activeSelf) {
                    if (!transaction.Island || !KratosHeightMenuHandoff.IsTracking(transaction.Island))
                        Settle(transaction, false);
                    return;
                }
                // Do not poll while the game may be holding a dirty profile below.
                var rig = transaction.Rig; bool owned = GameOwnsQueue(rig, transaction.Incoming);
                if (!rig || Player.RigManager != rig) {
                    // When the rig is no longer the local player's, a swap the game has queued is
                    // dropped without cancelling; any other swap is cancelled.
                    if (owned) pendingSwap = null; else Settle(transaction, true);
                    return;
                }
                if (owned) return;
                // If the avatar is neither the source nor the clone, something else has replaced
                // it, so the request is cancelled.
                if (!transaction.Incoming || (rig.avatar != transaction.Source
                    && rig.avatar != transaction.Incoming)) {
                    Settle(transaction, true); return;
                }
                transaction.Poll.Invoke();
            } catch (Exception e) {
                log?.Invoke("Kratos height request stopped: " + e.GetBaseException().Message);
                // Any exception while polling cancels the request and retires its island.
                Settle(transaction, true);
            }
        }

        private static void Settle(Transaction transaction, bool cancel) {
            // pendingSwap is cleared first so that no later tick or postfix acts on this
            // transaction. Each step has its own catch, so a failed cancel still retires the
            // island.
            pendingSwap = null;
            try { if (cancel && transaction.Pending && transaction.Pending.activeSelf && transaction.Cancel) transaction.Cancel.Invoke(); }
            catch (Exception e) { log?.Invoke("Kratos could not cancel the height request: " + e.GetBaseException().Message); }
            try { ReturnOrDisposeIsland(transaction.Island, transaction.Coordinator, transaction.Rig); }
            catch (Exception e) { log?.Invoke("Kratos could not retire the height swap: " + e.GetBaseException().Message); }
        }

        // Park the island back under its coordinator; without one, destroy it.
        private static void ReturnOrDisposeIsland(Transform island, Transform coordinator, RigManager rig) {
            // Only an island still directly under the rig is touched. The phase markers and
            // polling are switched off before reparenting, so the parked island is ready for the
            // next request.
            if (!island || !rig || island.parent != rig.transform) return;
            if (coordinator) {
                island.Find("Phases/Committed")?.gameObject.SetActive(false);
                island.Find("Phases/Cancelled")?.gameObject.SetActive(false);
                island.Find("PollWhilePending")?.gameObject.SetActive(false);
                island.SetParent(coordinator, false);
            } else UnityEngine.Object.Destroy(island.gameObject);
        }

        private static bool IsReady(RigManager rig, Avatar avatar) {
            // Requires the local, living rig with a clean avatar, a supported crate barcode and
            // the marker, and the menu open with its owner ready.
            if (!rig || Player.RigManager != rig || !avatar || rig.avatar != avatar || rig._avatarDirty
                || !rig.physicsRig || !rig.health || !rig.health.alive || rig.health.deathIsImminent
                || (!KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID) || !IsSupported(avatar))) return false;
            var integration = avatar.transform.Find("KratosNativeMenuIntegration_DRAFT");
            if (!integration || integration.Find("MenuOpenState")?.gameObject.activeInHierarchy != true
                || integration.Find("LocalOwnerAndControllerReady")?.gameObject.activeInHierarchy != true) return false;
            var island = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, rig.physicsRig);
            // The cleanup island must report a valid, ready, active session that is not busy and
            // not already in a height transition, with a selected level from 1 to 5.
            bool ready = island && KratosPunchMod.Flag(island, "OwnerValid", true)
                && KratosPunchMod.Flag(island, "Ready", true) && KratosPunchMod.Flag(island, "SessionActive", true)
                && KratosPunchMod.Flag(island, "SessionValid", true) && KratosPunchMod.Flag(island, "Busy", false)
                && KratosPunchMod.Flag(island, "InternalHeightTransition", false);
            if (ready) {
                string level = KratosPunchMod.Record(island, "SelectedLevel");
                ready = level is "1" or "2" or "3" or "4" or "5";
            }
            return ready;
        }

        private static GameObject FindSeed(Transform coordinator, Avatar avatar) {
            var command = FindCommand(coordinator, "KratosHeightSeed");
            var calls = command ? command.Event?._PersistentCalls : null;
            // The seed is the Target of the command's single persistent GetInstanceID call; any
            // other call layout yields no seed.
            GameObject seed = calls?.Count == 1 && calls[0].MethodName == "GetInstanceID"
                ? calls[0].Target?.TryCast<GameObject>() : null;
            if (!seed) return null;
            if (seed != avatar.gameObject && IsSeedAsset(seed)) cachedSeed = seed;
            // Accept the permanently inactive source. Otherwise, fall back only to
            // a proven source-equivalent inactive seed retained by this object.
            if (seed == avatar.gameObject && !HasMarker(avatar.transform, SeedMarker)) return null;
            return IsSeedAsset(cachedSeed) ? cachedSeed : null;
        }

        /// <summary>
        /// A seed asset is inactive, belongs to no valid scene, carries both markers and has an
        /// Avatar component.
        /// </summary>
        private static bool IsSeedAsset(GameObject root) => root && !root.activeSelf
            && !root.scene.IsValid() && HasMarker(root.transform, Marker)
            && HasMarker(root.transform, SeedMarker) && root.GetComponent<Avatar>();

        private static bool HasMarker(Transform root, string name) {
            var marker = root.Find(name); return marker && marker.gameObject.activeSelf;
        }

        private static UltEventHolder FindCommand(Transform root, string name)
            => root ? root.Find(name)?.GetComponent<UltEventHolder>() : null;

        private static Transform FindRecord(Transform island, string name) {
            var group = island.Find("Variables/" + name);
            // A record is valid only when its group has exactly one child, whose name carries the
            // value.
            return group && group.childCount == 1 ? group.GetChild(0) : null;
        }

        private static bool MatchesReference(Transform island, string name, UnityEngine.Object target)
            => KratosPunchMod.Record(island, name) is string text && text.Length <= 128
                && KratosPunchMod.ParseReference(text, target.GetInstanceID());

        private static bool FinitePositive(float value) => float.IsFinite(value) && value > 0f;
    }
}
