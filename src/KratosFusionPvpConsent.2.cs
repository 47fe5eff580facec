/*
 * Gates boosted PvP hits in a private LabFusion lobby on mutual opt-in, reaching Fusion only
 * through reflection against one exact version. Tick runs at most twice a second: it rebuilds the
 * BoneMenu page, rebinds FusionApi when the loaded Fusion assembly changes, and refreshes the
 * cached Connection. The host publishes a random session nonce in its player metadata, and a
 * player opts in by copying that nonce into its own consent metadata, so consent from an earlier
 * session or lobby no longer matches. TargetHasOptedIn and LocalHasOptedIn compare live Fusion
 * state against the cached connection and nonces, and any exception makes them answer false.
 */
namespace KratosPunchCompanion
{
    using BoneLib; using BoneLib.BoneMenu; using Il2CppSLZ.Marrow;
    using System; using System.Reflection; using System.Collections.Generic; using System.Linq;
    using System.Security.Cryptography;
    using UnityEngine;

    internal static class KratosFusionPvpConsent
    {
        /// <summary>
        /// Only a LabFusion assembly with exactly this version is bound; FindFusion returns null
        /// for any other.
        /// </summary>
        private static readonly Version KnownVersion = new(1, 14, 2, 0);
        /// <summary>
        /// Metadata keys read and written on every client running this companion; Off overwrites a
        /// key on leave or revoke, and it can never pass as a nonce because CurrentNonce demands 32
        /// hex digits.
        /// </summary>
        private const string SessionKey = "norletec.kratos.pvp.session.v1", ConsentKey = "norletec.kratos.pvp.receive.v1", Off = "off";
        /// <summary>
        /// Snapshot of one private-lobby session; Local and Host are Fusion ID objects compared by
        /// reference in SameConnection, so a new ID object counts as a new session.
        /// </summary>
        private sealed record Connection(object Local, object? Host, string LobbyId, string LobbyCode, bool IsHost);
        private static Action<string>? log; private static Page? menuRoot, page; private static BoolElement? toggle;
        /// <summary>
        /// The assembly last passed to the FusionApi constructor, kept even when that constructor
        /// threw, so a failing bind is not retried until a different Fusion assembly is found.
        /// </summary>
        private static Assembly? attemptedAssembly;
        private static FusionApi? api; private static Connection? connection;
        /// <summary>
        /// hostNonce is the session nonce this client published while hosting; optedNonce is the
        /// host nonce this client wrote as its consent, or null when not opted in; warned limits
        /// Report to one log line until Uninstall.
        /// </summary>
        private static string? hostNonce, optedNonce; private static float nextTick; private static bool warned;
        internal static void Install(Action<string> logger)
        {
            // A second Install is ignored while the logger is set; Uninstall clears it.
            if (log != null) return;
            log = logger; Tick();
        }
        internal static void Uninstall()
        {
            // The reset runs before the API is detached because it needs api and connection to
            // write Off into the local metadata.
            ResetConnection();
            api?.Detach(); api = null;
            attemptedAssembly = null;
            if (page != null) menuRoot?.RemovePage(page);
            menuRoot = null; page = null; toggle = null;
            log = null;
            nextTick = 0f; warned = false;
        }
        internal static void Tick()
        {
            // Throttled on real time: with nextTick at 10.0, calls before 10.0 return, and a call
            // at 10.1 moves the next allowed tick to 10.6.
            if (log == null || Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 0.5f;
            try
            {
                EnsureMenu();
                var found = FindFusion();
                // A different assembly, including one that has disappeared, drops the old session
                // and event hooks before binding; a constructor failure leaves api null and is
                // reported by the catch.
                if (found != attemptedAssembly) { ResetConnection(); api?.Detach(); api = null; attemptedAssembly = found; if (found != null) api = new(found); }
                RefreshConnection();
            }
            catch (Exception) { Report(); }
        }
        internal static bool TargetHasOptedIn(Assembly assembly, object? networkPlayer)
        {
            object? id; string? required;
            try
            {
                FusionApi? current = api; var now = current?.Assembly == assembly ? current.ReadConnection() : null;
                // The target must be a live remote player distinct from the local ID, and the
                // session must still match the cached connection, so a stale lobby never counts as
                // consent.
                if (current is null || now is null || !SameConnection(now, connection) || (id = current.GetCurrentTargetId(networkPlayer!)) is null || id == now.Local || (required = CurrentNonce(current, now)) is null) return false;
                // Consent holds only while the target's consent value equals the current host
                // nonce character for character; Off or a nonce from an earlier session fails.
                return string.Equals(current.ReadPlayerMetadata(id, ConsentKey), required, StringComparison.Ordinal);
            }
            catch (Exception) { return false; }
        }
        internal static bool LocalHasOptedIn(Assembly assembly)
        {
            try
            {
                FusionApi? current = api; var now = current?.Assembly == assembly ? current.ReadConnection() : null;
                // Local consent also lapses as soon as health leaves Mortal mode.
                return HasMortalHealth() && current is not null && now is not null && SameConnection(now, connection) && optedNonce is not null && CurrentNonce(current, now) == optedNonce;
            }
            catch (Exception) { return false; }
        }
        private static void EnsureMenu()
        {
            Page? root = Page.Root;
            // The page is rebuilt only when BoneMenu presents a new root; the old page is removed
            // from the previous root first.
            if (root == null || root == menuRoot) return;
            if (page != null) menuRoot?.RemovePage(page);
            menuRoot = root; page = root.CreatePage("Kratos PvP Consent", Color.white, 0, true);
            toggle = page.CreateBool("Receive boosted PvP hits", Color.white, optedNonce != null, ToggleConsent);
            toggle.SetTooltip("Opt in for this private Fusion lobby. Leaving the lobby resets consent. The host needs this companion.");
        }
        /// <summary>
        /// BoneMenu callback; whatever happens, the toggle is finally reset to match optedNonce, so
        /// a refused or failed opt-in shows as off.
        /// </summary>
        private static void ToggleConsent(bool requested)
        {
            bool ok; string? nonce;
            try
            {
                // Refreshing first drops any consent tied to a session that has already ended.
                RefreshConnection();
                if (!requested) { RevokeConsent(); return; }
                // Opting in needs mortal health, a bound API, a private-lobby connection and a
                // valid host nonce; optedNonce is set only when the metadata write succeeds.
                FusionApi? current = api; Connection? owner = connection; nonce = HasMortalHealth() && current is not null && owner is not null ? CurrentNonce(current, owner) : null; ok = nonce is not null && current!.WriteLocalMetadata(owner!, ConsentKey, nonce); if (ok) optedNonce = nonce;
            }
            catch (Exception) { Report(); }
            finally { UpdateToggle(); }
        }
        private static void RefreshConnection()
        {
            FusionApi? current = api; if (current == null) return; var now = current.ReadConnection();
            // A changed session first clears the old consent and host nonce, writing Off under the
            // old connection, before the new one is stored.
            if (!SameConnection(now, connection))
            { ResetConnection(); connection = now; }
            if (now is null) return;
            if (now.IsHost && hostNonce is null)
            {
                // 16 random bytes give 32 uppercase hex characters, the exact shape CurrentNonce
                // accepts.
                string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                // hostNonce stays null if the write fails, so the next refresh tries again with a
                // fresh nonce.
                if (current.WriteLocalMetadata(now, SessionKey, nonce)) hostNonce = nonce;
            }
            string? intent = optedNonce;
            // Consent is withdrawn when health stops being Mortal or the host's nonce no longer
            // matches the one consented to.
            if (intent is not null && (!HasMortalHealth() || intent != CurrentNonce(current, now))) RevokeConsent();
        }
        private static string? CurrentNonce(FusionApi currentApi, Connection current)
        {
            string? nonce = currentApi.ReadPlayerMetadata(current.Host!, SessionKey);
            // Accepted only as exactly 32 uppercase hex digits; while hosting it must also equal
            // the nonce this client published, so a leftover value in its own metadata is ignored.
            return nonce is { Length: 32 } && nonce.All(Char.IsAsciiHexDigitUpper) && (!current.IsHost || nonce == hostNonce) ? nonce : null;
        }
        /// <summary>
        /// Local and Host use reference equality, lobby ID and code use string equality; two nulls
        /// count as the same connection.
        /// </summary>
        private static bool SameConnection(Connection? a, Connection? b) => a is null ? b is null : b is not null
            && a.Local == b.Local && a.Host == b.Host && a.IsHost == b.IsHost && a.LobbyId == b.LobbyId && a.LobbyCode == b.LobbyCode;
        /// <summary>
        /// The implicit Unity bool checks on rig and health reject destroyed objects as well as
        /// null.
        /// </summary>
        private static bool HasMortalHealth() { RigManager? rig = Player.RigManager; Health? health = rig ? rig.health : null; return health is not null && health && health.healthMode == Health.HealthMode.Mortal; }
        private static void RevokeConsent()
        {
            // optedNonce is cleared before the write, so local consent is withdrawn even if
            // writing Off fails or throws.
            bool had = optedNonce is not null; optedNonce = null;
            try { if (had && api is { } current && connection is { } owner) current.WriteLocalMetadata(owner, ConsentKey, Off); }
            finally { UpdateToggle(); }
        }
        private static void ResetConnection()
        {
            // RevokeConsent must run while connection is still set so it can write Off; the
            // finally clears the session even when a write throws.
            try { RevokeConsent(); if (hostNonce is not null && api is { } current && connection is { } owner) current.WriteLocalMetadata(owner, SessionKey, Off); }
            catch (Exception) { Report(); }
            finally { connection = null; hostNonce = null; }
        }
        private static void LobbyChanged()
        { try { RefreshConnection(); } catch (Exception) { ResetConnection(); Report(); } }
        /// <summary>
        /// Writes only when the value differs, keeping the menu in step with optedNonce.
        /// </summary>
        private static void UpdateToggle() { BoolElement? current = toggle; if (current is not null && current.Value != (optedNonce is not null)) current.Value = optedNonce is not null; }
        private static void Report()
        { if (warned) return; warned = true; log?.Invoke("Kratos private-lobby PvP consent could not be verified."); }
        private static Assembly? FindFusion()
        {
            Assembly? found = null;
            foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (candidate.FullName?.StartsWith("LabFusion,", StringComparison.Ordinal) != true) continue;
                // A second LabFusion assembly, or one with a version other than KnownVersion,
                // makes the search return null.
                if (found is not null || candidate.GetName().Version != KnownVersion) return null;
                found = candidate;
            }
            return found;
        }
        /// <summary>
        /// Reflection bindings to Fusion resolved in the constructor; a missing type, property,
        /// method or event throws there, so a constructed instance has every member it reads.
        /// </summary>
        private sealed class FusionApi
        {
            private readonly Func<bool> hasServer, isHost;
            private readonly PropertyInfo lobby, privacy, lobbyId, lobbyCode, lobbyHostId, local, validId, platformId, smallId;
            private readonly PropertyInfo playerId, hasRig, entity, registered, queued, destroyed, localMetadata, playerMetadata, metadata;
            private readonly MethodInfo getHost, lookupPlayer, readMetadata, writeMetadata, removeLocalMetadata;
            private readonly object privateLobby;
            /// <summary>
            /// Handlers added by Attach, kept so Detach removes exactly those.
            /// </summary>
            private readonly List<(EventInfo eventInfo, Delegate handler)> attached = [];
            internal Assembly Assembly { get; }

