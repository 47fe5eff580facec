/*
 * Checks the PvP consent handshake carried in Fusion player metadata. The host publishes a session
 * nonce under SessionKey, and a player whose BoneMenu toggle is on publishes that same nonce under
 * ConsentKey. The mod's private static consent queries are called by reflection with the Fusion
 * assembly as their first argument. Each test gets a fresh BoneMenu root page so the mod's page
 * can be found, and Dispose drops it after disconnecting.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class FusionPvpConsentTests : ModTest
{
    private const string SessionKey = "norletec.kratos.pvp.session.v1";
    private const string ConsentKey = "norletec.kratos.pvp.receive.v1";
    /// <summary>
    /// Passed as the first argument to every consent query call.
    /// </summary>
    private static readonly Assembly Fusion = typeof(NetworkInfo).Assembly;
    private readonly FusionSession session;

    public FusionPvpConsentTests()
    {
        Page.Root = new Page("BoneMenu", Color.white);
        session = new FusionSession(new PlayerRig().Rig, new RemoteRig().Rig);
    }

    public override void Dispose()
    {
        NetworkInfo.Disconnect();
        base.Dispose();
        Page.Root = null;
    }

    [Fact]
    public void HostNonceIsTheConsentEachPlayerPublishesUntilTheDisconnect()
    {
        Start();
        var nonce = Read(session.LocalId, SessionKey);
        // The nonce is 32 upper-case hex digits, 16 bytes.
        Assert.Matches("^[0-9A-F]{32}$", nonce);

        Toggle().Invoke();
        // The remote player's companion publishes the same nonce when its toggle turns on.
        session.RemoteId.Metadata.Metadata.TrySetMetadata(ConsentKey, nonce);

        Assert.Equal(nonce, Read(session.LocalId, ConsentKey));
        Assert.True(Query("LocalHasOptedIn", Fusion));
        Assert.True(Query("TargetHasOptedIn", Fusion, session.Remote));

        // Disconnecting must reset the published session key to "off", withdraw the remote's
        // consent and switch the toggle back off.
        NetworkInfo.Disconnect();

        Assert.Equal("off", Read(session.LocalId, SessionKey));
        Assert.False(Query("TargetHasOptedIn", Fusion, session.Remote));
        Assert.False(Toggle().Value);
    }

    [Fact]
    public void PublicLobbyGetsNoNonceAndTheToggleFallsBackOff()
    {
        // In a public lobby no nonce is published, so turning the toggle on has nothing to consent
        // to and it falls back to off.
        session.Lobby.Privacy = ServerPrivacy.PUBLIC;
        Start();

        Toggle().Invoke();

        Assert.False(Toggle().Value);
        Assert.Null(Read(session.LocalId, SessionKey));
        Assert.Null(Read(session.LocalId, ConsentKey));
    }

    private static string Read(PlayerID player, string key) => player.Metadata.Metadata.GetMetadata(key);

    /// <summary>
    /// Finds the toggle by page and element name. Single throws if either is missing or appears
    /// twice, which fails the test.
    /// </summary>
    private static BoolElement Toggle() => (BoolElement)Page.Root.Pages.Single(page => page.Name == "Kratos PvP Consent")
        .Elements.Single(element => element.ElementName == "Receive boosted PvP hits");

    /// <summary>Calls one of the consent's queries, which no code of the mod calls.</summary>
    private static bool Query(string name, params object[] arguments) => (bool)typeof(KratosPunchMod).Assembly
        .GetType("KratosPunchCompanion.KratosFusionPvpConsent")!
        .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, arguments)!;
}
