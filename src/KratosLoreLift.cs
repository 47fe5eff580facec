/*
 * Lowers the mass of objects the local player grips while lore carrying is available for the rig,
 * then restores them. Harmony postfixes on hand release methods only flag holds as released.
 * FixedUpdate samples both hands every HoldCheckInterval seconds through ObserveHand, which
 * verifies joint ownership, gathers the gripped physics assembly with TryCollectBodies, scales
 * masses in TryPrepareLoad and writes them with Apply. Both hands on one assembly share a single
 * Load, and that Load is restored only when its last hold is released. Unexpected exceptions and
 * lost conditions fall back to RestoreAll, which puts back gravity, mass and any scaled inertia.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion
{
    internal static class KratosLoreLift
    {
        /// <summary>
        /// Target total mass for a whole assembly; because the ratio is capped at 1, an assembly
        /// already lighter keeps its masses.
        /// </summary>
        private const float EasyCarryKg = 0.25f;
        /// <summary>
        /// Per-body floor on the carried mass, unless the body's own mass is below it.
        /// </summary>
        private const float MinCarriedBodyKg = 0.005f;
        /// <summary>
        /// Upper bound on bodies per assembly, applied to puppet muscles, entity bodies and child
        /// rigidbodies alike.
        /// </summary>
        private const int MaxAssemblyBodies = 48;
        /// <summary>
        /// Seconds of unscaled time between sampled checks in FixedUpdate.
        /// </summary>
        private const float HoldCheckInterval = 0.15f;
        /// <summary>
        /// Holds two at most, one per hand; two entries may reference the same Load.
        /// </summary>
        private static readonly List<Hold> holds = new List<Hold>(2);
        private static Harmony hooks;
        private static Action<string> log;
        private static float nextScopeCheck;
        /// <summary>
        /// Last grip seen per hand, so an unchanged grip is not re-evaluated before its RetryAt
        /// time.
        /// </summary>
        private static Attachment? lastLeft, lastRight;

        /// <summary>
        /// Saved state of one body. OriginalInertia is captured only when the mass is reduced, and
        /// AppliedInertia is set only once ScaleRetainedInertia writes a scaled tensor.
        /// </summary>
        private sealed record MassChange(Rigidbody Body, float Original, float Carried,
            bool HadGravity, Vector3? OriginalInertia)
        {
            internal Vector3? AppliedInertia { get; set; }
        }

        /// <summary>
        /// OriginalKg is the summed pre-carry mass; AppliedAt and InertiaChecked make inertia
        /// scaling happen once, on a later tick.
        /// </summary>
        private sealed record Load(List<MassChange> Changes, double OriginalKg, float AppliedAt)
        {
            internal bool InertiaChecked { get; set; }
        }

        /// <summary>
        /// Released is set by the patches and acted on at the next FixedUpdate, unless ObserveHand
        /// sees the same grip again and clears it.
        /// </summary>
        private sealed record Hold(Hand Hand, ConfigurableJoint Joint, Rigidbody Target,
            Avatar Avatar, Load Load, bool Released = false);
        private readonly record struct Attachment(Hand Hand, ConfigurableJoint Joint, Rigidbody Target,
            Avatar Avatar, float RetryAt);

        internal static bool IsInstalled => hooks != null;

        /// <summary>
        /// Either all three patches are installed or none: on failure UnpatchSelf removes those
        /// already applied and hooks stays null, so FixedUpdate does nothing.
        /// </summary>
        internal static void Install(Action<string> logger)
        {
            log = logger; var owner = new Harmony("norletec.kratos.lorelifting");
            try
            {
                Patch(owner, typeof(Hand), "DetachObject", Type.EmptyTypes,
                    nameof(AfterDetachObject), postfix: true);
                Patch(owner, typeof(Hand), "DetachJoint", new[] { typeof(bool), typeof(Grip) },
                    nameof(AfterRelease), postfix: true);
                Patch(owner, typeof(Hand), "OnJointBreak", new[] { typeof(float) },
                    nameof(AfterRelease), postfix: true);
                hooks = owner; logger("Kratos Lore Accurate carry assist installed.");
            }
            catch (Exception error) { owner.UnpatchSelf(); logger("Kratos carry assist unavailable: " + error.GetBaseException().Message); }
        }

        /// <summary>
        /// Bodies are restored before the patches are removed.
        /// </summary>
        internal static void Uninstall()
        {
            RestoreAll();
            hooks?.UnpatchSelf(); hooks = null; log = null;
        }

        private static void Patch(Harmony owner, Type type, string name, Type[] args, string callback,
            bool postfix = false)
        {
            var method = AccessTools.DeclaredMethod(type, name, args);
            // A missing method yields a null ReturnType, which also fails the void comparison and
            // throws.
            if (method?.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, name);
            var patch = new HarmonyMethod(typeof(KratosLoreLift), callback);
            owner.Patch(method, postfix ? null : patch, postfix ? patch : null);
        }

        /// <summary>
        /// DetachObject can run while the hand still holds something, so it counts as a release
        /// only once nothing is attached.
        /// </summary>
        private static void AfterDetachObject(Hand __instance)
        {
            if (holds.Count == 0) return;
            try { if (__instance && !__instance.HasAttachedObject()) AfterRelease(__instance); }
            catch (Exception error) { Recover(error); }
        }

        /// <summary>
        /// Only flags holds; clearing the cached attachment makes ObserveHand re-evaluate this hand
        /// on its next pass.
        /// </summary>
        private static void AfterRelease(Hand __instance)
        {
            try
            {
                if (lastLeft is Attachment left && left.Hand == __instance) lastLeft = null;
                if (lastRight is Attachment right && right.Hand == __instance) lastRight = null;
                for (int index = holds.Count - 1; index >= 0; index--)
                    if (holds[index].Hand == __instance) holds[index] = holds[index] with { Released = true };
            }
            catch (Exception error) { Recover(error); }
        }

        private static void ObserveHand(RigManager rig, PhysicsRig physics, Hand hand, float now,
            ref Attachment? last)
        {
            var joint = hand ? hand.joint : null; var target = joint && joint.connectedBody ? joint.connectedBody : null;
            // No joint or no connected body means no grip, so the cache is cleared for the next
            // attach.
            if (!joint || !target) { last = null; return; }
            var avatar = rig.avatar;
            // The same hand, joint, target and avatar seen before its retry time needs no work.
            if (last is Attachment seen && seen.Hand == hand && seen.Joint == joint &&
                seen.Target == target && seen.Avatar == avatar && now < seen.RetryAt) return;
            // An infinite retry time means a grip that fails below is not tried again until the
            // hand, joint, target or avatar changes.
            last = new Attachment(hand, joint, target, avatar, float.PositiveInfinity);
            // The avatar stored in the hold comes from this call. For a supported avatar whose
            // lore is not yet available, the grip is retried after half a second.
            if (!KratosPunchMod.TryGetLocalLoreForCarry(rig, out avatar))
            { if (KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) last = last.Value with { RetryAt = now + 0.5f }; return; }
            var handBody = hand.physHand;
            // Requires that the hand belongs to this rig and that the joint sits on that hand's
            // physics rigidbody.
            if (hand.manager != rig || !handBody || handBody.hand != hand ||
                handBody.physBody != physics || !handBody.rbHand ||
                joint.gameObject != handBody.rbHand.gameObject) { log?.Invoke("Lore lift skipped: local joint ownership could not be verified."); return; }
            int existing = holds.FindIndex(hold => hold.Hand == hand);
            if (existing >= 0)
            {
                var current = holds[existing];
                // A re-grip of the same target on the same joint keeps its hold.
                if (current.Joint == joint && current.Target == target) { holds[existing] = current with { Released = false }; return; }
                // A different joint or target on this hand restores the old hold before a new one
                // is considered.
                Release(existing);
            }
            // Two held objects are the ordinary hand limit. Do not exceed two independent load changes.
            if (holds.Count >= 2) return;
            // A second hand gripping any body already in a load joins that load instead of scaling
            // it again.
            var partner = holds.Find(hold => hold.Load.Changes.Exists(change => change.Body == target));
            if (partner != null) { holds.Add(new Hold(hand, joint, target, avatar, partner.Load)); return; }
            if (!TryCollectBodies(target, out var bodies))
            { log?.Invoke("Lore lift skipped: connected object is anchored or its physics assembly could not be verified."); return; }
            // A partially applied load has no safe owner, so reject it before the first mass write.
            if (!TryPrepareLoad(bodies, out var load)) return;
            var hold = new Hold(hand, joint, target, avatar, load);
            // Apply rolls back and rethrows on failure, so the hold is added only after every
            // write succeeded; the exception reaches Recover through FixedUpdate.
            Apply(load); holds.Add(hold);
            float carried = load.Changes.Sum(change => change.Carried);
            log?.Invoke($"Lore lift supported {load.OriginalKg:0.##} kg at {carried:0.##} kg held.");
        }

        /// <summary>
        /// Collects the gripped assembly as a puppet's muscles, a Marrow entity's bodies or the
        /// target's active child rigidbodies. It then requires every body to be free and dynamic,
        /// with joints that stay inside the set, except for unconstrained joints on the anchor.
        /// </summary>
        private static bool TryCollectBodies(Rigidbody target, out List<Rigidbody> bodies)
        {
            bodies = new List<Rigidbody>();
            // Anything under a RigManager, such as a player rig, is refused.
            if (target.GetComponentInParent<RigManager>()) return false;
            var broadcaster = target.GetComponent<MuscleCollisionBroadcaster>();
            var puppet = broadcaster ? broadcaster.puppetMaster : null;
            var body = target.GetComponent<MarrowBody>(); var entity = body ? body.Entity : null;
            Rigidbody npcAnchor = null;
            List<(int Owner, int Other)> internalLinks = null;
            if (puppet != null && puppet)
            {
                // An NPC's load is its complete puppet muscle set.
                var brain = puppet.GetComponentInParent<AIBrain>(); var muscles = puppet.muscles;
                // The broadcaster's muscle index must point back to the gripped body.
                int start = broadcaster.muscleIndex;
                if (!brain || brain.puppetMaster != puppet || puppet.hasBeenDespawned ||
                    muscles == null || muscles.Length < 1 || muscles.Length > MaxAssemblyBodies ||
                    start < 0 || start >= muscles.Length ||
                    muscles[start]?.marrowBody?._rigidbody != target) return false;
                // The first muscle is the only body allowed a joint leaving the assembly.
                npcAnchor = muscles[0]?.marrowBody?._rigidbody;
                for (int index = 0; index < muscles.Length; index++)
                {
                    var rigidbody = muscles[index]?.marrowBody?._rigidbody;
                    // A single missing muscle rejects the whole puppet rather than carrying part
                    // of it.
                    if (rigidbody == null || !rigidbody) return false;
                    if (!bodies.Contains(rigidbody)) bodies.Add(rigidbody);
                }
            }
            else if (entity != null && entity)
            {
                if (entity.IsDespawned || entity.IsGhosting || entity.IsHibernating) return false;
                var entityBodies = entity.Bodies;
                if (entityBodies == null || entityBodies.Length < 1 || entityBodies.Length > MaxAssemblyBodies)
                    return false;
                var brain = entity.GetComponent<AIBrain>();
                // Without a live puppet master the anchor stays null, so no body may hold an
                // external joint.
                var anchor = brain && brain.puppetMaster && !brain.puppetMaster.hasBeenDespawned ?
                    entity.AnchorBody : null;
                npcAnchor = anchor?._rigidbody;
                Rigidbody rigidbody = null;
                for (int index = 0; index < entityBodies.Length; index++)
                {
                    var marrow = entityBodies[index];
                    // Each body must belong to this entity and expose a rigidbody, and its Marrow
                    // joints must stay internal.
                    if (!marrow || marrow.Entity != entity || !marrow.TryGetRigidbody(ref rigidbody) || !rigidbody ||
                        !InternalJoints(marrow._inJoints, entity, anchor) ||
                        !InternalJoints(marrow._outJoints, entity, anchor)) return false;
                    if (!bodies.Contains(rigidbody)) bodies.Add(rigidbody);
                }
            }
            else
            {
                // Generic held packs are supported only as a complete static assembly: every member
                // is free in one closed non-ancestor joint graph and none owns a fixed-root joint.
                var children = target.gameObject.GetComponentsInChildren<Rigidbody>(false);
                if (children == null || children.Length < 1 || children.Length > MaxAssemblyBodies) return false;
                foreach (var child in children)
                {
                    if (!child || child.GetComponentInParent<RigManager>()) return false;
                    bodies.Add(child);
                }
                // A held body can both collide with and hang from its assembly, so generic
                // dependents must be traversed in both directions.
                if (bodies.Count > 1) internalLinks = new List<(int Owner, int Other)>();
            }
            if (!bodies.Contains(target)) return false;
            // Every joint on each body must lead to another member; a world or external connection
            // is accepted only on the anchor and only when UnconstrainedRoot holds. In the generic
            // branch the anchor is null, so any external joint rejects the pack.
            for (int owner = 0; owner < bodies.Count; owner++)
            {
                var rigidbody = bodies[owner]; if (!FreeDynamicBody(rigidbody)) return false;
                var joints = rigidbody.gameObject.GetComponents<Joint>();
                for (int index = 0; index < joints.Length; index++)
                {
                    var joint = joints[index]; if (!joint) continue;
                    var otherBody = joint.connectedBody;
                    int other = otherBody ? bodies.IndexOf(otherBody) : -1;
                    if (other >= 0)
                    {
                        internalLinks?.Add((owner, other));
                        continue;
                    }
                    // A joint to a body outside the assembly is allowed only on the anchor, and only when unconstrained.
                    if (rigidbody != npcAnchor || !UnconstrainedRoot(joint.TryCast<ConfigurableJoint>())) return false;
                }
            }
            if (internalLinks == null) return true;
            // Every body must be reachable from the held body through the assembly's own joints.
            var closure = new HashSet<int> { bodies.IndexOf(target) };
            bool grew;
            do
            {
                int beforeCount = closure.Count;
                foreach (var (owner, other) in internalLinks)
                    if (closure.Contains(owner) || closure.Contains(other))
                    { closure.Add(owner); closure.Add(other); }
                // Stops once every body is reached or a pass adds nothing.
                grew = closure.Count < bodies.Count && closure.Count > beforeCount;
            } while (grew);
            return closure.Count == bodies.Count;
        }

        /// <summary>
        /// Accepts joints linking two bodies of the same entity. Otherwise the joint must be owned
        /// by the anchor, have no second body and be unconstrained; more than 96 joints rejects the
        /// body.
        /// </summary>
        private static bool InternalJoints(Il2CppSystem.Collections.Generic.List<MarrowJoint> links,
            MarrowEntity entity, MarrowBody npcAnchor)
        {
            if (links == null) return true;
            if (links.Count > 96) return false;
            for (int index = 0; index < links.Count; index++)
            {
                var joint = links[index]; if (!joint) continue;
                var owner = joint.BodyA; var other = joint.BodyB;
                // A bounded internal link stays with the assembly. A connection to an anchor or to any
                // external body is valid only at this assembly's own controller root.
                if (owner && other && owner.Entity == entity && other.Entity == entity) continue;
                if (!(owner && owner == npcAnchor && !other) || !UnconstrainedRoot(joint._configurableJoint)) return false;
            }
            return true;
        }

        /// <summary>
        /// True only for a joint on no connected body with all six axes free, no projection and no
        /// active drive, so it cannot pull on the body.
        /// </summary>
        private static bool UnconstrainedRoot(ConfigurableJoint joint)
        {
            // A fixed drive is still a resistance to force, not merely a target retained by inactivity.
            return joint != null && joint && !joint.connectedBody && !joint.connectedArticulationBody &&
                joint.projectionMode == JointProjectionMode.None &&
                joint.xMotion == ConfigurableJointMotion.Free && joint.yMotion == ConfigurableJointMotion.Free &&
                joint.zMotion == ConfigurableJointMotion.Free && joint.angularXMotion == ConfigurableJointMotion.Free &&
                joint.angularYMotion == ConfigurableJointMotion.Free && joint.angularZMotion == ConfigurableJointMotion.Free &&
                NoDrive(joint.xDrive) && NoDrive(joint.yDrive) && NoDrive(joint.zDrive) &&
                NoDrive(joint.angularXDrive) && NoDrive(joint.angularYZDrive) && NoDrive(joint.slerpDrive);
        }

        /// <summary>
        /// A drive is inactive when it has no force limit or neither spring nor damper.
        /// </summary>
        private static bool NoDrive(JointDrive drive) =>
            drive.maximumForce == 0f || (drive.positionSpring == 0f && drive.positionDamper == 0f);

        /// <summary>
        /// Position freezes disqualify a body, while rotation freezes are allowed.
        /// </summary>
        private static bool FreeDynamicBody(Rigidbody body) =>
            body && body.gameObject.activeInHierarchy && !body.isKinematic &&
            (body.constraints & (RigidbodyConstraints.FreezePositionX |
                RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ)) == 0;

        private static bool TryPrepareLoad(List<Rigidbody> bodies, out Load load)
        {
            load = null; double total = 0;
            float[] originals = new float[bodies.Count];
            for (int index = 0; index < bodies.Count; index++)
            {
                var body = bodies[index];
                // A body may belong to only one load, so one already carried is refused.
                if (holds.Exists(hold => hold.Load.Changes.Exists(change => change.Body == body))) return false;
                float original = body.mass;
                if (!float.IsFinite(original) || original <= 0f) return false;
                originals[index] = original; total += original;
            }
            // Example: bodies of 1.5 kg and 0.5 kg total 2 kg, giving a ratio of 0.125.
            double ratio = Math.Min(1.0, EasyCarryKg / total);
            bool needsWork = false;
            var changes = new List<MassChange>(bodies.Count);
            for (int index = 0; index < bodies.Count; index++)
            {
                // Continuing the example, 1.5 kg becomes 0.1875 kg and 0.5 kg becomes 0.0625 kg. A
                // 0.01 kg body in a 100 kg load would scale to 0.000025 kg but is held at 0.005
                // kg.
                float carried = (float)Math.Max(Math.Min(MinCarriedBodyKg, originals[index]),
                    originals[index] * ratio);
                bool gravity = bodies[index].useGravity;
                // Both sides are evaluated; a load is worth applying when any body gets lighter or
                // any body has gravity to suspend.
                needsWork |= carried < originals[index] | gravity;
                // Inertia is saved only for bodies whose mass drops, since only those are scaled
                // later.
                Vector3? inertia = carried < originals[index] ? bodies[index].inertiaTensor : null;
                changes.Add(new MassChange(bodies[index], originals[index], carried, gravity, inertia));
            }
            // A supported grip has no external force, but collider solving can still impart energy.
            // It is safe to scale retained inertia only after a sampled, observed held interval.
            load = new Load(changes, total, Time.unscaledTime);
            return needsWork;
        }

        /// <summary>
        /// Writes each body's mass and suspends its gravity, reading every value back. The counter
        /// rises before each write, so rollback also covers the body that failed, and rollback mode
        /// forces the original mass back.
        /// </summary>
        private static void Apply(Load load)
        {
            int applied = 0;
            try
            {
                foreach (var change in load.Changes)
                {
                    ++applied; change.Body.mass = change.Carried;
                    if (change.Body.mass != change.Carried) throw new InvalidOperationException("The held body did not accept its carry mass.");
                    if (change.HadGravity)
                    {
                        change.Body.useGravity = false;
                        if (change.Body.useGravity) throw new InvalidOperationException("The held body did not accept gravity suspension.");
                    }
                }
            }
            catch { for (int index = applied - 1; index >= 0; index--) Restore(load.Changes[index], true); throw; }
        }

        /// <summary>
        /// Runs once per load, and only on a check tick later than AppliedAt. Bodies whose tensor
        /// changed since preparation, or has a non-positive or non-finite axis, are left alone.
        /// Example: a tensor of (0.2, 0.1, 0.3) at a ratio of 0.125 becomes (0.025, 0.0125,
        /// 0.0375).
        /// </summary>
        private static void ScaleRetainedInertia(Load load, float now)
        {
            if (load.InertiaChecked || now <= load.AppliedAt) return;
            load.InertiaChecked = true;
            foreach (var change in load.Changes)
            {
                if (change.OriginalInertia is not Vector3 original ||
                    !PositiveFinite(original.x) || !PositiveFinite(original.y) ||
                    !PositiveFinite(original.z) || !change.Body.inertiaTensor.Equals(original)) continue;
                double scale = (double)change.Carried / change.Original;
                var applied = new Vector3(ScaleAxis(original.x, scale), ScaleAxis(original.y, scale), ScaleAxis(original.z, scale));
                if (applied.Equals(original)) continue;
                change.AppliedInertia = applied; change.Body.inertiaTensor = applied;
                if (!change.Body.inertiaTensor.Equals(applied)) throw new InvalidOperationException("The held body did not accept its carry inertia.");
            }
        }

        private static bool PositiveFinite(float value) => value > 0f && float.IsFinite(value);
        /// <summary>
        /// Floors a scaled axis at 1e-6, or at the original if that is smaller.
        /// </summary>
        private static float ScaleAxis(float original, double scale) =>
            (float)Math.Max(Math.Min(1e-6f, original), original * scale);

        /// <summary>
        /// Every tick validates existing grips. Hand observation runs only on sampled ticks or when
        /// a release is pending, and load integrity and inertia run only on sampled ticks.
        /// </summary>
        internal static void FixedUpdate()
        {
            if (hooks == null) return;
            float now = Time.unscaledTime;
            // Grip state is low risk. Keep contested scene-object physics work sampled.
            bool check = now >= nextScopeCheck;
            // With no holds, nothing happens until the next sampled check.
            if (holds.Count == 0 && !check) return;
            if (check) nextScopeCheck = now + HoldCheckInterval;
            try
            {
                var rig = BoneLib.Player.RigManager;
                if (!rig || rig._avatarDirty) { RestoreAll(); return; }
                // Death, an avatar change or, on a check tick, lost lore restores everything.
                if (holds.Count > 0 && (!rig.health || !rig.health.alive || rig.health.deathIsImminent ||
                        rig.avatar != holds[0].Avatar ||
                        (check && !KratosPunchMod.TryGetLocalLoreForCarry(rig, out _)))) { RestoreAll(); return; }
                if ((check || holds.Exists(hold => hold.Released)) && rig.physicsRig is PhysicsRig physics && physics)
                {
                    ObserveHand(rig, physics, physics.leftHand, now, ref lastLeft);
                    ObserveHand(rig, physics, physics.rightHand, now, ref lastRight);
                }
                // Holds sharing one load are checked once per pass; the result in broken carries
                // over to the other hold of that load.
                Load inertiaLoad = null;
                bool broken = false;
                // Walking backwards keeps indices valid while Release removes entries.
                for (int index = holds.Count - 1; index >= 0; index--)
                {
                    var hold = holds[index];
                    // A released flag, a replaced joint, a changed target or a body that is no
                    // longer free ends this hold.
                    if (hold.Released || !hold.Hand || !hold.Joint || hold.Hand.joint != hold.Joint ||
                        hold.Joint.connectedBody != hold.Target || !FreeDynamicBody(hold.Target)) { Release(index); continue; }
                    if (!check) continue;
                    if (!ReferenceEquals(inertiaLoad, hold.Load))
                    {
                        inertiaLoad = hold.Load;
                        broken = hold.Load.Changes.Exists(change => !FreeDynamicBody(change.Body) || change.Body.mass != change.Carried ||
                            change.Body.useGravity);
                        if (!broken) ScaleRetainedInertia(hold.Load, now);
                    }
                    // A destroyed joint, changed mass, or re-enabled gravity cancels the whole again-held load.
                    if (broken) Release(index);
                }
            }
            catch (Exception error) { Recover(error); }
        }

        /// <summary>
        /// Restores masses only when no other hold still shares the load, and logs only if every
        /// restore succeeded.
        /// </summary>
        private static void Release(int index)
        {
            var load = holds[index].Load; holds.RemoveAt(index);
            if (holds.Exists(hold => ReferenceEquals(hold.Load, load))) return;
            bool restored = true;
            foreach (var change in load.Changes) restored &= Restore(change, false);
            if (restored) log?.Invoke($"Lore lift released {load.OriginalKg:0.##} kg.");
        }

        /// <summary>
        /// Gravity is turned back on only for bodies that had it and are still without it.
        /// </summary>
        private static bool RestoreGravity(MassChange change)
        {
            try
            {
                var body = change.Body;
                if (change.HadGravity && body && !body.useGravity)
                {
                    body.useGravity = true;
                    if (!body.useGravity) throw new InvalidOperationException("The held body did not restore gravity.");
                }
                return true;
            }
            catch (Exception error) { log?.Invoke("Kratos carry gravity restore failed: " + error.GetBaseException().Message); return false; }
        }

        /// <summary>
        /// Gravity, mass and inertia are restored in separate tries, so one failure does not block
        /// the others. Outside rollback, mass is reset only while it still equals the carried
        /// value, so a mass changed elsewhere is kept; inertia is reset only while it equals the
        /// applied tensor.
        /// </summary>
        private static bool Restore(MassChange change, bool rollback)
        {
            bool ok = RestoreGravity(change);
            try
            {
                if (change.Body && (rollback || change.Body.mass == change.Carried))
                {
                    change.Body.mass = change.Original;
                    if (change.Body.mass != change.Original) throw new InvalidOperationException("The held body did not restore its original mass.");
                }
            }
            catch (Exception error) { log?.Invoke("Kratos carry mass restore failed: " + error.GetBaseException().Message); ok = false; }
            try
            {
                if (change.Body && change.AppliedInertia is Vector3 applied && change.OriginalInertia is Vector3 original &&
                    change.Body.inertiaTensor.Equals(applied))
                {
                    change.Body.inertiaTensor = original;
                    if (!change.Body.inertiaTensor.Equals(original)) throw new InvalidOperationException("The held body did not restore its original inertia.");
                }
            }
            catch (Exception error) { log?.Invoke("Kratos carry inertia restore failed: " + error.GetBaseException().Message); ok = false; }
            return ok;
        }

        /// <summary>
        /// Clearing both caches makes each hand's current grip be evaluated again.
        /// </summary>
        private static void RestoreAll()
        {
            lastLeft = null; lastRight = null;
            for (int index = holds.Count - 1; index >= 0; index--) Release(index);
        }

        /// <summary>
        /// Any unexpected exception restores all loads before logging its cause.
        /// </summary>
        private static void Recover(Exception error)
        {
            RestoreAll(); log?.Invoke("Kratos carry assist released after an unexpected hold change: " + error.GetBaseException().Message);
        }
    }
}
