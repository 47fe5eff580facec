/*
 * Removes parts of a supported avatar's temporary diagnostic wiring on Android and puts them back
 * when the rig or avatar changes, on Uninstall, or after a failure. Update runs at most every
 * quarter second. It tracks the current rig and avatar, gives each new pair a budget of polls, and
 * calls TrimMenuDiagnostics and TrimLegacyLift until they report done. Event edits go through
 * KeepPrefix, which swaps an UltEvent's persistent-call list for a shortened copy and records both
 * lists in an EventEdit. Restore undoes an edit only while that shortened list is still in place,
 * and ResetAvatar also re-enables the muted sampler and constraint.
 */
using System;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

// Quest-only performance trims on Kratos's temporary diagnostics:
//
//   hidden readout constraint
//   debug sampler
//   formatted controller text rows after the menu input calls
//   legacy lift observer
//
// The menu input calls and the body mass checks stay. Every edit is undone
// when the rig or avatar changes.
internal static class KratosQuestPerformance
{
    private const string MenuPollPath =
        "KratosNativeMenuIntegration_DRAFT/LeftStickHoldClock/ControllerPoll";
    private const string DebugRoot = "TEMPORARY_NativeStartupReadout";
    private const string DebugSampler = "TEMPORARY_LeftMenuInputSampler";
    /// <summary>
    /// Number of throttled polls each rig and avatar pair gets; at four polls a second, 24 allows
    /// about six seconds for the avatar's objects to appear.
    /// </summary>
    private const int BindAttempts = 24;

    /// <summary>
    /// Null acts as the off switch: Update does nothing until Install sets it, and Uninstall or a
    /// caught failure clears it.
    /// </summary>
    private static Action<string> log;
    private static long nextCheck;
    private static Avatar currentAvatar;
    private static RigManager currentRig;
    private static GameObject mutedSampler;
    private static Behaviour mutedConstraint;
    private static EventEdit inputEdit;
    private static EventEdit legacyLiftEdit;
    private static int attempts;
    /// <summary>
    /// Set once the menu trim reports done and once the constraint has been examined; ResetAvatar
    /// clears both so a new avatar is checked again.
    /// </summary>
    private static bool menuChecked;
    private static bool constraintChecked;

    internal static void Install(Action<string> logger)
    {
        // Only Android (Quest) builds get these trims.
        if (Application.platform != RuntimePlatform.Android) return;
        // On other platforms log stays null, so Update never does anything there.
        log = logger;
    }

    internal static void Uninstall()
    {
        // Edits are undone before the logger is cleared, so restore failures can still be
        // reported.
        ResetAvatar();
        log = null;
    }

