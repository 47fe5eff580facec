/*
 * Ties a set of static add-ons to MelonLoader's lifecycle, giving each the loader's message
 * logger. At startup it installs the shared add-ons, plus Harmony punch hooks on Android only.
 * After all mods have initialized, Android also gets four more add-ons. Each frame it forwards to
 * the six add-ons that need per-frame work, and at shutdown it uninstalls everything, with the
 * punch hooks removed last through the same Harmony instance.
 */
using MelonLoader;

namespace KratosPunchCompanion;

public sealed class KratosPowerModesCompanion : MelonMod
{
    public override void OnInitializeMelon()
    {
        // The punch hooks are patched through this mod's own Harmony instance and also receive the
        // error logger.
        if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
        {
            KratosPunchMod.InstallPunchHooks(
                HarmonyInstance,
                LoggerInstance.Msg,
                LoggerInstance.Error);
        }

        KratosLegSupport.Install(LoggerInstance.Msg);
        KratosCompanionStrength.Install(LoggerInstance.Msg);
        KratosLoreDamageProtection.Install(LoggerInstance.Msg);
        KratosBoothCompactStrength.Install(LoggerInstance.Msg);
        KratosWristCompactStrength.Install(LoggerInstance.Msg);
        KratosNpcKnockback.Install(LoggerInstance.Msg);
        OlympusTrainingDummy.Install(LoggerInstance.Msg);
        OlympusWeatherPointer.Install(LoggerInstance.Msg);
        OlympusWeatherSync.Install(LoggerInstance.Msg);
    }

    /// <summary>
    /// Runs after every mod has finished initializing, so these four install later than the rest.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        if (UnityEngine.Application.platform != UnityEngine.RuntimePlatform.Android)
            return;
        KratosFusionPlayerPunch.Install(LoggerInstance.Msg);
        KratosChaosBladeDamage.Install(LoggerInstance.Msg);
        KratosFusionPlayerKnockback.Install(LoggerInstance.Msg);
        KratosUphillProbe.Install(LoggerInstance.Msg);
    }

    public override void OnDeinitializeMelon()
    {
        // Uninstall is called for every add-on on every platform, including the Android-only ones.
        OlympusWeatherSync.Uninstall();
        OlympusWeatherPointer.Uninstall();
        OlympusTrainingDummy.Uninstall();
        KratosChaosBladeDamage.Uninstall();
        KratosFusionPlayerKnockback.Uninstall();
        KratosNpcKnockback.Uninstall();
        KratosUphillProbe.Uninstall();
        KratosFusionPlayerPunch.Uninstall();
        KratosWristCompactStrength.Uninstall();
        KratosBoothCompactStrength.Uninstall();
        KratosLoreDamageProtection.Uninstall();
        KratosLegSupport.Uninstall();
        KratosCompanionStrength.Uninstall();
        KratosPunchMod.UninstallPunchHooks(HarmonyInstance);
    }

    /// <summary>
    /// Only six of the add-ons are updated each frame.
    /// </summary>
    public override void OnUpdate()
    {
        KratosCompanionStrength.Update();
        KratosNpcKnockback.Update();
        KratosFusionPlayerKnockback.Update();
        OlympusTrainingDummy.Update();
        OlympusWeatherPointer.Update();
        OlympusWeatherSync.Update();
    }
}
