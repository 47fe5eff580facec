/*
 * Adds an optional whole-body launch to bare-fist punches, along with a menu button that toggles
 * it. Harmony patches wrap the native punch method and the NPC health damage method. The punch
 * prefix records a candidate hit in a thread-static field, the damage prefix and postfix confirm
 * the same muscle was struck and record the attack direction, and the punch postfix gives every
 * muscle body of that puppet one velocity change before the finalizer restores the previous
 * candidate. Separately, Update polls four times a second, binds to a button in the avatar's own
 * menu, hooks both pointer press events to flip the static enabled flag, and mirrors that flag
 * into the button label. Install must run before any of this has an effect, and Uninstall restores
 * the button and removes every patch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat; using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents; using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using System.Collections.Generic;

namespace KratosPunchCompanion;

internal static class KratosNpcKnockback
{
    /// <summary>
    /// The button must show this exact text before TryBind takes it over, and ClearBinding writes
    /// it back; any label text other than these three makes PublishLabel switch the feature off and
    /// leave the label alone.
    /// </summary>
    const string OriginalLabel = "KNOCKBACK\nLATER";
    const string OffLabel = "KNOCKBACK\nOFF";
    const string OnLabel = "KNOCKBACK\nON";
    /// <summary>
    /// Child names looked up under the avatar: the menu root, the panel (which can also be found
    /// through the menu's open event), and the button path relative to the panel.
    /// </summary>
    const string MenuPath = "KratosNativeMenuIntegration_DRAFT";
    const string PanelName = "KratosPowerMenu";
    const string ButtonPath = "KnockbackPlaceholder/KnockbackButton";
    /// <summary>
    /// Carries a hit from BeforeDamage to AfterDamage together with the health read before damage,
    /// so the postfix has something to compare against.
    /// </summary>
    readonly record struct Sample(Hit Hit, float Before);

    /// <summary>
    /// One hand's menu pointer: the press event to hook, the object the press activates and
    /// AfterPress clears, the object that must be active for a press to count, and the point tested
    /// against the button. Callback keeps the subscribed delegate so ClearBinding can remove
    /// exactly that one.
    /// </summary>
    sealed class Pointer(Il2CppUltEvents.UltEvent press, GameObject available, GameObject valid, Transform point)
    {
        internal readonly Il2CppUltEvents.UltEvent Press = press;
        internal readonly GameObject Available = available;
        internal readonly GameObject Valid = valid;
        internal readonly Transform Point = point;
        internal Il2CppSystem.Action Callback;
    }

    /// <summary>
    /// Everything a bound button depends on. Update and AfterPress compare Rig, Avatar and Physics
    /// against the live player to drop a stale binding; the two colors are read at construction so
    /// ClearBinding can restore them.
    /// </summary>
    sealed class MenuBinding
    {
        internal readonly RigManager Rig;
        internal readonly Avatar Avatar;
        internal readonly PhysicsRig Physics;
        internal readonly Transform Menu;
        internal readonly Transform Panel;
        internal readonly RectTransform Rect;
        internal readonly Text Label;
        internal readonly Image Face;
        internal readonly Color OriginalColor;
        internal readonly Color OriginalLabelColor;
        internal Image Highlight;
        internal readonly Pointer Left;
        internal readonly Pointer Right;
        /// <summary>
        /// Frame of the last toggle; it starts at -1 so the first press always counts.
        /// </summary>
        internal int LastPressFrame;
        public MenuBinding(RigManager rig, Avatar avatar, PhysicsRig physics, Transform menu,
            Transform panel, RectTransform rect, Text label, Image face, Pointer left, Pointer right)
        {
            Rig = rig; Avatar = avatar; Physics = physics; Menu = menu; Panel = panel;
            Rect = rect; Label = label; Face = face;
            OriginalColor = face.color; OriginalLabelColor = label.color;
            Left = left; Right = right; LastPressFrame = -1;
        }
    }

    /// <summary>
    /// Non-null only after both patches were applied; every hook and Update check it first.
    /// </summary>
    static Harmony hooks;
    static Action<string> log;
    /// <summary>
    /// Candidate hit of the punch currently running on this thread. Begin saves the outer value
    /// into Harmony state and Finish puts it back, so a punch nested inside another cannot leave
    /// its candidate behind.
    /// </summary>
    [ThreadStatic] static Hit hit;
    static MenuBinding binding;
    static RigManager observedRig;
    static Avatar observedAvatar;
    /// <summary>
    /// enabled starts false on every Install and is reset when the rig changes; reportedFailure
    /// limits Report to one log line until Uninstall.
    /// </summary>
    static bool enabled, reportedFailure;
    /// <summary>
    /// Stopwatch timestamp before which Update does nothing.
    /// </summary>
    static long nextCheck;

    /// <summary>
    /// State of one punch from Begin to Complete. Only AfterDamage sets Accepted, once health
    /// confirms the hit. Complete sets Consumed so one punch launches at most once. Entity is the
    /// Session result, which Complete must see again unchanged.
    /// </summary>
    sealed class Hit(HandSFX source, Collider own, RigManager rig, Avatar avatar, int level, Collider target, Rigidbody body,
        MuscleCollisionBroadcaster broadcaster, PuppetMaster puppet, object entity)
    {
        internal readonly HandSFX Source = source;
        internal readonly Collider Own = own;
        internal readonly Collider Target = target;
        internal readonly RigManager Rig = rig;
        internal readonly Avatar Avatar = avatar;
        internal readonly int Level = level;
        internal readonly Rigidbody Body = body;
        internal readonly MuscleCollisionBroadcaster Broadcaster = broadcaster;
        internal readonly PuppetMaster Puppet = puppet;
        internal readonly object Entity = entity;
        internal bool Accepted, Consumed;
        internal Vector3 Direction;
    }

    /// <summary>
    /// Speed doubles per level: level 3 gives 10, level 5 gives 40, and any level outside 1 to 5
    /// gives 0. Complete's cap of 1600.01 on the squared change matches the level 5 value of 40
    /// squared.
    /// </summary>
    internal static float SpeedForLevel(int level) =>
        level switch { 1 => 2.5f, 2 => 5, 3 => 10, 4 => 20, 5 => 40, _ => 0 };

    /// <summary>
    /// Reports the toggle together with the current level; any exception from the checks counts as
    /// off.
    /// </summary>
    internal static bool IsEnabledFor(RigManager rig, out int level)
    {
        level = 0;
        try { return enabled && TryGetLevel(rig, out _, out _, out level); }
        catch { return false; }
    }

    /// <summary>
    /// Runs once: a second call, or any platform other than Android, returns at once. Both native
    /// methods are resolved by exact parameter list and return type before anything is patched. If
    /// either is missing or patching throws, UnpatchSelf removes whatever this Harmony instance
    /// already applied, and the failure is logged instead of thrown.
    /// </summary>
    internal static void Install(Action<string> logger)
    {
        if (hooks != null || Application.platform != RuntimePlatform.Android) return;
        Harmony h = new("norletec.kratos.outgoingknockback");
        try
        {
            MethodInfo punch = AccessTools.DeclaredMethod(typeof(HandSFX), nameof(HandSFX.PunchAttack),
                new[] { typeof(CollisionCollector.RelevantCollision), typeof(float), typeof(float) });
            MethodInfo health = AccessTools.DeclaredMethod(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage),
                new[] { typeof(int), typeof(Attack) });
            if (punch?.ReturnType != typeof(bool) || health?.ReturnType != typeof(float))
                throw new MissingMethodException("Verified native fist and NPC health methods are unavailable.");
            // The finalizer is needed besides the postfix because it also runs when the native
            // punch throws, so the thread-static hit is always restored.
            h.Patch(punch, prefix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(Begin)),
                postfix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(Complete)),
                finalizer: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(Finish)));
            h.Patch(health, prefix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(BeforeDamage)),
                postfix: new HarmonyMethod(typeof(KratosNpcKnockback), nameof(AfterDamage)));
            // State is set only after both patches succeed, so a failed Install leaves hooks null
            // and every hook inert.
            hooks = h;
            log = logger;
            enabled = false;
            nextCheck = 0;
            reportedFailure = false;
            logger("Kratos outgoing knockback ready; default OFF for all five power levels.");
        }
        catch (Exception error)
        {
            h.UnpatchSelf();
            logger("Kratos outgoing knockback unavailable: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// ClearBinding runs before the patches are removed so the button gets its original label and
    /// color back.
    /// </summary>
    internal static void Uninstall()
    {
        enabled = false;
        ClearBinding();
        hooks?.UnpatchSelf();
        hooks = null; hit = null; observedRig = null; observedAvatar = null; log = null;
        reportedFailure = false;
    }

    /// <summary>
    /// Throttled to one pass every quarter second, since Frequency / 4 ticks is 250 ms at any timer
    /// resolution. Any exception drops the binding, restoring the stock button, and is reported
    /// once.
    /// </summary>
    internal static void Update()
    {
        if (hooks == null) return;
        long now = Stopwatch.GetTimestamp();
        if (now < nextCheck) return;
        nextCheck = now + Stopwatch.Frequency / 4;
        try
        {
            RigManager current = BoneLib.Player.RigManager;
            Avatar currentAvatar = current ? current.avatar : null;
            // A new rig or avatar always drops the binding. The flag is switched off too, except
            // when only the avatar changed on the same rig and the new avatar is still supported.
            if (current != observedRig || currentAvatar != observedAvatar)
            {
                if (current != observedRig || !current || !KratosPunchMod.IsSupportedAvatar(current.AvatarCrate?.Barcode?.ID))
                    enabled = false;
                ClearBinding(); observedRig = current; observedAvatar = currentAvatar;
            }
            // Fast path: the binding still belongs to the live rig, avatar and physics rig and its
            // label and button exist, so nothing is rebuilt and the label is not rewritten.
            MenuBinding known = binding;
            if (known != null && current == known.Rig && currentAvatar == known.Avatar && current
                && current.physicsRig == known.Physics && known.Label && known.Rect) return;
            if (!TryGetLevel(current, out Avatar avatar, out PhysicsRig physics, out _)) return;
            // A binding that failed the fast path but matches what TryGetLevel returned is kept
            // and only its label refreshed; any other binding is cleared before TryBind tries
            // again.
            if (binding is { } old)
            {
                if (old.Rig == current && old.Avatar == avatar && old.Physics == physics
                    && old.Label && old.Rect) { PublishLabel(old); return; }
                ClearBinding();
            }
            TryBind(current, avatar, physics);
        }
        catch (Exception error) { ClearBinding(); Report("menu kept stock after " + error.GetBaseException().Message); }
    }

    /// <summary>
    /// Succeeds only for the local player's current rig while it is not mid avatar change, alive
    /// and not about to die, wearing a supported, active avatar with a child named
    /// KratosNativeRelease. The level is the SelectedLevel record on the owned cleanup island,
    /// parsed with NumberStyles.None, so "3" parses but " 3" or "+3" fails. The level must be 1 to
    /// 5 and all named flag checks on the island must pass; otherwise the outputs stay null or 0.
    /// </summary>
    static bool TryGetLevel(RigManager rig, out Avatar avatar, out PhysicsRig physics, out int level)
    {
        avatar = null; physics = null; level = 0;
        if (rig == null || rig != BoneLib.Player.RigManager || rig._avatarDirty
            || !rig.health || !rig.health.alive || rig.health.deathIsImminent
            || !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) return false;
        avatar = rig.avatar; physics = rig.physicsRig;
        if (!avatar || !avatar.gameObject.activeInHierarchy
            || !avatar.transform.Find("KratosNativeRelease") || !physics) return false;
        Transform island = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics);
        return island && int.TryParse(KratosPunchMod.Record(island, "SelectedLevel"), NumberStyles.None,
                CultureInfo.InvariantCulture, out level)
            && level is >= 1 and <= 5 && KratosPunchMod.Flag(island, "OwnerValid", true)
            && KratosPunchMod.Flag(island, "Ready", true) && KratosPunchMod.Flag(island, "SessionActive", true)
            && KratosPunchMod.Flag(island, "SessionValid", true) && KratosPunchMod.Flag(island, "Busy", false)
            && KratosPunchMod.Flag(island, "DeathPending", false) && KratosPunchMod.Flag(island, "InternalHeightTransition", false);
    }

    /// <summary>
    /// Returns false at once while the toggle is off. The sound source's physics hand must belong
    /// to this physics rig and be its left or right hand, hold nothing and have no attached
    /// receiver. The collider must be that hand's hand or fingers collider on the hand rigidbody.
    /// </summary>
    internal static bool OwnFist(HandSFX source, Collider own, out RigManager rig, out Avatar avatar, out int level)
    {
        rig = BoneLib.Player.RigManager; avatar = null; level = 0;
        if (!enabled || !TryGetLevel(rig, out avatar, out PhysicsRig physics, out level) || !source || !own) return false;
        PhysHand physHand = source._physHand;
        Hand hand = physHand ? physHand.hand : null;
        return physHand && physHand.physBody == physics && physHand.rbHand && hand
            && (hand == physics.leftHand || hand == physics.rightHand) && !hand.HasAttachedObject()
            && !hand.AttachedReceiver && own.attachedRigidbody == physHand.rbHand
            && (own == physHand.handCol || own == physHand.fingersCol);
    }

    /// <summary>
    /// Punch prefix. The outer candidate goes to __state and the field is cleared first, so a punch
    /// that fails any check carries no candidate at all.
    /// </summary>
    static void Begin(HandSFX __instance, CollisionCollector.RelevantCollision c, out Hit __state)
    {
        __state = hit; hit = null;
        if (hooks == null || !enabled || c == null) return;
        try
        {
            Collider target = c.collider;
            Rigidbody body = c.rigidbody;
            // The struck collider must be attached to this non-kinematic body and must not sit
            // under a training dummy or any rig, and the punching collider must be the player's
            // own bare hand.
            if (!target || !body || target.attachedRigidbody != body || body.isKinematic
                || IsTrainingTarget(target)
                || target.GetComponentInParent<RigManager>() || body.GetComponentInParent<RigManager>()
                || !OwnFist(__instance, c.colliderSelf, out var rig, out var avatar, out var level)) return;
            var broadcaster = body.GetComponent<MuscleCollisionBroadcaster>();
            var puppet = broadcaster ? broadcaster.puppetMaster : null;
            // Only a muscle body of a live, active puppet whose session check passes becomes a
            // candidate.
            if (!broadcaster || broadcaster.muscleIndex < 0 || !puppet || !puppet.gameObject.activeInHierarchy
                || puppet.state == PuppetMaster.State.Dead || !Session(puppet, out var entity)) return;
            hit = new(__instance, c.colliderSelf, rig, avatar, level, target, body, broadcaster, puppet, entity);
        }
        catch (Exception error) { hit = null; Report("stock hit was left unchanged after " + error.GetType().Name); }
    }

    /// <summary>
    /// Damage prefix. Only a matching damage call for a candidate not yet accepted or consumed is
    /// sampled, and only when health before is a positive finite number; otherwise __state stays
    /// null and the postfix does nothing.
    /// </summary>
    static void BeforeDamage(SubBehaviourHealth __instance, int m, Attack attack, out Sample? __state)
    {
        __state = null;
        try
        {
            Hit current = hit;
            if (current == null || current.Accepted || current.Consumed || !Matches(current, __instance, m, attack)) return;
            float before = __instance.cur_hp;
            if (float.IsFinite(before) && before > 0) __state = new(current, before);
        }
        catch (Exception error) { Report("health observation was skipped after " + error.GetType().Name); }
    }

    static void AfterDamage(SubBehaviourHealth __instance, int m, Attack attack, float __result, Sample? __state)
    {
        try
        {
            // The field must still hold the same candidate, since a nested punch could have
            // swapped it between prefix and postfix.
            if (__state is not { } state || hit != state.Hit || !Matches(state.Hit, __instance, m, attack)) return;
            float after = __instance.cur_hp;
            // The hit is accepted unless health rose or the native result is negative or not
            // finite. The attack direction must also pass FiniteDirection, because Complete
            // launches along it.
            if (!float.IsFinite(after) || after > state.Before || !float.IsFinite(__result)
                || __result < 0 || !FiniteDirection(attack.direction)) return;
            state.Hit.Direction = attack.direction;
            state.Hit.Accepted = true;
        }
        catch (Exception error) { Report("health observation was skipped after " + error.GetType().Name); }
    }

    /// <summary>
    /// Ties a damage call to the candidate. The attack must be blunt with positive finite damage,
    /// come from the struck collider, and name the broadcaster's muscle index, which must lie
    /// within the health's muscle array. The health must be the one its navigation behaviour holds,
    /// for the same puppet and outside any rig, and an enemy health component, if present, must not
    /// be invulnerable.
    /// </summary>
    static bool Matches(Hit current, SubBehaviourHealth health, int muscle, Attack attack)
    {
        if (health == null || health.Pointer == IntPtr.Zero || attack == null || attack.collider != current.Target
            || attack.attackType != AttackType.Blunt || !float.IsFinite(attack.damage) || attack.damage <= 0
            || !current.Target || !current.Body || current.Target.attachedRigidbody != current.Body
            || !current.Broadcaster || current.Broadcaster.puppetMaster != current.Puppet
            || muscle != current.Broadcaster.muscleIndex || health.muscles == null
            || muscle < 0 || muscle >= health.muscles.Length) return false;
        BehaviourBaseNav nav = health.behaviour?.TryCast<BehaviourBaseNav>();
        if (!nav || !nav.gameObject.activeInHierarchy || nav.puppetMaster != current.Puppet) return false;
        var navHealth = nav.health;
        if (navHealth == null || navHealth.Pointer != health.Pointer || nav.GetComponentInParent<RigManager>()) return false;
        var enemy = nav.GetComponentInParent<Il2CppSLZ.Bonelab.Enemy_Health>();
        return !enemy || !enemy.invulnerable;
    }

    /// <summary>
    /// Punch postfix: acts only when the native punch returned true and the candidate was accepted.
    /// Consumed is set before the try, so even a failed attempt cannot launch the same hit twice.
    /// </summary>
    static void Complete(bool __result)
    {
        if (!__result || hit is not { Accepted: true, Consumed: false } current) return;
        current.Consumed = true;
        try
        {
            // Everything from Begin is checked again, because the rig, level, puppet or session
            // can change between prefix and postfix; the session entity must be the very same
            // object.
            if (!OwnFist(current.Source, current.Own, out var rig, out var avatar, out var level)
                || rig != current.Rig || avatar != current.Avatar || level != current.Level || !current.Puppet
                || !current.Target || !current.Body || current.Target.attachedRigidbody != current.Body
                || IsTrainingTarget(current.Target) || !Session(current.Puppet, out var entity) || entity != current.Entity) return;
            Il2CppReferenceArray<Muscle> muscles = current.Puppet.muscles;
            // At most 128 muscles are handled; an empty or larger array skips the launch.
            if (muscles == null || muscles.Length is < 1 or > 128) return;
            List<Rigidbody> apply = new(muscles.Length);
            HashSet<int> seen = new();
            foreach (Muscle muscle in muscles)
            {
                Rigidbody body = muscle?.marrowBody?._rigidbody;
                // Missing or kinematic bodies, and bodies already seen through another muscle, are
                // skipped; the instance ID set keeps any body from receiving the change twice.
                if (!body || body.isKinematic || !seen.Add(body.GetInstanceID())) continue;
                var broadcaster = body.GetComponent<MuscleCollisionBroadcaster>();
                // Unlike the skips above, one body that is inactive, inside a rig, not
                // broadcasting for this puppet, has an invalid mass or a squared speed above 2500
                // (faster than 50) cancels the whole launch, so the body is never launched in
                // part.
                if (!body.gameObject.activeInHierarchy || body.GetComponentInParent<RigManager>()
                    || !broadcaster || broadcaster.puppetMaster != current.Puppet || !FiniteVector(body.velocity)
                    || body.velocity.sqrMagnitude > 2500 || !float.IsFinite(body.mass) || body.mass <= 0) return;
                apply.Add(body);
            }
            // The struck body itself must be among the collected bodies.
            if (apply.Count == 0 || !seen.Contains(current.Body.GetInstanceID()) || !FiniteDirection(current.Direction)) return;
            // Example: a level 4 hit with attack direction (0, 0, 3) gives (0, 0, 20).
            Vector3 delta = current.Direction.normalized * SpeedForLevel(level);
            if (!FiniteVector(delta) || delta.sqrMagnitude > 1600.01f) return;
            // VelocityChange ignores mass, so every limb gains the same velocity and the body
            // moves as one.
            foreach (Rigidbody body in apply) body.AddForce(delta, ForceMode.VelocityChange);
        }
        catch (Exception error) { Report("launch was skipped after " + error.GetType().Name); }
    }

    /// <summary>
    /// Punch finalizer: puts back the candidate Begin saved and returns the exception unchanged, so
    /// Harmony rethrows any native failure.
    /// </summary>
    static Exception Finish(Exception __exception, Hit __state) { hit = __state; return __exception; }

    /// <summary>
    /// Fails when TryGetKnownFusion fails. Passes with a null entity when there is no fusion value
    /// or no session. Otherwise it passes only if TryGetOwnedNpc succeeds for this puppet.
    /// </summary>
    static bool Session(PuppetMaster puppet, out object entity)
    {
        entity = null;
        if (!KratosPunchMod.TryGetKnownFusion(out var fusion)) return false;
        return fusion == null || KratosPunchMod.NoFusionSession()
            || KratosFusionNpcPunch.TryGetOwnedNpc(fusion, puppet, out entity);
    }

    /// <summary>
    /// True when the collider or any ancestor has the dummy name and its hierarchy root has the map
    /// name; a destroyed or null component is not a dummy.
    /// </summary>
    internal static bool IsTrainingTarget(Component target)
    {
        if (!target) return false;
        for (var current = target.transform; current; current = current.parent)
            if (current.name == "OlympusTrainingDummy" && current.root.name == "Olympus_Map") return true;
        return false;
    }
    static bool FiniteVector(Vector3 v) => Single.IsFinite(v.x) && Single.IsFinite(v.y) && Single.IsFinite(v.z);
    /// <summary>
    /// Squared length must lie strictly between 0.000001 and 1000000, that is a length between
    /// 0.001 and 1000: (0, 0, 0.0005) fails and (0, 0, 3) passes.
    /// </summary>
    static bool FiniteDirection(Vector3 v) => FiniteVector(v) && Single.IsFinite(v.sqrMagnitude)
        && v.sqrMagnitude is > 0.000001f and < 1000000;

    /// <summary>
    /// Binds only to a button still showing the stock label. The panel is looked up under the menu
    /// first; failing that, it is the first GameObject with the panel name among the OpenMenu
    /// event's persistent call targets. Both pointers must be found and must not share one press
    /// event.
    /// </summary>
    static void TryBind(RigManager rig, Avatar avatar, PhysicsRig physics)
    {
        Transform menu = avatar.transform.Find(MenuPath);
        Transform panel = menu ? menu.Find(PanelName) : null;
        if (!panel && menu
            && menu.Find("OpenMenu")?.GetComponent<UltEventHolder>()?.Event?._PersistentCalls is { } calls)
        {
            var enumerator = calls.GetEnumerator();
            while (enumerator.MoveNext())
                if (enumerator.Current.Target?.TryCast<GameObject>() is { } candidate
                    && candidate.name == PanelName) { panel = candidate.transform; break; }
        }
        Transform buttonObject = panel ? panel.Find(ButtonPath) : null;
        var button = buttonObject ? buttonObject.TryCast<RectTransform>() : null;
        Text label = buttonObject ? buttonObject.Find("KnockbackLabel")?.GetComponent<Text>() : null;
        var face = buttonObject ? buttonObject.GetComponent<Image>() : null;
        if (!menu || !panel || !button || !label || !face || label.text != OriginalLabel) return;
        var left = FindPointer(menu, "Left"); var right = FindPointer(menu, "Right");
        if (left == null || right == null || left.Press.Pointer == right.Press.Pointer) return;

        MenuBinding current = new(rig, avatar, physics, menu, panel, button, label, face, left, right);
        // The binding is stored before the highlight and callbacks are added, so ClearBinding can
        // undo them if a later step throws.
        binding = current;
        var highlightObject = new GameObject("KratosKnockbackOnHighlight");
        var highlightRect = highlightObject.AddComponent<RectTransform>();
        highlightRect.SetParent(button, false);
        highlightRect.anchorMin = Vector2.zero; highlightRect.anchorMax = Vector2.one;
        highlightRect.offsetMin = highlightRect.offsetMax = Vector2.zero;
        // As first sibling stretched over the button it draws behind the label, and raycastTarget
        // false keeps it from taking pointer hits.
        highlightRect.SetAsFirstSibling();
        var highlight = highlightObject.AddComponent<Image>();
        highlight.color = new(0.08f, 0.72f, 0.27f, 0.94f);
        highlight.raycastTarget = false;
        current.Highlight = highlight;
        foreach (Pointer pointer in new[] { left, right })
        {
            // Each pointer gets its own delegate, kept in Callback so it can be unsubscribed
            // later.
            Il2CppSystem.Action action = new System.Action(() => AfterPress(current, pointer));
            pointer.Callback = action; pointer.Press.DynamicCalls += action;
        }
        PublishLabel(current);
    }

    /// <summary>
    /// Returns null unless the pointer has all three children and a press event whose first of at
    /// least two persistent calls is SetActive(true) on the Available object, the per-press flag
    /// that AfterPress later switches off.
    /// </summary>
    static Pointer FindPointer(Transform menu, string side)
    {
        var pointer = menu.Find("NativeOwnMathPointer_" + side + "NativePointer");
        if (!pointer) return null;
        Transform available = pointer.Find("UnconsumedPress"), valid = pointer.Find("FiniteForwardPlaneHit"), point = pointer.Find("PlanePoint");
        var press = pointer.Find("HitCandidatesOnPressOnly")?.GetComponent<UltEventHolder>()?.Event;
        var calls = press?._PersistentCalls;
        if (!available || !valid || !point || press == null || calls == null || calls.Count < 2 || calls[0].Target != available.gameObject
            || calls[0].MethodName != "SetActive" || calls[0].PersistentArguments.Length != 1
            || !calls[0].PersistentArguments[0].Bool) return null;
        return new(press, available.gameObject, valid.gameObject, point);
    }

    /// <summary>
    /// Dynamic press handler. It ignores a press if the binding has since been replaced, the
    /// pointer did not mark it available and valid, the panel is hidden, the player state no longer
    /// matches, or any of the four named menu state objects is inactive.
    /// </summary>
    static void AfterPress(MenuBinding current, Pointer pointer)
    {
        try
        {
            if (binding != current || !pointer.Available || !pointer.Available.activeSelf || !pointer.Valid
                || !pointer.Valid.activeSelf || !pointer.Point || !current.Panel || !current.Panel.gameObject.activeInHierarchy
                || !current.Rect || !TryGetLevel(current.Rig, out Avatar liveAvatar, out PhysicsRig livePhysics, out _) || liveAvatar != current.Avatar || livePhysics != current.Physics
                || !Active(current.Menu, "MenuOpenState") || !Active(current.Menu, "LocalOwnerAndControllerReady")
                || !Active(current.Menu, "UNVERIFIED_SelectionPermissionForControlledGameTest")
                || !Active(current.Menu, "NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted")) return;
            // The pointer's point is converted into the button's local space and must fall inside
            // its rect; a non-finite result counts as a miss.
            Vector3 local = current.Rect.InverseTransformPoint(pointer.Point.position);
            Rect r = current.Rect.rect;
            if (!float.IsFinite(local.x) || !float.IsFinite(local.y) || !r.Contains(new Vector2(local.x, local.y))) return;
            // The press is consumed before the frame check, so a second pointer pressing in the
            // same frame is consumed too but does not toggle back.
            pointer.Available.SetActive(false);
            if (current.LastPressFrame == Time.frameCount) return;
            current.LastPressFrame = Time.frameCount; enabled = !enabled; PublishLabel(current);
        }
        catch (Exception error) { ClearBinding(); Report("menu press was left unchanged after " + error.GetType().Name); }
    }

    /// <summary>
    /// Uses activeSelf, so a state object counts as active even when a parent is inactive.
    /// </summary>
    static bool Active(Transform parent, string path)
    {
        Transform t = parent.Find(path); return t && t.gameObject.activeSelf;
    }

    /// <summary>
    /// Label text outside the three known values means something else now drives the button, so the
    /// feature is switched off and the label left as it is. Otherwise the text, the text color
    /// (white when on) and the highlight follow the flag.
    /// </summary>
    static void PublishLabel(MenuBinding current)
    {
        if (!current.Label || !current.Face) return;
        if (current.Label.text != OriginalLabel && current.Label.text != OffLabel && current.Label.text != OnLabel) { enabled = false; return; }
        string desired = enabled ? OnLabel : OffLabel;
        if (current.Label.text != desired) current.Label.text = desired;
        current.Label.color = enabled ? Color.white : current.OriginalLabelColor;
        if (current.Highlight && current.Highlight.gameObject.activeSelf != enabled)
            current.Highlight.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// The field is cleared first, so a press callback still queued sees a stale binding and does
    /// nothing. Each unsubscribe is guarded on its own so one failure cannot keep the other pointer
    /// hooked.
    /// </summary>
    static void ClearBinding()
    {
        MenuBinding old = binding;
        binding = null;
        if (old == null) return;
        foreach (Pointer pointer in new[] { old.Left, old.Right })
        {
            try { if (pointer.Callback != null) pointer.Press.DynamicCalls -= pointer.Callback; }
            catch { }
        }
        if (old.Highlight) UnityEngine.Object.Destroy(old.Highlight.gameObject);
        // Only a label showing this code's own text is restored; any other text is left untouched.
        if (old.Label && (old.Label.text == OnLabel || old.Label.text == OffLabel))
        {
            old.Label.text = OriginalLabel; old.Label.color = old.OriginalLabelColor;
            if (old.Face) old.Face.color = old.OriginalColor;
        }
    }

    /// <summary>
    /// Logs only the first failure after Install, and a logger that throws is ignored.
    /// </summary>
    static void Report(string message)
    {
        if (reportedFailure) return; reportedFailure = true;
        try { log?.Invoke("Kratos knockback " + message); } catch { }
    }
}
