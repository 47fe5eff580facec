using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace KratosPunchCompanion.Tests;

public sealed class WeatherSyncTests : ModTest
{
    private const string StateKey = "norletec.olympus.weather.state.v1";
    private const string RequestKey = "norletec.olympus.weather.request.v1";
    // The wire's tags: Hash("LOBBY1\nCODE1"), Hash("1001") for the host, Hash("1002") for the client.
    private const string Lobby = "A16A8248124D062C", Host = "FE675FE7AAEE830B", Client = "B281BC2C616CB3C3";
    private const string Epoch = "0123456789abcdef0123456789abcdef", Nonce = "fedcba9876543210fedcba9876543210";
    private readonly WeatherConsole console;
    private readonly WeatherMap weather;
    private readonly LocalRig player;

    public WeatherSyncTests() : base(RuntimePlatform.Android)
    {
        console = new WeatherConsole();
        weather = new WeatherMap(console);
        player = new LocalRig(new Vector3(0, 1.6f, 0));
    }

    public override void Dispose()
    {
        NetworkInfo.Disconnect();
        base.Dispose();
    }

    [Fact]
    public void WithNoServerEveryPadPressRunsOnTheLocalConsoleAtOnce()
    {
        Start();

        Press(console.Pad("Storm"));
        Press(console.Pad("Rain"));

        Assert.True(console.Touch("Storm").activeSelf);
        Assert.True(console.Touch("Rain").activeSelf);
        Assert.DoesNotContain("Olympus shared weather unavailable", Log);
    }

    [Fact]
    public void HostPublishesItsWeatherAndCarriesOutAClientRequest()
    {
        var session = Session();
        Start();

        Frame();
        var state = Read(session.LocalId, StateKey);
        Assert.Matches($@"^1\|{Lobby}\|{Host}\|[0-9a-f]{{32}}\|1\|0\|0\|0\|1\|0\|1$", state);
        var epoch = state.Split('|')[3];

        session.RemoteId.Metadata.Metadata.TrySetMetadata(RequestKey, Request(Lobby, epoch, 1, 2));
        Assert.Equal(["Storm"], Tick());
        Tick();

        Assert.Equal($"1|{Lobby}|{Host}|{epoch}|2|2|0|0|1|0|1", Read(session.LocalId, StateKey));
        Assert.DoesNotContain("Olympus shared weather unavailable", Log);
    }

    [Fact]
    public void HostRefusesAReplayedAndAForeignLobbyRequest()
    {
        var session = Session();
        Start();
        Frame();
        var epoch = Read(session.LocalId, StateKey).Split('|')[3];
        var remote = session.RemoteId.Metadata.Metadata;
        remote.TrySetMetadata(RequestKey, Request(Lobby, epoch, 1, 2));
        Assert.Equal(["Storm"], Tick());

        remote.TrySetMetadata(RequestKey, Request(Lobby, epoch, 1, 2));
        Assert.Empty(Tick());
        // A fresh request (Mist) under Hash("LOBBY2\nCODE1"), another lobby.
        remote.TrySetMetadata(RequestKey, Request("350D316AC34D8986", epoch, 2, 3));
        Assert.Empty(Tick());

        Assert.Equal($"1|{Lobby}|{Host}|{epoch}|2|2|0|0|1|0|1", Read(session.LocalId, StateKey));
    }

    [Fact]
    public void ClientAppliesTheHostStateAndSendsItsPadPressAsARequest()
    {
        var session = Session(host: false);
        Start();
        Frame();

        session.LocalId.Metadata.Metadata.TrySetMetadata(StateKey, $"1|{Lobby}|{Host}|{Epoch}|1|2|1|0|0|2|2");
        Assert.Equal(["Storm", "Rain", "Lightweight", "RainfallHigh", "HazeHigh"], Tick());
        Assert.Empty(Tick());

        Press(console.Pad("Mist"));
        Assert.Matches($@"^1\|{Lobby}\|{Client}\|{Host}\|{Epoch}\|[0-9a-f]{{32}}\|1\|3$", Read(session.RemoteId, RequestKey));
        Assert.Empty(weather.React());
    }

