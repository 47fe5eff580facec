// Stand-in for LabFusion.Scene: whether the level is networked and loaded, and who is in it.
using LabFusion.Entities;
using LabFusion.Player;

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked { get; set; }

        /// <summary>A player is in the current level when the level is networked and the player
        /// has a rig in it.</summary>
        public static bool InCurrentLevel(PlayerID player)
        {
            return IsLevelNetworked && NetworkPlayerManager.Players.Any(other => other.PlayerID == player && other.HasRig);
        }
    }

    public static class FusionSceneManager
    {
        /// <summary>Set while a level loads.</summary>
        public static bool Loading { get; set; }
        public static bool IsLoading() { return Loading; }
    }
}
