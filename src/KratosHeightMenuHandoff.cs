/*
 * Watches the local player's avatar swaps and, when a supported avatar is being swapped for a
 * resized copy while its power menu is open, reopens that menu on the new avatar once the swap
 * settles. A Harmony prefix on RigManager.SwapAvatar checks the rig, the open menu, the session
 * flags and a single pending height transaction, then stores a Handoff snapshot in the shared
 * pending field. Update must then be polled. It drops the snapshot on any mismatch, expiry or
 * exception, and waits while the swap is still dirty or uncommitted. It fires the new avatar's
 * OpenMenu event at most once, after the height and session checks pass. Install must run first,
 * and Uninstall clears every piece of shared state.
 */
using HarmonyLib;

using System.Globalization;
using System.Reflection;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;

using UnityEngine;

using Avatar = Il2CppSLZ.VRMK.Avatar;
using Object = UnityEngine.Object;

namespace KratosPunchCompanion;

internal static class KratosHeightMenuHandoff
{
    /// <summary>
    /// Immutable capture taken before the swap; Island holds the height transaction transform found
    /// beside the avatars, not the cleanup island, so IsTracking and the Status reads in Update
    /// refer to that transaction.
    /// </summary>
    private sealed record Handoff(
        RigManager Rig, PhysicsRig Physics, Avatar Source, Avatar Destination,
        Transform Island, GameObject SourceOpen, GameObject SourcePanel,
        string Level, float Height, float Expires);

    private const string MenuPath = "KratosNativeMenuIntegration_DRAFT";

    private const string PanelName = "KratosPowerMenu";

    /// <summary>
    /// Status both the transaction and Update treat as "swap requested but not yet committed".
    /// </summary>
    private const string Waiting = "waiting-for-native-avatar-and-profile";

    /// <summary>
    /// Shared tolerance in meters, used both when validating the requested height and when
    /// comparing it with the new avatar's actual height.
    /// </summary>
    private const float HeightTolerance = 0.005f;

    private const float Timeout = 5f;

    /// <summary>
    /// Non-null only after a successful patch; it serves as the installed flag that BeforeSwap
    /// checks.
    /// </summary>
    private static Harmony hooks;

    private static System.Action<string> log;

    private static Handoff pending;

