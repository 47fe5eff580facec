/*
 * Adds a live height preview to a supported avatar's saved menu, polled from Update at most ten
 * times a second. When the player's rig and avatar qualify, Bind takes over three height events,
 * the slider and two press pointers, and records everything it changes in one Binding. After that,
 * the up, down and slider controls only move Preview. A press inside the cloned Apply control
 * commits Preview through KratosHeightRequest. Release undoes every recorded change whenever the
 * rig or avatar changes, binding fails or Uninstall runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosHeightMenuPreview
{
    private const string MenuPath = "KratosNativeMenuIntegration_DRAFT", HeightPath = "NativeHeightCoordinator/", InterfacePath = "IntegrationInterfaces_UNCONNECTED/";
    /// <summary>
    /// Heights are whole inches: 76 is 6ft 4in, 92 is 7ft 8in and 120 is 10ft 0in.
    /// </summary>
    private const int Minimum = 76, Normal = 92, Maximum = 120;
    /// <summary>
    /// The slider runs from 0 to 16, and its midpoint 8 stands for Normal, so each half of the
    /// track has its own scale.
    /// </summary>
    private const float SliderMidpoint = 8, SliderMaximum = 16;
    private static Action<string>? log;
    private static RigManager? observedRig;
    private static Avatar? observedAvatar;
    private static Binding? binding;
    /// <summary>
    /// Holds Stopwatch ticks; Update does nothing before this time.
    /// </summary>
    private static long nextCheck;
    /// <summary>
    /// Caps the Bind calls made for one rig and avatar pair, so a menu that never validates isn't
    /// searched forever.
    /// </summary>
    private static int attempts;

    internal static void Install(Action<string> logger) => log = logger;

    /// <summary>
    /// Release runs first because it still needs log to report failed cleanup steps before log is
    /// cleared.
    /// </summary>
    internal static void Uninstall()
    {
        Release();
        observedRig = null;
        observedAvatar = null;
        attempts = 0;
        nextCheck = 0;
        log = null;
    }

    internal static void Update()
    {
        long now = Stopwatch.GetTimestamp();
        if (log is null || now < nextCheck) return;
        // Frequency / 10 ticks is one tenth of a second.
        nextCheck = now + Stopwatch.Frequency / 10;

        try
        {
            RigManager? rig = Player.RigManager;
            Avatar? avatar = rig ? rig.avatar : null;
            // A new rig or avatar, including null, drops the old binding and allows 40 fresh Bind
            // tries.
            if (rig != observedRig || avatar != observedAvatar)
            {
                Release();
                observedRig = rig;
                observedAvatar = avatar;
                attempts = 40;
            }

            if (binding is { } current)
            {
                // The menu counts as open only while its open-state flag is active and the panel
                // is visible in the hierarchy.
                bool open = current.Open.activeSelf && current.Panel.activeInHierarchy;
                // The branches run in order of priority. A measured height that no longer matches
                // Applied is adopted and shown. A menu that has just closed falls back to the
                // applied height. While the menu is open and no native slider drag holds the
                // lease, a slider that has drifted from Preview is put back.
                if (TryMeasuredInches(current.Avatar, out int measured) && measured != current.Applied)
                {
                    current.Applied = measured;
                    Preview(current, measured, snap: true);
                }
                else if (current.WasOpen && !open)
                    Preview(current, current.Applied, snap: true);
                else if (open && !current.SliderLease.activeSelf && current.Slider.value != SliderValue(current.Preview))
                    current.Slider.SetValueWithoutNotify(SliderValue(current.Preview));
                current.WasOpen = open;
                return;
            }

            // Bind is tried only for a settled, supported avatar, and each try uses up one
            // attempt, whether or not it succeeds.
            if (attempts <= 0 || !rig || !avatar || rig!._avatarDirty ||
                !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID) ||
                !KratosHeightRequest.IsSupported(avatar))
                return;

            attempts--;
            Bind(rig, avatar!);
        }
        catch (Exception ex)
        {
            // A failure stops further attempts until the rig or avatar changes, and Release undoes
            // any partial changes.
            Release();
            attempts = 0;
            log?.Invoke("Kratos height preview unavailable: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Returns without changing anything unless every expected object, layout and event wiring is
    /// found. Once binding is set, any later exception is left to Update's catch, whose Release
    /// undoes the recorded work.
    /// </summary>
    private static void Bind(RigManager rig, Avatar avatar)
    {
        Transform? menu = avatar.transform.Find(MenuPath);
        if (!menu || !KratosHeightMenuHandoff.TryFindMenuCommand(menu, out _, out GameObject panel) ||
            !TryMeasuredInches(avatar, out int measured))
            return;

        Transform panelTransform = panel.transform;
        Slider? slider = Part<Slider>(panelTransform, "HeightSlider");
        Text? heading = Part<Text>(panelTransform, "CurrentHeightHeading");
        Text? value = Part<Text>(panelTransform, "HeightValue");
        Text? minimum = Part<Text>(panelTransform, "HeightMinimum");
        Text? maximum = Part<Text>(panelTransform, "HeightMaximum");
        Transform? open = menu!.Find("MenuOpenState");
        Transform? ready = menu.Find("LocalOwnerAndControllerReady");
        Transform? lease = menu.Find("NativeOwnSliderDragLease");
        Transform? owner = menu.Find("NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted");
        Pointer? left = FindPointer(menu, "Left");
        Pointer? right = FindPointer(menu, "Right");
        // The slider must span exactly 0 to 16 for FromSlider and SliderValue to hold. The two
        // pointers must raise different events, or a single press would be handled twice.
        if (!slider || slider!.minValue != 0 || slider.maxValue != SliderMaximum || !heading || !value ||
            !minimum || !maximum || !open || !ready || !lease || !owner || left is null || right is null ||
            left.Event.Pointer == right.Event.Pointer)
            return;

        // Each event is taken only if its sole persistent call invokes the expected native height
        // holder.
        UltEvent? up = FindHeightEvent(menu, avatar, "HeightUpRequested", "HeightOneInchHigher");
        UltEvent? down = FindHeightEvent(menu, avatar, "HeightDownRequested", "HeightOneInchLower");
        UltEvent? sliderEvent = FindHeightEvent(menu, avatar, "HeightSliderRequested_ReadNativeSliderValue", "CommitHeightSliderOnRelease");
        if (up is null || down is null || sliderEvent is null) return;

        Binding current = new()
        {
            Rig = rig, Avatar = avatar, Panel = panel, Open = open!.gameObject, Owner = owner!.gameObject,
            Ready = ready!.gameObject, SliderLease = lease!.gameObject, Slider = slider, Heading = heading!,
            Value = value!, MinimumText = minimum!, MaximumText = maximum!, Pointers = [left, right],
            Applied = measured, Preview = measured, OriginalSlider = slider.value, OriginalWholeNumbers = slider.wholeNumbers,
            OriginalHeading = heading!.text, OriginalValue = value!.text, OriginalMinimum = minimum!.text,
            OriginalMaximum = maximum!.text, OriginalFontSize = value.fontSize, WasOpen = open.gameObject.activeSelf && panel.activeInHierarchy
        };
        // binding is set before any UI change, so that Release can undo a partly finished bind
        // when AddApplyControls throws.
        binding = current;

        AddApplyControls(current, panelTransform);
        Replace(current, up, () => Step(current, 1));
        Replace(current, down, () => Step(current, -1));
        // The slider request no longer commits a height. It only snaps the slider back to the
        // previewed value.
        Replace(current, sliderEvent, () =>
        {
            if (OwnsOpenMenu(current))
                current.Slider.SetValueWithoutNotify(SliderValue(current.Preview));
        });
        // Turning off whole numbers lets a drag report fractional positions, which FromSlider maps
        // to inches.
        slider.wholeNumbers = false;
        current.SliderChanged = new Action<float>(raw =>
        {
            if (!float.IsFinite(raw)) return;
            int inches = FromSlider(raw);
            if (inches != current.Preview && OwnsOpenMenu(current)) Preview(current, inches, snap: false);
        });
        slider.onValueChanged.AddListener(current.SliderChanged);
        // Each pointer's press event also runs PressApply. The callback is stored so that Release
        // can remove exactly that delegate.
        foreach (Pointer pointer in current.Pointers)
        {
            pointer.Callback = new Action(() => PressApply(current, pointer));
            pointer.Event.DynamicCalls += pointer.Callback;
        }
        minimum.text = Format(Minimum) + "  MIN";
        maximum.text = Format(Maximum) + "  MAX";
        Preview(current, measured, snap: true);
    }

    private static T? Part<T>(Transform parent, string path) where T : Component
        => parent.Find(path)?.GetComponent<T>();

    /// <summary>
    /// Returns a pointer only if its press event's first persistent call is SetActive(true) on
    /// UnconsumedPress. PressApply turns that object off to consume a press.
    /// </summary>
    private static Pointer? FindPointer(Transform menu, string side)
    {
        Transform? parent = menu.Find("NativeOwnMathPointer_" + side + "NativePointer");
        if (!parent) return null;
        Transform? available = parent!.Find("UnconsumedPress");
        Transform? hit = parent.Find("FiniteForwardPlaneHit");
        Transform? point = parent.Find("PlanePoint");
        UltEvent? @event = Part<UltEventHolder>(parent, "HitCandidatesOnPressOnly")?.Event;
        Il2CppSystem.Collections.Generic.List<PersistentCall>? calls = @event?._PersistentCalls;
        if (!available || !hit || !point || @event is null || calls is null || calls.Count < 2 ||
            calls[0].Target != available!.gameObject || calls[0].MethodName != "SetActive" ||
            calls[0].PersistentArguments.Length != 1 || !calls[0].PersistentArguments[0].Bool)
            return null;

        return new Pointer(@event, available.gameObject, hit!.gameObject, point!);
    }

    private static UltEvent? FindHeightEvent(Transform menu, Avatar avatar, string name, string destination)
    {
        UltEvent? source = Part<UltEventHolder>(menu, InterfacePath + name)?.Event;
        UltEventHolder? target = Part<UltEventHolder>(avatar.transform, HeightPath + destination);
        Il2CppSystem.Collections.Generic.List<PersistentCall>? calls = source?._PersistentCalls;
        return target && calls is not null && calls.Count == 1 && calls[0].Target == target &&
               calls[0].MethodName == "Invoke" && calls[0].PersistentArguments.Length == 0
            ? source
            : null;
    }

    /// <summary>
    /// Swaps in an empty persistent call list and adds the callback as a dynamic call. Before and
    /// After are kept so that Release can put the original list back.
    /// </summary>
    private static void Replace(Binding current, UltEvent source, Action callback)
    {
        Il2CppSystem.Action action = callback;
        EventEdit edit = new(source, source._PersistentCalls, new Il2CppSystem.Collections.Generic.List<PersistentCall>(), action);
        current.Edits.Add(edit);
        source.DynamicCalls += action;
        source._PersistentCalls = edit.After;
    }

    /// <summary>
    /// Every rect must be centre-anchored, so anchoredPosition is measured from the panel centre.
    /// Example: heading width 700 at x 0, slider width 300, arrow width 60. Then arrowCenter is
    /// 194, applyRight is -164 and headingLeft is -336, which leaves the Apply control 172 units
    /// wide, centred at -250.
    /// </summary>
    private static void AddApplyControls(Binding current, Transform panel)
    {
        RectTransform heading = RequireRect(panel, "HeightHeading");
        RectTransform slider = RequireRect(panel, "HeightSlider");
        RectTransform up = RequireRect(panel, "HeightUp");
        RectTransform upBorder = RequireRect(panel, "HeightUpBorder");
        RectTransform upLabel = RequireRect(panel, "HeightUpLabel");
        RectTransform down = RequireRect(panel, "HeightDown");
        RectTransform downBorder = RequireRect(panel, "HeightDownBorder");
        RectTransform downLabel = RequireRect(panel, "HeightDownLabel");
        float centerX = heading.anchoredPosition.x;
        const float gap = 14;
        float arrowWidth = MathF.Max(upBorder.rect.width, downBorder.rect.width);
        float arrowCenter = centerX + (slider.rect.width + arrowWidth) / 2 + gap;
        float applyRight = centerX - slider.rect.width / 2 - gap;
        float headingLeft = centerX - heading.rect.width / 2 + gap;
        // The left edge is pushed to 8 units right of a live stats panel when one sits under the
        // same parent.
        if (panel.Find("KratosLiveStats")?.TryCast<RectTransform>() is { } stats && stats && stats.parent == panel)
            headingLeft = MathF.Max(headingLeft, stats.anchoredPosition.x + stats.rect.xMax + 8);
        // Throws if the arrows would pass the heading's right edge or the Apply area is under 135
        // units wide.
        if (arrowCenter + arrowWidth / 2 > centerX + heading.rect.width / 2 - gap || applyRight - headingLeft < 135f)
            throw new InvalidOperationException("The saved height panel has no space for the Apply control.");
        MoveX(current, slider, centerX);
        foreach (RectTransform rect in new[] { up, upBorder, upLabel, down, downBorder, downLabel })
            MoveX(current, rect, arrowCenter);

        Vector2 position = new((headingLeft + applyRight) / 2, slider.anchoredPosition.y);
        RectTransform Clone(RectTransform template, string name, Vector2 size)
        {
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, panel, false);
            current.Created.Add(copy);
            copy.name = name;
            RectTransform rect = copy.GetComponent<RectTransform>();
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        float width = applyRight - headingLeft;
        Clone(downBorder, "ApplyHeightBorder", new Vector2(width, 70f));
        RectTransform apply = Clone(down, "ApplyHeight", new Vector2(width - 6f, 64f));
        Button button = apply.GetComponent<Button>();
        // The cloned button is disabled and has an empty click event. Presses are hit-tested in
        // PressApply instead.
        button.enabled = false;
        button.onClick = new Button.ButtonClickedEvent();
        Text label = Clone(current.Value.rectTransform, "ApplyHeightLabel", new Vector2(width - 12f, 64f)).GetComponent<Text>();
        label.text = "APPLY\nHEIGHT";
        label.fontSize = 25;
        current.Apply = apply;
    }

    private static RectTransform RequireRect(Transform panel, string name)
    {
        RectTransform? rect = panel.Find(name)?.TryCast<RectTransform>();
        if (!rect || rect!.parent != panel || rect.anchorMin != new Vector2(.5f, .5f) || rect.anchorMax != rect.anchorMin || rect.pivot != rect.anchorMin)
            throw new InvalidOperationException("Unexpected saved height layout for " + name + ".");
        return rect;
    }

    /// <summary>
    /// Records the original position before moving, so that Release can restore it.
    /// </summary>
    private static void MoveX(Binding current, RectTransform rect, float x)
    {
        Vector2 position = rect.anchoredPosition;
        current.Positions.Add((rect, position));
        rect.anchoredPosition = new Vector2(x, position.y);
    }

    /// <summary>
    /// Any change of binding, rig or avatar, an avatar still marked dirty, or a closed, unready or
    /// unowned menu makes every control callback do nothing.
    /// </summary>
    private static bool OwnsOpenMenu(Binding current)
    {
        RigManager? rig = Player.RigManager;
        return binding == current && rig && rig == current.Rig && !rig!._avatarDirty &&
               rig.avatar == current.Avatar && current.Open.activeSelf && current.Ready.activeSelf &&
               current.Owner.activeSelf && current.Panel.activeInHierarchy;
    }

    /// <summary>
    /// Example: a Preview of 120 stepped up stays at 120 because of the clamp.
    /// </summary>
    private static void Step(Binding current, int inches)
    {
        if (OwnsOpenMenu(current)) Preview(current, Math.Clamp(current.Preview + inches, Minimum, Maximum), snap: true);
    }

    private static void PressApply(Binding current, Pointer pointer)
    {
        try
        {
            if (!pointer.Available.activeSelf || !pointer.Hit.activeSelf || !current.Apply || !OwnsOpenMenu(current))
                return;
            // Converts the pointer's plane point into Apply's local space and compares it with
            // Apply's rect.
            Vector3 point = current.Apply!.InverseTransformPoint(pointer.Point.position);
            Rect area = current.Apply.rect;
            if (!float.IsFinite(point.x) || !float.IsFinite(point.y) || point.x < area.xMin || point.x > area.xMax ||
                point.y < area.yMin || point.y > area.yMax) return;
            // The press is consumed even when nothing is applied. A second press in the same
            // frame, such as the other pointer's, is then dropped by the frame check.
            pointer.Available.SetActive(false);
            int frame = Time.frameCount;
            if (current.LastPress == frame || current.Preview == current.Applied) return;
            current.LastPress = frame;
            KratosHeightRequest.TryApply(current.Rig, current.Avatar, current.Preview);
        }
        catch (Exception ex) { log?.Invoke("Kratos height selection was not applied: " + ex.GetBaseException().Message); }
    }

    /// <summary>
    /// The slider is moved without notification, so SliderChanged doesn't run again. If the value
    /// hasn't changed and snap is off, the text is left as it is.
    /// </summary>
    private static void Preview(Binding current, int inches, bool snap)
    {
        bool changed = current.Preview != inches;
        current.Preview = inches;
        if (snap) current.Slider.SetValueWithoutNotify(SliderValue(inches));
        if (!changed && !snap) return;
        bool pending = inches != current.Applied;
        // Example: Applied 92, Preview 100 gives the heading "NORMAL HEIGHT 7ft 8in" and the value
        // "PREVIEW 8ft 4in", with the font size capped at 30.
        string title = current.Applied == Normal ? "NORMAL HEIGHT" : "CURRENT HEIGHT";
        current.Heading.text = pending ? title + " " + Format(current.Applied) : title;
        current.Value.fontSize = pending ? Math.Min(current.OriginalFontSize, 30) : current.OriginalFontSize;
        current.Value.text = (pending ? "PREVIEW " : "") + Format(inches);
    }

    /// <summary>
    /// Example: 92 gives "7ft 8in".
    /// </summary>
    private static string Format(int inches) => $"{inches / 12}ft {inches % 12}in";

    /// <summary>
    /// The lower half adds 2 inches per unit and the upper half adds 3.5. Example: 12 gives 92 + 14
    /// = 106, and 9 gives 95.5, which rounds to 96.
    /// </summary>
    internal static int FromSlider(float value)
    {
        value = Math.Clamp(value, 0, SliderMaximum);
        return (int)MathF.Round(value <= SliderMidpoint
            ? Minimum + SliderMaximum * value / SliderMidpoint
            : Normal + 28 * (value - SliderMidpoint) / SliderMidpoint, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// This is the inverse of FromSlider. Example: 106 gives 8 + 8 * 14 / 28 = 12, and 80 gives 2.
    /// </summary>
    internal static float SliderValue(int inches)
        => inches > Normal
            ? SliderMidpoint + SliderMidpoint * (inches - Normal) / 28f
            : SliderMidpoint * (inches - Minimum) / SliderMaximum;

    private static bool TryMeasuredInches(Avatar avatar, out int inches)
    {
        inches = 0;
        // Converts metres to inches. Example: 2.0 gives 78.74, which rounds to 79. The range check
        // keeps only values that round to 76 through 120.
        float measured = avatar.height / KratosHeightRequest.MetersPerInch;
        if (!float.IsFinite(measured) || measured < 75.5f || measured > 120.49f) return false;
        inches = (int)MathF.Round(measured, MidpointRounding.AwayFromZero);
        return inches is >= Minimum and <= Maximum;
    }

    /// <summary>
    /// Each undo step runs inside Clean, so one failure doesn't stop the rest. Destroyed objects
    /// are skipped.
    /// </summary>
    private static void Release()
    {
        Binding? current = binding;
        if (current is null) return;
        binding = null;
        foreach (Pointer pointer in current.Pointers)
            if (pointer.Callback is not null)
                Clean(() => pointer.Event.DynamicCalls -= pointer.Callback);
        foreach (EventEdit edit in current.Edits)
        {
            Clean(() => edit.Event.DynamicCalls -= edit.Callback);
            Clean(() =>
            {
                Il2CppSystem.Collections.Generic.List<PersistentCall>? calls = edit.Event._PersistentCalls;
                // The original list goes back only if the event still holds the exact list Replace
                // installed, so a list set by other code isn't overwritten.
                if (calls is not null && calls.Pointer == edit.After.Pointer)
                    edit.Event._PersistentCalls = edit.Before;
            });
        }
        if (current.Slider)
        {
            if (current.SliderChanged is not null)
                Clean(() => current.Slider.onValueChanged.RemoveListener(current.SliderChanged));
            Clean(() =>
            {
                current.Slider.wholeNumbers = current.OriginalWholeNumbers;
                current.Slider.SetValueWithoutNotify(current.OriginalSlider);
            });
        }
        foreach ((RectTransform rect, Vector2 position) in current.Positions)
            if (rect)
                Clean(() => rect.anchoredPosition = position);
        foreach (GameObject created in current.Created)
            if (created) Clean(() => UnityEngine.Object.Destroy(created));
        Clean(() =>
        {
            if (current.Heading) current.Heading.text = current.OriginalHeading;
            if (current.Value)
            {
                current.Value.text = current.OriginalValue;
                current.Value.fontSize = current.OriginalFontSize;
            }
            if (current.MinimumText) current.MinimumText.text = current.OriginalMinimum;
            if (current.MaximumText) current.MaximumText.text = current.OriginalMaximum;
        });
    }

    /// <summary>
    /// Logs a failed step and carries on.
    /// </summary>
    private static void Clean(Action action)
    {
        try { action(); }
        catch (Exception ex) { log?.Invoke("Kratos height preview cleanup skipped: " + ex.GetBaseException().Message); }
    }

    private sealed record EventEdit(UltEvent Event, Il2CppSystem.Collections.Generic.List<PersistentCall>? Before,
        Il2CppSystem.Collections.Generic.List<PersistentCall> After, Il2CppSystem.Action Callback);

    /// <summary>
    /// Callback is set after construction because its closure needs the binding and the pointer
    /// itself.
    /// </summary>
    private sealed record Pointer(UltEvent Event, GameObject Available, GameObject Hit, Transform Point)
    {
        internal Il2CppSystem.Action? Callback;
    }

    /// <summary>
    /// Holds one binding's references, its live state and every original value that Release
    /// restores.
    /// </summary>
    private sealed class Binding
    {
        internal required RigManager Rig;
        internal required Avatar Avatar;
        internal required GameObject Panel, Open, Owner, Ready, SliderLease;
        internal required Slider Slider;
        internal required Text Heading, Value, MinimumText, MaximumText;
        internal required Pointer[] Pointers;
        internal RectTransform? Apply;
        internal UnityAction<float>? SliderChanged;
        internal float OriginalSlider;
        internal bool OriginalWholeNumbers;
        internal int OriginalFontSize;
        internal int Applied, Preview;
        internal bool WasOpen;
        internal string OriginalHeading = "", OriginalValue = "", OriginalMinimum = "", OriginalMaximum = "";
        internal int LastPress = -1;
        /// <summary>
        /// Sized for the three Apply clones, the three event edits and the seven moved rects: the
        /// slider plus six arrow parts.
        /// </summary>
        internal readonly List<GameObject> Created = new(3);
        internal readonly List<EventEdit> Edits = new(3);
        internal readonly List<(RectTransform Rect, Vector2 Position)> Positions = new(7);
    }
}
