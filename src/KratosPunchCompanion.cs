/*
 * Two Android-only helpers for a Kratos avatar mod. The first hooks the UnityEngine.UI.Text setter
 * with Harmony and rewrites the upper and lower strength rows of the avatar's wrist stats to
 * compact numbers. It caches the last rewrite so repeated text skips its checks and uninstall can
 * put the full text back. The second is polled through Update by the host each frame after
 * Install. It binds one station inside the Olympus map, draws controller beams at its button, and
 * on a trigger press opens the stock avatar popup with both avatar categories switched on,
 * restoring them once that popup closes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

// Compact-only adapter for the Kratos wrist stats text. It rewrites only the
// upper and lower strength numbers and restores the full text on uninstall.
internal static class KratosWristCompactStrength
{
    private const string ReleaseMarker = "KratosNativeRelease", ValuesPath = "KratosNativeMenuIntegration_DRAFT/KratosPowerMenu/KratosLiveStats/Values";
    private const string UpperLabel = "UPPER STR\n", LowerLabel = "LOWER STR\n", GripLabel = "GRIP\n";
    /// <summary>
    /// Allows digits, a decimal point and thousands separators but no sign, so with the invariant
    /// culture "1,250.5" parses as 1250.5 while "-3" fails and leaves its row unchanged.
    /// </summary>
    private const NumberStyles StrengthStyle = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
    /// <summary>
    /// Non-null only while installed; BeforePublish checks it, so clearing it first makes the
    /// prefix do nothing during uninstall.
    /// </summary>
    private static Harmony? hooks;
    /// <summary>
    /// Most recent rewrite; lets identical text be answered from cache and lets Uninstall restore
    /// the full text.
    /// </summary>
    private static Publication? last;

    internal static void Install(Action<string> logger)
    {
        // A second Install while hooks is set, or any non-Android platform, does nothing.
        if (hooks is not null || Application.platform != RuntimePlatform.Android) return;
        Harmony adapter = new("norletec.kratos.wristcompactstrength");
        try
        {
            MethodInfo? publish = AccessTools.DeclaredMethod(typeof(Text), "set_text", new[] { typeof(string) });
            // A missing setter leaves publish null, so the comparison is true and the throw lands
            // in the catch below.
            if (publish?.ReturnType != typeof(void)) throw new MissingMethodException("Expected the stock wrist text setter.");
            adapter.Patch(publish, prefix: new HarmonyMethod(typeof(KratosWristCompactStrength), nameof(BeforePublish)));
            hooks = adapter;
            logger("Kratos compact wrist strength display is ready.");
        }
        catch (Exception error)
        {
            hooks = null;
            // Removes whatever this Harmony id may already have patched before the failure,
            // leaving nothing half installed.
            adapter.UnpatchSelf();
            logger("Kratos compact wrist strength display is unavailable: " + error.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    {
        Harmony? adapter = hooks;
        Publication? previous = last;
        // Statics are cleared before unpatching so a prefix call still in flight returns early.
        hooks = null;
        last = null;
        adapter?.UnpatchSelf();
        try
        {
            RigManager? rig = Player.RigManager;
            // Restores only if the same rig and avatar are current and the label still shows
            // exactly the compact text; anything else has overwritten it and is left alone.
            if (previous is not null && rig && rig == previous.Rig && rig.avatar == previous.Avatar && previous.Values && previous.Values.text == previous.Compact) previous.Values.text = previous.Full;
        }
        catch { }
    }

    private static void BeforePublish(Text __instance, ref string __0)
    {
        // __0 is the value being assigned; since it is passed by ref, replacing it changes what
        // the setter stores.
        if (hooks is null || __0 is null || !__0.StartsWith(UpperLabel, StringComparison.Ordinal)) return;
        try
        {
            RigManager? rig = Player.RigManager;
            Avatar? avatar = rig ? rig.avatar : null;
            // Skips while the avatar is being swapped, when the rig or avatar is gone, or when the
            // Text is destroyed.
            if (!rig || avatar is null || !avatar || rig._avatarDirty || !__instance) return;
            Publication? state = last;
            bool same = state is not null && rig == state.Rig && avatar == state.Avatar && __instance == state.Values;
            // Fast path: same rig, avatar and component with the same full string reuses the
            // cached compact text without reparsing.
            if (same && state!.Full == __0) { __0 = state.Compact; return; }
            string? compact = FormatRows(__0);
            // Null when the layout does not match or neither number parses; the text is then
            // published untouched.
            if (compact is null) return;
            // A new target must pass every identity check: supported avatar barcode, the marker
            // child, and this Text sitting exactly at ValuesPath under the avatar.
            if (!same && (!KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID) || !avatar.transform.Find(ReleaseMarker) || __instance.transform != avatar.transform.Find(ValuesPath))) return;
            last = new Publication(rig, avatar, __instance, __0, compact);
            __0 = compact;
        }
        catch { }
    }

    private static string? FormatRows(string value)
    {
        // Expects "UPPER STR\n<upper>\nLOWER STR\n<lower>\nGRIP\n..."; the caller has already
        // confirmed the leading label.
        int start = UpperLabel.Length, break1 = value.IndexOf('\n', start);
        if (break1 < 0 || !value.AsSpan(break1 + 1).StartsWith(LowerLabel, StringComparison.Ordinal)) return null;
        int lower = break1 + 1 + LowerLabel.Length, break2 = value.IndexOf('\n', lower);
        if (break2 < 0 || !value.AsSpan(break2 + 1).StartsWith(GripLabel, StringComparison.Ordinal)) return null;
        ReadOnlySpan<char> upper = value.AsSpan(start, break1 - start), lowerRaw = value.AsSpan(lower, break2 - lower);
        string? upperValue = ParseStrength(upper), lowerValue = ParseStrength(lowerRaw);
        // Only one number needs to parse: for "UPPER STR\n1250\nLOWER STR\nabc\nGRIP\n40" the
        // upper value is compacted, "abc" stays, and everything from the newline before GRIP is
        // kept verbatim.
        return upperValue is null && lowerValue is null ? null
            : string.Concat(UpperLabel, upperValue ?? upper.ToString(), "\n", LowerLabel, lowerValue ?? lowerRaw.ToString(), value[break2..]);
    }

    private static string? ParseStrength(ReadOnlySpan<char> value) =>
        float.TryParse(value, StrengthStyle, CultureInfo.InvariantCulture, out float strength)
            ? KratosPunchMod.CompactStrength(strength)
            : null;

    /// <summary>
    /// One rewrite: the rig, avatar and Text it applies to, plus both the incoming and replacement
    /// strings.
    /// </summary>
    private sealed record Publication(RigManager Rig, Avatar Avatar, Text Values, string Full, string Compact);
}

internal static class OlympusAvatarBrowser
{
    /// <summary>
    /// Used both as the head-to-button distance limit (compared squared) and as the ray length, in
    /// world units.
    /// </summary>
    private const float Reach = 4f;
    private const string MapName = "Olympus_Map", StationName = "OlympusAvatarBrowser";
    private static Action<string>? log;
    private static bool installed, warned;
    /// <summary>
    /// The sentinels make the first Update see a change and bind; retries counts remaining timed
    /// rebind attempts.
    /// </summary>
    private static int activeScene = int.MinValue, sceneCount = -1, retries;
    /// <summary>
    /// Next retry time in Environment.TickCount64 milliseconds.
    /// </summary>
    private static long nextRetry;
    private static Transform? station;
    private static BoxCollider? button;
    private static Text? status;
    /// <summary>
    /// lastStatus is the text this class last wrote; it suppresses repeat writes and tells
    /// ReleaseStation whether the label still shows our text.
    /// </summary>
    private static string? originalStatus, lastStatus;
    private static LineRenderer? leftBeam, rightBeam;
    /// <summary>
    /// Per-hand trigger state for detecting a press edge.
    /// </summary>
    private static Edge left, right;
    private static PopUpMenuView? ownedPopup;
    private static AvatarsPanelView? ownedPanel;
    /// <summary>
    /// Category flags as they were before Open changed them, restored by RestoreCategories.
    /// </summary>
    private static bool originalInternal, originalExternal;

    public static void Install(Action<string> logger)
    {
        if (installed || Application.platform != RuntimePlatform.Android) return;
        installed = true;
        log = logger;
        warned = false;
        activeScene = int.MinValue;
        sceneCount = -1;
        retries = 0;
        nextRetry = 0;
        logger("Olympus all-avatar browser ready; uses the existing stock avatar interface.");
    }

    public static void Uninstall()
    {
        // Cleared first so any later Update returns at once.
        installed = false;
        RestoreCategories();
        ReleaseStation();
        log = null;
        warned = false;
        activeScene = int.MinValue;
        sceneCount = -1;
        retries = 0;
        nextRetry = 0;
    }

    public static void Update()
    {
        if (!installed) return;
        try
        {
            Scene scene = SceneManager.GetActiveScene();
            int count = SceneManager.sceneCount;
            // lost covers a bound station or button that Unity has since destroyed.
            bool changed = activeScene != scene.handle || sceneCount != count, lost = (station is not null && !Alive(station)) || (button is not null && !Alive(button));
            long now = Environment.TickCount64;
            bool due = retries > 0 && now >= nextRetry;
            if (changed || lost || due)
            {
                RestoreCategories();
                ReleaseStation();
                activeScene = scene.handle;
                sceneCount = count;
                bool mapPresent = BindStation(count);
                // If binding fails with a reason to retry, a change or loss resets the budget to
                // 10 and a due attempt counts down; each retry waits one second, so a change with
                // the map present but no station gives ten more attempts. A change with no map
                // sets retries to 0.
                if (!Alive(station) && (lost || due || mapPresent)) { retries = changed || lost ? 10 : Math.Max(0, retries - 1); nextRetry = now + 1000L; }
                else retries = 0;
            }
            // Puts the category flags back once the popup this class opened is closed or its panel
            // canvas is gone or inactive.
            if (Alive(ownedPopup) && (!ownedPopup.m_IsActivated || !Alive(ownedPanel) || !Alive(ownedPanel.canvas) || !ownedPanel.canvas.activeInHierarchy)) RestoreCategories();
            if (!Alive(station) || !Alive(button) || !button.enabled || !station.gameObject.activeInHierarchy || !button.gameObject.activeInHierarchy)
            {
                StopRays();
                ResetEdges();
                return;
            }
            RigManager? rig = Player.RigManager;
            ControllerRig? controllers = Alive(rig) ? rig.controllerRig : null;
            Transform? head = Alive(controllers) ? controllers.m_head : null;
            // Requires a live active rig owning these controllers, a stable avatar, finite
            // positions, and the head within Reach of the button.
            if (!Alive(rig) || !rig.gameObject.activeInHierarchy || !Alive(controllers) || controllers.manager != rig || !Alive(head) || rig._avatarDirty || !Finite(head.position) || !Finite(button.transform.position) || (head.position - button.transform.position).sqrMagnitude > Reach * Reach)
            {
                StopRays();
                ResetEdges();
                SetStatus("ALL AVATARS\nApproach to browse");
                return;
            }
            UIRig? uiRig = UIRig.Instance;
            PopUpMenuView? menu = Alive(uiRig) ? uiRig.popUpMenu : null;
            if (!Alive(uiRig) || !uiRig.gameObject.activeInHierarchy || !Alive(menu) || !Alive(menu.avatarsPanelView))
            {
                StopRays();
                ResetEdges();
                SetStatus("ALL AVATARS\nWaiting for the game interface");
                return;
            }
            // With the menu already open, polling stops so a trigger press there cannot reopen it.
            if (menu.m_IsActivated)
            {
                StopRays();
                ResetEdges();
                SetStatus("ALL AVATARS\nUse the open game menu");
                return;
            }
            BaseController? leftController = controllers.leftController, rightController = controllers.rightController;
            // Both hands are polled every frame so each edge record stays current even when the
            // left one fires.
            bool leftHit = Poll(leftController, controllers, ref left, leftBeam, out bool leftOnButton), rightHit = Poll(rightController, controllers, ref right, rightBeam, out bool rightOnButton);
            SetStatus(leftOnButton || rightOnButton ? "ALL AVATARS\nPress trigger to browse" : "ALL AVATARS\nPoint at OPEN and press trigger");
            // If both hands press in the same frame, the left wins.
            if (leftHit) Open(rig, controllers, leftController!, uiRig.leftUIController, menu, true);
            else if (rightHit) Open(rig, controllers, rightController!, uiRig.rightUIController, menu, false);
        }
        catch (Exception error)
        {
            StopRays();
            ResetEdges();
            RestoreCategories();
            SetStatus("ALL AVATARS\nBrowser unavailable; use the normal game menu");
            // Any failure hides the beams, hands back the categories and logs once.
            Warn(error);
        }
    }

    private static bool BindStation(int count)
    {
        bool mapPresent = false;
        // Scans the root objects of every loaded scene; mapPresent becomes true for any root named
        // MapName, even without a station.
        for (int sceneIndex = 0; sceneIndex < count; sceneIndex++)
        {
            Scene scene = SceneManager.GetSceneAt(sceneIndex);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            Il2CppArrayBase<GameObject> roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject root = roots[i];
                if (!Alive(root) || root.name != MapName) continue;
                mapPresent = true;
                Transform? found = root.transform.Find(StationName);
                if (!Alive(found)) continue;
                BoxCollider? collider = found.Find("OpenAllAvatarsButton")?.GetComponent<BoxCollider>();
                Text? label = found.Find("AvatarBrowserStatus")?.GetComponentInChildren<Text>(true);
                // A missing part, or a second station after one was bound, releases everything and
                // reports, returning true so Update schedules retries.
                if (!Alive(collider) || !Alive(label) || Alive(station)) { ReleaseStation(); Warn(new InvalidOperationException("The exact single Olympus browser station is missing or duplicated.")); return true; }
                station = found;
                button = collider;
                status = label;
                // Captured before the first SetStatus so ReleaseStation can restore it.
                originalStatus = label.text;
                lastStatus = null;
                LineRenderer? source = root.transform.Find("OlympusConsolePointers/LeftConsolePointer")?.GetComponent<LineRenderer>();
                var material = Alive(source) ? source.sharedMaterial : null;
                // Beams are built only if the console pointer's material is found; without them
                // the button still works, just without visible rays.
                if (Alive(material))
                {
                    leftBeam = Beam(found, "OlympusAvatarBrowserLeftRay", material);
                    rightBeam = Beam(found, "OlympusAvatarBrowserRightRay", material);
                }
                SetStatus("ALL AVATARS\nApproach to browse");
            }
        }
        return mapPresent;
    }

    private static LineRenderer Beam(Transform parent, string name, Material material)
    {
        GameObject obj = new(name);
        // Parented to the station so it goes away with it; disabled until a ray hits the button.
        obj.transform.SetParent(parent, false);
        LineRenderer item = obj.AddComponent<LineRenderer>();
        item.enabled = false;
        item.sharedMaterial = material;
        item.useWorldSpace = true;
        item.positionCount = 2;
        item.startWidth = 0.004f;
        item.endWidth = 0.002f;
        item.startColor = new Color(1f, 0.68f, 0.18f);
        item.endColor = new Color(1f, 0.88f, 0.48f);
        item.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        item.receiveShadows = false;
        return item;
    }

    private static bool Poll(BaseController? controller, ControllerRig rig, ref Edge edge, LineRenderer? line, out bool hitButton)
    {
        hitButton = false;
        // An unusable controller clears its edge record, so it must be seen again before a press
        // can count.
        if (!Alive(controller) || controller.contRig != rig || !controller.gameObject.activeInHierarchy) { edge = default; Hide(line); return false; }
        int id = controller.GetInstanceID();
        bool held = controller.GetPrimaryInteractionButton();
        // A press needs the same controller as last frame, held now and not held before; the first
        // frame after a reset or switch only records state, so a trigger already held must be
        // released and pressed again.
        bool pressed = edge.Controller == id && held && !edge.Held;
        edge.Controller = id;
        edge.Held = held;
        Vector3 origin = controller.transform.position, direction = controller.transform.forward;
        // A forward vector well under unit length is treated as invalid.
        if (!Finite(origin) || !Finite(direction) || direction.sqrMagnitude < 0.5f || !Alive(button)) { Hide(line); return false; }
        // Layer 0 plus the button's own layer, so geometry on layer 0 in front of the button
        // blocks the ray.
        int mask = 1 | 1 << button.gameObject.layer;
        Ray ray = new(origin, direction);
        // Trigger colliders count; the normal test rejects hits where the ray meets the button
        // face nearly edge-on or from behind.
        hitButton = Physics.Raycast(ray, out RaycastHit hit, Reach, mask, QueryTriggerInteraction.Collide) && hit.collider == button && Vector3.Dot(hit.normal, direction) < -0.05f;
        if (Alive(line))
        {
            line.enabled = hitButton;
            if (hitButton)
            {
                line.SetPosition(0, origin);
                line.SetPosition(1, hit.point);
            }
        }
        return pressed && hitButton;
    }

    private static void Open(RigManager rig, ControllerRig controllers, BaseController controller, UIControllerInput input, PopUpMenuView popup, bool isLeft)
    {
        GameWorldSkeletonRig? skeleton = rig.virtualHeptaRig;
        // Everything is checked again in case the rig, controllers, input side or menu changed
        // since polling; any mismatch returns silently.
        if (Player.RigManager != rig || rig.controllerRig != controllers || rig._avatarDirty || !Alive(controller) || controller.contRig != controllers || !Alive(skeleton) || skeleton.manager != rig || !Alive(controllers.m_head) || !Alive(skeleton.m_chest) || !Alive(input) || input.isLeft != isLeft || !input.gameObject.activeInHierarchy || UIRig.Instance?.popUpMenu != popup || popup.m_IsActivated)
            return;
        AvatarsPanelView? panel = popup.avatarsPanelView;
        if (!Alive(panel) || !Alive(panel.canvas)) return;
        originalInternal = panel.includeInternalAvatars;
        originalExternal = panel.includeExternalAvatars;
        // Ownership is taken before the flags change so the catch and RestoreCategories can undo
        // them.
        ownedPopup = popup;
        ownedPanel = panel;
        bool activated = false;
        try
        {
            panel.includeInternalAvatars = true;
            panel.includeExternalAvatars = true;
            // Set before Activate so a throw from inside it still lets the catch deactivate an
            // opened popup.
            activated = true;
            popup.Activate(controllers.m_head, skeleton.m_chest, input, controller);
            popup._AddAvatarsMenu_b__71_0();
            StopRays();
            ResetEdges();
            SetStatus("ALL AVATARS\nStock avatar browser opened");
        }
        catch
        {
            if (activated && Alive(popup) && popup.m_IsActivated) popup.Deactivate();
            RestoreCategories();
            // Rethrown to Update's handler, which hides the beams and logs.
            throw;
        }
    }

    private static void RestoreCategories()
    {
        AvatarsPanelView? panel = ownedPanel;
        // Ownership is dropped first, so later calls do nothing.
        ownedPanel = null;
        ownedPopup = null;
        if (!Alive(panel)) return;
        try
        {
            // Writes back only a flag still on; one the game already turned off is left as it is.
            if (panel.includeInternalAvatars) panel.includeInternalAvatars = originalInternal;
            if (panel.includeExternalAvatars) panel.includeExternalAvatars = originalExternal;
        }
        catch (Exception error) { Warn(error); }
    }

    private static void ReleaseStation()
    {
        StopRays();
        ResetEdges();
        // The original label returns only if it still shows the last text this class wrote.
        if (Alive(status) && lastStatus is not null && status.text == lastStatus && originalStatus is not null) status.text = originalStatus;
        if (Alive(leftBeam)) UnityEngine.Object.Destroy(leftBeam.gameObject);
        if (Alive(rightBeam)) UnityEngine.Object.Destroy(rightBeam.gameObject);
        station = null;
        button = null;
        status = null;
        leftBeam = null;
        rightBeam = null;
        originalStatus = null;
        lastStatus = null;
    }

    private static void ResetEdges() { left = default; right = default; }
    private static void Hide(LineRenderer? line) { if (Alive(line) && line.enabled) line.enabled = false; }
    private static void StopRays() { Hide(leftBeam); Hide(rightBeam); }
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    private static void SetStatus(string text)
    {
        // Unchanged text is not written again.
        if (!Alive(status) || lastStatus == text) return;
        status.text = text;
        lastStatus = text;
    }
    private static void Warn(Exception error)
    {
        // Reports only the first error until Install or Uninstall resets warned.
        if (!warned)
        {
            warned = true;
            log?.Invoke("Olympus avatar browser unavailable: " + error.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Unity's bool conversion is false for destroyed objects, so a destroyed object that is not
    /// null still counts as dead; NotNullWhen lets callers use the value afterwards without null
    /// checks.
    /// </summary>
    private static bool Alive([NotNullWhen(true)] UnityEngine.Object? value) => value is not null && value;
    private struct Edge
    {
        public int Controller;
        public bool Held;
    }

}
