/*
 * Installs one shared Harmony prefix on both stock player damage methods and uses it to cancel
 * damage to the local player's own health while the local lore body is active. The hooks field
 * also acts as the on/off switch the prefix checks, and Install and Uninstall set and clear all
 * shared state. Each hit goes from BeforeDamage through an ownership check to AllowsSession, which
 * binds Fusion properties by reflection once per assembly it sees. Every fallback to stock damage
 * is logged at most once per install, each through its own flag.
 */
using System;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using System.Reflection;
using UnityEngine;

namespace KratosPunchCompanion
{
    internal static class KratosLoreDamageProtection
    {
        private static Harmony hooks;
        private static Action<string> log;
        private static Assembly attemptedFusion;
        private static FusionApi fusionApi;
        private static bool modeReported;
        private static bool unknownReported;
        private static bool bindingReported;
        private static bool runtimeReported;

        internal static void Install(Action<string> logger)
        {
            // Does nothing if already installed or not running on Android, so a second call never
            // patches twice.
            if (hooks != null || Application.platform != RuntimePlatform.Android)
                return;

            log = logger;
            var harmony = new Harmony("norletec.kratos.loredamageprotection");
            try
            {
                var healthTakeDamage = AccessTools.DeclaredMethod(typeof(Health), "TAKEDAMAGE", new[] { typeof(float) });
                var playerHealthTakeDamage = AccessTools.DeclaredMethod(typeof(Player_Health), "TAKEDAMAGE", new[] { typeof(float) });
                // A missing method gives null, and null never equals typeof(void), so a missing or
                // changed method also throws here.
                if (healthTakeDamage?.ReturnType != typeof(void) || playerHealthTakeDamage?.ReturnType != typeof(void))
                    throw new MissingMethodException("Expected both stock player damage methods.");

                var before = new HarmonyMethod(typeof(KratosLoreDamageProtection), nameof(BeforeDamage));
                harmony.Patch(healthTakeDamage, prefix: before);
                harmony.Patch(playerHealthTakeDamage, prefix: before);
                hooks = harmony;
                Emit("Kratos Lore Accurate local solo/Fusion sandbox damage protection is ready.");
            }
            catch (Exception error)
            {
                // If the first patch worked and the second failed, UnpatchSelf removes the
                // half-applied patch so no hook is left behind.
                hooks = null;
                harmony.UnpatchSelf();
                Emit("Kratos Lore Accurate damage protection is unavailable: " + error.GetBaseException().Message);
            }
        }

        internal static void Uninstall()
        {
            var harmony = hooks;
            // The field is cleared before unpatching, so a prefix still running sees null and lets
            // stock damage through.
            hooks = null;
            harmony?.UnpatchSelf();
            attemptedFusion = null;
            fusionApi = null;
            // Resetting the flags lets each fallback message be logged again after a later
            // Install.
            modeReported = unknownReported = bindingReported = runtimeReported = false;
            log = null;
        }

        private static bool BeforeDamage(Health __instance, float __0)
        {
            // Returning true lets the original method run. The negated comparison also passes
            // zero, negative and NaN amounts through unchanged.
            if (hooks == null || !(__0 > 0f)) return true;
            try
            {
                Il2CppSLZ.Marrow.RigManager rig = BoneLib.Player.RigManager;
                // Unity's bool conversion also treats destroyed objects as missing. Both links
                // must match, so only the local rig's own health is ever protected.
                if (!__instance || !rig || rig.health != __instance || __instance._rigManager != rig)
                    return true;

                // Damage is skipped only when the lore body is active and the session allows it.
                return !(KratosPunchMod.TryGetLocalLoreForCodeMod(rig, out _) && AllowsSession());
            }
            catch (Exception error)
            {
                ReportOnce(ref runtimeReported, "Kratos Lore damage protection kept stock damage after an owner/session read failed: " + error.GetBaseException().Message);
                return true;
            }
        }

        private static bool AllowsSession()
        {
            if (!KratosPunchMod.TryGetKnownFusion(out Assembly fusion))
            {
                ReportOnce(ref unknownReported, "Kratos Lore damage protection kept stock damage: Fusion version or assembly identity is unsupported.");
                return false;
            }
            // A known result with no assembly is treated as a session with nothing to restrict.
            if (fusion == null) return true;

            if (attemptedFusion != fusion)
            {
                // This is recorded before binding, so a failed bind is not retried for the same
                // assembly and keeps returning false.
                attemptedFusion = fusion;
                fusionApi = null;
                try { fusionApi = new FusionApi(fusion); }
                catch (Exception error)
                {
                    ReportOnce(ref bindingReported, "Kratos Lore damage protection kept stock damage: Fusion sandbox API unavailable: " + error.GetBaseException().Message);
                }
            }
            FusionApi api = fusionApi;
            if (api == null) return false;

            // With no server the game is solo, so protection is allowed.
            if (!api.HasServer()) return true;
            // A server with no active game mode counts as a sandbox session.
            if (api.ActiveGamemode() == null) return true;
            ReportOnce(ref modeReported, "Kratos Lore damage protection kept stock damage while a Fusion game mode is selected.");
            return false;
        }

        private static void ReportOnce(ref bool reported, string message)
        {
            if (reported) return;
            reported = true;
            Emit(message);
        }

        private static void Emit(string message)
        {
            // Logger exceptions are swallowed so logging can never break the damage path.
            try { log?.Invoke(message); }
            catch { }
        }

        private sealed class FusionApi
        {
            internal readonly Func<bool> HasServer;
            internal readonly Func<object> ActiveGamemode;

            internal FusionApi(Assembly assembly)
            {
                var name = assembly.GetName();
                if (name.Name != "LabFusion" || name.Version != new Version(1, 14, 2, 0))
                    throw new NotSupportedException("Expected Fusion 1.14.2.");
                Type network = assembly.GetType("LabFusion.Network.NetworkInfo", true);
                Type manager = assembly.GetType("LabFusion.SDK.Gamemodes.GamemodeManager", true);
                Type gamemode = assembly.GetType("LabFusion.SDK.Gamemodes.Gamemode", true);
                // Binding the getter to Func<object> relies on return-type covariance, which holds
                // only for reference types.
                if (!gamemode.IsClass)
                    throw new MissingMemberException("Expected the Fusion game mode reference type.");
                HasServer = Getter(network, "HasServer", typeof(bool)).CreateDelegate<Func<bool>>();
                ActiveGamemode = Getter(manager, "ActiveGamemode", gamemode).CreateDelegate<Func<object>>();
            }

            private static MethodInfo Getter(Type owner, string name, Type result)
            {
                var property = owner.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                MethodInfo method = property?.GetMethod;
                // Every shape check must pass, for example a static public parameterless getter of
                // exactly the expected type. Otherwise it throws with the owner type and property
                // name.
                if (property?.PropertyType != result || property.GetIndexParameters().Length != 0 || method == null || !method.IsPublic || !method.IsStatic || method.GetParameters().Length != 0 || method.ReturnType != result)
                    throw new MissingMemberException(owner.FullName, name);
                return method;
            }
        }
    }
}
