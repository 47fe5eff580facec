/*
 * Lets both VR controllers point at the Olympus map's weather console and press its fourteen
 * controls, replacing the console's own pointers while bound. Update runs each frame after
 * Install: it binds to the console when the scene set changes or a retry is due, hides the native
 * pointers, and checks the player and distance gates. It then raycasts from each controller
 * against the control colliders and, when a trigger first goes down, fires the aimed control
 * through SubmitOverride or InvokeNative. All state is static and shared, and ReleaseStation
 * undoes everything a bind changed, including status text and the native pointers.
 */
using System;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace KratosPunchCompanion
{
    internal static class OlympusWeatherPointer
    {
        /// <summary>
        /// The order here fixes command indices: BindStation fills pads[i] and pulses[i] from the
        /// child named Names[i], so index 0 is "Clear" and 13 is "HazeHigh".
        /// </summary>
        internal static readonly string[] Names = { "Clear", "Overcast", "Storm", "Mist", "Rain", "Lightning", "Lightweight", "Balanced", "RainfallLow", "RainfallMedium", "RainfallHigh", "HazeLow", "HazeMedium", "HazeHigh" };
        /// <summary>
        /// Serves both as the head-to-console distance limit (compared squared, 16) and as the
        /// raycast length, in world units.
        /// </summary>
        private const float Reach = 4f;

        private static Action<string> log;
        private static bool installed, warned;
        /// <summary>
        /// Captured at bind time so ReleaseStation restores only what was running before the bind.
        /// </summary>
        private static bool nativeWasActive, nativeHadStarted;
        /// <summary>
        /// int.MinValue and -1 never match a real handle or count, so the first Update after
        /// Install always tries to bind; retries counts remaining rebind attempts.
        /// </summary>
        private static int activeScene = int.MinValue, sceneCount = -1, retries;
        /// <summary>
        /// Deadline in Environment.TickCount64 milliseconds for the next rebind attempt.
        /// </summary>
        private static long nextRetry;
        private static Transform station, weather;
        private static GameObject nativePointers;
        private static Il2CppUltEvents.DelayedUltEventHolder nativeTimer;
        private static Il2CppUltEvents.UltEventHolder nativeCycle;
        private static Text controllerStatus, pointerStatus;
        private static string originalControllerStatus, originalPointerStatus, lastControllerStatus, lastPointerStatus;
        private static LineRenderer leftBeam, rightBeam;
        /// <summary>
        /// Empty rather than null while unbound, so the Length checks in BindingsAlive and
        /// InvokeNative need no null test.
        /// </summary>
        private static BoxCollider[] pads = Array.Empty<BoxCollider>();
        private static GameObject[] pulses = Array.Empty<GameObject>();
        private static Edge left, right;

        /// <summary>
        /// When set, it receives the pad index in place of InvokeNative; Update ignores its return
        /// value.
        /// </summary>
        internal static System.Func<int, bool> SubmitOverride;
        internal static Transform WeatherRoot => Alive(weather) ? weather : null;
        /// <summary>
        /// Raised on every bind and every release, so a bind followed by a release moves it up by
        /// two.
        /// </summary>
        internal static int BindingVersion { get; private set; }

        internal static void Install(Action<string> logger)
        {
            // Does nothing off Android or when already installed; Uninstall clears the flag so a
            // later Install runs again.
            if (installed || Application.platform != RuntimePlatform.Android)
                return;
            installed = true;
            log = logger;
            warned = false;
            activeScene = int.MinValue;
            sceneCount = -1;
            retries = 0;
            nextRetry = 0L;
            logger("Olympus weather pointer ready; uses the existing fourteen native weather controls.");
        }

        internal static void Uninstall()
        {
            installed = false;
            // Released before log is cleared so a failure while restoring the native pointers can
            // still be reported.
            ReleaseStation();
            SubmitOverride = null;
            log = null;
            warned = false;
            activeScene = int.MinValue;
            sceneCount = -1;
            retries = 0;
            nextRetry = 0L;
        }

        internal static void Update()
        {
            if (!installed)
                return;
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                int count = SceneManager.sceneCount;
                // A change in the loaded scene count also counts, which catches scenes loaded
                // additively under the same active scene.
                bool sceneChanged = activeScene != scene.handle || sceneCount != count;
                // Only true once a bind has succeeded, because station is set only at the end of a
                // complete bind.
                bool stationLost = station is not null && !BindingsAlive();
                long now = Environment.TickCount64;
                bool retry = retries > 0 && now >= nextRetry;
                if (sceneChanged || stationLost || retry)
                {
                    // Always released first, so native pointers and status text are restored
                    // before a fresh bind creates new beams.
                    ReleaseStation();
                    activeScene = scene.handle;
                    sceneCount = count;
                    bool found = BindStation(count);
                    if (!BindingsAlive() && (stationLost || retry || found))
                    {
                        // Trace: binding lost with no map found sets 10 attempts one second apart;
                        // each later failed retry drops 10, 9, … to 0, then retrying stops.
                        retries = stationLost || sceneChanged ? 10 : Math.Max(0, retries - 1);
                        nextRetry = now + 1000L;
                    }
                    else retries = 0;
                }
                if (!BindingsAlive())
                {
                    StopRays();
                    ResetEdges();
                    return;
                }
                // Hidden again every frame in case something on the map reactivates the native
                // pointers.
                if (nativePointers.activeSelf)
                    nativePointers.SetActive(false);
                // An inactive console keeps the binding but turns beams off and clears trigger
                // edges.
                if (!station.gameObject.activeInHierarchy)
                {
                    StopRays();
                    ResetEdges();
                    return;
                }
                RigManager rigManager = Player.RigManager;
                ControllerRig rig = Alive(rigManager) ? rigManager.controllerRig : null;
                Transform head = Alive(rig) ? rig.m_head : null;
                // The rig must belong to this rig manager, _avatarDirty must be clear and both
                // positions finite before any ray is cast.
                if (!Alive(rigManager) || !rigManager.gameObject.activeInHierarchy || !Alive(rig) || rig.manager != rigManager || !Alive(head) || rigManager._avatarDirty || !Finite(head.position) || !Finite(station.position))
                {
                    StopRays();
                    ResetEdges();
                    SetStatus("CONTROLS: WAITING FOR LOCAL PLAYER", "POINTERS: OFF");
                    return;
                }
                if ((head.position - station.position).sqrMagnitude > Reach * Reach)
                {
                    StopRays();
                    ResetEdges();
                    SetStatus("CONTROLS: APPROACH THE CONSOLE", "POINTERS: OFF");
                    return;
                }
                UIRig ui = UIRig.Instance;
                PopUpMenuView menu = Alive(ui) ? ui.popUpMenu : null;
                if (Alive(menu) && menu.m_IsActivated)
                {
                    StopRays();
                    ResetEdges();
                    SetStatus("CONTROLS: CLOSE THE GAME MENU TO USE WEATHER", "POINTERS: OFF");
                    return;
                }
                // Both hands are polled every frame so each beam and trigger edge stays current
                // even when the other hand presses.
                bool leftPressed = Poll(rig.leftController, rig, ref left, leftBeam, out int leftPad);
                bool rightPressed = Poll(rig.rightController, rig, ref right, rightBeam, out int rightPad);
                SetStatus("CONTROLS: POINT AND PULL TRIGGER", leftPad >= 0 || rightPad >= 0 ? "POINTERS: AIM + TRIGGER" : "POINTERS: AIM AT A WEATHER CONTROL");
                // The left hand wins a same-frame press: left on pad 3 and right on pad 5 gives
                // command 3.
                int command = leftPressed ? leftPad : rightPressed ? rightPad : -1;
                if (command >= 0)
                {
                    Func<int, bool> submit = SubmitOverride;
                    if (submit != null) submit(command);
                    else InvokeNative(command);
                }
            }
            catch (Exception error)
            {
                // Any failure warns once, drops the binding and schedules ten retries one second
                // apart; a failed retry uses one of those left.
                StopRays();
                ResetEdges();
                Warn(error);
                ReleaseStation();
                retries = retries > 0 ? retries - 1 : 10;
                nextRetry = Environment.TickCount64 + 1000L;
            }
        }

        /// <summary>
        /// Scans every loaded scene's roots and returns whether an Olympus_Map root was seen; a
        /// seen map is either fully bound or causes a throw.
        /// </summary>
        private static bool BindStation(int count)
        {
            bool seenMap = false;
            for (int s = 0; s < count; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.IsValid() || !scene.isLoaded)
                    continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (!Alive(root) || root.name != "Olympus_Map")
                        continue;
                    seenMap = true;
                    // A second map throws after the first is bound; Update's catch then releases
                    // that first binding too.
                    if (Alive(station))
                        throw new InvalidOperationException("Duplicate Olympus weather map.");
                    Transform surface = root.transform.Find("Olympus_WeatherConsole_Surface");
                    Transform controls = Alive(surface) ? surface.Find("WeatherControls") : null;
                    Transform canvas = Alive(surface) ? surface.Find("WorldConsoleCanvas") : null;
                    Transform pointersRoot = root.transform.Find("OlympusConsolePointers");
                    Transform weatherRoot = root.transform.Find("OlympusWeather");
                    LineRenderer nativeRay = Alive(pointersRoot) ? pointersRoot.Find("LeftConsolePointer")?.GetComponent<LineRenderer>() : null;
                    var timer = Alive(pointersRoot) ? pointersRoot.Find("QuarterSecondProximityTimer")?.GetComponent<Il2CppUltEvents.DelayedUltEventHolder>() : null;
                    var cycle = Alive(pointersRoot) ? pointersRoot.Find("ProximityCheckEveryQuarterSecond")?.GetComponent<Il2CppUltEvents.UltEventHolder>() : null;
                    Material material = Alive(nativeRay) ? nativeRay.sharedMaterial : null;
                    // The timer and cycle holders must both exist or both be absent; the native
                    // left ray's material is reused for the new beams.
                    if (!Alive(controls) || !Alive(canvas) || !Alive(pointersRoot) || !Alive(weatherRoot) || !Alive(material) || Alive(timer) != Alive(cycle))
                        throw new InvalidOperationException("The exact native Olympus weather console is incomplete.");
                    var foundPads = new BoxCollider[Names.Length];
                    var foundPulses = new GameObject[Names.Length];
                    for (int i = 0; i < Names.Length; i++)
                    {
                        Transform hostTransform = controls.Find(Names[i]);
                        BoxCollider host = Alive(hostTransform) ? hostTransform.GetComponent<BoxCollider>() : null;
                        Transform pulse = Alive(hostTransform) ? hostTransform.Find("HandTouch") : null;
                        if (!Alive(host) || !Alive(pulse))
                            throw new InvalidOperationException("Missing native weather control " + Names[i]);
                        foundPads[i] = host;
                        foundPulses[i] = pulse.gameObject;
                    }
                    // The canvas becomes the station, so distance and activity checks use the
                    // canvas.
                    station = canvas;
                    weather = weatherRoot;
                    pads = foundPads;
                    pulses = foundPulses;
                    nativePointers = pointersRoot.gameObject;
                    nativeTimer = timer;
                    nativeCycle = cycle;
                    // Read before the pointers are deactivated below, otherwise release could
                    // never re-enable them.
                    nativeWasActive = nativePointers.activeSelf;
                    // ReleaseStation invokes the cycle holder again only when the timer's _Wait
                    // was set at bind.
                    nativeHadStarted = Alive(timer) && timer._Wait != null;
                    controllerStatus = canvas.Find("ControllerStatus")?.GetComponent<Text>();
                    pointerStatus = canvas.Find("PointerStatus")?.GetComponent<Text>();
                    originalControllerStatus = Alive(controllerStatus) ? controllerStatus.text : null;
                    originalPointerStatus = Alive(pointerStatus) ? pointerStatus.text : null;
                    leftBeam = Beam(surface, "OlympusWeatherCompanionLeftRay", material);
                    rightBeam = Beam(surface, "OlympusWeatherCompanionRightRay", material);
                    // Coroutines stopped before the pointers are deactivated.
                    if (Alive(timer)) timer.StopAllCoroutines();
                    nativePointers.SetActive(false);
                    BindingVersion++;
                }
            }
            return seenMap;
        }

        /// <summary>
        /// Sets pad to the aimed control every frame for beam and status, but returns true only on
        /// the frame the primary button goes down on the same controller while aiming at an
        /// enabled, active control.
        /// </summary>
        private static bool Poll(BaseController controller, ControllerRig rig, ref Edge edge, LineRenderer line, out int pad)
        {
            pad = -1;
            if (!Alive(controller) || controller.contRig != rig || !controller.gameObject.activeInHierarchy)
            {
                // Edge cleared so a controller that comes back with the button already held cannot
                // fire on its first frame.
                edge = default;
                Hide(line);
                return false;
            }
            int id = controller.GetInstanceID();
            bool held = controller.GetPrimaryInteractionButton();
            bool pressed = edge.Controller == id && held && !edge.Held;
            // Edge stored before the direction checks, so a press during a frame with an invalid
            // pose is used up and does not fire later.
            edge.Controller = id;
            edge.Held = held;

            Vector3 origin = controller.transform.position;
            Vector3 dir = controller.transform.forward;
            // A forward vector well below unit length is treated as broken and no ray is cast.
            if (!Finite(origin) || !Finite(dir) || dir.sqrMagnitude < 0.5f)
            {
                Hide(line);
                return false;
            }
            // Default layer plus the first control's layer; the ray stops at its first hit, so
            // nearer Default geometry blocks the controls.
            int mask = 1 | 1 << pads[0].gameObject.layer;
            // The hit face must face the controller: head-on gives a dot of -1, while hits from
            // behind or grazing hits above -0.05 are ignored.
            if (Physics.Raycast(new Ray(origin, dir), out RaycastHit hit, Reach, mask, QueryTriggerInteraction.Collide) && Vector3.Dot(hit.normal, dir) < -0.05F)
            {
                for (int i = 0; i < pads.Length; i++)
                {
                    if (hit.collider == pads[i] && pads[i].enabled && pads[i].gameObject.activeInHierarchy)
                    {
                        pad = i;
                        break;
                    }
                }
            }
            if (Alive(line))
            {
                // The beam shows only while a control is hit and ends at the hit point.
                line.enabled = pad >= 0;
                if (pad >= 0)
                {
                    line.SetPosition(0, origin);
                    line.SetPosition(1, hit.point);
                }
            }
            return pressed && pad >= 0;
        }

        /// <summary>
        /// Activates the control's HandTouch child and lets the console's own objects react;
        /// returns false when unbound, out of range, or the console or control is inactive or
        /// disabled.
        /// </summary>
        internal static bool InvokeNative(int command)
        {
            if (!BindingsAlive() || command < 0 || command >= pulses.Length || !station.gameObject.activeInHierarchy || !pads[command].gameObject.activeInHierarchy || !pads[command].enabled)
                return false;
            pulses[command].SetActive(true);
            return true;
        }

        private static bool BindingsAlive()
        {
            // Timer and cycle are checked only when they were set at bind, since a console without
            // them still binds.
            if (!Alive(station) || !Alive(weather) || !Alive(nativePointers) || (nativeTimer is not null && !Alive(nativeTimer)) || (nativeCycle is not null && !Alive(nativeCycle)) || !Alive(leftBeam) || !Alive(rightBeam) || pads.Length != Names.Length || pulses.Length != Names.Length)
                return false;
            for (int i = 0; i < pads.Length; i++)
                if (!Alive(pads[i]) || !Alive(pulses[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Creates a disabled two-point world-space beam under the console surface, tapering from
        /// 0.004 to 0.002 wide, with no shadows.
        /// </summary>
        private static LineRenderer Beam(Transform parent, string name, Material material)
        {
            var beamObject = new GameObject(name);
            beamObject.transform.SetParent(parent, false);
            var line = beamObject.AddComponent<LineRenderer>();
            line.enabled = false;
            line.sharedMaterial = material;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.004F;
            line.endWidth = 0.002F;
            line.startColor = new Color(1F, 0.68F, 0.18F);
            line.endColor = new Color(1F, 0.88F, 0.48F);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static void ReleaseStation()
        {
            StopRays();
            ResetEdges();
            if (Alive(leftBeam)) UnityEngine.Object.Destroy(leftBeam.gameObject);
            if (Alive(rightBeam)) UnityEngine.Object.Destroy(rightBeam.gameObject);
            // Text is restored only if it still shows what SetStatus last wrote, so text changed
            // by anything else is left alone.
            if (Alive(controllerStatus) && lastControllerStatus != null && controllerStatus.text == lastControllerStatus && originalControllerStatus != null)
                controllerStatus.text = originalControllerStatus;
            if (Alive(pointerStatus) && lastPointerStatus != null && pointerStatus.text == lastPointerStatus && originalPointerStatus != null)
                pointerStatus.text = originalPointerStatus;
            // Re-enabled only if it was active at bind and is inactive now; failures here are
            // warned and the rest of the release still runs.
            if (Alive(nativePointers) && nativeWasActive && !nativePointers.activeSelf)
            {
                try
                {
                    nativePointers.SetActive(true);
                    if (Alive(nativeTimer)) nativeTimer.StopAllCoroutines();
                    // The cycle holder is invoked only when _Wait was set at bind and the pointers
                    // are now active in the hierarchy.
                    if (nativeHadStarted && Alive(nativeCycle) && nativePointers.activeInHierarchy) nativeCycle.Invoke();
                }
                catch (Exception error) { Warn(error); }
            }
            station = null;
            weather = null;
            nativePointers = null;
            nativeTimer = null;
            nativeCycle = null;
            leftBeam = null;
            rightBeam = null;
            pads = Array.Empty<BoxCollider>();
            pulses = Array.Empty<GameObject>();
            controllerStatus = null;
            pointerStatus = null;
            originalControllerStatus = null;
            originalPointerStatus = null;
            lastControllerStatus = null;
            lastPointerStatus = null;
            nativeWasActive = false;
            nativeHadStarted = false;
            BindingVersion++;
        }

        /// <summary>
        /// Writes only when the text differs from what was last written, so an unchanged status
        /// costs no assignment each frame.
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
        private static void ResetEdges() { left = default; right = default; }
        private static void Hide(LineRenderer line) { if (Alive(line) && line.enabled) line.enabled = false; }
        private static void StopRays() { Hide(leftBeam); Hide(rightBeam); }
        private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        /// <summary>
        /// Rejects both C# null and Unity objects that have been destroyed.
        /// </summary>
        private static bool Alive([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] UnityEngine.Object value) => value != null && value;
        /// <summary>
        /// Logs only the first failure per Install, using the innermost exception's message.
        /// </summary>
        private static void Warn(Exception error) { if (warned) return; warned = true; log?.Invoke("Olympus weather pointer unavailable: " + error.GetBaseException().Message); }
        /// <summary>
        /// Tracks which controller instance was last polled and whether its button was held.
        /// </summary>
        private struct Edge { public int Controller; public bool Held; }
    }
}
