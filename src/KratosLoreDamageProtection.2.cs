/*
 * Blocks damage to the local player's rig on Android while KratosPunchMod reports a qualifying
 * local avatar and the session allows it. A shared Harmony prefix on both TAKEDAMAGE(float)
 * methods returns false to skip stock damage. AllowsSession binds Fusion's HasServer and
 * ActiveGamemode getters by reflection on first use and caches them per assembly. Every failure
 * path keeps stock damage and logs each kind of message at most once, until Uninstall resets the
 * flags.
 */
namespace KratosPunchCompanion;

using System;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

// Only attempted local Fusion sessions are accessed by Fusion 1.14.2's narrow, namespace-derived, no-argument
// HasServer/ActiveGamemode property pair.
internal static class KratosLoreDamageProtection
{
    private static HarmonyLib.Harmony? hooks;
    private static Action<string>? log;
    private static Assembly? attemptedFusion;
    private static FusionApi? fusionApi;
    /// <summary>
    /// Each flag guards one message kind for ReportOnce.
    /// </summary>
    private static bool modeReported, unknownReported, bindingReported, runtimeReported;

    internal static void Install(Action<string> logger)
    {
        // Repeated calls after a successful install do nothing, so patches never stack.
        if (hooks is not null || Application.platform != RuntimePlatform.Android) return;
        log = logger;
        var h = new HarmonyLib.Harmony("norletec.kratos.loredamageprotection");
        try
        {
            MethodInfo? healthTakeDamage = HarmonyLib.AccessTools.DeclaredMethod(typeof(Health), "TAKEDAMAGE", new[] { typeof(float) });
            MethodInfo? playerHealthTakeDamage = HarmonyLib.AccessTools.DeclaredMethod(typeof(Player_Health), "TAKEDAMAGE", new[] { typeof(float) });
            // A null lookup makes the ?. result null rather than typeof(void), so a missing method
            // also throws, and the catch unpatches anything already applied.
            if (healthTakeDamage?.ReturnType != typeof(void) || playerHealthTakeDamage?.ReturnType != typeof(void)) throw new MissingMethodException("Expected both stock player damage methods.");
            var prefix = new HarmonyLib.HarmonyMethod(typeof(KratosLoreDamageProtection), nameof(BeforeDamage));
            h.Patch(healthTakeDamage, prefix: prefix); h.Patch(playerHealthTakeDamage, prefix: prefix);
            // hooks is set only after both patches succeed, and BeforeDamage lets stock damage run
            // while hooks is null.
            hooks = h; Emit("Kratos Lore Accurate local solo/Fusion sandbox damage protection is ready.");
        }
        catch (Exception e) { hooks = null; h.UnpatchSelf(); Emit("Kratos Lore Accurate damage protection is unavailable: " + e.GetBaseException().Message); }
    }
    internal static void Uninstall()
    {
        // Clearing hooks before unpatching makes any prefix call still in flight fall through to
        // stock damage.
        HarmonyLib.Harmony? h = hooks; hooks = null; h?.UnpatchSelf(); attemptedFusion = null; fusionApi = null;
        runtimeReported = bindingReported = unknownReported = modeReported = false;
        log = null;
    }
    private static bool BeforeDamage(Health __instance, float __0)
    {
        // Returning true runs the stock method; zero, negative and NaN amounts pass through, since
        // !(NaN > 0f) is true.
        if (hooks is null || !(__0 > 0f)) return true;
        try
        {
            RigManager? rig = BoneLib.Player.RigManager;
            // Only the health component linked both ways to the local rig is protected, and
            // Unity's bool check treats destroyed objects as absent.
            if (!__instance || !rig || rig.health != __instance || __instance._rigManager != rig) return true;
            if (!KratosPunchMod.TryGetLocalLoreForCodeMod(rig, out Avatar? avatar) || !AllowsSession()) return true;
            return false;
        }
        catch (Exception e) { ReportOnce(ref runtimeReported, "Kratos Lore damage protection kept stock damage after an owner/session read failed: " + e.GetBaseException().Message); return true; }
    }
    private static bool AllowsSession()
    {
        if (!KratosPunchMod.TryGetKnownFusion(out Assembly? a)) { ReportOnce(ref unknownReported, "Kratos Lore damage protection kept stock damage: Fusion version or assembly identity is unsupported."); return false; }
        // Success with a null assembly means Fusion is not loaded, so solo play is allowed.
        if (a is null) return true;
        // Rebinding happens only when the assembly reference changes; after a bind failure
        // fusionApi stays null, so that assembly keeps stock damage without retrying.
        if (!ReferenceEquals(attemptedFusion, a)) { attemptedFusion = a; fusionApi = null; try { fusionApi = new FusionApi(a); } catch (Exception e) { ReportOnce(ref bindingReported, "Kratos Lore damage protection kept stock damage: Fusion sandbox API unavailable: " + e.GetBaseException().Message); } }
        FusionApi? api = fusionApi; if (api is null) return false;
        // With no server the session is local, and with no active game mode it is sandbox; both
        // allow protection.
        if (!api.HasServer()) return true;
        if (api.ActiveGamemode() is null) return true;
        ReportOnce(ref modeReported, "Kratos Lore damage protection kept stock damage while a Fusion game mode is selected.");
        return false;
    }
    private static void ReportOnce(ref bool reported, string message) { if (reported) return; reported = true; Emit(message); }
    /// <summary>
    /// Logger exceptions are swallowed so logging never breaks damage handling.
    /// </summary>
    private static void Emit(string message) { try { log?.Invoke(message); } catch { } }
    private sealed class FusionApi
    {
        internal readonly Func<bool> HasServer; internal readonly Func<object?> ActiveGamemode;
        internal FusionApi(Assembly assembly)
        {
            var name = assembly.GetName();
            if (name.Name != "LabFusion" || name.Version != new Version(1, 14, 2, 0)) throw new NotSupportedException("Expected Fusion 1.14.2.");
            Type network = assembly.GetType("LabFusion.Network.NetworkInfo", true)!;
            Type manager = assembly.GetType("LabFusion.SDK.Gamemodes.GamemodeManager", true)!;
            Type mode = assembly.GetType("LabFusion.SDK.Gamemodes.Gamemode", true)!;
            // The getter delegate below is typed Func<object?>, which binds only when the getter
            // returns a reference type.
            if (!mode.IsClass) throw new MissingMemberException("Expected the Fusion game mode reference type.");
            HasServer = Getter(network, "HasServer", typeof(bool)).CreateDelegate<Func<bool>>();
            ActiveGamemode = Getter(manager, "ActiveGamemode", mode).CreateDelegate<Func<object?>>();
        }
        private static MethodInfo Getter(Type owner, string name, Type result)
        {
            PropertyInfo? p = owner.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static);
            MethodInfo? getter = p?.GetMethod;
            // A match requires a public, static, non-indexed property with a parameterless getter
            // whose return type is exactly the expected type.
            if (p?.PropertyType != result || p.GetIndexParameters().Length != 0 || getter is null || !getter.IsPublic || !getter.IsStatic || getter.GetParameters().Length != 0 || getter.ReturnType != result) throw new MissingMemberException(owner.FullName, name);
            return getter;
        }
    }
}
