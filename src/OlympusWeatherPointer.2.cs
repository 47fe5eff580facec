/*
 * Drives two controller laser pointers at a weather console found under a loaded scene root named
 * "Olympus_Map", and takes the place of that scene's own pointer rig while bound. After Install,
 * Update is meant to run every frame. It rebinds when the active scene or scene count changes,
 * when a bound object has been destroyed, or when a retry falls due. It then checks the local
 * player, the distance to the console and the game menu before raycasting from each controller. A
 * fresh trigger press on a pad either activates that pad's HandTouch child or passes the pad index
 * to SubmitOverride, and ReleaseStation undoes everything the binding changed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppUltEvents;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace KratosPunchCompanion
{
    internal static class OlympusWeatherPointer
    {
        /// <summary>
        /// Array index is the command number: pad i and pulse i are resolved from the child named
        /// Names[i] under WeatherControls, and BindingsAlive requires both arrays to keep exactly
        /// this length.
        /// </summary>
        internal static readonly string[] Names = { "Clear", "Overcast", "Storm",
            "Mist", "Rain", "Lightning", "Lightweight", "Balanced",
            "RainfallLow", "RainfallMedium", "RainfallHigh",
            "HazeLow", "HazeMedium", "HazeHigh" };
        /// <summary>
        /// Serves two limits: the head must be within 4 units of the console (compared squared,
        /// against 16), and each controller ray is cast at most 4 units.
        /// </summary>
        private const float Reach = 4f;
        private static Action<string> log;
        private static bool installed;
        private static bool warned;
        /// <summary>
        /// A sceneCount of -1 can never equal a real count, so the first Update after Install or
        /// Uninstall always counts as a scene change and attempts a bind.
        /// </summary>
        private static int activeScene = int.MinValue, sceneCount = -1;
        /// <summary>
        /// Captured at bind time so ReleaseStation can put the native pointer rig back the way it
        /// was found.
        /// </summary>
        private static bool nativeWasActive;
        private static bool nativeHadStarted;
        /// <summary>
        /// Remaining rebind attempts; a new attempt is made once TickCount64 reaches nextRetry, one
        /// second after the previous failure.
        /// </summary>
        private static int retries;
        private static long nextRetry;
        private static Transform station, weather;
        private static GameObject nativePointers;
        private static DelayedUltEventHolder nativeTimer;
        private static UltEventHolder nativeCycle;
        private static Text controllerStatus, pointerStatus;
        private static string originalControllerStatus;
        private static string originalPointerStatus;
        private static string lastControllerStatus;
        private static string lastPointerStatus;
        private static LineRenderer leftBeam, rightBeam;
        private static BoxCollider[] pads = Array.Empty<BoxCollider>();
        private static GameObject[] pulses = Array.Empty<GameObject>();
        private static Edge left, right;
        /// <summary>
        /// Press-edge state per hand: a click needs the same controller instance as last frame,
        /// with the trigger now held and not held before. After a reset or a controller swap, a
        /// trigger that is already held does not click.
        /// </summary>
        private struct Edge { public int Controller; public bool Held; }
        /// <summary>
        /// Null whenever nothing is bound or the bound weather object has been destroyed.
        /// </summary>
        internal static Transform WeatherRoot => Alive(weather) ? weather : null;
        /// <summary>
        /// Incremented on every bind and on every release, so a caller can compare values to notice
        /// that the binding changed.
        /// </summary>
        internal static int BindingVersion { get; private set; }
        /// <summary>
        /// When set, receives the pad index in place of InvokeNative; its return value is ignored.
        /// </summary>
        internal static Func<int, bool> SubmitOverride;

        /// <summary>
        /// Acts only once and only on Android. Resetting the scene trackers makes the next Update
        /// attempt a bind.
        /// </summary>
        internal static void Install(Action<string> logger)
        {
            if (installed || UnityEngine.Application.platform !=
                UnityEngine.RuntimePlatform.Android) return;
            installed = true; log = logger; warned = false;
            activeScene = int.MinValue; sceneCount = -1;
            retries = 0; nextRetry = 0L;
            logger("Olympus weather pointer ready; uses the existing " +
                "fourteen native weather controls.");
        }

        /// <summary>
        /// ReleaseStation runs while log is still set, so a failure while restoring the native rig
        /// can still be logged.
        /// </summary>
        internal static void Uninstall()
        {
            installed = false;
            ReleaseStation();
            SubmitOverride = null; log = null; warned = false;
            activeScene = int.MinValue; sceneCount = -1;
            retries = 0; nextRetry = 0L;
        }

        internal static void Update()
        {
            if (!installed) return;
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                int count = SceneManager.sceneCount;
                bool changed = activeScene != scene.handle ||
                    sceneCount != count;
                // Uses a plain reference test: station is nulled only by ReleaseStation, so a
                // non-null station that fails BindingsAlive means some bound Unity object was
                // destroyed.
                bool lost = station is not null && !BindingsAlive();
                long now = Environment.TickCount64;
                bool retry = retries > 0 && now >= nextRetry;
                if (changed || lost || retry)
                {
                    // Release must come first: it clears station, and BindStation treats an
                    // already-live station as a duplicate map.
                    ReleaseStation();
                    activeScene = scene.handle;
                    sceneCount = count;
                    bool found = BindStation(count);
                    // A scene change that finds no map leaves retries at 0, so scenes without the
                    // console are not polled. A loss or change with a failed bind restarts at 10
                    // attempts, and a due retry that fails spends one, e.g. 3 becomes 2 with the
                    // next attempt 1000 ms later.
                    if (!BindingsAlive() && (lost || retry || found))
                    {
                        retries = (lost || changed) ? 10 :
                            Math.Max(0, retries - 1);
                        nextRetry = now + 1000L;
                    }
                    else retries = 0;
                }
                if (!BindingsAlive()) { StopRays(); ResetEdges(); return; }
                // Reasserted every frame so the native pointers stay off even if something
                // re-enables them while bound.
                if (nativePointers.activeSelf) nativePointers.SetActive(false);
                if (!station.gameObject.activeInHierarchy)
                {
                    StopRays(); ResetEdges(); return;
                }

                RigManager manager = BoneLib.Player.RigManager;
                ControllerRig rig = Alive(manager) ? manager.controllerRig : null;
                Transform head = Alive(rig) ? rig.m_head : null;
                // The rig must belong to this manager, the avatar must not be mid-rebuild, and
                // both positions must be finite before any distance or ray math is done.
                if (!(Alive(manager) && manager.gameObject.activeInHierarchy &&
                    Alive(rig) && rig.manager == manager &&
                    Alive(head) && !manager._avatarDirty &&
                    Finite(head.position)) || !Finite(station.position))
                {
                    StopRays(); ResetEdges();
                    SetStatus("CONTROLS: WAITING FOR LOCAL PLAYER",
                        "POINTERS: OFF");
                    return;
                }
                if ((head.position - station.position).sqrMagnitude >
                    Reach * Reach)
                {
                    StopRays(); ResetEdges();
                    SetStatus("CONTROLS: APPROACH THE CONSOLE",
                        "POINTERS: OFF");
                    return;
                }
                UIRig ui = UIRig.Instance;
                PopUpMenuView popup = Alive(ui) ? ui.popUpMenu : null;
                if (Alive(popup) && popup.m_IsActivated)
                {
                    StopRays(); ResetEdges();
                    SetStatus("CONTROLS: CLOSE THE GAME MENU TO USE WEATHER",
                        "POINTERS: OFF");
                    return;
                }

                // Both hands are polled even when the left one clicks, so each edge state and beam
                // stays current; if both click in one frame, the left pad wins.
                bool leftClicked = Poll(rig.leftController, rig,
                    ref left, leftBeam, out int leftPad);
                bool rightClicked = Poll(rig.rightController, rig,
                    ref right, rightBeam, out int rightPad);
                SetStatus("CONTROLS: POINT AND PULL TRIGGER",
                    (leftPad >= 0 || rightPad >= 0) ?
                    "POINTERS: AIM + TRIGGER" : "POINTERS: AIM AT A WEATHER CONTROL");
                int command = leftClicked ? leftPad :
                    rightClicked ? rightPad : -1;
                if (command >= 0)
                {
                    Func<int, bool> submit = SubmitOverride;
                    if (submit != null) submit(command);
                    else InvokeNative(command);
                }
            }
            catch (Exception e)
            {
                // Any failure tears down the binding and grants 10 retries, one second apart; a
                // failed retry uses one of those left. Only the first failure after Install is logged.
                StopRays(); ResetEdges(); Warn(e);
                ReleaseStation(); retries = retries > 0 ? retries - 1 : 10;
                nextRetry = Environment.TickCount64 + 1000L;
            }
        }

        /// <summary>
        /// Scans every loaded scene's roots for "Olympus_Map". It throws if the console is
        /// incomplete or if a second map appears in the same pass, since station is already set by
        /// the first one. The return value reports whether any map root was seen, even if nothing
        /// was bound.
        /// </summary>
        private static bool BindStation(int count)
        {
            bool found = false;
            for (int index = 0; index < count; index++)
            {
                Scene scene = SceneManager.GetSceneAt(index);
                if (!scene.IsValid() || !scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (!Alive(root) || root.name != "Olympus_Map") continue;
                    found = true;
                    if (Alive(station))
                        throw new InvalidOperationException("Duplicate Olympus weather map.");
                    Transform surface = root.transform.Find("Olympus_WeatherConsole_Surface");
                    Transform controls = Alive(surface) ?
                        surface.Find("WeatherControls") : null;
                    Transform localConsole = Alive(surface) ?
                        surface.Find("WorldConsoleCanvas") : null;
                    Transform nativePointerRig = root.transform.Find("OlympusConsolePointers");
                    Transform weatherRoot = root.transform.Find("OlympusWeather");
                    LineRenderer nativeLine = Alive(nativePointerRig) ?
                        nativePointerRig.Find("LeftConsolePointer")?
                        .GetComponent<LineRenderer>() : null;
                    DelayedUltEventHolder timer = Alive(nativePointerRig) ?
                        nativePointerRig.Find("QuarterSecondProximityTimer")?
                        .GetComponent<DelayedUltEventHolder>() : null;
                    UltEventHolder cycle = Alive(nativePointerRig) ?
                        nativePointerRig.Find("ProximityCheckEveryQuarterSecond")?
                        .GetComponent<UltEventHolder>() : null;
                    Material material = Alive(nativeLine) ?
                        nativeLine.sharedMaterial : null;
                    // Status texts are optional, but controls, canvas, pointer rig, weather root
                    // and the native line material are required, and the timer and cycle must be
                    // present together or absent together.
                    if (!Alive(controls) || !Alive(localConsole) ||
                        !Alive(nativePointerRig) || !Alive(weatherRoot) ||
                        !Alive(material) || (Alive(timer) != Alive(cycle)))
                        throw new InvalidOperationException("The exact native Olympus weather console is incomplete.");
                    // Pads and pulses are gathered into locals and assigned only after all
                    // fourteen resolve, so a throw here leaves the static fields untouched.
                    BoxCollider[] foundPads = new BoxCollider[Names.Length];
                    GameObject[] foundPulses = new GameObject[Names.Length];
                    for (int i = 0; i < Names.Length; i++)
                    {
                        Transform pad = controls.Find(Names[i]);
                        BoxCollider padCollider = Alive(pad) ?
                            pad.GetComponent<BoxCollider>() : null;
                        Transform pulse = Alive(pad) ?
                            pad.Find("HandTouch") : null;
                        if (!Alive(padCollider) || !Alive(pulse))
                            throw new InvalidOperationException("Missing native weather control " + Names[i]);
                        foundPads[i] = padCollider;
                        foundPulses[i] = pulse.gameObject;
                    }
                    station = localConsole; weather = weatherRoot;
                    pads = foundPads; pulses = foundPulses;
                    nativePointers = nativePointerRig.gameObject;
                    nativeTimer = timer; nativeCycle = cycle;
                    // Read before the SetActive(false) below, so it reflects the rig's state
                    // before this binding.
                    nativeWasActive = nativePointers.activeSelf;
                    // ReleaseStation invokes the cycle event again only when the timer's _Wait was
                    // non-null at bind time.
                    nativeHadStarted = Alive(timer) && timer._Wait != null;
                    controllerStatus = localConsole.Find("ControllerStatus")
                        ?.GetComponent<Text>();
                    pointerStatus = localConsole.Find("PointerStatus")
                        ?.GetComponent<Text>();
                    // Kept so ReleaseStation can restore the console text this class overwrites.
                    originalControllerStatus = Alive(controllerStatus) ?
                        controllerStatus.text : null;
                    originalPointerStatus = Alive(pointerStatus) ?
                        pointerStatus.text : null;
                    leftBeam = Beam(surface, "OlympusWeatherCompanionLeftRay", material);
                    rightBeam = Beam(surface, "OlympusWeatherCompanionRightRay", material);
                    // Coroutines are stopped before the rig is deactivated, so no delayed
                    // proximity event keeps running.
                    if (Alive(timer)) timer.StopAllCoroutines();
                    nativePointers.SetActive(false);
                    BindingVersion++;
                }
            }
            return found;
        }

        /// <summary>
        /// The pad output reports which pad the ray is aimed at whether or not the trigger clicked.
        /// The method returns true only on a press edge while aiming at an enabled, active pad.
        /// </summary>
        private static bool Poll(BaseController controller, ControllerRig rig,
            ref Edge edge, LineRenderer line, out int pad)
        {
            pad = -1;
            if (!Alive(controller) || controller.contRig != rig ||
                !controller.gameObject.activeInHierarchy)
            {
                // Clearing the edge means a controller that returns must see a fresh press before
                // it can click.
                edge = default;
                Hide(line);
                return false;
            }
            int controllerId = controller.GetInstanceID();
            bool held = controller.GetPrimaryInteractionButton();
            // Example: held false in one frame and true in the next with the same id gives a
            // click; holding the trigger through later frames gives none.
            bool clicked = edge.Controller == controllerId && held && !edge.Held;
            edge.Controller = controllerId; edge.Held = held;
            Vector3 start = controller.transform.position;
            Vector3 direction = controller.transform.forward;
            // The edge was already updated above, so a press made while the pose is invalid is
            // used up and does not fire later. A forward vector whose squared length is under .5
            // is rejected as degenerate.
            if (!Finite(start) || !Finite(direction) || direction.sqrMagnitude < .5f)
            {
                Hide(line);
                return false;
            }
            // Layer 0 is Unity's Default layer; including it lets Default-layer geometry between
            // the hand and a pad block the hit.
            int mask = (1 << 0) | (1 << pads[0].gameObject.layer);
            // Collide lets trigger-type pad colliders be hit. The negative dot product requires
            // the ray to strike a surface that faces back toward the controller.
            if (Physics.Raycast(new Ray(start, direction), out RaycastHit hit, Reach, mask,
                QueryTriggerInteraction.Collide) &&
                Vector3.Dot(hit.normal, direction) < -.05f)
            {
                for (int i = 0; i < pads.Length; i++)
                    if (hit.collider == pads[i] && pads[i].enabled &&
                        pads[i].gameObject.activeInHierarchy) { pad = i; break; }
            }
            if (Alive(line))
            {
                // The beam is shown only while aiming at a pad, drawn from the controller to the
                // hit point.
                line.enabled = pad >= 0;
                if (pad >= 0) { line.SetPosition(0, start); line.SetPosition(1, hit.point); }
            }
            return clicked && pad >= 0;
        }

        /// <summary>
        /// Rejects an out-of-range index, an unbound station, an inactive console, or a disabled or
        /// inactive pad. Otherwise it sets the matching HandTouch object active and returns true.
        /// </summary>
        internal static bool InvokeNative(int command)
        {
            if (!BindingsAlive() || command < 0 || command >= pulses.Length ||
                !station.gameObject.activeInHierarchy ||
                !pads[command].gameObject.activeInHierarchy ||
                !pads[command].enabled) return false;
            pulses[command].SetActive(true);
            return true;
        }

        private static bool BindingsAlive()
        {
            // The timer and cycle may legitimately be null, but if they were bound they must still
            // be alive.
            if (!(Alive(station) && Alive(weather) && Alive(nativePointers) &&
                (nativeTimer is null || Alive(nativeTimer)) &&
                (nativeCycle is null || Alive(nativeCycle)) &&
                Alive(leftBeam) && Alive(rightBeam) &&
                pads.Length == Names.Length &&
                pulses.Length == Names.Length)) return false;
            for (int i = 0; i < pads.Length; i++)
            {
                if (!Alive(pads[i]) || !Alive(pulses[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a hidden two-point world-space line under the console surface. It borrows the
        /// native pointer's shared material and tapers in width from .004 to .002.
        /// </summary>
        private static LineRenderer Beam(Transform parent, string name,
            Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.enabled = false; line.sharedMaterial = material;
            line.useWorldSpace = true; line.positionCount = 2;
            line.startWidth = .004f; line.endWidth = .002f;
            line.startColor = new Color(1f, .68f, .18f);
            line.endColor = new Color(1f, .88f, .48f);
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Can be called when nothing is bound, since every step checks Alive first. A status text
        /// is restored only if it still shows the last string SetStatus wrote, so text changed by
        /// other code is left alone.
        /// </summary>
        private static void ReleaseStation()
        {
            StopRays(); ResetEdges();
            if (Alive(leftBeam)) Object.Destroy(leftBeam.gameObject);
            if (Alive(rightBeam)) Object.Destroy(rightBeam.gameObject);
            if (Alive(controllerStatus) &&
                lastControllerStatus != null &&
                controllerStatus.text == lastControllerStatus &&
                originalControllerStatus != null)
                controllerStatus.text = originalControllerStatus;
            if (Alive(pointerStatus) && lastPointerStatus != null &&
                pointerStatus.text == lastPointerStatus &&
                originalPointerStatus != null)
                pointerStatus.text = originalPointerStatus;
            // The rig is reactivated only if it was active at bind time and is inactive now. Any
            // coroutines started by reactivation are stopped before the cycle event is invoked
            // once.
            if (Alive(nativePointers) && nativeWasActive &&
                !nativePointers.activeSelf)
            {
                try
                {
                    nativePointers.SetActive(true);
                    if (Alive(nativeTimer)) nativeTimer.StopAllCoroutines();
                    if (nativeHadStarted && Alive(nativeCycle) &&
                        nativePointers.activeInHierarchy) nativeCycle.Invoke();
                }
                catch (Exception e) { Warn(e); }
            }
            // Clearing every field, including station, is what lets Update tell a released binding
            // from a lost one.
            station = weather = null; nativePointers = null;
            nativeTimer = null; nativeCycle = null;
            leftBeam = rightBeam = null;
            pads = Array.Empty<BoxCollider>();
            pulses = Array.Empty<GameObject>();
            controllerStatus = pointerStatus = null;
            originalControllerStatus = originalPointerStatus = null;
            lastControllerStatus = lastPointerStatus = null;
            nativeWasActive = nativeHadStarted = false;
            BindingVersion++;
        }

        /// <summary>
        /// Each text is written only when the wanted string differs from the last one written, so
        /// no text is assigned every frame. The stored last value is also what ReleaseStation
        /// compares against.
        /// </summary>
        private static void SetStatus(string controls, string pointers)
        {
            if (Alive(controllerStatus) && lastControllerStatus != controls)
            {
                controllerStatus.text = controls;
                lastControllerStatus = controls;
            }
            if (Alive(pointerStatus) && lastPointerStatus != pointers)
            {
                pointerStatus.text = pointers;
                lastPointerStatus = pointers;
            }
        }

        private static void ResetEdges() { left = right = default; }

        private static void Hide(LineRenderer line)
        {
            if (Alive(line) && line.enabled) line.enabled = false;
        }
        private static void StopRays() { Hide(leftBeam); Hide(rightBeam); }
        /// <summary>
        /// Rejects NaN and infinite components in any axis.
        /// </summary>
        private static bool Finite(Vector3 v) =>
            float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        /// <summary>
        /// The reference test catches a true null, and Unity's bool conversion catches a destroyed
        /// object; NotNullWhen lets callers skip further null checks after a true result.
        /// </summary>
        private static bool Alive([NotNullWhen(true)] Object value) =>
            value is not null && value;
        /// <summary>
        /// Logs only the first failure until Install or Uninstall resets warned, using the
        /// innermost exception's message.
        /// </summary>
        private static void Warn(Exception error)
        {
            if (!warned)
            {
                warned = true;
                log?.Invoke("Olympus weather pointer unavailable: " +
                    error.GetBaseException().Message);
            }
        }
    }
}
