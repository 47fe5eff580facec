/*
 * On Android only, this code polls the local player's rig and, for a supported avatar, switches
 * off a hidden diagnostic sampler and head constraint. It also shortens two UltEvent
 * persistent-call lists so trailing debug calls stop running while the leading input and mass
 * calls stay. Update runs its checks about four times a second, and a change of rig or avatar
 * makes ResetAvatar put back every saved list, object and component before a fresh budget of bind
 * attempts starts. Each list edit is kept as an EventEdit, and Restore swaps the old list back
 * only while the event still holds the list this code installed. Install must run first for Update
 * to act, and Uninstall undoes everything and stops polling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppUltEvents;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosQuestPerformance
{
    private const string MenuPollPath =
        "KratosNativeMenuIntegration_DRAFT/LeftStickHoldClock/ControllerPoll";
    private const string DebugRoot = "TEMPORARY_NativeStartupReadout";
    private const string DebugSampler = "TEMPORARY_LeftMenuInputSampler";
    /// <summary>
    /// Number of ready polls per avatar during which binding is retried; at the quarter-second
    /// spacing this spans at least six seconds.
    /// </summary>
    private const int BindAttempts = 24;
    /// <summary>
    /// Also serves as the on switch: null before Install, off Android, after Uninstall, or after an
    /// unexpected failure, and Update then does nothing.
    /// </summary>
    private static Action<string> log;
    /// <summary>
    /// Stopwatch tick count before which Update returns without checking.
    /// </summary>
    private static long nextCheck;
    private static Avatar currentAvatar;
    private static RigManager currentRig;
    /// <summary>
    /// Remembers exactly what was switched off so ResetAvatar can switch those same objects back
    /// on.
    /// </summary>
    private static GameObject mutedSampler;
    private static Behaviour mutedConstraint;
    private static EventEdit inputEdit;
    private static EventEdit legacyLiftEdit;
    private static int attempts;
    /// <summary>
    /// Set once the menu trim reaches a final answer, so later polls skip it until the avatar
    /// resets.
    /// </summary>
    private static bool menuChecked;
    private static bool constraintChecked;

    internal static void Install(Action<string> logger)
    {
        if (Application.platform != RuntimePlatform.Android)
            return;
        log = logger;
    }

    internal static void Uninstall()
    {
        ResetAvatar();
        log = null;
    }

    internal static void Update()
    {
        // Local copy lets the catch block still report after log is cleared.
        Action<string> emit = log;
        if (emit is null)
            return;
        long now = Stopwatch.GetTimestamp();
        if (now < nextCheck)
            return;
        // A quarter of Frequency gives 250 ms; with a Frequency of 10,000,000 the next check is
        // 2,500,000 ticks later.
        nextCheck = now + Stopwatch.Frequency / 4;

        try
        {
            RigManager rig = Player.RigManager;
            Avatar avatar = rig ? rig.avatar : null;
            // A new rig or avatar, including one becoming null, undoes all edits on the old one
            // and restarts the attempt budget.
            if (rig != currentRig || avatar != currentAvatar)
            {
                ResetAvatar();
                currentRig = rig;
                currentAvatar = avatar;
                attempts = BindAttempts;
            }
            else if (inputEdit is not null &&
                     (!inputEdit.Owner ||
                      inputEdit.Owner.UpdateEvent?._PersistentCalls?.Pointer !=
                          inputEdit.After.Pointer))
            {
                // The owner is gone or its list is no longer ours, so the edit is dropped without
                // restoring and the menu trim is tried again.
                inputEdit = null;
                menuChecked = false;
                attempts = BindAttempts;
            }

            // The budget is only spent on polls where a supported avatar is fully loaded.
            if (attempts <= 0 || !rig || avatar is null || !avatar ||
                rig._avatarDirty || !KratosPunchMod.IsSupportedAvatar(
                    rig.AvatarCrate?.Barcode?.ID))
            {
                return;
            }
            attempts--;
            // False only while the polling component is missing or disabled, so this repeats until
            // attempts run out.
            if (!menuChecked)
                menuChecked = TrimMenuDiagnostics(avatar);
            // A null result means the lift objects were not found yet, so it is retried on later
            // polls.
            if (legacyLiftEdit is null && KratosLoreLift.IsInstalled)
                legacyLiftEdit = TrimLegacyLift(rig, avatar);
        }
        catch (Exception error)
        {
            // Any unexpected error undoes all changes, and clearing log keeps Update idle until
            // Install runs again.
            ResetAvatar();
            emit?.Invoke("Kratos performance changes skipped: " +
                         error.GetBaseException().Message);
            log = null;
        }
    }

    private static bool TrimMenuDiagnostics(Avatar avatar)
    {
        Transform avatarRoot = avatar.transform;
        Transform diagnostic = avatarRoot.Find(DebugRoot);
        // No readout root means there is nothing to trim, so true stops retries.
        if (!diagnostic)
            return true;
        MuteHiddenReadoutConstraint(diagnostic);

        Transform sampler = avatarRoot.Find(DebugSampler);
        UpdateEvents samplerEvents = sampler
            ? sampler.GetComponent<UpdateEvents>()
            : null;
        UltEvent samplerEvent = samplerEvents ? samplerEvents.UpdateEvent : null;
        Il2CppSystem.Collections.Generic.List<PersistentCall> samplerCalls =
            samplerEvent?._PersistentCalls;
        // The sampler is disabled only when its event has exactly 21 calls, starting with the
        // three menu reads and ending with a StatusLeftMenu text write under the diagnostic root;
        // any other shape is left running.
        if (!mutedSampler && sampler && sampler.gameObject.activeSelf &&
            samplerCalls is not null && samplerCalls.Count == 21 &&
            samplerCalls[0].MethodName == "GetAppMenu" &&
            samplerCalls[1].MethodName == "GetMenuButton" &&
            samplerCalls[2].MethodName == "GetMenuTap" &&
            IsDiagnosticText(samplerCalls[20], diagnostic, "StatusLeftMenu"))
        {
            mutedSampler = sampler.gameObject;
            mutedSampler.SetActive(false);
        }

        Transform poll = avatarRoot.Find(MenuPollPath);
        UpdateEvents polling = poll
            ? poll.GetComponent<UpdateEvents>()
            : null;
        // False lets Update retry, since the polling object may be enabled later.
        if (polling is null || !polling || !polling.enabled)
            return false;

        UltEvent source = polling.UpdateEvent;
        Il2CppSystem.Collections.Generic.List<PersistentCall> before =
            source?._PersistentCalls;
        // Any shape other than the expected six calls returns true, so this avatar is left alone
        // and not retried.
        if (before is null || before.Count != 6 ||
            before[0].MethodName != "GetAppMenu" ||
            before[1].MethodName != "SetBool" ||
            before[1].PersistentArguments.Length != 2 ||
            before[1].PersistentArguments[0].String != "LeftStickHeld" ||
            !CallsTarget(before[2], "SetActive",
                diagnostic.Find("InputTrueSample")) ||
            !CallsTarget(before[3], "get_activeSelf",
                diagnostic.Find("InputEverTrue")) ||
            !before[4].MethodName.EndsWith(".Format",
                StringComparison.Ordinal) ||
            !IsDiagnosticText(before[5], diagnostic, "Status5"))
        {
            return true;
        }

        // Count 2 keeps GetAppMenu and the LeftStickHeld SetBool and drops the sample toggle, the
        // activeSelf read, the Format call and the text write.
        inputEdit = KeepPrefix(polling, source, before, 2);
        log?.Invoke("Kratos retired the hidden controller diagnostics and kept both menu input calls.");
        return true;
    }

    private static void MuteHiddenReadoutConstraint(Transform diagnostic)
    {
        // Runs at most once per avatar even when it finds nothing; ResetAvatar clears the flag.
        if (constraintChecked)
            return;
        constraintChecked = true;
        try
        {
            Transform head = diagnostic.Find(
                "HeadPositionAndRotation_NoHeadScale");
            Transform readout = head
                ? head.Find("TEMPORARY Native Stage Readout")
                : null;
            if (readout is null || !readout)
                return;

            // Types are resolved by assembly-qualified name, and the false argument gives null
            // instead of an exception when one is missing.
            Il2CppSystem.Type canvasType = Il2CppSystem.Type.GetType(
                "UnityEngine.Canvas, UnityEngine.UIModule",
                false);
            Il2CppSystem.Type constraintType = Il2CppSystem.Type.GetType(
                "UnityEngine.Animations.ParentConstraint, UnityEngine.AnimationModule",
                false);
            if (canvasType is null || constraintType is null)
                return;

            Behaviour canvas = readout.gameObject.GetComponent(canvasType)
                ?.TryCast<Behaviour>();
            Behaviour constraint = head.gameObject.GetComponent(constraintType)
                ?.TryCast<Behaviour>();
            // Acts only when the readout canvas is already disabled, so tracking stops only for a
            // readout nobody can see.
            if (canvas && !canvas.enabled && constraint && constraint.enabled)
            {
                mutedConstraint = constraint;
                constraint.enabled = false;
                log?.Invoke("Kratos stopped head tracking for its hidden startup diagnostic.");
            }
        }
        catch (Exception error)
        {
            log?.Invoke("Kratos hidden constraint unchanged: " +
                        error.GetBaseException().Message);
        }
    }

    private static EventEdit TrimLegacyLift(RigManager rig, Avatar avatar)
    {
        PhysicsRig physics = rig.physicsRig;
        Transform island = physics
            ? KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics)
            : null;
        Transform mass = island ? island.Find("NativeLoreStockMass") : null;
        // Null tells Update the lift is not found yet, so it tries again.
        if (!mass)
            return null;
        Transform legacy = mass.Find("NativeLoreGrugLiftStrength");
        // Both NeedsSupportRemoval children must exist and be inactive, or the lift edit is
        // skipped.
        if (!legacy ||
            !Inactive(legacy, "L/NeedsSupportRemoval") ||
            !Inactive(legacy, "R/NeedsSupportRemoval"))
        {
            return null;
        }

        Transform observer = mass.Find(
            "StockMassApplied/PollLightArmsAfterNativeDistribution");
        UpdateEvents owner = observer
            ? observer.GetComponent<UpdateEvents>()
            : null;
        UltEvent source = owner ? owner.LateUpdateEvent : null;
        Il2CppSystem.Collections.Generic.List<PersistentCall> before =
            source?._PersistentCalls;
        // The last two calls must switch exactly these two objects, or the list is left unchanged.
        if (owner is null || !owner || source is null || before is null ||
            before.Count < 2 ||
            !CallsTarget(before[before.Count - 2], "SetActive",
                mass.Find("NativeLoreLightArmsMass/CheckOnlyActiveVerifiedLoreMass")) ||
            !CallsTarget(before[before.Count - 1], "SetActive",
                legacy.Find("ReadStockHoldEdgesAfterMass")))
        {
            return null;
        }
        // Keeps every call except the last; a list of 5 keeps 4 and drops only the
        // ReadStockHoldEdgesAfterMass toggle.
        EventEdit edit = KeepPrefix(owner, source, before, before.Count - 1);
        log?.Invoke("Kratos retired the legacy lift observer and kept the body mass checks.");
        return edit;
    }

    private static bool Inactive(Transform root, string path)
    {
        Transform child = root.Find(path);
        // A missing child counts as not inactive, which blocks the edit.
        return child && !child.gameObject.activeSelf;
    }

    private static bool CallsTarget(PersistentCall call, string method,
        Transform target)
    {
        // A missing target never matches, even when the method name does.
        return target && call.MethodName == method &&
               call.Target == target.gameObject;
    }

    private static bool IsDiagnosticText(PersistentCall call,
        Transform diagnostic, string row)
    {
        // Targets that are not components become null and fail the check.
        Component component = call.Target
            ?.TryCast<Component>();
        return call.MethodName == "set_text" && component &&
               component.gameObject.name == row &&
               component.transform.IsChildOf(diagnostic);
    }

    private static EventEdit KeepPrefix(UpdateEvents owner, UltEvent source,
        Il2CppSystem.Collections.Generic.List<PersistentCall> before,
        int count)
    {
        // A new list leaves the original untouched, so it can be put back as is.
        Il2CppSystem.Collections.Generic.List<PersistentCall> after = new();
        for (int i = 0; i < count; i++)
            after.Add(before[i]);
        EventEdit edit = new(owner, source, before, after);
        // Installed only after the edit record exists, and its pointer is what later checks
        // compare against.
        source._PersistentCalls = after;
        return edit;
    }

    private static void Restore(EventEdit edit)
    {
        if (edit is null)
            return;
        try
        {
            // Restores only while the owner is alive and the event still holds our list, compared
            // by native pointer, so a list set elsewhere is never overwritten.
            if (edit.Owner &&
                edit.Event._PersistentCalls?.Pointer ==
                    edit.After.Pointer)
            {
                edit.Event._PersistentCalls = edit.Before;
            }
        }
        catch (Exception error)
        {
            log?.Invoke("Kratos diagnostic restore skipped: " +
                        error.GetBaseException().Message);
        }
    }

    private static void ResetAvatar()
    {
        Restore(inputEdit);
        Restore(legacyLiftEdit);
        // Fields are cleared before objects are reactivated, so a throw during reactivation still
        // leaves clean state for the next avatar.
        inputEdit = null;
        legacyLiftEdit = null;
        GameObject sampler = mutedSampler;
        Behaviour constraint = mutedConstraint;
        mutedSampler = null;
        mutedConstraint = null;
        menuChecked = false;
        constraintChecked = false;
        // Forgetting the rig and avatar gives the next poll a fresh budget, also after Uninstall or
        // a failure.
        currentRig = null;
        currentAvatar = null;
        try
        {
            if (sampler)
                sampler.SetActive(true);
        }
        catch (Exception error)
        {
            log?.Invoke("Kratos debug sampler restore skipped: " +
                        error.GetBaseException().Message);
        }
        try
        {
            if (constraint)
                constraint.enabled = true;
        }
        catch (Exception error)
        {
            log?.Invoke("Kratos hidden constraint restore skipped: " +
                        error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Owner is checked for liveness, Event is written to, Before is put back and After identifies
    /// the installed list.
    /// </summary>
    private sealed record EventEdit(UpdateEvents Owner, UltEvent Event,
        Il2CppSystem.Collections.Generic.List<PersistentCall> Before,
        Il2CppSystem.Collections.Generic.List<PersistentCall> After);
}
