/*
 * Tracks whether the local player and other players have opted in to receiving boosted PvP hits in
 * a private Fusion lobby, and reaches Fusion only through reflection. Tick runs at most twice a
 * second. It builds the BoneMenu toggle, finds the single Fusion assembly of the known version,
 * wraps it in a FusionApi and refreshes the cached Connection. The host publishes a random
 * 32-hex-digit nonce under SessionKey, and a player consents by publishing that same nonce under
 * ConsentKey, so consent given in an earlier session never matches. All state is static and
 * ResetConnection clears it whenever the lobby, the host or the local identity changes.
 */
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class KratosFusionPvpConsent
{
    /// <summary>
    /// Player-metadata key for the host's session nonce; ResetConnection overwrites it with Off
    /// when the session ends.
    /// </summary>
    private const string SessionKey = "norletec.kratos.pvp.session.v1";
    /// <summary>
    /// Key under which a consenting player publishes the host's current nonce; any other value, Off
    /// included, reads as no consent.
    /// </summary>
    private const string ConsentKey = "norletec.kratos.pvp.receive.v1";
    private const string Off = "off";
    /// <summary>
    /// FindFusion accepts only a Fusion assembly of exactly this version, because every member
    /// below is looked up by name.
    /// </summary>
    private static readonly Version KnownVersion = new(1, 14, 2, 0);

    /// <summary>
    /// Lobby identity snapshot compared field by field in SameConnection; Local and Host are Fusion
    /// player-ID objects and are compared by reference.
    /// </summary>
    private sealed record Connection(
        object Local,
        object Host,
        string LobbyId,
        string LobbyCode,
        bool IsHost);

    /// <summary>
    /// Resolves every Fusion member once in the constructor, so a missing member makes construction
    /// fail instead of a later call.
    /// </summary>
    private sealed class FusionApi
    {
        private readonly Func<bool> hasServer;
        private readonly Func<bool> isHost;
        private readonly PropertyInfo lobby;
        private readonly PropertyInfo privacy;
        private readonly PropertyInfo lobbyId;
        private readonly PropertyInfo lobbyCode;
        private readonly PropertyInfo lobbyHostId;
        private readonly PropertyInfo local;
        private readonly PropertyInfo validId;
        private readonly PropertyInfo platformId;
        private readonly PropertyInfo smallId;
        private readonly PropertyInfo playerId;
        private readonly PropertyInfo hasRig;
        private readonly PropertyInfo entity;
        private readonly PropertyInfo registered;
        private readonly PropertyInfo queued;
        private readonly PropertyInfo destroyed;
        private readonly PropertyInfo localMetadata;
        private readonly PropertyInfo playerMetadata;
        private readonly PropertyInfo metadata;
        private readonly MethodInfo getHost;
        private readonly MethodInfo lookupPlayer;
        private readonly MethodInfo readMetadata;
        private readonly MethodInfo writeMetadata;
        private readonly MethodInfo removeLocalMetadata;
        /// <summary>
        /// Boxed PRIVATE value of the privacy enum, compared with Equals because the property
        /// getter also returns a boxed value.
        /// </summary>
        private readonly object privateLobby;
        /// <summary>
        /// Handlers added by Attach, kept so Detach removes exactly these.
        /// </summary>
        private readonly List<(EventInfo Event, Delegate Callback)> attached = [];

        internal Assembly Assembly { get; }

        /// <summary>
        /// Throws when any type, member or enum value is missing. Tick then reports once and leaves
        /// api null, and it does not retry until FindFusion returns a different assembly.
        /// </summary>
        internal FusionApi(Assembly assembly)
        {
            Assembly = assembly;
            var network = FusionType("Network.NetworkInfo");
            // HasServer and IsHost are bound as delegates because every connection check calls
            // them.
            hasServer = Property(network, "HasServer").GetMethod!.CreateDelegate<Func<bool>>();
            isHost = Property(network, "IsHost").GetMethod!.CreateDelegate<Func<bool>>();

            var lobbyManager = FusionType("Network.LobbyInfoManager");
            lobby = Property(lobbyManager, "LobbyInfo");
            privacy = Property(lobby.PropertyType, "Privacy");
            privateLobby = Enum.Parse(privacy.PropertyType, "PRIVATE");
            lobbyId = Property(lobby.PropertyType, "LobbyID");
            lobbyCode = Property(lobby.PropertyType, "LobbyCode");
            lobbyHostId = Property(lobby.PropertyType, "LobbyHostID");

            var idManager = FusionType("Player.PlayerIDManager");
            local = Property(idManager, "LocalID");
            getHost = Method(idManager, "GetHostID", Type.EmptyTypes);
            validId = Property(local.PropertyType, "IsValid");
            platformId = Property(local.PropertyType, "PlatformID");
            smallId = Property(local.PropertyType, "SmallID");

            var networkPlayer = FusionType("Entities.NetworkPlayer");
            var players = FusionType("Entities.NetworkPlayerManager");
            // TryGetPlayer(byte, out NetworkPlayer) is matched by its exact signature, including
            // the by-ref player type.
            lookupPlayer = Method(players, "TryGetPlayer", typeof(byte), networkPlayer.MakeByRefType());
            playerId = Property(networkPlayer, "PlayerID");
            hasRig = Property(networkPlayer, "HasRig");
            entity = Property(networkPlayer, "NetworkEntity");
            registered = Property(entity.PropertyType, "IsRegistered");
            queued = Property(entity.PropertyType, "IsQueued");
            destroyed = Property(entity.PropertyType, "IsDestroyed");

            var localPlayer = FusionType("Player.LocalPlayer");
            localMetadata = Property(localPlayer, "Metadata");
            // Other players' metadata is reached through PlayerID.Metadata.Metadata and the local
            // player's own store through LocalPlayer.Metadata.Metadata; both expose the same read,
            // write and remove methods.
            playerMetadata = Property(local.PropertyType, "Metadata");
            metadata = Property(playerMetadata.PropertyType, "Metadata");
            readMetadata = Method(metadata.PropertyType, "GetMetadata", typeof(string));
            writeMetadata = Method(
                metadata.PropertyType,
                "TrySetMetadata",
                typeof(string),
                typeof(string));
            removeLocalMetadata = Method(
                metadata.PropertyType,
                "ForceRemoveLocalMetadata",
                typeof(string));

            // Handlers are attached last, so a failed lookup above attaches nothing; if one Attach
            // throws, the handlers already added are removed before the exception is rethrown.
            try
            {
                // A disconnect, or initial local metadata being applied again, drops the session
                // outright, while a lobby-info change only re-reads it.
                Attach(FusionType("Utilities.MultiplayerHooking"), "OnDisconnected", ResetConnection);
                Attach(localPlayer, "OnApplyInitialMetadata", ResetConnection);
                Attach(lobbyManager, "OnLobbyInfoChanged", LobbyChanged);
            }
            catch
            {
                Detach();
                throw;
            }

            Type FusionType(string name)
            {
                // With throwOnError set, a missing type throws instead of returning null.
                return assembly.GetType("LabFusion." + name, true)!;
            }
        }

        /// <summary>
        /// Returns null unless a server exists, the lobby is private with a non-blank ID and code,
        /// both the local and host IDs are valid, and the host's platform ID equals the lobby's
        /// recorded host ID by ordinal comparison.
        /// </summary>
        internal Connection? ReadConnection()
        {
            if (!hasServer())
                return null;
            var info = lobby.GetValue(null);
            if (info is null || !Equals(privacy.GetValue(info), privateLobby) ||
                lobbyId.GetValue(info) is not string id || string.IsNullOrWhiteSpace(id) ||
                lobbyCode.GetValue(info) is not string code || string.IsNullOrWhiteSpace(code) ||
                local.GetValue(null) is not { } player ||
                validId.GetValue(player) is not true ||
                getHost.Invoke(null, null) is not { } host ||
                validId.GetValue(host) is not true ||
                lobbyHostId.GetValue(info) is not string storedHost ||
                string.IsNullOrWhiteSpace(storedHost) ||
                !string.Equals(platformId.GetValue(host) as string, storedHost, StringComparison.Ordinal))
                return null;
            // Rejects the state when the IsHost flag disagrees with reference equality of the
            // local and host IDs, for example when IsHost is true but the objects differ.
            var playerIsHost = isHost();
            return playerIsHost != ReferenceEquals(player, host)
                ? null
                : new Connection(player, host, id, code, playerIsHost);
        }

        /// <summary>
        /// Accepts only an object whose exact type is NetworkPlayer, subclasses excluded, with a
        /// rig and an entity that is registered, not queued and not destroyed.
        /// </summary>
        internal object? GetCurrentTargetId(object target)
        {
            if (target.GetType() != playerId.DeclaringType ||
                hasRig.GetValue(target) is not true ||
                entity.GetValue(target) is not { } networkEntity ||
                registered.GetValue(networkEntity) is not true ||
                queued.GetValue(networkEntity) is not false ||
                destroyed.GetValue(networkEntity) is not false ||
                playerId.GetValue(target) is not { } targetId ||
                validId.GetValue(targetId) is not true ||
                smallId.GetValue(targetId) is not byte small)
                return null;
            // TryGetPlayer writes its out value back into arguments[1]. The ID counts only if the
            // small ID maps back to this very object, so a stale or reused small ID gives null.
            var arguments = new object?[] { small, null };
            return lookupPlayer.Invoke(null, arguments) is true && ReferenceEquals(arguments[1], target)
                ? targetId
                : null;
        }

        internal string? ReadPlayerMetadata(object id, string key)
        {
            // Gives null when either metadata layer is missing or the stored value is not a
            // string.
            return playerMetadata.GetValue(id) is { } value && metadata.GetValue(value) is { } values
                ? readMetadata.Invoke(values, [key]) as string
                : null;
        }

        /// <summary>
        /// Writes only while the live local ID is the same object captured in owner, so a write
        /// from an old Connection never reaches a newer session.
        /// </summary>
        internal bool WriteLocalMetadata(Connection owner, string key, string value)
        {
            if (!hasServer() ||
                local.GetValue(null) is not { } player ||
                !ReferenceEquals(player, owner.Local) ||
                localMetadata.GetValue(null) is not { } localPlayerMetadata ||
                metadata.GetValue(localPlayerMetadata) is not { } values)
                return false;
            bool written = false;
            try
            {
                return written = writeMetadata.Invoke(values, [key, value]) is true;
            }
            finally
            {
                // This runs in finally, so the removal follows every write attempt that returns
                // false or throws; a value just written stays for this client to read.
                if (!written) removeLocalMetadata.Invoke(values, [key]);
            }
        }

        /// <summary>
        /// Binds the callback to the event's own delegate type, which need not be Action, and
        /// records the pair for Detach; a missing public static event throws.
        /// </summary>
        private void Attach(Type owner, string name, Action callback)
        {
            var e = owner.GetEvent(name, BindingFlags.Public | BindingFlags.Static) ??
                throw new MissingMemberException(owner.FullName, name);
            var handler = callback.Method.CreateDelegate(e.EventHandlerType!, callback.Target);
            e.AddEventHandler(null, handler);
            attached.Add((e, handler));
        }

        /// <summary>
        /// Calling this again does nothing, because the list is cleared.
        /// </summary>
        internal void Detach()
        {
            foreach (var (e, handler) in attached)
                e.RemoveEventHandler(null, handler);
            attached.Clear();
        }

        private static PropertyInfo Property(Type type, string name)
        {
            return type.GetProperty(name) ??
                throw new MissingMemberException(type.FullName, name);
        }

        private static MethodInfo Method(Type type, string name, params Type[] signature)
        {
            return type.GetMethod(name, signature) ??
                throw new MissingMethodException(type.FullName, name);
        }
    }

    /// <summary>
    /// log also serves as the installed flag: Install returns early while it is set, and Tick does
    /// nothing while it is null.
    /// </summary>
    private static Action<string>? log;
    private static BoneLib.BoneMenu.Page? menuRoot;
    private static BoneLib.BoneMenu.Page? page;
    private static BoneLib.BoneMenu.BoolElement? toggle;
    /// <summary>
    /// Last result of FindFusion, null included, so the same assembly is never bound twice.
    /// </summary>
    private static Assembly? attemptedAssembly;
    private static FusionApi? api;
    private static Connection? connection;
    /// <summary>
    /// Nonce this client published as host; CurrentNonce accepts the host's metadata only when it
    /// equals this value.
    /// </summary>
    private static string? hostNonce;
    /// <summary>
    /// Host nonce the local player consented with; non-null means the toggle shows on.
    /// </summary>
    private static string? optedNonce;
    private static float nextTick;
    /// <summary>
    /// Limits Report to one log line until Uninstall.
    /// </summary>
    private static bool warned;

    internal static void Install(Action<string> logger)
    {
        if (log is not null)
            return;
        log = logger;
        Tick();
    }

    /// <summary>
    /// ResetConnection must run while api is still set, because it needs api to publish Off before
    /// the event handlers are detached.
    /// </summary>
    internal static void Uninstall()
    {
        ResetConnection();
        api?.Detach();
        api = null;
        attemptedAssembly = null;
        if (page is not null)
            menuRoot?.RemovePage(page);
        menuRoot = null;
        page = null;
        toggle = null;
        log = null;
        nextTick = 0f;
        warned = false;
    }

    internal static void Tick()
    {
        // Throttles by real time: after working at 10.0 s, a call at 10.2 s returns, and the next
        // call at 10.5 s or later runs.
        if (log is null || Time.realtimeSinceStartup < nextTick)
            return;
        nextTick = Time.realtimeSinceStartup + 0.5f;
        try
        {
            EnsureMenu();
            var current = FindFusion();
            // A different, vanished or newly loaded Fusion assembly drops the old session and
            // handlers before any new binding is made.
            if (!ReferenceEquals(current, attemptedAssembly))
            {
                ResetConnection();
                api?.Detach();
                api = null;
                attemptedAssembly = current;
                if (current is not null)
                    api = new FusionApi(current);
            }
            RefreshConnection();
        }
        catch
        {
            Report();
        }
    }

    /// <summary>
    /// True only when api is bound to the caller's assembly, the live connection equals the cached
    /// one, the target is a live player other than the local one, and the target's consent value
    /// equals the current host nonce; any exception reads as false.
    /// </summary>
    internal static bool TargetHasOptedIn(Assembly assembly, object networkPlayer)
    {
        try
        {
            var api = KratosFusionPvpConsent.api;
            if (api?.Assembly != assembly ||
                api.ReadConnection() is not { } current ||
                !SameConnection(current, connection) ||
                api.GetCurrentTargetId(networkPlayer) is not { } target ||
                ReferenceEquals(target, current.Local) ||
                CurrentNonce(api, current) is not { } expected)
                return false;
            return string.Equals(
                api.ReadPlayerMetadata(target, ConsentKey),
                expected,
                StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    internal static bool LocalHasOptedIn(Assembly assembly)
    {
        try
        {
            var api = KratosFusionPvpConsent.api;
            // Requires Mortal health and an opted nonce that still equals the host's current
            // nonce.
            return HasMortalHealth() &&
                api?.Assembly == assembly &&
                api.ReadConnection() is { } current &&
                SameConnection(current, connection) &&
                optedNonce is { } stored &&
                CurrentNonce(api, current) == stored;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the page whenever BoneMenu's root object changes, removing it from the old root
    /// first; the toggle starts from optedNonce.
    /// </summary>
    private static void EnsureMenu()
    {
        var root = BoneLib.BoneMenu.Page.Root;
        if (root is null || ReferenceEquals(root, menuRoot))
            return;
        if (page is not null)
            menuRoot?.RemovePage(page);
        menuRoot = root;
        page = root.CreatePage("Kratos PvP Consent", Color.white, 0, true);
        toggle = page.CreateBool(
            "Receive boosted PvP hits",
            Color.white,
            optedNonce is not null,
            ToggleConsent);
        toggle.SetTooltip("Opt in for this private Fusion lobby. Leaving the lobby resets consent. The host needs this companion.");
    }

    private static void ToggleConsent(bool requested)
    {
        try
        {
            // Refreshes first, so the connection and nonce used below are current.
            RefreshConnection();
            if (!requested)
            {
                RevokeConsent();
            }
            else if (HasMortalHealth() &&
                     api is not null &&
                     connection is { } current &&
                     CurrentNonce(api, current) is { } nonce &&
                     api.WriteLocalMetadata(current, ConsentKey, nonce))
            {
                optedNonce = nonce;
            }
        }
        catch
        {
            Report();
        }
        finally
        {
            UpdateToggle();
        }
    }

    private static void RefreshConnection()
    {
        var current = api;
        if (current is null)
            return;
        var currentConnection = current.ReadConnection();
        // Any change of connection, including one to or from null, resets the previous session
        // before the new one is cached.
        if (!SameConnection(currentConnection, connection))
        {
            ResetConnection();
            connection = currentConnection;
        }
        if (currentConnection is null)
            return;
        // The host creates one nonce per connection: 16 random bytes become 32 uppercase hex
        // digits. If the write fails, hostNonce stays null and the next refresh tries again.
        if (currentConnection.IsHost && hostNonce is null)
        {
            var bytes = RandomNumberGenerator.GetBytes(16);
            var nonce = Convert.ToHexString(bytes);
            if (current.WriteLocalMetadata(currentConnection, SessionKey, nonce))
                hostNonce = nonce;
        }
        // Consent lapses as soon as health stops being Mortal or the host's nonce changes.
        if (optedNonce is not null &&
            (!HasMortalHealth() || optedNonce != CurrentNonce(current, currentConnection)))
            RevokeConsent();
    }

    private static string? CurrentNonce(FusionApi currentApi, Connection current)
    {
        var value = currentApi.ReadPlayerMetadata(current.Host, SessionKey);
        // Accepts exactly 32 uppercase hex digits, the form Convert.ToHexString produces, so Off
        // or lowercase text gives null. When this client is host, only its own hostNonce counts.
        return value?.Length == 32 &&
               value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F')
            ? current is { IsHost: true } && value != hostNonce ? null : value
            : null;
    }

    private static bool SameConnection(Connection? a, Connection? b)
    {
        // Null equals only null; otherwise the ID objects compare by reference and the lobby
        // fields by value.
        return a is null
            ? b is null
            : b is not null &&
              ReferenceEquals(a.Local, b.Local) &&
              ReferenceEquals(a.Host, b.Host) &&
              a.IsHost == b.IsHost &&
              a.LobbyId == b.LobbyId &&
              a.LobbyCode == b.LobbyCode;
    }

    private static bool HasMortalHealth()
    {
        var rigManager = BoneLib.Player.RigManager;
        var health = rigManager ? rigManager.health : null;
        // Checks both C# null and Unity's overloaded null, which is also true for destroyed
        // objects.
        return health is not null && health != null &&
               health.healthMode == Il2CppSLZ.Marrow.Health.HealthMode.Mortal;
    }

    private static void RevokeConsent()
    {
        var had = optedNonce is not null;
        // optedNonce is cleared before the write, so local consent is dropped even if publishing
        // Off throws; Off is published only if consent was set.
        optedNonce = null;
        try
        {
            if (had && api is { } current && connection is { } owner)
                current.WriteLocalMetadata(owner, ConsentKey, Off);
        }
        finally
        {
            UpdateToggle();
        }
    }

    /// <summary>
    /// Called by Fusion events, Tick and Uninstall; the finally block clears connection and
    /// hostNonce even when writing Off fails.
    /// </summary>
    private static void ResetConnection()
    {
        try
        {
            RevokeConsent();
            if (hostNonce is not null &&
                api is { } current &&
                connection is { } owner)
                current.WriteLocalMetadata(owner, SessionKey, Off);
        }
        catch
        {
            Report();
        }
        finally
        {
            connection = null;
            hostNonce = null;
        }
    }

    private static void LobbyChanged()
    {
        try
        {
            RefreshConnection();
        }
        catch
        {
            // When a refresh after a lobby change fails, the session is dropped instead of keeping
            // consent that may be stale.
            ResetConnection();
            Report();
        }
    }

    private static void UpdateToggle()
    {
        var current = toggle;
        // Assigns Value only when the displayed state differs from optedNonce.
        if (current is not null && current.Value != (optedNonce is not null))
            current.Value = optedNonce is not null;
    }

    private static void Report()
    {
        if (warned)
            return;
        warned = true;
        log?.Invoke("Kratos private-lobby PvP consent could not be verified.");
    }

    private static Assembly? FindFusion()
    {
        Assembly? result = null;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Matches the full-name prefix up to the comma, so another assembly whose name only
            // begins with LabFusion is skipped.
            if (assembly.FullName?.StartsWith("LabFusion,", StringComparison.Ordinal) != true)
                continue;
            // Any Fusion assembly with the wrong version, or a second one, makes the whole search
            // return null.
            if (result is not null || assembly.GetName().Version != KnownVersion)
                return null;
            result = assembly;
        }
        return result;
    }
}
