/*
 * Adds an on/off switch to a supported avatar's in-game menu on Android. While the switch is on in
 * a solo session, it skips the face-attach method so a creature cannot latch onto the local
 * player's head. Install patches that method with a Harmony prefix. Update then polls four times a
 * second, drops the binding when the rig or avatar changes, finds the menu button and its two
 * native pointers, and hooks their press events. A press flips the mode through SetMode, which
 * also rewrites the label, and the prefix reads the shared binding to decide. ClearBinding removes
 * the listeners and restores the label whenever anything drifts or fails.
 */
using System;
using Il2CppSLZ.Marrow;

namespace KratosPunchCompanion;

internal static class KratosGrabGuard
{
    private const string MenuPath = "KratosNativeMenuIntegration_DRAFT";
    private const string PanelPath = "KratosPowerMenu";
    private const string ButtonPath = "KnockbackPlaceholder/KnockbackButton";
    /// <summary>
    /// OriginalLabel marks the button as unclaimed: TryBind binds only while the label still equals
    /// it, and ClearBinding writes it back only over one of the three labels below.
    /// </summary>
    private const string OriginalLabel = "KNOCKBACK\nLATER";
    private const string OffLabel = "KNOCKBACK\n(NPC) OFF";
    private const string OnLabel = "KNOCKBACK\n(NPC) ON";
    private const string SoloLabel = "KNOCKBACK\n(NPC) SOLO";

    /// <summary>
    /// One native pointer's press event plus the marker objects AfterNativePress checks; Callback
    /// keeps the exact delegate instance so Unsubscribe can remove it.
    /// </summary>
    private sealed class PointerBinding
    {
        public readonly Il2CppUltEvents.UltEvent Press;
        public readonly UnityEngine.GameObject Unconsumed, ValidHit;
        public readonly UnityEngine.Transform Point;
        public Il2CppSystem.Action Callback;
        public PointerBinding(Il2CppUltEvents.UltEvent press, UnityEngine.GameObject unconsumed,
            UnityEngine.GameObject validHit, UnityEngine.Transform point)
        {
            Press = press; Unconsumed = unconsumed; ValidHit = validHit; Point = point;
        }
    }

    /// <summary>
    /// Snapshot of the rig, avatar, physics rig and menu objects at bind time; later checks compare
    /// live objects against these references to detect a swap. On is the guard switch, Solo the
    /// session state the label last showed.
    /// </summary>
    private sealed class MenuBinding
    {
        public readonly RigManager Rig;
        public readonly Il2CppSLZ.VRMK.Avatar Avatar;
        public readonly PhysicsRig Physics;
        public readonly UnityEngine.Transform Menu, Panel;
        public readonly UnityEngine.RectTransform Button;
        public readonly UnityEngine.UI.Text Label;
        public readonly PointerBinding Left, Right;
        public bool On, Solo;
        /// <summary>
        /// LastPressFrame starts at -1 so a press on frame 0 is never taken for a repeat.
        /// </summary>
        public int LastPressFrame;
        public MenuBinding(RigManager rig, Il2CppSLZ.VRMK.Avatar avatar, PhysicsRig physics, UnityEngine.Transform menu,
            UnityEngine.Transform panel, UnityEngine.RectTransform button, UnityEngine.UI.Text label,
            PointerBinding left, PointerBinding right)
        {
            Rig = rig; Avatar = avatar; Physics = physics; Menu = menu; Panel = panel; Button = button; Label = label;
            Left = left; Right = right; LastPressFrame = -1;
        }
    }

    /// <summary>
    /// A non-null hooks means the patch succeeded; every entry point treats null as disabled.
    /// </summary>
    private static HarmonyLib.Harmony hooks;
    private static Action<string> log;
    private static MenuBinding binding;
    private static Il2CppSLZ.VRMK.Avatar observedAvatar;
    /// <summary>
    /// nextCheck is a Stopwatch timestamp; zero lets the first Update run at once.
    /// </summary>
    private static long nextCheck;
    /// <summary>
    /// bindAttempts caps TryBind polls per avatar change: 24 polls a quarter second apart is about
    /// six seconds.
    /// </summary>
    private static int bindAttempts;

    internal static bool IsLocalGuardOn
    {
        // Reads binding once into a local so a ClearBinding in between cannot null it mid-check;
        // any exception reads as off.
        get { var current = binding; try { return hooks != null && current != null && current.On && current.Solo && OwnsCurrentSession(current) && KratosPunchMod.NoFusionSession(); } catch { return false; } }
    }

