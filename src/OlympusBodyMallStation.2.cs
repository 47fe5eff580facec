/*
 * Copies the native BodyMall booth out of a loaded Hub scene into a hidden cache that survives
 * scene loads, then places a copy of it at a marker in the Olympus map for the local player.
 * Update runs every frame: on a scene change, a lost marker or a timed retry it captures the
 * booth, binds the marker and places the copy in that order, and it then opens the placed panel
 * once the local rig and avatar are ready. Static batched renderers are rebuilt as standalone
 * compact meshes within fixed memory budgets, so the cache does not keep the Hub's combined meshes
 * alive. A Harmony prefix on three AvatarsPanelView methods limits the placed panel to the local
 * rig. Install must run before Update does anything, Uninstall undoes the patches, the cache and
 * the placement, and the whole feature runs only on Android.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppSLZ.VRMK;
using MelonLoader;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion;

internal static class OlympusBodyMallStation
{
    /// <summary>
    /// Harmony instance ID; UnpatchSelf removes only the patches made under this ID.
    /// </summary>
    private const string Owner = "norletec.olympus.bodymall";
    /// <summary>
    /// Budget for mesh storage the cache keeps, checked while counting meshes and while building
    /// each compact mesh.
    /// </summary>
    private const long MaxRetainedMeshBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Budget for the combined CPU copies of the batched source meshes, summed once per distinct
    /// mesh.
    /// </summary>
    private const long MaxSourceChannelBytes = 32L * 1024 * 1024;
    /// <summary>
    /// One slot for each of TexCoord0 to TexCoord7, matching the switch in MeshChannels.
    /// </summary>
    private const int UvCount = 8;
    private static Action<string>? log;
    private static Harmony? harmony;
    private static GameObject? cacheHolder, template, placed;
    private static AvatarsPanelView? placedPanel, pendingHubPanel;
    private static Transform? station, spawn;
    private static Text? status;
    private static string? originalStatus, lastStatus;
    /// <summary>
    /// int.MinValue and -1 never match a real scene, so the next Update sees a scene change;
    /// retries counts the timed capture attempts that are left.
    /// </summary>
    private static int activeScene = int.MinValue, sceneCount = -1, retries;
    /// <summary>
    /// Time of the next retry, in Environment.TickCount64 milliseconds.
    /// </summary>
    private static long nextRetry;
    /// <summary>
    /// cacheReady is set only after the template is fully built; cacheBlocked stops further capture
    /// attempts until Uninstall clears it.
    /// </summary>
    private static bool installed, warned, cacheReady, cacheBlocked;
    /// <summary>
    /// Height of the booth's lowest solid collider, in the booth's local units, used to seat the
    /// placed copy on its spawn point.
    /// </summary>
    private static float nativeFloor;
    /// <summary>
    /// Compact meshes built here; the template and every placed copy share them, so they are
    /// destroyed only when the cache is discarded.
    /// </summary>
    private static readonly List<Mesh> ownedMeshes = new();
    /// <summary>
    /// Sibling-index path from the booth root to a MeshFilter, paired with that filter's compact
    /// mesh, kept until ApplyGeometry applies it to the clone.
    /// </summary>
    private static readonly List<(int[] Path, Mesh Mesh)> replacements = new();
    private static Vector3 nativeScale = Vector3.one, nativeFront = Vector3.back;
    /// <summary>
    /// The patches are made on a local Harmony instance and published only after all three succeed;
    /// if any fails, the ones already made are removed again.
    /// </summary>
    public static void Install(Action<string> logger)
    {
        if (installed || Application.platform != RuntimePlatform.Android) return;
        var local = new Harmony(Owner);
        try
        {
            // A single prefix serves all three methods; when it returns false, Harmony skips the
            // original method.
            var filter = new HarmonyMethod(typeof(OlympusBodyMallStation), nameof(LocalSelectionOnly));
            local.Patch(AccessTools.DeclaredMethod(typeof(AvatarsPanelView),
                nameof(AvatarsPanelView.ConfirmSelection)), filter);
            local.Patch(AccessTools.DeclaredMethod(typeof(AvatarsPanelView),
                nameof(AvatarsPanelView.SelectSlot)), filter);
            local.Patch(AccessTools.DeclaredMethod(typeof(AvatarsPanelView),
                nameof(AvatarsPanelView.BodyLogSet)), filter);
            harmony = local; installed = true; log = logger; warned = false;
            // These sentinels make the first Update treat the current scene as new and start a
            // fresh run of retries.
            activeScene = int.MinValue; sceneCount = -1; retries = 0; nextRetry = 0;
            logger("Olympus genuine BodyMall ready; captures the native Hub " +
                "booth once per game session.");
        }
        catch (Exception e) { local.UnpatchSelf(); logger("Olympus genuine BodyMall unavailable: " + e.GetBaseException().Message); }
    }
    public static void Uninstall()
    {
        // ReleasePlacement runs first, so the body log is disconnected and the status text
        // restored while their references are still held.
        installed = false; ReleasePlacement();
        if (Alive(cacheHolder)) UnityEngine.Object.Destroy(cacheHolder);
        DropOwnedGeometry();
        cacheHolder = null; template = null; pendingHubPanel = null;
        cacheReady = false; cacheBlocked = false; harmony?.UnpatchSelf(); harmony = null; log = null; warned = false;
        activeScene = int.MinValue; sceneCount = -1; retries = 0;
    }
    public static void Update()
    {
        if (!installed) return;
        try
        {
            Scene active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            int loaded = UnityEngine.SceneManagement.SceneManager.sceneCount;
            long now = Environment.TickCount64;
            bool sceneChanged = active.handle != activeScene || loaded != sceneCount;
            // A reference that is not null but no longer Alive means the marker's native object
            // was destroyed, as happens when its scene unloads.
            bool markerLost = station is not null && !Alive(station);
            // A Hub panel was put off because it held a bodyLog, and that bodyLog is now gone
            // while the panel is still active, so capture can be tried again.
            bool hubLeft = !Alive(template) && Alive(pendingHubPanel) &&
                pendingHubPanel!.gameObject.activeInHierarchy &&
                !Alive(pendingHubPanel.bodyLog);
            if (sceneChanged || markerLost || hubLeft ||
                (retries > 0 && now >= nextRetry))
            {
                if (markerLost) ReleasePlacement();
                // A scene change or a lost marker grants 20 more attempts, one second apart; any
                // other trigger uses one up, and reaching zero ends the timed retries.
                retries = sceneChanged || markerLost ? 20 : retries - 1;
                activeScene = active.handle; sceneCount = loaded; nextRetry = now + 1000;
                if (hubLeft) pendingHubPanel = null;
                // Capture, bind and place run in this order, so one pass can finish all three when
                // the Hub and Olympus are loaded together.
                if (!Alive(template) && !cacheBlocked) CaptureHubBooth(loaded);
                if (!Alive(station)) BindMarker(loaded);
                if (Alive(station) && Alive(template) && !Alive(placed)) PlaceBooth();
                // Once the booth is placed, retries stop until the next scene change.
                if (Alive(placed)) retries = 0;
            }
            if (!Alive(station)) return;
            if (!Alive(template))
            {
                SetStatus(cacheBlocked ? "BODY MALL\nNative booth cannot be cached safely"
                                       : "BODY MALL\nVisit BONELAB Hub, then return here");
                return;
            }
            // No placed panel yet: placement is still waiting for the template or the spawn point.
            if (!Alive(placedPanel)) return;
            RigManager rig = BoneLib.Player.RigManager;
            if (!Alive(rig) || !rig.gameObject.activeInHierarchy || !Alive(rig.avatar))
            {
                // This is strictly a local player's booth. When that player is
                // absent there is no owner to preview, select or accept.
                if (Alive(placed) && placed!.activeSelf) placed.SetActive(false);
                SetStatus("BODY MALL\nWaiting for your local player");
                return;
            }
            // Assigned every frame because ClearPlayerState nulled it and the local rig can be
            // replaced.
            placedPanel.rigManager = rig;
            // The first opening waits while the rig reports _avatarDirty; once the booth is open,
            // this check no longer applies.
            if (rig._avatarDirty && !placed!.activeSelf)
            {
                SetStatus("BODY MALL\nWaiting for your avatar");
                return;
            }
            if (!placed!.activeSelf)
            {
                // The native prefab starts inactive and panels begin registered
                // but closed. The opening sequence supplies SLZ's disabled-start
                // settings only; it does not manufacture local record state.
                placed.SetActive(true);
                // rigManager is set before and after OnLevelLoad, so Activate sees the local rig
                // whatever OnLevelLoad leaves in the field.
                placedPanel.rigManager = rig;
                placedPanel.OnLevelLoad();
                placedPanel.rigManager = rig;
                placedPanel.Activate();
            }
            SetStatus("BODY MALL\nNative booth · your avatar and favorites");
        }
        catch (Exception e)
        {
            // Release the native connection before a guard can orphan the
            // per-player network body log.
            ReleaseBooth();
            // A failure before the cache is complete throws away the partial template and the
            // compact meshes; after that point the cache is kept for later scenes.
            if (!cacheReady && Alive(cacheHolder))
            {
                UnityEngine.Object.Destroy(cacheHolder);
                cacheHolder = null; template = null;
            }
            if (!cacheReady) DropOwnedGeometry();
            SetStatus("BODY MALL\nNative booth unavailable this session");
            // Only the first error after each Install is logged, so a fault repeating every frame
            // does not flood the log.
            if (!warned) { warned = true; log?.Invoke("Olympus BodyMall: " + e.GetBaseException().Message); }
            // Timed retries stop here; the next scene change or marker loss starts them again.
            retries = 0;
        }
    }
    /// <summary>
    /// Searches loaded scenes whose names contain "hub" (case-insensitive) for the body-mall
    /// controller, and builds the cache from the first booth that passes every check.
    /// </summary>
    private static void CaptureHubBooth(int count)
    {
        for (int index = 0; index < count; index++)
        {
            Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(index);
            if (!scene.IsValid() || !scene.isLoaded ||
                scene.name.IndexOf("hub", StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (AvatarsPanelView panel in root.GetComponentsInChildren<AvatarsPanelView>(true))
                {
                    if (!Alive(panel) || !panel.isBodyMall ||
                        panel.gameObject.name != "BodyMallController") continue;
                    Transform? booth = panel.transform.parent;
                    if (!Alive(booth) || !booth!.gameObject.activeInHierarchy ||
                        booth.name != "bodyMall" || !Complete(booth, panel)) continue;
                    // The loop continues, so another qualifying panel in the same search can still
                    // be captured.
                    if (Alive(panel.bodyLog))
                    {
                        // A room-scale Hub can reference the native body-mall
                        // panel from unrelated in-range props. Its preview
                        // avatar and bodyLog are session-local; waiting for
                        // that reference to clear is cheaper than deleting or
                        // retaining the preview geometry to escape it.
                        pendingHubPanel = panel; continue;
                    }
                    pendingHubPanel = null;
                    // A refusal of the geometry blocks capture for the rest of the session instead
                    // of retrying it on each scene change.
                    if (!CanRetainGeometry(booth, panel))
                    {
                        // The native panel is genuinely Hub-owned; do not
                        // replace it with a visible substitute merely because
                        // the preview mesh exceeds this optional fixed budget.
                        cacheBlocked = true; return;
                    }
                    // The world scale is recorded so the copy keeps the booth's size; a zero or
                    // negative axis, as on a mirrored booth, is rejected.
                    nativeScale = booth.lossyScale;
                    if (nativeScale.x <= 0 || nativeScale.y <= 0 || nativeScale.z <= 0)
                        throw new InvalidOperationException(
                            "Native BodyMall has an unsupported reflected scale.");
                    // The panel's front is the reverse of the canvas forward, in booth space,
                    // flattened to horizontal. InverseTransformDirection ignores scale, so the
                    // vector starts at unit length, and a squared length under .1 means the canvas
                    // faces mostly up or down.
                    nativeFront = booth.InverseTransformDirection(
                        -panel.canvas!.transform.forward); nativeFront.y = 0;
                    if (nativeFront.sqrMagnitude < .1f)
                        throw new InvalidOperationException("Native BodyMall front is invalid.");
                    nativeFront.Normalize();
                    // The booth's floor is the lowest point of its enabled,
                    // solid colliders, measured in the booth's local space.
                    nativeFloor = 0;
                    bool haveFloor = false;
                    Bounds floorBounds = default;
                    foreach (Collider item in booth.GetComponentsInChildren<Collider>(false))
                    {
                        if (!item.enabled || item.isTrigger) continue;
                        if (!haveFloor) { floorBounds = item.bounds; haveFloor = true; }
                        else floorBounds.Encapsulate(item.bounds);
                    }
                    // Takes the booth's own horizontal position at the lowest collider height.
                    // Example: booth at world y 2, lowest collider at y 1.5, scale 1, gives
                    // nativeFloor -0.5.
                    if (haveFloor) nativeFloor = booth.InverseTransformPoint(new Vector3(
                        booth.position.x, floorBounds.min.y, booth.position.z)).y;
                    // An inactive holder kept across loads holds the template in place after the
                    // Hub unloads and keeps it from ever running.
                    cacheHolder = new GameObject("OlympusNativeBodyMallCache");
                    cacheHolder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(cacheHolder);
                    // PanelView captures its disabled-start state during
                    // Awake. Clone inactive so no receiver or interaction
                    // trigger claims input until PlaceBooth activates it.
                    template = UnityEngine.Object.Instantiate(booth.gameObject, cacheHolder.transform, false);
                    // Instantiate copies activeSelf, so the template itself must be inactive for
                    // every placed copy to start inactive; Update's first-opening branch depends
                    // on that.
                    template.name = "NativeBodyMallTemplate"; template.SetActive(false);
                    // The clone's hierarchy matches the source, so the recorded sibling paths lead
                    // to the matching renderers.
                    ApplyGeometry(template.transform);
                    // The cache becomes the placement prefab. Store it at the native
                    // booth's identity transform; PlaceBooth owns world placement.
                    template.transform.localPosition = Vector3.zero;
                    template.transform.localRotation = Quaternion.identity;
                    template.transform.localScale = nativeScale;
                    AvatarsPanelView? clone = template.transform.Find("BodyMallController").
                        GetComponent<AvatarsPanelView>();
                    // Instantiate remaps references inside the copied hierarchy; this confirms
                    // they now point into the clone and not back into the Hub booth.
                    if (!Complete(template.transform, clone))
                        throw new InvalidOperationException("Native BodyMall clone lost an internal station reference.");
                    ClearPlayerState(clone!, template.transform);
                    cacheReady = true;
                    log?.Invoke("Captured genuine Hub bodyMall with native controller, canvas, preview, receiver, art, colliders and uiTrigger.");
                    return;
                }
        }
    }
    /// <summary>
    /// Adds up, once per mesh instance, the storage the cache would keep outside the preview
    /// subtree, and replaces externally batched renderers with compact meshes. Returns false and
    /// destroys any compact meshes on a budget or data failure.
    /// </summary>
    private static bool CanRetainGeometry(Transform root, AvatarsPanelView panel)
    {
        var seen = new HashSet<int>();
        var batchMeshes = new HashSet<int>(); var meshChannels = new Dictionary<int, MeshChannels>();
        long retained = 0, read = 0; bool estimated = false;
        // Uses the reported size, or else an estimate of 128 bytes per vertex plus 4 per index;
        // for example, 1000 vertices and 3000 indices give 140000 bytes.
        void count(Mesh? mesh)
        {
            if (!Alive(mesh) || !seen.Add(mesh.GetInstanceID())) return;
            long bytes = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(mesh);
            if (bytes <= 0)
            {
                bytes = mesh.vertexCount * 128L;
                for (int i = 0; i < mesh.subMeshCount; i++) bytes += mesh.GetIndexCount(i) * 4L;
                estimated = true;
            }
            // checked turns an overflow into an exception, which the catch below turns into a
            // refusal.
            retained = checked(retained + bytes);
            if (retained > MaxRetainedMeshBytes)
                throw new InvalidOperationException("booth geometry exceeds the 8 MiB cache limit");
        }
        try
        {
            foreach (MeshFilter item in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // The preview subtree is skipped because ClearPlayerState removes its avatars from
                // the copies.
                if (item.transform.IsChildOf(panel.previewTransform)) continue;
                Mesh mesh = item.sharedMesh; MeshRenderer? renderer = item.GetComponent<MeshRenderer>();
                Transform? batchRoot = Alive(renderer) ? renderer!.staticBatchRootTransform : null;
                // A static batched renderer whose batch root is missing or outside the booth is
                // given its own compact mesh instead of keeping the combined batch mesh.
                bool ownBatch = Alive(mesh) && Alive(renderer) && renderer!.isPartOfStaticBatch &&
                    (!Alive(batchRoot) || !batchRoot.IsChildOf(root));
                if (ownBatch)
                {
                    // Reading positions and channels on the CPU requires a readable mesh.
                    if (!mesh!.isReadable)
                        throw new InvalidOperationException("unreadable Hub static batch at " + renderer!.name);
                    if (Alive(renderer!.additionalVertexStreams))
                        throw new InvalidOperationException("native booth uses an unsupported extra vertex stream at " + renderer.name);
                    int key = mesh.GetInstanceID(); batchMeshes.Add(key);
                    // Channels are read once per combined mesh and shared by every renderer that
                    // draws from it; only first reads count toward the 32 MiB limit.
                    if (!meshChannels.TryGetValue(key, out MeshChannels? channels))
                    {
                        read += MeshChannels.ReadBytes(mesh);
                        if (read > MaxSourceChannelBytes)
                            throw new InvalidOperationException("Hub mesh channels exceed the 32 MiB temporary-read limit");
                        meshChannels.Add(key, channels = new MeshChannels(mesh));
                    }
                    Mesh compact = ExtractRenderer(mesh, renderer!, channels!, batchRoot);
                    ownedMeshes.Add(compact);
                    // The compact mesh is retained, so it counts against the cache budget.
                    count(compact);
                    // The path is collected walking upward and then reversed; an item at
                    // root.GetChild(2).GetChild(0) gives [2, 0].
                    List<int> path = new();
                    for (Transform current = item.transform; current != root; current = current.parent)
                        path.Add(current.GetSiblingIndex());
                    path.Reverse(); replacements.Add((path.ToArray(), compact));
                }
                else
                {
                    // Meshes that are not batched are kept as they are, together with any extra
                    // vertex streams on the renderer.
                    count(mesh);
                    if (Alive(renderer))
                    {
                        count(renderer!.additionalVertexStreams);
                        count(renderer.enlightenVertexStream);
                    }
                }
            }
            foreach (MeshCollider item in root.GetComponentsInChildren<MeshCollider>(true))
            {
                // A collider on the combined mesh would keep that whole mesh alive in the cache,
                // so the booth is refused.
                if (Alive(item.sharedMesh) && batchMeshes.Contains(item.sharedMesh!.GetInstanceID()))
                    throw new InvalidOperationException("a booth collider still references the combined Hub mesh");
                count(item.sharedMesh);
            }
            foreach (SkinnedMeshRenderer item in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (!item.transform.IsChildOf(panel.previewTransform)) count(item.sharedMesh);
            if (retained > MaxRetainedMeshBytes)
                throw new InvalidOperationException("booth geometry exceeds the 8 MiB cache limit");
            log?.Invoke($"Olympus BodyMall geometry: {replacements.Count} native batch parts compacted; {retained / 1048576.0:F2} MiB {(estimated ? "estimated" : "reported")} retained mesh storage; {read / 1048576.0:F2} MiB temporary channel reads. Cache and placement share meshes.");
            return true;
        }
        catch (Exception e)
        {
            DropOwnedGeometry();
            log?.Invoke("Olympus BodyMall not cached: " + e.GetBaseException().Message +
                ". No persistent booth clone or Hub combined mesh retained.");
            return false;
        }
    }
    /// <summary>
    /// Cuts the renderer's submesh range out of the combined mesh, keeps only the vertices it uses,
    /// and moves them from batch space into the renderer's local space.
    /// </summary>
    private static Mesh ExtractRenderer(Mesh source, MeshRenderer renderer, MeshChannels data, Transform? batchRoot)
    {
        int first = renderer.subMeshStartIndex, count = renderer.sharedMaterials.Length;
        if (count < 1 || first < 0 || first + count > source.subMeshCount)
            throw new InvalidOperationException("native BodyMall batch submesh range is invalid");
        var map = new Dictionary<int, int>(); var tris = new int[count][];
        long indices = 0;
        for (int subset = 0; subset < count; subset++)
        {
            // Index storage is counted at 4 bytes per index before the triangles are read.
            indices += (long)source.GetIndexCount(first + subset) * 4; if (indices > MaxRetainedMeshBytes)
                throw new InvalidOperationException("booth submesh indices exceed cache budget");
            var src = source.GetTriangles(first + subset, true); var output = new int[src.Length];
            for (int k = 0; k < output.Length; k++)
            {
                int old = src[k]; if (old < 0 || old >= data.Vertices.Length)
                    throw new InvalidOperationException("invalid native booth vertex index");
                // Vertices are renumbered densely in first-use order; indices [40,41,42,41,42,43]
                // become [0,1,2,1,2,3] with four vertices kept.
                if (!map.TryGetValue(old, out int next)) map.Add(old, next = map.Count);
                output[k] = next;
            }
            tris[subset] = output;
        }
        // The result is checked against the same budget, using the 128-bytes-per-vertex estimate
        // from count.
        if (map.Count == 0 || (long)map.Count * 128 + indices is < 0 or > MaxRetainedMeshBytes)
            throw new InvalidOperationException("native booth renderer exceeds compact mesh budget");
        var v = new Vector3[map.Count];
        // An optional channel is copied only when it has one entry per vertex; otherwise the
        // compact mesh leaves it out.
        Vector3[]? n = data.Normals.Length == data.Vertices.Length ? new Vector3[map.Count] : null;
        Vector4[]? t = data.Tangents.Length == data.Vertices.Length ? new Vector4[map.Count] : null;
        Color[]? c = data.Colors.Length == data.Vertices.Length ? new Color[map.Count] : null;
        Vector2[][] uv = new Vector2[UvCount][];
        for (int i = 0; i < UvCount; i++) if (data.Uv[i] != null) uv[i] = new Vector2[map.Count];
        // The combined vertices are in the batch root's space, or in world space without a root;
        // this matrix carries them into the renderer's local space.
        Matrix4x4 m = renderer.transform.worldToLocalMatrix *
            (Alive(batchRoot) ? batchRoot!.localToWorldMatrix : Matrix4x4.identity);
        // Normals use the inverse transpose; a mirroring matrix flips the tangent w sign to keep
        // bitangent handedness.
        Matrix4x4 normal = m.inverse.transpose; float tangentFlip = m.determinant < 0 ? -1 : 1;
        Bounds boundsAccumulator = default; bool firstVertex = true;
        foreach (var pair in map)
        {
            int o = pair.Key, id = pair.Value; v[id] = m.MultiplyPoint3x4(data.Vertices[o]);
            Vector3 world = renderer.transform.TransformPoint(v[id]);
            if (firstVertex) { boundsAccumulator = new Bounds(world, Vector3.zero); firstVertex = false; }
            else boundsAccumulator.Encapsulate(world);
            if (n != null) n[id] = normal.MultiplyVector(data.Normals[o]).normalized;
            if (t != null) { Vector4 tangent = data.Tangents[o]; Vector3 tv = m.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized; t[id] = new Vector4(tv.x, tv.y, tv.z, tangent.w * tangentFlip); }
            if (c != null) c[id] = data.Colors[o];
            for (int i = 0; i < UvCount; i++) if (uv[i] != null) uv[i][id] = data.Uv[i]![o];
        }
        // The rebuilt vertices, taken back to world space, must match the renderer's bounds:
        // centers within 0.1 and sizes within 0.2, from the squared limits.
        if ((boundsAccumulator.center - renderer.bounds.center).sqrMagnitude > .01f ||
            (boundsAccumulator.size - renderer.bounds.size).sqrMagnitude > .04f)
            throw new InvalidOperationException("native booth submesh bounds do not match its renderer");
        var compact = new Mesh { name = "OlympusBodyMallCompact_" + renderer.name,
            indexFormat = map.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        try
        {
            compact.vertices = v; if (n != null) compact.normals = n; if (t != null) compact.tangents = t; if (c != null) compact.colors = c;
            for (int i = 0; i < UvCount; i++) if (uv[i] != null) compact.SetUVs(i, uv[i]);
            // Bounds are left out of each SetTriangles and worked out once afterward.
            compact.subMeshCount = count; for (int i = 0; i < count; i++) compact.SetTriangles(tris[i], i, false);
            // UploadMeshData(true) drops the CPU copy after upload, so the mesh stops being
            // readable.
            compact.RecalculateBounds(); compact.UploadMeshData(true); return compact;
        }
        catch { UnityEngine.Object.Destroy(compact); throw; }
    }
    /// <summary>
    /// Points each recorded renderer of the clone at its compact mesh and clears its static batch
    /// and lightmap data. The list is then emptied, so later copies take the meshes from the
    /// template instead.
    /// </summary>
    private static void ApplyGeometry(Transform clone)
    {
        foreach (var item in replacements)
        {
            Transform node = clone;
            foreach (int index in item.Path) node = node.GetChild(index);
            node.GetComponent<MeshFilter>().sharedMesh = item.Mesh;
            MeshRenderer renderer = node.GetComponent<MeshRenderer>();
            renderer.SetStaticBatchInfo(0, 0); renderer.staticBatchRootTransform = null;
            renderer.additionalVertexStreams = null; renderer.enlightenVertexStream = null;
            renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1;
        }
        replacements.Clear();
    }
    /// <summary>
    /// Destroys only the compact meshes built here, not Hub meshes, and forgets any pending
    /// replacements.
    /// </summary>
    private static void DropOwnedGeometry()
    {
        foreach (Mesh mesh in ownedMeshes) if (Alive(mesh)) UnityEngine.Object.Destroy(mesh);
        ownedMeshes.Clear(); replacements.Clear();
    }
    /// <summary>
    /// Checked on the Hub source, the template and each placed copy: required children, and panel
    /// parts that all sit under this root, with exactly one panel.
    /// </summary>
    private static bool Complete(Transform? root, AvatarsPanelView? panel) =>
        Alive(root) && Alive(panel) && panel!.isBodyMall &&
        Alive(root!.Find("Art")) && Alive(root.Find("Colliders")) && Alive(root.Find("uiTrigger")) &&
        Alive(root.Find("PullCordReceiver/socket_Authenticator")) && Alive(root.Find("PreviewTransformZero")) &&
        Internal(root, panel.canvas) && Internal(root, panel.bodylogLock) &&
        Alive(panel.previewTransform) && panel.previewTransform.IsChildOf(root) &&
        Alive(panel.spiderChart) && panel.spiderChart!.transform.IsChildOf(root) &&
        root.GetComponentsInChildren<AvatarsPanelView>(true).Length == 1;
    private static bool Internal(Transform root, GameObject? item) =>
        Alive(item) && item!.transform.IsChildOf(root);
    /// <summary>
    /// Each preview avatar is made inactive and moved under the hidden cache holder before its
    /// delayed Destroy, so it leaves the booth at once. The panel then gets its own empty preview
    /// cache and no player references.
    /// </summary>
    private static void ClearPlayerState(AvatarsPanelView panel, Transform root)
    {
        foreach (Avatar item in panel.previewTransform!.GetComponentsInChildren<Avatar>(true))
        {
            if (!Alive(item) || !item.transform.IsChildOf(root)) continue;
            item.gameObject.SetActive(false);
            item.transform.SetParent(cacheHolder!.transform, false);
            UnityEngine.Object.Destroy(item.gameObject);
        }
        panel.previewAvatar = default!;
        panel.cachedPreviews = new Il2CppSystem.Collections.Generic.Dictionary<Barcode, Avatar>();
        panel.bodyLog = default!; panel.rigManager = default!;
        panel.includeInternalAvatars = true; panel.includeExternalAvatars = true;
        panel.enabledOnStart = true;
    }
    /// <summary>
    /// Binds the OlympusBodyMallStation child of a root named Olympus_Map. A second marker throws,
    /// and Update's catch reports the error; the status text is optional, and its original text is
    /// kept for restoration.
    /// </summary>
    private static void BindMarker(int count)
    {
        for (int index = 0; index < count; index++)
        {
            Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(index);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (!Alive(root) || root.name != "Olympus_Map") continue;
                Transform? marker = root.transform.Find("OlympusBodyMallStation");
                if (!Alive(marker)) continue; if (Alive(station)) throw new InvalidOperationException("Duplicate Olympus BodyMall markers.");
                station = marker; spawn = marker!.Find("BodyMallSpawn");
                if (!Alive(spawn)) throw new InvalidOperationException("Missing BodyMallSpawn marker.");
                status = marker.Find("BodyMallStatus")?.GetComponentInChildren<Text>(true);
                originalStatus = Alive(status) ? status!.text : null; lastStatus = null;
            }
        }
    }
    private static void PlaceBooth()
    {
        if (!Alive(template) || !Alive(spawn)) return;
        // The template is inactive, so the copy starts inactive and the panel's Awake waits for
        // Update's opening sequence.
        placed = UnityEngine.Object.Instantiate(template!, spawn, false);
        placed.name = "NativeBodyMall";
        // Remove the source authoring yaw, then reproduce it for the new
        // front while keeping our point above the native floor anchor.
        placed.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up) *
            Quaternion.Inverse(Quaternion.LookRotation(nativeFront, Vector3.up));
        // With nativeFloor -0.5 and scale y 1 the copy rises 0.5, putting its floor at the spawn
        // point.
        placed.transform.localPosition = new Vector3(0, -nativeFloor * nativeScale.y, 0);
        placed.transform.localScale = nativeScale;
        placedPanel = placed.transform.Find("BodyMallController").GetComponent<AvatarsPanelView>();
        if (!Complete(placed.transform, placedPanel)) throw new InvalidOperationException("Placed native BodyMall is incomplete.");
        ClearPlayerState(placedPanel!, placed.transform);
    }
    // The same patch guards both the placed booth and the native prefab. Only
    // the placed instance owns a per-player rig; leaving pooled cache state
    // untouched avoids mutating SLZ's global network body-log pool.
    private static bool LocalSelectionOnly(AvatarsPanelView __instance)
    {
        if (!installed || !Alive(placedPanel) || __instance != placedPanel) return true;
        RigManager rig = BoneLib.Player.RigManager;
        if (!Alive(rig) || !rig.gameObject.activeInHierarchy ||
            rig._avatarDirty) return false;
        __instance.rigManager = rig;
        PullCordDevice? bodyLog = __instance.bodyLog;
        if (!Alive(bodyLog) || bodyLog!.rm == rig) return true;
        // The device's back reference is cleared only when it points at this panel.
        if (bodyLog.apv == __instance) bodyLog.apv = null!;
        __instance.bodyLog = null!;
        return false;
    }
    /// <summary>
    /// Disconnects only a bodyLog that belongs to the local rig, and ignores disconnect errors so
    /// the copy is always destroyed.
    /// </summary>
    private static void ReleaseBooth()
    {
        if (Alive(placedPanel) && Alive(placedPanel!.bodyLog) && placedPanel.bodyLog!.rm == BoneLib.Player.RigManager)
        {
            try { placedPanel.DisconnectBodyLog(false); }
            catch { }
        }
        if (Alive(placed)) UnityEngine.Object.Destroy(placed);
        placed = null; placedPanel = null;
    }

    private static void ReleasePlacement()
    {
        ReleaseBooth();
        // The original text comes back only if the sign still shows this class's last write.
        if (Alive(status) && status!.text == lastStatus && originalStatus != null) status.text = originalStatus;
        station = null; spawn = null; status = null; originalStatus = null; lastStatus = null;
    }
    private static void SetStatus(string text)
    {
        // Writing every frame only invalidates the UI text mesh; remember the
        // last write so release/restoration can still recognize it.
        if (Alive(status) && text != lastStatus) { status!.text = text; lastStatus = text; }
    }
    /// <summary>
    /// Unity's overloaded bool also catches destroyed objects that are not C# null; NotNullWhen
    /// lets callers use the value without null warnings afterward.
    /// </summary>
    private static bool Alive([NotNullWhen(true)] UnityEngine.Object? value) => value is not null && value;

    private sealed class MeshChannels
    {
        public readonly Il2CppStructArray<Vector3> Vertices, Normals;
        public readonly Il2CppStructArray<Vector4> Tangents;
        public readonly Il2CppStructArray<Color> Colors;
        /// <summary>
        /// A slot stays null when the mesh lacks that TexCoord attribute.
        /// </summary>
        public readonly Il2CppStructArray<Vector2>?[] Uv = new Il2CppStructArray<Vector2>?[UvCount];
        public MeshChannels(Mesh mesh)
        {
            Vertices = mesh.vertices; Normals = mesh.normals; Tangents = mesh.tangents; Colors = mesh.colors;
            for (int i = 0; i < UvCount; i++)
                if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0 + i))
                    Uv[i] = i switch
                    {
                        0 => mesh.uv, 1 => mesh.uv2, 2 => mesh.uv3, 3 => mesh.uv4,
                        4 => mesh.uv5, 5 => mesh.uv6, 6 => mesh.uv7, _ => mesh.uv8
                    };
        }
        /// <summary>
        /// Estimates the temporary read in bytes: 12 for position, 12 for normal, 16 for tangent,
        /// 16 for color and 8 per UV. For example, position, normal and one UV make 32 bytes, or
        /// 320000 for 10000 vertices.
        /// </summary>
        public static long ReadBytes(Mesh mesh)
        {
            int stride = 12;
            if (mesh.HasVertexAttribute(VertexAttribute.Normal)) stride += 12;
            if (mesh.HasVertexAttribute(VertexAttribute.Tangent)) stride += 16;
            if (mesh.HasVertexAttribute(VertexAttribute.Color)) stride += 16;
            for (int i = 0; i < UvCount; i++)
            {
                VertexAttribute channel = VertexAttribute.TexCoord0 + i;
                if (!mesh.HasVertexAttribute(channel)) continue;
                // Only 2-component UVs are accepted because they are copied as Vector2.
                if (mesh.GetVertexAttributeDimension(channel) != 2)
                    throw new InvalidOperationException("unsupported native BodyMall UV channel dimension");
                stride += 8;
            }
            return checked((long)mesh.vertexCount * stride);
        }
    }
}
