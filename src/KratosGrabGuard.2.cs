/*
 * Blocks a Crablet's face attachment on the local player while a toggle on a supported avatar's
 * menu is on and KratosPunchMod.NoFusionSession reports true. Install patches
 * BehaviourCrablet.AttachToFace with a Harmony prefix, on Android only. Update runs at most four
 * times a second: it watches for avatar changes, checks an existing binding or retries TryBind,
 * and re-evaluates the mode. TryBind finds a placeholder button in the avatar's menu and hooks
 * both pointers' press UltEvents, so presses flip the mode through SetMode. The static binding is
 * shared by the prefix, the press callbacks and IsLocalGuardOn; ClearBinding detaches the
 * listeners and restores the label.
 */
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;
using System;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion
{
    internal static class KratosGrabGuard
    {
        /// <summary>
        /// The avatar transform is searched for the menu, the menu for the panel, and the panel for
        /// the button.
        /// </summary>
        private const string MenuPath = "KratosNativeMenuIntegration_DRAFT";
        private const string PanelPath = "KratosPowerMenu";
        private const string ButtonPath = "KnockbackPlaceholder/KnockbackButton";
        /// <summary>
        /// The button must show OriginalLabel before binding and gets it back from ClearBinding;
        /// SetMode compares the other three labels to spot changes made outside this class.
        /// </summary>
        private const string OriginalLabel = "KNOCKBACK\nLATER";
        private const string OffLabel = "KNOCKBACK\n(NPC) OFF";
        private const string OnLabel = "KNOCKBACK\n(NPC) ON";
        private const string SoloLabel = "KNOCKBACK\n(NPC) SOLO";
        /// <summary>
        /// Set only after a successful Install; Update and IsLocalGuardOn do nothing useful while
        /// it is null.
        /// </summary>
        private static Harmony hooks;
        private static Action<string> log;
        private static MenuBinding binding;
        private static Avatar observedAvatar;
        /// <summary>
        /// Stopwatch timestamp; Update returns early until this time is reached.
        /// </summary>
        private static long nextCheck;
        /// <summary>
        /// Reset to 24 on an avatar change or a stale binding and decremented once per
        /// quarter-second check, so binding is retried for roughly six seconds.
        /// </summary>
        private static int bindAttempts;

        internal static bool IsLocalGuardOn
        {
            get
            {
                // Reads the field once so every check uses the same binding, even if the field is
                // cleared meanwhile.
                MenuBinding currentBinding = binding;
                try
                {
                    return hooks != null && currentBinding != null && currentBinding.On && currentBinding.Solo &&
                        OwnsCurrentSession(currentBinding) && KratosPunchMod.NoFusionSession();
                }
                catch
                {
                    // Any exception from the Unity or IL2CPP checks counts as off.
                    return false;
                }
            }
        }

        internal static void Install(Action<string> logger)
        {
            // Calling again after success does nothing, and platforms other than Android are never
            // patched.
            if (hooks != null || Application.platform != RuntimePlatform.Android) return;
            Harmony nextHooks = new Harmony("norletec.kratos.grabguard");
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(
                    typeof(BehaviourCrablet), "AttachToFace", new[]
                    {
                        typeof(Rigidbody), typeof(TriggerRefProxy), typeof(bool), typeof(bool)
                    });
                // A missing method gives a null ReturnType, which also fails this test and reaches
                // the catch.
                if (target?.ReturnType != typeof(bool))
                    throw new MissingMethodException("Expected the stock Crablet face attachment method.");
                nextHooks.Patch(
                    target,
                    prefix: new HarmonyMethod(typeof(KratosGrabGuard), nameof(BeforeFaceAttach)));
                // The fields are assigned only after Patch succeeds, so a failed patch leaves the
                // guard uninstalled.
                log = logger;
                hooks = nextHooks;
                nextCheck = 0;
                logger("Kratos grab guard ready for the local avatar.");
            }
            catch (Exception error)
            {
                // Removes anything this Harmony id managed to patch before the failure.
                nextHooks.UnpatchSelf();
                hooks = null;
                log = null;
                logger("Kratos grab guard unavailable: " + error.GetBaseException().Message);
            }
        }

        internal static void Uninstall()
        {
            // The binding is cleared while log is still set, so label-restore failures can still
            // be logged.
            ClearBinding();
            hooks?.UnpatchSelf();
            hooks = null;
            log = null;
            observedAvatar = null;
            bindAttempts = 0;
        }

        internal static void Update()
        {
            if (hooks == null) return;
            long now = Stopwatch.GetTimestamp();
            if (now < nextCheck) return;
            // A quarter second in ticks; with a Frequency of 10,000,000 the next check comes
            // 2,500,000 ticks later.
            nextCheck = now + Stopwatch.Frequency / 4;
            try
            {
                RigManager rig = Player.RigManager;
                // Unity's bool conversion treats a destroyed rig as false.
                Avatar playerAvatar = rig ? rig.avatar : null;
                if (playerAvatar != observedAvatar)
                {
                    ClearBinding();
                    observedAvatar = playerAvatar;
                    // Any new avatar, null included, starts a fresh budget of 24 bind attempts.
                    bindAttempts = 24;
                }
                MenuBinding currentBinding = binding;
                if (currentBinding != null)
                {
                    // The binding is stale if the rig, the avatar, the physics rig or the UI
                    // objects are gone or replaced; it is dropped and rebinding starts again.
                    if (currentBinding.Rig != rig || !playerAvatar || currentBinding.Physics != rig.physicsRig ||
                        !currentBinding.Label || !currentBinding.Button)
                    {
                        ClearBinding();
                        bindAttempts = 24;
                        return;
                    }
                    // Skipped only when the mode is off, solo and the panel is hidden. Here On can
                    // only stay or become false: it drops when NoFusionSession ends or the player
                    // is dead or dying.
                    if (currentBinding.On || !currentBinding.Solo ||
                        currentBinding.Panel.gameObject.activeInHierarchy)
                    {
                        bool noFusion = KratosPunchMod.NoFusionSession();
                        Health health = rig.health;
                        bool nextOn = currentBinding.On && noFusion && health && health.alive &&
                            !health.deathIsImminent;
                        SetMode(currentBinding, nextOn, noFusion);
                    }
                    return;
                }
                // Attempts are counted only while a rig and avatar exist; an avatar still loading
                // or with an unsupported barcode uses one up.
                if (bindAttempts <= 0 || !rig || !playerAvatar) return;
                bindAttempts--;
                if (rig._avatarDirty || !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
                    return;
                TryBind(rig, playerAvatar);
            }
            catch (Exception error)
            {
                // Any failure drops the binding and stops retries until the avatar changes.
                ClearBinding();
                bindAttempts = 0;
                log?.Invoke("Kratos grab guard menu unavailable: " + error.GetBaseException().Message);
            }
        }

        private static void TryBind(RigManager rig, Avatar avatar)
        {
            PhysicsRig physics = rig.physicsRig;
            Transform menu = avatar.transform.Find(MenuPath);
            Transform panel = menu ? menu.Find(PanelPath) : null;
            Transform button = panel ? panel.Find(ButtonPath) : null;
            RectTransform rect = button ? button.TryCast<RectTransform>() : null;
            Button buttonComponent = button ? button.GetComponent<Button>() : null;
            Transform labelObject = button ? button.Find("KnockbackLabel") : null;
            Text label = labelObject ? labelObject.GetComponent<Text>() : null;
            // Binds only to an untouched placeholder: a non-interactable button still showing
            // OriginalLabel. Anything else is retried on a later check.
            if (!physics || !menu || !panel || !rect || !buttonComponent || buttonComponent.interactable ||
                !label || label.text != OriginalLabel)
                return;
            // A null island means KratosPunchMod is not ready for this rig yet.
            var ownedIsland = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics);
            if (ownedIsland is null)
                return;
            PointerBinding left = FindPointer(menu, "Left");
            PointerBinding right = FindPointer(menu, "Right");
            // The two pointers must resolve to distinct press events, so each event gets exactly
            // one listener.
            if (left == null || right == null || left.Press.Pointer == right.Press.Pointer)
                return;
            MenuBinding nextBinding = new MenuBinding(
                rig, avatar, physics, menu, panel, rect, label, left, right);
            // Solo records NoFusionSession at bind time; the label reads OFF when solo and SOLO
            // otherwise.
            nextBinding.Solo = KratosPunchMod.NoFusionSession();
            binding = nextBinding;
            Subscribe(nextBinding, left);
            Subscribe(nextBinding, right);
            label.text = nextBinding.Solo ? OffLabel : SoloLabel;
        }

        private static PointerBinding FindPointer(Transform menu, string side)
        {
            // The adapter's children hold the state objects that AfterNativePress reads for this
            // side.
            Transform adapter = menu.Find("NativeOwnMathPointer_" + side + "NativePointer");
            if (!adapter) return null;
            Transform unconsumed = adapter.Find("UnconsumedPress");
            Transform validHit = adapter.Find("FiniteForwardPlaneHit");
            Transform point = adapter.Find("PlanePoint");
            UltEventHolder holder = adapter.Find("HitCandidatesOnPressOnly")
                ?.GetComponent<UltEventHolder>();
            UltEvent press = holder ? holder.Event : null;
            var calls = press?._PersistentCalls;
            if (!unconsumed || !validHit || !point || press == null || calls == null || calls.Count < 2)
                return null;
            // The first persistent call must be SetActive(true) on UnconsumedPress.
            // AfterNativePress acts only while that object is active and deactivates it when it
            // takes a press.
            var set = calls[0];
            if (set.Target != unconsumed.gameObject || set.MethodName != "SetActive" ||
                set.PersistentArguments.Length != 1 || !set.PersistentArguments[0].Bool)
                return null;
            return new PointerBinding(press, unconsumed.gameObject, validHit.gameObject, point);
        }

        private static void Subscribe(MenuBinding current, PointerBinding pointer)
        {
            // The managed lambda is converted to an IL2CPP Action and stored, so Unsubscribe can
            // remove the same instance.
            Il2CppSystem.Action callback = new Action(() => AfterNativePress(current, pointer));
            pointer.Callback = callback;
            pointer.Press.DynamicCalls += callback;
        }

        private static void AfterNativePress(MenuBinding current, PointerBinding pointer)
        {
            try
            {
                // A press counts only if this callback's binding is still current and the pointer
                // shows an unconsumed, valid hit. The panel must be visible and the menu's four
                // state objects must all be active.
                if (binding != current || !pointer.Unconsumed || !pointer.Unconsumed.activeSelf ||
                    !pointer.ValidHit || !pointer.ValidHit.activeSelf || !pointer.Point ||
                    !current.Button || !current.Label || !current.Panel ||
                    !current.Panel.gameObject.activeInHierarchy ||
                    !Active(current.Menu, "MenuOpenState") ||
                    !Active(current.Menu, "LocalOwnerAndControllerReady") ||
                    !Active(current.Menu, "UNVERIFIED_SelectionPermissionForControlledGameTest") ||
                    !Active(current.Menu, "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted"))
                    return;

                // The pointer point goes into the button's local space and is tested against its
                // rect; with xMin -50 and xMax 50, x = 30 passes and x = 60 is ignored.
                Vector3 local = current.Button.InverseTransformPoint(pointer.Point.position);
                Rect bounds = current.Button.rect;
                if (!float.IsFinite(local.x) || !float.IsFinite(local.y) ||
                    local.x < bounds.xMin || local.x > bounds.xMax ||
                    local.y < bounds.yMin || local.y > bounds.yMax || !OwnsCurrentSession(current))
                    return;

                // Takes the press before the frame check; when both pointers fire in one frame,
                // the mode toggles only once.
                pointer.Unconsumed.SetActive(false);
                int frame = Time.frameCount;
                if (current.LastPressFrame == frame) return;
                current.LastPressFrame = frame;
                bool noFusion = KratosPunchMod.NoFusionSession();
                // The press toggles On only under NoFusionSession; otherwise it forces the mode
                // off with the SOLO label.
                SetMode(current, noFusion && !current.On, noFusion);
            }
            catch (Exception error)
            {
                ClearBinding();
                bindAttempts = 0;
                log?.Invoke("Kratos grab guard menu released after a failed press: " +
                    error.GetBaseException().Message);
            }
        }

        private static string LabelFor(bool on, bool solo)
        {
            // (true, true) gives ON, (false, true) gives OFF, and any state with solo false gives
            // SOLO.
            return solo ? on ? OnLabel : OffLabel : SoloLabel;
        }

        private static void SetMode(MenuBinding current, bool on, bool solo)
        {
            // An unchanged mode writes nothing to the label.
            if (current.On == on && current.Solo == solo) return;
            // If the label is gone or no longer matches the current state, the guard is switched
            // off without touching the label, and Solo keeps its value.
            if (!current.Label || current.Label.text != LabelFor(current.On, current.Solo))
            {
                current.On = false;
                return;
            }
            current.Label.text = LabelFor(on, solo);
            current.On = on;
            current.Solo = solo;
        }

        private static bool OwnsCurrentSession(MenuBinding current)
        {
            RigManager rig = Player.RigManager;
            // Ownership needs the same rig, avatar and physics rig as at bind time, a settled and
            // active avatar, a supported barcode and a living player.
            if (!rig || rig != current.Rig || rig.avatar != current.Avatar ||
                rig.physicsRig != current.Physics || rig._avatarDirty || !current.Avatar ||
                !current.Avatar.gameObject.activeInHierarchy ||
                !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
                return false;
            Health health = rig.health;
            if (!health || !health.alive || health.deathIsImminent) return false;
            Transform island = KratosPunchMod.FindOwnedCleanupIsland(
                rig, current.Avatar, current.Physics);
            // Four state nodes must be active and three must exist but be inactive; a missing node
            // fails both Active and Inactive.
            return island && Active(island, "State/OwnerValid") && Active(island, "State/Ready") &&
                Active(island, "State/SessionActive") && Active(island, "State/SessionValid") &&
                Inactive(island, "State/Busy") && Inactive(island, "State/DeathPending") &&
                Inactive(island, "State/InternalHeightTransition");
        }

        private static bool Active(Transform root, string path)
        {
            Transform node = root ? root.Find(path) : null;
            // A missing root or node returns false.
            return node && node.gameObject.activeSelf;
        }

        private static bool Inactive(Transform root, string path)
        {
            Transform node = root ? root.Find(path) : null;
            return node && !node.gameObject.activeSelf;
        }

        /// <summary>
        /// Harmony prefix. __0, __1 and __3 bind to the first, second and fourth arguments by
        /// position; returning false skips the original, which then returns __result.
        /// </summary>
        private static bool BeforeFaceAttach(
            BehaviourCrablet __instance, Rigidbody __0, TriggerRefProxy __1, bool __3,
            ref bool __result)
        {
            MenuBinding current = binding;
            // The original runs unless the guard is on and solo, the fourth argument is true and
            // every object is alive.
            if (current == null || !current.On || !current.Solo || !__3 ||
                !__instance || !__0 || !__1) return true;
            try
            {
                PhysTorso torso = current.Physics ? current.Physics.torso : null;
                // Blocks only when the target body is the local player's head, the proxy targets
                // that same head with Player type, and the session is still owned.
                if (!torso || torso.rbHead != __0 || __1.targetHead != __0 ||
                    __1.triggerType != TriggerRefProxy.TriggerType.Player ||
                    !OwnsCurrentSession(current) || !KratosPunchMod.NoFusionSession())
                    return true;
                __result = false;
                return false;
            }
            catch
            {
                // On an error the original method runs as usual.
                return true;
            }
        }

        private static void ClearBinding()
        {
            MenuBinding current = binding;
            // The field is cleared first, so callbacks and the prefix stop seeing this binding at
            // once.
            binding = null;
            if (current == null) return;
            Unsubscribe(current.Left);
            Unsubscribe(current.Right);
            try
            {
                // Only labels this class wrote are restored; any other text is left as it is.
                if (current.Label && (current.Label.text == OffLabel ||
                    current.Label.text == OnLabel ||
                    current.Label.text == SoloLabel))
                    current.Label.text = OriginalLabel;
            }
            catch (Exception error)
            {
                log?.Invoke("Kratos grab guard label restore skipped: " +
                    error.GetBaseException().Message);
            }
        }

        private static void Unsubscribe(PointerBinding pointer)
        {
            var callback = pointer.Callback;
            if (callback == null) return;
            // Nulled before removal, so a second Unsubscribe does nothing even if the removal
            // throws.
            pointer.Callback = null;
            try
            {
                pointer.Press.DynamicCalls -= callback;
            }
            catch (Exception error)
            {
                log?.Invoke("Kratos grab guard press listener restore skipped: " +
                    error.GetBaseException().Message);
            }
        }

        /// <summary>
        /// One pointer side: its press event, the state objects read on a press, and the listener
        /// registered on that event.
        /// </summary>
        private sealed class PointerBinding
        {
            public readonly UltEvent Press;
            public readonly GameObject Unconsumed;
            public readonly GameObject ValidHit;
            public readonly Transform Point;
            /// <summary>
            /// Set by Subscribe and cleared by Unsubscribe.
            /// </summary>
            public Il2CppSystem.Action Callback;

            public PointerBinding(
                UltEvent press, GameObject unconsumed, GameObject validHit, Transform point)
            {
                Press = press;
                Unconsumed = unconsumed;
                ValidHit = validHit;
                Point = point;
            }
        }

        /// <summary>
        /// Holds the rig, avatar and UI found at bind time; Update and OwnsCurrentSession compare
        /// it with the live state, and On and Solo hold the current mode.
        /// </summary>
        private sealed class MenuBinding
        {
            public readonly RigManager Rig;
            public readonly Avatar Avatar;
            public readonly PhysicsRig Physics;
            public readonly Transform Menu;
            public readonly Transform Panel;
            public readonly RectTransform Button;
            public readonly Text Label;
            public readonly PointerBinding Left;
            public readonly PointerBinding Right;
            public bool On;
            public bool Solo;
            public int LastPressFrame;

            public MenuBinding(
                RigManager rig, Avatar avatar, PhysicsRig physics, Transform menu,
                Transform panel, RectTransform button, Text label,
                PointerBinding left, PointerBinding right)
            {
                Rig = rig;
                Avatar = avatar;
                Physics = physics;
                Menu = menu;
                Panel = panel;
                Button = button;
                Label = label;
                Left = left;
                Right = right;
                // Starts at -1, so a press in frame 0 is not mistaken for a repeat.
                LastPressFrame = -1;
            }
        }
    }
}
