/*
 * Keeps one weather state shared across a networked lobby. The host reads its own weather scene
 * objects and publishes them as player metadata, and other peers read that metadata and drive
 * their local weather to match. Clients send their weather commands to the host as requests.
 * Update runs at most every 250 ms and owns the whole flow: it builds the reflection-bound
 * FusionApi and calls Reset whenever the connection identity changes. It also rebinds
 * NativeBindings when the pointer's binding version moves, and drains metadata events that the
 * event handlers queued under a lock. While installed, Submit takes over the weather pointer's
 * command path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class OlympusWeatherSync
{
    /// <summary>
    /// StateKey carries the host's encoded weather state and RequestKey a client's command request;
    /// OnMetadata drops every other key.
    /// </summary>
    private const string StateKey = "norletec.olympus.weather.state.v1";
    private const string RequestKey = "norletec.olympus.weather.request.v1";

    /// <summary>
    /// warned limits Warn to the first failure until Uninstall or Install clears it.
    /// </summary>
    private static bool installed, warned;
    private static Action<string> log;
    private static FusionApi api;
    /// <summary>
    /// Remembers which assembly FusionApi was last built for, even when construction threw, so a
    /// failing assembly is not retried every tick.
    /// </summary>
    private static System.Reflection.Assembly attempted;
    private static Connection connection;
    private static NativeBindings native;
    /// <summary>
    /// On the host this is the last state published; on a client it is the newest state accepted
    /// from the host.
    /// </summary>
    private static OlympusWeatherWire.State authoritative;
    /// <summary>
    /// Null forces the host to publish again on the next tick.
    /// </summary>
    private static OlympusWeatherState? published;
    private static readonly OlympusWeatherWire.Requests requests = new();
    /// <summary>
    /// Deadlines in Environment.TickCount64 milliseconds.
    /// </summary>
    private static long nextTick, nextSubmit;
    /// <summary>
    /// Set to 1 by OnDisconnect and consumed with Interlocked.Exchange in Update, so the reset
    /// itself runs inside Update.
    /// </summary>
    private static int sequence, revision, resetPending;
    /// <summary>
    /// Both get fresh GUIDs for each new connection: epoch stamps host states and nonce stamps
    /// client requests.
    /// </summary>
    private static string epoch = "", nonce = "", lastHostValue = "";
    /// <summary>
    /// -1 never equals a real binding version, so the first ready tick always binds.
    /// </summary>
    private static int bindingVersion = -1;
    private static readonly Queue<Inbound> incoming = new(32);
    private static readonly object inbox = new();

    internal static void Install(Action<string> logger)
    {
        // Installs once, and only on Android.
        if (installed || Application.platform != RuntimePlatform.Android) return;
        installed = true;
        log = logger;
        warned = false;
        nextTick = nextSubmit = 0;
        OlympusWeatherPointer.SubmitOverride = Submit;
        logger("Olympus Fusion weather ready; host-authoritative shared weather requires the companion on participating peers.");
    }

    internal static void Uninstall()
    {
        installed = false;
        // Clears the override only if it still points at Submit, so an override set by other code
        // survives.
        if (OlympusWeatherPointer.SubmitOverride == Submit) OlympusWeatherPointer.SubmitOverride = null;
        Reset();
        api?.Detach(); api = null; attempted = null; native = null; bindingVersion = -1;
        nextTick = nextSubmit = 0; resetPending = 0; warned = false; log = null;
    }

    internal static void Update()
    {
        var now = Environment.TickCount64;
        if (!installed || now < nextTick) return;
        nextTick = now + 250;
        try
        {
            // A disconnect reported since the last tick is applied before anything else reads
            // session state.
            if (Interlocked.Exchange(ref resetPending, 0) != 0) Reset();
            if (!KratosPunchMod.TryGetKnownFusion(out var assembly) || assembly is null)
            {
                if (connection is not null) Reset();
                return;
            }

            // A different assembly rebuilds the API; if the constructor throws, api stays null and
            // nothing else runs until the assembly changes.
            if (attempted != assembly)
            {
                Reset();
                api?.Detach(); api = null; attempted = assembly;
                try { api = new FusionApi(assembly); } catch (Exception e) { Warn(e); }
            }

            if (api is null) return;
            var current = api.ReadConnection();
            // A new connection identity discards all session state and starts a new epoch and
            // nonce, so earlier states and requests no longer match.
            if (!Same(connection, current))
            {
                Reset(); connection = current;
                epoch = Guid.NewGuid().ToString("N");
                nonce = Guid.NewGuid().ToString("N");
            }
            // Waits for a server, a networked level and no scene load in progress.
            if (connection is null || !api.Ready()) return;
            if (bindingVersion != OlympusWeatherPointer.BindingVersion)
            {
                bindingVersion = OlympusWeatherPointer.BindingVersion;
                native = NativeBindings.Bind(OlympusWeatherPointer.WeatherRoot);
                published = null; lastHostValue = "";
            }
            // The tick is skipped while the weather objects are missing or in an unrecognised
            // combination.
            if (native is null || !native.TryRead(out var actual)) return;
            // The host publishes, then runs queued requests, which may change the weather, then
            // reads and publishes again so a requested change goes out in the same tick.
            if (connection.IsHost)
            {
                Publish(actual);
                while (Take(out var message)) ProcessRequest(message, now);
                if (native.TryRead(out actual)) Publish(actual);
            }
            else
            {
                while (Take(out var message))
                    if (message.Key == StateKey) ReceiveState(message.Sender, message.Value);
                // Also polls the host's metadata directly, which covers values no event delivered;
                // lastHostValue stops an unchanged string from being decoded again.
                var encoded = api.Read(connection.Host, StateKey);
                if (encoded is not null && encoded != lastHostValue) ReceiveState(connection.Host, encoded);
                var target = authoritative;
                // The state is applied again every tick, so any difference left over after one
                // Apply call is retried.
                if (target is not null && target.BelongsTo(connection.Lobby, connection.HostTag, connection.HostTag))
                    native.Apply(target.Weather);
            }
        }
        catch (Exception e) { Reset(); Warn(e); }
    }

    private static bool Submit(int command)
    {
        // Accepts only commands 0 to 13, the range Apply produces.
        if (!installed || command < 0 || command >= 14) return false;
        try
        {
            // With no API, or with no session before and after the check, the command runs locally
            // as usual.
            if (api is null) return OlympusWeatherPointer.InvokeNative(command);
            if (connection is null)
                return api.ReadConnection() is null && OlympusWeatherPointer.InvokeNative(command);
            if (!Same(connection, api.ReadConnection()) || !api.Ready()) return false;
            var now = Environment.TickCount64;
            // At most one submission per 160 ms; a rejected call does not push the window back.
            if (now < nextSubmit) return false; nextSubmit = now + 160;
            // The host runs commands directly, and its next Update publishes the result.
            if (connection.IsHost) return OlympusWeatherPointer.InvokeNative(command);
            var target = authoritative;
            // A client needs an accepted host state first, because the request carries that
            // state's epoch.
            if (target is null || !target.BelongsTo(connection.Lobby, connection.HostTag, connection.HostTag)) return false;
            // When the sequence would overflow, a new nonce starts a fresh series at 1.
            if (sequence == int.MaxValue) { nonce = Guid.NewGuid().ToString("N"); sequence = 0; }
            var request = new OlympusWeatherWire.Request(connection.Lobby, connection.LocalTag, connection.HostTag,
                target.Epoch, nonce, ++sequence, command);
            return api.Write(connection, RequestKey, request.Encode());
        }
        catch (Exception e) { Warn(e); return false; }
    }

    private static void Publish(OlympusWeatherState actual)
    {
        // Publishes nothing when the weather is unchanged since the last write or invalid.
        if (api is null || connection is null || !connection.IsHost || published == actual || !actual.Valid) return;
        // Revision overflow starts a new epoch and forgets tracked requests, so clients order
        // states from 1 again.
        if (revision == int.MaxValue) { epoch = Guid.NewGuid().ToString("N"); revision = 0; requests.Clear(); }
        var state = new OlympusWeatherWire.State(connection.Lobby, connection.HostTag, epoch, revision + 1, actual);
        if (!api.Write(connection, StateKey, state.Encode())) return;
        // Revision and published advance only after a successful write, so a failed write is
        // retried next tick with the same revision.
        revision++; published = actual; authoritative = state;
    }

    private static void ProcessRequest(Inbound message, long now)
    {
        // Runs a request only when the sender is a live remote player and the sender's current
        // metadata still equals the queued value, which drops superseded events. The request must
        // also be accepted against this lobby, host tag, epoch, sender tag and time.
        if (api is null || connection is null || !connection.IsHost || message.Key != RequestKey ||
            !OlympusWeatherWire.Request.TryDecode(message.Value, out var request) || request is null ||
            !api.ValidRemote(message.Sender) || api.Read(message.Sender, RequestKey) != message.Value ||
            !requests.Accept(request, connection.Lobby, connection.HostTag, epoch, api.Tag(message.Sender), now))
            return;
        OlympusWeatherPointer.InvokeNative(request.Command);
    }

    private static void ReceiveState(object sender, string value)
    {
        // Accepts only decodable states that come from the current host and match this lobby and
        // host tag.
        if (api is null || connection is null || connection.IsHost || sender != connection.Host ||
            !OlympusWeatherWire.State.TryDecode(value, out var state) || state is null ||
            !state.BelongsTo(connection.Lobby, connection.HostTag, api.Tag(sender))) return;
        var current = authoritative;
        // Within one epoch a state that is not newer is ignored. Recording an identical copy still
        // stops the poll in Update from decoding it again. A new epoch replaces the state whatever
        // its revision.
        if (current is not null && current.Epoch == state.Epoch && state.Revision <= current.Revision)
        {
            if (state == current) lastHostValue = value;
            return;
        }
        authoritative = state; lastHostValue = value;
    }

    /// <summary>
    /// Generic so Attach can close it over the player ID type to match the event's delegate. Values
    /// longer than 192 characters are dropped.
    /// </summary>
    private static void OnMetadata<T>(T sender, string key, string value)
    {
        if (!installed || sender is null || (key != StateKey && key != RequestKey) || value is null ||
            value.Length > 192) return;
        lock (inbox)
        {
            // The queue holds at most 32 messages; when full, the oldest is discarded.
            if (incoming.Count >= 32) incoming.Dequeue();
            incoming.Enqueue(new Inbound(sender, key, value));
        }
    }

    private static bool Take(out Inbound message)
    {
        lock (inbox)
        {
            if (incoming.Count == 0) { message = null; return false; }
            message = incoming.Dequeue(); return true;
        }
    }

    private static void OnDisconnect() => Interlocked.Exchange(ref resetPending, 1);

    private static void Reset()
    {
        // Errors are swallowed because Reset also runs after the API has failed.
        try { api?.ClearLocal(StateKey); api?.ClearLocal(RequestKey); }
        catch { }
        connection = null; authoritative = null; published = null; lastHostValue = nonce = epoch = "";
        sequence = revision = 0; nextSubmit = 0; requests.Clear();
        lock (inbox) incoming.Clear();
    }

    /// <summary>
    /// Local and Host are compared as object references and tags are not compared, so the same
    /// players in the same lobby count as one connection.
    /// </summary>
    private static bool Same(Connection a, Connection b) =>
        a is null ? b is null : b is not null && a.Local == b.Local && a.Host == b.Host &&
            a.Lobby == b.Lobby && a.IsHost == b.IsHost;

    /// <summary>
    /// SHA-256 of the UTF-8 text, keeping the first 8 bytes as 16 hex characters.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)), 0, 8);

    private sealed record Inbound(object Sender, string Key, string Value);
    private sealed record Connection(object Local, object Host, string Lobby, string LocalTag, string HostTag, bool IsHost);

    private static void Warn(Exception error)
    {
        if (warned) return; warned = true;
        log?.Invoke("Olympus shared weather unavailable: " + error.GetBaseException().Message);
    }

    /// <summary>
    /// Holds the scene objects whose active flags and names encode the weather, resolved once per
    /// binding version.
    /// </summary>
    private sealed class NativeBindings
    {
        private readonly GameObject[] presets, quality, rainLight, rainBalanced;
        private readonly GameObject rain, lightning;
        private readonly Transform haze;

        private NativeBindings(GameObject[] presets, GameObject rain, GameObject lightning, GameObject[] quality,
            GameObject[] rainLight, GameObject[] rainBalanced, Transform haze)
        {
            this.presets = presets; this.rain = rain; this.lightning = lightning;
            this.quality = quality; this.rainLight = rainLight; this.rainBalanced = rainBalanced; this.haze = haze;
        }

        internal static NativeBindings Bind(Transform root)
        {
            // Bind throws if any expected child is missing. HazeState must have exactly one child,
            // whose name is later parsed as the haze density.
            if (!root) return null;
            GameObject State(string path)
            {
                var game = root.Find(path)?.gameObject;
                if (game is null) throw new InvalidOperationException("Missing native weather state " + path);
                return game;
            }
            GameObject[] Children(string parent, string[] names) =>
                names.Select(name => State(parent + "/" + name)).ToArray();
            var hazeSelection = root.Find("HazeState");
            if (!hazeSelection || hazeSelection.childCount != 1) throw new InvalidOperationException("Missing single native haze selection.");
            // Preset order Clear, Overcast, Storm, Mist gives indices 0 to 3; quality uses
            // Lightweight and Balanced as 0 and 1; each rain tier uses Low, Medium, High as 0 to
            // 2.
            return new NativeBindings(Children("PresetStates",
                    ["Clear", "Overcast", "Storm", "Mist"]),
                State("LocalRain"), State("PresetStates/Storm/LocalLightning"),
                Children("LocalRain", ["Lightweight", "Balanced"]),
                Children("LocalRain/Lightweight", ["Low", "Medium", "High"]),
                Children("LocalRain/Balanced", ["Low", "Medium", "High"]), hazeSelection.GetChild(0));
        }

        internal bool TryRead(out OlympusWeatherState state)
        {
            state = default;
            // The haze child's name is parsed with the invariant culture so a decimal point works
            // under any locale.
            if (!rain || !lightning || !haze || !float.TryParse(haze.name,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var density))
                return false;
            int preset = Selected(presets), qualityLevel = Selected(quality), lightweightRain = Selected(rainLight), balancedRain = Selected(rainBalanced);
            // Maps density to a level within 0.0001; for example, a child named "0.9625" gives 1,
            // and an unlisted value gives -1.
            int amount = Mathf.Abs(density - .22f) < .0001f ? 0 : Mathf.Abs(density - .9625f) < .0001f ? 1 :
                Mathf.Abs(density - 1.87f) < .0001f ? 2 : -1;
            state = new OlympusWeatherState(preset, rain.activeSelf, lightning.activeSelf, qualityLevel, lightweightRain, amount);
            // Reading fails unless the Lightweight and Balanced rain tiers have the same
            // selection.
            return state.Valid && lightweightRain == balancedRain;
        }

        internal void Apply(OlympusWeatherState target)
        {
            // Command numbering is: 0 to 3 select a preset, 6 to 7 quality, 8 to 10 rainfall, 11
            // to 13 haze. For example, quality 1 sends 7.
            if (!target.Valid || !TryRead(out var actual) || actual == target) return;
            if (actual.Preset != target.Preset) OlympusWeatherPointer.InvokeNative(target.Preset);
            if (actual.Quality != target.Quality) OlympusWeatherPointer.InvokeNative(6 + target.Quality);
            if (actual.Rainfall != target.Rainfall) OlympusWeatherPointer.InvokeNative(8 + target.Rainfall);
            if (actual.Haze != target.Haze) OlympusWeatherPointer.InvokeNative(11 + target.Haze);
            // Commands 4 and 5 flip rain and lightning, so they are sent only when the flags
            // differ.
            if (actual.Rain != target.Rain) OlympusWeatherPointer.InvokeNative(4);
            if (actual.Lightning != target.Lightning) OlympusWeatherPointer.InvokeNative(5);
        }

        /// <summary>
        /// Returns the index of the single active child, or -1 when any child is destroyed, none is
        /// active, or more than one is.
        /// </summary>
        private static int Selected(GameObject[] choices)
        {
            int selected = -1;
            for (var i = 0; i < choices.Length; i++)
            {
                if (!choices[i]) return -1;
                if (!choices[i].activeSelf) continue;
                if (selected >= 0) return -1;
                selected = i;
            }
            return selected;
        }
    }

    /// <summary>
    /// Reaches the networking library only through reflection. The constructor throws on any other
    /// assembly name or version, or on any missing member, which leaves Update without an API.
    /// </summary>
    private sealed class FusionApi
    {
        private readonly Func<bool> hasServer, isHost, networked, loading;
        private readonly System.Reflection.PropertyInfo lobby, lobbyId, lobbyCode, local, valid, platform, small;
        private readonly System.Reflection.PropertyInfo playerId, hasRig, entity, registered, queued, destroyed;
        private readonly System.Reflection.PropertyInfo playerMetadata, metadata, localMetadata;
        private readonly System.Reflection.MethodInfo hostId, byId, getMetadata, setMetadata, removeLocalMetadata;
        private readonly List<(System.Reflection.EventInfo Event, Delegate Handler)> events = [];
        private Connection cached;
        private string cachedLobbyId = "", cachedLobbyCode = "";

        internal FusionApi(System.Reflection.Assembly assembly)
        {
            if (assembly.GetName().Name != "LabFusion" || assembly.GetName().Version != new Version(1, 14, 2, 0))
                throw new NotSupportedException("Expected Fusion 1.14.2.");
            Type FusionType(string name) => assembly.GetType("LabFusion." + name, true);
            System.Reflection.PropertyInfo P(Type type, string name) =>
                type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
            System.Reflection.MethodInfo M(Type type, string name, Type[] signature) =>
                type.GetMethod(name, signature) ?? throw new MissingMethodException(type.FullName, name);
            Func<bool> Bool(Type type, string name) => P(type, name).GetMethod.CreateDelegate<Func<bool>>();
            var playerType = FusionType("Player.PlayerID");
            var idManager = FusionType("Player.PlayerIDManager");
            var networkPlayer = FusionType("Entities.NetworkPlayer");
            hasServer = Bool(FusionType("Network.NetworkInfo"), "HasServer");
            isHost = Bool(FusionType("Network.NetworkInfo"), "IsHost");
            networked = Bool(FusionType("Scene.NetworkSceneManager"), "IsLevelNetworked");
            loading = M(FusionType("Scene.FusionSceneManager"), "IsLoading", Type.EmptyTypes).CreateDelegate<Func<bool>>();
            lobby = P(FusionType("Network.LobbyInfoManager"), "LobbyInfo");
            lobbyId = P(lobby.PropertyType, "LobbyID");
            lobbyCode = P(lobby.PropertyType, "LobbyCode");
            local = P(idManager, "LocalID");
            hostId = M(idManager, "GetHostID", Type.EmptyTypes);
            valid = P(playerType, "IsValid");
            platform = P(playerType, "PlatformID");
            small = P(playerType, "SmallID");
            // Binds TryGetPlayer(byte, out NetworkPlayer), whose out value ValidRemote reads back
            // from its argument array.
            byId = M(FusionType("Entities.NetworkPlayerManager"), "TryGetPlayer", [typeof(byte), networkPlayer.MakeByRefType()]);
            playerId = P(networkPlayer, "PlayerID");
            hasRig = P(networkPlayer, "HasRig");
            entity = P(networkPlayer, "NetworkEntity");
            registered = P(entity.PropertyType, "IsRegistered");
            queued = P(entity.PropertyType, "IsQueued");
            destroyed = P(entity.PropertyType, "IsDestroyed");
            playerMetadata = P(playerType, "Metadata");
            metadata = P(playerMetadata.PropertyType, "Metadata");
            localMetadata = P(FusionType("Player.LocalPlayer"), "Metadata");
            getMetadata = M(metadata.PropertyType, "GetMetadata", [typeof(string)]);
            setMetadata = M(metadata.PropertyType, "TrySetMetadata", [typeof(string), typeof(string)]);
            removeLocalMetadata = M(metadata.PropertyType, "ForceRemoveLocalMetadata", [typeof(string)]);
            // If one event cannot be attached, the handlers already added are removed before the
            // exception propagates.
            try
            {
                Attach(playerType, "OnMetadataChangedEvent", nameof(OnMetadata), playerType);
                Attach(FusionType("Utilities.MultiplayerHooking"), "OnDisconnected", nameof(OnDisconnect));
                // Applying initial metadata also schedules a reset, the same as a disconnect.
                Attach(FusionType("Player.LocalPlayer"), "OnApplyInitialMetadata", nameof(OnDisconnect));
            }
            catch { Detach(); throw; }
        }

        internal bool Ready() => hasServer() && networked() && !loading();

        internal Connection ReadConnection()
        {
            // Returns null when there is no server, lobby info or valid local or host ID, or when
            // lobby ID or code is blank. It also returns null when the library's host flag
            // disagrees with comparing the local and host IDs.
            if (!hasServer() || lobby.GetValue(null) is not { } info || local.GetValue(null) is not { } self ||
                hostId.Invoke(null, null) is not { } host || valid.GetValue(self) is not true || valid.GetValue(host) is not true ||
                lobbyId.GetValue(info) is not string id || string.IsNullOrWhiteSpace(id) ||
                lobbyCode.GetValue(info) is not string code || string.IsNullOrWhiteSpace(code) ||
                isHost() != (self == host)) return cached = null;
            // Returns the cached object when nothing changed, so Same and the Connection reference
            // stay stable between ticks.
            if (cached is not null && cached.Local == self && cached.Host == host && cached.IsHost == (self == host) &&
                cachedLobbyId == id && cachedLobbyCode == code) return cached;
            var localTag = Tag(self); var hostTag = Tag(host);
            // A blank platform ID on either side yields no connection.
            if (localTag.Length == 0 || hostTag.Length == 0) return cached = null;
            cachedLobbyId = id; cachedLobbyCode = code;
            // The lobby is identified by a hash of ID and code joined with a newline rather than
            // by the raw values.
            return cached = new Connection(self, host, OlympusWeatherSync.Hash(id + "\n" + code), localTag, hostTag, self == host);
        }

        internal string Tag(object id) =>
            platform.GetValue(id) is string text && !string.IsNullOrWhiteSpace(text) ? OlympusWeatherSync.Hash(text) : "";

        internal bool ValidRemote(object id)
        {
            // The ID must be valid, not the local player, and have a byte small ID.
            if (valid.GetValue(id) is not true || local.GetValue(null) == id || small.GetValue(id) is not byte smallId)
                return false;
            var args = new object[] { smallId, null };
            // The player found by small ID must map back to the same ID and have a rig and a
            // network entity that is registered, not queued and not destroyed.
            return byId.Invoke(null, args) is true && args[1] is { } found &&
                playerId.GetValue(found) == id && hasRig.GetValue(found) is true &&
                entity.GetValue(found) is { } network &&
                registered.GetValue(network) is true && queued.GetValue(network) is false &&
                destroyed.GetValue(network) is false;
        }

        internal string Read(object id, string key)
        {
            var source = playerMetadata.GetValue(id);
            var holder = source is null ? null : metadata.GetValue(source);
            // Null when the player has no metadata holder or the value is not a string.
            return holder is null ? null : getMetadata.Invoke(holder, [key]) as string;
        }

        internal bool Write(Connection expected, string key, string value)
        {
            // Rechecks the connection immediately before writing, so a value meant for one session
            // is never written into another.
            if (!OlympusWeatherSync.Same(expected, ReadConnection()) || localMetadata.GetValue(null) is not { } source ||
                metadata.GetValue(source) is not { } holder) return false;
            return setMetadata.Invoke(holder, [key, value]) is true;
        }

        internal void ClearLocal(string key)
        {
            if (localMetadata.GetValue(null) is { } source && metadata.GetValue(source) is { } holder)
                removeLocalMetadata.Invoke(holder, [key]);
        }

        private void Attach(Type type, string name, string methodName, Type generic = null)
        {
            // Only public static events are bound, and the handler is a private static method of
            // OlympusWeatherSync.
            var found = type.GetEvent(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?? throw new MissingMemberException(type.FullName, name);
            var method = typeof(OlympusWeatherSync).GetMethod(methodName,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (generic is not null) method = method.MakeGenericMethod(generic);
            var handler = method.CreateDelegate(found.EventHandlerType);
            found.AddEventHandler(null, handler);
            // Each registration is recorded so Detach can remove exactly these handlers.
            events.Add((found, handler));
        }

        internal void Detach()
        {
            foreach (var registration in events) registration.Event.RemoveEventHandler(null, registration.Handler);
            events.Clear();
        }
    }
}
