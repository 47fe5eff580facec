/*
 * Hooks the physics rig with Harmony on Android. Around avatar equip and step-state switches, a
 * prefix briefly drops the avatar's lower strength to a calibration value, and the postfix or
 * finalizer puts it back. After equip and native joint calibration, the code records the
 * knee-pelvis servo's vertical drive and the feet joint's slerp drive as baselines. It then
 * rescales both from the summed mass of the rig's non-kinematic bodies whenever equip, calibration
 * or torso mass runs. Each write is first checked against the last value this code wrote, so
 * drives that something else changed are left alone, and Uninstall puts back what is still owned
 * before removing the hooks.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppSLZ.VRMK.AI;
using Il2CppTMPro;
using Il2CppUltEvents;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2Type = Il2CppInterop.Runtime.Il2CppType;
using Avatar = Il2CppSLZ.VRMK.Avatar;

[assembly: MelonInfo(typeof(KratosPunchCompanion.KratosPunchMod), "KratosPunchCompanion", "0.2.14", "NorleTec")]
[assembly: MelonGame("Stress Level Zero", "BONELAB_NEW")]

namespace KratosPunchCompanion;

using Il2CppSystem.Collections.Generic;

internal static class KratosLegSupport
{
    /// <summary>
    /// Child transform name that must exist under the avatar before any strength, support or foot
    /// change is made for it.
    /// </summary>
    private const string ReleaseMarker = "KratosNativeRelease";
    /// <summary>
    /// Child transform name on avatars that handle their own mass locomotion; such avatars get no
    /// support binding and no foot capture.
    /// </summary>
    private const string NativeLocomotionMarker = "NativeMassLocomotionSupport";
    /// <summary>
    /// Avatars whose lower strength is at or below this value, or is not finite, are never
    /// recalibrated.
    /// </summary>
    private const float OrdinaryStrengthCeiling = 64f;
    private const float CalibrationStrength = 1f;
    private const float StairCalibrationCeiling = 64f;
    /// <summary>
    /// Mass divisor used by the stair strength, the foot torque factor and the expected support
    /// force, which must be about rawMass times this value.
    /// </summary>
    private const float ReferenceRigMass = 100f;
    private const float MaxSupportedMass = 10010f;
    private const float MaxSupportCoefficient = 1_000_000_000f;
    /// <summary>
    /// Equals MaxSupportedMass times ReferenceRigMass, so a native drive at the largest accepted
    /// mass (10010 × 100 = 1,001,000) still passes validation.
    /// </summary>
    private const float MaxSupportForce = 1_001_000f;
    private const float MaxFootTorque = 35_000f;
    private const string LegacyFootRoot = "NativeLoreStockMass/NativeLoreFootDrive";
    private const string LegacyFootLifetime = "NativeLoreStockMass/StockMassApplied/FootDriveOnlyWhilePhysicalMassVerified";
    /// <summary>
    /// Non-null only after every patch succeeded; most hooks return early while it is null, so a
    /// partial install never acts.
    /// </summary>
    private static HarmonyLib.Harmony? hooks;
    private static Action<string>? log;
    private static bool warned;
    /// <summary>
    /// Current vertical-support ownership; at most one rig is tracked at a time, and a new
    /// calibration replaces it.
    /// </summary>
    private static SupportBinding? support;
    private static FootBinding? foot;
    /// <summary>
    /// Instance id of the last avatar traced at equip, so each avatar is logged once until it
    /// changes or Uninstall resets it.
    /// </summary>
    private static int loggedEquip;
    private static bool equipReadbackPending;

    internal static void Install(Action<string> logger)
    {
        // Runs at most once and only on Android; on other platforms nothing is patched.
        if (hooks is not null || Application.platform != RuntimePlatform.Android) return;

        // The logger is stored before patching so that Report can log a failure from the code
        // below.
        log = logger;
        HarmonyLib.Harmony instance = new("norletec.kratos.legsupport");
        try
        {
            MethodInfo? setAvatar = AccessTools.DeclaredMethod(typeof(PhysicsRig),
                nameof(PhysicsRig.SetAvatar),
                new[] { typeof(Avatar) });
            MethodInfo? switchStep = AccessTools.DeclaredMethod(typeof(PhysicsRig),
                nameof(PhysicsRig.SwitchStepState),
                new[] { typeof(PhysicsRig.StepState) });
            MethodInfo? calibrate = AccessTools.DeclaredMethod(typeof(PhysicsRig),
                nameof(PhysicsRig.CalibrateJoints),
                new[] { typeof(Avatar) });
            MethodInfo? torsoMass = AccessTools.DeclaredMethod(typeof(PhysTorso),
                nameof(PhysTorso.SetTorsoMass),
                new[] { typeof(float) });
            // A missing method makes its ?. yield null, which also differs from typeof(void), so a
            // missing method and a changed signature both abort the install.
            if (setAvatar?.ReturnType != typeof(void)
                || switchStep?.ReturnType != typeof(void)
                || calibrate?.ReturnType != typeof(void)
                || torsoMass?.ReturnType != typeof(void)) throw new MissingMethodException(
                "Expected the stock physics avatar and step-state methods.");

            Patch(instance, setAvatar!, nameof(BeforeEquip), nameof(AfterEquip));
            Patch(instance, switchStep!, nameof(BeforeStep));
            instance.Patch(calibrate,
                postfix: new HarmonyMethod(typeof(KratosLegSupport),
                    nameof(AfterNativeCalibration)));
            instance.Patch(torsoMass,
                postfix: new HarmonyMethod(typeof(KratosLegSupport),
                    nameof(AfterTorsoMass)));
            hooks = instance;
            logger("Kratos experimental leg calibration, measured vertical support and foot torque installed.");
        }
        catch (Exception error)
        {
            // On any failure, every patch already applied by this Harmony instance is removed,
            // leaving the game unhooked.
            hooks = null;
            instance.UnpatchSelf();
            Report(error);
        }
    }

    /// <summary>
    /// Puts back owned changes and then removes the hooks; the order matters because the ownership
    /// checks require hooks to be non-null.
    /// </summary>
    internal static void Uninstall()
    {
        ReleaseFoot();
        try
        {
            SupportBinding? saved = support;
            // The vertical drive is put back only while the same rig, servo and joint are live and
            // still hold exactly what this code last wrote.
            if (saved is not null && OwnsSupport(saved)
                && SameDrive(saved.Servo.yDriveBase, saved.LastWritten))
                SetSupportDrive(saved.Servo, saved.Native);
        }
        catch (Exception error)
        {
            Report(error);
        }
        support = null;
        HarmonyLib.Harmony? instance = hooks;
        hooks = null;
        instance?.UnpatchSelf();
        // Clearing these resets the once-only error warning and equip trace for a later Install.
        log = null;
        warned = false;
        loggedEquip = 0;
        equipReadbackPending = false;
    }

    /// <summary>
    /// Wraps an original method in a prefix, postfix and finalizer. Priority.Last makes the
    /// strength-lowering prefix run after other prefixes, and Priority.First makes the restoring
    /// postfix run before other postfixes. The finalizer runs even when the original throws, so the
    /// lowered strength is put back on every path.
    /// </summary>
    private static void Patch(
        HarmonyLib.Harmony owner,
        MethodInfo target,
        string before,
        string after = nameof(AfterCalibration))
    {
        HarmonyMethod prefix = new(typeof(KratosLegSupport), before)
        {
            priority = Priority.Last
        };
        HarmonyMethod postfix = new(typeof(KratosLegSupport), after)
        {
            priority = Priority.First
        };
        HarmonyMethod finalizer = new(typeof(KratosLegSupport),
            nameof(FinalizeCalibration));
        owner.Patch(target, prefix, postfix, finalizer: finalizer);
    }

    /// <summary>
    /// Prefix for SetAvatar. __0 is the avatar being equipped, and the scope passed out through
    /// __state is how the matching postfix and finalizer find the value to restore.
    /// </summary>
    private static void BeforeEquip(
        PhysicsRig __instance,
        Avatar __0,
        out LowerStrengthScope? __state)
    {
        __state = null;
        try
        {
            TraceEquipAttempt(__instance, __0);
            RigManager? rig = Player.RigManager;
            // An existing foot binding is put back before the local player's rig takes a new
            // avatar, because the binding refers to the previous avatar and joints.
            if (rig != null && __instance != null && __instance.manager == rig
                && rig.physicsRig == __instance)
                ReleaseFoot();
            Begin(__instance, __0, true, null, out __state);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Prefix for SwitchStepState; it lowers strength for the avatar already on the rig, with the
    /// target step state deciding whether stair calibration applies.
    /// </summary>
    private static void BeforeStep(
        PhysicsRig __instance,
        PhysicsRig.StepState __0,
        out LowerStrengthScope? __state)
    {
        __state = null;
        try
        {
            if (hooks is not null && __instance != null)
                Begin(__instance, __instance.avatar, false, __0, out __state);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Decides whether a calibration pass should run with lowered strength. It requires an avatar
    /// stronger than 64, a consistent, active rig that parents the avatar, and the release marker
    /// child. On equip (incoming) the avatar may be current or queued on deck; on a step switch it
    /// must be current on both rig and physics and active. The returned scope is what later lets
    /// Restore undo the change.
    /// </summary>
    private static void Begin(
        PhysicsRig physics,
        Avatar avatar,
        bool incoming,
        PhysicsRig.StepState? step,
        out LowerStrengthScope? scope)
    {
        scope = null;
        if (hooks is null || physics == null || avatar == null) return;
        float original = avatar._strengthLower;
        if (!float.IsFinite(original) || original <= OrdinaryStrengthCeiling) return;

        RigManager? rig = physics.manager;
        if (rig == null || rig.physicsRig != physics
            || !rig.gameObject.activeInHierarchy
            || !avatar.transform.IsChildOf(rig.transform))
            return;

        Transform marker = avatar.transform.Find(ReleaseMarker);
        if (marker == null) return;

        bool isCurrent = rig.avatar == avatar;
        if (incoming)
        {
            if (!isCurrent && rig._avatarOnDeck != avatar) return;
        }
        else if (!isCurrent || physics.avatar != avatar
            || !avatar.gameObject.activeInHierarchy)
            return;
        float calibrationStrength = CalibrationStrength;
        // Only the local player's rig moving into Standing or Forward gets a mass-based strength;
        // every other case uses 1.
        bool stairCalibration = rig == Player.RigManager
            && step is PhysicsRig.StepState.Standing or PhysicsRig.StepState.Forward;
        if (stairCalibration)
        {
            // A failure while measuring falls back to strength 1 instead of cancelling the
            // lowering.
            try { calibrationStrength = StairStrength(physics); }
            catch (Exception error) { Report(error); }
        }
        scope = new LowerStrengthScope(avatar, original, calibrationStrength);
        avatar._strengthLower = calibrationStrength;
    }

    /// <summary>
    /// Returns the summed non-kinematic rigidbody mass divided by 100, clamped to 1..64. For
    /// example, bodies of 600 and 250 give 850 / 100 = 8.5, and a total of 50 gives 0.5, which is
    /// raised to 1. Any missing, foreign or non-positive body, an empty or oversized set (more than
    /// 24), or a total above 10010 gives the default 1.
    /// </summary>
    private static float StairStrength(PhysicsRig physics)
    {
        HashSet<Rigidbody> bodies = physics.selfRbs;
        if (bodies == null || bodies.Count is < 1 or > 24) return CalibrationStrength;

        float total = 0f;
        Transform rigTransform = physics.transform;
        HashSet<Rigidbody>.Enumerator enumerator = bodies.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Rigidbody rigidbody = enumerator.Current;
            if (rigidbody == null || !rigidbody.transform.IsChildOf(rigTransform))
                return CalibrationStrength;
            if (rigidbody.isKinematic) continue;

            float mass = rigidbody.mass;
            if (!float.IsFinite(mass) || mass <= 0f) return CalibrationStrength;
            total += mass;
        }

        if (total <= 0f || total > MaxSupportedMass) return CalibrationStrength;
        return Math.Clamp(total / ReferenceRigMass, CalibrationStrength,
            StairCalibrationCeiling);
    }

    /// <summary>
    /// Postfix for the step switch; Restore is idempotent, so the finalizer calling it again does
    /// nothing.
    /// </summary>
    private static void AfterCalibration(LowerStrengthScope? __state) => Restore(__state);

    /// <summary>
    /// Postfix for SetAvatar. The strength actually used during calibration is read before Restore,
    /// because the feet inertia and torque produced by calibration are checked against that value.
    /// Without a scope (no lowering), the avatar's current lower strength is used, which
    /// CaptureFoot rejects when it is above 64.
    /// </summary>
    private static void AfterEquip(
        PhysicsRig __instance,
        LowerStrengthScope? __state)
    {
        float appliedStrength = __state?.Applied
            ?? (__instance != null && __instance.avatar != null
                ? __instance.avatar._strengthLower
                : float.NaN);
        Restore(__state);
        try
        {
            CaptureFoot(__instance, appliedStrength);
            ApplyMeasuredSupport(__instance);
            // The detailed readback is logged once per traced avatar, right after its first equip.
            if (!equipReadbackPending) return;
            equipReadbackPending = false;
            if (__instance == null || __instance.rbFeet == null
                || __instance._feetKneeJoint == null) return;

            string mass = TryReadRigMass(__instance, out float readback)
                ? readback.ToString("G6")
                : "unavailable";
            string baseline = support is { } value && value.Physics == __instance
                ? value.Servo.yDriveBase.maximumForce.ToString("G6")
                : "uncaptured";
            Emit($"Kratos legs equip readback feet inertia={__instance.rbFeet.inertiaTensor}, "
                + $"foot torque={__instance._feetKneeJoint.slerpDrive.maximumForce:G6}, "
                + $"calibration lower={appliedStrength:G6}, foot captured={foot is { } captured && captured.Physics == __instance}, "
                + $"native locomotion={NativeAvatarOwnsLocomotion(__instance.avatar)}, "
                + $"mass={mass}, Y base={baseline}.");
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Postfix for CalibrateJoints on the local rig. It records the servo's freshly calibrated
    /// vertical drive and the avatar's massTotal as the baseline pair for later scaling.
    /// </summary>
    private static void AfterNativeCalibration(PhysicsRig __instance, Avatar __0)
    {
        try
        {
            if (!TryLocalSupport(__instance, __0, out RigManager rig, out Servo servo,
                out _)) return;
            // Avatars marked as handling their own locomotion drop any support binding without
            // touching the drive.
            if (NativeAvatarOwnsLocomotion(__0))
            {
                support = null;
                return;
            }

            JointDrive rawNative = servo.yDriveBase;
            float rawMass = __0.massTotal;
            // Scaling with actual equal to raw only validates the drive: it must be finite and in
            // range, with maximum force close to rawMass × 100.
            if (!TryScaleYSupport(rawNative, rawMass, rawMass, out _)) return;
            support = new SupportBinding(rig, __instance!, __0, servo, servo.joint,
                rawMass, rawNative);
            ApplyMeasuredSupport(__instance);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Postfix for SetTorsoMass. A torso mass change alters the measured rig mass, so support and
    /// foot torque are recalculated, but only for the local player's torso.
    /// </summary>
    private static void AfterTorsoMass(PhysTorso __instance)
    {
        try
        {
            RigManager? rig = Player.RigManager;
            PhysicsRig? physics = rig == null ? null : rig.physicsRig;
            if (physics != null && physics != null
                && physics.torso == __instance)
                ApplyMeasuredSupport(physics);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Succeeds only for the local player's rig with its own current, active avatar carrying the
    /// release marker, and a knee-pelvis servo that drives the rig's knee-pelvis joint, both under
    /// the physics transform. The rig out value is set even when it fails.
    /// </summary>
    private static bool TryLocalSupport(
        PhysicsRig physics,
        Avatar avatar,
        out RigManager rig,
        out Servo? servo,
        out ConfigurableJoint? joint)
    {
        rig = Player.RigManager;
        servo = null;
        joint = null;
        if (hooks is null || rig == null || physics == null
            || rig.physicsRig != physics
            || physics.manager != rig || avatar == null
            || rig.avatar != avatar
            || physics.avatar != avatar
            || !rig.gameObject.activeInHierarchy
            || !avatar.gameObject.activeInHierarchy
            || !avatar.transform.IsChildOf(rig.transform)
            || avatar.transform.Find(ReleaseMarker) == null)
            return false;

        servo = physics._kneePelServo;
        joint = physics.kneePelvisJoint;
        return servo != null && joint != null && servo.joint == joint
            && servo.transform.IsChildOf(physics.transform)
            && joint.transform.IsChildOf(physics.transform);
    }

    /// <summary>
    /// Ownership means the same checks still pass and resolve to the very objects captured, so a
    /// rebuilt rig, servo or joint ends ownership.
    /// </summary>
    private static bool OwnsSupport(SupportBinding saved)
        => TryLocalSupport(saved.Physics, saved.Avatar, out RigManager rig,
            out Servo? servo, out ConfigurableJoint? joint)
        && rig == saved.Rig
        && servo == saved.Servo
        && joint == saved.Joint;

    /// <summary>
    /// Runs only for a rig that holds a support or foot binding, and writes nothing when the mass
    /// cannot be measured.
    /// </summary>
    private static void ApplyMeasuredSupport(PhysicsRig physics)
    {
        if (support?.Physics != physics
            && foot?.Physics != physics) return;
        if (TryReadRigMass(physics, out float mass))
        {
            ApplyMeasuredYSupport(physics, mass);
            ApplyMeasuredFootTorque(physics, mass);
        }
    }

    /// <summary>
    /// Writes the mass-scaled vertical drive. It skips when the servo no longer holds the last
    /// written drive (something else changed it) or when the result would not change. After the
    /// write it reads the drive back; on a mismatch or error, the previous drive is put back if
    /// still owned, and the exception goes up to the hook's Report.
    /// </summary>
    private static void ApplyMeasuredYSupport(PhysicsRig physics, float mass)
    {
        SupportBinding? saved = support;
        if (saved is null || saved.Physics != physics || !OwnsSupport(saved)
            || !SameDrive(saved.Servo.yDriveBase, saved.LastWritten)
            || !TryScaleYSupport(saved.Native, saved.RawMass, mass, out JointDrive next)
            || SameDrive(saved.LastWritten, next))
            return;

        JointDrive previous = saved.LastWritten;
        try
        {
            SetSupportDrive(saved.Servo, next);
            if (!SameDrive(saved.Servo.yDriveBase, next))
                throw new InvalidOperationException(
                    "The vertical support readback did not match.");
            saved.LastWritten = next;
            Emit($"Kratos vertical support mass={mass:G6}, raw mass={saved.RawMass:G6}, "
                + $"spring={next.positionSpring:G6}, damper={next.positionDamper:G6}, "
                + $"force={next.maximumForce:G6}.");
        }
        catch
        {
            if (OwnsSupport(saved)) SetSupportDrive(saved.Servo, previous);
            throw;
        }
    }

    /// <summary>
    /// Scales spring, damper and maximum force by actualMass / rawMass. For example, raw 80 with a
    /// native force of 8000 (within the 0.8 tolerance of 80 × 100) and an actual mass of 120 gives
    /// a ratio of 1.5 and a force of 12000. Masses within max(0.05, rawMass × 0.00005) of raw
    /// return the native drive unchanged, so repeated small readings do not cause rewrites. The
    /// result fails if any value leaves its range.
    /// </summary>
    internal static bool TryScaleYSupport(
        JointDrive native,
        float rawMass,
        float actualMass,
        out JointDrive scaled)
    {
        scaled = default;
        if (!FinitePositive(rawMass, MaxSupportedMass)
            || !FinitePositive(actualMass, MaxSupportedMass)
            || !FinitePositive(native.positionSpring, MaxSupportCoefficient)
            || !FinitePositive(native.positionDamper, MaxSupportCoefficient)
            || !FinitePositive(native.maximumForce, MaxSupportForce)
            || Math.Abs(native.maximumForce - rawMass * ReferenceRigMass)
            > Math.Max(0.05f, rawMass * 0.01f))
            return false;

        if (Math.Abs(actualMass - rawMass) <= Math.Max(0.05f, rawMass * 0.00005f))
        {
            scaled = native;
            return true;
        }

        // The ratio and products are computed in double to limit rounding before the values are
        // narrowed back to float.
        double ratio = (double)actualMass / rawMass;
        scaled = new JointDrive
        {
            positionSpring = (float)(native.positionSpring * ratio),
            positionDamper = (float)(native.positionDamper * ratio),
            maximumForce = (float)(native.maximumForce * ratio)
        };
        return FinitePositive(scaled.positionSpring, MaxSupportCoefficient)
            && FinitePositive(scaled.positionDamper, MaxSupportCoefficient)
            && FinitePositive(scaled.maximumForce, MaxSupportForce);
    }

    private static bool FinitePositive(float value, float maximum)
        => float.IsFinite(value) && value > 0f && value <= maximum;

    /// <summary>
    /// Exact float comparison; drives are only compared against values copied from earlier reads or
    /// writes.
    /// </summary>
    private static bool SameDrive(JointDrive a, JointDrive b)
        => a.positionSpring == b.positionSpring && a.positionDamper == b.positionDamper
        && a.maximumForce == b.maximumForce;

    /// <summary>
    /// Records the feet slerp drive as the foot baseline only when the calibration result matches
    /// the lowered strength exactly. Each inertia axis must be near 0.35 × strength, and maximum
    /// force near 1000 times that. For example, strength 8.5 expects inertia 2.975 and torque 2975,
    /// with a tolerance of 0.02975. Avatars handling their own locomotion, non-local rigs and
    /// strengths outside 0..64 are skipped.
    /// </summary>
    private static void CaptureFoot(PhysicsRig physics, float calibratedLower)
    {
        if (physics == null || !float.IsFinite(calibratedLower)
            || calibratedLower <= 0f
            || calibratedLower > StairCalibrationCeiling
            || NativeAvatarOwnsLocomotion(physics.avatar)
            || !TryLocalSupport(physics, physics.avatar, out RigManager rig,
                out _, out _)
            || !ExactFoot(physics, out ConfigurableJoint? joint)) return;

        JointDrive nativeDrive = joint.slerpDrive;
        Vector3 inertia = physics.rbFeet.inertiaTensor;
        const float baselineRatio = 0.35f;
        float expectedInertia = baselineRatio * calibratedLower;
        float expectedTorque = expectedInertia * 1000f;
        if (!ValidFootDrive(nativeDrive)
            || !Near(inertia.x, expectedInertia)
            || !Near(inertia.y, expectedInertia)
            || !Near(inertia.z, expectedInertia)
            || !Near(nativeDrive.maximumForce, expectedTorque)) return;
        foot = new FootBinding(rig, physics, physics.avatar, joint, nativeDrive);
    }

    private static bool NativeAvatarOwnsLocomotion(Avatar? avatar)
        => avatar != null && avatar.transform.Find(NativeLocomotionMarker) != null;

    /// <summary>
    /// Tolerance is 0.00001 of the expected magnitude, but never below 0.0001 near zero.
    /// </summary>
    private static bool Near(float value, float expected)
        => float.IsFinite(value) && Math.Abs(value - expected)
        <= Math.Max(0.0001f, Math.Abs(expected) * 0.00001f);

    /// <summary>
    /// The feet joint must sit on the feet body, connect to the knee body, use slerp rotation
    /// drive, and belong to this rig.
    /// </summary>
    private static bool ExactFoot(PhysicsRig physics, out ConfigurableJoint? joint)
    {
        joint = physics._feetKneeJoint;
        return joint != null && physics.rbFeet != null && physics.rbKnee != null
            && joint.gameObject == physics.rbFeet.gameObject
            && joint.connectedBody == physics.rbKnee
            && joint.rotationDriveMode == RotationDriveMode.Slerp
            && joint.transform.IsChildOf(physics.transform)
            && physics.rbKnee.transform.IsChildOf(physics.transform);
    }

    private static bool OwnsFoot(FootBinding saved)
        => TryLocalSupport(saved.Physics, saved.Avatar, out RigManager rig,
            out _, out _)
        && rig == saved.Rig
        && ExactFoot(saved.Physics, out ConfigurableJoint? joint)
        && joint == saved.Joint;

    private static bool ValidFootDrive(JointDrive drive)
        => float.IsFinite(drive.positionSpring) && drive.positionSpring >= 0f
        && float.IsFinite(drive.positionDamper) && drive.positionDamper >= 0f
        && FinitePositive(drive.maximumForce, MaxFootTorque);

    /// <summary>
    /// Only maximum force changes: native force × max(1, mass / 100), capped at 35000. For example,
    /// 2975 at mass 250 gives 7437.5, and at mass 80 the factor stays 1. Spring and damper keep
    /// their native values.
    /// </summary>
    internal static bool TryScaleFootTorque(JointDrive native, float actualMass, out JointDrive scaled)
    {
        scaled = native;
        if (!ValidFootDrive(native) || !FinitePositive(actualMass, MaxSupportedMass))
            return false;
        scaled.maximumForce = (float)Math.Min(native.maximumForce
            * Math.Max(1d, actualMass / ReferenceRigMass), MaxFootTorque);
        return ValidFootDrive(scaled);
    }

    /// <summary>
    /// Applies extra foot torque only while the avatar's cleanup island reports SelectedLevel 2
    /// through 5 and the listed flags have their required values, and the mass exceeds 100.
    /// Otherwise it puts the native drive back and hands the island's own foot-drive lifecycle
    /// back. Before writing, it needs the island's foot-drive permit and a live drive that is still
    /// native or last written.
    /// </summary>
    private static void ApplyMeasuredFootTorque(PhysicsRig physics, float mass)
    {
        FootBinding? saved = foot;
        if (saved is null || saved.Physics != physics || !OwnsFoot(saved)) return;
        Transform? island = KratosPunchMod.FindOwnedCleanupIsland(
            saved.Rig,
            saved.Avatar,
            physics);
        bool active = island != null
            && KratosPunchMod.Record(island, "SelectedLevel") is "2" or "3"
                or "4" or "5"
            && KratosPunchMod.Flag(island, "OwnerValid", true)
            && KratosPunchMod.Flag(island, "Ready", true)
            && KratosPunchMod.Flag(island, "SessionActive", true)
            && KratosPunchMod.Flag(island, "SessionValid", true)
            && KratosPunchMod.Flag(island, "Busy", false)
            && KratosPunchMod.Flag(island, "DeathPending", false)
            && KratosPunchMod.Flag(island, "InternalHeightTransition", false);
        // Restoring first and then releasing the permit lets re-enabling the island's lifetime see
        // the native drive.
        if (!active || mass <= ReferenceRigMass)
        {
            RestoreFootDrive(saved);
            ReleaseLegacy(saved);
            return;
        }
        if (!TryScaleFootTorque(saved.Native, mass, out JointDrive next)) return;
        // Skips are logged once per binding, so per-call hooks cannot flood the log.
        if (!AcquireLegacy(saved, island!, out bool foreignDrive))
        {
            if (foreignDrive) LogForeignFoot(saved);
            else if (!saved.LoggedLegacySkip)
            {
                saved.LoggedLegacySkip = true;
                Emit("Kratos foot torque skipped: exact legacy lifecycle/restore coordination was not available.");
            }
            return;
        }
        JointDrive previous = saved.Joint.slerpDrive;
        if (!SameDrive(previous, saved.LastWritten) && !SameDrive(previous, saved.Native))
        {
            LogForeignFoot(saved);
            return;
        }
        // Equal drives skip the write, so repeated hooks at a steady mass do nothing.
        if (SameDrive(previous, next)) return;
        try
        {
            saved.Joint.slerpDrive = next;
            if (!SameDrive(saved.Joint.slerpDrive, next))
                throw new InvalidOperationException(
                    "The foot torque readback did not match.");
            saved.LastWritten = next;
            Emit($"Kratos foot torque mass={mass:G6}, baseline={saved.Native.maximumForce:G6}, "
                + $"force={next.maximumForce:G6}.");
        }
        catch
        {
            if (OwnsFoot(saved)) saved.Joint.slerpDrive = previous;
            throw;
        }
    }

    private static void LogForeignFoot(FootBinding saved)
    {
        if (saved.LoggedForeignSkip) return;
        saved.LoggedForeignSkip = true;
        Emit("Kratos foot torque skipped: live foot drive differs from the captured or last owned tuple.");
    }

    /// <summary>
    /// Takes control of the island's foot-drive lifecycle component by disabling it. A held permit
    /// stays valid only while it is for the same island, its wiring still matches, the lifetime is
    /// still disabled, and the needs-restore marker is inactive. A new permit also needs the live
    /// drive to be native, last written, or a write recorded by the island itself; any other drive
    /// is reported as foreign.
    /// </summary>
    private static bool AcquireLegacy(
        FootBinding saved,
        Transform island,
        out bool foreignDrive)
    {
        foreignDrive = false;
        LegacyPermit? permit = saved.Legacy;
        if (permit != null)
            return permit.Island == island && LegacyMatches(permit)
                && !permit.Lifetime.enabled && !permit.Dirty.activeSelf;

        Transform? lifetime = island.Find(LegacyFootLifetime);
        UltEventHolder? apply = island
            .Find("NativeLoreStockMass/NativeLoreFootDrive/ApplyFootDriveOnlyAfterVerifiedPhysicalMass")
            ?.GetComponent<UltEventHolder>();
        UltEventHolder? restore = island
            .Find("NativeLoreStockMass/NativeLoreFootDrive/RestoreOwnedFootDrive")
            ?.GetComponent<UltEventHolder>();
        Transform? dirty = island
            .Find("NativeLoreStockMass/NativeLoreFootDrive/OwnedFootDriveNeedsRestore");
        if (lifetime == null || apply == null || restore == null || dirty == null)
            return false;
        // Exactly one lifecycle component is required, so it is unambiguous which enable and
        // disable wiring is being controlled.
        var components = lifetime.GetComponents<LifeCycleEvents>();
        if (components.Length != 1) return false;
        LifeCycleEvents legacyLifetime = components[0];
        LegacyPermit candidate = new(island, legacyLifetime, apply, restore,
            dirty!.gameObject, legacyLifetime.enabled);
        if (!LegacyMatches(candidate)) return false;
        JointDrive current = saved.Joint.slerpDrive;
        if (!SameDrive(current, saved.Native) && !SameDrive(current, saved.LastWritten)
            && !ExactLegacyFootWrite(saved, candidate, current))
        {
            foreignDrive = true;
            return false;
        }

        // The permit is stored before disabling, so ReleaseLegacy can re-enable the lifetime even
        // when the checks below fail.
        saved.Legacy = candidate;
        legacyLifetime.enabled = false;
        // The disable event's wiring invokes the restore holder; the result requires that,
        // afterwards, the needs-restore marker is off and the drive is back at native or last
        // written.
        return !legacyLifetime.enabled && !candidate.Dirty.activeSelf
            && (SameDrive(saved.Joint.slerpDrive, saved.Native)
            || SameDrive(saved.Joint.slerpDrive, saved.LastWritten));
    }

    /// <summary>
    /// Recognises a drive written by the island itself, using the records it keeps:
    /// OriginalMaximumForce's local x must equal the native force, and the single child names of
    /// FeetKneeJointId and LastActualMaximumForce must parse (invariant culture) to this joint's
    /// instance id and to the live maximum force. Spring and damper must still be native, and the
    /// needs-restore marker must be active.
    /// </summary>
    private static bool ExactLegacyFootWrite(
        FootBinding saved,
        LegacyPermit permit,
        JointDrive current)
    {
        Transform? original = permit.Island.Find(
            "NativeLoreStockMass/NativeLoreFootDrive/OriginalMaximumForce");
        Transform? written = permit.Island.Find(
            "NativeLoreStockMass/NativeLoreFootDrive/LastActualMaximumForce");
        Transform? joint = permit.Island.Find(
            "NativeLoreStockMass/NativeLoreFootDrive/FeetKneeJointId");
        if (!permit.Dirty.activeSelf || original == null || written == null
            || joint == null || written.childCount != 1 || joint.childCount != 1)
            return false;
        return original.localPosition.x == saved.Native.maximumForce
            && int.TryParse(joint.GetChild(0).name, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int id)
            && id == saved.Joint.GetInstanceID()
            && float.TryParse(written.GetChild(0).name, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value)
            && float.IsFinite(value) && current.maximumForce == value
            && current.positionSpring == saved.Native.positionSpring
            && current.positionDamper == saved.Native.positionDamper;
    }

    /// <summary>
    /// Checks that every held reference is still the object at its path. It also checks that
    /// enabling the lifetime only invokes the apply holder, disabling it only invokes the restore
    /// holder, and awake, start and destroy do nothing.
    /// </summary>
    private static bool LegacyMatches(LegacyPermit permit)
    {
        if (permit.Island == null || permit.Lifetime == null || permit.Apply == null
            || permit.Restore == null || permit.Dirty == null
            || permit.Island.Find(LegacyFootLifetime)
                != permit.Lifetime.transform
            || permit.Island.Find(
                    "NativeLoreStockMass/NativeLoreFootDrive/ApplyFootDriveOnlyAfterVerifiedPhysicalMass")
                != permit.Apply.transform
            || permit.Island.Find(
                    "NativeLoreStockMass/NativeLoreFootDrive/RestoreOwnedFootDrive")
                != permit.Restore.transform
            || permit.Island.Find("NativeLoreStockMass/NativeLoreFootDrive/OwnedFootDriveNeedsRestore")?.gameObject
                != permit.Dirty
            || !OneInvoke(permit.Lifetime._EnableEvent, permit.Apply)
            || !OneInvoke(permit.Lifetime._DisableEvent, permit.Restore)
            || !EmptyEvent(permit.Lifetime._AwakeEvent)
            || !EmptyEvent(permit.Lifetime._StartEvent)
            || !EmptyEvent(permit.Lifetime._DestroyEvent))
            return false;

        return true;
    }

    /// <summary>
    /// Exactly one persistent call to Invoke on the given holder with no arguments, and no dynamic
    /// calls; anything else makes the wiring unknown.
    /// </summary>
    private static bool OneInvoke(UltEvent evt, UltEventHolder target)
    {
        var calls = evt?._PersistentCalls;
        if (calls == null || calls.Count != 1 || evt!._DynamicCalls != null) return false;
        var call = calls[0];
        return call is not null && call.Target == target
            && call.MethodName == "Invoke"
            && (call.PersistentArguments == null
                || call.PersistentArguments.Length == 0);
    }

    /// <summary>
    /// Precedence makes this null, or else no dynamic calls and no persistent calls.
    /// </summary>
    private static bool EmptyEvent(UltEvent evt)
        => evt == null || evt._DynamicCalls == null
        && (evt._PersistentCalls == null || evt._PersistentCalls.Count == 0);

    /// <summary>
    /// Returns the joint to the native baseline only when it still holds exactly what this code
    /// wrote.
    /// </summary>
    private static void RestoreFootDrive(FootBinding saved)
    {
        if (!OwnsFoot(saved) || !SameDrive(saved.Joint.slerpDrive, saved.LastWritten)) return;
        saved.Joint.slerpDrive = saved.Native;
        saved.LastWritten = saved.Native;
    }

    /// <summary>
    /// Gives the lifecycle back. The lifetime is re-enabled only if its wiring still matches, it is
    /// currently off, and it was on when captured.
    /// </summary>
    private static void ReleaseLegacy(FootBinding saved)
    {
        LegacyPermit? permit = saved.Legacy;
        if (permit is null) return;
        saved.Legacy = null;
        if (!LegacyMatches(permit) || permit.Lifetime.enabled || !permit.WasEnabled) return;
        bool restoreDrive = OwnsFoot(saved);
        // Enabling runs the apply wiring, which can change the foot drive; the drive read here is
        // written back afterwards when it was owned and has changed.
        JointDrive expected = restoreDrive ? saved.Joint.slerpDrive : default;
        permit.Lifetime.enabled = true;
        if (restoreDrive && OwnsFoot(saved)
            && !SameDrive(saved.Joint.slerpDrive, expected))
            saved.Joint.slerpDrive = expected;
    }

    /// <summary>
    /// Always drops the foot binding, even when restoring it fails, so a stale joint is never
    /// touched again.
    /// </summary>
    private static void ReleaseFoot()
    {
        FootBinding? saved = foot;
        if (saved is null) return;
        try
        {
            RestoreFootDrive(saved);
            ReleaseLegacy(saved);
        }
        catch (Exception error)
        {
            Report(error);
        }
        finally
        {
            foot = null;
        }
    }

    private static void SetSupportDrive(Servo servo, JointDrive drive)
        => servo.SetYDriveBase(
            drive.positionSpring,
            drive.positionDamper,
            drive.maximumForce);

    /// <summary>
    /// Sums the non-kinematic rigidbody masses of the rig. Unlike StairStrength, it fails outright
    /// instead of falling back when a body is inactive, foreign or out of range, or when the set
    /// has fewer than 1 or more than 24 entries.
    /// </summary>
    private static bool TryReadRigMass(PhysicsRig physics, out float mass)
    {
        mass = 0f;
        HashSet<Rigidbody> bodies = physics.selfRbs;
        if (bodies == null || bodies.Count is < 1 or > 24) return false;

        HashSet<Rigidbody>.Enumerator enumerator = bodies.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Rigidbody rigidbody = enumerator.Current;
            if (rigidbody == null || !rigidbody.gameObject.activeInHierarchy
                || !rigidbody.transform.IsChildOf(physics.transform))
                return false;
            if (rigidbody.isKinematic) continue;
            if (!FinitePositive(rigidbody.mass, MaxSupportedMass)) return false;
            mass += rigidbody.mass;
        }

        return FinitePositive(mass, MaxSupportedMass);
    }

    /// <summary>
    /// Logs the raw equip state for a marked avatar once per avatar instance and arms the one-time
    /// readback in AfterEquip.
    /// </summary>
    private static void TraceEquipAttempt(PhysicsRig physics, Avatar avatar)
    {
        if (physics == null || avatar == null || avatar.transform.Find(ReleaseMarker) == null
            || loggedEquip == avatar.GetInstanceID()) return;
        loggedEquip = avatar.GetInstanceID();
        equipReadbackPending = true;
        RigManager? rig = physics.manager;
        Emit($"Kratos legs equip lower={avatar._strengthLower:G6}, manager={rig != null}, "
            + $"rig match={rig != null && rig.physicsRig == physics}, "
            + $"parent={rig != null && avatar.transform.IsChildOf(rig.transform)}, "
            + $"current={rig != null && rig.avatar == avatar}, "
            + $"queued={rig != null && rig._avatarOnDeck == avatar}.");
    }

    /// <summary>
    /// Logger exceptions are swallowed so that logging can never break a Harmony hook.
    /// </summary>
    private static void Emit(string message)
    {
        try { log?.Invoke(message); }
        catch { }
    }

    /// <summary>
    /// Returning the received exception leaves the original's outcome unchanged, while the lowered
    /// strength is still put back when the original throws.
    /// </summary>
    private static Exception? FinalizeCalibration(Exception? __exception, LowerStrengthScope? __state)
    {
        Restore(__state);
        return __exception;
    }

    /// <summary>
    /// Puts back the original strength only if the avatar still holds the applied value; if
    /// something else changed it meanwhile, that value is kept. Restored makes later calls do
    /// nothing.
    /// </summary>
    private static void Restore(LowerStrengthScope? scope)
    {
        if (scope is null || scope.Restored) return;
        try
        {
            Avatar? avatar = scope.Avatar;
            if (avatar != null && avatar._strengthLower == scope.Applied)
                avatar._strengthLower = scope.Original;
            scope.Restored = true;
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    /// <summary>
    /// Only the first error is logged until Uninstall clears the flag.
    /// </summary>
    private static void Report(Exception error)
    {
        if (warned) return;
        warned = true;
        try { log?.Invoke("Kratos experimental leg support skipped: "
            + error.GetBaseException().Message); }
        catch { }
    }

    /// <summary>
    /// Captured vertical-support ownership: the objects it must still match, the raw mass and drive
    /// that scaling starts from, and the last drive written, used to detect outside changes.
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

        public SupportBinding(RigManager rig, PhysicsRig physics, Avatar avatar,
            Servo servo, ConfigurableJoint joint, float rawMass, JointDrive native)
        {
            Rig = rig;
            Physics = physics;
            Avatar = avatar;
            Servo = servo;
            Joint = joint;
            RawMass = rawMass;
            Native = native;
            LastWritten = native;
        }
    }

    /// <summary>
    /// Remembers one lowering of an avatar's lower strength so that exactly that change can be
    /// undone once.
    /// </summary>
    private sealed class LowerStrengthScope
    {
        public readonly Avatar Avatar;
        public readonly float Original;
        public readonly float Applied;
        public bool Restored;

        public LowerStrengthScope(Avatar avatar, float original, float applied)
        {
            Avatar = avatar;
            Original = original;
            Applied = applied;
        }
    }

    /// <summary>
    /// Captured foot-drive ownership, with the island permit and once-only skip-log flags;
    /// LastWritten starts as the native drive.
    /// </summary>
    private sealed class FootBinding
    {
        public readonly RigManager Rig;
        public readonly PhysicsRig Physics;
        public readonly Avatar Avatar;
        public readonly ConfigurableJoint Joint;
        public readonly JointDrive Native;
        public JointDrive LastWritten;
        public LegacyPermit? Legacy;
        public bool LoggedLegacySkip;
        public bool LoggedForeignSkip;

        public FootBinding(RigManager rig, PhysicsRig physics, Avatar avatar,
            ConfigurableJoint joint, JointDrive native)
        {
            Rig = rig;
            Physics = physics;
            Avatar = avatar;
            Joint = joint;
            Native = native;
            LastWritten = native;
        }
    }

    /// <summary>
    /// Held control of an island's foot-drive lifecycle; WasEnabled decides whether releasing turns
    /// the lifetime back on.
    /// </summary>
    private sealed record LegacyPermit(
        Transform Island,
        LifeCycleEvents Lifetime,
        UltEventHolder Apply,
        UltEventHolder Restore,
        GameObject Dirty,
        bool WasEnabled);
}
