// Stand-in for BoneLib: the local player's rig, which the host sets when the player spawns
// (the example and tests set it here).
using Il2CppSLZ.Marrow;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
    }
}
