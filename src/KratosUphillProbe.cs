/*
 * Adds a two-button menu page, on Android only, that reads the local player's rig physics into a
 * Snapshot and logs it. The first button keeps a snapshot as the flat baseline only when the rig
 * is grounded and the ground normal is close to vertical. The second button logs that baseline
 * beside a fresh snapshot, but only while the rig and avatar instance IDs still match. A level
 * unload clears the baseline, and each level load rebuilds the page when the root menu page has
 * changed. Every read checks how the rig, avatar and joints are wired, and turns non-finite or
 * out-of-range numbers into null, which the log shows as "--".
 */
using System;
using System.Globalization;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosUphillProbe
{
    private const string ReleaseMarker = "KratosNativeRelease";
    private const int MaximumBodies = 24;
    private const float MaximumMeasuredMass = 10010f; // Finite plausibility bound only.
    /// <summary>
    /// log doubles as the installed flag: Install returns early while it is set, and Uninstall does
    /// nothing while it is null.
    /// </summary>
    private static Action<string>? log;
    private static Page? root;
    private static Page? page;
    /// <summary>
    /// Baseline from the last accepted flat capture; it becomes null after a level unload, a
    /// rejected flat capture or a mismatched comparison.
    /// </summary>
    private static Snapshot? flat;

    internal static void Install(Action<string> logger)
    {
        if (log != null || Application.platform != RuntimePlatform.Android) { return; }
        log = logger;
        Hooking.OnLevelLoaded += LevelLoaded;
        Hooking.OnLevelUnloaded += ClearBaseline;
        EnsureMenu();
    }

    internal static void Uninstall()
    {
        if (log == null) { return; }
        Hooking.OnLevelLoaded -= LevelLoaded;
        Hooking.OnLevelUnloaded -= ClearBaseline;
        // Detaches the page from the root it was created under before dropping the references, so
        // a later Install does not add a second page.
        if (page != null) { root?.RemovePage(page); }
        root = null;
        page = null;
        flat = null;
        log = null;
    }

    private static void LevelLoaded(LevelInfo _) => EnsureMenu();
    private static void ClearBaseline() => flat = null;

    private static void EnsureMenu()
    {
        Page? current = Page.Root;
        // Skips when no root exists yet, or when the page already lives under this same root, so
        // repeated level loads do not stack duplicate pages.
        if (current == null || root == current) { return; }
        // A new root means the old page hangs off a stale root, so it is detached there first.
        if (page != null) { root?.RemovePage(page); }
        root = current;
        page = root.CreatePage("Kratos uphill probe", Color.white);
        page.CreateFunction("Capture flat ground", Color.white, CaptureFlat)
            .SetTooltip("Stand still on level ground while wearing Kratos.");
        page.CreateFunction("Compare current slope", Color.white, CaptureCurrent)
            .SetTooltip("Capture the owned rig on the ramp or stair and log both samples.");
    }

    private static void CaptureFlat()
    {
        // normalY of at least .97 means the ground tilts at most about 14 degrees from level (acos
        // .97 ≈ 14.1°).
        if (TryCapture(out Snapshot snapshot)
            && snapshot.Grounded
            && snapshot.NormalY is { } normalY
            && normalY >= .97f)
        {
            flat = snapshot;
            log?.Invoke("Kratos uphill probe flat: " + snapshot);
            return;
        }
        // A rejected capture also discards any older baseline, so a later comparison can never use
        // one taken somewhere else.
        flat = null;
        log?.Invoke("Kratos uphill probe: stand on flat ground wearing Kratos to capture a baseline.");
    }

    private static void CaptureCurrent()
    {
        // Instance IDs tie the comparison to the same rig and avatar objects; after an avatar swap
        // the IDs differ and the baseline is dropped.
        if (flat is not { } baseline
            || !TryCapture(out Snapshot current)
            || current.RigId != baseline.RigId
            || current.AvatarId != baseline.AvatarId)
        {
            flat = null;
            log?.Invoke("Kratos uphill probe: capture flat ground first on this Kratos avatar.");
            return;
        }
        log?.Invoke("Kratos uphill probe flat: " + baseline);
        log?.Invoke("Kratos uphill probe current: " + current);
    }

    private static bool TryCapture(out Snapshot snapshot)
    {
        snapshot = default;
        try
        {
            RigManager? rig = Player.RigManager;
            // Any missing or inactive object, a set _avatarDirty flag, or an avatar without a
            // ReleaseMarker child under this rig fails the capture rather than reading partial
            // data.
            if (!rig || rig._avatarDirty || !rig.gameObject.activeInHierarchy) { return false; }
            Avatar? avatar = rig.avatar;
            PhysicsRig? physics = rig.physicsRig;
            if (!avatar || !avatar.gameObject.activeInHierarchy
                || !avatar.transform.IsChildOf(rig.transform)
                || !avatar.transform.Find(ReleaseMarker))
            {
                return false;
            }
            if (!physics || physics.manager != rig || physics.avatar != avatar) { return false; }

            PhysGrounder? grounder = physics.physG;
            // ungroundedThisFrame overrides isGrounded, so a frame that lost contact counts as not
            // grounded.
            bool grounded = grounder && grounder.isGrounded && !physics.ungroundedThisFrame;
            // Without a grounder the normal stays null, which also makes CaptureFlat reject the
            // sample.
            float? normalY = grounder ? NormalizedGroundY(physics.grounderNormal) : null;
            float? footMax = null;
            float? kneeXMax = null;
            float? kneeZMax = null;

            Rigidbody? foot = physics.rbFeet;
            Rigidbody? knee = physics.rbKnee;
            Rigidbody? pelvis = physics.torso ? physics.torso.rbPelvis : null;
            ConfigurableJoint? footJoint = physics._feetKneeJoint;
            ConfigurableJoint? kneeJoint = physics._kneePelJoint;
            // The foot maximum is read only when the feet-knee joint sits on the foot, connects to
            // the knee and uses Slerp mode, because Unity applies slerpDrive only in that mode.
            if (Connects(footJoint, foot, knee) && footJoint!.rotationDriveMode == RotationDriveMode.Slerp)
            {
                footMax = DriveMaximum(footJoint.slerpDrive);
            }
            // The knee joint is accepted with either the knee or the pelvis as host; its x and z
            // drives are read whatever the drive mode.
            if (Connects(kneeJoint, knee, pelvis) || Connects(kneeJoint, pelvis, knee))
            {
                kneeXMax = DriveMaximum(kneeJoint!.xDrive);
                kneeZMax = DriveMaximum(kneeJoint.zDrive);
            }

            // Support passes only from 0 to 1.01; any other value, or a non-finite one, is stored
            // as null.
            snapshot = new Snapshot(
                rig.GetInstanceID(),
                avatar.GetInstanceID(),
                physics.stepState,
                grounded,
                normalY,
                Range(physics.footSupported, 0f, 1.01f),
                MeasureMass(rig, physics),
                footMax,
                kneeXMax,
                kneeZMax);
            return true;
        }
        catch (Exception error)
        {
            // Any exception from these reads is logged with its innermost message and counts as a
            // failed capture.
            log?.Invoke("Kratos uphill probe read failed: " + error.GetBaseException().Message);
            return false;
        }
    }

    /// <summary>
    /// True only when all three exist, the two bodies differ, the joint is on the host's GameObject
    /// and its connectedBody is the other body.
    /// </summary>
    private static bool Connects(ConfigurableJoint? joint, Rigidbody? host, Rigidbody? connected) =>
        joint && host && connected
        && host != connected
        && joint!.gameObject == host!.gameObject
        && joint.connectedBody == connected;

    private static float? MeasureMass(RigManager rig, PhysicsRig physics)
    {
        Il2CppSystem.Collections.Generic.HashSet<Rigidbody>? bodies = physics.selfRbs;
        // An empty set or one with more than MaximumBodies bodies yields no mass at all.
        if (bodies == null || bodies.Count is < 1 or > MaximumBodies) { return null; }
        Transform physicsRoot = physics.transform;
        float total = 0f;
        foreach (Rigidbody? rigidbody in bodies)
        {
            // One body that is missing, outside the physics root, owned by another RigManager, or
            // with a mass outside 0.001 to 10000 voids the whole total instead of skewing it.
            if (!rigidbody
                || !rigidbody!.transform.IsChildOf(physicsRoot)
                || rigidbody.GetComponentInParent<RigManager>() != rig
                || Range(rigidbody.mass, .001f, 10000f) is not { } mass)
            {
                return null;
            }
            // Inactive or kinematic bodies pass the checks but add nothing; masses 10, 20 and a
            // kinematic 5 total 30.
            if (rigidbody.gameObject.activeInHierarchy && !rigidbody.isKinematic) { total += mass; }
        }
        // The sum must land between 1 and MaximumMeasuredMass, so a rig whose bodies are all
        // kinematic totals 0 and returns null.
        return Range(total, 1f, MaximumMeasuredMass);
    }

    /// <summary>
    /// Any finite non-negative maximumForce passes, float.MaxValue included.
    /// </summary>
    private static float? DriveMaximum(JointDrive drive) => Range(drive.maximumForce, 0f, float.MaxValue);

    /// <summary>
    /// Returns the y part of the unit-length normal: (0, 2, 0) gives 1 and (1, 1, 0) gives about
    /// 0.7071.
    /// </summary>
    internal static float? NormalizedGroundY(Vector3 normal)
    {
        if (!float.IsFinite(normal.x) || !float.IsFinite(normal.y) || !float.IsFinite(normal.z)) { return null; }
        // The squared length is summed in double so that large float components do not overflow; a
        // length at or below 1e-12 has no usable direction.
        double length = (double)normal.x * normal.x + (double)normal.y * normal.y + (double)normal.z * normal.z;
        if (!double.IsFinite(length) || length <= 1e-12d) { return null; }
        return Range((float)(normal.y / Math.Sqrt(length)), -1f, 1f);
    }

    private static float? Range(float number, float min, float max) =>
        float.IsFinite(number) && number >= min && number <= max ? number : null;
    /// <summary>
    /// Five significant digits in the invariant culture, so 1234.567 logs as 1234.6 and null logs
    /// as "--".
    /// </summary>
    private static string Number(float? value) => value?.ToString("G5", CultureInfo.InvariantCulture) ?? "--";

    private readonly record struct Snapshot(
        int RigId,
        int AvatarId,
        PhysicsRig.StepState Step,
        bool Grounded,
        float? NormalY,
        float? Support,
        float? Mass,
        float? FootMaximum,
        float? KneeXMaximum,
        float? KneeZMaximum)
    {
        public override string ToString() =>
            Step + ", grounded=" + Grounded
            + ", normalY=" + Number(NormalY)
            + ", support=" + Number(Support)
            + ", bodyKg=" + Number(Mass)
            + ", footMax=" + Number(FootMaximum)
            + ", kneeXMax=" + Number(KneeXMaximum)
            + ", kneeZMax=" + Number(KneeZMaximum);
    }
}
