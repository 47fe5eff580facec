/*
 * Keeps one weather state shared across a multiplayer lobby by reading and driving a scene's
 * weather objects and exchanging encoded strings through per-player metadata. Update runs every
 * 250 ms. It tracks the current connection and, on a change, resets and creates a fresh epoch and
 * nonce. The host publishes its local weather under StateKey and executes accepted requests.
 * Clients turn local weather commands from Submit into RequestKey writes, then apply the newest
 * host state they accept. Metadata events are queued under a lock and drained by Update.
 * Disconnects only set a flag that the next Update consumes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class OlympusWeatherSync
{
    /// <summary>
    /// Only these two metadata keys are queued by OnMetadata, read from peers and cleared on Reset.
    /// </summary>
    private const string StateKey = "norletec.olympus.weather.state.v1";
    private const string RequestKey = "norletec.olympus.weather.request.v1";
    /// <summary>
    /// Set once the first failure has been logged, so Warn reports only one error until Uninstall.
    /// </summary>
    private static bool installed, warned;
    private static Action<string>? log;
    private static FusionApi? api;
    private static Assembly? attempted;
    private static Connection? connection;
    /// <summary>
    /// Tick-count deadlines in milliseconds that throttle Update and Submit.
    /// </summary>
    private static long nextTick, nextSubmit;
    /// <summary>
    /// sequence numbers this client's requests, revision numbers the host's published states, and
    /// resetPending is a 0/1 flag set from the disconnect handler.
    /// </summary>
    private static int sequence, revision, resetPending;
    private static string epoch = "", nonce = "", lastHostValue = "";
    /// <summary>
    /// Compared with OlympusWeatherPointer.BindingVersion so that the weather objects are bound
    /// again whenever the pointer's root changes. It starts at -1 so the first Update always binds.
    /// </summary>
    private static int bindingVersion = -1;
    private static NativeBindings? native;
    private static readonly OlympusWeatherWire.Requests requests = new();
    private static OlympusWeatherWire.State? authoritative;
    private static OlympusWeatherState? published;
    private static readonly Queue<Inbound> incoming = new(32);
    private static readonly object inbox = new();
    private sealed record Inbound(object Sender, string Key, string Value);
    private sealed record Connection(object Local, object Host, string Lobby, string LocalTag, string HostTag, bool IsHost);

    /// <summary>
    /// Does nothing off Android or when already installed. Routing pointer commands through Submit
    /// is what lets client commands become host requests.
    /// </summary>
    internal static void Install(Action<string> logger)
    {
        if (installed || Application.platform != RuntimePlatform.Android) return;
        installed = true; log = logger; warned = false; nextTick = nextSubmit = 0;
        OlympusWeatherPointer.SubmitOverride = Submit;
        logger("Olympus Fusion weather ready; host-authoritative shared weather requires the companion on participating peers.");
    }

    internal static void Uninstall()
    {
        installed = false;
        // The override is cleared only while it still points here, so a handler set by other code
        // is kept.
        if (OlympusWeatherPointer.SubmitOverride == Submit) OlympusWeatherPointer.SubmitOverride = null;
        Reset(); api?.Detach(); api = null; attempted = null; native = null; bindingVersion = -1;
        nextTick = nextSubmit = 0; resetPending = 0; warned = false; log = null;
    }

    internal static void Update()
    {
        // Throttles the work to at most once per 250 ms; every other frame returns before any
        // reflection runs.
        long now = Environment.TickCount64; if (!installed || now < nextTick) return; nextTick = now + 250;
        try
        {
            // Consumes the flag set by OnDisconnect, so a reset requested from an event handler
            // happens here on the Update path.
            if (Interlocked.Exchange(ref resetPending, 0) != 0) Reset();
            if (!KratosPunchMod.TryGetKnownFusion(out Assembly? assembly) || assembly is null)
            { if (connection is not null) Reset(); return; }
            // A different assembly builds a new FusionApi. A constructor failure leaves api null
            // and logs once, and nothing further runs until the assembly changes.
            if (attempted != assembly) { Reset(); api?.Detach(); api = null; attempted = assembly; try { api = new(assembly); } catch (Exception error) { Warn(error); } }
            if (api is null) return;
            Connection? current = api.ReadConnection();
            // Same compares object references, so a new host, local id, lobby or role counts as a
            // new session and gets new 32-hex-digit GUID epoch and nonce strings.
            if (!Same(connection, current)) { Reset(); connection = current; epoch = Guid.NewGuid().ToString("N"); nonce = Guid.NewGuid().ToString("N"); }
            if (connection is null || !api.Ready()) return;
            if (bindingVersion != OlympusWeatherPointer.BindingVersion)
            { bindingVersion = OlympusWeatherPointer.BindingVersion; native = NativeBindings.Bind(OlympusWeatherPointer.WeatherRoot); published = null; lastHostValue = ""; }
            if (native is null || !native.TryRead(out OlympusWeatherState local)) return;
            if (connection.IsHost)
            {
                // The host publishes before and after handling requests, so weather changed by a
                // request is published in the same tick and not one tick later.
                Publish(local);
                while (Take(out Inbound? message)) ProcessRequest(message!, now);
                if (native.TryRead(out local)) Publish(local);
                return;
            }
            while (Take(out Inbound? message)) if (message!.Key == StateKey) ReceiveState(message.Sender, message.Value);
            // Polling the host's metadata directly covers changes whose event was dropped from the
            // full queue. lastHostValue stops the same string being decoded again.
            string? hostValue = api.Read(connection.Host, StateKey);
            if (hostValue is not null && hostValue != lastHostValue) ReceiveState(connection.Host, hostValue);
            OlympusWeatherWire.State? state = authoritative;
            if (state is not null && state.BelongsTo(connection.Lobby, connection.HostTag, connection.HostTag))
                native.Apply(state.Weather);
        }
        catch (Exception error) { Reset(); Warn(error); }
    }

    /// <summary>
    /// Valid commands are 0–13, matching the ranges NativeBindings.Apply uses: 0–3 preset, 4 rain
    /// toggle, 5 lightning toggle, 6–7 quality, 8–10 rainfall, 11–13 haze.
    /// </summary>
    private static bool Submit(int command)
    {
        if (!installed || command is < 0 or >= 14) return false;
        try
        {
            // Without a usable api, or with no server at all, the command runs locally. With a
            // server but no tracked connection yet, it is refused until Update has caught up.
            if (api is null) return OlympusWeatherPointer.InvokeNative(command);
            if (connection is null) return api.ReadConnection() is null ? OlympusWeatherPointer.InvokeNative(command) : false;
            if (!Same(connection, api.ReadConnection()) || !api.Ready()) return false;
            // At most one submission per 160 ms. A refused call does not move the deadline.
            long now = Environment.TickCount64; if (now < nextSubmit) return false; nextSubmit = now + 160;
            if (connection.IsHost) return OlympusWeatherPointer.InvokeNative(command);
            OlympusWeatherWire.State? state = authoritative;
            if (state is null || !state.BelongsTo(connection.Lobby, connection.HostTag, connection.HostTag)) return false;
            // When the sequence overflows, a new nonce starts a fresh series, so the next request
            // carries sequence 1 under the new nonce.
            if (sequence == int.MaxValue) { nonce = Guid.NewGuid().ToString("N"); sequence = 0; }
            // The request is tied to the epoch of the accepted host state, so it needs a received
            // state before anything can be sent.
            OlympusWeatherWire.Request request = new(connection.Lobby, connection.LocalTag, connection.HostTag, state.Epoch, nonce, ++sequence, command);
            return api.Write(connection, RequestKey, request.Encode());
        }
        catch (Exception error) { Warn(error); return false; }
    }

    private static void Publish(OlympusWeatherState actual)
    {
        // Skips invalid reads and states equal to the last one published, so an unchanged scene
        // does not rewrite metadata every tick.
        if (api is null || connection is null || !connection.IsHost || published == actual || !actual.Valid) return;
        // When the revision overflows, a new epoch lets revisions restart at 1, and requests
        // recorded under the old epoch are cleared.
        if (revision == int.MaxValue) { epoch = Guid.NewGuid().ToString("N"); revision = 0; requests.Clear(); }
        OlympusWeatherWire.State state = new(connection.Lobby, connection.HostTag, epoch, revision + 1, actual);
        // revision, published and authoritative advance only after a successful write, so a failed
        // write is retried on the next tick.
        if (!api.Write(connection, StateKey, state.Encode())) return;
        revision++; published = actual; authoritative = state;
    }

    private static void ProcessRequest(Inbound message, long now)
    {
        // Drops a request unless it still matches the sender's current metadata value and the
        // sender is a live remote player. requests.Accept must also accept it for this lobby, host
        // tag, current epoch and sender tag.
        if (api is null || connection is null || !connection.IsHost || message.Key != RequestKey
            || !OlympusWeatherWire.Request.TryDecode(message.Value, out OlympusWeatherWire.Request? request) || request is null
            || !api.ValidRemote(message.Sender) || api.Read(message.Sender, RequestKey) != message.Value
            || !requests.Accept(request, connection.Lobby, connection.HostTag, epoch, api.Tag(message.Sender), now)) return;
        OlympusWeatherPointer.InvokeNative(request.Command);
    }

    private static void ReceiveState(object sender, string value)
    {
        // Only states sent by the current host object, decoded successfully and matching this
        // lobby and host tag, are considered.
        if (api is null || connection is null || connection.IsHost || sender != connection.Host
            || !OlympusWeatherWire.State.TryDecode(value, out OlympusWeatherWire.State? received) || received is null
            || !received.BelongsTo(connection.Lobby, connection.HostTag, api.Tag(sender))) return;
        OlympusWeatherWire.State? current = authoritative;
        // Within one epoch a state is taken only when its revision is higher. A state with a new
        // epoch replaces the current one whatever its revision.
        if (current is not null && current.Epoch == received.Epoch && received.Revision <= current.Revision)
        { if (received == current) lastHostValue = value; return; }
        authoritative = received; lastHostValue = value;
    }

    private static void OnMetadata<T>(T? sender, string key, string? value)
    {
        // Values longer than 192 characters, null values and other keys are dropped before they
        // take queue space.
        if (!installed || sender is null || key is not (StateKey or RequestKey) || value is null || value.Length > 192) return;
        // The queue holds at most 32 entries. When it is full the oldest entry is discarded, and
        // the host poll recovers lost state updates.
        lock (inbox) { if (incoming.Count >= 32) incoming.Dequeue(); incoming.Enqueue(new(sender, key, value)); }
    }
    private static bool Take(out Inbound? message) { lock (inbox) { if (incoming.Count == 0) { message = null; return false; } message = incoming.Dequeue(); return true; } }
    private static void OnDisconnect() { Interlocked.Exchange(ref resetPending, 1); }
    private static void Reset()
    {
        // Clearing the local keys stops stale state or requests from being read by peers. Errors
        // are ignored because Reset also runs after failures.
        try { api?.ClearLocal(StateKey); api?.ClearLocal(RequestKey); } catch { }
        connection = null; authoritative = null; published = null; lastHostValue = nonce = epoch = ""; sequence = revision = 0; nextSubmit = 0; requests.Clear();
        lock (inbox) incoming.Clear();
    }
    /// <summary>
    /// Player and host ids are compared by reference, so a new id object for the same player still
    /// counts as a changed connection.
    /// </summary>
    private static bool Same(Connection? a, Connection? b) => a is null ? b is null : b is not null && a.Local == b.Local && a.Host == b.Host && a.Lobby == b.Lobby && a.IsHost == b.IsHost;
    /// <summary>
    /// Returns the first 8 bytes of the UTF-8 SHA-256 digest as 16 uppercase hex digits.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);
    private static void Warn(Exception error) { if (!warned) { warned = true; log?.Invoke("Olympus shared weather unavailable: " + error.GetBaseException().Message); } }

    private sealed class NativeBindings
    {
        private readonly GameObject[] presets, quality, rainLight, rainBalanced;
        private readonly GameObject rain, lightning;
        private readonly Transform haze;
        private NativeBindings(GameObject[] presets, GameObject rain, GameObject lightning,
            GameObject[] quality, GameObject[] rainLight, GameObject[] rainBalanced, Transform haze)
        { this.presets = presets; this.rain = rain; this.lightning = lightning; this.quality = quality; this.rainLight = rainLight; this.rainBalanced = rainBalanced; this.haze = haze; }
        internal static NativeBindings? Bind(Transform? root)
        {
            if (!root) return null;
            // The haze value is read from the name of HazeState's only child, so any other child
            // count cannot be bound.
            Transform? hazeSelection = root.Find("HazeState"); if (!hazeSelection || hazeSelection.childCount != 1) throw new InvalidOperationException("Missing single native haze selection.");
            // Missing paths throw, which makes Update reset and log once instead of binding only
            // part of the objects.
            GameObject Object(string path) => root.Find(path)?.gameObject ?? throw new InvalidOperationException("Missing native weather state " + path);
            GameObject[] Group(string parent, string[] names) => names.Select(name => Object(parent + "/" + name)).ToArray();
            return new NativeBindings(Group("PresetStates", ["Clear", "Overcast", "Storm", "Mist"]),
                Object("LocalRain"), Object("PresetStates/Storm/LocalLightning"),
                Group("LocalRain", ["Lightweight", "Balanced"]), Group("LocalRain/Lightweight", ["Low", "Medium", "High"]),
                Group("LocalRain/Balanced", ["Low", "Medium", "High"]), hazeSelection.GetChild(0));
        }
        /// <summary>
        /// Fails when objects are destroyed or the haze name is not a float. The haze value maps to
        /// 0, 1 or 2 within 0.0001 of .22, .9625 or 1.87, otherwise -1. The read also fails when
        /// the Lightweight and Balanced rainfall selections differ.
        /// </summary>
        internal bool TryRead(out OlympusWeatherState state)
        {
            state = default;
            if (!rain || !lightning || !haze || !float.TryParse(haze.name, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return false;
            int preset = Selected(presets), detail = Selected(quality), rainFall = Selected(rainLight), balancedRainfall = Selected(rainBalanced);
            int hazeState = Math.Abs(value - .22f) < .0001f ? 0 : Math.Abs(value - .9625f) < .0001f ? 1 : Math.Abs(value - 1.87f) < .0001f ? 2 : -1;
            state = new(preset, rain.activeSelf, lightning.activeSelf, detail, rainFall, hazeState);
            return state.Valid && rainFall == balancedRainfall;
        }
        internal void Apply(OlympusWeatherState target)
        {
            // Only fields that differ produce commands, so applying a state that already matches
            // costs one read. Rain and lightning use toggle commands, so they are sent only when
            // the current flag differs.
            if (!target.Valid || !TryRead(out OlympusWeatherState current) || current == target) return;
            if (current.Preset != target.Preset) OlympusWeatherPointer.InvokeNative(target.Preset);
            // Command numbers are offsets. For example, quality 1 gives command 7, rainfall 2
            // gives 10 and haze 0 gives 11.
            if (current.Quality != target.Quality) OlympusWeatherPointer.InvokeNative(6 + target.Quality);
            if (current.Rainfall != target.Rainfall) OlympusWeatherPointer.InvokeNative(8 + target.Rainfall);
            if (current.Haze != target.Haze) OlympusWeatherPointer.InvokeNative(11 + target.Haze);
            if (current.Rain != target.Rain) OlympusWeatherPointer.InvokeNative(4);
            if (current.Lightning != target.Lightning) OlympusWeatherPointer.InvokeNative(5);
        }
        /// <summary>
        /// Returns the index of the single active choice. For example, inactive, active, inactive
        /// gives 1. No active choice, two active choices or a destroyed choice gives -1.
        /// </summary>
        private static int Selected(GameObject[] choices)
        {
            int result = -1;
            for (int i = 0; i < choices.Length; i++)
            {
                if (!choices[i]) return -1;
                if (!choices[i].activeSelf) continue;
                if (result >= 0) return -1;
                result = i;
            }
            return result;
        }
    }

    private sealed class FusionApi
    {
        private readonly Func<bool> hasServer, isHost, networked, loading;
        private readonly PropertyInfo lobby, lobbyId, lobbyCode, local, valid, platform, small, playerId, hasRig, entity, registered, queued, destroyed, playerMetadata, metadata, localMetadata;
        private readonly MethodInfo hostId, byId, getMetadata, setMetadata, removeLocalMetadata;
        private readonly List<(EventInfo Event, Delegate Handler)> events = [];
        private Connection? cached;
        private string cachedLobbyId = "", cachedLobbyCode = "";

        /// <summary>
        /// Every type and member is looked up once here. Any missing one throws, which leaves api
        /// null through Update's catch.
        /// </summary>
        internal FusionApi(Assembly assembly)
        {
            // The exact assembly name and version are required because all member names below are
            // looked up by string.
            if (assembly.GetName().Name != "LabFusion" || assembly.GetName().Version != new Version(1, 14, 2, 0)) throw new NotSupportedException("Expected Fusion 1.14.2.");
            Type Type(string name) => assembly.GetType("LabFusion." + name, true)!;
            Type playerIdType = Type("Player.PlayerID"), idManager = Type("Player.PlayerIDManager"), netPlayer = Type("Entities.NetworkPlayer");
            hasServer = Bool(Type("Network.NetworkInfo"), "HasServer");
            isHost = Bool(Type("Network.NetworkInfo"), "IsHost");
            networked = Bool(Type("Scene.NetworkSceneManager"), "IsLevelNetworked");
            loading = M(Type("Scene.FusionSceneManager"), "IsLoading", []).CreateDelegate<Func<bool>>();
            lobby = P(Type("Network.LobbyInfoManager"), "LobbyInfo"); lobbyId = P(lobby.PropertyType, "LobbyID"); lobbyCode = P(lobby.PropertyType, "LobbyCode");
            local = P(idManager, "LocalID"); hostId = M(idManager, "GetHostID", []);
            valid = P(playerIdType, "IsValid"); platform = P(playerIdType, "PlatformID"); small = P(playerIdType, "SmallID");
            byId = M(Type("Entities.NetworkPlayerManager"), "TryGetPlayer", [typeof(byte), netPlayer.MakeByRefType()]);
            playerId = P(netPlayer, "PlayerID"); hasRig = P(netPlayer, "HasRig"); entity = P(netPlayer, "NetworkEntity");
            registered = P(entity.PropertyType, "IsRegistered"); queued = P(entity.PropertyType, "IsQueued"); destroyed = P(entity.PropertyType, "IsDestroyed");
            playerMetadata = P(playerIdType, "Metadata"); metadata = P(playerMetadata.PropertyType, "Metadata"); localMetadata = P(Type("Player.LocalPlayer"), "Metadata");
            getMetadata = M(metadata.PropertyType, "GetMetadata", [typeof(string)]);
            setMetadata = M(metadata.PropertyType, "TrySetMetadata", [typeof(string), typeof(string)]);
            removeLocalMetadata = M(metadata.PropertyType, "ForceRemoveLocalMetadata", [typeof(string)]);
            try
            {
                Attach(playerIdType, "OnMetadataChangedEvent", "OnMetadata", playerIdType);
                Attach(Type("Utilities.MultiplayerHooking"), "OnDisconnected", "OnDisconnect");
                Attach(Type("Player.LocalPlayer"), "OnApplyInitialMetadata", "OnDisconnect");
            }
            catch { Detach(); throw; }
        }

        internal bool Ready() => hasServer() && networked() && !loading();
        internal Connection? ReadConnection()
        {
            // Each failed check clears the cache, so the next successful read builds a new
            // Connection object.
            if (!hasServer()) { cached = null; return null; }
            object? lobbyInfo = lobby.GetValue(null);
            object? me = local.GetValue(null), host = hostId.Invoke(null, []);
            if (lobbyInfo is null || me is null || host is null || valid.GetValue(me) is not true || valid.GetValue(host) is not true
                || lobbyId.GetValue(lobbyInfo) is not string id || string.IsNullOrWhiteSpace(id)
                || lobbyCode.GetValue(lobbyInfo) is not string code || string.IsNullOrWhiteSpace(code)) { cached = null; return null; }
            // The host flag must agree with whether the local id is the host id object. A mismatch
            // is treated as having no connection.
            bool localIsHost = isHost(); if (localIsHost != (me == host)) { cached = null; return null; }
            // Returning the cached object while nothing changed keeps repeated reads cheap and the
            // Connection identity stable.
            Connection? current = cached; if (current is not null && current.Local == me && current.Host == host && current.IsHost == localIsHost && cachedLobbyId == id && cachedLobbyCode == code) return current;
            string myTag = Tag(me), hostTag = Tag(host); if (myTag.Length == 0 || hostTag.Length == 0) { cached = null; return null; }
            cachedLobbyId = id; cachedLobbyCode = code;
            // The lobby is reduced to a hash of id and code joined by a newline.
            return cached = new(me, host, OlympusWeatherSync.Hash(id + "\n" + code), myTag, hostTag, localIsHost);
        }
        /// <summary>
        /// A peer's tag is the hash of its platform id. An empty platform id gives an empty tag,
        /// which ReadConnection rejects.
        /// </summary>
        internal string Tag(object id) { string? platformId = platform.GetValue(id) as string; return string.IsNullOrWhiteSpace(platformId) ? "" : OlympusWeatherSync.Hash(platformId!); }
        internal bool ValidRemote(object id)
        {
            // The sender must be a valid id other than the local one and must have a byte small
            // id.
            if (valid.GetValue(id) is not true || local.GetValue(null) == id || small.GetValue(id) is not byte byteId) return false;
            object?[] args = [byteId, null];
            // The player found by small id must carry the same id object, have a rig, and own a
            // registered entity that is neither queued nor destroyed.
            return byId.Invoke(null, args) is true && args[1] is { } player && playerId.GetValue(player) == id
                && hasRig.GetValue(player) is true && entity.GetValue(player) is { } e && registered.GetValue(e) is true && queued.GetValue(e) is false && destroyed.GetValue(e) is false;
        }
        internal string? Read(object id, string key) => playerMetadata.GetValue(id) is { } pm && metadata.GetValue(pm) is { } m ? getMetadata.Invoke(m, [key]) as string : null;
        /// <summary>
        /// The connection is checked again right before writing, so a request or state is never
        /// written into a different session's metadata.
        /// </summary>
        internal bool Write(Connection expected, string key, string value)
            => Same(expected, ReadConnection()) && localMetadata.GetValue(null) is { } lm && metadata.GetValue(lm) is { } m && setMetadata.Invoke(m, [key, value]) is true;
        internal void ClearLocal(string key) { if (localMetadata.GetValue(null) is { } lm && metadata.GetValue(lm) is { } m) removeLocalMetadata.Invoke(m, [key]); }
        private void Attach(Type type, string name, string methodName, Type? generic = null)
        {
            EventInfo e = type.GetEvent(name, BindingFlags.Static | BindingFlags.Public) ?? throw new MissingMemberException(type.FullName, name);
            MethodInfo handler = typeof(OlympusWeatherSync).GetMethod(methodName, BindingFlags.Static | BindingFlags.NonPublic)!;
            // Handlers on generic events get the generic handler, such as OnMetadata, closed over
            // the given type.
            if (generic is not null) handler = handler.MakeGenericMethod(generic);
            Delegate d = handler.CreateDelegate(e.EventHandlerType!); e.AddEventHandler(null, d); events.Add((e, d));
        }
        internal void Detach() { foreach ((EventInfo e, Delegate d) in events) e.RemoveEventHandler(null, d); events.Clear(); }
        private static PropertyInfo P(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
        private static MethodInfo M(Type type, string name, Type[] signature) => type.GetMethod(name, signature) ?? throw new MissingMethodException(type.FullName, name);
        private static Func<bool> Bool(Type type, string name) => P(type, name).GetMethod!.CreateDelegate<Func<bool>>();
    }
}
