/*
 * Rebuilds an avatar-selection booth found in a loaded scene whose name contains "hub" at a marker
 * inside an "Olympus_Map" root, polling from Update. On a scene change, a destroyed marker or a
 * one-second retry tick, Update first captures the booth once into a hidden persistent holder,
 * then binds the marker, then instantiates the cached template under its spawn point. Before
 * cloning, CanRetainGeometry checks mesh memory against byte budgets and rebuilds statically
 * batched parts as standalone compact meshes. ApplyGeometry then puts those meshes on the clone.
 * The template, its holder and the compact meshes last until Uninstall, while marker, status and
 * placed booth are released whenever the marker dies. Harmony prefixes installed by Install stop
 * the placed panel from selecting unless the local rig is ready.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.UI;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using RuntimePlatform = UnityEngine.RuntimePlatform;

namespace KratosPunchCompanion;

internal static class OlympusBodyMallStation
{
    /// <summary>
    /// Harmony id; UnpatchSelf on an instance with this id removes only the patches it applied.
    /// </summary>
    private const string Owner = "norletec.olympus.bodymall";
    /// <summary>
    /// Cap on total mesh bytes the cached booth may keep alive: 8 &lt;&lt; 20 is 8 MiB.
    /// </summary>
    private const long MaxRetainedMeshBytes = 8L << 20;
    /// <summary>
    /// Separate cap for the temporary full-channel arrays read from combined source meshes, 32
    /// &lt;&lt; 20 bytes.
    /// </summary>
    private const long MaxSourceChannelBytes = 32L << 20;
    private static Action<string> log;
    private static Harmony harmony;
    /// <summary>
    /// cacheHolder is an inactive persistent parent; template is the booth clone kept under it;
    /// placed is the live copy under the spawn marker.
    /// </summary>
    private static GameObject cacheHolder, template, placed;
    /// <summary>
    /// pendingHubPanel remembers a booth that had a body log attached, so Update can retry capture
    /// once that log is gone.
    /// </summary>
    private static AvatarsPanelView placedPanel, pendingHubPanel;
    private static Transform station, spawn;
    private static Text status;
    private static string originalStatus, lastStatus;
    /// <summary>
    /// retries counts remaining one-second rescans after a change; nextRetry is the
    /// Environment.TickCount64 deadline for the next one.
    /// </summary>
    private static int retries;
    private static long nextRetry;
    /// <summary>
    /// cacheBlocked is set when the geometry check fails and stops every later capture attempt
    /// until Uninstall resets it.
    /// </summary>
    private static bool installed, warned, cacheReady, cacheBlocked;
    /// <summary>
    /// Compact meshes created here; they are shared by the template and every placed copy, so they
    /// are destroyed only together with the cache.
    /// </summary>
    private static readonly List<Mesh> ownedMeshes = new();
    /// <summary>
    /// Each entry pairs the sibling-index path from the booth root to a MeshFilter with the compact
    /// mesh to assign there; ApplyGeometry consumes and clears the list.
    /// </summary>
    private static readonly List<(int[] Path, Mesh Mesh)> replacements = new();
    /// <summary>
    /// Sentinel values that no real scene handle or count matches, so the first Update always
    /// counts as a change.
    /// </summary>
    private static int activeScene = int.MinValue;
    private static int sceneCount = -1;
    /// <summary>
    /// Booth-local y of the lowest solid collider, used to stand the placed booth on its spawn
    /// point.
    /// </summary>
    private static float nativeFloor;
    private static Vector3 nativeScale = Vector3.one;
    /// <summary>
    /// Booth-local horizontal direction the booth faces, measured at capture; these defaults hold
    /// until a capture succeeds.
    /// </summary>
    private static Vector3 nativeFront = Vector3.back;

    public static void Install(Action<string> logger)
    {
        // Runs only on Android, and a second Install while installed does nothing.
        if (installed || Application.platform != RuntimePlatform.Android)
        {
            return;
        }
        // Patches go onto a local instance that is stored only after all three succeed, so a
        // failure part way lets the catch remove whatever was applied.
        var instance = new Harmony(Owner);
        try
        {
            // One prefix guards confirm, slot selection and body-log assignment; a false return
            // skips the original method.
            var guard = new HarmonyMethod(typeof(OlympusBodyMallStation), nameof(LocalSelectionOnly));
            instance.Patch(AccessTools.DeclaredMethod(typeof(AvatarsPanelView), nameof(AvatarsPanelView.ConfirmSelection)), prefix: guard);
            instance.Patch(AccessTools.DeclaredMethod(typeof(AvatarsPanelView), nameof(AvatarsPanelView.SelectSlot)), prefix: guard);
            instance.Patch(AccessTools.DeclaredMethod(typeof(AvatarsPanelView), nameof(AvatarsPanelView.BodyLogSet)), prefix: guard);
            harmony = instance;
            installed = true;
            log = logger;
            warned = false;
            // Resetting the sentinels makes the next Update rescan scenes from scratch.
            activeScene = int.MinValue;
            sceneCount = -1;
            retries = 0;
            nextRetry = 0;
            logger("Olympus genuine BodyMall ready; captures the native Hub booth once per game session.");
        }
        catch (Exception error)
        {
            instance.UnpatchSelf();
            logger("Olympus genuine BodyMall unavailable: " + error.GetBaseException().Message);
        }
    }

    public static void Uninstall()
    {
        // Cleared first so the prefix passes every call through and Update returns at once.
        installed = false;
        ReleasePlacement();
        if (Alive(cacheHolder))
        {
            UnityEngine.Object.Destroy(cacheHolder);
        }
        // Compact meshes are destroyed only after the holder, since the template still references
        // them.
        DropOwnedGeometry();
        cacheHolder = template = null;
        pendingHubPanel = null;
        cacheReady = cacheBlocked = false;
        harmony?.UnpatchSelf();
        harmony = null;
        log = null;
        warned = false;
        activeScene = int.MinValue;
        sceneCount = -1;
        retries = 0;
    }

    public static void Update()
    {
        if (!installed)
        {
            return;
        }
        try
        {
            var scene = SceneManager.GetActiveScene();
            var count = SceneManager.sceneCount;
            // Milliseconds since system start, compared with nextRetry.
            var now = Environment.TickCount64;
            // An additive load or unload changes sceneCount without changing the active handle, so
            // both are compared.
            bool changed = scene.handle != activeScene || count != sceneCount;
            // "is not null" sees the managed reference, while Alive also checks the native object,
            // so this is true exactly when the marker was destroyed underneath us.
            bool staleStation = station is not null && !Alive(station);
            // Capture was deferred because the hub booth had a body log; once that log is gone
            // while the panel is still active, capture is retried at once.
            bool hubLeft = !Alive(template) && Alive(pendingHubPanel) && pendingHubPanel.gameObject.activeInHierarchy && !Alive(pendingHubPanel.bodyLog);
            if (changed || staleStation || hubLeft || (retries > 0 && now >= nextRetry))
            {
                if (staleStation) ReleasePlacement();
                // A change or dead marker restarts the budget at 20 rescans, about 20 seconds at
                // one per second; a timer or hubLeft trigger spends one.
                if (changed || staleStation) retries = 20; else retries--;
                activeScene = scene.handle;
                sceneCount = count;
                nextRetry = now + 1000;
                if (hubLeft) pendingHubPanel = null;
                // Order matters: capture, then bind, then place, because placing needs both a
                // template and a spawn point.
                if (!Alive(template) && !cacheBlocked) CaptureHubBooth(count);
                if (!Alive(station)) BindMarker(count);
                if (Alive(station) && Alive(template) && !Alive(placed)) PlaceBooth();
                // Once a booth exists no further timed rescans are needed.
                if (Alive(placed)) retries = 0;
            }
            if (!Alive(station))
            {
                return;
            }
            if (!Alive(template))
            {
                // A marker without a cached template shows why the booth is absent.
                SetStatus(cacheBlocked ? "BODY MALL\nNative booth cannot be cached safely" : "BODY MALL\nVisit BONELAB Hub, then return here");
                return;
            }
            if (!Alive(placedPanel))
            {
                return;
            }
            var rig = BoneLib.Player.RigManager;
            // The booth is hidden while the local rig is missing, inactive or has no avatar.
            if (!Alive(rig) || !rig.gameObject.activeInHierarchy || !Alive(rig.avatar))
            {
                if (Alive(placed) && placed.activeSelf) placed.SetActive(false);
                SetStatus("BODY MALL\nWaiting for your local player");
                return;
            }
            // Rebound every frame so the panel always targets the current local rig.
            placedPanel.rigManager = rig;
            // While the avatar is rebuilding, an already visible booth stays up; only the first
            // showing waits.
            if (rig._avatarDirty && !placed.activeSelf)
            {
                SetStatus("BODY MALL\nWaiting for your avatar");
                return;
            }
            // rigManager is set both before and after OnLevelLoad, so Activate sees the local rig
            // whatever OnLevelLoad left in the field.
            if (!placed.activeSelf)
            {
                placed.SetActive(true);
                placedPanel.rigManager = rig;
                placedPanel.OnLevelLoad();
                placedPanel.rigManager = rig;
                placedPanel.Activate();
            }
            SetStatus("BODY MALL\nNative booth · your avatar and favorites");
        }
        catch (Exception error)
        {
            // Any failure destroys the placed booth, but a completed cache survives for later
            // scenes.
            ReleaseBooth();
            if (!cacheReady && Alive(cacheHolder))
            {
                // No retained source, replacement or compacted meshes after any capture failure.
                UnityEngine.Object.Destroy(cacheHolder);
                cacheHolder = template = null;
            }
            if (!cacheReady) DropOwnedGeometry();
            SetStatus("BODY MALL\nNative booth unavailable this session");
            // The error is logged only once per install, and retries stops so the failure is not
            // repeated every second.
            if (!warned)
            {
                warned = true;
                log?.Invoke("Olympus BodyMall: " + error.GetBaseException().Message);
            }
            retries = 0;
        }
    }

    private static void CaptureHubBooth(int count)
    {
        // Considers only loaded scenes whose name contains "hub", ignoring case.
        for (var i = 0; i < count; i++)
        {
            var loaded = SceneManager.GetSceneAt(i);
            if (!loaded.IsValid() || !loaded.isLoaded || loaded.name.IndexOf("hub", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            foreach (var root in loaded.GetRootGameObjects())
            {
                // Inactive children are included, so a disabled controller is still found.
                foreach (var found in root.GetComponentsInChildren<AvatarsPanelView>(true))
                {
                    if (!Alive(found) || !found.isBodyMall || found.gameObject.name != "BodyMallController")
                    {
                        continue;
                    }
                    // The booth root must be the controller's active parent named "bodyMall" and
                    // must pass Complete.
                    var bodyMall = found.transform.parent;
                    if (!Alive(bodyMall) || !bodyMall.gameObject.activeInHierarchy || bodyMall.name != "bodyMall" || !Complete(bodyMall, found))
                    {
                        continue;
                    }
                    // A booth with an attached body log is skipped for now; pendingHubPanel lets
                    // Update see when the log detaches.
                    if (Alive(found.bodyLog))
                    {
                        pendingHubPanel = found;
                        continue;
                    }
                    pendingHubPanel = null;
                    // This check also builds the compact replacements; a failure blocks capture
                    // for the rest of the session.
                    if (!CanRetainGeometry(bodyMall, found))
                    {
                        cacheBlocked = true;
                        return;
                    }
                    // World scale is recorded because the clone sits under an unscaled holder; any
                    // zero or negative axis is rejected.
                    nativeScale = bodyMall.lossyScale;
                    if (nativeScale.x <= 0 || nativeScale.y <= 0 || nativeScale.z <= 0) throw new InvalidOperationException("Native BodyMall has an unsupported reflected scale.");
                    // Front is the reverse of the canvas forward, expressed in booth space and
                    // flattened, e.g. canvas forward along local +z gives (0,0,-1).
                    nativeFront = bodyMall.InverseTransformDirection(-found.canvas.transform.forward);
                    nativeFront.y = 0;
                    // A squared length under 0.1 means the canvas faces mostly up or down and
                    // gives no usable heading.
                    if (nativeFront.sqrMagnitude < .1f) throw new InvalidOperationException("Native BodyMall front is invalid.");
                    nativeFront.Normalize();
                    // Example: booth root at y 2, lowest enabled non-trigger collider at y 1.5, no
                    // rotation and scale 1 gives nativeFloor -0.5.
                    nativeFloor = 0;
                    var foundSolid = false;
                    Bounds bounds = default;
                    foreach (var collider in bodyMall.GetComponentsInChildren<Collider>(false))
                    {
                        if (!collider.enabled || collider.isTrigger) continue;
                        if (!foundSolid) { bounds = collider.bounds; foundSolid = true; } else bounds.Encapsulate(collider.bounds);
                    }
                    if (foundSolid) nativeFloor = bodyMall.InverseTransformPoint(new Vector3(bodyMall.position.x, bounds.min.y, bodyMall.position.z)).y;
                    // The holder is inactive and kept across loads, so template components never
                    // run and survive the hub unloading.
                    cacheHolder = new GameObject("OlympusNativeBodyMallCache");
                    cacheHolder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(cacheHolder);
                    template = UnityEngine.Object.Instantiate(bodyMall.gameObject, cacheHolder.transform, false);
                    template.name = "NativeBodyMallTemplate";
                    template.SetActive(false);
                    // Paths were recorded on the hub booth, so they must be applied while the
                    // clone's hierarchy still matches it.
                    ApplyGeometry(template.transform);
                    template.transform.localPosition = Vector3.zero;
                    template.transform.localRotation = Quaternion.identity;
                    template.transform.localScale = nativeScale;
                    var clonePanel = template.transform.Find("BodyMallController").GetComponent<AvatarsPanelView>();
                    // Verifies the clone's panel references point inside the clone and not back
                    // into the hub booth.
                    if (!Complete(template.transform, clonePanel))
                    {
                        throw new InvalidOperationException("Native BodyMall clone lost an internal station reference.");
                    }
                    ClearPlayerState(clonePanel, template.transform);
                    cacheReady = true;
                    log?.Invoke("Captured genuine Hub bodyMall with native controller, canvas, preview, receiver, art, colliders and uiTrigger.");
                    return;
                }
            }
        }
    }

    private static bool CanRetainGeometry(Transform root, AvatarsPanelView panel)
    {
        // Instance ids make shared meshes count once toward the budget.
        var seen = new HashSet<int>();
        var batchMeshes = new HashSet<int>();
        var meshChannels = new Dictionary<int, MeshChannels>();
        long bytes = 0, scratch = 0;
        bool estimated = false;
        // Adds a mesh's size; when the profiler reports nothing it estimates 128 bytes per vertex
        // plus 4 per index, e.g. 1000 vertices and 3000 indices give 140,000 bytes.
        void retain(Mesh mesh)
        {
            if (!Alive(mesh) || !seen.Add(mesh.GetInstanceID())) return;
            long size = Profiler.GetRuntimeMemorySizeLong(mesh);
            if (size <= 0) { size = (long)mesh.vertexCount * 128; for (var i = 0; i < mesh.subMeshCount; i++) size += mesh.GetIndexCount(i) * 4L; estimated = true; }
            // Overflow throws, and the catch below turns it into a refusal like any budget breach.
            bytes = checked(bytes + size);
            if (bytes > MaxRetainedMeshBytes) throw new InvalidOperationException("booth geometry exceeds the 8 MiB cache limit");
        }
        try
        {
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // The preview subtree holds player avatars, which are not part of the booth
                // geometry.
                if (filter.transform.IsChildOf(panel.previewTransform)) continue;
                var mesh = filter.sharedMesh;
                var source = filter.GetComponent<MeshRenderer>();
                var sourceRoot = Alive(source) ? source.staticBatchRootTransform : null;
                // A statically batched renderer whose batch root is missing or outside the booth
                // draws from a combined hub mesh; keeping it would keep that whole mesh alive.
                if (Alive(mesh) && Alive(source) && source.isPartOfStaticBatch && (!Alive(sourceRoot) || !sourceRoot.IsChildOf(root)))
                {
                    if (!mesh.isReadable) throw new InvalidOperationException("unreadable Hub static batch at " + source.name);
                    if (Alive(source.additionalVertexStreams)) throw new InvalidOperationException("native booth uses an unsupported extra vertex stream at " + source.name);
                    var key = mesh.GetInstanceID();
                    batchMeshes.Add(key);
                    // Each combined mesh is read once and shared by all its renderers; scratch is
                    // charged before the read.
                    if (!meshChannels.TryGetValue(key, out var channels))
                    {
                        scratch += MeshChannels.ReadBytes(mesh);
                        if (scratch > MaxSourceChannelBytes) throw new InvalidOperationException("Hub mesh channels exceed the 32 MiB temporary-read limit");
                        meshChannels.Add(key, channels = new MeshChannels(mesh));
                    }
                    var replacement = ExtractRenderer(mesh, source, channels, sourceRoot);
                    // Added to ownedMeshes at once so the catch can destroy it if a later step
                    // fails.
                    ownedMeshes.Add(replacement);
                    retain(replacement);
                    // Sibling indices from the filter up to the root, reversed to run root-first,
                    // e.g. root.GetChild(2).GetChild(0) gives [2, 0].
                    var path = new List<int>();
                    for (var node = filter.transform; node != root; node = node.parent) path.Add(node.GetSiblingIndex());
                    path.Reverse();
                    replacements.Add((path.ToArray(), replacement));
                    continue;
                }
                retain(mesh);
                if (Alive(source))
                {
                    retain(source.additionalVertexStreams);
                    retain(source.enlightenVertexStream);
                }
            }
            // A collider on the combined mesh would still keep it alive after renderers are
            // compacted, so the booth is refused.
            foreach (var collider in root.GetComponentsInChildren<MeshCollider>(true))
            {
                if (Alive(collider.sharedMesh) && batchMeshes.Contains(collider.sharedMesh.GetInstanceID())) throw new InvalidOperationException("a booth collider still references the combined Hub mesh");
                retain(collider.sharedMesh);
            }
            foreach (var skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (!skinned.transform.IsChildOf(panel.previewTransform)) retain(skinned.sharedMesh);
            if (bytes > MaxRetainedMeshBytes) throw new InvalidOperationException("booth geometry exceeds the 8 MiB cache limit");
            log?.Invoke($"Olympus BodyMall geometry: {replacements.Count} native batch parts compacted; {bytes / 1048576d:F2} MiB {(estimated ? "estimated" : "reported")} retained mesh storage; {scratch / 1048576d:F2} MiB temporary channel reads. Cache and placement share meshes.");
            return true;
        }
        catch (Exception error)
        {
            // Everything built so far is destroyed, and false makes the caller block later
            // captures.
            DropOwnedGeometry();
            log?.Invoke("Olympus BodyMall not cached: " + error.GetBaseException().Message + ". No persistent booth clone or Hub combined mesh retained.");
            return false;
        }
    }

    /// <summary>
    /// Builds a standalone mesh from the renderer's range of submeshes in the combined mesh,
    /// keeping only the vertices those submeshes use.
    /// </summary>
    private static Mesh ExtractRenderer(Mesh source, MeshRenderer renderer, MeshChannels data, Transform batchRoot)
    {
        var start = renderer.subMeshStartIndex;
        // The renderer's range is one submesh per material, starting at subMeshStartIndex.
        var count = renderer.sharedMaterials.Length;
        if (count < 1 || start < 0 || start + count > source.subMeshCount) throw new InvalidOperationException("native BodyMall batch submesh range is invalid");
        // Original indices get compact numbers in first-seen order, e.g. triangles 10,11,10,12
        // become 0,1,0,2 with three vertices kept.
        var remap = new Dictionary<int, int>();
        var triangles = new int[count][];
        long indices = 0;
        for (var submesh = 0; submesh < count; submesh++)
        {
            indices += source.GetIndexCount(start + submesh) * 4L;
            if (indices > MaxRetainedMeshBytes) throw new InvalidOperationException("booth submesh indices exceed cache budget");
            // With applyBaseVertex true these are absolute indices into the combined vertex
            // arrays.
            var values = source.GetTriangles(start + submesh, true);
            var local = new int[values.Length];
            for (var i = 0; i < local.Length; i++)
            {
                var original = values[i];
                if (original < 0 || original >= data.Vertices.Length) throw new InvalidOperationException("invalid native booth vertex index");
                if (!remap.TryGetValue(original, out var compact)) remap.Add(original, compact = remap.Count);
                local[i] = compact;
            }
            triangles[submesh] = local;
        }
        // Same 128-bytes-per-vertex estimate as retain, plus the index bytes.
        if (remap.Count == 0 || (long)remap.Count * 128 + indices > MaxRetainedMeshBytes) throw new InvalidOperationException("native booth renderer exceeds compact mesh budget");
        var vertices = new Vector3[remap.Count];
        // Optional channels are copied only when they hold one value per vertex.
        var normals = data.Normals.Length == data.Vertices.Length ? new Vector3[remap.Count] : null;
        var tangents = data.Tangents.Length == data.Vertices.Length ? new Vector4[remap.Count] : null;
        var colors = data.Colors.Length == data.Vertices.Length ? new Color[remap.Count] : null;
        var uv = new Vector2[8][];
        for (var channel = 0; channel < 8; channel++) if (data.Uv[channel] != null) uv[channel] = new Vector2[remap.Count];
        // Static batching can compose a rotated/scaled Hub bodyMall root around already parented
        // renderers. Using cached lossyScale would double BatchRoot and scale this compact mesh.
        var batchToRenderer = renderer.transform.worldToLocalMatrix * (Alive(batchRoot) ? batchRoot.localToWorldMatrix : Matrix4x4.identity);
        // The inverse transpose keeps normals perpendicular under non-uniform scale.
        var normalMatrix = batchToRenderer.inverse.transpose;
        // A mirroring matrix flips the tangent w sign so the bitangent keeps its side.
        var handedness = batchToRenderer.determinant < 0 ? -1 : 1;
        Bounds itemBounds = default;
        var firstVertex = true;
        foreach (var pair in remap)
        {
            var sourceVertex = pair.Key;
            var vertex = pair.Value;
            vertices[vertex] = batchToRenderer.MultiplyPoint3x4(data.Vertices[sourceVertex]);
            // World positions are collected only to compare with the renderer's bounds below.
            var world = renderer.transform.TransformPoint(vertices[vertex]);
            if (firstVertex) { itemBounds = new Bounds(world, Vector3.zero); firstVertex = false; } else itemBounds.Encapsulate(world);
            if (normals != null) normals[vertex] = normalMatrix.MultiplyVector(data.Normals[sourceVertex]).normalized;
            if (tangents != null)
            {
                var t = data.Tangents[sourceVertex];
                var compactTangent = batchToRenderer.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                tangents[vertex] = new Vector4(compactTangent.x, compactTangent.y, compactTangent.z, t.w * handedness);
            }
            if (colors != null) colors[vertex] = data.Colors[sourceVertex];
            for (var channel = 0; channel < 8; channel++) if (uv[channel] != null) uv[channel]![vertex] = data.Uv[channel]![sourceVertex];
        }
        var expected = renderer.bounds;
        // Checks the transform: centers within 0.1 units and sizes within 0.2, taken from the
        // squared limits.
        if ((itemBounds.center - expected.center).sqrMagnitude > .01f || (itemBounds.size - expected.size).sqrMagnitude > .04f)
            throw new InvalidOperationException("native booth submesh bounds do not match its renderer");
        // 32-bit indices are used only above 65535 vertices.
        var mesh = new Mesh { name = "OlympusBodyMallCompact_" + renderer.name, indexFormat = remap.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        try
        {
            mesh.vertices = vertices;
            if (normals != null) mesh.normals = normals;
            if (tangents != null) mesh.tangents = tangents;
            if (colors != null) mesh.colors = colors;
            for (var channel = 0; channel < 8; channel++) if (uv[channel] != null) mesh.SetUVs(channel, uv[channel]);
            mesh.subMeshCount = count;
            // Bounds are skipped per submesh and computed once below.
            for (var submesh = 0; submesh < count; submesh++) mesh.SetTriangles(triangles[submesh], submesh, false);
            mesh.RecalculateBounds();
            // Passing true frees the CPU-side copy, so the mesh stops being readable and keeps
            // less memory.
            mesh.UploadMeshData(true);
            return mesh;
        }
        catch { UnityEngine.Object.Destroy(mesh); throw; }
    }

    private static void ApplyGeometry(Transform clone)
    {
        foreach (var item in replacements)
        {
            var child = clone;
            // Walks the recorded sibling path on the clone, which has the same structure as the
            // hub booth.
            foreach (var index in item.Path) child = child.GetChild(index);
            child.GetComponent<MeshFilter>().sharedMesh = item.Mesh;
            var clonedRenderer = child.GetComponent<MeshRenderer>();
            // Clear static-batch metadata on the compact replacement too.
            clonedRenderer.SetStaticBatchInfo(0, 0);
            clonedRenderer.staticBatchRootTransform = null;
            clonedRenderer.additionalVertexStreams = null;
            clonedRenderer.enlightenVertexStream = null;
            // Lightmap indices are cleared because the compact mesh is no longer part of the
            // batched original.
            clonedRenderer.lightmapIndex = -1;
            clonedRenderer.realtimeLightmapIndex = -1;
        }
        // Cleared so the paths apply only to the template; later copies inherit the meshes through
        // Instantiate.
        replacements.Clear();
    }

    private static void DropOwnedGeometry()
    {
        foreach (var mesh in ownedMeshes)
        {
            if (Alive(mesh)) UnityEngine.Object.Destroy(mesh);
        }
        ownedMeshes.Clear();
        replacements.Clear();
    }

    /// <summary>
    /// True only when the required children exist, the panel's canvas, lock, preview and chart lie
    /// inside this root, and the subtree holds exactly one panel, so a clone refers to nothing
    /// outside itself.
    /// </summary>
    private static bool Complete(Transform root, AvatarsPanelView panel)
    {
        return Alive(root) && Alive(panel) && panel.isBodyMall && Alive(root.Find("Art")) && Alive(root.Find("Colliders")) && Alive(root.Find("uiTrigger")) &&
            Alive(root.Find("PullCordReceiver/socket_Authenticator")) && Alive(root.Find("PreviewTransformZero")) && Internal(root, panel.canvas) &&
            Internal(root, panel.bodylogLock) && Alive(panel.previewTransform) && panel.previewTransform.IsChildOf(root) &&
            Alive(panel.spiderChart) && panel.spiderChart.transform.IsChildOf(root) && root.GetComponentsInChildren<AvatarsPanelView>(true).Length == 1;
    }

    private static bool Internal(Transform root, GameObject item)
    {
        return Alive(item) && item.transform.IsChildOf(root);
    }

    private static void ClearPlayerState(AvatarsPanelView panel, Transform root)
    {
        // Preview avatars are hidden and moved under the inactive holder before Destroy, which
        // Unity defers to the end of the frame.
        foreach (var avatar in panel.previewTransform.GetComponentsInChildren<Avatar>(true))
        {
            if (Alive(avatar) && avatar.transform.IsChildOf(root))
            {
                avatar.gameObject.SetActive(false);
                avatar.transform.SetParent(cacheHolder.transform, false);
                UnityEngine.Object.Destroy(avatar.gameObject);
            }
        }
        panel.previewAvatar = null;
        // A fresh preview cache, so no entry from the hub session is reused.
        panel.cachedPreviews = new Il2CppSystem.Collections.Generic.Dictionary<Il2CppSLZ.Marrow.Warehouse.Barcode, Avatar>();
        panel.bodyLog = null;
        panel.rigManager = null;
        panel.includeInternalAvatars = true;
        panel.includeExternalAvatars = true;
        panel.enabledOnStart = true;
    }

    /// <summary>
    /// Searches every loaded scene for an "Olympus_Map" root with a station child; a second match
    /// throws, and Update treats that as a failure for the session.
    /// </summary>
    private static void BindMarker(int count)
    {
        for (var i = 0; i < count; i++)
        {
            var loaded = SceneManager.GetSceneAt(i);
            if (!loaded.IsValid() || !loaded.isLoaded)
            {
                continue;
            }
            foreach (var root in loaded.GetRootGameObjects())
            {
                if (!Alive(root) || root.name != "Olympus_Map")
                {
                    continue;
                }
                var stationRoot = root.transform.Find("OlympusBodyMallStation");
                if (!Alive(stationRoot))
                {
                    continue;
                }
                if (Alive(station)) throw new InvalidOperationException("Duplicate Olympus BodyMall markers.");
                station = stationRoot;
                spawn = stationRoot.Find("BodyMallSpawn");
                if (!Alive(spawn)) throw new InvalidOperationException("Missing BodyMallSpawn marker.");
                // The status label is optional; its original text is saved so it can be restored
                // on release.
                status = stationRoot.Find("BodyMallStatus")?.GetComponentInChildren<Text>(true);
                originalStatus = Alive(status) ? status.text : null;
                lastStatus = null;
            }
        }
    }

    private static void PlaceBooth()
    {
        if (!Alive(template) || !Alive(spawn)) return;
        placed = UnityEngine.Object.Instantiate(template, spawn, false);
        placed.name = "NativeBodyMall";
        // Turns the booth so nativeFront maps onto the spawn's -z, e.g. nativeFront (1,0,0) is
        // first rotated to +z, then turned to face -z.
        placed.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(nativeFront, Vector3.up));
        // Continuing the floor example, -(-0.5) * 1 raises the booth 0.5 so its lowest collider
        // meets the spawn point.
        placed.transform.localPosition = new Vector3(0, -nativeFloor * nativeScale.y, 0);
        placed.transform.localScale = nativeScale;
        placedPanel = placed.transform.Find("BodyMallController").GetComponent<AvatarsPanelView>();
        if (!Complete(placed.transform, placedPanel)) throw new InvalidOperationException("Placed native BodyMall is incomplete.");
        // The live copy is cleared again, just as the template was.
        ClearPlayerState(placedPanel, placed.transform);
    }

    /// <summary>
    /// Other panels always pass through; on the placed panel a call is skipped while the local rig
    /// is missing, inactive or rebuilding its avatar.
    /// </summary>
    private static bool LocalSelectionOnly(AvatarsPanelView __instance)
    {
        if (!installed || !Alive(placedPanel) || __instance != placedPanel) return true;
        var rig = BoneLib.Player.RigManager;
        if (!Alive(rig) || !rig.gameObject.activeInHierarchy || rig._avatarDirty) return false;
        __instance.rigManager = rig;
        var bodyLog = __instance.bodyLog;
        // A body log owned by another rig is unlinked from this panel and the call is skipped.
        if (!Alive(bodyLog) || bodyLog.rm == rig) return true;
        if (bodyLog.apv == __instance) bodyLog.apv = null;
        __instance.bodyLog = null;
        return false;
    }

    private static void ReleaseBooth()
    {
        // A local body log is disconnected before the booth is destroyed; errors here are ignored
        // so teardown completes.
        if (Alive(placedPanel) && Alive(placedPanel.bodyLog) && placedPanel.bodyLog.rm == BoneLib.Player.RigManager)
        {
            try { placedPanel.DisconnectBodyLog(false); } catch { }
        }
        if (Alive(placed)) UnityEngine.Object.Destroy(placed);
        placed = null;
        placedPanel = null;
    }

    private static void ReleasePlacement()
    {
        ReleaseBooth();
        // The original label text comes back only if the label still shows the last text set here.
        if (Alive(status) && status.text == lastStatus && originalStatus != null) status.text = originalStatus;
        station = spawn = null;
        status = null;
        originalStatus = lastStatus = null;
    }

    private static void SetStatus(string text)
    {
        // Writes only when the text changes, so frame-by-frame calls do not touch the label.
        if (Alive(status) && text != lastStatus) { status.text = text; lastStatus = text; }
    }

    /// <summary>
    /// Checks both the managed reference and Unity's lifetime test, so destroyed native objects
    /// count as dead.
    /// </summary>
    private static bool Alive(UnityEngine.Object value) => value != null && value;

    /// <summary>
    /// Full channel arrays of one combined mesh, read once and shared by every renderer extracted
    /// from it.
    /// </summary>
    private sealed class MeshChannels
    {
        public readonly Il2CppStructArray<Vector3> Vertices, Normals;
        public readonly Il2CppStructArray<Vector4> Tangents;
        public readonly Il2CppStructArray<Color> Colors;
        public readonly Il2CppStructArray<Vector2>[] Uv;
        public MeshChannels(Mesh mesh)
        {
            Vertices = mesh.vertices; Normals = mesh.normals; Tangents = mesh.tangents; Colors = mesh.colors;
            Uv = new Il2CppStructArray<Vector2>[8];
            // Only UV channels the mesh actually has are read; the others stay null and are
            // skipped when copying.
            for (var channel = 0; channel < 8; channel++) if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0 + channel)) Uv[channel] = channel switch { 0 => mesh.uv, 1 => mesh.uv2, 2 => mesh.uv3, 3 => mesh.uv4, 4 => mesh.uv5, 5 => mesh.uv6, 6 => mesh.uv7, _ => mesh.uv8 };
        }
        /// <summary>
        /// Estimates the read size as vertexCount times stride: 12 bytes of position, plus 12 for
        /// normals, 16 for tangents, 16 for colors and 8 per UV channel. For example, normals plus
        /// UV0 give 32 bytes, and 10,000 vertices give 320,000 bytes.
        /// </summary>
        public static long ReadBytes(Mesh mesh)
        {
            var stride = 3 * sizeof(float);
            if (mesh.HasVertexAttribute(VertexAttribute.Normal)) stride += 3 * sizeof(float);
            if (mesh.HasVertexAttribute(VertexAttribute.Tangent)) stride += 4 * sizeof(float);
            if (mesh.HasVertexAttribute(VertexAttribute.Color)) stride += 4 * sizeof(float);
            for (var channel = 0; channel < 8; channel++)
            {
                var attribute = VertexAttribute.TexCoord0 + channel;
                if (mesh.HasVertexAttribute(attribute))
                {
                    // UV channels are read as two-component vectors, so any other dimension is
                    // rejected.
                    if (mesh.GetVertexAttributeDimension(attribute) != 2) throw new InvalidOperationException("unsupported native BodyMall UV channel dimension");
                    stride += 2 * sizeof(float);
                }
            }
            return checked((long)mesh.vertexCount * stride);
        }
    }
}
