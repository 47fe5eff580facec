/*
 * Puts a BoneMenu page on Android with two buttons that sample the local player rig's grounding,
 * support, body mass and leg joint drive limits, then write them to the logger given to Install.
 * "Capture flat ground" keeps a snapshot as the baseline only when the rig is grounded on a
 * surface whose normal Y is at least 0.97. "Compare current slope" logs that baseline next to a
 * new sample, but only while the same rig and avatar instances are in use. A level unload clears
 * the baseline, and a level load rebuilds the page if BoneMenu's root page has changed. Values
 * that cannot be read or fall outside plausible ranges become null and print as "--".
 */
using System;
using System.Globalization;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class KratosUphillProbe
{
    /// <summary>
    /// Name of a child transform the avatar must have, or TryCapture rejects the sample.
    /// </summary>
    private const string ReleaseMarker = "KratosNativeRelease";
    /// <summary>
    /// Upper bound on the rig's self rigidbody count; an empty or larger set gives no mass.
    /// </summary>
    private const int MaximumBodies = 24;
    private const float MaximumMeasuredMass = 10010f;
    private static Action<string> log;
    private static Page root;
    private static Page page;
    /// <summary>
    /// Baseline from the last successful flat capture; null means none is valid.
    /// </summary>
    private static Snapshot? flat;

    internal static void Install(Action<string> logger)
    {
        // A non-null log doubles as the installed flag, so repeated calls do nothing; on other
        // platforms nothing is hooked.
        if (log != null || Application.platform != RuntimePlatform.Android)
            return;

        log = logger;
        Hooking.OnLevelLoaded += LevelLoaded;
        Hooking.OnLevelUnloaded += ClearBaseline;
        EnsureMenu();
    }

    internal static void Uninstall()
    {
        if (log == null)
            return;

        Hooking.OnLevelLoaded -= LevelLoaded;
        Hooking.OnLevelUnloaded -= ClearBaseline;
        // The page is removed from the root it was created under, which may differ from the
        // current Page.Root.
        if (page != null)
            root?.RemovePage(page);
        root = null;
        page = null;
        flat = null;
        log = null;
    }

    private static void LevelLoaded(LevelInfo ignored) => EnsureMenu();
    private static void ClearBaseline() => flat = null;

    private static void EnsureMenu()
    {
        Page current = Page.Root;
        // Nothing is rebuilt when there is no root or the page already hangs under this root;
        // otherwise the old page is detached before the new one is made.
        if (current == null || root == current)
            return;

        if (page != null)
            root?.RemovePage(page);

        root = current;
        page = root.CreatePage("Kratos uphill probe", Color.white, 0, true);
        page.CreateFunction("Capture flat ground", Color.white, CaptureFlat)
            .SetTooltip("Stand still on level ground while wearing Kratos.");
        page.CreateFunction("Compare current slope", Color.white, CaptureCurrent)
            .SetTooltip("Capture the owned rig on the ramp or stair and log both samples.");
    }

    private static void CaptureFlat()
    {
        // A grounded sample with normalY 0.98 is stored. A sample with 0.96, about 16 degrees of
        // tilt, fails and also clears any earlier baseline.
        if (TryCapture(out Snapshot snapshot)
            && snapshot.Grounded
            && snapshot.NormalY is { } normalY
            && normalY >= 0.97f)
        {
            flat = snapshot;
            log?.Invoke($"Kratos uphill probe flat: {snapshot}");
            return;
        }

        flat = null;
        log?.Invoke("Kratos uphill probe: stand on flat ground wearing Kratos to capture a baseline.");
    }

    private static void CaptureCurrent()
    {
        // Different instance IDs mean the rig or avatar was replaced since the baseline, so the
        // stale baseline is dropped instead of being compared.
        if (flat is not { } captured || !TryCapture(out Snapshot current)
            || current.RigId != captured.RigId || current.AvatarId != captured.AvatarId)
        {
            flat = null;
            log?.Invoke("Kratos uphill probe: capture flat ground first on this Kratos avatar.");
            return;
        }

        log?.Invoke($"Kratos uphill probe flat: {captured}");
        log?.Invoke($"Kratos uphill probe current: {current}");
    }

    private static bool TryCapture(out Snapshot snapshot)
    {
        snapshot = default;
        try
        {
            RigManager rig = Player.RigManager;
            if (rig == null || rig._avatarDirty || !rig.gameObject.activeInHierarchy)
                return false;

            Il2CppSLZ.VRMK.Avatar avatar = rig.avatar;
            PhysicsRig physics = rig.physicsRig;
            // Requires the avatar to sit under this rig and carry the marker, and the physics rig
            // to point back at the same manager and avatar.
            if (avatar == null || !avatar.gameObject.activeInHierarchy
                || !avatar.transform.IsChildOf(rig.transform)
                || avatar.transform.Find(ReleaseMarker) == null || physics == null
                || physics.manager != rig || physics.avatar != avatar)
                return false;

            PhysGrounder grounder = physics.physG;
            // Counts as grounded only if the grounder reports ground and the rig was not
            // ungrounded this frame.
            bool grounded = grounder != null && grounder.isGrounded
                && !physics.ungroundedThisFrame;
            float? normalY = grounder == null ? null : NormalizedGroundY(physics.grounderNormal);
            float? footMaximum = null;
            float? kneeXMaximum = null;
            float? kneeZMaximum = null;
            Rigidbody foot = physics.rbFeet;
            Rigidbody knee = physics.rbKnee;
            Rigidbody pelvis = physics.torso != null ? physics.torso.rbPelvis : null;
            ConfigurableJoint footKnee = physics._feetKneeJoint;
            ConfigurableJoint kneePelvis = physics._kneePelJoint;
            // Foot maximum is read only when the joint sits on the foot, connects to the knee and
            // uses slerp drive; otherwise it stays null.
            if (Connects(footKnee, foot, knee)
                && footKnee.rotationDriveMode == RotationDriveMode.Slerp)
                footMaximum = DriveMaximum(footKnee.slerpDrive);
            // The knee-pelvis joint is accepted whichever of the two bodies hosts it.
            if (Connects(kneePelvis, knee, pelvis) || Connects(kneePelvis, pelvis, knee))
            {
                kneeXMaximum = DriveMaximum(kneePelvis.xDrive);
                kneeZMaximum = DriveMaximum(kneePelvis.zDrive);
            }

            snapshot = new Snapshot(
                rig.GetInstanceID(), avatar.GetInstanceID(), physics.stepState, grounded,
                normalY, Range(physics.footSupported, 0f, 1.01f),
                MeasureMass(rig, physics), footMaximum, kneeXMaximum, kneeZMaximum);
            return true;
        }
        catch (Exception exception)
        {
            // Any exception while reading game objects is logged and treated as a failed capture,
            // with snapshot left at default.
            log?.Invoke("Kratos uphill probe read failed: " + exception.GetBaseException().Message);
            return false;
        }
    }

    private static bool Connects(ConfigurableJoint joint, Rigidbody host, Rigidbody connected) =>
        joint != null && host != null && connected != null
        && host != connected
        && joint.gameObject == host.gameObject
        && joint.connectedBody == connected;

    private static float? MeasureMass(RigManager rig, PhysicsRig physics)
    {
        float mass = default;
        HashSet<Rigidbody> bodies = physics.selfRbs;
        if (bodies == null || bodies.Count < 1 || bodies.Count > MaximumBodies)
            return null;

        Transform root = physics.transform;
        float total = 0f;
        var enumerator = bodies.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Rigidbody body = enumerator.Current;
            // A single invalid body voids the whole measurement: null, outside the physics rig,
            // owned by another rig, or mass outside 0.001 to 10000.
            if (body == null || !body.transform.IsChildOf(root)
                || body.GetComponentInParent<RigManager>() != rig
                || Range(body.mass, 0.001f, 10000f) is not { } bodyMass)
                return null;

            mass = bodyMass;
            // Inactive or kinematic bodies still pass validation but add nothing to the total.
            if (body.gameObject.activeInHierarchy && !body.isKinematic)
                total += mass;
        }
        // For example, 20 active bodies of 4 kg give 80; a total below 1 or above 10010 gives
        // null.
        return Range(total, 1f, MaximumMeasuredMass);
    }

    /// <summary>
    /// Negative or non-finite maximum forces, including infinity, give null.
    /// </summary>
    private static float? DriveMaximum(JointDrive drive) =>
        Range(drive.maximumForce, 0f, float.MaxValue);

    internal static float? NormalizedGroundY(Vector3 normal)
    {
        if (!float.IsFinite(normal.x) || !float.IsFinite(normal.y)
            || !float.IsFinite(normal.z))
            return null;

        // The squared length is computed in double so that large components cannot overflow. A
        // near-zero length gives null instead of a division. Example: (1,1,0) gives 1/√2 ≈ 0.7071.
        double length = (double)normal.x * normal.x + (double)normal.y * normal.y
            + (double)normal.z * normal.z;
        return !double.IsFinite(length) || length <= 1e-12
            ? null : Range((float)(normal.y / Math.Sqrt(length)), -1f, 1f);
    }

    /// <summary>
    /// Bounds are inclusive; NaN and infinities are rejected.
    /// </summary>
    private static float? Range(float number, float min, float max) =>
        !float.IsFinite(number) || number < min || number > max ? null : number;

    /// <summary>
    /// Five significant digits in invariant culture, so logs always use '.' as the decimal point.
    /// </summary>
    private static string Number(float? value) =>
        value?.ToString("G5", CultureInfo.InvariantCulture) ?? "--";

    private readonly record struct Snapshot(
        int RigId, int AvatarId, PhysicsRig.StepState Step, bool Grounded,
        float? NormalY, float? Support, float? Mass, float? FootMaximum,
        float? KneeXMaximum, float? KneeZMaximum)
    {
        /// <summary>
        /// The instance IDs are used only for comparison and are left out of the logged text.
        /// </summary>
        public override string ToString() =>
            $"{Step}, grounded={Grounded}, normalY={Number(NormalY)}, support={Number(Support)}, "
            + $"bodyKg={Number(Mass)}, footMax={Number(FootMaximum)}, kneeXMax={Number(KneeXMaximum)}, "
            + $"kneeZMax={Number(KneeZMaximum)}";
    }
}