            internal FusionApi(Assembly assembly)
            {
                Assembly = assembly; Type network = FusionType("Network.NetworkInfo");
                hasServer = Property(network, "HasServer").GetMethod!.CreateDelegate<Func<bool>>();
                isHost = Property(network, "IsHost").GetMethod!.CreateDelegate<Func<bool>>();
                Type lobbyType = FusionType("Network.LobbyInfoManager"); lobby = Property(lobbyType, "LobbyInfo"); privacy = Property(lobby.PropertyType, "Privacy");
                privateLobby = Enum.Parse(privacy.PropertyType, "PRIVATE"); lobbyId = Property(lobby.PropertyType, "LobbyID");
                lobbyCode = Property(lobby.PropertyType, "LobbyCode"); lobbyHostId = Property(lobby.PropertyType, "LobbyHostID");
                Type idManager = FusionType("Player.PlayerIDManager"); this.local = Property(idManager, "LocalID"); getHost = Method(idManager, "GetHostID", []);
                validId = Property(this.local.PropertyType, "IsValid"); platformId = Property(this.local.PropertyType, "PlatformID"); smallId = Property(this.local.PropertyType, "SmallID");
                Type player = FusionType("Entities.NetworkPlayer"); lookupPlayer = Method(FusionType("Entities.NetworkPlayerManager"), "TryGetPlayer", [typeof(byte), player.MakeByRefType()]);
                playerId = Property(player, "PlayerID"); hasRig = Property(player, "HasRig"); entity = Property(player, "NetworkEntity");
                registered = Property(entity.PropertyType, "IsRegistered"); queued = Property(entity.PropertyType, "IsQueued"); destroyed = Property(entity.PropertyType, "IsDestroyed");
                Type localPlayer = FusionType("Player.LocalPlayer"); localMetadata = Property(localPlayer, "Metadata"); playerMetadata = Property(this.local.PropertyType, "Metadata");
                metadata = Property(playerMetadata.PropertyType, "Metadata"); readMetadata = Method(metadata.PropertyType, "GetMetadata", [typeof(string)]);
                writeMetadata = Method(metadata.PropertyType, "TrySetMetadata", [typeof(string), typeof(string)]);
                removeLocalMetadata = Method(metadata.PropertyType, "ForceRemoveLocalMetadata", [typeof(string)]);
                // The hooks call ResetConnection on disconnect and when initial local metadata is
                // applied, and LobbyChanged on lobby info changes; if any hook fails, those
                // already added are removed before rethrowing.
                try { Attach(FusionType("Utilities.MultiplayerHooking"), "OnDisconnected", ResetConnection); Attach(localPlayer, "OnApplyInitialMetadata", ResetConnection); Attach(lobbyType, "OnLobbyInfoChanged", LobbyChanged); }
                catch { Detach(); throw; }
            }
            /// <summary>
            /// Returns a connection only for a running private lobby with non-blank ID and code,
            /// valid local and host IDs, and a lobby host ID equal to the host's platform ID; the
            /// host flag must agree with whether the local and host ID objects are the same
            /// reference.
            /// </summary>
            internal Connection? ReadConnection()
            {
                if (hasServer() && lobby.GetValue(null) is { } current && Equals(privacy.GetValue(current), privateLobby) &&
                    lobbyId.GetValue(current) is string inviteIdentifier && !string.IsNullOrWhiteSpace(inviteIdentifier) &&
                    lobbyCode.GetValue(current) is string invite && !string.IsNullOrWhiteSpace(invite) &&
                    local.GetValue(null) is { } localId && validId.GetValue(localId) is true && getHost.Invoke(null, null) is { } hostId &&
                    validId.GetValue(hostId) is true && lobbyHostId.GetValue(current) is string host && !String.IsNullOrWhiteSpace(host) &&
                    string.Equals(platformId.GetValue(hostId) as string, host, StringComparison.Ordinal)) { bool hosting = isHost(); return hosting == (localId == hostId) ? new(localId, hostId, inviteIdentifier, invite, hosting) : null; }
                return null;
            }
            /// <summary>
            /// Accepts only an exact NetworkPlayer with a rig and a registered, unqueued,
            /// undestroyed entity, and only when TryGetPlayer with its small ID returns this same
            /// object, so a stale player wrapper yields null.
            /// </summary>
            internal object? GetCurrentTargetId(object target)
            {
                object?[] arguments;
                return target.GetType() == playerId.DeclaringType && hasRig.GetValue(target) is true && entity.GetValue(target) is { } networkEntity &&
                    registered.GetValue(networkEntity) is true && queued.GetValue(networkEntity) is false && destroyed.GetValue(networkEntity) is false &&
                    playerId.GetValue(target) is { } targetId && validId.GetValue(targetId) is true && smallId.GetValue(targetId) is byte small &&
                    lookupPlayer.Invoke(null, arguments = [small, null]) is true && arguments[1] == target ? targetId : null;
            }
            /// <summary>
            /// Any missing link in the metadata chain, or a non-string value, yields null.
            /// </summary>
            internal string? ReadPlayerMetadata(object id, string key) => playerMetadata.GetValue(id) is { } data && metadata.GetValue(data) is { } store
                ? readMetadata.Invoke(store, [key]) as string : null;
            internal bool WriteLocalMetadata(Connection owner, string key, string value)
            {
                object? store; bool written = false;
                // Writes only while a server is running and the local ID object is still the one
                // the connection was captured with.
                if (!hasServer() || local.GetValue(null) != owner.Local || localMetadata.GetValue(null) is not { } localPlayerMetadata ||
                    metadata.GetValue(localPlayerMetadata) is not { } current) return false;
                store = current;
                // The finally block makes the local removal run after every write attempt that
                // fails or throws; a value just written stays for this client to read.
                try { return written = writeMetadata.Invoke(store, [key, value]) is true; } finally { if (!written) removeLocalMetadata.Invoke(store, [key]); }
            }
            private void Attach(Type owner, string name, Action callback)
            {
                EventInfo eventInfo = owner.GetEvent(name, BindingFlags.Static | BindingFlags.Public) ?? throw new MissingMemberException(owner.FullName, name);
                // Converts the callback to the event's own delegate type; the callbacks passed
                // here are static methods, so the target is null.
                Delegate handler = callback.Method.CreateDelegate(eventInfo.EventHandlerType!, callback.Target);
                eventInfo.AddEventHandler(null, handler); attached.Add((eventInfo, handler));
            }
            internal void Detach() { foreach ((EventInfo eventInfo, Delegate handler) in attached) eventInfo.RemoveEventHandler(null, handler); attached.Clear(); }
            private static PropertyInfo Property(Type type, string name) => type.GetProperty(name) ?? throw new MissingMemberException(type.FullName, name);
            private static MethodInfo Method(Type type, string name, Type[] signature) => type.GetMethod(name, signature) ?? throw new MissingMethodException(type.FullName, name);
            /// <summary>
            /// Resolves names under the LabFusion namespace and throws when the type is absent.
            /// </summary>
            internal Type FusionType(string name) => Assembly.GetType($"LabFusion.{name}", true)!;
        }
    }
}
