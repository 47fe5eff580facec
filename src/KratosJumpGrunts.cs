/*
 * Plays the avatar's high-fall voice clip when the local player physically leaves the ground after
 * an engine jump, and blocks the engine's own high-fall clip for that grounder. A prefix on
 * RemapRig.Jump snapshots an eligible jump, its postfix stores it as pending, and Update confirms
 * takeoff within a short window and plays the clip. The playingJump field lets that one
 * self-issued clip pass the blocking prefix. Any exception turns the feature off through Disable.
 */
using HarmonyLib;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using System.Reflection;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

// Marks intent at the verified jump branch and confirms the physical
// takeoff in Update so a halted jump cannot emit a stale vocal.
internal static class KratosJumpGrunts
{
    /// <summary>
    /// Seconds allowed for takeoff: a jump at Time.time 10.0 gets deadline 10.35, so an Update at
    /// 10.4 discards it unplayed.
    /// </summary>
    private const float TakeoffWindow = 0.35f;
    private static HarmonyLib.Harmony? hooks;
    private static Action<string>? log;
    /// <summary>
    /// Only one jump waits at a time; a newer jump overwrites it.
    /// </summary>
    private static PendingJump? pending;
    /// <summary>
    /// Non-null only while Update's own HighFallClipSpawn call runs, so BeforeLandingGrunt lets
    /// that call through.
    /// </summary>
    private static PhysGrounder? playingJump;
    private static bool enabled;