    internal static void Update()
    {
        if (log is null) return;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (now < nextCheck) return;
        // Frequency is ticks per second, so a quarter of it spaces checks 250 ms apart whatever
        // the frame rate.
        nextCheck = now + System.Diagnostics.Stopwatch.Frequency / 4;
        try
        {
            var rig = Player.RigManager;
            var avatar = rig ? rig.avatar : null;
            // A new rig or avatar undoes every edit on the old pair before the new pair is tracked
            // with a full retry budget.
            if (rig != currentRig || avatar != currentAvatar)
            {
                ResetAvatar();
                currentRig = rig;
                currentAvatar = avatar;
                attempts = BindAttempts;
            }
            else if (inputEdit is not null
                     && (!inputEdit.Owner
                         || inputEdit.Owner.UpdateEvent?._PersistentCalls?.Pointer
                             != inputEdit.After.Pointer))
            {
                // The owner was destroyed or other code replaced the shortened list, so the edit
                // is dropped without restoring and the menu trim is retried with a fresh budget.
                inputEdit = null;
                menuChecked = false;
                attempts = BindAttempts;
            }
            // No attempt is made while the budget is spent, the rig or avatar is missing or
            // destroyed, the avatar is still dirty, or the crate barcode is not supported; these
            // returns do not use up attempts.
            if (attempts <= 0 || !rig || avatar == null || !avatar
                || rig._avatarDirty
                || !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)) return;
            attempts--;
            // TrimMenuDiagnostics returns false only while the poll component is missing or
            // disabled, so only that case is retried.
            if (!menuChecked) menuChecked = TrimMenuDiagnostics(avatar);
            // A null result means the layout did not match yet, so the lift trim is tried again on
            // each poll while attempts remain.
            if (legacyLiftEdit is null && KratosLoreLift.IsInstalled)
                legacyLiftEdit = TrimLegacyLift(rig, avatar);
        }
        catch (Exception exception)
        {
            // Any unexpected error undoes what was applied and clears log, which turns Update off
            // until Install runs again.
            ResetAvatar();
            log?.Invoke("Kratos performance changes skipped: "
                        + exception.GetBaseException().Message);
            log = null;
        }
    }

    /// <summary>
    /// Returns true when the avatar needs no further menu check: no readout exists, the poll layout
    /// did not match, or the trim was applied.
    /// </summary>
    private static bool TrimMenuDiagnostics(Avatar avatar)
    {
        var root = avatar.transform;
        var readout = root.Find(DebugRoot);
        if (!readout) return true;
        // Kratos names its hidden startup rows, so this is an identified
        // instance check, not a broad feature query: it activates only if
        // those exact labels exist.
        MuteHiddenReadoutConstraint(readout);

        var sampler = root.Find(DebugSampler);
        var debugSamples = sampler
            ? sampler.GetComponent<UpdateEvents>()
            : null;
        var debugCalls = debugSamples ? debugSamples.UpdateEvent?._PersistentCalls : null;
        // The sampler is hidden only when it is active and its event matches the exact 21-call
        // shape, starting with the three menu queries and ending with the StatusLeftMenu write;
        // the mutedSampler check stops a later match from overwriting the remembered object.
        if (!mutedSampler && sampler && sampler.gameObject.activeSelf
            && debugCalls is not null && debugCalls.Count == 21
            && debugCalls[0].MethodName == "GetAppMenu"
            && debugCalls[1].MethodName == "GetMenuButton"
            && debugCalls[2].MethodName == "GetMenuTap"
            && IsDiagnosticText(debugCalls[20], readout, "StatusLeftMenu"))
        {
            mutedSampler = sampler.gameObject;
            mutedSampler.SetActive(false);
        }

        var pollObject = root.Find(MenuPollPath);
        var input = pollObject != null ? pollObject.GetComponent<UpdateEvents>() : null;
        // A missing, destroyed or disabled poll component returns false so a later poll can try
        // again.
        if (input == null || !input || !input.enabled) return false;
        var inputEvent = input.UpdateEvent;
        var calls = inputEvent?._PersistentCalls;
        // Any deviation from the six-call layout returns true and leaves the event untouched;
        // calls 2 to 5 are the readout writes after GetAppMenu and the LeftStickHeld SetBool.
        if (calls is null || calls.Count != 6
            || calls[0].MethodName != "GetAppMenu"
            || calls[1].MethodName != "SetBool"
            || calls[1].PersistentArguments.Length != 2
            || calls[1].PersistentArguments[0].String != "LeftStickHeld"
            || !CallsTarget(calls[2], "SetActive",
                            readout.Find("InputTrueSample"))
            || !CallsTarget(calls[3], "get_activeSelf",
                            readout.Find("InputEverTrue"))
            || !calls[4].MethodName.EndsWith(".Format", StringComparison.Ordinal)
            || !IsDiagnosticText(calls[5], readout, "Status5"))
            return true;

        // A prefix of two keeps GetAppMenu and the SetBool and drops the four readout calls.
        inputEdit = KeepPrefix(input, inputEvent, calls, 2);
        log?.Invoke("Kratos retired the hidden controller diagnostics "
                    + "and kept both menu input calls.");
        return true;
    }

    private static void MuteHiddenReadoutConstraint(Transform diagnostic)
    {
        // The flag is set before the lookup, so a failure below is not retried on every poll.
        if (constraintChecked) return;
        constraintChecked = true;
        try
        {
            var head = diagnostic.Find("HeadPositionAndRotation_NoHeadScale");
            var readout = head != null
                ? head.Find("TEMPORARY Native Stage Readout")
                : null;
            // The null check catches a missing child; the bool check catches a destroyed one.
            if (readout is null || !readout) return;
            // Both types are resolved by name, and the constraint is only
            // disabled while the readout text itself is disabled.
            var canvasType = Il2CppSystem.Type.GetType(
                "UnityEngine.Canvas, UnityEngine.UIModule",
                false);
            var constraintType = Il2CppSystem.Type.GetType(
                "UnityEngine.Animations.ParentConstraint, "
                + "UnityEngine.AnimationModule",
                false);
            // GetType with false returns null rather than throwing when a type cannot be found,
            // and then nothing is changed.
            if (canvasType is null || constraintType is null) return;
            var canvas = readout.gameObject.GetComponent(canvasType)
                ?.TryCast<Behaviour>();
            // head cannot be null here because readout was found under it.
            var constraint = head!.gameObject.GetComponent(constraintType)
                ?.TryCast<Behaviour>();
            if (canvas && !canvas.enabled && constraint is not null && constraint
                && constraint.enabled)
            {
                // Remembered so ResetAvatar can enable it again.
                mutedConstraint = constraint;
                constraint.enabled = false;
                log?.Invoke("Kratos stopped head tracking for its hidden "
                            + "startup diagnostic.");
            }
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos hidden constraint unchanged: "
                        + exception.GetBaseException().Message);
        }
    }

    // Drops only the trailing legacy observer call; the body mass checks stay.
    private static EventEdit TrimLegacyLift(RigManager rig, Avatar avatar)
    {
        var physics = rig.physicsRig;
        var island = physics ? KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics)
            : null;
        var mass = island != null ? island.Find("NativeLoreStockMass") : null;
        // Returning null makes Update retry on later polls until the mass object exists.
        if (mass is null || !mass) return null;
        var legacy = mass.Find("NativeLoreGrugLiftStrength");
        // Inactive is false for a missing path, so both NeedsSupportRemoval objects must exist and
        // be inactive.
        if (!legacy || !Inactive(legacy, "L/NeedsSupportRemoval")
            || !Inactive(legacy, "R/NeedsSupportRemoval")) return null;
        var publisher = mass.Find("StockMassApplied/PollLightArmsAfterNativeDistribution");
        var component = publisher != null ? publisher.GetComponent<UpdateEvents>() : null;
        var updateEvent = component ? component.LateUpdateEvent : null;
        var calls = updateEvent?._PersistentCalls;
        // The trim proceeds only if the last two LateUpdate calls activate the verified-mass check
        // and then the legacy ReadStockHoldEdgesAfterMass object.
        if (component == null || !component || updateEvent is null || calls is null
            || calls.Count < 2
            || !CallsTarget(calls[calls.Count - 2], "SetActive",
                mass.Find("NativeLoreLightArmsMass/CheckOnlyActiveVerifiedLoreMass"))
            || !CallsTarget(calls[calls.Count - 1], "SetActive",
                legacy.Find("ReadStockHoldEdgesAfterMass"))) return null;

        // With five calls, for example, the first four are kept and only the final SetActive on
        // the legacy object is dropped.
        var edit = KeepPrefix(component, updateEvent, calls, calls.Count - 1);
        log?.Invoke("Kratos retired the legacy lift observer"
                    + " and kept the body mass checks.");
        return edit;
    }

    private static bool Inactive(Transform root, string path)
    {
        var transform = root.Find(path);
        // A missing or destroyed transform converts to false, so it never counts as inactive.
        return transform && !transform.gameObject.activeSelf;
    }

    /// <summary>
    /// A missing or destroyed target never matches, and the call must target exactly that
    /// GameObject.
    /// </summary>
    private static bool CallsTarget(PersistentCall call, string method,
        Transform target) => target && call.MethodName == method
        && call.Target == target.gameObject;

    private static bool IsDiagnosticText(PersistentCall call, Transform diagnostic,
        string row)
    {
        // TryCast yields null when the target is not a Component, which fails the check.
        var text = call.Target?.TryCast<UnityEngine.Component>();
        return call.MethodName == "set_text" && text
            && text.gameObject.name == row && text.transform.IsChildOf(diagnostic);
    }

    // One exact persistent-call edit: enough to undo and verify it.
    private sealed record EventEdit(UpdateEvents Owner, UltEvent Event,
        Il2CppSystem.Collections.Generic.List<PersistentCall> Before,
        Il2CppSystem.Collections.Generic.List<PersistentCall> After);

    // Replaces the event's calls with the first count of them, keeping the
    // original list so the edit can be restored.
    private static EventEdit KeepPrefix(UpdateEvents owner, UltEvent source,
        Il2CppSystem.Collections.Generic.List<PersistentCall> before, int count)
    {
        // The original list is replaced, not modified, so Before still holds every call for
        // Restore; callers check that count is below the list's length.
        var replacement = new Il2CppSystem.Collections.Generic.List<PersistentCall>();
        for (var i = 0; i < count; i++) replacement.Add(before[i]);
        var edit = new EventEdit(owner, source, before, replacement);
        source._PersistentCalls = replacement;
        return edit;
    }

    private static void Restore(EventEdit edit)
    {
        if (edit is null) return;
        try
        {
            // Native pointers are compared, not wrapper objects: the original list goes back only
            // if the owner is alive and the event still holds the exact shortened list, so a list
            // swapped in by other code is left alone.
            if (edit.Owner
                && edit.Event._PersistentCalls?.Pointer == edit.After.Pointer)
                edit.Event._PersistentCalls = edit.Before;
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos diagnostic restore skipped: "
                        + exception.GetBaseException().Message);
        }
    }

    private static void ResetAvatar()
    {
        Restore(inputEdit);
        Restore(legacyLiftEdit);
        inputEdit = null;
        legacyLiftEdit = null;
        // The fields are copied and cleared before re-enabling, so the state is reset even if
        // reactivation throws.
        var activeSampler = mutedSampler;
        var activeConstraint = mutedConstraint;
        mutedSampler = null;
        mutedConstraint = null;
        menuChecked = false;
        constraintChecked = false;
        // Forgetting the rig and avatar gives the next poll a fresh budget, also after Uninstall or
        // a failure.
        currentRig = null;
        currentAvatar = null;
        // A destroyed readout tree fails these checks, so nothing is restored
        // on objects that no longer exist.
        try { if (activeSampler) activeSampler.SetActive(true); }
        catch (Exception exception)
        {
            log?.Invoke("Kratos debug sampler restore skipped: "
                        + exception.GetBaseException().Message);
        }
        try { if (activeConstraint) activeConstraint.enabled = true; }
        catch (Exception exception)
        {
            log?.Invoke("Kratos hidden constraint restore skipped: "
                        + exception.GetBaseException().Message);
        }
    }
}
