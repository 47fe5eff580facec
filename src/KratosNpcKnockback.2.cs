/*
 * Pushes a ragdoll NPC outward when the local player's own bare fist lands a blunt hit on it. The
 * hit is applied as an immediate velocity change. Harmony patches on the stock punch and on
 * per-muscle NPC health cooperate through the thread-static hit field. The punch prefix queues a
 * Hit, the damage prefix and postfix mark it accepted and keep the attack direction, the punch
 * postfix launches every muscle body once, and the finalizer puts back whatever hit was queued
 * before. Separately, Update polls the local rig and binds a button on the avatar's menu, whose
 * presses flip the shared enabled flag. Install must run first, because every other entry point
 * returns early while hooks is null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion
{
    // Optional outward knockback for native fist hits on NPCs. A hit is queued when
    // the stock punch starts, accepted only when the matching NPC health takes
    // damage, and launched once after the stock punch accepts it. It is toggled from
    // the avatar's power menu and starts OFF. If anything is missing at runtime, the
    // stock fist and menu stay unchanged.
    internal static class KratosNpcKnockback
    {
        /// <summary>
        /// TryBind binds only a button still showing this text, and ClearBinding writes it back;
        /// PublishLabel treats any text other than these three labels as foreign.
        /// </summary>
        private const string OriginalLabel = "KNOCKBACK\nLATER";
        private const string OffLabel = "KNOCKBACK\nOFF";
        private const string OnLabel = "KNOCKBACK\nON";
        /// <summary>
        /// The menu is searched under the avatar transform, the panel under the menu, and the
        /// button under the panel.
        /// </summary>
        private const string MenuPath = "KratosNativeMenuIntegration_DRAFT";
        private const string PanelName = "KratosPowerMenu";
        private const string ButtonPath = "KnockbackPlaceholder/KnockbackButton";
        /// <summary>
        /// Non-null only after both patches were applied, so Update, Begin and the rest use it as
        /// the installed check.
        /// </summary>
        private static HarmonyLib.Harmony hooks;
        private static Action<string> log;
        private static MenuBinding binding;
        private static RigManager observedRig;
        private static Avatar observedAvatar;
        /// <summary>
        /// Only AfterPress can set this true; install, uninstall, a new or missing rig, an
        /// unsupported avatar and a foreign label all force it false.
        /// </summary>
        private static bool enabled;
        /// <summary>
        /// Stopwatch timestamp before which Update does nothing.
        /// </summary>
        private static long nextCheck;
        /// <summary>
        /// Makes Report log only the first failure until Install or Uninstall resets it.
        /// </summary>
        private static bool reportedFailure;
        /// <summary>
        /// Per-thread slot holding the fist hit queued by Begin until Complete uses it or Finish
        /// restores the previous value.
        /// </summary>
        [ThreadStatic] private static Hit hit;

        /// <summary>
        /// Velocity change per selected level, doubling from 2.5 to 40; any other level yields 0.
        /// Level 5 gives 40, whose square of 1600 is why Complete caps the squared impulse at
        /// 1600.01.
        /// </summary>
        internal static float SpeedForLevel(int level) => level switch
        {
            1 => 2.5F, 2 => 5F, 3 => 10F, 4 => 20F, 5 => 40F, _ => 0F
        };

        /// <summary>
        /// Yields false on any exception. Level is only meaningful on true, because TryGetLevel can
        /// parse a level and still fail a later flag.
        /// </summary>
        internal static bool IsEnabledFor(RigManager rig, out int level)
        {
            level = 0;
            try
            {
                return enabled && TryGetLevel(rig, out _, out _, out level);
            }
            catch { return false; }
        }

        internal static void Install(Action<string> logger)
        {
            // Runs only on Android, and a second call while installed does nothing.
            if (hooks != null || Application.platform != RuntimePlatform.Android) return;
            // A separate instance lets the catch undo a half-finished install with UnpatchSelf.
            var candidate = new HarmonyLib.Harmony("norletec.kratos.outgoingknockback");
            try
            {
                // Both lookups use exact parameter lists, and the return types must be bool and
                // float, otherwise the throw sends control to the catch.
                MethodInfo fist = AccessTools.DeclaredMethod(typeof(HandSFX), nameof(HandSFX.PunchAttack),
                    new[] { typeof(CollisionCollector.RelevantCollision), typeof(float), typeof(float) });
                MethodInfo damage = AccessTools.DeclaredMethod(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage),
                    new[] { typeof(int), typeof(Il2CppSLZ.Marrow.Combat.Attack) });
                if (fist?.ReturnType != typeof(bool) || damage?.ReturnType != typeof(float))
                    throw new MissingMethodException("Verified native fist and NPC health methods are unavailable.");
                candidate.Patch(fist, prefix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(Begin)),
                    postfix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(Complete)),
                    finalizer: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(Finish)));
                candidate.Patch(damage, prefix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(BeforeDamage)),
                    postfix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(AfterDamage)));
                // Shared state is set only after both patches succeed, so a failed install leaves
                // hooks null.
                hooks = candidate; log = logger; enabled = false; nextCheck = 0L; reportedFailure = false;
                logger("Kratos outgoing knockback ready; default OFF for all five power levels.");
            }
            catch (Exception ex)
            {
                // Removes whichever of the two patches had already been applied.
                candidate.UnpatchSelf();
                logger("Kratos outgoing knockback unavailable: " + ex.GetBaseException().Message);
            }
        }

        internal static void Uninstall()
        {
            // ClearBinding runs while log is still set, so the stock label is restored before the
            // patches go away.
            enabled = false; ClearBinding(); hooks?.UnpatchSelf(); hooks = null;
            hit = null; observedRig = null; observedAvatar = null; log = null; reportedFailure = false;
        }

        // Poll at 4 Hz with a Stopwatch tick. A changed rig or avatar drops the menu
        // binding; if the menu cannot be bound, the stock label stays.
        internal static void Update()
        {
            if (hooks == null) return;
            long now = Stopwatch.GetTimestamp();
            if (now < nextCheck) return;
            // A quarter of Stopwatch.Frequency is 250 ms; at 10,000,000 ticks per second the next
            // check is 2,500,000 ticks later.
            nextCheck = now + Stopwatch.Frequency / 4L;
            try
            {
                RigManager rig = Player.RigManager;
                Avatar avatar = rig ? rig.avatar : null;
                // A new supported avatar on the same rig keeps the current toggle, but the binding
                // is always dropped because it references the old avatar's menu.
                if (rig != observedRig || avatar != observedAvatar)
                {
                    // A new rig, a missing rig, or an unsupported avatar forces knockback OFF.
                    if (rig != observedRig || !rig ||
                        !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) enabled = false;
                    ClearBinding();
                    observedRig = rig; observedAvatar = avatar;
                }
                MenuBinding current = binding;
                // Fast path: the binding still matches and its UI objects are alive, so no
                // revalidation or relabel happens on this poll.
                if (current != null && rig == current.Rig && avatar == current.Avatar && rig &&
                    rig.physicsRig == current.Physics && current.Label && current.Rect) return;
                // When the rig does not currently qualify, any existing binding is left in place
                // rather than cleared.
                if (!TryGetLevel(rig, out Avatar validated, out PhysicsRig physics, out _)) return;
                current = binding;
                if (current != null)
                {
                    if (current.Rig == rig && current.Avatar == validated && current.Physics == physics && current.Label && current.Rect)
                    {
                        PublishLabel(current);
                        return;
                    }
                    ClearBinding();
                }
                // If binding fails nothing is recorded, so the next poll tries again.
                TryBind(rig, validated, physics);
            }
            catch (Exception ex)
            {
                ClearBinding();
                Report("menu kept stock after " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Level parsing uses NumberStyles.None, so only plain digits pass: "3" gives 3, while " 3"
        /// or "+3" fail. Out values may be partly filled when the result is false.
        /// </summary>
        private static bool TryGetLevel(RigManager rig, out Avatar avatar, out PhysicsRig physics, out int level)
        {
            avatar = null; physics = null; level = 0;
            // Only the controlled, alive rig with a settled supported avatar, a ready and
            // active session, and a selected level of 1 to 5 qualifies.
            if (!(rig && rig == Player.RigManager && !rig._avatarDirty && rig.health && rig.health.alive && !rig.health.deathIsImminent) ||
                !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) return false;
            avatar = rig.avatar; physics = rig.physicsRig;
            // The avatar must carry a child named KratosNativeRelease as well as a live physics
            // rig.
            if (!(avatar && avatar.gameObject.activeInHierarchy && avatar.transform.Find("KratosNativeRelease") && physics)) return false;
            Transform island = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics);
            return island && int.TryParse(KratosPunchMod.Record(island, "SelectedLevel"), NumberStyles.None, CultureInfo.InvariantCulture, out level) && level >= 1 && level <= 5 &&
                KratosPunchMod.Flag(island, "OwnerValid", true) && KratosPunchMod.Flag(island, "Ready", true) && KratosPunchMod.Flag(island, "SessionActive", true) && KratosPunchMod.Flag(island, "SessionValid", true) && KratosPunchMod.Flag(island, "Busy", false) && KratosPunchMod.Flag(island, "DeathPending", false) &&
                KratosPunchMod.Flag(island, "InternalHeightTransition", false);
        }

        /// <summary>
        /// Confirms the punch comes from the controlled rig's own empty left or right hand,
        /// touching with that hand's hand or finger collider on its own rigidbody. Begin and
        /// Complete both call it, so a toggle or level change between them cancels the launch.
        /// </summary>
        internal static bool OwnFist(HandSFX source, UnityEngine.Collider own, out RigManager rig, out Avatar avatar, out int level)
        {
            rig = Player.RigManager; avatar = null; level = 0;
            if (!enabled || !TryGetLevel(rig, out avatar, out PhysicsRig physics, out level) || !source || !own) return false;
            PhysHand hand = source._physHand; Il2CppSLZ.Marrow.Hand free = hand ? hand.hand : null;
            return hand && hand.physBody == physics && hand.rbHand && free &&
                   (free == physics.leftHand || free == physics.rightHand) &&
                   !free.HasAttachedObject() && !free.AttachedReceiver && own.attachedRigidbody == hand.rbHand &&
                   (own == hand.handCol || own == hand.fingersCol);
        }

        private static void Begin(HandSFX __instance, CollisionCollector.RelevantCollision c, out Hit __state)
        {
            // The outer hit is parked in __state for Finish, and the slot is cleared so a stale
            // hit cannot be accepted by this punch.
            __state = hit; hit = null;
            if (hooks == null || !enabled || c == null) return;
            try
            {
                UnityEngine.Collider target = c.collider; UnityEngine.Rigidbody body = c.rigidbody;
                // Accepts only a non-kinematic rigidbody that owns the struck collider and lies
                // under no RigManager, which excludes player bodies and the training dummy.
                if (!target || !body || target.attachedRigidbody != body || body.isKinematic || IsTrainingTarget(target) || target.GetComponentInParent<RigManager>() || body.GetComponentInParent<RigManager>() ||
                    !OwnFist(__instance, c.colliderSelf, out RigManager rig, out Avatar avatar, out int level)) return;
                MuscleCollisionBroadcaster broadcaster = body.GetComponent<MuscleCollisionBroadcaster>(); PuppetMaster puppet = broadcaster ? broadcaster.puppetMaster : null;
                // Require a valid muscle broadcaster whose PuppetMaster is active, not
                // dead, and part of the current session.
                if (!broadcaster || broadcaster.muscleIndex < 0 || !puppet || !puppet.gameObject.activeInHierarchy || puppet.state == PuppetMaster.State.Dead || !Session(puppet, out object entity)) return;
                // The session entity is stored so Complete can verify the NPC's ownership has not
                // changed.
                hit = new Hit(__instance, c.colliderSelf, rig, avatar, level, target, body, broadcaster, puppet, entity);
            }
            catch (Exception ex) { hit = null; Report("stock hit was left unchanged after " + ex.GetType().Name); }
        }

        // Patch SubBehaviourHealth.TakeDamage, not a parent health object. The receiver,
        // exact muscle, and attack must all match the queued owner hit. Before and
        // result must be finite and HP must not increase.
        private static void BeforeDamage(SubBehaviourHealth __instance, int m, Il2CppSLZ.Marrow.Combat.Attack attack, out Sample? __state)
        {
            // A null state tells AfterDamage to do nothing.
            __state = null;
            try
            {
                Hit queued = hit;
                // Once the queued hit is accepted or consumed, later damage calls are ignored, so
                // at most one damage call can accept it.
                if (queued == null || queued.Accepted || queued.Consumed || !Matches(queued, __instance, m, attack)) return;
                float before = __instance.cur_hp;
                // An NPC already at zero or non-finite HP produces no sample and therefore no
                // launch.
                if (float.IsFinite(before) && before > 0F) __state = new Sample(queued, before);
            }
            catch (Exception ex) { Report("health observation was skipped after " + ex.GetType().Name); }
        }

        private static void AfterDamage(SubBehaviourHealth __instance, int m, Il2CppSLZ.Marrow.Combat.Attack attack, float __result, Sample? __state)
        {
            try
            {
                // The queued hit must be the very object sampled before damage, not a replacement
                // queued meanwhile.
                if (!__state.HasValue || !ReferenceEquals(hit, __state.Value.Hit) || !Matches(__state.Value.Hit, __instance, m, attack)) return;
                Sample sample = __state.Value; float after = __instance.cur_hp;
                // HP may stay equal or drop: 10 to 7 accepts, and 10 to 10 also accepts. The
                // direction must be finite and non-zero, because Complete normalizes it.
                if (float.IsFinite(after) && after <= sample.Before && float.IsFinite(__result) && __result >= 0F && FiniteDirection(attack.direction))
                {
                    sample.Hit.Direction = attack.direction; sample.Hit.Accepted = true;
                }
            }
            catch (Exception ex) { Report("health observation was skipped after " + ex.GetType().Name); }
        }

        /// <summary>
        /// Ties the damage call to the queued hit. It requires the blunt attack's collider to be
        /// the struck collider, the muscle index to be the broadcaster's, and that index to fall
        /// inside health.muscles.
        /// </summary>
        private static bool Matches(Hit current, SubBehaviourHealth health, int muscle, Il2CppSLZ.Marrow.Combat.Attack attack)
        {
            // Exact same health, exact queued fist hit, and a finite positive blunt attack
            // on a non-player, non-invulnerable NPC.
            if (health == null || health.Pointer == IntPtr.Zero || attack == null || attack.attackType != Il2CppSLZ.Marrow.Data.AttackType.Blunt || attack.collider != current.Target || !float.IsFinite(attack.damage) || attack.damage <= 0F ||
                !current.Target || !current.Body || current.Target.attachedRigidbody != current.Body || !current.Broadcaster || current.Broadcaster.puppetMaster != current.Puppet || muscle != current.Broadcaster.muscleIndex || health.muscles == null || muscle < 0 || muscle >= health.muscles.Length)
                return false;
            var owner = health.behaviour?.TryCast<BehaviourBaseNav>();
            SubBehaviourHealth ownerHealth;
            // Identity is checked by comparing native pointers of the owner's health and the
            // patched instance; an owner under a RigManager is rejected.
            if (!owner || !owner.gameObject.activeInHierarchy || owner.puppetMaster != current.Puppet || (ownerHealth = owner.health) == null || ownerHealth.Pointer != health.Pointer || owner.GetComponentInParent<RigManager>()) return false;
            Enemy_Health typedHealth = owner.GetComponentInParent<Enemy_Health>();
            // NPCs without an Enemy_Health parent are allowed; those with one must not be
            // invulnerable.
            return !typedHealth || !typedHealth.invulnerable;
        }

        // Physics call executes only after stock acceptance, once, never for the controlled rig/body,
        // and never for the Olympus training dummy. Every requested target is revalidated.
        private static void Complete(bool __result)
        {
            Hit current = hit;
            // When the stock punch returns false or nothing was accepted, nothing happens, and
            // Finish still restores the hit slot.
            if (!__result || current == null || !current.Accepted || current.Consumed) return;
            // Marked consumed before the checks, so a failed revalidation also blocks any second
            // launch from this hit.
            current.Consumed = true;
            try
            {
                if (!OwnFist(current.Source, current.Own, out RigManager rig, out Avatar avatar, out int level) || rig != current.Rig || avatar != current.Avatar || level != current.Level || current.Puppet == null || current.Target == null || current.Body == null || current.Target.attachedRigidbody != current.Body || IsTrainingTarget(current.Target) || !Session(current.Puppet, out object entity) || !ReferenceEquals(entity, current.Entity)) return;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Muscle> muscles = current.Puppet.muscles;
                // Null, empty, or oversized muscle arrays abort.
                if (muscles == null || muscles.Length < 1 || muscles.Length > 128) return;
                // Bodies are deduplicated by instance ID, since several muscles could share one
                // rigidbody.
                var bodies = new List<UnityEngine.Rigidbody>(muscles.Length); var seen = new HashSet<int>();
                foreach (Muscle muscle in muscles)
                {
                    UnityEngine.Rigidbody body = muscle?.marrowBody?._rigidbody;
                    // Kinematic or repeated bodies are skipped, but any remaining body failing a
                    // check below aborts the whole launch. A squared speed of 2500 corresponds to
                    // 50 per second.
                    if (!body || body.isKinematic || !seen.Add(body.GetInstanceID())) continue;
                    MuscleCollisionBroadcaster broadcaster = body.GetComponent<MuscleCollisionBroadcaster>();
                    if (!body.gameObject.activeInHierarchy || body.GetComponentInParent<RigManager>() ||
                        !broadcaster || broadcaster.puppetMaster != current.Puppet ||
                        !FiniteVector(body.velocity) || body.velocity.sqrMagnitude > 2500F ||
                        !float.IsFinite(body.mass) || body.mass <= 0F) return;
                    bodies.Add(body);
                }
                // The struck body must be one of the puppet's muscle bodies.
                if (bodies.Count == 0 || !seen.Contains(current.Body.GetInstanceID()) || !FiniteDirection(current.Direction)) return;
                // Example: level 3 with direction (0, 0, 5) gives (0, 0, 10).
                Vector3 impulse = current.Direction.normalized * SpeedForLevel(level);
                if (!FiniteVector(impulse) || impulse.sqrMagnitude > 1600.01F) return;
                // VelocityChange ignores mass, so every limb gains the same velocity and the
                // ragdoll moves as one.
                foreach (UnityEngine.Rigidbody body in bodies) body.AddForce(impulse, ForceMode.VelocityChange);
            }
            catch (Exception ex) { Report("launch was skipped after " + ex.GetType().Name); }
        }

        /// <summary>
        /// Restores the hit that was queued before Begin and passes any exception through
        /// unchanged, so nested or failing punches cannot leak a hit.
        /// </summary>
        private static Exception Finish(Exception __exception, Hit __state) { hit = __state; return __exception; }

        private static bool Session(PuppetMaster puppet, out object entity)
        {
            // In the local case entity stays null, so Complete compares null with null.
            entity = null;
            // Without a Fusion assembly or session the local session is authoritative;
            // otherwise the NPC must be owned by this player.
            if (!KratosPunchMod.TryGetKnownFusion(out Assembly fusion)) return false;
            // A failed assembly lookup rejects the NPC outright; a null assembly or no active
            // session counts as local.
            return fusion == null || KratosPunchMod.NoFusionSession() || KratosFusionNpcPunch.TryGetOwnedNpc(fusion, puppet, out entity);
        }

        internal static bool IsTrainingTarget(UnityEngine.Component target)
        {
            // Only the stock training dummy under the Olympus map root is excluded.
            // Any other native targets remain enabled.
            if (!target) return false;
            // Walks every ancestor, and the root name must also match, so a dummy-named object
            // elsewhere is not excluded.
            for (Transform part = target.transform; part; part = part.parent)
                if (part.name == "OlympusTrainingDummy" && part.root.name == "Olympus_Map") return true;
            return false;
        }

        private static bool FiniteVector(UnityEngine.Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        /// <summary>
        /// Squared length must lie between 1e-6 and 1e6, meaning a length between 0.001 and 1000.
        /// </summary>
        private static bool FiniteDirection(UnityEngine.Vector3 v) => FiniteVector(v) && float.IsFinite(v.sqrMagnitude) && v.sqrMagnitude > 0.000001F && v.sqrMagnitude < 1000000F;

        private static void TryBind(RigManager rig, Avatar avatar, PhysicsRig physics)
        {
            Transform menu = avatar.transform.Find(MenuPath); Transform panel = menu ? menu.Find(PanelName) : null;
            // When the panel is not a direct child, it is taken from the first persistent call
            // target of OpenMenu whose GameObject has the panel name.
            if (!panel && menu)
            { // Use the native panel relation from the OpenMenu event.
                var holder = menu.Find("OpenMenu")?.GetComponent<UltEventHolder>();
                var calls = holder?.Event?._PersistentCalls;
                if (calls != null) foreach (PersistentCall call in calls)
                {
                    var candidate = call.Target?.TryCast<GameObject>();
                    if (candidate && candidate.name == PanelName) { panel = candidate.transform; break; }
                }
            }
            Transform button = panel ? panel.Find(ButtonPath) : null; var rect = button ? button.TryCast<RectTransform>() : null;
            var text = button ? button.Find("KnockbackLabel")?.GetComponent<Text>() : null; var image = button ? button.GetComponent<Image>() : null;
            // Binding is refused unless the label still shows the stock text.
            if (!menu || !panel || !rect || !text || !image || text.text != OriginalLabel) return;
            // Both native pointers must exist and have distinct press events.
            Pointer left = FindPointer(menu, "Left"), right = FindPointer(menu, "Right");
            // Two pointers sharing one press event would register the callback twice on one event.
            if (left == null || right == null || left.Press.Pointer == right.Press.Pointer) return;
            var current = new MenuBinding(rig, avatar, physics, menu, panel, rect, text, image, left, right); binding = current;
            // The overlay fills the button rect and is placed first among siblings so it draws
            // behind the label. It does not take raycasts, so it cannot block pointer hits.
            GameObject overlayObject = new GameObject("KratosKnockbackOnHighlight");
            RectTransform overlay = overlayObject.AddComponent<RectTransform>();
            overlay.SetParent(rect, false); overlay.anchorMin = Vector2.zero; overlay.anchorMax = Vector2.one;
            overlay.offsetMin = Vector2.zero; overlay.offsetMax = Vector2.zero; overlay.SetAsFirstSibling();
            Image highlight = overlayObject.AddComponent<Image>(); highlight.color = new Color(.08F, .72F, .27F, .94F); highlight.raycastTarget = false;
            current.Highlight = highlight;
            // Each pointer gets its own closure, stored in Callback so ClearBinding can remove it
            // from DynamicCalls later.
            foreach (Pointer pointer in new[] { left, right }) { Il2CppSystem.Action action = new System.Action(() => AfterPress(current, pointer)); pointer.Callback = action; pointer.Press.DynamicCalls += action; }
            PublishLabel(current);
        }

        private static Pointer FindPointer(UnityEngine.Transform menu, string side)
        {
            UnityEngine.Transform pointer = menu.Find("NativeOwnMathPointer_" + side + "NativePointer"); if (!pointer) return null;
            UnityEngine.Transform available = pointer.Find("UnconsumedPress"); UnityEngine.Transform valid = pointer.Find("FiniteForwardPlaneHit"); UnityEngine.Transform point = pointer.Find("PlanePoint");
            UltEvent press = pointer.Find("HitCandidatesOnPressOnly")?.GetComponent<UltEventHolder>()?.Event;
            var calls = press?._PersistentCalls;
            // The press event needs at least two persistent calls, and the first must activate
            // UnconsumedPress with a true argument.
            if (!available || !valid || !point || press == null || calls == null || calls.Count < 2 || calls[0].Target != available.gameObject ||
                calls[0].MethodName != "SetActive" || calls[0].PersistentArguments.Length != 1 || !calls[0].PersistentArguments[0].Bool) return null;
            return new Pointer(press, available.gameObject, valid.gameObject, point);
        }

        private static void AfterPress(MenuBinding current, Pointer pointer)
        {
            try
            {
                Avatar avatar; PhysicsRig physics; Vector3 local; Rect rect; int level;
                // Stale callbacks fail the ReferenceEquals check after a rebind. Every named menu
                // state object must be active and the rig must still qualify.
                if (!ReferenceEquals(binding, current) || !pointer.Available || !pointer.Available.activeSelf ||
                    !pointer.Valid || !pointer.Valid.activeSelf || !pointer.Point || !current.Panel ||
                    !current.Panel.gameObject.activeInHierarchy || !current.Rect ||
                    !TryGetLevel(current.Rig, out avatar, out physics, out level) || avatar != current.Avatar ||
                    physics != current.Physics || !Active(current.Menu, "MenuOpenState") || !Active(current.Menu, "LocalOwnerAndControllerReady") || !Active(current.Menu, "UNVERIFIED_SelectionPermissionForControlledGameTest") ||
                    !Active(current.Menu, "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted")) return;
                // The pointer's plane point is converted into the button's local space, where
                // rect.Contains tests it.
                local = current.Rect.InverseTransformPoint(pointer.Point.position); rect = current.Rect.rect;
                if (!(float.IsFinite(local.x) && float.IsFinite(local.y)) || !rect.Contains(new Vector2(local.x, local.y))) return;
                // Deactivating UnconsumedPress marks this press as used.
                pointer.Available.SetActive(false);
                // A left and right press in the same frame toggle only once.
                if (current.LastPressFrame == Time.frameCount) return; current.LastPressFrame = Time.frameCount;
                enabled = !enabled; PublishLabel(current);
            }
            catch (Exception ex) { ClearBinding(); Report("menu press was left unchanged after " + ex.GetType().Name); }
        }

        private static bool Active(Transform parent, string path)
        {
            // Checks activeSelf, so an inactive parent does not make the result false.
            Transform child = parent.Find(path); return child && child.gameObject.activeSelf;
        }

        private static void PublishLabel(MenuBinding current)
        {
            // Nothing is written if the label or face image was destroyed.
            if (!current.Label || !current.Face) return;
            // An unknown label means the menu was changed elsewhere; force OFF and leave it alone.
            if (current.Label.text != OriginalLabel && current.Label.text != OffLabel && current.Label.text != OnLabel) { enabled = false; return; }
            string desired = enabled ? OnLabel : OffLabel;
            if (current.Label.text != desired) current.Label.text = desired;
            // The label turns white when ON and returns to its captured color when OFF.
            current.Label.color = enabled ? Color.white : current.OriginalLabelColor;
            if (current.Highlight && current.Highlight.gameObject.activeSelf != enabled) current.Highlight.gameObject.SetActive(enabled);
        }

        private static void ClearBinding()
        {
            // Detach the press callbacks and restore the stock label and colors.
            MenuBinding current = binding; binding = null; if (current == null) return;
            foreach (Pointer pointer in new[] { current.Left, current.Right })
            {
                try { if (pointer.Callback != null) pointer.Press.DynamicCalls -= pointer.Callback; } catch { }
            }
            if (current.Highlight) UnityEngine.Object.Destroy(current.Highlight.gameObject);
            // Text and colors are restored only when the label shows one of this code's labels,
            // leaving foreign text alone.
            if (current.Label && (current.Label.text == OnLabel || current.Label.text == OffLabel))
            {
                current.Label.text = OriginalLabel; current.Label.color = current.OriginalLabelColor;
                if (current.Face) current.Face.color = current.OriginalColor;
            }
        }

        private static void Report(string message)
        { if (reportedFailure) return; reportedFailure = true; try { log?.Invoke("Kratos knockback " + message); } catch { } }

        private sealed class Pointer(UltEvent press, GameObject available, GameObject valid, Transform point)
        {
            /// <summary>
            /// Callback holds the delegate added to Press so the same instance can be removed.
            /// </summary>
            internal readonly UltEvent Press = press; internal readonly GameObject Available = available, Valid = valid; internal readonly Transform Point = point; internal Il2CppSystem.Action Callback;
        }

        private sealed class MenuBinding(
            RigManager rig, Avatar avatar, PhysicsRig physics, Transform menu, Transform panel,
            RectTransform rect, Text label, Image face, Pointer left, Pointer right)
        {
            internal readonly RigManager Rig = rig; internal readonly Avatar Avatar = avatar; internal readonly PhysicsRig Physics = physics;
            internal readonly Transform Menu = menu, Panel = panel; internal readonly RectTransform Rect = rect;
            /// <summary>
            /// Original colors are captured at construction, before PublishLabel changes them.
            /// </summary>
            internal readonly Text Label = label; internal readonly Image Face = face; internal Image Highlight; internal readonly Color OriginalColor = face.color, OriginalLabelColor = label.color;
            /// <summary>
            /// The -1 start lets a press on any frame through the duplicate-frame check.
            /// </summary>
            internal readonly Pointer Left = left, Right = right; internal int LastPressFrame = -1;
        }

        // Native fist hit queued for one stock punch; accepted by at most one matching
        // damage call and consumed once.
        private sealed class Hit(HandSFX source, UnityEngine.Collider own, RigManager rig, Avatar avatar, int level, UnityEngine.Collider target, UnityEngine.Rigidbody body, MuscleCollisionBroadcaster broadcaster, PuppetMaster puppet, object entity)
        {
            internal readonly HandSFX Source = source; internal readonly UnityEngine.Collider Own = own, Target = target; internal readonly RigManager Rig = rig;
            internal readonly Avatar Avatar = avatar; internal readonly int Level = level;
            internal readonly UnityEngine.Rigidbody Body = body; internal readonly MuscleCollisionBroadcaster Broadcaster = broadcaster;
            internal readonly PuppetMaster Puppet = puppet; internal readonly object Entity = entity;
            internal bool Accepted, Consumed; internal UnityEngine.Vector3 Direction;
        }

        /// <summary>
        /// Carries the queued hit and pre-damage HP from BeforeDamage to AfterDamage through
        /// Harmony's state parameter.
        /// </summary>
        private readonly record struct Sample(Hit Hit, float Before);
    }
}