    internal static void Install(Action<string> logger)
    {
        // Runs once, and only on Android.
        if (hooks != null || UnityEngine.Application.platform != UnityEngine.RuntimePlatform.Android) return;
        var candidate = new HarmonyLib.Harmony("example.kratos.grabguard");
        try
        {
            var method = HarmonyLib.AccessTools.DeclaredMethod(typeof(Il2CppSLZ.Bonelab.BehaviourCrablet), "AttachToFace",
                new[] { typeof(UnityEngine.Rigidbody), typeof(Il2CppSLZ.Marrow.AI.TriggerRefProxy), typeof(bool), typeof(bool) });
            // A missing method gives a null return type, so this throws too; the catch unpatches
            // and leaves the guard disabled.
            if (method?.ReturnType != typeof(bool)) throw new MissingMethodException("Expected the stock Crablet face attachment method.");
            candidate.Patch(method, prefix: new HarmonyLib.HarmonyMethod(typeof(KratosGrabGuard), "BeforeFaceAttach"));
            // log and hooks are set only after the patch is in place.
            log = logger;
            hooks = candidate;
            nextCheck = 0;
            logger("Kratos grab guard ready for the local avatar.");
        }
        catch (Exception error)
        {
            candidate.UnpatchSelf();
            hooks = null; log = null;
            logger("Kratos grab guard unavailable: " + error.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    {
        // Clearing the binding before unpatching removes the press listeners and restores the
        // label while log can still report problems.
        ClearBinding();
        hooks?.UnpatchSelf();
        hooks = null; log = null; observedAvatar = null; bindAttempts = 0;
    }

    internal static void Update()
    {
        if (hooks == null) return;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (now < nextCheck) return;
        // Frequency / 4 ticks is a quarter second; with a frequency of 10,000,000, the next check
        // waits 2,500,000 ticks.
        nextCheck = now + System.Diagnostics.Stopwatch.Frequency / 4;
        try
        {
            var rig = BoneLib.Player.RigManager;
            var avatar = rig ? rig.avatar : null;
            // Any avatar change, including to none, drops the old binding and grants a fresh 24
            // attempts.
            if (avatar != observedAvatar)
            {
                ClearBinding();
                observedAvatar = avatar;
                bindAttempts = 24;
            }
            var current = binding;
            if (current != null)
            {
                // The binding is dropped if the rig, avatar or physics rig changed or the label or
                // button was destroyed.
                if (rig != current.Rig || !avatar || rig.physicsRig != current.Physics ||
                    !current.Label || !current.Button)
                { ClearBinding(); bindAttempts = 24; }
                else
                {
                    // Refreshes while the guard is on, while the label shows the non-solo state,
                    // or while the panel is visible. canEnable forces the guard off if the session
                    // is no longer solo or the player is dead or dying.
                    if (current.On || !current.Solo ||
                        current.Panel.gameObject.activeInHierarchy)
                    {
                        // Re-read protected health/session truth immediately if a
                        // native press races the next scheduled menu check.
                        bool noFusion = KratosPunchMod.NoFusionSession();
                        var health = rig.health;
                        bool canEnable = current.On && noFusion && health && health.alive && !health.deathIsImminent;
                        SetMode(current, canEnable, noFusion);
                    }
                    // A live binding never falls through to TryBind.
                    return;
                }
            }
            if (bindAttempts <= 0 || !rig || !avatar) return;
            bindAttempts--;
            // The attempt is spent even while the avatar is still loading or unsupported, so
            // binding stops after 24 such polls.
            if (rig._avatarDirty ||
                !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) return;
            TryBind(rig, avatar);
        }
        catch (Exception error)
        {
            // Any failure drops the binding and stops retrying until the avatar changes again.
            ClearBinding();
            bindAttempts = 0;
            log?.Invoke("Kratos grab guard menu unavailable: " + error.GetBaseException().Message);
        }
    }

    private static void TryBind(RigManager rig, Il2CppSLZ.VRMK.Avatar avatar)
    {
        var physics = rig.physicsRig;
        var menu = avatar.transform.Find(MenuPath);
        var panel = menu ? menu.Find(PanelPath) : null;
        var button = panel ? panel.Find(ButtonPath) : null;
        var rect = button ? button.TryCast<UnityEngine.RectTransform>() : null;
        var select = button ? button.GetComponent<UnityEngine.UI.Button>() : null;
        var text = button ? button.Find("KnockbackLabel")?.GetComponent<UnityEngine.UI.Text>() : null;
        // Binds only when every piece exists and the button is in its stock state: not
        // interactable, label equal to OriginalLabel, and an owned cleanup island present.
        if (!physics || !menu || !panel || !rect || !select ||
            select.interactable || !text || text.text != OriginalLabel ||
            KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics) == null) return;
        var left = FindPointer(menu, "Left");
        var right = FindPointer(menu, "Right");
        // Both pointers must be found and must refer to different native press events, so one
        // press is not subscribed twice.
        if (left == null || right == null || left.Press.Pointer == right.Press.Pointer) return;
        var current = new MenuBinding(rig, avatar, physics, menu, panel, rect, text, left, right) { Solo = KratosPunchMod.NoFusionSession() };
        // The binding is published before subscribing because the callbacks compare themselves
        // against it.
        binding = current;
        Subscribe(current, left);
        Subscribe(current, right);
        text.text = current.Solo ? OffLabel : SoloLabel;
    }

    private static PointerBinding FindPointer(UnityEngine.Transform menu, string side)
    {
        var owner = menu.Find("NativeOwnMathPointer_" + side + "NativePointer");
        if (!owner) return null;
        var unconsumed = owner.Find("UnconsumedPress"); var valid = owner.Find("FiniteForwardPlaneHit");
        var point = owner.Find("PlanePoint");
        var source = owner.Find("HitCandidatesOnPressOnly")?.GetComponent<Il2CppUltEvents.UltEventHolder>();
        var press = source ? source.Event : null;
        var calls = press?._PersistentCalls;
        // The press event must have at least two persistent calls, and its first must activate
        // UnconsumedPress with true; this ties the flag AfterNativePress checks to the press
        // itself.
        if (!unconsumed || !valid || !point || press == null || calls == null || calls.Count < 2 ||
            calls[0].Target != unconsumed.gameObject || calls[0].MethodName != "SetActive" ||
            calls[0].PersistentArguments.Length != 1 || !calls[0].PersistentArguments[0].Bool) return null;
        return new PointerBinding(press, unconsumed.gameObject, valid.gameObject, point);
    }

    private static void Subscribe(MenuBinding current, PointerBinding pointer)
    {
        Il2CppSystem.Action callback = new System.Action(() => AfterNativePress(current, pointer));
        pointer.Callback = callback;
        // Keeps the stored reference so the same delegate can be removed later.
        pointer.Press.DynamicCalls += callback;
    }

    private static void AfterNativePress(MenuBinding current, PointerBinding pointer)
    {
        try
        {
            // A press counts only while this binding is current, the pointer's unconsumed and hit
            // markers are active, and every menu state flag is active.
            if (binding != current || !pointer.Unconsumed || !pointer.Unconsumed.activeSelf ||
                !pointer.ValidHit || !pointer.ValidHit.activeSelf || !pointer.Point ||
                !current.Button || !current.Label || !current.Panel ||
                !current.Panel.gameObject.activeInHierarchy ||
                !Active(current.Menu, "MenuOpenState") ||
                !Active(current.Menu, "LocalOwnerAndControllerReady") ||
                !Active(current.Menu, "UNVERIFIED_SelectionPermissionForControlledGameTest") ||
                !Active(current.Menu, "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted"))
                return;
            // Maps the pointer point into the button's local space and tests it against the button
            // rect; NaN or infinite coordinates fail the IsFinite check.
            var local = current.Button.InverseTransformPoint(pointer.Point.position);
            var rect = current.Button.rect;
            // Native Own-menu press state is the action boundary.  Also reject
            // invalid local geometry, but do not trust a parallel UI RaycastHit
            // edge whose one-pixel interpretation varies by menu translation.
            if (!float.IsFinite(local.x) || !float.IsFinite(local.y) ||
                local.x < rect.xMin || local.x > rect.xMax || local.y < rect.yMin || local.y > rect.yMax ||
                !OwnsCurrentSession(current)) return;
            // Deactivating the unconsumed marker makes a second callback for the same press fail
            // the activeSelf check above.
            pointer.Unconsumed.SetActive(false);
            int frame = UnityEngine.Time.frameCount;
            // If both pointers fire on the same frame, only the first toggles.
            if (current.LastPressFrame == frame) return;
            current.LastPressFrame = frame;
            bool noFusion = KratosPunchMod.NoFusionSession();
            // Toggles only in solo. With On false and solo, SetMode(true, true) shows OnLabel;
            // outside solo it forces off with SoloLabel.
            SetMode(current, noFusion && !current.On, noFusion);
        }
        catch (Exception error)
        {
            // Fail open for NPC grab only; the normal cage and death tracking remain intact.
            ClearBinding();
            bindAttempts = 0;
            log?.Invoke("Kratos grab guard menu released after a failed press: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// A non-solo session always shows SoloLabel, whatever on is.
    /// </summary>
    private static string LabelFor(bool on, bool solo) => !solo ? SoloLabel : on ? OnLabel : OffLabel;
    private static void SetMode(MenuBinding current, bool on, bool solo)
    {
        // The label doubles as a check: if it no longer matches what this binding last wrote, the
        // guard turns off and the label is left untouched.
        if (current.On == on && current.Solo == solo) return;
        if (!current.Label || current.Label.text != LabelFor(current.On, current.Solo)) { current.On = false; return; }
        current.Label.text = LabelFor(on, solo); current.On = on; current.Solo = solo;
    }

    private static bool OwnsCurrentSession(MenuBinding current)
    {
        // True only if the live rig still matches the bound references and the avatar is active
        // and supported. The player must be alive and not about to die, and the cleanup island's
        // state children must allow it.
        var rig = BoneLib.Player.RigManager;
        if (!rig || rig != current.Rig || rig.avatar != current.Avatar || rig.physicsRig != current.Physics ||
            rig._avatarDirty || !current.Avatar || !current.Avatar.gameObject.activeInHierarchy ||
            !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) return false;
        var health = rig.health;
        if (!health || !health.alive || health.deathIsImminent) return false;
        var island = KratosPunchMod.FindOwnedCleanupIsland(rig, current.Avatar, current.Physics);
        return island && Active(island, "State/OwnerValid") && Active(island, "State/Ready") &&
               Active(island, "State/SessionActive") && Active(island, "State/SessionValid") &&
               Inactive(island, "State/Busy") && Inactive(island, "State/DeathPending") &&
               Inactive(island, "State/InternalHeightTransition");
    }

    /// <summary>
    /// Both helpers return false for a missing node, so an absent state child blocks the guard
    /// instead of passing as inactive.
    /// </summary>
    private static bool Active(UnityEngine.Transform root, string path)
    { var node = root ? root.Find(path) : null; return node && node.gameObject.activeSelf; }
    private static bool Inactive(UnityEngine.Transform root, string path)
    { var node = root ? root.Find(path) : null; return node && !node.gameObject.activeSelf; }

    /// <summary>
    /// Harmony prefix: returning false skips the original and sets __result to false. It blocks
    /// only when the guard is on in solo, the fourth argument is true, and the target is the bound
    /// player's head with a Player trigger. Any other case, or an exception, runs the original.
    /// </summary>
    private static bool BeforeFaceAttach(Il2CppSLZ.Bonelab.BehaviourCrablet __instance, UnityEngine.Rigidbody __0,
        Il2CppSLZ.Marrow.AI.TriggerRefProxy __1, bool __3, ref bool __result)
    {
        var current = binding;
        if (current == null || !current.On || !current.Solo || !__3 || !__instance || !__0 || !__1) return true;
        try
        {
            var torso = current.Physics ? current.Physics.torso : null;
            if (!torso || torso.rbHead != __0 || __1.targetHead != __0 ||
                __1.triggerType != Il2CppSLZ.Marrow.AI.TriggerRefProxy.TriggerType.Player ||
                !OwnsCurrentSession(current) || !KratosPunchMod.NoFusionSession()) return true;
            __result = false;
            return false;
        }
        catch { return true; }
    }

    private static void ClearBinding()
    {
        var current = binding;
        // binding is nulled first so pending callbacks and the prefix see it gone before teardown.
        binding = null;
        if (current == null) return;
        Unsubscribe(current.Left); Unsubscribe(current.Right);
        try
        {
            if (current.Label && current.Label.text is OffLabel or OnLabel or SoloLabel)
                current.Label.text = OriginalLabel;
        }
        catch (Exception error) { log?.Invoke("Kratos grab guard label restore skipped: " + error.GetBaseException().Message); }
    }

    private static void Unsubscribe(PointerBinding pointer)
    {
        var callback = pointer.Callback;
        if (callback == null) return;
        // Callback is cleared before removal, so a repeated call does nothing.
        pointer.Callback = null;
        try { pointer.Press.DynamicCalls -= callback; }
        catch (Exception error) { log?.Invoke("Kratos grab guard press listener restore skipped: " + error.GetBaseException().Message); }
    }
}