    /// <summary>
    /// Idempotent. The logger and the Harmony instance are stored only after the patch succeeds; on
    /// failure the partial patch is removed and the reason goes to the supplied logger alone.
    /// </summary>
    internal static void Install(System.Action<string> logger)
    {
        if (hooks != null)
        {
            return;
        }

        Harmony candidate = new("norletec.kratos.heightmenu");
        try
        {
            MethodInfo original = AccessTools.DeclaredMethod(
                typeof(RigManager),
                nameof(RigManager.SwapAvatar),
                new[] { typeof(Avatar) });
            // A missing method yields a null ReturnType, which also fails this test, so an absent
            // overload and one with an unexpected signature both end in the catch.
            if (original?.ReturnType != typeof(void))
            {
                throw new System.MissingMethodException(
                    "Expected the stock Avatar overload of RigManager.SwapAvatar.");
            }

            candidate.Patch(original, prefix: new HarmonyMethod(
                typeof(KratosHeightMenuHandoff), nameof(BeforeSwap)));
            log = logger;
            hooks = candidate;
        }
        catch (System.Exception exception)
        {
            candidate.UnpatchSelf();
            logger(
                "Kratos height menu handoff unavailable: " +
                exception.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    {
        // Clearing pending first means a later Update call returns at once.
        pending = null;
        hooks?.UnpatchSelf();
        hooks = null;
        log = null;
    }

    /// <summary>
    /// True only while a captured snapshot refers to exactly this transaction transform.
    /// </summary>
    internal static bool IsTracking(Transform island)
    {
        return pending?.Island == island;
    }

    /// <summary>
    /// Prefix with a void return, so it never blocks the original swap; __0 is the incoming avatar.
    /// Any swap on the local rig discards an earlier snapshot before its checks begin.
    /// </summary>
    private static void BeforeSwap(RigManager __instance, Avatar __0)
    {
        try
        {
            if (hooks == null || __instance == null ||
                BoneLib.Player.RigManager != __instance)
            {
                return;
            }

            pending = null;
            RigManager rig = __instance;
            Avatar source = rig.avatar;
            PhysicsRig physics = rig.physicsRig;
            // The incoming avatar must be a different, still inactive, direct child of the rig,
            // and no swap may already be pending on the rig.
            if (!source || !__0 || source == __0 || !physics ||
                rig._avatarDirty || !LivingKratos(rig) ||
                __0.gameObject.activeSelf ||
                __0.transform.parent != rig.transform)
            {
                return;
            }

            Transform menu = source.transform.Find(MenuPath);
            Transform openState = menu ? menu.Find("MenuOpenState") : null;
            // The menu counts as open only when MenuOpenState is active and the single panel that
            // OpenMenu enables is also active.
            if (!openState || !openState.gameObject.activeInHierarchy ||
                !TryFindMenuCommand(menu, out _, out GameObject panel) ||
                !panel.activeInHierarchy)
            {
                return;
            }

            Transform island = KratosPunchMod.FindOwnedCleanupIsland(rig, source, physics);
            string level = island
                ? KratosPunchMod.Record(island, "SelectedLevel")
                : null;
            // SelectedLevel must be exactly one of the strings "1" to "5"; any other text,
            // including "01", stops the handoff.
            if (!island || !KratosPunchMod.Flag(island, "InternalHeightTransition", true) ||
                !KratosPunchMod.Flag(island, "SessionActive", true) ||
                level is not ("1" or "2" or "3" or "4" or "5"))
            {
                return;
            }

            Transform transaction = FindHeightTransaction(rig, source, __0);
            float now = Time.realtimeSinceStartup;
            if (!transaction ||
                !TryGetHeightRequest(
                    transaction,
                    now,
                    out float height,
                    out float expires))
            {
                return;
            }

            // The destination must carry its own authorized cleanup island that points back to
            // itself, names the same level and has the same expiry text as the transaction. These
            // are ordinal string comparisons, so "5" and "5.0" differ.
            Transform handoff = __0.transform.Find("NativePowerProfiles/CleanupIsland");
            if (!handoff ||
                !KratosPunchMod.Flag(handoff, "TransferAuthorized", true) ||
                !MatchesReference(handoff, "TransferSelfRef", __0) ||
                KratosPunchMod.Record(handoff, "TransferLevel") != level ||
                KratosPunchMod.Record(handoff, "TransferExpires") !=
                KratosPunchMod.Record(transaction, "Expiry"))
            {
                return;
            }

            pending = new Handoff(
                rig,
                physics,
                source,
                __0,
                transaction,
                openState.gameObject,
                panel,
                level,
                height,
                expires);
        }
        catch (System.Exception exception)
        {
            pending = null;
            log?.Invoke(
                "Kratos height menu handoff skipped: " +
                exception.GetBaseException().Message);
        }
    }

    internal static void Update()
    {
        // Working from a local copy keeps every check on one snapshot even when pending is cleared
        // partway through.
        Handoff snapshot = pending;
        if (snapshot == null)
        {
            return;
        }

        try
        {
            RigManager rig = BoneLib.Player.RigManager;
            // Any change of rig or physics rig, death, a destroyed transaction or destination, or
            // expiry ends the handoff for good.
            if (!rig || rig != snapshot.Rig ||
                !LivingKratos(rig) ||
                rig.physicsRig != snapshot.Physics ||
                !snapshot.Island || !snapshot.Destination ||
                Time.realtimeSinceStartup >= snapshot.Expires)
            {
                pending = null;
                return;
            }

            string status = KratosPunchMod.Record(snapshot.Island, "Status");
            Avatar current = rig.avatar;
            // The swap has not taken effect yet. Waiting continues only while the transaction is
            // still waiting and the old menu is still open.
            if (current == snapshot.Source)
            {
                if (status != Waiting ||
                    !snapshot.SourceOpen ||
                    !snapshot.SourceOpen.activeInHierarchy ||
                    !snapshot.SourcePanel ||
                    !snapshot.SourcePanel.activeInHierarchy)
                {
                    pending = null;
                }
                return;
            }

            if (current != snapshot.Destination ||
                (status != Waiting && status != "committed"))
            {
                pending = null;
                return;
            }

            // The right avatar is present but still settling, so Update returns without clearing
            // and retries on a later call.
            if (rig._avatarDirty || status != "committed")
            {
                return;
            }

            // For example, a snapshot height of 1.9304 and an actual height of 1.9330 differ by
            // 0.0026, which is within 0.005, so the handoff proceeds.
            float height = current.height;
            if (!float.IsFinite(height) ||
                System.MathF.Abs(height - snapshot.Height) > HeightTolerance)
            {
                pending = null;
                return;
            }

            Transform island = KratosPunchMod.FindOwnedCleanupIsland(
                rig,
                current,
                snapshot.Physics);
            Transform menu = current.transform.Find(MenuPath);
            // Readiness failures return without clearing pending, so the check repeats until the
            // captured expiry passes.
            if (!island || !menu || !menu.gameObject.activeInHierarchy ||
                !KratosPunchMod.Flag(island, "OwnerValid", true) ||
                !KratosPunchMod.Flag(island, "Ready", true) ||
                !KratosPunchMod.Flag(island, "SessionActive", true) ||
                !KratosPunchMod.Flag(island, "SessionValid", true) ||
                KratosPunchMod.Record(island, "SelectedLevel") != snapshot.Level ||
                !Active(menu, "LocalOwnerAndControllerReady"))
            {
                return;
            }

            // Cleared before invoking, so the open command fires at most once. A menu that is
            // already open, or that has no unambiguous open command, ends the handoff quietly.
            pending = null;
            if (Active(menu, "MenuOpenState") ||
                !TryFindMenuCommand(
                    menu,
                    out UltEventHolder open,
                    out _))
            {
                return;
            }

            open.Invoke();
        }
        catch (System.Exception exception)
        {
            pending = null;
            log?.Invoke(
                "Kratos height menu handoff stopped: " +
                exception.GetBaseException().Message);
        }
    }

    private static bool LivingKratos(RigManager rig)
    {
        Health health = rig.health;
        // The Unity bool conversion rejects a missing or destroyed Health, and a null crate or
        // barcode passes null to the support check.
        return health && health.alive && !health.deathIsImminent &&
            KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID);
    }

    /// <summary>
    /// Scans only the rig's direct children and returns a transaction only when exactly one child
    /// matches. A second match returns null, and so does no match.
    /// </summary>
    private static Transform FindHeightTransaction(
        RigManager rig,
        Avatar source,
        Avatar destination)
    {
        Transform parent = rig.transform;
        Transform result = null;
        for (int index = 0; index < parent.childCount; index++)
        {
            Transform child = parent.GetChild(index);
            if (!child ||
                child.name != "HeightIsland" ||
                !Active(child, "Pending") ||
                KratosPunchMod.Record(child, "Status") != Waiting ||
                !MatchesReference(child, "SourceAvatarRef", source) ||
                !MatchesReference(child, "IncomingAvatarRef", destination) ||
                !MatchesReference(child, "IncomingRootRef", destination.gameObject) ||
                !MatchesReference(child, "RigReference", rig))
            {
                continue;
            }

            if (result)
            {
                return null;
            }
            result = child;
        }
        return result;
    }

    private static bool TryGetHeightRequest(
        Transform island,
        float now,
        out float height,
        out float expires)
    {
        // The out values are zeroed so that every false return leaves them defined.
        height = 0f;
        expires = 0f;
        // NumberStyles.None rejects signs and whitespace. The height must equal (76 + index) ×
        // 0.0254 within tolerance: index 0 gives 1.9304, index 10 gives 2.1844 and index 44 gives
        // 3.048.
        if (!int.TryParse(
                KratosPunchMod.Record(island, "RequestedIndex"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int index) ||
            index is < 0 or > 44 ||
            !float.TryParse(
                KratosPunchMod.Record(island, "RequestedMeters"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out height) ||
            !float.IsFinite(height) ||
            System.MathF.Abs(height - (KratosHeightRequest.MinimumInches + index)
                * KratosHeightRequest.MetersPerInch) > HeightTolerance ||
            !float.TryParse(
                KratosPunchMod.Record(island, "Expiry"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out float requestedExpires) ||
            !float.IsFinite(requestedExpires) ||
            !float.IsFinite(now) ||
            requestedExpires <= now)
        {
            return false;
        }

        // The expiry is capped at five seconds from now. With now = 100 and a requested expiry of
        // 120, the result is 105.
        expires = System.MathF.Min(requestedExpires, now + Timeout);
        return true;
    }

    private static bool MatchesReference(
        Transform island,
        string record,
        Object value)
    {
        string reference = KratosPunchMod.Record(island, record);
        // References longer than 128 characters are rejected before parsing; a null value throws
        // in GetInstanceID and lands in the caller's catch.
        return reference != null &&
            reference.Length <= 128 &&
            KratosPunchMod.ParseReference(reference, value.GetInstanceID());
    }

    private static bool Active(Transform parent, string path)
    {
        Transform child = parent.Find(path);
        return child && child.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Finds the OpenMenu event holder, which may have 1 to 32 persistent calls. It succeeds only
    /// when exactly one call is SetActive(true) on an object named KratosPowerMenu. open can be set
    /// even when the method returns false.
    /// </summary>
    internal static bool TryFindMenuCommand(
        Transform menu,
        out UltEventHolder open,
        out GameObject panel)
    {
        open = menu.Find("OpenMenu")?.GetComponent<UltEventHolder>();
        panel = null;
        var calls = open ? open.Event?._PersistentCalls : null;
        if (calls == null || calls.Count == 0 || calls.Count > 32)
        {
            return false;
        }

        for (int index = 0; index < calls.Count; index++)
        {
            PersistentCall call = calls[index];
            Il2CppReferenceArray<PersistentArgument> arguments = call.PersistentArguments;
            if (call.MethodName != "SetActive" || arguments == null ||
                arguments.Length != 1 || !arguments[0].Bool)
            {
                continue;
            }

            // TryCast gives null for targets that are not GameObjects, and the Unity bool check
            // also rejects destroyed objects.
            GameObject candidate = call.Target?.TryCast<GameObject>();
            if (candidate == null || !candidate || candidate.name != PanelName)
            {
                continue;
            }
            if (panel)
            {
                return false;
            }
            panel = candidate;
        }
        // The implicit Unity conversion makes this true only for a found, live panel.
        return panel;
    }
}
