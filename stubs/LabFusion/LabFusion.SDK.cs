// Stand-in for LabFusion.SDK.Gamemodes: the game mode the lobby is playing, none by default.
namespace LabFusion.SDK.Gamemodes
{
    public class Gamemode { }

    public static class GamemodeManager
    {
        public static Gamemode ActiveGamemode { get; set; }
    }
}
