/*
 * Raises the local avatar's upper and lower strength to a value chosen by level, but only while
 * the equipped avatar and its owned cleanup island report a valid, ready session. Update polls
 * about four times a second and hands off to Reconcile. Reconcile writes strength again whenever
 * the rig, avatar, physics rig, level or calibration revision changes. Harmony hooks on
 * PhysicsRig.SetAvatar and CalibrateJoints count calibrations of the local rig that are in
 * progress, so Reconcile waits until none are running, and they mark a physics rig whose
 * calibration threw. Install must run before Update does anything, and Uninstall resets all of
 * this shared state.
 */
using System;
using System.Diagnostics;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosCompanionStrength
{
    private static Harmony? hooks;
    private static Action<string>? log;
    private static long nextCheck;
    private static int calibrationDepth, calibrationRevision, appliedRevision = -1, appliedLevel;
    private static RigManager? appliedRig;
    private static Avatar? appliedAvatar;
    private static PhysicsRig? appliedPhysics, failedPhysics;
    private static float nativeUpper, nativeLower;
    private static bool warned;
    /// <summary>
    /// Levels 2 to 5 map to fixed strengths, for example level 3 gives 5E8f. Level 1 and every
    /// other value give 0, which Reconcile takes to mean the avatar keeps, or gets back, its native
    /// strength.
    /// </summary>
    internal static float StrengthForLevel(int level) => level switch { 2 => 2.5E8f, 3 => 5E8f, 4 => 1E9f, 5 => 2E9f, _ => 0f };
    /// <summary>
    /// Returns true only when every check passes. On false the outputs may be partly filled, and
    /// level is 0 or whatever the failed parse left, so callers must ignore them.
    /// </summary>
    internal static bool TryGetEquippedLevel(out RigManager? rig, out Avatar? avatar, out PhysicsRig? physics, out int level)
    {
        rig = Player.RigManager;
        avatar = null;
        physics = null;
        level = 0;
        // Unity's implicit bool conversion rejects destroyed objects as well as null ones. Dying
        // players, avatars still being swapped and avatars the mod does not support all stop here.
        if (!rig || rig._avatarDirty || !rig.health || !rig.health.alive || rig.health.deathIsImminent || !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
            return false;
        avatar = rig.avatar;
        physics = rig.physicsRig;
        // The avatar needs an active child named KratosNativeRelease, and the physics rig must
        // point back at this same avatar and manager.
        if (!avatar || !avatar.gameObject.activeInHierarchy || !avatar.transform.Find("KratosNativeRelease") || !physics || physics.avatar != avatar || physics.manager != rig)
            return false;
        Transform? island = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics);
        // NumberStyles.None accepts digits only, so a value such as " 3" or "+3" fails to parse.
        // Each flag must also match the value given, so Busy must be false and Ready must be true.
        return island && int.TryParse(KratosPunchMod.Record(island, "SelectedLevel"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out level)
            && level is >= 1 and <= 5
            && KratosPunchMod.Flag(island, "OwnerValid", true) && KratosPunchMod.Flag(island, "Ready", true) && KratosPunchMod.Flag(island, "SessionActive", true)
            && KratosPunchMod.Flag(island, "SessionValid", true) && KratosPunchMod.Flag(island, "Busy", false) && KratosPunchMod.Flag(island, "DeathPending", false)
            && KratosPunchMod.Flag(island, "InternalHeightTransition", false);
    }
    internal static void Install(Action<string> logger)
    {
        // A second call does nothing. On any platform other than Android, hooks stays null, so
        // Update and both hooks never act.
        if (hooks != null || Application.platform != RuntimePlatform.Android) return;
        Harmony patches = new("norletec.kratos.companionstrength");
        try
        {
            foreach (string method in new[] { "SetAvatar", "CalibrateJoints" })
            {
                System.Reflection.MethodInfo? target = AccessTools.DeclaredMethod(typeof(PhysicsRig), method, [typeof(Avatar)]);
                // If a method is missing or does not return void, this throws, and the catch below
                // removes any patch already applied.
                if (target?.ReturnType != typeof(void)) throw new MissingMethodException(method);
                // The prefix runs first and the finalizer runs last, so the depth count wraps
                // every other patch on the same method.
                patches.Patch(target,
                    prefix: new HarmonyMethod(typeof(KratosCompanionStrength), nameof(BeginCalibration)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(KratosCompanionStrength), nameof(EndCalibration)) { priority = Priority.Last });
            }
            // The fields are set only after both patches succeed.
            hooks = patches;
            log = logger;
            nextCheck = 0;
            logger("Kratos companion strength ready; native Calm and completed calibration are preserved.");
        }
        catch (Exception exception)
        {
            patches.UnpatchSelf();
            logger("Kratos companion strength unavailable: " + exception.GetBaseException().Message);
        }
    }
    internal static void Uninstall()
    {
        hooks?.UnpatchSelf();
        hooks = null;
        log = null;
        nextCheck = 0;
        calibrationDepth = calibrationRevision = 0;
        appliedRevision = -1;
        appliedLevel = 0;
        appliedRig = null;
        appliedAvatar = null;
        appliedPhysics = failedPhysics = null;
        warned = false;
    }
    /// <summary>
    /// __state records whether this call was counted, so EndCalibration lowers the depth only for
    /// calls that raised it. Calls on any rig other than the local one are ignored.
    /// </summary>
    private static void BeginCalibration(PhysicsRig __instance, out bool __state)
    {
        RigManager? rig = Player.RigManager;
        __state = hooks != null && rig && __instance && rig.physicsRig == __instance && __instance.manager == rig;
        if (__state) ++calibrationDepth;
    }
    private static Exception? EndCalibration(PhysicsRig __instance, Exception? __exception, bool __state)
    {
        if (__state)
        {
            // Math.Max stops the count from going below zero.
            calibrationDepth = Math.Max(0, calibrationDepth - 1);
            if (__exception == null)
            {
                // A new revision makes the next Reconcile write strength again, even for an
                // unchanged rig, avatar and level. A failed physics rig is cleared only when the
                // outermost calibration succeeds.
                ++calibrationRevision;
                if (calibrationDepth == 0) failedPhysics = null;
            }
            else failedPhysics = __instance;
        }
        // Returning the exception rethrows it unchanged to the caller.
        return __exception;
    }
    internal static void Update()
    {
        if (hooks == null) return;
        long now = Stopwatch.GetTimestamp();
        if (now < nextCheck) return;
        // Stopwatch.Frequency is ticks per second, so dividing by 4 spaces the checks a quarter
        // second apart.
        nextCheck = now + Stopwatch.Frequency / 4;
        Reconcile();
    }
    private static void Reconcile()
    {
        try
        {
            if (calibrationDepth != 0 || !TryGetEquippedLevel(out RigManager? rig, out Avatar? avatar, out PhysicsRig? physics, out int level) || physics == failedPhysics) return;
            // Nothing has changed since the last write, so the method returns without touching the
            // avatar.
            if (rig == appliedRig && avatar == appliedAvatar && physics == appliedPhysics && level == appliedLevel && calibrationRevision == appliedRevision) return;
            float value = StrengthForLevel(level), written = avatar == appliedAvatar ? StrengthForLevel(appliedLevel) : 0f;
            // While a boost written here is still on the avatar, its native strength is the one
            // remembered before that boost; level 1 puts it back, and otherwise writes nothing.
            // Its state is still recorded below, so it is not checked again on every poll.
            bool boosted = written > 0 && avatar._strengthUpper == written && avatar._strengthLower == written;
            if (value > 0 && !boosted) { nativeUpper = avatar._strengthUpper; nativeLower = avatar._strengthLower; }
            if (value > 0) avatar._strengthUpper = avatar._strengthLower = value;
            else if (boosted) { avatar._strengthUpper = nativeUpper; avatar._strengthLower = nativeLower; }
            appliedRig = rig; appliedAvatar = avatar; appliedPhysics = physics; appliedLevel = level; appliedRevision = calibrationRevision;
        }
        catch (Exception exception)
        {
            // Only the first failure is logged, until Uninstall resets warned.
            if (warned) return;
            warned = true;
            log?.Invoke("Kratos strength reconcile deferred: " + exception.GetBaseException().Message);
        }
    }
}
