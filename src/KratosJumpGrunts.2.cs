/*
 * Replaces the local player's landing grunt with a takeoff grunt for a supported Kratos avatar,
 * using Harmony hooks on the rig's jump, its high-fall clip spawn and its collision handling. A
 * jump that starts on the ground is recorded around RemapRig.Jump. Update then waits for the
 * grounder to leave the ground within a short window and plays the avatar's high-fall clip itself.
 * All other high-fall spawns on that grounder are skipped. Any exception clears a shared enabled
 * flag, which turns every prefix into a no-op.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;

using BoneLib;
using HarmonyLib;

using System;
using System.Reflection;

using UnityEngine;

using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosJumpGrunts
{
    /// <summary>
    /// This is how long, in seconds, the grounder has to report airborne after a grounded jump
    /// call. A jump at Time.time 10.0 must lift off by 10.35 or it is dropped.
    /// </summary>
    private const float TakeoffWindow = 0.35f;
    private static Harmony hooks;
    private static Action<string> log;
    /// <summary>
    /// Holds the jump that is waiting for takeoff. A newer jump replaces it.
    /// </summary>
    private static PendingJump? pending;
    /// <summary>
    /// This is set only while Update's own HighFallClipSpawn call runs, so that BeforeLandingGrunt
    /// lets that call through.
    /// </summary>
    private static PhysGrounder playingJump;
    private static bool enabled;

    internal static void Install(Action<string> logger)
    {
        log = logger;
        Harmony local = new("example.kratos.jumpgrunts");

        try
        {
            MethodInfo jump = AccessTools.DeclaredMethod(typeof(RemapRig), nameof(RemapRig.Jump), Type.EmptyTypes);
            MethodInfo landing = AccessTools.DeclaredMethod(
                typeof(PhysGrounder), nameof(PhysGrounder.HighFallClipSpawn), [typeof(float), typeof(float)]);
            MethodInfo collision = AccessTools.DeclaredMethod(
                typeof(PhysGrounder), nameof(PhysGrounder.ProcessCollision), [typeof(Collision), typeof(bool)]);
            // A missing method makes the null-conditional comparison true, so an absent method and
            // a changed signature both reach the catch.
            if (jump?.ReturnType != typeof(void) || landing?.ReturnType != typeof(void)
                || collision?.ReturnType != typeof(void))
                throw new MissingMethodException("Verified jump or high-fall voice API unavailable.");

            local.Patch(jump,
                prefix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(CheckJump)),
                postfix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(QueueJump)));
            local.Patch(landing,
                prefix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(BeforeLandingGrunt)));
            local.Patch(collision,
                prefix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(BeforeCollision)),
                finalizer: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(RestoreCollisionVolume)));

            hooks = local;
            enabled = true;
            logger("Kratos jump grunts installed for confirmed takeoff.");
        }
        catch (Exception error)
        {
            // Removes any patches applied before the failure.
            local.UnpatchSelf();
            Disable(error);
        }
    }

    internal static void Uninstall()
    {
        enabled = false;
        pending = null;
        hooks?.UnpatchSelf();
        hooks = null;
        log = null;
    }

    /// <summary>
    /// This Harmony prefix records a candidate jump only for the local Kratos player's remap rig,
    /// with jumping enabled and the grounder on the ground. The postfix receives the record through
    /// __state.
    /// </summary>
    private static void CheckJump(RemapRig __instance, out PendingJump? __state)
    {
        __state = null;
        if (!enabled)
            return;

        try
        {
            if (__instance && __instance.jumpEnabled && TryLocalKratos(out RigManager rig, out Avatar avatar,
                    out PhysGrounder grounder) && __instance == rig.remapHeptaRig
                && __instance.manager == rig && grounder.isGrounded)
                __state = new PendingJump(__instance, avatar, grounder, Time.time + TakeoffWindow);
        }
        catch (Exception error)
        {
            Disable(error);
        }
    }

    /// <summary>
    /// __runOriginal is false when another prefix skipped Jump, and then nothing is queued.
    /// Otherwise Update runs at once in case the grounder has already left the ground.
    /// </summary>
    private static void QueueJump(PendingJump? __state, bool __runOriginal)
    {
        if (enabled && __runOriginal && __state is { } jump)
        {
            pending = jump;
            Update();
        }
    }

    internal static void Update()
    {
        if (pending is not { } jump)
            return;

        try
        {
            // A destroyed grounder or a passed deadline drops the jump silently.
            if (!jump.Grounder || Time.time > jump.TakeoffDeadline)
            {
                pending = null;
                return;
            }
            // The grounder is still on the ground, so keep waiting for a later Update call.
            if (jump.Grounder.isGrounded)
                return;

            // Pending is cleared before playback, so each jump plays at most once even when the
            // checks below fail.
            pending = null;
            // If the avatar, rig or grounder has changed since the jump, nothing plays.
            if (!TryLocalKratos(out RigManager rig, out Avatar avatar, out PhysGrounder grounder)
                || avatar != jump.Avatar || rig.remapHeptaRig != jump.Rig
                || grounder != jump.Grounder)
                return;

            // For example, a multiplier of 1.6 becomes 1, while 0 or NaN fails the next test and
            // nothing plays.
            float gain = Mathf.Clamp01(grounder.highFallVolumeMult);
            if (!(gain > 0f))
                return;
            playingJump = grounder;
            grounder.HighFallClipSpawn(gain, 1f);
        }
        catch (Exception error)
        {
            Disable(error);
        }
        finally
        {
            // This is reset on every path, so later high-fall spawns are filtered again.
            playingJump = null;
        }
    }

    /// <summary>
    /// Returning false skips the original spawn, so the local Kratos grounder gets high-fall clips
    /// only from Update. Other grounders, and the error path, keep the game's clip.
    /// </summary>
    private static bool BeforeLandingGrunt(PhysGrounder __instance)
    {
        if (!enabled || playingJump == __instance)
            return true;

        try
        {
            return !TryLocalKratos(out _, out _, out PhysGrounder grounder) || grounder != __instance;
        }
        catch (Exception error)
        {
            Disable(error);
            return true;
        }
    }

    /// <summary>
    /// The multiplier is zeroed only when the second ProcessCollision argument is true and the
    /// local Kratos grounder is airborne. The old value reaches the finalizer through __state, and
    /// a multiplier that is already zero is left alone.
    /// </summary>
    private static void BeforeCollision(PhysGrounder __instance, bool __1, out float? __state)
    {
        __state = null;
        if (!enabled || !__1)
            return;

        try
        {
            if (!__instance.isGrounded && TryLocalKratos(out _, out _, out PhysGrounder grounder)
                && grounder == __instance)
            {
                float gain = grounder.highFallVolumeMult;
                if (gain == 0f)
                    return;
                __state = gain;
                grounder.highFallVolumeMult = 0f;
            }
        }
        catch (Exception error)
        {
            Disable(error);
        }
    }

    /// <summary>
    /// This Harmony finalizer runs even if ProcessCollision throws, and it ignores enabled, so the
    /// multiplier is restored after Disable as well. Returning __exception unchanged lets any error
    /// propagate.
    /// </summary>
    private static Exception RestoreCollisionVolume(PhysGrounder __instance, float? __state, Exception __exception)
    {
        if (__state is { } gain)
        {
            try
            {
                __instance.highFallVolumeMult = gain;
            }
            catch (Exception error)
            {
                Disable(error);
            }
        }
        return __exception;
    }

    /// <summary>
    /// This succeeds only for a living, settled local rig that wears a supported avatar. Its
    /// grounder must belong to its physics rig, and its high-fall-onto-feet clip must have the
    /// Kratos grunt name. The outputs may be set even when it returns false.
    /// </summary>
    private static bool TryLocalKratos(out RigManager rig, out Avatar avatar, out PhysGrounder grounder)
    {
        rig = Player.RigManager;
        avatar = rig ? rig.avatar : null;
        grounder = null;
        if (!rig || !avatar || rig._avatarDirty || !rig.health || !rig.health.alive || rig.health.deathIsImminent
            || !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
            return false;
        PhysicsRig physics = rig.physicsRig;
        grounder = physics ? physics.physG : null;
        if (!grounder || grounder.physRig != physics)
            return false;
        var sound = avatar.highFallOntoFeet;
        return sound && sound.name == "KratosLandingGrunts";
    }

    /// <summary>
    /// The patches stay installed but do nothing once enabled is false. GetBaseException gives the
    /// innermost cause for the log.
    /// </summary>
    private static void Disable(Exception error)
    {
        enabled = false;
        pending = null;
        log?.Invoke("Kratos jump grunts unavailable: " + error.GetBaseException().Message);
    }

    /// <summary>
    /// Update compares this snapshot from the jump prefix with the current rig.
    /// </summary>
    private readonly record struct PendingJump(RemapRig Rig, Avatar Avatar, PhysGrounder Grounder,
        float TakeoffDeadline);
}
