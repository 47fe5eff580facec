/*
 * Turns an empowered blunt punch on another player into a hit record that the attacker writes to
 * its own player metadata, and turns a matching record plus real local damage into a push of the
 * victim's own rigidbodies. On the sending client, BeginPunch, BeforeOutgoingPlayerHit,
 * CompletePunch and EndPunch run around the stock fist method on one thread and share the
 * thread-static punch. On the receiving client, BeforeLocalDamage and AfterLocalDamage leave
 * evidence, OnAttacked turns it into a Received entry, and OnMetadata turns remote metadata into
 * an Advertised entry. MatchPending launches only when the two agree. FusionApi reaches every
 * Fusion type through reflection, Update rebinds it every 0.25 s, and Reset clears all shared
 * state whenever the connection changes or ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class KratosFusionPlayerKnockback
{
    /// <summary>
    /// Four metadata keys are formed from this prefix plus one digit from 0 to 3, and IsHintKey
    /// accepts no other key.
    /// </summary>
    private const string KeyPrefix = "norletec.kratos.knockback.hit.v2.";
    /// <summary>
    /// A received hit and an advertised record pair only when their arrival times differ by at most
    /// this many seconds, and Prune drops either kind once it is older.
    /// </summary>
    private const double MatchSeconds = 0.8;
    /// <summary>
    /// Caps the received and advertised queues at 16 entries, and the value is reused elsewhere:
    /// Hash keeps 16 hex characters, TryDecode requires tags of exactly that length, MaxPending / 4
    /// gives the four metadata slots, and consumed tokens are capped at 64.
    /// </summary>
    private const int MaxPending = 16;
    private static HarmonyLib.Harmony hooks;
    private static FusionApi api;
    /// <summary>
    /// Holds the assembly last handed to FusionApi even when binding failed, so Update does not
    /// retry the same assembly on every tick.
    /// </summary>
    private static Assembly attempted;
    private static Action<string> log;
    /// <summary>
    /// Makes Warn report only the first failure until Uninstall clears it.
    /// </summary>
    private static bool reported;
    private static double nextBind;
    private static Connection connection;
    /// <summary>
    /// Prefixes every token and is renewed whenever Update sees a different connection, so tokens
    /// from an earlier session cannot equal new ones.
    /// </summary>
    private static string nonce = "";
    /// <summary>
    /// Counts the hints built on this connection, and its latest value also picks the metadata slot
    /// in CompletePunch.
    /// </summary>
    private static int sequence;
    /// <summary>
    /// Becomes true once any slot is written, so ClearPublished knows there is something to
    /// overwrite.
    /// </summary>
    private static bool published;
    private readonly static List<Received> received = new();
    private readonly static List<Advertised> advertised = new();
    /// <summary>
    /// Remembers, per sender, the tokens already acted on for about three seconds, so a record that
    /// is seen twice launches only once.
    /// </summary>
    private readonly static List<Consumed> consumed = new();
    /// <summary>
    /// Holds the last local health drop stored by AfterLocalDamage until OnAttacked reads and
    /// clears it.
    /// </summary>
    private static DamageEvidence evidence;
    /// <summary>
    /// Holds one punch in flight per thread; BeginPunch saves the previous value into Harmony state
    /// and EndPunch restores it, so a nested PunchAttack cannot leave its punch behind.
    /// </summary>
    [ThreadStatic]
    private static Punch punch;

    /// <summary>
    /// Captures the fist, its collider, the struck collider, the attacker rig and the level at the
    /// start of a punch, so later hooks can confirm the same fist still qualifies; Hint and
    /// Connection are filled in only once the damage call checks out.
    /// </summary>
    private sealed class Punch
    {
        internal readonly HandSFX Source;
        internal readonly Collider Own;
        internal readonly Collider Target;
        internal readonly RigManager Rig;
        internal readonly int Level;
        internal Hint Hint;
        internal Connection Connection;
        internal int Sequence;

        public Punch(HandSFX source, Collider own, Collider target, RigManager rig, int level)
        {
            Source = source;
            Own = own;
            Target = target;
            Rig = rig;
            Level = level;
        }
    }

    internal sealed record Hint(
        string Lobby,
        string Sender,
        string Target,
        string Avatar,
        string Token,
        int Level,
        HintFingerprint Fingerprint)
    {
        /// <summary>
        /// Produces 14 pipe-separated fields: the marker "1", the four 16-character tags, the
        /// token, the level, the body part, then the origin and direction. The floats use the
        /// round-trip "R" format, so the receiver parses exactly the values the sender computed.
        /// </summary>
        internal string Encode()
        {
            return string.Join("|", new[]
            {
                "1", Lobby, Sender, Target, Avatar, Token, Level.ToString(CultureInfo.InvariantCulture),
                Fingerprint.Part.ToString(CultureInfo.InvariantCulture), F(Fingerprint.Ox), F(Fingerprint.Oy), F(Fingerprint.Oz), F(Fingerprint.Dx), F(Fingerprint.Dy), F(Fingerprint.Dz)
            });
        }

        internal static bool TryDecode(string value, out Hint hint)
        {
            hint = null;
            // Rejects null and anything over 512 characters before splitting, which bounds the
            // work done on another player's metadata.
            if (value == null || value.Length > 512) return false;
            string[] fields = value.Split('|');
            // Lobby, sender, target and avatar must each be exactly 16 hex digits, the length Hash
            // produces; "off", which ClearPublished writes, fails the field count and is ignored.
            if (fields.Length != 14 || fields[0] != "1" ||
                fields.Skip(1).Take(4).Any(x => x.Length != MaxPending || !x.All(Uri.IsHexDigit))) return false;
            // A token is nonce + "-" + sequence; for example 32 hex characters, a hyphen and "7"
            // give 34 characters, inside the 3 to 48 range.
            if (fields[5].Length is < 3 or > 48 || !fields[5].All(x => char.IsAsciiLetterOrDigit(x) || x == '-')) return false;
            int level;
            // NumberStyles.None allows digits only, so signs, spaces and decimal points fail. The
            // level must be 1 to 5, and IsFinite below enforces the part's 0 to 255 range.
            bool levelOk = int.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out level);
            bool partOk = int.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out int part);
            if (!levelOk || level is < 1 or > 5 || !partOk) return false;
            float[] numbers = new float[6];
            for (int i = 0; i < numbers.Length; i++)
            {
                // Fields 8 to 13 hold origin x, y and z, then direction x, y and z.
                if (!float.TryParse(fields[i + 8], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return false;
            }
            HintFingerprint fingerprint = new(part, numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]);
            if (!fingerprint.IsFinite) return false;
            hint = new Hint(fields[1], fields[2], fields[3], fields[4], fields[5], level, fingerprint);
            return true;
        }
    }

    /// <summary>
    /// Every Fusion member is looked up here once, by name and signature; a missing member throws
    /// during construction, so a bound instance never holds a null accessor.
    /// </summary>
    private sealed class FusionApi
    {
        private readonly Func<bool> hasServer, networked, loading, disabled;
        private readonly PropertyInfo lobby, lobbyId, lobbyCode, friendlyFire, mortality, knockout;
        private readonly PropertyInfo local, valid, platform, small;
        private readonly PropertyInfo playerId, hasRig, pose, entity, registered, queued, destroyed, owner;
        private readonly PropertyInfo rigRefs, rigManager, playerMetadata, metadata, localMetadata;
        private readonly MethodInfo byRig, byId, canAttack, getMetadata, setMetadata, removeLocalMetadata;
        private readonly List<(EventInfo Event, Delegate Handler)> events = new();

        internal FusionApi(Assembly assembly)
        {
            // Refuses any assembly other than that exact name and version, so the member lookups
            // below run only against that one build.
            if (assembly.GetName().Name != "LabFusion" ||
                assembly.GetName().Version != new Version(1, 14, 2, 0))
            {
                throw new NotSupportedException("Expected Fusion 1.14.2.");
            }
            Type player = Type(assembly, "Entities.NetworkPlayer");
            Type playerId = Type(assembly, "Player.PlayerID");
            Type idManager = Type(assembly, "Player.PlayerIDManager");
            hasServer = Bool(Type(assembly, "Network.NetworkInfo"), "HasServer");
            networked = Bool(Type(assembly, "Scene.NetworkSceneManager"), "IsLevelNetworked");
            loading = M(Type(assembly, "Scene.FusionSceneManager"), "IsLoading", Array.Empty<Type>()).CreateDelegate<Func<bool>>();
            disabled = Bool(Type(assembly, "Player.LocalControls"), "DisableInteraction");
            lobby = P(Type(assembly, "Network.LobbyInfoManager"), "LobbyInfo");
            lobbyId = P(lobby.PropertyType, "LobbyID"); lobbyCode = P(lobby.PropertyType, "LobbyCode");
            friendlyFire = P(lobby.PropertyType, "FriendlyFire"); mortality = P(lobby.PropertyType, "Mortality");
            knockout = P(lobby.PropertyType, "Knockout");
            local = P(idManager, "LocalID");
            valid = P(playerId, "IsValid"); platform = P(playerId, "PlatformID"); small = P(playerId, "SmallID");
            // Both TryGetPlayer overloads take an out parameter, hence the by-ref type in the
            // signature and the object array whose second slot receives the player after Invoke.
            byRig = M(Type(assembly, "Entities.NetworkPlayerManager"), "TryGetPlayer", new[] { typeof(RigManager), player.MakeByRefType() });
            byId = M(Type(assembly, "Entities.NetworkPlayerManager"), "TryGetPlayer", new[] { typeof(byte), player.MakeByRefType() });
            canAttack = M(Type(assembly, "Player.NetworkCombatManager"), "CanAttack", new[] { player });
            this.playerId = P(player, "PlayerID"); hasRig = P(player, "HasRig"); pose = P(player, "HasReceivedPose");
            entity = P(player, "NetworkEntity"); registered = P(entity.PropertyType, "IsRegistered");
            queued = P(entity.PropertyType, "IsQueued"); destroyed = P(entity.PropertyType, "IsDestroyed");
            owner = P(entity.PropertyType, "IsOwner");
            rigRefs = P(player, "RigRefs"); rigManager = P(rigRefs.PropertyType, "RigManager");
            playerMetadata = P(playerId, "Metadata"); metadata = P(this.playerMetadata.PropertyType, "Metadata");
            localMetadata = P(Type(assembly, "Player.LocalPlayer"), "Metadata");
            getMetadata = M(metadata.PropertyType, "GetMetadata", new[] { typeof(string) });
            setMetadata = M(metadata.PropertyType, "TrySetMetadata", new[] { typeof(string), typeof(string) });
            removeLocalMetadata = M(metadata.PropertyType, "ForceRemoveLocalMetadata", new[] { typeof(string) });
            // If any event cannot be attached, handlers already added are removed before the
            // exception is rethrown, so a failed construction leaves no live subscriptions.
            try
            {
                // OnAttacked and OnMetadata are generic and are closed over the PlayerID type so
                // their delegates fit the event signatures; the disconnect and initial-metadata
                // events both route to OnDisconnect, which calls Reset.
                Attach(Type(assembly, "Player.LocalHealth"), "OnAttackedByPlayer", "OnAttacked", playerId);
                Attach(playerId, "OnMetadataChangedEvent", "OnMetadata", playerId);
                Attach(Type(assembly, "Utilities.MultiplayerHooking"), "OnDisconnected", "OnDisconnect");
                Attach(Type(assembly, "Player.LocalPlayer"), "OnApplyInitialMetadata", "OnDisconnect");
            }
            catch
            {
                Detach();
                throw;
            }
        }

        /// <summary>
        /// True only with a server, in a networked and fully loaded level, with local interaction
        /// allowed, and with lobby settings that have friendly fire and mortality on and knockout
        /// off; a missing lobby object gives false.
        /// </summary>
        internal bool Rules()
        {
            return hasServer() && networked() && !loading() && !disabled() &&
                lobby.GetValue(null) is { } settings &&
                friendlyFire.GetValue(settings) is true && mortality.GetValue(settings) is true && knockout.GetValue(settings) is false;
        }

        /// <summary>
        /// Returns null unless the local id is valid and the lobby id, lobby code and own platform
        /// id are all non-empty. The lobby hash covers id and code joined by a newline, and only
        /// hashes of these values ever leave the client.
        /// </summary>
        internal Connection ReadConnection()
        {
            if (!hasServer() || lobby.GetValue(null) is not { } settings ||
                local.GetValue(null) is not { } id || valid.GetValue(id) is not true ||
                lobbyId.GetValue(settings) is not string lobbyValue || lobbyValue.Length == 0 ||
                lobbyCode.GetValue(settings) is not string code || code.Length == 0 ||
                platform.GetValue(id) is not string self || self.Length == 0) return null;
            return new Connection(id, Hash(lobbyValue + "\n" + code), Hash(self));
        }

        internal string Tag(object id)
        {
            // Returns an empty string for ids without a platform id, which never equals a decoded
            // 16-character tag.
            return platform.GetValue(id) is string value && value.Length > 0 ? Hash(value) : "";
        }

        /// <summary>
        /// localOwner picks the expected side: true requires an entity owned here (the local rig),
        /// while false requires a remote-owned player that has already received a pose; a dirty
        /// avatar or a failed Rules check also gives false.
        /// </summary>
        internal bool TryPlayer(RigManager rig, bool localOwner, out object player, out object id)
        {
            player = id = null;
            if (rig == null || rig._avatarDirty || !Rules()) return false;
            object[] arguments = { rig, null };
            if (byRig.Invoke(null, arguments) is not true || arguments[1] is not { } candidate || !ValidPlayer(candidate, localOwner)) return false;
            if (playerId.GetValue(candidate) is not { } candidateId || valid.GetValue(candidateId) is not true) return false;
            player = candidate; id = candidateId; return true;
        }

        /// <summary>
        /// Resolves a sender id to its live remote player through its byte SmallID. It rejects the
        /// local id, any lookup whose PlayerID is not the very same object, players that CanAttack
        /// refuses, and rigs without an active supported avatar that has a KratosNativeRelease
        /// child.
        /// </summary>
        internal bool TrySender(object id, out RigManager rig, out object player)
        {
            rig = null; player = null;
            if (!Rules() || valid.GetValue(id) is not true || small.GetValue(id) is not byte smallId) return false;
            if (local.GetValue(null) is not { } self || ReferenceEquals(self, id)) return false;
            object[] arguments = { smallId, null };
            if (byId.Invoke(null, arguments) is not true || arguments[1] is not { } candidate ||
                !ValidPlayer(candidate, false) || playerId.GetValue(candidate) != id || !Allows(candidate)) return false;
            if (rigRefs.GetValue(candidate) is not { } refs || rigManager.GetValue(refs) is not RigManager manager ||
                !manager || manager._avatarDirty || !manager.avatar ||
                !manager.avatar.gameObject.activeInHierarchy || !KratosPunchMod.IsSupportedAvatar(manager.AvatarCrate?.Barcode?.ID) ||
                manager.avatar.transform.Find("KratosNativeRelease") == null) return false;
            rig = manager; player = candidate;
            return true;
        }

        private bool ValidPlayer(object player, bool localOwner)
        {
            if (hasRig.GetValue(player) is not true || (!localOwner && pose.GetValue(player) is not true) ||
                entity.GetValue(player) is not { } networkEntity || registered.GetValue(networkEntity) is not true ||
                queued.GetValue(networkEntity) is not false || destroyed.GetValue(networkEntity) is not false) return false;
            // Equals is used because owner returns a boxed bool; the entity must be owned locally
            // exactly when localOwner is true.
            return Equals(owner.GetValue(networkEntity), localOwner);
        }

        internal bool Allows(object player)
        {
            return Rules() && canAttack.Invoke(null, new[] { player }) is true;
        }

        internal string Read(object id, string key)
        {
            return playerMetadata.GetValue(id) is { } container && metadata.GetValue(container) is { } table
                ? getMetadata.Invoke(table, new object[] { key }) as string : null;
        }

        /// <summary>
        /// Writes only while the connection still matches expected; the finally block calls
        /// ForceRemoveLocalMetadata on the same key whether the set returned or threw.
        /// </summary>
        internal bool Write(Connection expected, string key, string value)
        {
            if (!SameConnection(expected, ReadConnection()) || localMetadata.GetValue(null) is not { } container ||
                metadata.GetValue(container) is not { } table) return false;
            try { return setMetadata.Invoke(table, new object[] { key, value }) is true; }
            finally { removeLocalMetadata.Invoke(table, new object[] { key }); }
        }

        /// <summary>
        /// Handlers are static methods of the outer class looked up by name, so renaming
        /// OnAttacked, OnMetadata or OnDisconnect breaks binding; each attached pair is kept for
        /// Detach.
        /// </summary>
        private void Attach(Type type, string name, string methodName, Type generic = null)
        {
            EventInfo evt = type.GetEvent(name, BindingFlags.Public | BindingFlags.Static) ?? throw new MissingMemberException(type.FullName, name);
            MethodInfo method = typeof(KratosFusionPlayerKnockback).GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Static);
            if (generic != null) method = method.MakeGenericMethod(generic);
            Delegate handler = method.CreateDelegate(evt.EventHandlerType);
            evt.AddEventHandler(null, handler);
            events.Add((evt, handler));
        }

        internal void Detach()
        {
            foreach ((EventInfo evt, Delegate handler) in events) evt.RemoveEventHandler(null, handler);
            events.Clear();
        }

        private static PropertyInfo P(Type type, string name) =>
            type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        private static MethodInfo M(Type type, string name, Type[] signature) =>
            type.GetMethod(name, signature) ?? throw new MissingMethodException(type.FullName, name);
        private static Func<bool> Bool(Type type, string name) => P(type, name).GetMethod.CreateDelegate<Func<bool>>();

        /// <summary>
        /// Throws for unknown names because of the true argument, which the constructor turns into
        /// a failed bind.
        /// </summary>
        internal static Type Type(Assembly assembly, string name) => assembly.GetType("LabFusion." + name, true);
    }

    /// <summary>
    /// Describes one hit by body part, attack origin and direction; both clients build it from the
    /// same Attack, so a published record can pair only with a hit the victim actually registered.
    /// </summary>
    internal readonly record struct HintFingerprint(int Part, float Ox, float Oy, float Oz, float Dx, float Dy, float Dz)
    {
        /// <summary>
        /// The direction length must lie between 0.001 and 1000 (squared bounds 1e-6 and 1e6),
        /// which also keeps Matches from dividing by zero.
        /// </summary>
        internal bool IsFinite => Part is >= 0 and <= 255 && Finite(Ox, Oy, Oz) && Finite(Dx, Dy, Dz) && LengthSquared(Dx, Dy, Dz) > 0.000001f && LengthSquared(Dx, Dy, Dz) < 1000000f;
        internal bool Matches(HintFingerprint other)
        {
            if (!IsFinite || !other.IsFinite || Part != other.Part) return false;
            // The two origins must lie within 0.02 units of each other, compared squared against
            // 0.0004.
            float distanceSquared = LengthSquared(Ox - other.Ox, Oy - other.Oy, Oz - other.Oz);
            float left = MathF.Sqrt(LengthSquared(Dx, Dy, Dz)), right = MathF.Sqrt(LengthSquared(other.Dx, other.Dy, other.Dz));
            // This is the cosine of the angle between the two directions, and 0.999 allows roughly
            // 2.6 degrees: (1,0,0) matches (1,0.04,0) at 0.9992 but not (1,0.05,0) at 0.9988.
            float cosine = (Dx * other.Dx + Dy * other.Dy + Dz * other.Dz) / (left * right);
            return float.IsFinite(distanceSquared) && distanceSquared <= 0.02f * 0.02f && float.IsFinite(cosine) && cosine >= 0.999f;
        }
    }

    /// <summary>
    /// Received is a confirmed local damage hit waiting for a record, and Advertised is a decoded
    /// remote record waiting for a hit; both keep the sender id object and are paired by reference.
    /// </summary>
    private sealed record Received(object Sender, HintFingerprint Fingerprint, RigManager Rig, PhysicsRig Physics, Health Health, double At);
    private sealed record Advertised(object Sender, string Key, string Value, Hint Hint, double At);
    private sealed record DamageEvidence(Attack Attack, RigManager Rig, Health Health, float Before, float After, double At);
    private sealed record Consumed(object Sender, string Token, double At);
    /// <summary>
    /// Carries the rig and its health before damage from the prefix to the postfix through Harmony
    /// state.
    /// </summary>
    private readonly record struct HealthSample(RigManager Rig, float Before);

    /// <summary>
    /// Does nothing when already installed or on any platform but Android. Both stock methods are
    /// checked for exact signatures and return types before patching, and any failure unpatches
    /// whatever was applied, so stock behaviour stays intact.
    /// </summary>
    internal static void Install(Action<string> logger)
    {
        if (hooks != null || Application.platform != RuntimePlatform.Android) return;
        log = logger;
        Harmony installed = new("norletec.kratos.fusionplayerknockback");
        try
        {
            MethodInfo punch = AccessTools.DeclaredMethod(typeof(HandSFX), "PunchAttack", new[] { typeof(CollisionCollector.RelevantCollision), typeof(float), typeof(float) });
            MethodInfo receive = AccessTools.DeclaredMethod(typeof(PlayerDamageReceiver), "ReceiveAttack", new[] { typeof(Attack) });
            if (punch?.ReturnType != typeof(bool) || receive?.ReturnType != typeof(void)) throw new MissingMethodException("Expected the stock fist and player receiver methods.");
            // Harmony runs higher priorities first: BeginPunch at 400 and the outgoing prefix at
            // 800 run early, CompletePunch at 0 runs after other postfixes, and the finalizer
            // always runs, so punch is restored even when PunchAttack throws.
            installed.Patch(punch, prefix: HM(nameof(BeginPunch), 400), postfix: HM(nameof(CompletePunch), 0), finalizer: HM(nameof(EndPunch), 400));
            installed.Patch(receive, prefix: HM(nameof(BeforeOutgoingPlayerHit), 800));
            // Health and Player_Health each declare their own OnReceivedDamage, so both are
            // patched for health sampling.
            foreach (Type type in new[] { typeof(Health), typeof(Player_Health) })
            {
                MethodInfo damage = AccessTools.DeclaredMethod(type, "OnReceivedDamage", new[] { typeof(Attack), typeof(PlayerDamageReceiver.BodyPart) });
                if (damage?.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, "OnReceivedDamage");
                installed.Patch(damage, prefix: HM(nameof(BeforeLocalDamage), 400), postfix: HM(nameof(AfterLocalDamage)));
            }
            hooks = installed;
            // Binds at once instead of waiting for the first tick.
            Update();
            Emit("Kratos Fusion player knockback ready; recipients also need the companion. Stock damage is unchanged.");
        }
        catch (Exception ex)
        {
            installed.UnpatchSelf(); hooks = null; Emit("Kratos Fusion player knockback unavailable: " + ex.GetBaseException().Message);
        }
    }

    private static HarmonyMethod HM(string name, int priority = 400)
    {
        return new(typeof(KratosFusionPlayerKnockback), name) { priority = priority };
    }

    /// <summary>
    /// Runs at most four times a second. It rebinds when the known Fusion assembly changes, starts
    /// a new session with a fresh nonce when the connection differs, withdraws published records
    /// once knockback is off for the local rig, and prunes the queues; any exception resets all
    /// state.
    /// </summary>
    internal static void Update()
    {
        if (hooks == null || Now < nextBind) return; nextBind = Now + 0.25;
        try
        {
            // Without a Fusion assembly there is no session, so all pending state is dropped.
            if (!KratosPunchMod.TryGetKnownFusion(out Assembly assembly) || assembly == null) { Reset(); return; }
            if (attempted != assembly)
            {
                Reset(); api?.Detach(); api = null; attempted = assembly;
                try { api = new FusionApi(assembly); }
                catch (Exception ex) { Warn("API unavailable: " + ex.GetBaseException().Message); }
            }
            if (api == null) return;
            Connection current = api.ReadConnection();
            if (!SameConnection(connection, current)) { Reset(); connection = current; nonce = Guid.NewGuid().ToString("N"); }
            if (connection == null) return;
            if (published && !KratosNpcKnockback.IsEnabledFor(BoneLib.Player.RigManager, out _)) ClearPublished();
            Prune();
        }
        catch (Exception ex) { Reset(); Warn("kept stock physics after " + ex.GetType().Name); }
    }

    internal static void Uninstall()
    {
        // Clearing the published slots runs first, while api still exists, and any failure is
        // swallowed so unpatching still happens.
        try { ClearPublished(); } catch { }
        hooks?.UnpatchSelf(); hooks = null; api?.Detach(); api = null; attempted = null; Reset(); nextBind = 0; reported = false; log = null;
    }

    /// <summary>
    /// Harmony passes the previous thread-static punch out as state and the field is cleared, so
    /// the inner hooks see only a punch that qualifies in this call.
    /// </summary>
    private static void BeginPunch(HandSFX __instance, CollisionCollector.RelevantCollision c, out Punch __state)
    {
        __state = punch; punch = null;
        if (hooks == null || api == null || connection == null || c == null) return;
        try
        {
            // Tracks only strikes on a collider under a PlayerDamageReceiver made with a fist that
            // OwnFist accepts; an exception leaves punch null, which means no hint.
            if (c.collider && c.collider.GetComponentInParent<PlayerDamageReceiver>() &&
                KratosNpcKnockback.OwnFist(__instance, c.colliderSelf, out RigManager source, out _, out int level))
                punch = new Punch(__instance, c.colliderSelf, c.collider, source, level);
        }
        catch { }
    }

    /// <summary>
    /// Builds at most one hint per punch when a damage receiver takes an attack while this thread
    /// has an active punch. The attack must be a positive, finite blunt hit on the exact target
    /// collider from the attacker's own rig, and the fist must still pass OwnFist at the same
    /// level.
    /// </summary>
    private static void BeforeOutgoingPlayerHit(PlayerDamageReceiver __instance, Attack __0)
    {
        Punch active = punch;
        if (active == null || active.Hint != null || api == null || connection == null) return;
        try
        {
            if (!__instance || __0 == null || __0.attackType != AttackType.Blunt || !float.IsFinite(__0.damage) || __0.damage <= 0 ||
                __0.collider != active.Target || active.Target.GetComponentInParent<PlayerDamageReceiver>() != __instance || !__0.proxy || !__0.proxy.root ||
                RigManager.Cache.Get(__0.proxy.root) != active.Rig ||
                !KratosNpcKnockback.OwnFist(active.Source, active.Own, out RigManager source, out _, out int level) ||
                source != active.Rig || level != active.Level) return;
            Health damagedHealth = __instance.health;
            RigManager destination = damagedHealth ? damagedHealth._rigManager : null;
            // The damaged health must belong to a different rig that owns the target collider, and
            // that rig must resolve to a remote Fusion player the local player may attack.
            if (!destination || destination == source || destination.health != damagedHealth || active.Target.GetComponentInParent<RigManager>() != destination ||
                !api.TryPlayer(destination, false, out object player, out object id) || !api.Allows(player)) return;
            Connection current = api.ReadConnection();
            if (!SameConnection(connection, current)) return;
            HintFingerprint fingerprint = Fingerprint(__0, __instance.bodyPart);
            // Stops building hints once sequence reaches int.MaxValue, so the pre-increment below
            // cannot overflow.
            if (!fingerprint.IsFinite || sequence == int.MaxValue) return;
            active.Connection = connection;
            // The sender, victim and avatar fields are hashes; the third hint of a session gets a
            // token made of the nonce followed by "-3".
            active.Hint = new Hint(connection.Lobby, connection.LocalTag, api.Tag(id), Hash(source.AvatarCrate?.Barcode?.ID ?? ""), nonce + "-" + ++sequence, level, fingerprint);
            active.Sequence = sequence;
        }
        catch (Exception ex) { Warn("sender hint skipped after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Publishes only when the stock punch returned true, the connection at hint time, now and in
    /// Update all agree, and the fist still sits at the hint's level.
    /// </summary>
    private static void CompletePunch(bool __result)
    {
        if (!__result) return;
        Punch active = punch; Hint hint = active?.Hint; Connection originalConnection = active?.Connection;
        if (hint == null || originalConnection == null || api == null) return;
        try
        {
            Connection current = api.ReadConnection();
            if (!SameConnection(originalConnection, current) || !SameConnection(originalConnection, connection) || !KratosNpcKnockback.OwnFist(active.Source, active.Own, out RigManager source, out _, out int level) ||
                source != active.Rig || level != hint.Level) return;
            // The slot is the hint's sequence modulo 4, so hints 1, 2, 3, 4 and 5 land in keys
            // ending 1, 2, 3, 0 and 1, and each slot is overwritten four hints later.
            if (api.Write(originalConnection, KeyPrefix + (active.Sequence % (MaxPending / 4)).ToString(CultureInfo.InvariantCulture), hint.Encode()))
                published = true;
        }
        catch (Exception ex) { Warn("confirmed hit publication skipped after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Restores the punch saved by BeginPunch and returns the exception unchanged, so errors still
    /// reach the caller.
    /// </summary>
    private static Exception EndPunch(Exception __exception, Punch __state)
    {
        punch = __state; return __exception;
    }

    /// <summary>
    /// Samples health before stock damage only for a positive, finite blunt attack on the local
    /// player's own living, non-dirty rig while Rules holds.
    /// </summary>
    private static void BeforeLocalDamage(Health __instance, Attack __0, out HealthSample? __state)
    {
        __state = null;
        if (api == null || connection == null || __0 == null || __0.attackType != AttackType.Blunt || !float.IsFinite(__0.damage) || __0.damage <= 0) return;
        try
        {
            RigManager rig = BoneLib.Player.RigManager;
            if (!rig || !__instance || rig.health != __instance || __instance._rigManager != rig || rig._avatarDirty ||
                !__instance.alive || !float.IsFinite(__instance.curr_Health) || __instance.curr_Health <= 0 || !api.Rules()) return;
            __state = new HealthSample(rig, __instance.curr_Health);
        }
        catch { }
    }

    /// <summary>
    /// Records evidence only when the same rig and health are still bound and health fell; an
    /// unchanged or higher value leaves any earlier evidence in place.
    /// </summary>
    private static void AfterLocalDamage(Health __instance, Attack __0, HealthSample? __state)
    {
        if (!__state.HasValue || !__instance || __0 == null) return;
        try
        {
            HealthSample state = __state.Value; float after = __instance.curr_Health;
            if (state.Rig != BoneLib.Player.RigManager || state.Rig.health != __instance || __instance._rigManager != state.Rig || !float.IsFinite(after) || after >= state.Before) return;
            evidence = new DamageEvidence(__0, state.Rig, __instance, state.Before, after, Now);
        }
        catch { }
    }

    /// <summary>
    /// Handles LocalHealth.OnAttackedByPlayer and consumes evidence at once, so one health drop
    /// backs at most one hit. The evidence must be for the same native Attack pointer and no older
    /// than 0.1 s, and the sender must resolve as a valid remote attacker.
    /// </summary>
    private static void OnAttacked<T>(Attack attack, PlayerDamageReceiver.BodyPart part, T sender)
    {
        if (api == null || connection == null || sender == null || attack == null || attack.attackType != AttackType.Blunt || !float.IsFinite(attack.damage) || attack.damage <= 0) return;
        try
        {
            DamageEvidence current = evidence; evidence = null;
            if (current == null || current.Attack.Pointer != attack.Pointer || Now - current.At > 0.1 || !current.Rig || current.Rig != BoneLib.Player.RigManager || current.Rig.health != current.Health ||
                !current.Rig.physicsRig || !api.TrySender(sender, out _, out _)) return;
            HintFingerprint fingerprint = Fingerprint(attack, part);
            if (!fingerprint.IsFinite) return;
            Prune();
            // At capacity the oldest entry is dropped to make room.
            if (received.Count >= MaxPending) received.RemoveAt(0);
            received.Add(new Received(sender, fingerprint, current.Rig, current.Rig.physicsRig, current.Health, Now));
            MatchPending();
        }
        catch (Exception ex) { Warn("receiver kept stock physics after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Considers only the four hint keys. A record counts only if its lobby and target hashes match
    /// this client, its sender hash matches the player it came from, and its avatar hash matches
    /// that player's current avatar.
    /// </summary>
    private static void OnMetadata<T>(T sender, string key, string value)
    {
        if (api == null || connection == null || sender == null || !IsHintKey(key)) return;
        try
        {
            if (!Hint.TryDecode(value, out var hint) || hint == null || hint.Lobby != connection.Lobby || hint.Target != connection.LocalTag || hint.Sender != api.Tag(sender) ||
                !api.TrySender(sender, out RigManager rig, out _) || hint.Avatar != Hash(rig.AvatarCrate?.Barcode?.ID ?? "")) return;
            Prune();
            // A newer value in the same slot from the same sender replaces the older entry instead
            // of queueing beside it.
            advertised.RemoveAll(x => ReferenceEquals(x.Sender, sender) && x.Key == key);
            if (advertised.Count >= MaxPending) advertised.RemoveAt(0);
            advertised.Add(new Advertised(sender, key, value, hint, Now));
            MatchPending();
        }
        catch (Exception ex) { Warn("metadata hint ignored after " + ex.GetType().Name); }
    }

    /// <summary>
    /// Walks received hits newest first, backwards so RemoveAt keeps the indexes valid, and pairs
    /// each hit with the first advertised record from the same sender whose fingerprint matches,
    /// whose arrival is within 0.8 s and whose token is unused.
    /// </summary>
    private static void MatchPending()
    {
        if (api == null || connection == null || !SameConnection(connection, api.ReadConnection())) return;
        for (int i = received.Count - 1; i >= 0; i--)
        {
            Received hit = received[i];
            Advertised match = advertised.FirstOrDefault(x => ReferenceEquals(x.Sender, hit.Sender) && x.Hint.Fingerprint.Matches(hit.Fingerprint) && Math.Abs(x.At - hit.At) <= MatchSeconds && !consumed.Any(c => ReferenceEquals(c.Sender, hit.Sender) && c.Token == x.Hint.Token));
            if (match == null) continue;
            // The hit and the token are marked used before the final checks, so a pair that fails
            // them is discarded, not retried.
            received.RemoveAt(i); consumed.Add(new Consumed(hit.Sender, match.Hint.Token, Now));
            // The sender's metadata is read again, so a slot rewritten since decoding cancels the
            // launch; the local rig, its health and its physics rig must still be the ones
            // captured at hit time, and locally owned.
            if (api.Read(hit.Sender, match.Key) != match.Value || !api.TrySender(hit.Sender, out RigManager rig, out _) ||
                match.Hint.Avatar != Hash(rig.AvatarCrate?.Barcode?.ID ?? "") || !api.Rules() || hit.Rig != BoneLib.Player.RigManager || !hit.Rig || hit.Rig._avatarDirty || hit.Rig.health != hit.Health || !hit.Health || hit.Health._rigManager != hit.Rig || hit.Rig.physicsRig != hit.Physics ||
                !api.TryPlayer(hit.Rig, true, out _, out _)) continue;
            Launch(hit, match.Hint);
        }
    }

    /// <summary>
    /// Applies one velocity change to every non-kinematic body of the local physics rig. A single
    /// unusable rigidbody aborts the whole launch instead of pushing part of the body: destroyed,
    /// outside the rig, inactive, with non-finite velocity or non-positive mass, faster than 50
    /// units per second, or listed twice.
    /// </summary>
    private static void Launch(Received hit, Hint hint)
    {
        PhysicsRig rig = hit.Physics;
        if (!rig || !rig.gameObject.activeInHierarchy || !hit.Rig.avatar || rig.avatar != hit.Rig.avatar || rig.GetComponentInParent<RigManager>() != hit.Rig) return;
        var rigidbodies = rig.selfRbs;
        // Only 1 to 24 bodies are accepted.
        if (rigidbodies == null || rigidbodies.Count is < 1 or > 24) return;
        List<Rigidbody> active = new(rigidbodies.Count); HashSet<int> seen = new();
        foreach (Rigidbody candidate in rigidbodies)
        {
            if (!candidate || !candidate.transform.IsChildOf(rig.transform) || candidate.GetComponentInParent<RigManager>() != hit.Rig ||
                !candidate.gameObject.activeInHierarchy || !Finite(candidate.velocity.x, candidate.velocity.y, candidate.velocity.z) ||
                !float.IsFinite(candidate.mass) || candidate.mass <= 0f || candidate.velocity.sqrMagnitude > 2500f || !seen.Add(candidate.GetInstanceID())) return;
            if (!candidate.isKinematic) active.Add(candidate);
        }
        if (active.Count == 0) return;
        HintFingerprint f = hint.Fingerprint;
        Vector3 direction = new Vector3(f.Dx, f.Dy, f.Dz).normalized * KratosNpcKnockback.SpeedForLevel(hint.Level);
        // The normalised direction is scaled by the level's speed, and a resulting change that is
        // zero or longer than about 40 (a square above 1600.01) cancels the launch.
        if (!Finite(direction.x, direction.y, direction.z) || direction.sqrMagnitude is <= 0f or > 1600.01f) return;
        // VelocityChange ignores mass, so every body gains the same velocity and the rig moves as
        // one.
        foreach (Rigidbody body in active) body.AddForce(direction, ForceMode.VelocityChange);
    }

    /// <summary>
    /// Casts the body part enum to int; IsFinite later rejects values outside 0 to 255.
    /// </summary>
    private static HintFingerprint Fingerprint(Attack attack, PlayerDamageReceiver.BodyPart part) => new((int)part, attack.origin.x, attack.origin.y, attack.origin.z, attack.direction.x, attack.direction.y, attack.direction.z);
    /// <summary>
    /// Accepts exactly the prefix followed by one digit from 0 to 3, the four slots CompletePunch
    /// writes.
    /// </summary>
    private static bool IsHintKey(string key) => key.Length == KeyPrefix.Length + 1 && key.StartsWith(KeyPrefix, StringComparison.Ordinal) && key[^1] is >= '0' and <= '3';

    private static void Prune()
    {
        // Drops received and advertised entries older than 0.8 s; consumed tokens live three
        // seconds and are also trimmed to the newest 64.
        double before = Now - MatchSeconds; received.RemoveAll(x => x.At < before); advertised.RemoveAll(x => x.At < before); consumed.RemoveAll(x => x.At < Now - 3); if (consumed.Count > MaxPending * 4) consumed.RemoveRange(0, consumed.Count - MaxPending * 4);
    }
    private static void ClearPublished()
    {
        // Overwrites all four slots with "off", which TryDecode rejects, but only while still on
        // the connection that published them; the flag clears either way.
        if (published && api != null && connection != null && SameConnection(connection, api.ReadConnection()))
            for (int i = 0; i < MaxPending / 4; i++) api.Write(connection, KeyPrefix + i.ToString(CultureInfo.InvariantCulture), "off");
        published = false;
    }
    private static void Reset()
    {
        // Drops every pending entry and the session identity; connection becomes null, so the
        // hooks stay idle until Update reads a connection again.
        received.Clear(); advertised.Clear(); consumed.Clear(); evidence = null; punch = null; connection = null; nonce = ""; sequence = 0; published = false;
    }
    /// <summary>
    /// Local ids compare by reference and the lobby and tag hashes by value; null on either side
    /// never matches.
    /// </summary>
    private static bool SameConnection(Connection a, Connection b) => a != null && b != null && ReferenceEquals(a.Local, b.Local) && a.Lobby == b.Lobby && a.LocalTag == b.LocalTag;
    private static void OnDisconnect() => Reset();
    /// <summary>
    /// Monotonic seconds from Stopwatch, unaffected by changes to the wall clock.
    /// </summary>
    private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    private static string F(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Upper-case hex of the SHA-256 of the UTF-8 string, cut to 16 characters (64 bits).
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..MaxPending];
    private static bool Finite(float x, float y, float z) => float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z);
    private static float LengthSquared(float x, float y, float z) => x * x + y * y + z * z;
    /// <summary>
    /// Only the first warning after install is logged.
    /// </summary>
    private static void Warn(string message) { if (!reported) { reported = true; Emit("Kratos Fusion knockback " + message); } }
    /// <summary>
    /// Exceptions from the logger are swallowed, so logging can never break a hook.
    /// </summary>
    private static void Emit(string message) { try { log?.Invoke(message); } catch { } }
    /// <summary>
    /// Local is the Fusion id object, while Lobby and LocalTag are the hashes built by
    /// ReadConnection.
    /// </summary>
    private sealed record Connection(object Local, string Lobby, string LocalTag);
}