    internal static void Install(Action<string> logger)
    {
        log = logger;
        HarmonyLib.Harmony patches = new("norletec.kratos.jumpgrunts");
        try
        {
            MethodInfo? jump = AccessTools.DeclaredMethod(typeof(RemapRig), nameof(RemapRig.Jump), Type.EmptyTypes);
            MethodInfo? play = AccessTools.DeclaredMethod(
                typeof(PhysGrounder),
                nameof(PhysGrounder.HighFallClipSpawn),
                [typeof(float), typeof(float)]);
            MethodInfo? collision = AccessTools.DeclaredMethod(
                typeof(PhysGrounder),
                nameof(PhysGrounder.ProcessCollision),
                [typeof(UnityEngine.Collision), typeof(bool)]);
            // A missing method gives a null ReturnType, which also fails the void test, so absent
            // and changed signatures both end in the catch.
            if (jump?.ReturnType != typeof(void) || play?.ReturnType != typeof(void) || collision?.ReturnType != typeof(void))
            {
                throw new MissingMethodException("Verified jump or high-fall voice API unavailable.");
            }
            patches.Patch(jump, prefix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(CheckJump)),
                postfix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(QueueJump)));
            patches.Patch(play, prefix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(BeforeLandingGrunt)));
            patches.Patch(collision,
                prefix: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(BeforeCollision)),
                finalizer: new HarmonyMethod(typeof(KratosJumpGrunts), nameof(RestoreCollisionVolume)));
            // Stored only after all three patches succeed; on failure UnpatchSelf removes whatever
            // was applied before the throw.
            hooks = patches;
            enabled = true;
            logger("Kratos jump grunts installed for confirmed takeoff.");
        }
        catch (Exception error)
        {
            patches.UnpatchSelf();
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
    /// Passes a PendingJump to the postfix through __state only for the local player's own remap
    /// rig, with jumping enabled and the grounder on the ground at call time.
    /// </summary>
    private static void CheckJump(RemapRig __instance, out PendingJump? __state)
    {
        __state = null;
        if (!enabled)
        {
            return;
        }
        try
        {
            if (!__instance || !__instance.jumpEnabled ||
                !TryLocalKratos(out RigManager? rig, out Avatar? avatar, out PhysGrounder? grounder) ||
                rig == null || avatar == null || grounder == null)
            {
                return;
            }
            if (__instance != rig.remapHeptaRig || __instance.manager != rig ||
                !grounder.isGrounded)
            {
                return;
            }
            // Mark the real engine JUMP only. Finish it if it causes takeoff.
            __state = new PendingJump(__instance, avatar, grounder, Time.time + TakeoffWindow);
        }
        catch (Exception error)
        {
            Disable(error);
        }
    }

    /// <summary>
    /// __runOriginal is false when some prefix skipped Jump, so nothing is queued; the immediate
    /// Update catches a takeoff already visible after the original ran.
    /// </summary>
    private static void QueueJump(PendingJump? __state, bool __runOriginal)
    {
        if (enabled && __runOriginal && __state.HasValue)
        {
            pending = __state.Value;
            Update();
        }
    }

    /// <summary>
    /// Keeps the jump while grounded and before the deadline; the first call that sees it airborne
    /// clears it and plays once if avatar, rig and grounder are unchanged.
    /// </summary>
    internal static void Update()
    {
        if (pending is not PendingJump marked)
        {
            return;
        }
        try
        {
            if (!marked.Grounder ||
                Time.time > marked.TakeoffDeadline)
            {
                pending = null;
                return;
            }
            if (marked.Grounder.isGrounded)
            {
                return;
            }
            pending = null;
            if (!TryLocalKratos(out RigManager? rig, out Avatar? avatar, out PhysGrounder? grounder) ||
                rig == null || avatar != marked.Avatar ||
                rig.remapHeptaRig != marked.Rig || grounder != marked.Grounder)
            {
                return;
            }
            // A multiplier of 1.4 plays at 1; zero or negative skips playback.
            float volume = Mathf.Clamp01(grounder.highFallVolumeMult);
            if (!(volume > 0f))
            {
                return;
            }
            playingJump = grounder;
            grounder.HighFallClipSpawn(volume, 1f);
        }
        catch (Exception error)
        {
            Disable(error);
        }
        finally
        {
            // Reset even after an exception so later engine calls are blocked again.
            playingJump = null;
        }
    }

    /// <summary>
    /// Returning false skips the engine clip only for the local grounder; an error lets the clip
    /// play.
    /// </summary>
    private static bool BeforeLandingGrunt(PhysGrounder __instance)
    {
        if (!enabled || playingJump == __instance)
        {
            return true;
        }
        try
        {
            return !TryLocalKratos(out RigManager? _, out Avatar? _, out PhysGrounder? grounder) ||
                grounder != __instance;
        }
        catch (Exception error)
        {
            Disable(error);
            return true;
        }
    }

    /// <summary>
    /// __1 binds ProcessCollision's second argument; only when it is true and the local grounder is
    /// airborne is the multiplier saved and zeroed for the call.
    /// </summary>
    private static void BeforeCollision(PhysGrounder __instance, bool __1, out float? __state)
    {
        __state = null;
        if (!enabled || !__1)
        {
            return;
        }
        try
        {
            if (__instance.isGrounded ||
                !TryLocalKratos(out RigManager? _, out Avatar? _, out PhysGrounder? grounder) ||
                grounder != __instance)
            {
                return;
            }
            float volume = grounder.highFallVolumeMult;
            if (volume == 0f)
            {
                return;
            }
            __state = volume;
            grounder.highFallVolumeMult = 0f;
        }
        catch (Exception error)
        {
            Disable(error);
        }
    }

    /// <summary>
    /// Runs even if ProcessCollision throws and ignores enabled, so a zeroed multiplier is restored
    /// after Disable; returning __exception rethrows the original error.
    /// </summary>
    private static Exception? RestoreCollisionVolume(
        PhysGrounder __instance, float? __state, Exception? __exception)
    {
        if (__state.HasValue)
        {
            try
            {
                __instance.highFallVolumeMult = __state.Value;
            }
            catch (Exception error)
            {
                Disable(error);
            }
        }
        return __exception;
    }

    /// <summary>
    /// Succeeds only for a living local rig with a settled, supported avatar, a grounder owned by
    /// its physics rig and the expected highFallOntoFeet name; outs may be set on false.
    /// </summary>
    private static bool TryLocalKratos(out RigManager? rig, out Avatar? avatar, out PhysGrounder? grounder)
    {
        rig = BoneLib.Player.RigManager;
        avatar = rig ? rig.avatar : null;
        grounder = null;
        if (!rig || !avatar || rig._avatarDirty || !rig.health || !rig.health.alive ||
            rig.health.deathIsImminent ||
            !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
        {
            return false;
        }
        PhysicsRig physicsRig = rig.physicsRig;
        grounder = physicsRig ? physicsRig.physG : null;
        if (!grounder || grounder.physRig != physicsRig)
        {
            return false;
        }
        AudioVarianceData landingSound = avatar.highFallOntoFeet;
        return landingSound && landingSound.name == "KratosLandingGrunts";
    }

    /// <summary>
    /// Patches stay installed; each hook checks enabled and passes through.
    /// </summary>
    private static void Disable(Exception error)
    {
        enabled = false;
        pending = null;
        log?.Invoke("Kratos jump grunts unavailable: " + error.GetBaseException().Message);
    }

    private readonly record struct PendingJump(
        RemapRig Rig, Avatar Avatar, PhysGrounder Grounder, float TakeoffDeadline);
}
