// Stand-in for LabFusion.Patching: LabFusion's own prefix on the game's player damage receiver,
// which sends each attack on a remote player's rig to that player's client. LabFusion installs it
// when its assembly initialises, at Harmony's normal priority (400), and it stays for the life of
// the process; without a server it does nothing.
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;

namespace LabFusion.Patching
{
    public static class PlayerDamageReceiverPatches
    {
        /// <summary>The player damage this client has sent, oldest first.</summary>
        public static readonly List<PlayerDamage> Sent = new();

        // The host loads LabFusion as a library; the stand-in installs its patch from a module
        // initializer, which runs at the first use of a LabFusion type.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            var receive = AccessTools.DeclaredMethod(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack), [typeof(Attack)]);
            new Harmony("LabFusion").Patch(receive,
                prefix: new HarmonyMethod(typeof(PlayerDamageReceiverPatches), nameof(ReceiveAttack)) { priority = Priority.Normal });
        }

        /// <summary>While a server runs, an attack on a rig of a player this client does not own
        /// is sent, as it stands when this prefix runs, to that player.</summary>
        public static void ReceiveAttack(PlayerDamageReceiver __instance, Attack attack)
        {
            if (!NetworkInfo.HasServer || attack == null || !__instance || !__instance.health
                || !NetworkPlayerManager.TryGetPlayer(__instance.health._rigManager, out var target)
                || target.NetworkEntity.IsOwner) return;
            Sent.Add(new PlayerDamage(PlayerIDManager.LocalID, target.PlayerID, attack.damage, attack.attackType,
                attack.origin, attack.direction, attack.normal, __instance.bodyPart));
        }
    }
}
