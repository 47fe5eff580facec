/*
 * Turns a saved in-avatar height menu into a live preview. The slider and the up and down arrows
 * change only a previewed height in inches, and an added Apply control sends that height to
 * KratosHeightRequest.TryApply. Update polls about ten times a second. When the rig or avatar
 * changes, it releases any binding and allows up to 40 bind attempts, and Bind checks the whole
 * saved menu before wiring anything. Every event edit, moved control, clone and text change is
 * recorded on one Binding so that Release can undo it. Nothing runs until Install supplies a
 * logger, and Uninstall restores the menu and stops polling.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppUltEvents;
using BoneLib;
using MathF = System.MathF;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class KratosHeightMenuPreview
{
    private const string MenuPath = "KratosNativeMenuIntegration_DRAFT";
    private const string HeightPath = "NativeHeightCoordinator/";
    private const string InterfacePath = "IntegrationInterfaces_UNCONNECTED/";
    /// <summary>
    /// Heights are whole inches from 76 to 120 (6ft 4in to 10ft 0in), and Normal is the height that
    /// the slider midpoint maps to.
    /// </summary>
    private const int Minimum = 76;
    private const int Normal = 92;
    private const int Maximum = 120;
    /// <summary>
    /// The slider runs from 0 to 16 in two linear halves: 0..8 covers 76..92 and 8..16 covers
    /// 92..120, so each slider unit in the upper half spans more inches.
    /// </summary>
    private const float SliderMidpoint = 8f;
    private const float SliderMaximum = 16f;
    private static Action<string>? log;
    /// <summary>
    /// These hold the last rig and avatar seen by Update; a change to either drops the binding and
    /// restarts bind attempts.
    /// </summary>
    private static RigManager? observedRig;
    private static Avatar? observedAvatar;
    private static Binding? binding;
    /// <summary>
    /// This is the Stopwatch timestamp before which Update does nothing.
    /// </summary>
    private static long nextCheck;
    /// <summary>
    /// Bind attempts left for the current rig and avatar. An attempt is spent only when every
    /// precondition passes, so waiting for the avatar to load does not use them up.
    /// </summary>
    private static int attempts;

    internal static void Install(Action<string> logger) => log = logger;

    /// <summary>
    /// Release runs while log is still set, so failures during restoration can still be reported.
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
        var now = Stopwatch.GetTimestamp();
        if (log == null || now < nextCheck) return;
        // Frequency / 10 ticks is 100 ms. nextCheck is advanced before the try, so a pass that
        // throws also waits.
        nextCheck = now + Stopwatch.Frequency / 10;
        try
        {
            var rig = Player.RigManager;
            var current = rig ? rig.avatar : null;
            // Objects found for the old rig or avatar no longer apply, so the old binding is
            // undone before new attempts start.
            if (rig != observedRig || current != observedAvatar)
            {
                Release();
                observedRig = rig;
                observedAvatar = current;
                attempts = 40;
            }

            var active = binding;
            if (active != null)
            {
                // The menu counts as open only when its open-state flag is set and the panel is
                // actually shown.
                var open = active.Open.activeSelf && active.Panel.activeInHierarchy;
                // A newly measured height, for example once an applied request takes effect,
                // becomes the applied value and resets the preview to it.
                if (TryMeasuredInches(active.Avatar, out var measured) && measured != active.Applied)
                {
                    active.Applied = measured;
                    Preview(active, measured, true);
                }
                else if (active.WasOpen && !open)
                {
                    // On the pass where the menu closes, an unapplied preview is discarded by
                    // snapping back to the applied height.
                    Preview(active, active.Applied, true);
                }
                else if (open && !active.SliderLease.activeSelf && active.Slider.value != SliderValue(active.Preview))
                {
                    // While the menu is open and no drag lease is active, any drift of the slider
                    // from the preview position is corrected. During a drag the slider is left
                    // alone.
                    active.Slider.SetValueWithoutNotify(SliderValue(active.Preview));
                }

                // Kept so the next pass can detect the open-to-closed edge.
                active.WasOpen = open;
                return;
            }

            if (attempts <= 0 || !rig || !current || rig._avatarDirty ||
                !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID) ||
                !KratosHeightRequest.IsSupported(current))
                return;

            // Bind returns quietly on any mismatch, so a menu that never matches stops being
            // probed after 40 tries.
            attempts--;
            Bind(rig, current);
        }
        catch (Exception exception)
        {
            // Any failure, including a layout exception from AddApplyControls, undoes the partial
            // binding and stops attempts until the rig or avatar changes.
            Release();
            attempts = 0;
            log?.Invoke("Kratos height preview unavailable: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Looks up every object the preview needs and returns without side effects if one is missing
    /// or has an unexpected shape. The slider must span 0..16, the two pointers must wrap distinct
    /// native events, and each height event must forward exactly one call.
    /// </summary>
    private static void Bind(RigManager rig, Avatar avatar)
    {
        var menu = avatar.transform.Find(MenuPath);
        if (!menu || !KratosHeightMenuHandoff.TryFindMenuCommand(menu, out _, out var panel) ||
            !TryMeasuredInches(avatar, out var measured)) return;
        var panelTransform = panel.transform;
        var slider = Part<Slider>(panelTransform, "HeightSlider");
        var heading = Part<Text>(panelTransform, "CurrentHeightHeading");
        var value = Part<Text>(panelTransform, "HeightValue");
        var minimum = Part<Text>(panelTransform, "HeightMinimum");
        var maximum = Part<Text>(panelTransform, "HeightMaximum");
        var open = menu.Find("MenuOpenState");
        var ready = menu.Find("LocalOwnerAndControllerReady");
        var lease = menu.Find("NativeOwnSliderDragLease");
        var owner = menu.Find("NativeOwnerMenuTranslationFollow/CanonicalCurrentAvatarValidation/ExactCurrentAvatarPermitted");
        var left = FindPointer(menu, "Left");
        var right = FindPointer(menu, "Right");
        if (!slider || slider.minValue != 0f || slider.maxValue != SliderMaximum || !heading || !value || !minimum ||
            !maximum || !open || !ready || !lease || !owner || left == null || right == null || left.Event.Pointer == right.Event.Pointer) return;

        var up = FindHeightEvent(menu, avatar, "HeightUpRequested", "HeightOneInchHigher");
        var down = FindHeightEvent(menu, avatar, "HeightDownRequested", "HeightOneInchLower");
        var sliderRelease = FindHeightEvent(menu, avatar, "HeightSliderRequested_ReadNativeSliderValue", "CommitHeightSliderOnRelease");
        if (up == null || down == null || sliderRelease == null) return;

        var current = new Binding
        {
            Rig = rig, Avatar = avatar, Panel = panel,
            Open = open.gameObject, Owner = owner.gameObject, Ready = ready.gameObject, SliderLease = lease.gameObject, Slider = slider,
            Heading = heading, Value = value, MinimumText = minimum, MaximumText = maximum,
            Pointers = [left, right], Applied = measured, Preview = measured,
            OriginalSlider = slider.value, OriginalWholeNumbers = slider.wholeNumbers,
            OriginalHeading = heading.text, OriginalValue = value.text,
            OriginalMinimum = minimum.text, OriginalMaximum = maximum.text, OriginalFontSize = value.fontSize,
            WasOpen = open.gameObject.activeSelf && panel.activeInHierarchy
        };
        // The binding is published before any edit, so if AddApplyControls throws, Release in
        // Update's catch can still undo what was done.
        binding = current;
        AddApplyControls(current, panelTransform);
        // These three events stop invoking the avatar's height coordinator and call these actions
        // instead, so they change only the preview.
        Replace(current, up, () => Step(current, 1));
        Replace(current, down, () => Step(current, -1));
        // When a slider drag is released, the slider is snapped onto the exact position of the
        // rounded preview inch.
        Replace(current, sliderRelease, () => { if (OwnsOpenMenu(current)) current.Slider.SetValueWithoutNotify(SliderValue(current.Preview)); });
        // With whole numbers off, the slider can hold fractional positions from SliderValue, such
        // as 10.2857 for 100 inches.
        slider.wholeNumbers = false;
        current.SliderChanged = new Action<float>(raw =>
        {
            if (!float.IsFinite(raw)) return;
            var inches = FromSlider(raw);
            // Snap is false so the handle is not pulled to the rounded position mid-drag; the
            // texts change only when the rounded inch changes.
            if (inches != current.Preview && OwnsOpenMenu(current)) Preview(current, inches, false);
        });
        slider.onValueChanged.AddListener(current.SliderChanged);
        foreach (var pointer in current.Pointers)
        {
            // Each pointer gets its own callback, stored so Release can remove it.
            pointer.Callback = new Action(() => PressApply(current, pointer));
            pointer.Event.DynamicCalls += pointer.Callback;
        }
        minimum.text = Format(Minimum) + "  MIN";
        maximum.text = Format(Maximum) + "  MAX";
        // Snapping here rewrites the texts and slider for the measured height straight away.
        Preview(current, measured, true);
    }

    private static T? Part<T>(Transform parent, string path) where T : Component => parent.Find(path)?.GetComponent<T>();

    /// <summary>
    /// A pointer is accepted only if the first persistent call of its press event activates
    /// UnconsumedPress with true; PressApply later deactivates that object to consume the press.
    /// </summary>
    private static Pointer? FindPointer(Transform menu, string side)
    {
        var pointer = menu.Find("NativeOwnMathPointer_" + side + "NativePointer");
        if (!pointer) return null;
        var available = pointer.Find("UnconsumedPress");
        var hit = pointer.Find("FiniteForwardPlaneHit");
        var point = pointer.Find("PlanePoint");
        var ultEvent = Part<UltEventHolder>(pointer, "HitCandidatesOnPressOnly")?.Event;
        var calls = ultEvent?._PersistentCalls;
        return available && hit && point && ultEvent != null && calls != null && calls.Count >= 2 &&
            calls[0].Target == available.gameObject && calls[0].MethodName == "SetActive" &&
            calls[0].PersistentArguments!.Length == 1 && calls[0].PersistentArguments![0].Bool == true
            ? new Pointer(ultEvent, available.gameObject, hit.gameObject, point) : null;
    }

    /// <summary>
    /// Returns the menu event only if its sole persistent call is an argument-free Invoke on the
    /// named holder under the avatar's height coordinator.
    /// </summary>
    private static UltEvent? FindHeightEvent(Transform menu, Avatar avatar, string name, string destination)
    {
        var source = Part<UltEventHolder>(menu, InterfacePath + name)?.Event;
        var target = Part<UltEventHolder>(avatar.transform, HeightPath + destination);
        var calls = source?._PersistentCalls;
        return target && calls != null && calls.Count == 1 && calls[0].Target == target &&
            calls[0].MethodName == "Invoke" && calls[0].PersistentArguments!.Length == 0 ? source : null;
    }

    /// <summary>
    /// Swaps the persistent call list for a new empty one and adds the callback as a dynamic call.
    /// Both lists are kept in the EventEdit so Release can put the original back.
    /// </summary>
    private static void Replace(Binding current, UltEvent source, Action callback)
    {
        var action = (Il2CppSystem.Action)callback;
        var edit = new EventEdit(source, source._PersistentCalls, new Il2CppSystem.Collections.Generic.List<PersistentCall>(), action);
        current.Edits.Add(edit);
        source.DynamicCalls += action;
        source._PersistentCalls = edit.After;
    }

    /// <summary>
    /// Recentres the slider on the heading, moves the arrows right of it, and fills the space left
    /// of it with cloned border, button and label. For example, with heading width 700 at x 0 and
    /// slider width 300: sliderLeft is -164, left is -336, and the Apply control is 172 wide and
    /// centred at x -250.
    /// </summary>
    private static void AddApplyControls(Binding current, Transform panel)
    {
        const float gap = 14f;
        const float height = 70f;
        var heading = RequireRect(panel, "HeightHeading");
        var slider = RequireRect(panel, "HeightSlider");
        var up = RequireRect(panel, "HeightUp");
        var upBorder = RequireRect(panel, "HeightUpBorder");
        var upLabel = RequireRect(panel, "HeightUpLabel");
        var down = RequireRect(panel, "HeightDown");
        var downBorder = RequireRect(panel, "HeightDownBorder");
        var downLabel = RequireRect(panel, "HeightDownLabel");
        var centre = heading.anchoredPosition.x;
        var arrowWidth = MathF.Max(upBorder.rect.width, downBorder.rect.width);
        var arrowCenter = centre + (slider.rect.width + arrowWidth) / 2f + gap;
        var sliderLeft = centre - slider.rect.width / 2f - gap;
        var left = centre - heading.rect.width / 2f + gap;
        // A live stats panel sharing this parent moves the free area's start to 8 units past its
        // right edge.
        var sourceStats = panel.Find("KratosLiveStats")?.TryCast<RectTransform>();
        if (sourceStats && sourceStats.parent == panel)
            left = MathF.Max(left, sourceStats.anchoredPosition.x + sourceStats.rect.xMax + 8f);
        // The arrows must stay inside the heading's width less the gap, and the Apply area needs
        // at least 135 units.
        if (arrowCenter + arrowWidth / 2f > centre + heading.rect.width / 2f - gap || sliderLeft - left < 135f)
            throw new InvalidOperationException("The saved height panel has no space for the Apply control.");

        MoveX(current, slider, centre);
        foreach (var rect in new[] { up, upBorder, upLabel, down, downBorder, downLabel })
            MoveX(current, rect, arrowCenter);
        var position = new Vector2((left + sliderLeft) / 2f, slider.anchoredPosition.y);
        var width = sliderLeft - left;
        Clone(downBorder, "ApplyHeightBorder", new Vector2(width, height));
        var apply = Clone(down, "ApplyHeight", new Vector2(width - 6f, 64f));
        var button = apply.GetComponent<Button>();
        // The clone of the down arrow is disabled and its click handlers replaced, so it cannot
        // step the height. Presses reach PressApply through the pointer events instead.
        button.enabled = false;
        button.onClick = new Button.ButtonClickedEvent();
        var label = Clone(current.Value.rectTransform, "ApplyHeightLabel", new Vector2(width - 12f, 64f)).GetComponent<Text>();
        label.text = "APPLY\nHEIGHT";
        label.fontSize = 25;
        current.Apply = apply;

        RectTransform Clone(RectTransform template, string name, Vector2 size)
        {
            // Clones are parented to the panel and recorded for destruction on Release. They all
            // share the Apply position computed above.
            var created = UnityEngine.Object.Instantiate(template.gameObject, panel, false);
            current.Created.Add(created);
            created.name = name;
            var clone = created.GetComponent<RectTransform>();
            clone.anchoredPosition = position;
            clone.sizeDelta = size;
            return clone;
        }
    }

    /// <summary>
    /// Requires a direct child with anchors and pivot at the centre, so anchoredPosition is an
    /// offset from the panel centre, which the layout arithmetic relies on.
    /// </summary>
    private static RectTransform RequireRect(Transform panel, string name)
    {
        var rect = panel.Find(name)?.TryCast<RectTransform>();
        if (!rect || rect.parent != panel || rect.anchorMin != new Vector2(.5f, .5f) || rect.anchorMax != rect.anchorMin ||
            rect.pivot != rect.anchorMin)
            throw new InvalidOperationException("Unexpected saved height layout for " + name + ".");
        return rect;
    }

    /// <summary>
    /// The original position is recorded before moving, so Release can restore it.
    /// </summary>
    private static void MoveX(Binding current, RectTransform rect, float x)
    {
        var original = rect.anchoredPosition;
        current.Positions.Add((rect, original));
        rect.anchoredPosition = new Vector2(x, original.y);
    }

    /// <summary>
    /// Callbacks from a released or outdated binding fail the first check, so stale closures do
    /// nothing. The rest requires the same live avatar and an open, ready and owned menu.
    /// </summary>
    private static bool OwnsOpenMenu(Binding current)
    {
        var rig = Player.RigManager;
        return ReferenceEquals(binding, current) && rig && rig == current.Rig && !rig._avatarDirty &&
            rig.avatar == current.Avatar && current.Open.activeSelf && current.Ready.activeSelf && current.Owner.activeSelf &&
            current.Panel.activeInHierarchy;
    }

    /// <summary>
    /// The result is clamped to 76..120, so stepping up from 120 stays at 120.
    /// </summary>
    private static void Step(Binding current, int inches)
    {
        if (OwnsOpenMenu(current)) Preview(current, Math.Clamp(current.Preview + inches, Minimum, Maximum), true);
    }

    /// <summary>
    /// Applies the preview when a pointer press lands inside the Apply rectangle. Exceptions are
    /// logged, not thrown back into the event.
    /// </summary>
    private static void PressApply(Binding current, Pointer pointer)
    {
        try
        {
            if (!pointer.Available.activeSelf || !pointer.Hit.activeSelf || !current.Apply || !OwnsOpenMenu(current))
                return;
            // The pointer's plane point is tested against the Apply rectangle in its local space.
            var local = current.Apply!.InverseTransformPoint(pointer.Point.position);
            var bounds = current.Apply.rect;
            if (!float.IsFinite(local.x) || !float.IsFinite(local.y) || local.x < bounds.xMin || local.x > bounds.xMax ||
                local.y < bounds.yMin || local.y > bounds.yMax)
                return;
            // The press is consumed even if nothing is applied, so other handlers relying on
            // UnconsumedPress see it as used.
            pointer.Available.SetActive(false);
            var frame = Time.frameCount;
            // Both pointers may fire in one frame, so only one request per frame is sent, and none
            // when the preview already equals the applied height.
            if (current.LastPress == frame || current.Preview == current.Applied) return;
            current.LastPress = frame;
            KratosHeightRequest.TryApply(current.Rig, current.Avatar, current.Preview);
        }
        catch (Exception exception)
        {
            log?.Invoke("Kratos height selection was not applied: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Sets the preview and rewrites the texts. When snap is set, the slider is moved without
    /// raising its change event, and the texts are refreshed even if the value is unchanged.
    /// Example: applied 92 and preview 100 shows "NORMAL HEIGHT 7ft 8in" over "PREVIEW 8ft 4in",
    /// with the font capped at 30.
    /// </summary>
    private static void Preview(Binding current, int inches, bool snap)
    {
        var changed = current.Preview != inches;
        current.Preview = inches;
        if (snap) current.Slider.SetValueWithoutNotify(SliderValue(inches));
        if (!changed && !snap) return;
        var differs = inches != current.Applied;
        var title = current.Applied == Normal ? "NORMAL HEIGHT" : "CURRENT HEIGHT";
        current.Heading.text = differs ? title + " " + Format(current.Applied) : title;
        current.Value.fontSize = differs ? Math.Min(current.OriginalFontSize, 30) : current.OriginalFontSize;
        current.Value.text = (differs ? "PREVIEW " : "") + Format(inches);
    }

    /// <summary>
    /// Integer division splits inches into feet, e.g. 92 gives "7ft 8in".
    /// </summary>
    private static string Format(int inches) => $"{inches / 12}ft {inches % 12}in";
    /// <summary>
    /// Maps a slider value to inches, rounding halves away from zero. Example: 4 gives 76 + 16 * 4
    /// / 8 = 84, and 12 gives 92 + 28 * 4 / 8 = 106.
    /// </summary>
    internal static int FromSlider(float value)
    {
        value = Math.Clamp(value, 0f, SliderMaximum);
        var inches = value <= SliderMidpoint
            ? Minimum + (Normal - Minimum) * value / SliderMidpoint
            : Normal + (Maximum - Normal) * (value - SliderMidpoint) / (SliderMaximum - SliderMidpoint);
        return (int)MathF.Round(inches, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Inverse of FromSlider without clamping. Example: 100 inches gives 8 + 8 * 8 / 28 ≈ 10.2857.
    /// </summary>
    internal static float SliderValue(int inches)
    {
        return inches <= Normal
            ? SliderMidpoint * (inches - Minimum) / (Normal - Minimum)
            : SliderMidpoint + (SliderMaximum - SliderMidpoint) * (inches - Normal) / (Maximum - Normal);
    }

    /// <summary>
    /// Converts the avatar height to inches. Values from 75.5 to 120.49 round into 76..120, and
    /// anything else, including NaN, fails.
    /// </summary>
    private static bool TryMeasuredInches(Avatar avatar, out int inches)
    {
        inches = 0;
        var measured = avatar.height / KratosHeightRequest.MetersPerInch;
        if (!float.IsFinite(measured) || measured < 75.5f || measured > 120.49f) return false;
        inches = (int)MathF.Round(measured, MidpointRounding.AwayFromZero);
        return inches >= Minimum && inches <= Maximum;
    }

    /// <summary>
    /// Undoes a binding in a fixed order: pointer callbacks, event edits, slider listener and
    /// settings, positions, clones, then texts.
    /// </summary>
    private static void Release()
    {
        var current = binding;
        if (current == null) return;
        // Cleared first, so any callback fired during cleanup fails OwnsOpenMenu.
        binding = null;
        foreach (var pointer in current.Pointers)
            if (pointer.Callback != null) Clean(() => pointer.Event.DynamicCalls -= pointer.Callback);
        foreach (var edit in current.Edits)
        {
            Clean(() => edit.Event.DynamicCalls -= edit.Callback);
            Clean(() =>
            {
                // The original list is restored only if the event still holds the list installed
                // by Replace.
                if (edit.Event._PersistentCalls?.Pointer == edit.After.Pointer)
                    edit.Event._PersistentCalls = edit.Before;
            });
        }
        if (current.Slider)
        {
            if (current.SliderChanged != null)
                Clean(() => current.Slider.onValueChanged.RemoveListener(current.SliderChanged));
            Clean(() =>
            {
                current.Slider.wholeNumbers = current.OriginalWholeNumbers;
                current.Slider.SetValueWithoutNotify(current.OriginalSlider);
            });
        }
        foreach (var (rect, position) in current.Positions)
            if (rect) Clean(() => rect.anchoredPosition = position);
        foreach (var created in current.Created)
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
    /// Runs one restore step and logs its failure, so later steps still run.
    /// </summary>
    private static void Clean(Action action)
    {
        try { action(); }
        catch (Exception exception) { log?.Invoke("Kratos height preview cleanup skipped: " + exception.GetBaseException().Message); }
    }

    private sealed record Pointer(
        UltEvent Event,
        GameObject Available,
        GameObject Hit,
        Transform Point)
    {
        /// <summary>
        /// Kept so the same delegate can be removed from DynamicCalls.
        /// </summary>
        internal Il2CppSystem.Action? Callback;
    }

    private sealed record EventEdit(UltEvent Event, Il2CppSystem.Collections.Generic.List<PersistentCall> Before, Il2CppSystem.Collections.Generic.List<PersistentCall> After, Il2CppSystem.Action Callback);

    /// <summary>
    /// Holds every object found by Bind, the preview state, and the undo records used by Release.
    /// </summary>
    private sealed class Binding
    {
        internal required RigManager Rig;
        internal required Avatar Avatar;
        internal required GameObject Panel;
        internal required GameObject Open, Owner, Ready, SliderLease;
        internal required Slider Slider;
        internal required Text Heading, Value, MinimumText, MaximumText;
        internal required Pointer[] Pointers;
        internal RectTransform? Apply;
        internal UnityAction<float>? SliderChanged;
        internal float OriginalSlider;
        internal bool OriginalWholeNumbers;
        internal int OriginalFontSize;
        /// <summary>
        /// Applied is the last measured avatar height; Preview is the height shown and the one sent
        /// on Apply.
        /// </summary>
        internal int Applied;
        internal int Preview;
        internal bool WasOpen;
        internal readonly List<GameObject> Created = new(3);
        internal readonly List<EventEdit> Edits = new(3);
        internal readonly List<(RectTransform Rect, Vector2 Position)> Positions = new(7);
        internal string OriginalHeading = "", OriginalValue = "", OriginalMinimum = "", OriginalMaximum = "";
        /// <summary>
        /// Frame of the last sent request. The initial -1 matches no frame.
        /// </summary>
        internal int LastPress = -1;
    }
}