    [Fact]
    public void ClientIgnoresAStateFromAPlayerWhoIsNotTheHost()
    {
        var session = Session(host: false);
        Start();
        Frame();

        new PlayerID(2, "1003").Metadata.Metadata.TrySetMetadata(StateKey, $"1|{Lobby}|{Host}|{Epoch}|1|2|1|0|0|2|2");
        Assert.Empty(Tick());

        // With no host state accepted, a pad press neither runs nor becomes a request.
        Press(console.Pad("Mist"));
        Assert.Empty(weather.React());
        Assert.Null(Read(session.RemoteId, RequestKey));
    }

    /// <summary>A session in lobby LOBBY1/CODE1 where the local player hosts (id 1001) or is the
    /// client (id 1002) of the host 1001.</summary>
    private FusionSession Session(bool host = true)
    {
        var session = new FusionSession(player.Rig, new RemoteRig().Rig);
        session.Lobby.LobbyID = "LOBBY1";
        session.Lobby.LobbyCode = "CODE1";
        if (!host) PlayerIDManager.LocalID = session.RemoteId;
        return session;
    }

    /// <summary>Waits out the sync's 250 ms throttle, runs one frame and lets the map react;
    /// returns the pads that fired.</summary>
    private string[] Tick()
    {
        Thread.Sleep(260);
        Frame();
        return weather.React();
    }

    private static string Request(string lobby, string epoch, int sequence, int command) =>
        $"1|{lobby}|{Client}|{Host}|{epoch}|{Nonce}|{sequence}|{command}";

    private static string Read(PlayerID player, string key) => player.Metadata.Metadata.GetMetadata(key);

    /// <summary>Aims the left hand at the pad and pulls and releases its trigger, one frame each.</summary>
    private void Press(Transform pad)
    {
        player.Aim(player.Left, pad);
        Frame();
        player.Left.PrimaryInteractionButton = true;
        Frame();
        player.Left.PrimaryInteractionButton = false;
        Frame();
    }
}

/// <summary>
/// The map's weather objects under the console's OlympusWeather root (Clear, no rain, no lightning,
/// Balanced, rainfall Low, haze Medium), and what the map's own events do when a pad's HandTouch
/// comes on.
/// </summary>
internal sealed class WeatherMap
{
    private static readonly string[] Levels = ["Low", "Medium", "High"], Hazes = ["0.22", "0.9625", "1.87"];
    private readonly WeatherConsole console;
    private readonly Transform root;

    public WeatherMap(WeatherConsole console)
    {
        this.console = console;
        root = console.Map.Find("OlympusWeather");
        foreach (var preset in WeatherConsole.Pads[..4]) Build.Object(preset, Build.Path(root, "PresetStates"), preset == "Clear");
        Build.Object("LocalLightning", root.Find("PresetStates/Storm"), false);
        var rain = Build.Object("LocalRain", root, false).transform;
        foreach (var quality in new[] { "Lightweight", "Balanced" })
        {
            var group = Build.Object(quality, rain, quality == "Balanced").transform;
            foreach (var level in Levels) Build.Object(level, group, level == "Low");
        }
        Build.Object(Hazes[1], Build.Path(root, "HazeState"));
    }

    /// <summary>Carries out each fired pad's command on the weather objects and turns its HandTouch
    /// off again; returns the fired pads in pad order.</summary>
    public string[] React()
    {
        var fired = WeatherConsole.Pads.Where(pad => console.Touch(pad).activeSelf).ToArray();
        foreach (var pad in fired)
        {
            var command = Array.IndexOf(WeatherConsole.Pads, pad);
            if (command < 4) Select("PresetStates", WeatherConsole.Pads[..4], command);
            else if (command == 4) Flip("LocalRain");
            else if (command == 5) Flip("PresetStates/Storm/LocalLightning");
            else if (command < 8) Select("LocalRain", ["Lightweight", "Balanced"], command - 6);
            else if (command < 11) { Select("LocalRain/Lightweight", Levels, command - 8); Select("LocalRain/Balanced", Levels, command - 8); }
            else root.Find("HazeState").GetChild(0).name = Hazes[command - 11];
            console.Touch(pad).SetActive(false);
        }
        return fired;
    }

    private void Select(string group, string[] names, int index)
    {
        for (var i = 0; i < names.Length; i++) root.Find(group + "/" + names[i]).gameObject.SetActive(i == index);
    }

    private void Flip(string path) { var target = root.Find(path).gameObject; target.SetActive(!target.activeSelf); }
}
