/*
 * Temporarily lowers an oversized lower-body strength value on marked avatars while the physics
 * rig equips or steps through calibration. It then scales the knee-pelvis servo's vertical drive
 * and the feet joint's torque to the rig's measured rigidbody mass. Install attaches Harmony
 * prefixes, postfixes and finalizers to four stock methods, and each prefix hands a
 * LowerStrengthScope to the matching postfix or finalizer, which puts the original strength back.
 * Native calibration captures a SupportBinding and equip captures a FootBinding; both live in
 * static fields and are reapplied when torso mass changes. Every later write first checks that the
 * live drive still equals the last value this code wrote, and Uninstall restores native drives
 * before unpatching.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;
using Il2CppSystem.Collections.Generic;
using System;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Player = BoneLib.Player;

namespace KratosPunchCompanion
{
    internal static class KratosLegSupport
    {
        /// <summary>
        /// Child transform names looked up under an avatar: ReleaseMarker admits the avatar to
        /// every adjustment, while NativeLocomotionMarker excludes it from support and foot
        /// scaling.
        /// </summary>
        private const string ReleaseMarker = "KratosNativeRelease";
        private const string NativeLocomotionMarker = "NativeMassLocomotionSupport";
        /// <summary>
        /// Strength values above OrdinaryStrengthCeiling are lowered during calibration;
        /// CalibrationStrength is the default lowered value and also the fallback whenever a mass
        /// reading is rejected.
        /// </summary>
        private const float OrdinaryStrengthCeiling = 64f, CalibrationStrength = 1f;
        /// <summary>
        /// ReferenceRigMass turns rig mass into a strength or torque multiplier, and it is also the
        /// ratio TryScaleYSupport expects between native vertical force and avatar mass.
        /// </summary>
        private const float StairCalibrationCeiling = 64f, ReferenceRigMass = 100f;
        /// <summary>
        /// Upper bound for one body, a summed rig mass and an avatar mass; readings above it are
        /// rejected rather than clamped.
        /// </summary>
        private const float MaxSupportedMass = 10010f;
        private const float MaxSupportCoefficient = 1e9f, MaxSupportForce = 1.001e6f;
        private const float MaxFootTorque = 35000f;
        /// <summary>
        /// Paths under the cleanup island transform where the older foot-drive objects live;
        /// AcquireLegacy, ExactLegacyFootWrite and LegacyMatches resolve everything relative to
        /// these.
        /// </summary>
        private const string LegacyFootRoot = "NativeLoreStockMass/NativeLoreFootDrive";
        private const string LegacyFootLifetime =
            "NativeLoreStockMass/StockMassApplied/FootDriveOnlyWhilePhysicalMassVerified";

        /// <summary>
        /// Non-null only after every patch succeeded; most hooks return early while it is null, so
        /// clearing it stops them even before unpatching completes.
        /// </summary>
        private static Harmony hooks;
        private static Action<string> log;
        /// <summary>
        /// Set by the first reported error, so only one failure message is logged per install.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Bindings for the local player's rig, replaced on recalibration or equip and cleared by
        /// Uninstall or ReleaseFoot; at most one of each is held.
        /// </summary>
        private static SupportBinding support;
        private static FootBinding foot;
        /// <summary>
        /// Instance ID of the last avatar traced on equip, with 0 meaning none;
        /// equipReadbackPending asks the next AfterEquip to log a single readback.
        /// </summary>
        private static int loggedEquip;
        private static bool equipReadbackPending;

        internal static void Install(Action<string> logger)
        {
            // Runs only on Android, and a second call while already patched returns immediately.
            if (hooks != null || Application.platform != RuntimePlatform.Android) return;
            log = logger;
            var owner = new Harmony("norletec.kratos.legsupport");
            try
            {
                var equip = AccessTools.DeclaredMethod(
                    typeof(PhysicsRig), nameof(PhysicsRig.SetAvatar), new[] { typeof(Avatar) });
                var step = AccessTools.DeclaredMethod(
                    typeof(PhysicsRig), nameof(PhysicsRig.SwitchStepState), new[] { typeof(PhysicsRig.StepState) });
                var native = AccessTools.DeclaredMethod(
                    typeof(PhysicsRig), nameof(PhysicsRig.CalibrateJoints), new[] { typeof(Avatar) });
                var torsoMass = AccessTools.DeclaredMethod(
                    typeof(PhysTorso), nameof(PhysTorso.SetTorsoMass), new[] { typeof(float) });
                // A failed lookup yields a null ReturnType, so a missing method fails this check
                // just like a changed signature, and the catch unpatches anything applied before
                // the throw.
                if (equip?.ReturnType != typeof(void) || step?.ReturnType != typeof(void) ||
                    native?.ReturnType != typeof(void) || torsoMass?.ReturnType != typeof(void))
                    throw new MissingMethodException("Expected the stock physics avatar and step-state methods.");
                // Equip and step each get a prefix, postfix and finalizer, so the lowered strength
                // is put back whether the stock method returns or throws.
                Patch(owner, equip, nameof(BeforeEquip), nameof(AfterEquip));
                Patch(owner, step, nameof(BeforeStep));
                // CalibrateJoints and SetTorsoMass only need postfixes, because they read what the
                // stock code has just written to the servo drive or torso mass.
                owner.Patch(native,
                            postfix: new HarmonyMethod(typeof(KratosLegSupport),
                                                       nameof(AfterNativeCalibration)));
                owner.Patch(torsoMass,
                            postfix: new HarmonyMethod(typeof(KratosLegSupport),
                                                       nameof(AfterTorsoMass)));
                hooks = owner; logger("Kratos experimental leg calibration, measured vertical support and foot torque installed.");
            }
            catch (Exception error) { hooks = null; owner.UnpatchSelf(); Report(error); }
        }

        internal static void Uninstall()
        {
            // The foot binding is released first, so its drive and legacy lifecycle are restored
            // while the patches are still in place.
            ReleaseFoot();
            try
            {
                var saved = support;
                // The native vertical drive is written back only if the servo still holds the
                // value this code last wrote; a drive changed by other code is left alone.
                if (saved != null && OwnsSupport(saved) && SameDrive(saved.Servo.yDriveBase, saved.LastWritten))
                    SetSupportDrive(saved.Servo, saved.Native);
            }
            catch (Exception error) { Report(error); }
            support = null;
            // Hooks is cleared before UnpatchSelf, so any hook that fires during unpatching sees
            // it null and does nothing.
            var owner = hooks; hooks = null; owner?.UnpatchSelf(); log = null;
            warned = false; loggedEquip = 0; equipReadbackPending = false;
        }

        /// <summary>
        /// A Priority.Last prefix and a Priority.First postfix wrap the stock call as tightly as
        /// possible, so other patches' prefixes and postfixes see the original strength rather than
        /// the lowered one.
        /// </summary>
        private static void Patch(
            Harmony owner, System.Reflection.MethodInfo target, string before,
            string after = nameof(AfterCalibration))
        {
            owner.Patch(target,
                        prefix: new HarmonyMethod(typeof(KratosLegSupport), before) { priority = Priority.Last },
                        postfix: new HarmonyMethod(typeof(KratosLegSupport), after) { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(KratosLegSupport), nameof(FinalizeCalibration)));
        }

        /// <summary>
        /// __state carries the scope from this prefix to AfterEquip and FinalizeCalibration; it
        /// stays null when no lowering happens.
        /// </summary>
        private static void BeforeEquip(PhysicsRig __instance, Avatar __0, out LowerStrengthScope __state)
        {
            __state = null;
            try
            {
                TraceEquipAttempt(__instance, __0);
                var manager = Player.RigManager;
                // Equipping onto the player's own rig drops the foot binding first, restoring the
                // old avatar's foot drive before the new one is calibrated.
                if (manager && __instance && __instance.manager == manager &&
                    manager.physicsRig == __instance) ReleaseFoot();
                Begin(__instance, __0, true, null, ref __state);
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Uses the rig's current avatar, since a step-state change brings no new one, and passes
        /// the target state so Begin can choose a mass-based strength.
        /// </summary>
        private static void BeforeStep(PhysicsRig __instance, PhysicsRig.StepState __0, out LowerStrengthScope __state)
        {
            __state = null;
            try { if (hooks != null && __instance) Begin(__instance, __instance.avatar, false, __0, ref __state); }
            catch (Exception error) { Report(error); }
        }

        private static void Begin(
            PhysicsRig physics, Avatar avatar, bool incoming, PhysicsRig.StepState? step,
            ref LowerStrengthScope scope)
        {
            // Lowering happens only for a finite strength above 64 on an avatar carrying
            // ReleaseMarker, under an active manager that owns this rig. In every other case scope
            // stays null and the stock call runs unchanged.
            if (hooks == null || !physics || !avatar) return;
            float original = avatar._strengthLower;
            if (!float.IsFinite(original) || original <= OrdinaryStrengthCeiling) return;
            var manager = physics.manager;
            if (!manager || manager.physicsRig != physics || !manager.gameObject.activeInHierarchy ||
                !avatar.transform.IsChildOf(manager.transform) ||
                !avatar.transform.Find(ReleaseMarker)) return;
            bool current = manager.avatar == avatar;
            // On equip the avatar must already be current or queued on deck; on a step it must be
            // current on both manager and rig and active in the hierarchy.
            if (incoming
                 ? !current && manager._avatarOnDeck != avatar
                 : !(current && physics.avatar == avatar) || !avatar.gameObject.activeInHierarchy)
                return;
            float lower = CalibrationStrength;
            // Only the player's rig entering the partial calibration states gets a mass-based
            // strength; every other case uses CalibrationStrength.
            bool playerRigStep = manager == Player.RigManager &&
                (step == PhysicsRig.StepState.Calibrated_WaitingToCalibratePartial ||
                 step == PhysicsRig.StepState.Partial);
            if (playerRigStep)
            {
                // A failed mass read keeps lower at CalibrationStrength, and the strength is still
                // lowered.
                try { lower = StairStrength(physics); }
                catch (Exception error) { Report(error); }
            }
            // The scope records both values so Restore can tell whether anything else changed the
            // strength during the stock call.
            scope = new LowerStrengthScope(avatar, original, lower);
            avatar._strengthLower = lower;
        }

        /// <summary>
        /// Sums the non-kinematic rigidbody masses and divides by ReferenceRigMass, clamped to
        /// 1–64: a total of 350 gives 3.5, 50 gives 1 and 8000 gives 64. A missing or foreign body,
        /// a non-positive mass, more than 24 bodies or a total above MaxSupportedMass all fall back
        /// to CalibrationStrength.
        /// </summary>
        private static float StairStrength(PhysicsRig physics)
        {
            HashSet<Rigidbody> bodies = physics.selfRbs;
            if (bodies == null || bodies.Count < 1 || bodies.Count > 24) return CalibrationStrength;
            float total = 0f;
            Transform root = physics.transform;
            var iterator = bodies.GetEnumerator();
            while (iterator.MoveNext())
            {
                Rigidbody body = iterator.Current;
                if (!body || !body.transform.IsChildOf(root)) return CalibrationStrength;
                if (body.isKinematic) continue;
                float mass = body.mass;
                if (!float.IsFinite(mass) || mass <= 0f) return CalibrationStrength;
                total += mass;
            }
            return total <= 0f || total > MaxSupportedMass
                ? CalibrationStrength
                : Math.Clamp(total / ReferenceRigMass, CalibrationStrength, StairCalibrationCeiling);
        }

        /// <summary>
        /// Postfix for the step patch; the finalizer calls Restore again afterwards, which the
        /// Restored flag turns into a no-op.
        /// </summary>
        private static void AfterCalibration(LowerStrengthScope __state) => Restore(__state);

        private static void AfterEquip(PhysicsRig __instance, LowerStrengthScope __state)
        {
            // The strength calibration actually used is read before Restore. Without a scope it
            // falls back to the live value, which is the one calibration saw whenever no lowering
            // happened.
            float appliedStrength = __state != null ? __state.Applied :
                __instance && __instance.avatar ? __instance.avatar._strengthLower : float.NaN;
            Restore(__state);
            try
            {
                // Foot capture must follow the stock call, because CaptureFoot checks the values
                // calibration derived from that strength.
                CaptureFoot(__instance, appliedStrength);
                ApplyMeasuredSupport(__instance);
                // The readback is logged at most once per traced avatar.
                if (!equipReadbackPending) return;
                equipReadbackPending = false;
                if (!__instance || !__instance.rbFeet || !__instance._feetKneeJoint) return;
                string massText = TryReadRigMass(__instance, out float mass) ? mass.ToString("G6") : "unavailable";
                var owned = support;
                string yBase = owned != null && owned.Physics == __instance ?
                    owned.Servo.yDriveBase.maximumForce.ToString("G6") : "uncaptured";
                Emit($"Kratos legs equip readback feet inertia={__instance.rbFeet.inertiaTensor}, " +
                     $"foot torque={__instance._feetKneeJoint.slerpDrive.maximumForce:G6}, " +
                     $"calibration lower={appliedStrength:G6}, foot captured={foot != null && foot.Physics == __instance}, " +
                     $"native locomotion={NativeAvatarOwnsLocomotion(__instance.avatar)}, " +
                     $"mass={massText}, Y base={yBase}.");
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Captures the servo's freshly calibrated vertical drive with avatar.massTotal as the
        /// baseline for later scaling, then applies the current measured mass at once.
        /// </summary>
        private static void AfterNativeCalibration(PhysicsRig __instance, Avatar __0)
        {
            try
            {
                if (!TryLocalSupport(__instance, __0, out RigManager rig, out Servo servo, out ConfigurableJoint joint))
                    return;
                // Avatars carrying NativeLocomotionMarker clear any existing binding, so their
                // drive is never scaled here.
                if (NativeAvatarOwnsLocomotion(__0)) { support = null; return; }
                var native = servo.yDriveBase;
                float raw = __0.massTotal;
                // Scaling raw mass to itself only validates the native drive: its force must be
                // near massTotal × ReferenceRigMass, for example 8000 ± 0.8 for a mass of 80.
                if (!TryScaleYSupport(native, raw, raw, out _)) return;
                support = new SupportBinding(rig, __instance, __0, servo, joint, raw, native);
                ApplyMeasuredSupport(__instance);
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Torso mass changes alter the rig's summed mass, so the player's support and foot torque
        /// are recomputed; torsos of other rigs are ignored.
        /// </summary>
        private static void AfterTorsoMass(PhysTorso __instance)
        {
            try
            {
                var manager = Player.RigManager;
                PhysicsRig rig = manager ? manager.physicsRig : null;
                if (rig != null && rig && rig.torso == __instance) ApplyMeasuredSupport(rig);
            }
            catch (Exception error) { Report(error); }
        }

        /// <summary>
        /// Succeeds only for the local player's active rig whose manager, physics rig and avatar
        /// all point at each other, with the avatar carrying ReleaseMarker. It then returns the
        /// knee-pelvis servo and joint, which must be linked and parented under the physics rig.
        /// </summary>
        private static bool TryLocalSupport(
            PhysicsRig physics, Avatar avatar, out RigManager rig,
            out Servo servo, out ConfigurableJoint joint)
        {
            rig = Player.RigManager; servo = null; joint = null;
            if (hooks == null || !rig || !physics ||
                rig.physicsRig != physics ||
                physics.manager != rig ||
                !avatar || rig.avatar != avatar || physics.avatar != avatar ||
                !rig.gameObject.activeInHierarchy || !avatar.gameObject.activeInHierarchy ||
                !avatar.transform.IsChildOf(rig.transform) ||
                !avatar.transform.Find(ReleaseMarker)) return false;
            servo = physics._kneePelServo; joint = physics.kneePelvisJoint;
            return servo && joint && servo.joint == joint &&
                   servo.transform.IsChildOf(physics.transform) &&
                   joint.transform.IsChildOf(physics.transform);
        }

        /// <summary>
        /// Rechecks a stored binding against live state, so a binding whose rig, servo or joint has
        /// been replaced is no longer written through.
        /// </summary>
        private static bool OwnsSupport(SupportBinding saved)
        {
            return TryLocalSupport(saved.Physics, saved.Avatar, out RigManager rig,
                   out Servo servo, out ConfigurableJoint joint) &&
                   rig == saved.Rig && servo == saved.Servo && joint == saved.Joint;
        }

        private static void ApplyMeasuredSupport(PhysicsRig physics)
        {
            // Runs when either binding belongs to this rig and its mass reads cleanly; each apply
            // step then rechecks its own binding.
            if (support?.Physics != physics && foot?.Physics != physics ||
                !TryReadRigMass(physics, out float mass)) return;
            ApplyMeasuredYSupport(physics, mass);
            ApplyMeasuredFootTorque(physics, mass);
        }

        private static void ApplyMeasuredYSupport(PhysicsRig physics, float mass)
        {
            var saved = support;
            // Skips when the servo no longer holds LastWritten, when scaling fails, or when the
            // new drive equals the one already written.
            if (saved == null || saved.Physics != physics || !OwnsSupport(saved) ||
                !SameDrive(saved.Servo.yDriveBase, saved.LastWritten) ||
                !TryScaleYSupport(saved.Native, saved.RawMass, mass, out JointDrive next) ||
                SameDrive(saved.LastWritten, next)) return;
            JointDrive previous = saved.LastWritten;
            try
            {
                // Writes, reads back, and only then records LastWritten; on a mismatch or error
                // the previous drive is restored if still owned, and the exception reaches the
                // caller's Report.
                SetSupportDrive(saved.Servo, next);
                if (!SameDrive(saved.Servo.yDriveBase, next))
                    throw new InvalidOperationException("The vertical support readback did not match.");
                saved.LastWritten = next;
                Emit($"Kratos vertical support mass={mass:G6}, raw mass={saved.RawMass:G6}, " +
                     $"spring={next.positionSpring:G6}, damper={next.positionDamper:G6}, " +
                     $"force={next.maximumForce:G6}.");
            }
            catch
            {
                if (OwnsSupport(saved)) SetSupportDrive(saved.Servo, previous);
                throw;
            }
        }

        /// <summary>
        /// Scales spring, damper and force by actualMass / rawMass: with raw mass 80, force 8000
        /// and measured mass 120, the factor is 1.5 and force becomes 12000. All inputs must be
        /// finite, positive and within limits, and native force must lie within max(0.05, 1%) of
        /// rawMass × 100.
        /// </summary>
        internal static bool TryScaleYSupport(
            JointDrive native, float rawMass, float actualMass, out JointDrive scaled)
        {
            scaled = default;
            if (!FinitePositive(rawMass, MaxSupportedMass) ||
                !FinitePositive(actualMass, MaxSupportedMass) ||
                !FinitePositive(native.positionSpring, MaxSupportCoefficient) ||
                !FinitePositive(native.positionDamper, MaxSupportCoefficient) ||
                !FinitePositive(native.maximumForce, MaxSupportForce) ||
                Math.Abs(native.maximumForce - rawMass * ReferenceRigMass) >
                    Math.Max(0.05f, rawMass * 0.01f)) return false;
            // Differences within max(0.05, 0.005%) of raw mass return the native drive unchanged,
            // so float noise in the summed mass does not cause rewrites.
            if (Math.Abs(actualMass - rawMass) <= Math.Max(0.05f, rawMass * 0.00005f))
            {
                scaled = native; return true;
            }
            // Computed in double, then each scaled value is checked again so a large factor cannot
            // push it past its limit.
            double factor = (double)actualMass / rawMass;
            scaled = new JointDrive
            {
                positionSpring = (float)(native.positionSpring * factor),
                positionDamper = (float)(native.positionDamper * factor),
                maximumForce = (float)(native.maximumForce * factor)
            };
            return FinitePositive(scaled.positionSpring, MaxSupportCoefficient) &&
                   FinitePositive(scaled.positionDamper, MaxSupportCoefficient) &&
                   FinitePositive(scaled.maximumForce, MaxSupportForce);
        }

        private static bool FinitePositive(float value, float maximum) =>
            float.IsFinite(value) && value > 0f && value <= maximum;

        /// <summary>
        /// Compares all three values exactly; any difference, however small, counts as a write by
        /// other code.
        /// </summary>
        private static bool SameDrive(JointDrive a, JointDrive b) =>
            a.positionSpring == b.positionSpring && a.positionDamper == b.positionDamper &&
            a.maximumForce == b.maximumForce;

        /// <summary>
        /// Binds the feet joint only when calibration ran with a strength in (0, 64] and the
        /// results match it. Each feet inertia axis must equal 0.35 × strength and the slerp force
        /// must equal that inertia × 1000, so strength 1 gives inertia 0.35 and torque 350. The
        /// captured drive becomes Native.
        /// </summary>
        private static void CaptureFoot(PhysicsRig physics, float calibratedLower)
        {
            if (!physics || !float.IsFinite(calibratedLower) || calibratedLower <= 0f ||
                calibratedLower > OrdinaryStrengthCeiling ||
                NativeAvatarOwnsLocomotion(physics.avatar)) return;
            if (!TryLocalSupport(physics, physics.avatar, out RigManager manager,
                                 out _, out _) || !ExactFoot(physics, out var joint))
                return;
            JointDrive drive = joint.slerpDrive;
            var feetInertia = physics.rbFeet.inertiaTensor;
            float expectedInertia = 0.35f * calibratedLower;
            float expectedTorque = expectedInertia * 1000f;
            if (!ValidFootDrive(drive) || !Near(feetInertia.x, expectedInertia) ||
                !Near(feetInertia.y, expectedInertia) || !Near(feetInertia.z, expectedInertia) ||
                !Near(drive.maximumForce, expectedTorque)) return;
            foot = new FootBinding(manager, physics, physics.avatar, joint, drive);
        }

        private static bool NativeAvatarOwnsLocomotion(Avatar avatar) =>
            avatar && avatar.transform.Find(NativeLocomotionMarker);

        /// <summary>
        /// The tolerance is the larger of 0.0001 and a relative 0.001%, so an expected 350 allows
        /// ±0.0035.
        /// </summary>
        private static bool Near(float value, float expected) =>
            float.IsFinite(value) && Math.Abs(value - expected) <=
            Math.Max(0.0001f, Math.Abs(expected) * 0.00001f);

        /// <summary>
        /// The feet knee joint must sit on the feet body, connect to the knee body, use slerp drive
        /// and belong to this rig.
        /// </summary>
        private static bool ExactFoot(PhysicsRig physics, out ConfigurableJoint joint)
        {
            joint = physics._feetKneeJoint;
            return joint && physics.rbFeet && physics.rbKnee &&
                   joint.gameObject == physics.rbFeet.gameObject &&
                   joint.connectedBody == physics.rbKnee && joint.rotationDriveMode == RotationDriveMode.Slerp &&
                   joint.transform.IsChildOf(physics.transform) &&
                   physics.rbKnee.transform.IsChildOf(physics.transform);
        }

        private static bool OwnsFoot(FootBinding saved) =>
            TryLocalSupport(saved.Physics, saved.Avatar, out RigManager rig,
                            out _, out _) &&
            rig == saved.Rig && ExactFoot(saved.Physics, out var joint) &&
            joint == saved.Joint;

        /// <summary>
        /// Spring and damper may be zero, but force must be positive and at most MaxFootTorque.
        /// </summary>
        private static bool ValidFootDrive(JointDrive drive) =>
            float.IsFinite(drive.positionSpring) && drive.positionSpring >= 0f &&
            float.IsFinite(drive.positionDamper) && drive.positionDamper >= 0f &&
            FinitePositive(drive.maximumForce, MaxFootTorque);

        /// <summary>
        /// Only maximumForce changes, multiplied by mass / ReferenceRigMass with a floor of 1 and
        /// capped at 35000: native 350 at mass 250 gives 875, while at mass 80 it stays 350.
        /// </summary>
        internal static bool TryScaleFootTorque(JointDrive native, float actualMass, out JointDrive scaled)
        {
            scaled = native;
            if (!ValidFootDrive(native) || !FinitePositive(actualMass, MaxSupportedMass)) return false;
            scaled.maximumForce = (float)Math.Min(
                native.maximumForce * Math.Max(1.0, actualMass / ReferenceRigMass), MaxFootTorque);
            return ValidFootDrive(scaled);
        }

        /// <summary>
        /// Raises foot torque only while the cleanup island reports a selected level from 2 to 5
        /// and a ready, valid, idle session, and only for mass above ReferenceRigMass. Otherwise
        /// the owned drive is restored and the legacy lifecycle is handed back.
        /// </summary>
        private static void ApplyMeasuredFootTorque(PhysicsRig physics, float mass)
        {
            var saved = foot;
            if (saved == null || saved.Physics != physics || !OwnsFoot(saved)) return;
            Transform island = KratosPunchMod.FindOwnedCleanupIsland(saved.Rig, saved.Avatar, physics);
            bool gameplayPermitted = island &&
                                     KratosPunchMod.Record(island, "SelectedLevel") is "2" or "3" or "4" or "5" &&
                                     KratosPunchMod.Flag(island, "OwnerValid", true) &&
                                     KratosPunchMod.Flag(island, "Ready", true) &&
                                     KratosPunchMod.Flag(island, "SessionActive", true) &&
                                     KratosPunchMod.Flag(island, "SessionValid", true) &&
                                     KratosPunchMod.Flag(island, "Busy", false) &&
                                     KratosPunchMod.Flag(island, "DeathPending", false) &&
                                     KratosPunchMod.Flag(island, "InternalHeightTransition", false);
            if (!gameplayPermitted || mass <= ReferenceRigMass)
            {
                RestoreFootDrive(saved); ReleaseLegacy(saved); return;
            }
            if (!TryScaleFootTorque(saved.Native, mass, out JointDrive next)) return;
            // The legacy lifecycle must be held before writing, so its restore path and this code
            // never both drive the joint.
            if (!AcquireLegacy(saved, island, out bool foreignDrive))
            {
                // Each kind of skip is logged once per binding.
                if (foreignDrive) LogForeignFoot(saved);
                else if (!saved.LoggedLegacySkip)
                {
                    saved.LoggedLegacySkip = true;
                    Emit("Kratos foot torque skipped: exact legacy lifecycle/restore coordination was not available.");
                }
                return;
            }
            var current = saved.Joint.slerpDrive;
            // A live drive matching neither the last write nor the native baseline belongs to
            // other code and is left untouched.
            if (!SameDrive(current, saved.LastWritten) && !SameDrive(current, saved.Native))
            {
                LogForeignFoot(saved); return;
            }
            if (SameDrive(current, next)) return;
            try
            {
                // The readback confirms the write; on failure the pre-write drive is put back if
                // the joint is still owned, and the exception propagates.
                saved.Joint.slerpDrive = next;
                if (!SameDrive(saved.Joint.slerpDrive, next))
                    throw new InvalidOperationException("The foot torque readback did not match.");
                saved.LastWritten = next;
                Emit($"Kratos foot torque mass={mass:G6}, baseline={saved.Native.maximumForce:G6}, " +
                     $"force={next.maximumForce:G6}.");
            }
            catch
            {
                if (OwnsFoot(saved)) saved.Joint.slerpDrive = current;
                throw;
            }
        }

        private static void LogForeignFoot(FootBinding saved)
        {
            if (saved.LoggedForeignSkip) return;
            saved.LoggedForeignSkip = true;
            Emit("Kratos foot torque skipped: live foot drive differs from the captured or last owned tuple.");
        }

        private static bool AcquireLegacy(FootBinding saved, Transform island, out bool foreignDrive)
        {
            foreignDrive = false;
            // Once a permit is held it is only rechecked: same island, same wiring, lifetime still
            // disabled and dirty marker inactive.
            var held = saved.Legacy;
            if (held != null)
                return held.Island == island && LegacyMatches(held) &&
                       !held.Lifetime.enabled && !held.Dirty.activeSelf;
            // First acquisition resolves the lifetime, the apply and restore holders and the dirty
            // marker; exactly one LifeCycleEvents component is required.
            Transform lifetime = island.Find(LegacyFootLifetime);
            var apply = island.Find(
                LegacyFootRoot + "/ApplyFootDriveOnlyAfterVerifiedPhysicalMass")?
                .GetComponent<UltEventHolder>();
            var restore = island.Find(LegacyFootRoot + "/RestoreOwnedFootDrive")?
                .GetComponent<UltEventHolder>();
            var dirty = island.Find(LegacyFootRoot + "/OwnedFootDriveNeedsRestore");
            if (!lifetime || !apply || !restore || !dirty) return false;
            var components = lifetime.GetComponents<LifeCycleEvents>();
            if (components.Length != 1) return false;
            LifeCycleEvents legacyLifetime = components[0];
            // WasEnabled records the lifetime's state, so ReleaseLegacy re-enables it only if it
            // was on.
            var candidate = new LegacyPermit(
                island, legacyLifetime, apply, restore, dirty.gameObject, legacyLifetime.enabled);
            if (!LegacyMatches(candidate)) return false;
            var current = saved.Joint.slerpDrive;
            // A drive matching neither baseline is still accepted when it is exactly the legacy
            // write recorded on the island; anything else is reported as foreign.
            if (!SameDrive(current, saved.Native) && !SameDrive(current, saved.LastWritten) &&
                !ExactLegacyFootWrite(saved, candidate, current))
            {
                foreignDrive = true;
                return false;
            }
            // The permit is stored before disabling, so ReleaseLegacy can still re-enable the
            // component if the checks below fail.
            saved.Legacy = candidate;
            // Disabling runs the component's disable event, which LegacyMatches confirmed is a
            // single Invoke of the restore holder. The return then checks that the component
            // stayed off, the dirty marker cleared and the drive is back at an owned value.
            legacyLifetime.enabled = false;
            return !legacyLifetime.enabled && !dirty.gameObject.activeSelf &&
                   (SameDrive(saved.Joint.slerpDrive, saved.Native) ||
                    SameDrive(saved.Joint.slerpDrive, saved.LastWritten));
        }

        /// <summary>
        /// Recognises a drive written by the legacy path. The dirty marker must be active and
        /// OriginalMaximumForce's local x must equal the native force. The child names under
        /// FeetKneeJointId and LastActualMaximumForce must parse, in invariant culture, to this
        /// joint's instance ID and the current force, with spring and damper still native.
        /// </summary>
        private static bool ExactLegacyFootWrite(
            FootBinding saved, LegacyPermit permit, JointDrive current)
        {
            Transform original = permit.Island.Find(LegacyFootRoot + "/OriginalMaximumForce");
            Transform applied = permit.Island.Find(LegacyFootRoot + "/LastActualMaximumForce");
            Transform joint = permit.Island.Find(LegacyFootRoot + "/FeetKneeJointId");
            return permit.Dirty.activeSelf && original && applied && joint &&
                   applied.childCount == 1 && joint.childCount == 1 &&
                   original.localPosition.x == saved.Native.maximumForce &&
                   int.TryParse(joint.GetChild(0).name, System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out int recordedId) &&
                   recordedId == saved.Joint.GetInstanceID() &&
                   float.TryParse(applied.GetChild(0).name, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out float recordedForce) &&
                   float.IsFinite(recordedForce) && current.maximumForce == recordedForce &&
                   current.positionSpring == saved.Native.positionSpring &&
                   current.positionDamper == saved.Native.positionDamper;
        }

        /// <summary>
        /// The island paths must still resolve to the same objects, and the lifetime's enable and
        /// disable events must each invoke only the apply and restore holders. Its awake, start and
        /// destroy events must be empty.
        /// </summary>
        private static bool LegacyMatches(LegacyPermit permit)
        {
            return permit.Island && permit.Lifetime && permit.Apply && permit.Restore &&
                   permit.Dirty &&
                   permit.Island.Find(LegacyFootLifetime) == permit.Lifetime.transform &&
                   permit.Island.Find(
                       LegacyFootRoot +
                       "/ApplyFootDriveOnlyAfterVerifiedPhysicalMass") ==
                       permit.Apply.transform &&
                   permit.Island.Find(
                       LegacyFootRoot + "/RestoreOwnedFootDrive") ==
                       permit.Restore.transform &&
                   permit.Island.Find(
                       LegacyFootRoot + "/OwnedFootDriveNeedsRestore")?.gameObject ==
                       permit.Dirty &&
                   OneInvoke(permit.Lifetime._EnableEvent, permit.Apply) &&
                   OneInvoke(permit.Lifetime._DisableEvent, permit.Restore) &&
                   EmptyEvent(permit.Lifetime._AwakeEvent) &&
                   EmptyEvent(permit.Lifetime._StartEvent) &&
                   EmptyEvent(permit.Lifetime._DestroyEvent);
        }

        /// <summary>
        /// True only for exactly one persistent call and no dynamic call list, targeting the given
        /// holder's Invoke with no arguments.
        /// </summary>
        private static bool OneInvoke(UltEvent evt, UltEventHolder target)
        {
            var calls = evt?._PersistentCalls;
            if (calls == null || calls.Count != 1 || evt._DynamicCalls != null) return false;
            var call = calls[0];
            return call != null && call.Target == target && call.MethodName == "Invoke" &&
                   (call.PersistentArguments == null || call.PersistentArguments.Length == 0);
        }

        /// <summary>
        /// A null event, or one with no calls of either kind, counts as empty.
        /// </summary>
        private static bool EmptyEvent(UltEvent evt) =>
            evt == null || (evt._DynamicCalls == null && (evt._PersistentCalls == null ||
                             evt._PersistentCalls.Count == 0));

        /// <summary>
        /// Puts Native back only if the joint still holds LastWritten; a drive changed by other
        /// code is not overwritten.
        /// </summary>
        private static void RestoreFootDrive(FootBinding saved)
        {
            if (!OwnsFoot(saved) || !SameDrive(saved.Joint.slerpDrive, saved.LastWritten)) return;
            saved.Joint.slerpDrive = saved.Native;
            saved.LastWritten = saved.Native;
        }

        /// <summary>
        /// Re-enables the lifetime only if it was enabled when acquired and is still wired as
        /// expected. Enabling runs its enable event, which may reapply the legacy drive, so the
        /// owned drive read beforehand is written back.
        /// </summary>
        private static void ReleaseLegacy(FootBinding saved)
        {
            var held = saved.Legacy;
            if (held == null) return;
            saved.Legacy = null;
            if (!LegacyMatches(held) || held.Lifetime.enabled || !held.WasEnabled) return;
            bool owned = OwnsFoot(saved);
            JointDrive ownedDrive = owned ? saved.Joint.slerpDrive : default;
            held.Lifetime.enabled = true;
            if (owned && OwnsFoot(saved) && !SameDrive(saved.Joint.slerpDrive, ownedDrive))
                saved.Joint.slerpDrive = ownedDrive;
        }

        /// <summary>
        /// The foot field is cleared in finally, so a failed restore still drops the binding.
        /// </summary>
        private static void ReleaseFoot()
        {
            var saved = foot;
            if (saved == null) return;
            try
            {
                RestoreFootDrive(saved); ReleaseLegacy(saved);
            }
            catch (Exception error) { Report(error); }
            finally { foot = null; }
        }

        private static void SetSupportDrive(Servo servo, JointDrive drive) =>
            servo.SetYDriveBase(drive.positionSpring, drive.positionDamper, drive.maximumForce);

        /// <summary>
        /// Stricter than StairStrength: bodies must also be active, each non-kinematic mass must be
        /// within MaxSupportedMass, and any failure returns false instead of a fallback. Kinematic
        /// bodies are skipped.
        /// </summary>
        private static bool TryReadRigMass(PhysicsRig physics, out float mass)
        {
            mass = 0f;
            HashSet<Rigidbody> bodies = physics.selfRbs;
            if (bodies == null || bodies.Count < 1 || bodies.Count > 24) return false;
            var iterator = bodies.GetEnumerator();
            while (iterator.MoveNext())
            {
                Rigidbody body = iterator.Current;
                if (!body || !body.gameObject.activeInHierarchy ||
                    !body.transform.IsChildOf(physics.transform)) return false;
                if (body.isKinematic) continue;
                if (!FinitePositive(body.mass, MaxSupportedMass)) return false;
                mass += body.mass;
            }
            return FinitePositive(mass, MaxSupportedMass);
        }

        /// <summary>
        /// Logs one equip diagnostic per marked avatar instance and arms the readback in
        /// AfterEquip; equipping the same avatar again does not log again.
        /// </summary>
        private static void TraceEquipAttempt(PhysicsRig physics, Avatar avatar)
        {
            if (!physics || !avatar || !avatar.transform.Find(ReleaseMarker) ||
                loggedEquip == avatar.GetInstanceID()) return;
            loggedEquip = avatar.GetInstanceID();
            equipReadbackPending = true;
            var manager = physics.manager;
            Emit($"Kratos legs equip lower={avatar._strengthLower:G6}, manager={(bool)manager}, " +
                 $"rig match={(bool)manager && manager.physicsRig == physics}, parent={(bool)manager && avatar.transform.IsChildOf(manager.transform)}, " +
                 $"current={(bool)manager && manager.avatar == avatar}, queued={(bool)manager && manager._avatarOnDeck == avatar}.");
        }

        private static void Emit(string message)
        {
            // Logger exceptions are swallowed, so logging cannot break a patched game call.
            try { log?.Invoke(message); } catch { }
        }

        /// <summary>
        /// Returns the exception unchanged, so the stock method's error still propagates after the
        /// strength is restored.
        /// </summary>
        private static Exception FinalizeCalibration(Exception __exception, LowerStrengthScope __state)
        { Restore(__state); return __exception; }

        /// <summary>
        /// Writes Original back only if the strength still equals Applied, so a value changed
        /// during the call is kept; Restored is set either way, making later calls no-ops.
        /// </summary>
        private static void Restore(LowerStrengthScope scope)
        {
            if (scope == null || scope.Restored) return;
            try
            {
                var avatar = scope.Avatar;
                if (avatar && avatar._strengthLower == scope.Applied)
                    avatar._strengthLower = scope.Original;
                scope.Restored = true;
            }
            catch (Exception error) { Report(error); }
        }

        private static void Report(Exception error)
        {
            // Logs only the base exception message, and only once until Uninstall resets warned.
            if (warned) return; warned = true;
            try { log?.Invoke("Kratos experimental leg support skipped: " + error.GetBaseException().Message); }
            catch { }
        }

        /// <summary>
        /// Native and RawMass are the calibrated baseline every rescale starts from; LastWritten is
        /// the only mutable field and marks which live drive this code owns.
        /// </summary>
        private sealed class SupportBinding
        {
            public readonly RigManager Rig;
            public readonly PhysicsRig Physics;
            public readonly Avatar Avatar;
            public readonly Servo Servo;
            public readonly ConfigurableJoint Joint;
            public readonly float RawMass;
            public readonly JointDrive Native;
            public JointDrive LastWritten;
            public SupportBinding(
                RigManager rig, PhysicsRig physics, Avatar avatar,
                Servo servo, ConfigurableJoint joint, float rawMass, JointDrive native)
            {
                Rig = rig; Physics = physics; Avatar = avatar;
                Servo = servo; Joint = joint; RawMass = rawMass;
                Native = native; LastWritten = native;
            }
        }

        /// <summary>
        /// Carries one call's original and applied strength from prefix to postfix or finalizer,
        /// with Restored guarding against a second restore.
        /// </summary>
        private sealed class LowerStrengthScope
        {
            public readonly Avatar Avatar;
            public readonly float Original, Applied;
            public bool Restored;
            public LowerStrengthScope(Avatar avatar, float original, float applied)
            { Avatar = avatar; Original = original; Applied = applied; }
        }

        /// <summary>
        /// Native is the calibrated slerp drive; Legacy is non-null while the legacy lifetime
        /// component is held disabled; the two flags limit each skip message to one.
        /// </summary>
        private sealed class FootBinding
        {
            public readonly RigManager Rig;
            public readonly PhysicsRig Physics;
            public readonly Avatar Avatar;
            public readonly ConfigurableJoint Joint;
            public readonly JointDrive Native;
            public JointDrive LastWritten;
            public LegacyPermit Legacy;
            public bool LoggedLegacySkip;
            public bool LoggedForeignSkip;
            public FootBinding(RigManager rig, PhysicsRig physics, Avatar avatar,
                               ConfigurableJoint joint, JointDrive native)
            {
                Rig = rig; Physics = physics; Avatar = avatar;
                Joint = joint; Native = native; LastWritten = native;
            }
        }

        /// <summary>
        /// The resolved legacy objects, plus whether the lifetime component was enabled when it was
        /// taken.
        /// </summary>
        private sealed record LegacyPermit(
            Transform Island, LifeCycleEvents Lifetime,
            UltEventHolder Apply, UltEventHolder Restore,
            GameObject Dirty, bool WasEnabled);
    }
}
