/*
 * Turns a marked punching bag under the Olympus_Map scene root into an unbreakable target that
 * shows each hit's incoming HP and a vitality equivalent. On Android, Install patches native
 * damage, destroy, impact and entity-awake methods, and the host calls Update each frame. Binding
 * happens early through entity Awake or the networking prop setup, or later through scene scans
 * with timed retries. Binding adds a configured ObjectDestructible and ImpactSFX to the bag, and
 * later release removes them. When the multiplayer assembly is present, readings travel as player
 * metadata. The owning session republishes them, and other players send requests for the owner to
 * relay.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace KratosPunchCompanion;

/// <summary>
/// Binds the training bag and its damage readout in Olympus_Map.
/// </summary>
internal static class OlympusTrainingDummy
{
    /// <summary>
    /// State for one bound bag. It holds the scene objects found at bind time, the two added
    /// components, the label's text before binding, and throttling and dedupe counters for network
    /// sharing.
    /// </summary>
    private sealed class Binding
    {
        internal readonly Transform Marker;
        internal readonly Transform Top;
        internal readonly Transform Map;
        internal readonly Rigidbody Body;
        internal readonly MarrowEntity Entity;
        internal readonly Text Label;
        internal readonly ObjectDestructible Receiver;
        internal readonly ImpactSFX Impact;
        /// <summary>
        /// Label text before binding. Release puts it back only if the label still shows this
        /// binding's last write.
        /// </summary>
        internal readonly string Original;
        /// <summary>
        /// Last text this code wrote to the label. Null until the first write.
        /// </summary>
        internal string? Last;
        /// <summary>
        /// HP reading waiting to be published. Publishing is tried no more than once every 100 ms
        /// until Publish reports success or gives up.
        /// </summary>
        internal float Pending;
        internal bool HasPending;
        internal long NextPublish;
        /// <summary>
        /// Player that last sent an owner reading, with its serial, so older or repeated serials
        /// from the same player are dropped.
        /// </summary>
        internal object? SharedOwner;
        internal long SharedSerial;
        /// <summary>
        /// Network registration tries, capped at 10, with the next allowed try at least one second
        /// after the last.
        /// </summary>
        internal int NetworkAttempts;
        internal long NextNetworkAttempt;
        internal bool NetworkReady;

        public Binding(Transform marker, Transform top, Rigidbody body, MarrowEntity entity, Text label, ObjectDestructible receiver, ImpactSFX impact)
        {
            Marker = marker;
            Top = top;
            Map = marker.root;
            Body = body;
            Entity = entity;
            Label = label;
            Receiver = receiver;
            Impact = impact;
            Original = label.text;
        }
    }

    /// <summary>
    /// Reflection bridge to the networking assembly. It finds the bag's network entity, nudges it
    /// into registration, writes readings as local player metadata, and reads them back from the
    /// metadata-changed event.
    /// </summary>
    private sealed class FusionApi
    {
        private const string Key = "norletec.olympus.zeus.hit.v1";
        private const string RequestKey = "norletec.olympus.zeus.hit.request.v1";
        internal readonly Func<bool> HasServer;
        internal readonly PropertyInfo PropEntity;
        private readonly object cache;
        private readonly MethodInfo get;
        /// <summary>
        /// Reused argument array for the cache lookup, cleared after each call so it does not keep
        /// the receiver alive.
        /// </summary>
        private readonly object[] getArgs = new object[1];
        private readonly PropertyInfo registered, queued, destroyed, owner, ownerID, id, local, playerMetadata, metadata;
        private readonly MethodInfo set, sendProp, isHashed, inCurrentLevel;
        private readonly Func<bool> isLevelNetworked, isLoading;
        private readonly EventInfo changed;
        private readonly Delegate handler;
        /// <summary>
        /// Per-session publish counter. Each payload takes the next value, so receivers can drop
        /// stale or repeated serials.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Last request serial seen from each player. It is cleared when it reaches 32 players and
        /// a new one arrives.
        /// </summary>
        private readonly Dictionary<object, long> requests = new();

        internal FusionApi(Assembly assembly)
        {
            if (assembly.GetName().Name != "LabFusion" || assembly.GetName().Version != new Version(1, 14, 2, 0))
                throw new NotSupportedException("Expected copied Quest Fusion 1.14.2.");
            HasServer = Property(Type(assembly, "Network.NetworkInfo"), "HasServer").GetMethod.CreateDelegate<Func<bool>>();
            Type extender = Type(assembly, "Marrow.Extenders.ObjectDestructibleExtender");
            cache = extender.GetField("Cache", BindingFlags.Static | BindingFlags.Public).GetValue(null);
            get = cache.GetType().GetMethod("Get", new Type[] { typeof(ObjectDestructible) });
            Type entity = Type(assembly, "Entities.NetworkEntity"), prop = Type(assembly, "Entities.NetworkProp");
            PropEntity = Property(prop, "MarrowEntity");
            MethodInfo components = AccessTools.DeclaredMethod(prop, "InitializeComponents", Array.Empty<Type>());
            // The prop setup method must exist and return void, because a prefix is patched onto
            // it below.
            if (components?.ReturnType != typeof(void)) throw new MissingMethodException("Fusion prop initialization.");
            registered = Property(entity, "IsRegistered"); queued = Property(entity, "IsQueued"); destroyed = Property(entity, "IsDestroyed");
            owner = Property(entity, "IsOwner"); ownerID = Property(entity, "OwnerID"); id = Property(entity, "ID");
            local = Property(Type(assembly, "Player.PlayerIDManager"), "LocalID"); playerMetadata = Property(local.PropertyType, "Metadata");
            metadata = Property(playerMetadata.PropertyType, "Metadata");
            inCurrentLevel = Type(assembly, "Scene.NetworkSceneManager").GetMethod("InCurrentLevel", new Type[] { local.PropertyType });
            isLevelNetworked = Property(Type(assembly, "Scene.NetworkSceneManager"), "IsLevelNetworked").GetMethod.CreateDelegate<Func<bool>>();
            isLoading = Type(assembly, "Scene.FusionSceneManager").GetMethod("IsLoading", System.Type.EmptyTypes).CreateDelegate<Func<bool>>();
            sendProp = Type(assembly, "Senders.PropSender").GetMethods(BindingFlags.Static | BindingFlags.Public).Single(m => m.Name == "SendPropCreation" && m.ReturnType == typeof(void) && m.GetParameters() is { Length: 3 } p &&
                p[0].ParameterType == typeof(MarrowEntity) && p[2].ParameterType == typeof(bool));
            isHashed = Type(assembly, "Marrow.MarrowEntityHelper").GetMethod("IsHashed", new Type[] { typeof(MarrowEntity) });
            set = metadata.PropertyType.GetMethod("TrySetMetadata", new Type[] { typeof(string), typeof(string) });
            // Each reflected member is checked for presence and return type before use. A failure
            // here leaves the bridge unbuilt.
            if (get == null || set == null || set.ReturnType != typeof(bool) || inCurrentLevel?.ReturnType != typeof(bool) || isHashed?.ReturnType != typeof(bool)) throw new MissingMethodException("Fusion bag metadata API.");
            changed = local.PropertyType.GetEvent("OnMetadataChangedEvent", BindingFlags.Static | BindingFlags.Public);
            // Binds the private OnMetadata handler to this instance with the event's own delegate
            // type, so it can be added and later removed.
            handler = typeof(FusionApi).GetMethod("OnMetadata", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(changed.EventHandlerType, this);
            // Patches prop component setup through the shared Harmony instance, so a networked bag
            // can be bound before its components are set up.
            hooks?.Patch(components, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(BeforePropComponents)) { priority = Priority.First });
            changed.AddEventHandler(null, handler);
        }

        /// <summary>
        /// Looks up the network entity for the bag's receiver in the extender cache. It returns it
        /// only if the entity is registered, not queued and not destroyed, and otherwise returns
        /// null.
        /// </summary>
        private object? Entity(Binding bound)
        {
            getArgs[0] = bound.Receiver;
            object data = get.Invoke(cache, getArgs); getArgs[0] = null;
            return data is { } && registered.GetValue(data) is true && queued.GetValue(data) is false && destroyed.GetValue(data) is false ? data : null;
        }

        internal void EnsureTracked(Binding bound, long now)
        {
            // Outside a server session the retry state is reset, so a later session starts again
            // with a full 10 attempts.
            if (!HasServer())
            {
                bound.NetworkReady = false; bound.NetworkAttempts = 0; bound.NextNetworkAttempt = 0; return;
            }
            // Nothing to do once ready, before the one-second retry time, or after 10 failed
            // attempts.
            if (bound.NetworkReady || now < bound.NextNetworkAttempt || bound.NetworkAttempts >= 10) return;
            bound.NextNetworkAttempt = now + 1000;
            // While the level is not networked or still loading, no attempt is counted, but the
            // one-second wait still applies.
            if (!isLevelNetworked() || isLoading()) return;
            if (Entity(bound) != null) { bound.NetworkReady = true; return; }
            bound.NetworkAttempts++;
            // Announces the bag as a networked prop, and only when its entity is hashed. The next
            // call checks whether that registered it.
            if (isHashed.Invoke(null, new object[] { bound.Entity }) is true) sendProp.Invoke(null, new object[] { bound.Entity, null, false });
        }

        /// <summary>
        /// Returns true when the pending reading can be dropped. That happens with no server, after
        /// registration gave up, or when the metadata write succeeds. It returns false to keep the
        /// reading pending for another try.
        /// </summary>
        internal bool Publish(Binding bound, float hp)
        {
            if (!HasServer()) return true;
            object entity = Entity(bound);
            // An unregistered bag keeps the reading pending until all 10 registration attempts are
            // spent, then drops it.
            if (entity == null) return bound.NetworkAttempts >= 10;
            object self = local.GetValue(null);
            if (self == null) return false;
            bool ownerSession = owner.GetValue(entity) is true;
            // If this session owns the entity but the recorded owner ID is a different object than
            // the local ID, the reading waits.
            if (ownerSession && ownerID.GetValue(entity) != self) return false;
            object data = metadata.GetValue(playerMetadata.GetValue(self));
            if (data == null) return false;
            // Builds a payload such as "12:3:45.5" from prop ID 12, publish serial 3 and 45.5 HP.
            // Invariant culture keeps the decimal point a dot.
            string payload = Convert.ToString(id.GetValue(entity), System.Globalization.CultureInfo.InvariantCulture) + ":" + (++sequence).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + hp.ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
            // The owner writes the shared key, which others display. A non-owner writes the
            // request key, asking the owner to relay it.
            return set.Invoke(data, new object[] { ownerSession ? Key : RequestKey, payload }) is true;
        }

        /// <summary>
        /// Handles metadata changes from any player. It accepts only the two keys, validates sender
        /// and payload, records the serial, and shows the HP on the bound bag.
        /// </summary>
        private void OnMetadata(object player, string key, string value)
        {
            if (key != Key && key != RequestKey) return;
            Binding? bound = current;
            // Drops values longer than 96 characters, and any event that arrives while no bag is
            // bound or no server runs.
            if (value is null || value.Length > 96 || bound == null || !Valid(bound) || !HasServer()) return;
            try
            {
                object entity = Entity(bound); if (entity == null) return;
                bool ownerSession = owner.GetValue(entity) is true;
                bool request = key == RequestKey;
                // A request is taken only when this session owns the bag, the sender is not the
                // owner, and the sender is in the current level. A shared reading is taken only
                // when this session does not own the bag and the sender is the owner.
                if (request ? !ownerSession || ownerID.GetValue(entity) == player || inCurrentLevel.Invoke(null, new object[] { player }) is not true
                    : ownerSession || ownerID.GetValue(entity) != player) return;
                ReadOnlySpan<char> text = value.AsSpan();
                // The first and last colons split the three fields. With only one colon both
                // indexes match, and the check below rejects the value.
                int first = text.IndexOf(':'), second = text.LastIndexOf(':');
                // Requires an unsigned prop ID equal to the entity's ID, a positive integer
                // serial, and a finite, non-negative HP. Otherwise the value is ignored.
                if (first <= 0 || second <= first || !ushort.TryParse(text[..first], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ushort propId)
                    || !Equals(id.GetValue(entity), propId)
                    || !long.TryParse(text[(first + 1)..second], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long serial) || serial <= 0
                    || !float.TryParse(text[(second + 1)..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float hp) || !float.IsFinite(hp) || hp < 0) return;
                if (request)
                {
                    if (requests.TryGetValue(player, out long last) && serial <= last) return;
                    // The per-player map is capped at 32 entries by clearing all of them when a
                    // new player would exceed it.
                    if (requests.Count >= 32 && !requests.ContainsKey(player)) requests.Clear();
                    // Marks the requested HP as pending, so Update publishes it again under the
                    // owner key and other players see it.
                    requests[player] = serial; bound.Pending = hp; bound.HasPending = true;
                }
                else
                {
                    if (bound.SharedOwner == player && serial <= bound.SharedSerial) return;
                    bound.SharedOwner = player; bound.SharedSerial = serial;
                }
                ShowDamage(bound, hp);
            }
            catch (Exception exception) { Report("ignored an unavailable shared reading after " + exception.GetType().Name); }
        }

        /// <summary>
        /// Unsubscribes from the static event. Any failure is ignored so uninstall can go on.
        /// </summary>
        internal void Detach()
        {
            try { changed.RemoveEventHandler(null, handler); } catch { }
        }

        private static PropertyInfo Property(Type type, string name) =>
            type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        /// <summary>
        /// Resolves types by full name under the LabFusion namespace and throws if one is missing.
        /// </summary>
        internal static Type Type(Assembly assembly, string name) =>
            assembly.GetType("LabFusion." + name, true);
    }

    private const string MapRoot = "Olympus_Map", Marker = "OlympusTrainingDummy", Top = "BagTop", Readout = "TrainingDamageReadout";
    private static HarmonyLib.Harmony? hooks;
    private static Action<string>? log;
    private static Binding? current;
    /// <summary>
    /// Scene handle and scene count from the last Update. Their start values force a scene check on
    /// the first call.
    /// </summary>
    private static int activeScene = int.MinValue, sceneCount = -1;
    /// <summary>
    /// Limits logging to the first Report message until the next install or uninstall.
    /// </summary>
    private static bool reported;
    /// <summary>
    /// Scene rescans left, spaced one second apart, while the map is loaded but the bag could not
    /// be bound.
    /// </summary>
    private static int retries;
    private static long nextRetry;
    private static Assembly? attemptedFusion;
    private static FusionApi? fusion;
    /// <summary>
    /// Converts incoming HP to vitality. For example, 45 HP shows as 4.5.
    /// </summary>
    private const double HealthPerVitality = 10.0;

    /// <summary>
    /// Patches the native entry points once, only on Android. If any patch step throws, every patch
    /// from this Harmony instance is removed and the failure is logged.
    /// </summary>
    internal static void Install(Action<string> logger)
    {
        if (hooks != null || Application.platform != RuntimePlatform.Android) return;
        HarmonyLib.Harmony harmony = new("norletec.olympus.trainingdummy");
        try
        {
            MethodInfo take = AccessTools.DeclaredMethod(typeof(ObjectDestructible), nameof(ObjectDestructible.TakeDamage), new Type[] { typeof(Vector3), typeof(float), typeof(bool), typeof(AttackType) });
            MethodInfo destroy = AccessTools.DeclaredMethod(typeof(ObjectDestructible), nameof(ObjectDestructible.DestroyNoDebris), Array.Empty<Type>());
            MethodInfo impact = AccessTools.DeclaredMethod(typeof(ImpactSFX), nameof(ImpactSFX.ReceiveAttack), new Type[] { typeof(Attack) });
            MethodInfo awake = AccessTools.DeclaredMethod(typeof(MarrowEntity), "Awake", Array.Empty<Type>());
            if (take?.ReturnType != typeof(void) || destroy?.ReturnType != typeof(void) || impact?.ReturnType != typeof(void) || awake?.ReturnType != typeof(void)) throw new MissingMethodException("Expected the native bag damage/initialization entry points.");
            // The damage prefix runs last and can skip native damage for the bound receiver. The
            // postfix then reads the incoming damage argument.
            harmony.Patch(take, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(BeforeDamage)) { priority = Priority.Last }, postfix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(ObserveDamage)));
            harmony.Patch(destroy, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(BeforeDestroy)) { priority = Priority.Last });
            harmony.Patch(impact, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(BeforeImpactAttack)));
            // The Awake prefix runs first so validation happens before native initialization. The
            // postfix binds right after it.
            harmony.Patch(awake, prefix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(BeforeEntityAwake)) { priority = Priority.First }, postfix: new HarmonyMethod(typeof(OlympusTrainingDummy), nameof(AfterEntityAwake)));
            hooks = harmony; log = logger; reported = false; activeScene = int.MinValue; sceneCount = -1; retries = 0;
            BindFusion();
            logger("Olympus Zeus bag ready; native incoming HP and vitality-capacity equivalent (10 HP = 1), with an unbreakable target.");
        }
        catch (Exception exception)
        {
            harmony.UnpatchSelf();
            logger("Olympus Zeus bag unavailable: " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Per-frame driver. It rebinds after scene changes or a lost binding, keeps trying network
    /// registration, and publishes pending readings no more than once every 100 ms.
    /// </summary>
    internal static void Update()
    {
        if (hooks == null) return;
        try
        {
            Scene active = SceneManager.GetActiveScene();
            int count = SceneManager.sceneCount;
            long now = Environment.TickCount64;
            bool sceneChanged = activeScene != active.handle || sceneCount != count, lost = current != null && !Valid(current), due = retries > 0 && now >= nextRetry;
            if (sceneChanged || lost || due)
            {
                activeScene = active.handle; sceneCount = count;
                if (lost) Release();
                if (current == null)
                {
                    bool found = BindScenes(count);
                    // After a scene change or lost binding, seeing the map without binding allows
                    // 10 more scans. Otherwise each due scan uses one. For example, if the bag is
                    // not yet active the scans continue for about ten seconds.
                    retries = current != null ? 0 : sceneChanged || lost ? (found ? 10 : 0) : Math.Max(0, retries - 1);
                    nextRetry = now + 1000;
                }
            }
            // Called every frame but builds the bridge only once for each new assembly.
            BindFusion();
            if (current is { } tracked) fusion?.EnsureTracked(tracked, now);
            if (current is { HasPending: true } bound && now >= bound.NextPublish)
            {
                bound.NextPublish = now + 100;
                // With no bridge, the null-conditional result falls back to false, which clears
                // the pending flag.
                bound.HasPending = !fusion?.Publish(bound, bound.Pending) ?? false;
            }
        }
        catch (Exception exception) { Report("kept its last reading after " + exception.GetType().Name); }
    }

    /// <summary>
    /// Reverses Install. It releases the bag, detaches the metadata handler, unpatches and resets
    /// all static state, so Install can run again.
    /// </summary>
    internal static void Uninstall()
    {
        Release(); fusion?.Detach(); fusion = null; attemptedFusion = null; hooks?.UnpatchSelf(); hooks = null; log = null; reported = false;
        activeScene = int.MinValue; sceneCount = -1; retries = 0;
    }

    /// <summary>
    /// Validates the authored bag entity before its native Awake runs. A failure is reported and
    /// Awake still continues.
    /// </summary>
    private static void BeforeEntityAwake(MarrowEntity __instance)
    {
        if (!IsAuthoredTop(__instance)) return;
        try { __instance.Validate(); }
        catch (Exception exception) { Report("native entity validation deferred after " + exception.GetType().Name); }
    }

    /// <summary>
    /// Matches only an entity named BagTop whose parent is the marker and whose root is the map
    /// object.
    /// </summary>
    private static bool IsAuthoredTop(MarrowEntity? entity) =>
        hooks != null && Alive(entity) && entity!.name == Top && Alive(entity.transform.parent) && entity.transform.parent.name == Marker && entity.transform.root.name == MapRoot;

    /// <summary>
    /// Tries to bind as soon as the authored bag entity has woken, unless a bag is already bound.
    /// </summary>
    private static void AfterEntityAwake(MarrowEntity __instance)
    {
        if (current != null || !IsAuthoredTop(__instance)) return;
        try
        {
            Transform? marker = __instance.transform.parent;
            if (Alive(marker) && marker.name == Marker && marker.root.name == MapRoot) Bind(marker);
        }
        catch (Exception exception) { Report("early binding deferred after " + exception.GetType().Name); }
    }

    /// <summary>
    /// Scans loaded scenes for the map root and binds its marker. It returns true if binding worked
    /// or the map was seen, which Update uses to decide whether to keep retrying.
    /// </summary>
    private static bool BindScenes(int count)
    {
        bool sawMap = false;
        for (int index = 0; index < count; index++)
        {
            Scene scene = SceneManager.GetSceneAt(index);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (!Alive(root) || root.name != MapRoot) continue;
                sawMap = true;
                Transform? marker = root.transform.Find(Marker);
                if (Alive(marker) && Bind(marker)) return true;
            }
        }
        return sawMap;
    }

    /// <summary>
    /// Checks that the marker hierarchy has the expected shape before changing anything. Any
    /// mismatch returns false with nothing added.
    /// </summary>
    private static bool Bind(Transform? marker)
    {
        // Rejects markers under a RigManager, inactive markers, markers in unloaded scenes, and
        // any call while a bag is already bound.
        if (!Alive(marker) || marker!.name != Marker || marker.root.name != MapRoot || current != null || current == null && (marker.GetComponentInParent<RigManager>() || !marker.gameObject.activeInHierarchy || !marker.gameObject.scene.IsValid() || !marker.gameObject.scene.isLoaded)) return false;
        Transform? top = marker.Find(Top), label = marker.Find(Readout);
        if (!Alive(top) || top.parent != marker || !Alive(label)) return false;
        Rigidbody? body = top.GetComponent<Rigidbody>();
        MarrowEntity? entity = top.GetComponent<MarrowEntity>();
        Text[] texts = label.GetComponentsInChildren<Text>(true);
        // The bag needs a non-kinematic body, an entity, and exactly one active Text under the
        // readout.
        if (!Alive(body) || body!.isKinematic || !Alive(entity) || texts.Length != 1 || !Alive(texts[0]) || !texts[0].gameObject.activeInHierarchy) return false;
        if (top.gameObject.layer != 15) return false;
        ConfigurableJoint[] joints = top.GetComponents<ConfigurableJoint>();
        Collider[] colliders = top.GetComponents<Collider>();
        // Requires one joint, at least one collider, one rigidbody in the whole subtree, and no
        // existing receiver or impact component, so a bag is never set up twice.
        if (joints.Length != 1 || colliders.Length == 0 || top.GetComponentsInChildren<Rigidbody>(true).Length != 1 || top.GetComponent<ObjectDestructible>() || top.GetComponent<ImpactSFX>()) return false;
        foreach (Collider collider in colliders) if (!Alive(collider) || !collider.enabled || collider.isTrigger || collider.attachedRigidbody != body) return false;
        GameObject bag = top.gameObject; bool wasActive = bag.activeSelf;
        ImpactSFX? sfx = null; ObjectDestructible? receiver = null;
        // The bag is deactivated while the components are added and configured, and restored to
        // its earlier state afterward.
        bag.SetActive(false);
        try
        {
            // The impact component starts disabled with no extra colliders. Its attack handling is
            // also skipped by the BeforeImpactAttack prefix.
            sfx = bag.AddComponent<ImpactSFX>(); sfx.enabled = false; sfx.altImpactColliders = new Il2CppReferenceArray<Collider>(0); sfx.bluntAttack = false;
            receiver = bag.AddComponent<ObjectDestructible>();
            receiver._rb = body; receiver._impactSfx = sfx; receiver.damageFromAttack = true; receiver.damageFromImpact = false; receiver.attackMod = 1;
            receiver.attackType = (AttackType)64; receiver.modTypeDamage = 1; receiver.colCrit = new Il2CppReferenceArray<Collider>(0); receiver.modCrit = 0;
            // Takes damage only from attacks, with a health pool of 1e30 and a hit limit of
            // int.MaxValue. The damage and destroy prefixes skip native handling for this receiver
            // as well.
            receiver.OnDestruct = new UnityEngine.Events.UnityEvent(); receiver.maxHealth = 1e30f; receiver._health = receiver.maxHealth; receiver.reqHitCount = int.MaxValue; receiver._isDead = false; receiver._hits = 0; receiver.enabled = true;
            current = new Binding(marker, top, body!, entity!, texts[0], receiver, sfx);
        }
        catch
        {
            // If setup throws, both added components are destroyed before the exception is
            // rethrown, so a failed bind leaves the bag as it was.
            if (Alive(receiver)) UnityEngine.Object.Destroy(receiver); if (Alive(sfx)) UnityEngine.Object.Destroy(sfx); throw;
        }
        finally { if (Alive(bag)) bag.SetActive(wasActive); }
        // Shows a zeroed readout right after a successful bind.
        SetText(current, "PUNCH ZEUS\nINCOMING HP: 0\nVITALITY EQUIV: 0 (10 HP = 1)");
        return true;
    }

    /// <summary>
    /// Harmony prefix. It returns false, which skips native TakeDamage, only for the bound
    /// receiver. Every other destructible runs normally.
    /// </summary>
    [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "HarmonyX maps these method signatures.")]
    private static bool BeforeDamage(ObjectDestructible __instance, float __1)
    {
        Binding? bound = current;
        return bound == null || !Alive(__instance) || __instance != bound.Receiver;
    }

    /// <summary>
    /// Harmony postfix that still runs after the skipped call. It shows finite, non-negative damage
    /// and queues it for publishing.
    /// </summary>
    [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "HarmonyX maps these method signatures.")]
    private static void ObserveDamage(ObjectDestructible __instance, float __1)
    {
        Binding? bound = current;
        if (bound == null || !Alive(__instance) || __instance != bound.Receiver) return;
        if (!Valid(bound) || !float.IsFinite(__1) || __1 < 0) return;
        try { ShowDamage(bound, __1); bound.Pending = __1; bound.HasPending = true; }
        catch (Exception exception) { Report("shared reading deferred after " + exception.GetType().Name); }
    }

    /// <summary>
    /// Skips DestroyNoDebris for the bound receiver.
    /// </summary>
    [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "HarmonyX maps these method signatures.")]
    private static bool BeforeDestroy(ObjectDestructible __instance) => current == null || !Alive(__instance) || __instance != current.Receiver;

    /// <summary>
    /// Skips ImpactSFX attack handling for the bound bag's impact component.
    /// </summary>
    [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "HarmonyX maps these method signatures.")]
    private static bool BeforeImpactAttack(ImpactSFX __instance) => current == null || !Alive(__instance) || __instance != current.Impact;

    /// <summary>
    /// A binding is valid only while every object is alive, the parent and root links match those
    /// at bind time, and the bag's scene is loaded.
    /// </summary>
    private static bool Valid(Binding bound) => Alive(bound.Marker) && Alive(bound.Top) && Alive(bound.Body) && Alive(bound.Entity) && Alive(bound.Receiver) && Alive(bound.Map) && bound.Top!.parent == bound.Marker && bound.Marker.root == bound.Map && bound.Top.gameObject.scene.IsValid() && bound.Top.gameObject.scene.isLoaded;
    private static void ShowDamage(Binding bound, float hp) => SetText(bound, "INCOMING HP: " + hp.ToString("G9", System.Globalization.CultureInfo.InvariantCulture) + "\nVITALITY EQUIV: " + (hp / HealthPerVitality).ToString("G9", System.Globalization.CultureInfo.InvariantCulture) + "\n10 HP = 1 vitality capacity");

    /// <summary>
    /// Skips writes that repeat the last text and writes to a destroyed label.
    /// </summary>
    private static void SetText(Binding bound, string text)
    {
        if (!Alive(bound.Label) || bound.Last == text) return;
        bound.Label.text = text; bound.Last = text;
    }

    /// <summary>
    /// Clears the binding first, then undoes its changes. Each undo step is wrapped separately, so
    /// one failure does not stop the others.
    /// </summary>
    private static void Release()
    {
        Binding? bound = current; current = null;
        if (bound == null) return;
        try { if (Alive(bound.Label) && bound.Last != null && bound.Label.text == bound.Last) bound.Label.text = bound.Original; } catch { }
        try { if (Alive(bound.Receiver)) UnityEngine.Object.Destroy(bound.Receiver); } catch { }
        try { if (Alive(bound.Impact)) UnityEngine.Object.Destroy(bound.Impact); } catch { }
    }

    private static void BindFusion()
    {
        // Builds the bridge at most once per distinct assembly. After a failed attempt, the same
        // assembly is not tried again.
        if (!KratosPunchMod.TryGetKnownFusion(out Assembly? assembly) || assembly is null || assembly == attemptedFusion) return;
        attemptedFusion = assembly;
        try { fusion = new FusionApi(assembly); }
        catch (Exception exception) { Report("shared reading unavailable: " + exception.GetType().Name); }
    }

    /// <summary>
    /// Prefix on networking prop setup. It runs before that setup, so the bag already carries the
    /// added receiver when the prop's components are initialized.
    /// </summary>
    [SuppressMessage("CodeQuality", "IDE0060:Remove unused parameter", Justification = "HarmonyX maps these method signatures.")]
    private static void BeforePropComponents(object __instance)
    {
        if (current != null || fusion == null) return;
        try { if (fusion.PropEntity.GetValue(__instance) is MarrowEntity entity) AfterEntityAwake(entity); }
        catch (Exception exception) { Report("native prop binding deferred after " + exception.GetType().Name); }
    }

    /// <summary>
    /// True only for a non-null reference whose Unity object has not been destroyed.
    /// </summary>
    private static bool Alive([NotNullWhen(true)] UnityEngine.Object? value) => value != null && value;
    /// <summary>
    /// Logs only the first message after install. Errors from the logger are swallowed.
    /// </summary>
    private static void Report(string message) { if (reported) return; reported = true; try { log?.Invoke("Olympus Zeus bag " + message); } catch { } }
}
