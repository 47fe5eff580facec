/*
 * Wires a set of static feature components into MelonLoader's lifecycle. It installs them at
 * initialization, some only on Android, runs five of them every frame, and uninstalls all of them
 * on shutdown. Each component gets a callback that forwards its messages to this mod's logger.
 * Only the punch hooks are handed the Harmony instance.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;

namespace KratosPunchCompanion
{
    public sealed class KratosPowerModesCompanion : MelonMod
    {
        public override void OnInitializeMelon()
        {
            // The punch hooks get both an info logger and an error logger, and are patched through
            // this mod's Harmony instance.
            if (Application.platform == RuntimePlatform.Android)
                KratosPunchMod.InstallPunchHooks(HarmonyInstance, msg => LoggerInstance.Msg(msg), msg => LoggerInstance.Error(msg));

            KratosLegSupport.Install(msg => LoggerInstance.Msg(msg));
            KratosLoreDamageProtection.Install(msg => LoggerInstance.Msg(msg));
            KratosBoothCompactStrength.Install(msg => LoggerInstance.Msg(msg));
            KratosWristCompactStrength.Install(msg => LoggerInstance.Msg(msg));
            KratosNpcKnockback.Install(msg => LoggerInstance.Msg(msg));
            OlympusTrainingDummy.Install(msg => LoggerInstance.Msg(msg));
            OlympusWeatherPointer.Install(msg => LoggerInstance.Msg(msg));
            OlympusWeatherSync.Install(msg => LoggerInstance.Msg(msg));
        }

        public override void OnLateInitializeMelon()
        {
            if (Application.platform != RuntimePlatform.Android) return;
            // These three components are installed in the late initialization phase, and likewise
            // only on Android.
            KratosFusionPlayerPunch.Install(msg => LoggerInstance.Msg(msg));
            KratosFusionPlayerKnockback.Install(msg => LoggerInstance.Msg(msg));
            KratosUphillProbe.Install(msg => LoggerInstance.Msg(msg));
        }

        public override void OnDeinitializeMelon()
        {
            // The uninstall calls run on every platform, so they are reached even when the
            // Android-only components were never installed. The punch hooks are removed last.
            OlympusWeatherSync.Uninstall();
            OlympusWeatherPointer.Uninstall();
            OlympusTrainingDummy.Uninstall();
            KratosFusionPlayerKnockback.Uninstall();
            KratosNpcKnockback.Uninstall();
            KratosUphillProbe.Uninstall();
            KratosFusionPlayerPunch.Uninstall();
            KratosWristCompactStrength.Uninstall();
            KratosBoothCompactStrength.Uninstall();
            KratosLoreDamageProtection.Uninstall();
            KratosLegSupport.Uninstall();
            KratosPunchMod.UninstallPunchHooks(HarmonyInstance);
        }

        public override void OnUpdate()
        {
            // Only these five of the installed components are driven each frame.
            KratosNpcKnockback.Update();
            KratosFusionPlayerKnockback.Update();
            OlympusTrainingDummy.Update();
            OlympusWeatherPointer.Update();
            OlympusWeatherSync.Update();
        }
    }
}
