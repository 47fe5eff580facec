/*
 * Binds a station inside a loaded map root into static state, re-binding when the active scene
 * handle or scene count changes, when the bound objects are destroyed, or when a retry timer
 * fires. Every Update call checks that the player's head is within reach of the button, raycasts
 * from both controllers to draw beams, and treats a fresh trigger press while aiming as a request
 * to open. Open turns on both avatar categories on the stock avatars panel and activates the
 * popup. RestoreCategories puts the flags back once that popup closes, the station is released, or
 * an error occurs. Install must run before Update does anything, and Uninstall undoes it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BoneLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2CppSLZ.UI;
using Il2CppSLZ.Marrow;

namespace KratosPunchCompanion;

static class OlympusAvatarBrowser
{
    /// <summary>
    /// Used both as the largest head-to-button distance, compared squared as 16, and as the raycast
    /// length.
    /// </summary>
    const float Reach = 4f;
    const string MapName = "Olympus_Map";
    const string StationName = "OlympusAvatarBrowser";

    static Action<string>? log;
    static bool installed, warned;
    /// <summary>
    /// The starting values never match a real scene, so the first Update always binds; retries
    /// counts remaining rebind attempts and nextRetry is a TickCount64 deadline in milliseconds.
    /// </summary>
    static int activeScene = int.MinValue, sceneCount = -1, retries;
    static long nextRetry;
    static Transform? station;
    static BoxCollider? button;
    static Text? status;
    static string? originalStatus, lastStatus;
    static LineRenderer? leftBeam, rightBeam;
    /// <summary>
    /// Per hand, remembers the controller instance and whether its button was down at the last
    /// poll, so one press fires only once.
    /// </summary>
    static Edge left, right;
    static Il2CppSLZ.Bonelab.PopUpMenuView? ownedPopup;
    static Il2CppSLZ.UI.AvatarsPanelView? ownedPanel;
    /// <summary>
    /// Category flags captured by Open, meaningful only while ownedPanel is set.
    /// </summary>
    static bool originalInternal, originalExternal;

    public static void Install(Action<string> logger)
    {
        // Does nothing on platforms other than Android, and a repeat Install is ignored until
        // Uninstall.
        if (installed || Application.platform != RuntimePlatform.Android) return;
        installed = true; log = logger; warned = false; activeScene = int.MinValue; sceneCount = -1; retries = 0; nextRetry = 0;
        logger("Olympus all-avatar browser ready; uses the existing stock avatar interface.");
    }
    public static void Uninstall()
    {
        installed = false;
        // Restores while ownedPanel is still referenced, before the station state is cleared.
        RestoreCategories();
        ReleaseStation(); log = null; warned = false; activeScene = int.MinValue;
        sceneCount = -1; retries = 0; nextRetry = 0;
    }

    public static void Update()
    {
        if (!installed) return;
        try
        {
            var scene = SceneManager.GetActiveScene();
            int count = SceneManager.sceneCount;
            bool changed = activeScene != scene.handle || sceneCount != count;
            bool dead = station is not null && !Alive(station) || button is not null && !Alive(button);
            // due is true only while retries remain and the one-second wait has passed.
            long now = Environment.TickCount64; bool due = retries > 0 && now >= nextRetry;
            if (changed || dead || due)
            {
                RestoreCategories();
                ReleaseStation();
                activeScene = scene.handle; sceneCount = count;
                // BindStation reports whether the map root was seen; if its station still failed
                // to bind, retries becomes 10 on a scene change or destroyed station and otherwise
                // drops by one per attempt, so a station that never appears stops being searched
                // after ten more tries a second apart.
                bool mapSeen = BindStation(count);
                // Retry only while the known Olympus scene/station is temporarily incomplete.
                if (!Alive(station) && (dead || due || mapSeen)) { retries = dead || changed ? 10 : Math.Max(0, retries - 1); nextRetry = now + 1000; }
                else retries = 0;
            }
            // Gives back the panel flags as soon as the popup this code opened is no longer
            // activated or its panel canvas is gone or hidden.
            if (Alive(ownedPopup) && (!ownedPopup.m_IsActivated || !Alive(ownedPanel) || !Alive(ownedPanel.canvas) || !ownedPanel.canvas.activeInHierarchy)) RestoreCategories();
            if (!Alive(station) || !Alive(button) || !button.enabled || !station.gameObject.activeInHierarchy || !button.gameObject.activeInHierarchy)
            { StopRays(); ResetEdges(); return; }

            var rig = Player.RigManager;
            var controllers = Alive(rig) ? rig.controllerRig : null; var head = Alive(controllers) ? controllers.m_head : null;
            // Example: a head 3 units from the button gives 9, within 16; at 5 units, 25 fails and
            // the prompt asks to approach.
            if (!Alive(rig) || !rig!.gameObject.activeInHierarchy || !Alive(controllers) || controllers!.manager != rig || !Alive(head) || rig!._avatarDirty ||
                !Finite(head!.position) || !Finite(button!.transform.position) ||
                (head.position - button.transform.position).sqrMagnitude > Reach * Reach)
            { StopRays(); ResetEdges(); SetStatus("ALL AVATARS\nApproach to browse"); return; }

            var ui = Il2CppSLZ.Bonelab.UIRig.Instance; var popup = Alive(ui) ? ui!.popUpMenu : null;
            if (!Alive(ui) || !ui!.gameObject.activeInHierarchy || !Alive(popup) || !Alive(popup!.avatarsPanelView))
            { StopRays(); ResetEdges(); SetStatus("ALL AVATARS\nWaiting for the game interface"); return; }
            // While any popup is open, including one opened here, no new open is attempted.
            if (popup!.m_IsActivated) { StopRays(); ResetEdges(); SetStatus("ALL AVATARS\nUse the open game menu"); return; }

            var leftCtl = controllers!.leftController;
            var rightCtl = controllers.rightController;
            // Both hands are polled every frame so each edge state keeps tracking its button, even
            // when the other hand fires.
            bool leftEdge = Poll(leftCtl, controllers, ref left, leftBeam, out bool leftHit);
            bool rightEdge = Poll(rightCtl, controllers, ref right, rightBeam, out bool rightHit);
            SetStatus(leftHit || rightHit ? "ALL AVATARS\nPress trigger to browse" : "ALL AVATARS\nPoint at OPEN and press trigger");
            // If both hands fire in the same frame, the left hand wins.
            if (leftEdge) Open(rig!, controllers, leftCtl!, ui.leftUIController, popup, true);
            else if (rightEdge) Open(rig!, controllers, rightCtl!, ui.rightUIController, popup, false);
        }
        catch (Exception e) { StopRays(); ResetEdges(); RestoreCategories(); SetStatus("ALL AVATARS\nBrowser unavailable; use the normal game menu"); Warn(e); }
    }

    /// <summary>
    /// Scans every loaded scene for roots named MapName and returns true once such a root is seen,
    /// even when binding its station fails.
    /// </summary>
    static bool BindStation(int count)
    {
        bool attempted = false;
        for (int index = 0; index < count; index++)
        {
            var scene = SceneManager.GetSceneAt(index);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (!Alive(root) || root!.name != MapName) continue;
                attempted = true;
                var found = root.transform.Find(StationName);
                if (!Alive(found)) continue;
                var foundButton = found!.Find("OpenAllAvatarsButton")?.GetComponent<BoxCollider>();
                var foundStatus = found.Find("AvatarBrowserStatus")?.GetComponentInChildren<Text>(true);
                // A second station found after one is bound counts as duplicated, so exactly one
                // must exist across all loaded scenes, or nothing stays bound.
                if (!Alive(foundButton) || !Alive(foundStatus) || Alive(station))
                { ReleaseStation(); Warn(new InvalidOperationException("The exact single Olympus browser station is missing or duplicated.")); return true; }
                // The original label is kept for ReleaseStation, and clearing lastStatus forces
                // the next SetStatus to write.
                station = found; button = foundButton; status = foundStatus; originalStatus = foundStatus.text; lastStatus = null;
                // Beams reuse the map's pointer material; without it no beams are made and aiming
                // still works, unseen.
                var pointer = root.transform.Find("OlympusConsolePointers/LeftConsolePointer")?.GetComponent<LineRenderer>();
                var material = Alive(pointer) ? pointer!.sharedMaterial : null;
                if (Alive(material))
                {
                    leftBeam = Beam(found, "OlympusAvatarBrowserLeftRay", material);
                    rightBeam = Beam(found, "OlympusAvatarBrowserRightRay", material);
                }
                SetStatus("ALL AVATARS\nApproach to browse");
            }
        }
        return attempted;
    }

    /// <summary>
    /// Creates a disabled world-space two-point line under the station, whose points Poll fills
    /// each frame.
    /// </summary>
    static LineRenderer Beam(Transform parent, string name, Material material)
    {
        var beamObject = new GameObject(name);
        beamObject.transform.SetParent(parent, false);
        var beam = beamObject.AddComponent<LineRenderer>();
        beam.enabled = false; beam.sharedMaterial = material; beam.useWorldSpace = true;
        beam.positionCount = 2; beam.startWidth = .004f; beam.endWidth = .002f;
        beam.startColor = new Color(1, .68f, .18f); beam.endColor = new Color(1, .88f, .48f);
        beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; beam.receiveShadows = false;
        return beam;
    }

    /// <summary>
    /// Returns true only on the poll where the same controller's button goes from up to down while
    /// its ray hits the button.
    /// </summary>
    static bool Poll(BaseController? controller, ControllerRig rig, ref Edge edge, LineRenderer? line, out bool hitButton)
    {
        hitButton = false;
        if (!Alive(controller) || controller!.contRig != rig || !controller.gameObject.activeInHierarchy)
        { edge = default; Hide(line); return false; }
        int id = controller.GetInstanceID();
        bool down = controller.GetPrimaryInteractionButton();
        // When the stored id differs, as after a reset, this poll only records the state, so a
        // trigger held through a reset must be released and pressed again.
        bool press = edge.Controller == id && down && !edge.Held; edge.Controller = id; edge.Held = down;
        var origin = controller.transform.position; var dir = controller.transform.forward;
        // Rejects a degenerate forward vector, since a normal one has length 1.
        if (!Finite(origin) || !Finite(dir) || dir.sqrMagnitude < .5f || !Alive(button)) { Hide(line); return false; }
        // Layer 0 is included beside the button's layer, so geometry there in front of the button
        // blocks the hit.
        int layers = 1 | (1 << button!.gameObject.layer);
        hitButton = Physics.Raycast(new Ray(origin, dir), out var hit, Reach, layers, QueryTriggerInteraction.Collide)
            && hit.collider == button && Vector3.Dot(hit.normal, dir) < -.05f;
        if (Alive(line)) { line!.enabled = hitButton; if (hitButton) { line.SetPosition(0, origin); line.SetPosition(1, hit.point); } }
        return press && hitButton;
    }

    /// <summary>
    /// Rechecks the rig, controller, UI input hand and popup, because they can change between
    /// frames, and returns quietly on any mismatch.
    /// </summary>
    static void Open(RigManager rig, ControllerRig controllers, BaseController controller, Il2CppSLZ.Bonelab.UIControllerInput? input, Il2CppSLZ.Bonelab.PopUpMenuView popup, bool isLeft)
    {
        var skeleton = rig.virtualHeptaRig;
        if (Player.RigManager != rig || rig.controllerRig != controllers || rig._avatarDirty ||
            !Alive(controller) || controller.contRig != controllers || !Alive(skeleton) || skeleton!.manager != rig ||
            !Alive(controllers.m_head) || !Alive(skeleton.m_chest) || !Alive(input) || input!.isLeft != isLeft || !input.gameObject.activeInHierarchy ||
            Il2CppSLZ.Bonelab.UIRig.Instance?.popUpMenu != popup || popup.m_IsActivated) return;
        var panel = popup.avatarsPanelView;
        if (!Alive(panel) || !Alive(panel!.canvas)) return;
        // Flags and ownership are recorded before anything is changed, so the catch here or a
        // later Update can undo them.
        originalInternal = panel.includeInternalAvatars; originalExternal = panel.includeExternalAvatars;
        ownedPopup = popup; ownedPanel = panel;
        bool activated = false;
        try
        {
            panel.includeInternalAvatars = true; panel.includeExternalAvatars = true;
            // Set before Activate so that a throw from it, or from the call after, deactivates the
            // popup if it did open.
            activated = true;
            popup.Activate(controllers.m_head, skeleton.m_chest, input, controller);
            popup._AddAvatarsMenu_b__71_0();
            StopRays(); ResetEdges(); SetStatus("ALL AVATARS\nStock avatar browser opened");
        }
        catch
        {
            if (activated && Alive(popup) && popup.m_IsActivated)
                popup.Deactivate();
            RestoreCategories();
            // Rethrows into Update's catch, which shows the fallback status and logs once.
            throw;
        }
    }

    static void RestoreCategories()
    {
        // Ownership is cleared first so a restore happens at most once per Open, even if a setter
        // throws.
        var panel = ownedPanel; ownedPanel = null; ownedPopup = null;
        if (!Alive(panel)) return;
        try
        {
            // Only flags still on are set back; e.g. if originalInternal was false and the panel
            // still includes internal avatars, it is turned off again.
            if (panel!.includeInternalAvatars) panel.includeInternalAvatars = originalInternal;
            if (panel.includeExternalAvatars) panel.includeExternalAvatars = originalExternal;
        }
        catch (Exception e) { Warn(e); }
    }

    static void ReleaseStation()
    {
        StopRays(); ResetEdges();
        // Puts the original label back only if the text is still what this code last wrote.
        if (Alive(status) && lastStatus != null && status!.text == lastStatus && originalStatus != null) status.text = originalStatus;
        if (Alive(leftBeam)) UnityEngine.Object.Destroy(leftBeam!.gameObject);
        if (Alive(rightBeam)) UnityEngine.Object.Destroy(rightBeam!.gameObject);
        station = null; button = null; status = null; leftBeam = null; rightBeam = null; originalStatus = null; lastStatus = null;
    }
    static void ResetEdges() { left = default; right = default; }
    static void Hide(LineRenderer? line) { if (Alive(line) && line!.enabled) line.enabled = false; }
    static void StopRays() { Hide(leftBeam); Hide(rightBeam); }
    static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    static void SetStatus(string text)
    {
        // Skips writing when the text is unchanged, so per-frame calls cost nothing.
        if (!Alive(status) || lastStatus == text) return;
        status!.text = text;
        lastStatus = text;
    }
    /// <summary>
    /// Only the first error is logged until Install or Uninstall resets warned.
    /// </summary>
    static void Warn(Exception error) { if (!warned) { warned = true; log?.Invoke("Olympus avatar browser unavailable: " + error.GetBaseException().Message); } }
    /// <summary>
    /// Also catches destroyed Unity objects, whose bool conversion is false although the reference
    /// is not null.
    /// </summary>
    static bool Alive([NotNullWhen(true)] UnityEngine.Object? value) => value != null && value;

    /// <summary>
    /// The default value, Controller 0 and not held, is the reset state.
    /// </summary>
    struct Edge { public int Controller; public bool Held; }
}
