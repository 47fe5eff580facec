/*
 * Turns one training bag inside a fixed map hierarchy into a native attack receiver that never
 * breaks, and writes each hit to a text readout. Hooks on entity Awake, on Fusion's prop setup and
 * a per-frame scene scan in Update all lead to Bind, which adds an ObjectDestructible and
 * ImpactSFX to the bag and stores everything in the single static Binding. The TakeDamage prefix
 * and postfix refill the receiver around each hit, show the amount and mark it pending. Update
 * then hands pending readings to FusionApi at most every 100 ms, and FusionApi applies readings
 * that arrive from other players. Install must succeed before Update does anything, and Uninstall
 * releases the binding before removing the hooks.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppUltEvents;
using UText = UnityEngine.UI.Text;

namespace KratosPunchCompanion;

/// <summary>
/// All state is static, so at most one bag is bound at a time; current is the only link between the
/// Harmony callbacks, Update and FusionApi.
/// </summary>
internal static class OlympusTrainingDummy
{
    private const string MapRoot = "Olympus_Map";
    private const string Marker = "OlympusTrainingDummy";
    private const string Top = "BagTop";
    private const string Readout = "TrainingDamageReadout";
    /// <summary>
    /// Divisor for the readout's vitality figure: 37 HP shows as 3.7.
    /// </summary>
    private const double HealthPerVitality = 10;
    /// <summary>
    /// Health the receiver holds between hits; ObserveDamage restores it after every TakeDamage
    /// call.
    /// </summary>
    private const float RestingHealth = 1e30f;
    /// <summary>
    /// These hold the last scene state Update saw; sceneCount is never -1 for real scenes, so the
    /// first Update always scans.
    /// </summary>
    private static int activeScene = int.MinValue;
    private static int sceneCount = -1;
    private static Harmony? hooks;
    private static Action<string>? log;
    private static Binding? current;
    /// <summary>
    /// Lets Report log only its first message per install.
    /// </summary>
    private static bool reported;
    /// <summary>
    /// Remaining one-second rescans after a load where the map root was seen but the bag did not
    /// bind; nextRetry is the TickCount64 deadline for the next one.
    /// </summary>
    private static int retries;
    private static long nextRetry;
    /// <summary>
    /// Last LabFusion assembly tried, so a failing FusionApi constructor is not retried every
    /// frame.
    /// </summary>
    private static Assembly? attemptedFusion;
    private static FusionApi? fusion;

    /// <summary>
    /// Runs only on Android and only once. Every target is resolved and type-checked before the
    /// first Patch call, and any later failure unpatches whatever was applied, so a failed install
    /// leaves hooks null and Update inert.
    /// </summary>
    internal static void Install(Action<string> logger)
    {
        if (hooks is not null || Application.platform != RuntimePlatform.Android) return;
        var harmony = new Harmony("norletec.olympus.trainingdummy");
        try
        {
            var takeDamage = AccessTools.DeclaredMethod(typeof(ObjectDestructible), nameof(ObjectDestructible.TakeDamage),
                new[] { typeof(Vector3), typeof(float), typeof(bool), typeof(Il2CppSLZ.Marrow.Data.AttackType) });
            var destroy = AccessTools.DeclaredMethod(typeof(ObjectDestructible), nameof(ObjectDestructible.DestroyNoDebris), Type.EmptyTypes);
            var impact = AccessTools.DeclaredMethod(typeof(ImpactSFX), nameof(ImpactSFX.ReceiveAttack), new[] { typeof(Il2CppSLZ.Marrow.Combat.Attack) });
            var awake = AccessTools.DeclaredMethod(typeof(MarrowEntity), nameof(MarrowEntity.Awake), Type.EmptyTypes);
            // A missing method also fails here, because null?.ReturnType is null and so differs
            // from typeof(void).
            if (takeDamage?.ReturnType != typeof(void) || destroy?.ReturnType != typeof(void) ||
                impact?.ReturnType != typeof(void) || awake?.ReturnType != typeof(void))
                throw new MissingMethodException("Expected the native bag damage/initialization entry points.");
            // The damage prefix runs last among prefixes, directly before the native body; the
            // postfix restores resting health and records the hit.
            harmony.Patch(takeDamage, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy),
                nameof(BeforeDamage)) { priority = Priority.Last }, postfix: new HarmonyMethod(typeof(OlympusTrainingDummy),
                nameof(ObserveDamage)));
            harmony.Patch(destroy, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy),
                nameof(BeforeDestroy)) { priority = Priority.Last });
            harmony.Patch(impact, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy),
                nameof(BeforeImpactAttack)));
            // The Awake prefix runs ahead of other prefixes, so the bag entity is validated before
            // they or the native Awake see it.
            harmony.Patch(awake, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy),
                nameof(BeforeEntityAwake)) { priority = Priority.First }, postfix: new HarmonyMethod(typeof(OlympusTrainingDummy),
                nameof(AfterEntityAwake)));
            // Shared state is set only after all patches succeed.
            hooks = harmony;
            log = logger;
            reported = false;
            activeScene = int.MinValue;
            sceneCount = -1;
            retries = 0;
            BindFusion();
            logger("Olympus Zeus bag ready; native incoming HP and vitality-capacity equivalent (10 HP = 1), with an unbreakable target.");
        }
        catch (Exception ex)
        {
            harmony.UnpatchSelf();
            logger("Olympus Zeus bag unavailable: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Called every frame. Rebinds only when the scene set changes, the binding is lost or a retry
    /// is due, then keeps Fusion tracking going and publishes the newest pending hit.
    /// </summary>
    internal static void Update()
    {
        if (hooks is null) return;
        try
        {
            var scene = SceneManager.GetActiveScene();
            int count = SceneManager.sceneCount;
            long now = Environment.TickCount64;
            // Scene count is compared too, so additive loads that leave the active scene unchanged
            // still trigger a scan.
            bool sceneChanged = activeScene != scene.handle || sceneCount != count;
            bool lost = current is not null && !Valid(current);
            bool retrying = retries > 0 && now >= nextRetry;
            if (sceneChanged || lost || retrying)
            {
                activeScene = scene.handle;
                sceneCount = count;
                // Release clears current, so the lost bag can be rebound in this same pass.
                if (lost) Release();
                if (current is null)
                {
                    bool sawMap = BindScenes(count);
                    // Bound gives 0. After a change or loss: 10 if the map root was found, else 0.
                    // On a retry tick: one fewer. Example: map present but bag not ready gives 10
                    // after the load, then 9 down to 0 a second apart, and the report fires on the
                    // tick that reaches 0.
                    retries = current is not null ? 0 : sceneChanged || lost ? sawMap ? 10 : 0 : Math.Max(0, retries - 1);
                    nextRetry = now + 1000;
                    if (sawMap && current is null && retries == 0)
                        Report("could not bind BagTop after load retries; check this map and companion version.");
                }
            }
            // Fusion can load after install, so this repeats every frame; BindFusion returns at
            // once for an assembly already tried.
            BindFusion();
            var bound = current;
            if (bound is not null) fusion?.EnsureTracked(bound, now);
            if (bound?.HasPending == true && now >= bound.NextPublish)
            {
                // One publish attempt per 100 ms; only the latest hit is kept, so hits within that
                // window overwrite each other.
                bound.NextPublish = now + 100;
                // True from Publish clears the flag, false keeps it for the next attempt. Without
                // a FusionApi the comparison is false and the reading is dropped.
                bound.HasPending = fusion?.Publish(bound, bound.Pending) == false;
            }
        }
        catch (Exception ex) { Report("kept its last reading after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Releases the bag while the hooks are still in place, detaches the metadata handler and
    /// unpatches every hook, including the Fusion prop prefix added to the same Harmony instance.
    /// reported is reset so a later install can log again.
    /// </summary>
    internal static void Uninstall()
    {
        Release();
        fusion?.Detach();
        fusion = null;
        attemptedFusion = null;
        hooks?.UnpatchSelf(); hooks = null; log = null; reported = false; activeScene = int.MinValue; sceneCount = -1; retries = 0;
    }

    /// <summary>
    /// Calls Validate on the bag entity before its Awake; a failure is only logged, so Awake still
    /// proceeds.
    /// </summary>
    private static void BeforeEntityAwake(MarrowEntity __instance)
    {
        if (!IsAuthoredTop(__instance)) return;
        try { __instance.Validate(); }
        catch (Exception ex) { Report("native entity validation deferred after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Matches only the exact chain Top under Marker under a MapRoot root, and nothing while
    /// uninstalled.
    /// </summary>
    private static bool IsAuthoredTop(MarrowEntity entity)
    {
        return hooks is not null && Alive(entity) && entity.name == Top &&
            Alive(entity.transform.parent) && entity.transform.parent.name == Marker &&
            entity.transform.root.name == MapRoot;
    }

    /// <summary>
    /// Binds as soon as the bag entity finishes Awake, usually before Update's scan would find it;
    /// the Fusion prop prefix comes through here too.
    /// </summary>
    private static void AfterEntityAwake(MarrowEntity __instance)
    {
        if (current is not null || !IsAuthoredTop(__instance)) return;
        try
        {
            var marker = __instance.transform.parent;
            if (Alive(marker) && marker.name == Marker && marker.root.name == MapRoot)
                Bind(marker);
        }
        catch (Exception ex) { Report("early binding deferred after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Scans the root objects of every loaded scene for the map root. Returns true when a bag was
    /// bound or a map root was seen, which Update uses to decide whether retrying is worthwhile.
    /// </summary>
    private static bool BindScenes(int count)
    {
        bool sawMap = false;
        for (int s = 0; s < count; s++)
        {
            var scene = SceneManager.GetSceneAt(s);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (!Alive(root) || root.name != MapRoot) continue;
                sawMap = true;
                var marker = root.transform.Find(Marker);
                if (Alive(marker) && Bind(marker)) return true;
            }
        }
        return sawMap;
    }

    /// <summary>
    /// Binds only a bag that matches the authored layout exactly; any mismatch returns false so a
    /// later retry can try again. Components are added while the bag is deactivated, so Unity
    /// defers their Awake and OnEnable until every field is set.
    /// </summary>
    private static bool Bind(Transform marker)
    {
        if (current is not null || marker.name != Marker || marker.root.name != MapRoot ||
            !marker.gameObject.activeInHierarchy || !marker.gameObject.scene.IsValid() ||
            !marker.gameObject.scene.isLoaded || marker.GetComponentInParent<RigManager>()) return false;
        var top = marker.Find(Top);
        var readout = marker.Find(Readout);
        if (!Alive(top) || top.parent != marker || !Alive(readout)) return false;
        var body = top.GetComponent<Rigidbody>();
        var entity = top.GetComponent<MarrowEntity>();
        // Inactive children count too, so the readout must hold exactly one Text anywhere beneath
        // it.
        var labels = readout.GetComponentsInChildren<UText>(true);
        var colliders = top.GetComponents<Collider>();
        var joints = top.GetComponents<ConfigurableJoint>();
        // Requires a single dynamic body with one joint and no receiver components of its own, so
        // the added ObjectDestructible and ImpactSFX are the only ones on the bag.
        if (!Alive(body) || body.isKinematic || !Alive(entity) || labels.Length != 1 ||
            !Alive(labels[0]) || !labels[0].gameObject.activeInHierarchy || top.gameObject.layer != 15 ||
            joints.Length != 1 || colliders.Length == 0 || top.GetComponentsInChildren<Rigidbody>(true).Length != 1 ||
            top.GetComponent<ObjectDestructible>() || top.GetComponent<ImpactSFX>()) return false;
        // Every collider must be enabled, solid and attached to the bag's own body.
        foreach (var collider in colliders)
            if (!Alive(collider) || !collider.enabled || collider.isTrigger || collider.attachedRigidbody != body) return false;

        var receiverObject = top.gameObject;
        // activeSelf is recorded so the finally block restores the bag's own flag rather than
        // forcing it on.
        bool wasActive = receiverObject.activeSelf;
        ImpactSFX? sfx = null;
        ObjectDestructible? receiver = null;
        receiverObject.SetActive(false);
        try
        {
            sfx = receiverObject.AddComponent<ImpactSFX>();
            // The sound component stays disabled and BeforeImpactAttack skips its ReceiveAttack,
            // so it serves only as the receiver's _impactSfx reference.
            sfx.enabled = false;
            sfx.altImpactColliders = new Il2CppReferenceArray<Collider>(0);
            sfx.bluntAttack = false;
            receiver = receiverObject.AddComponent<ObjectDestructible>();
            receiver._rb = body;
            receiver._impactSfx = sfx;
            // Only attacks deal damage and impacts are ignored; the multipliers are set to 1 and
            // there are no critical colliders.
            receiver.damageFromAttack = true;
            receiver.damageFromImpact = false;
            receiver.attackMod = 1f;
            receiver.attackType = (Il2CppSLZ.Marrow.Data.AttackType)64;
            receiver.modTypeDamage = 1f;
            receiver.colCrit = new Il2CppReferenceArray<Collider>(0);
            receiver.modCrit = 0f;
            receiver.OnDestruct = new();
            // Health and required hit count start at their extreme values; the damage hooks then
            // manage health around each hit.
            receiver.maxHealth = RestingHealth;
            receiver._health = receiver.maxHealth;
            receiver.reqHitCount = int.MaxValue;
            receiver._isDead = false;
            receiver._hits = 0;
            receiver.enabled = true;
            // current is set only once every field is assigned, so a throw above leaves nothing
            // bound.
            current = new Binding(marker, top, body, entity, labels[0], receiver, sfx);
        }
        catch
        {
            // Half-built components are destroyed and the exception goes on to the caller's catch.
            if (Alive(receiver)) UnityEngine.Object.Destroy(receiver);
            if (Alive(sfx)) UnityEngine.Object.Destroy(sfx);
            throw;
        }
        finally
        {
            // Runs on success and on failure, so the bag is reactivated whenever it still exists.
            if (Alive(receiverObject)) receiverObject.SetActive(wasActive);
        }
        SetText(current, "PUNCH ZEUS\nINCOMING HP: 0\nVITALITY EQUIV: 0 (10 HP = 1)");
        try { log?.Invoke("Olympus Zeus bag bound: native attack receiver active on BagTop; waiting for its first real hit."); }
        catch { }
        return true;
    }

    /// <summary>
    /// Prefix on TakeDamage; __1 is the damage amount, and only the bound receiver is touched.
    /// Non-finite or negative amounts skip the native call; the postfix still runs and just
    /// restores resting health.
    /// </summary>
    private static bool BeforeDamage(ObjectDestructible __instance, float __1)
    {
        var bound = current;
        if (bound is null || !Alive(__instance) || __instance != bound.Receiver) return true;
        if (!float.IsFinite(__1) || __1 < 0) return false;
        // Health becomes twice the hit, at least 1, so the hit can take only half: 37 gives 74,
        // 0.3 gives 1. Amounts above half of float.MaxValue use float.MaxValue so doubling cannot
        // overflow to infinity.
        __instance.maxHealth = __1 <= float.MaxValue / 2 ? Math.Max(1f, __1 * 2f) : float.MaxValue;
        __instance._health = __instance.maxHealth;
        __instance._hits = 0;
        __instance._isDead = false;
        __instance._bloodied = false;
        return true;
    }

    /// <summary>
    /// Postfix; always restores the resting state first, then records only valid amounts from a
    /// binding that is still valid.
    /// </summary>
    private static void ObserveDamage(ObjectDestructible __instance, float __1)
    {
        var bound = current;
        if (bound is null || !Alive(__instance) || __instance != bound.Receiver) return;
        __instance.maxHealth = RestingHealth;
        __instance._health = RestingHealth;
        __instance._hits = 0;
        __instance._isDead = false;
        __instance._bloodied = false;
        if (!Valid(bound) || !float.IsFinite(__1) || __1 < 0) return;
        try
        {
            ShowDamage(bound, __1);
            // Only the latest amount is pending; Update publishes it.
            bound.Pending = __1;
            bound.HasPending = true;
            // Logs the first real hit once per binding.
            if (!bound.HitReported)
            {
                bound.HitReported = true;
                try { log?.Invoke("Olympus Zeus bag received native TakeDamage: " + __1.ToString("G9", CultureInfo.InvariantCulture) + " HP; per-hit refill active."); }
                catch { }
            }
        }
        catch (Exception ex) { Report("shared reading deferred after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Both prefixes return false only for the bound receiver and its sound, so those native calls
    /// are skipped for the bag while other objects run normally.
    /// </summary>
    private static bool BeforeDestroy(ObjectDestructible __instance) => current is null || !Alive(__instance) || __instance != current.Receiver;
    private static bool BeforeImpactAttack(ImpactSFX __instance) => current is null || !Alive(__instance) || __instance != current.Impact;

    /// <summary>
    /// Fails if any bound object was destroyed, the bag left its marker, the marker moved under
    /// another root or the scene unloaded.
    /// </summary>
    private static bool Valid(Binding bound)
    {
        return Alive(bound.Marker) && Alive(bound.Top) && Alive(bound.Body) && Alive(bound.Entity) &&
            Alive(bound.Receiver) && Alive(bound.Map) && bound.Top.parent == bound.Marker &&
            bound.Marker.root == bound.Map && bound.Top.gameObject.scene.IsValid() && bound.Top.gameObject.scene.isLoaded;
    }

    /// <summary>
    /// 37 gives "INCOMING HP: 37" and "VITALITY EQUIV: 3.7". G9 keeps enough digits to round-trip
    /// any float, and invariant culture always writes a dot.
    /// </summary>
    private static void ShowDamage(Binding bound, float hp)
        => SetText(bound, "INCOMING HP: " + hp.ToString("G9", CultureInfo.InvariantCulture) +
            "\nVITALITY EQUIV: " + (hp / HealthPerVitality).ToString("G9", CultureInfo.InvariantCulture) +
            "\n10 HP = 1 vitality capacity");

    /// <summary>
    /// Skips unchanged text; Last also lets Release check whether the label still shows text
    /// written here.
    /// </summary>
    private static void SetText(Binding bound, string text)
    {
        if (!Alive(bound.Label) || bound.Last == text) return;
        bound.Label.text = text;
        bound.Last = text;
    }

    /// <summary>
    /// current is cleared first so the hooks stop matching the receiver. The label gets its
    /// original text back only if it still shows the last text written here. Each step has its own
    /// catch so one failure does not stop the rest.
    /// </summary>
    private static void Release()
    {
        var bound = current;
        current = null;
        if (bound is null) return;
        try { if (Alive(bound.Label) && bound.Last is not null && bound.Label.text == bound.Last) bound.Label.text = bound.Original; } catch { }
        try { if (Alive(bound.Receiver)) UnityEngine.Object.Destroy(bound.Receiver); } catch { }
        try { if (Alive(bound.Impact)) UnityEngine.Object.Destroy(bound.Impact); } catch { }
    }

    /// <summary>
    /// attemptedFusion is set before construction, so a failing assembly is reported once and not
    /// retried until another assembly appears.
    /// </summary>
    private static void BindFusion()
    {
        if (!KratosPunchMod.TryGetKnownFusion(out var assembly) || assembly is null || assembly == attemptedFusion) return;
        attemptedFusion = assembly;
        try { fusion = new FusionApi(assembly); }
        catch (Exception ex) { Report("shared reading unavailable: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Prefix on Fusion's NetworkProp.InitializeComponents; reads the prop's MarrowEntity and tries
    /// the same early bind as AfterEntityAwake.
    /// </summary>
    private static void BeforePropComponents(object __instance)
    {
        if (current is not null || fusion is null) return;
        try
        {
            if (fusion.PropEntity.GetValue(__instance) is MarrowEntity entity)
                AfterEntityAwake(entity);
        }
        catch (Exception ex) { Report("native prop binding deferred after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Unity's bool conversion is false for destroyed objects, so this rejects both null and
    /// destroyed references.
    /// </summary>
    private static bool Alive([NotNullWhen(true)] object? value) => value is UnityEngine.Object engine && engine;
    /// <summary>
    /// A failure that repeats every frame therefore produces a single log line per install.
    /// </summary>
    private static void Report(string message)
    {
        if (reported) return;
        reported = true;
        try { log?.Invoke("Olympus Zeus bag " + message); } catch { }
    }

    /// <summary>
    /// State of one bound bag: scene objects and added components are fixed at bind time, while the
    /// mutable fields hold the pending reading, the last applied shared reading and Fusion tracking
    /// progress.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Transform Marker, Top, Map;
        internal readonly Rigidbody Body;
        internal readonly MarrowEntity Entity;
        internal readonly UText Label;
        internal readonly ObjectDestructible Receiver;
        internal readonly ImpactSFX Impact;
        /// <summary>
        /// Label text at bind time, restored by Release.
        /// </summary>
        internal readonly string Original;
        internal string? Last;
        internal float Pending;
        internal bool HasPending;
        internal long NextPublish;
        /// <summary>
        /// Last owner broadcast applied, so stale or repeated serials from that player are dropped.
        /// </summary>
        internal object? SharedOwner;
        internal long SharedSerial;
        /// <summary>
        /// Prop-creation attempts are capped at 10 and spaced a second apart; NetworkReady is set
        /// once Fusion reports the receiver registered.
        /// </summary>
        internal int NetworkAttempts;
        internal long NextNetworkAttempt;
        internal bool NetworkReady;
        internal bool HitReported;

        public Binding(Transform marker, Transform top, Rigidbody body, MarrowEntity entity,
            UText label, ObjectDestructible receiver, ImpactSFX impact)
        {
            Marker = marker; Top = top; Map = marker.root; Body = body; Entity = entity; Label = label;
            Receiver = receiver; Impact = impact; Original = label.text;
        }
    }

    /// <summary>
    /// Reflection wrapper over LabFusion. The owner of the bag's network prop publishes hits under
    /// Key. Other players publish under RequestKey; the owner applies and republishes those, and
    /// every non-owner displays the owner's broadcasts.
    /// </summary>
    private sealed class FusionApi
    {
        private const string Key = "norletec.olympus.zeus.hit.v1";
        private const string RequestKey = "norletec.olympus.zeus.hit.request.v1";
        internal readonly PropertyInfo PropEntity;
        internal readonly Func<bool> HasServer;
        private readonly object cache;
        private readonly MethodInfo get;
        private readonly object?[] getArgs = new object?[1];
        private readonly PropertyInfo registered, queued, destroyed, owner, ownerID, id;
        private readonly PropertyInfo local, playerMetadata, metadata;
        /// <summary>
        /// Highest accepted request serial per sending player.
        /// </summary>
        private readonly Dictionary<object, long> requests = new();
        private readonly MethodInfo set;
        private readonly MethodInfo sendProp;
        private readonly MethodInfo isHashed;
        private readonly Func<bool> isLevelNetworked;
        private readonly Func<bool> isLoading;
        private readonly MethodInfo inCurrentLevel;
        private readonly EventInfo changed;
        private readonly Delegate handler;
        /// <summary>
        /// Numbers every published reading so receivers can drop older ones.
        /// </summary>
        private long sequence;

        /// <summary>
        /// Throws if the assembly is not the exact expected LabFusion build or any member is
        /// missing; BindFusion catches this. The prop prefix and event handler are attached last,
        /// after every lookup succeeded.
        /// </summary>
        internal FusionApi(Assembly assembly)
        {
            Type FusionType(string name) => assembly.GetType("LabFusion." + name, true)!;

            if (assembly.GetName() is not { Name: "LabFusion", Version.Revision: 0 } ||
                assembly.GetName().Version != new Version(1, 14, 2, 0)) throw new NotSupportedException("Expected copied Quest Fusion 1.14.2.");
            HasServer = Property(FusionType("Network.NetworkInfo"), "HasServer").GetMethod!.CreateDelegate<Func<bool>>();
            var extender = FusionType("Marrow.Extenders.ObjectDestructibleExtender");
            cache = extender.GetField("Cache", BindingFlags.Public | BindingFlags.Static)!.GetValue(null)!;
            get = cache.GetType().GetMethod("Get", new[] { typeof(ObjectDestructible) })!;
            var networkEntity = FusionType("Entities.NetworkEntity");
            var prop = FusionType("Entities.NetworkProp");
            PropEntity = Property(prop, "MarrowEntity");
            var init = AccessTools.DeclaredMethod(prop, "InitializeComponents", Type.EmptyTypes);
            if (init?.ReturnType != typeof(void)) throw new MissingMethodException("Fusion prop initialization.");
            registered = Property(networkEntity, "IsRegistered");
            queued = Property(networkEntity, "IsQueued");
            destroyed = Property(networkEntity, "IsDestroyed");
            owner = Property(networkEntity, "IsOwner");
            ownerID = Property(networkEntity, "OwnerID");
            id = Property(networkEntity, "ID");
            local = Property(FusionType("Player.PlayerIDManager"), "LocalID");
            playerMetadata = Property(local.PropertyType, "Metadata");
            metadata = Property(playerMetadata.PropertyType, "Metadata");
            inCurrentLevel = FusionType("Scene.NetworkSceneManager").GetMethod("InCurrentLevel", new[] { local.PropertyType })!;
            isLevelNetworked = Property(FusionType("Scene.NetworkSceneManager"), "IsLevelNetworked").GetMethod!.CreateDelegate<Func<bool>>();
            isLoading = FusionType("Scene.FusionSceneManager").GetMethod("IsLoading", Type.EmptyTypes)!.CreateDelegate<Func<bool>>();
            // Single throws unless exactly one overload has the expected shape.
            sendProp = FusionType("Senders.PropSender").GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m =>
                m.Name == "SendPropCreation" && m.ReturnType == typeof(void) &&
                m.GetParameters() is { Length: 3 } p && p[0].ParameterType == typeof(MarrowEntity) &&
                p[2].ParameterType == typeof(bool));
            isHashed = FusionType("Marrow.MarrowEntityHelper").GetMethod("IsHashed", new[] { typeof(MarrowEntity) })!;
            set = metadata.PropertyType.GetMethod("TrySetMetadata", new[] { typeof(string), typeof(string) })!;
            if (get is null || set is null || set.ReturnType != typeof(bool) ||
                inCurrentLevel?.ReturnType != typeof(bool) || isHashed?.ReturnType != typeof(bool)) throw new MissingMethodException("Fusion bag metadata API.");
            changed = local.PropertyType.GetEvent("OnMetadataChangedEvent", BindingFlags.Public | BindingFlags.Static)!;
            handler = typeof(FusionApi).GetMethod(nameof(OnMetadata), BindingFlags.Instance | BindingFlags.NonPublic)!
                .CreateDelegate(changed.EventHandlerType!, this);
            // Uses the native hooks' Harmony instance, so Uninstall removes it too; skipped when
            // not installed.
            hooks?.Patch(init, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(BeforePropComponents)) { priority = Priority.First });
            // The static event is bound to this instance; Detach removes it.
            changed.AddEventHandler(null, handler);
        }

        /// <summary>
        /// Returns Fusion's network entity for the receiver only when it is registered, not queued
        /// and not destroyed. The shared argument slot is cleared after the call so it does not
        /// keep the receiver referenced.
        /// </summary>
        private object? Entity(Binding bound)
        {
            getArgs[0] = bound.Receiver;
            var value = get.Invoke(cache, getArgs);
            getArgs[0] = null;
            return value is not null && registered.GetValue(value) is bool yes && yes &&
                queued.GetValue(value) is bool no && !no && destroyed.GetValue(value) is bool gone && !gone ? value : null;
        }

        /// <summary>
        /// Without a server, tracking resets so the next session starts over. Otherwise at most one
        /// check per second and ten creation attempts: if the receiver has no registered entity yet
        /// and the bag entity is hashed, the bag is sent as a new prop.
        /// </summary>
        internal void EnsureTracked(Binding bound, long now)
        {
            if (!HasServer()) { bound.NetworkReady = false; bound.NetworkAttempts = 0; bound.NextNetworkAttempt = 0; return; }
            if (bound.NetworkReady || now < bound.NextNetworkAttempt || bound.NetworkAttempts >= 10) return;
            bound.NextNetworkAttempt = now + 1000;
            // Checks while the level is not networked or still loading use up the second but not
            // an attempt.
            if (!isLevelNetworked() || isLoading()) return;
            if (Entity(bound) is not null) { bound.NetworkReady = true; return; }
            bound.NetworkAttempts++;
            if (isHashed.Invoke(null, new object[] { bound.Entity }) is bool yes && yes)
                sendProp.Invoke(null, new object?[] { bound.Entity, null, false });
        }

        /// <summary>
        /// True means the reading is finished with (written, no server, or tracking gave up after
        /// ten attempts); false retries on the next 100 ms tick.
        /// </summary>
        internal bool Publish(Binding bound, float hp)
        {
            if (!HasServer()) return true;
            var propObject = Entity(bound);
            if (propObject is null) return bound.NetworkAttempts >= 10;
            object? localId = local.GetValue(null);
            if (localId is null) return false;
            // The owner writes Key; anyone else writes RequestKey for the owner to relay.
            var key = owner.GetValue(propObject) is bool author && author ? Key : RequestKey;
            if (key == Key && ownerID.GetValue(propObject) != localId) return false;
            var value = metadata.GetValue(playerMetadata.GetValue(localId));
            if (value is null) return false;
            // Value is "propID:serial:hp", e.g. "12:3:37.5". sequence grows on every write,
            // including failed ones.
            string payload = Convert.ToString(id.GetValue(propObject), CultureInfo.InvariantCulture) +
                ":" + (++sequence).ToString(CultureInfo.InvariantCulture) + ":" + hp.ToString("G9", CultureInfo.InvariantCulture);
            return set.Invoke(value, new object?[] { key, payload }) is bool ok && ok;
        }

        /// <summary>
        /// Handles every player's metadata change. Accepts a request only when the local player
        /// owns the prop and the sender is another player in the current level; accepts a broadcast
        /// only when the local player is not the owner and the sender is. Values over 96 characters
        /// are ignored.
        /// </summary>
        private void OnMetadata(object player, string key, string value)
        {
            var bound = current;
            if (key is not Key and not RequestKey || value is null || value.Length > 96 || bound is null ||
                !Valid(bound) || !HasServer()) return;
            try
            {
                var propObject = Entity(bound);
                if (propObject is null) return;
                bool author = owner.GetValue(propObject) is bool yes && yes;
                bool request = key == RequestKey;
                if (request ? !(author && ownerID.GetValue(propObject) != player && inCurrentLevel.Invoke(null, new[] { player }) is bool sameLevel && sameLevel) :
                    author || ownerID.GetValue(propObject) != player) return;
                // Splits on the first and last colon: "12:3:37.5" gives ID 12, serial 3 and 37.5
                // HP. NumberStyles.None rejects signs and spaces; the ID must match this prop, the
                // serial must be positive and the HP finite and non-negative.
                ReadOnlySpan<char> text = value.AsSpan();
                int firstColon = text.IndexOf(':');
                int lastColon = text.LastIndexOf(':');
                if (firstColon <= 0 || lastColon <= firstColon || !ushort.TryParse(text[..firstColon], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var propId) || !Equals(id.GetValue(propObject), propId) ||
                    !long.TryParse(text.Slice(firstColon + 1, lastColon - firstColon - 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var serial) || serial <= 0 ||
                    !float.TryParse(text[(lastColon + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var hp) ||
                    !float.IsFinite(hp) || hp < 0) return;
                if (request)
                {
                    // A request needs a higher serial than the last one accepted from that player.
                    // With 32 players tracked, a new sender clears the table, keeping it bounded.
                    if (requests.TryGetValue(player, out var accepted) && serial <= accepted) return;
                    if (requests.Count >= 32 && !requests.ContainsKey(player)) requests.Clear();
                    requests[player] = serial;
                    // An accepted request becomes the owner's own pending reading, which Update
                    // republishes under Key.
                    bound.Pending = hp;
                    bound.HasPending = true;
                }
                else
                {
                    // A different owner's serial is accepted whatever the previous owner's count
                    // was.
                    if (bound.SharedOwner == player && serial <= bound.SharedSerial) return;
                    bound.SharedOwner = player;
                    bound.SharedSerial = serial;
                }
                // Both kinds also update the local readout.
                ShowDamage(bound, hp);
            }
            catch (Exception ex) { OlympusTrainingDummy.Report("ignored an unavailable shared reading after " + ex.GetType().Name); }
        }

        /// <summary>
        /// Stops callbacks after Uninstall; errors are ignored.
        /// </summary>
        internal void Detach()
        {
            try { changed.RemoveEventHandler(null, handler); } catch { }
        }

        /// <summary>
        /// Missing members throw with the member's name, failing the constructor.
        /// </summary>
        private static PropertyInfo Property(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
    }
}
