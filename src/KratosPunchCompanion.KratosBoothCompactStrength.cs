/*
 * Hooks the avatar booth panel and its spider chart's update coroutine with Harmony postfixes.
 * After each step of the chart's own repaint, it rewrites the "Strength Upper:" and "Strength
 * Lower:" rows of the stat label into values from KratosPunchMod.CompactStrength. The panel
 * postfixes track which booth panel is current, and put the stock text back when that panel
 * changes, closes or stops showing a supported avatar's preview. Shared static fields record the
 * one label written, with its original and compact text, so a restore touches only text this code
 * wrote. Install must run first, and Uninstall restores the text and removes every patch.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppSLZ.VRMK;
using UnityEngine;
using System.Text.RegularExpressions;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace KratosPunchCompanion
{
    internal static class KratosBoothCompactStrength
    {
        private const string HarmonyOwner = "norletec.kratos.boothcompactstrength";
        /// <summary>
        /// Matches one row per line, for example "Strength Upper: 1250.5": an optional indent, the
        /// label, then up to 18 digits with an optional one- or two-digit fraction after "." or ","
        /// and an optional exponent. The lookahead lets only spaces, tabs and a CR follow, so
        /// "Strength Upper: 12 kg" is left alone.
        /// </summary>
        private static readonly Regex Rows = new Regex(
            @"(?m)^(?<label>[ \t]*Strength (?:Upper|Lower):[ \t]*)(?<value>[0-9]{1,18}(?:[.,][0-9]{1,2})?(?:[eE][+-]?[0-9]{1,2})?)(?=[ \t]*\r?$)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Non-null only after every patch succeeded, so it also serves as the installed flag for
        /// Install and AfterStockPaint.
        /// </summary>
        private static HarmonyLib.Harmony harmony;
        private static MethodInfo getChartLabel;
        private static Action<string> logger;
        private static AvatarsPanelView panel;
        /// <summary>
        /// Together with originalText and compactText, this describes the single write currently in
        /// effect, and RestoreText clears all three at once.
        /// </summary>
        private static Component writtenLabel;
        private static PropertyInfo labelText;
        private static string originalText;
        private static string compactText;
        /// <summary>
        /// Caches the last stock text and its formatted result, so the regex runs again only when
        /// the game paints different text.
        /// </summary>
        private static string lastStockText;
        private static string lastFormattedText;
        private static bool warned;

        internal static void Install(Action<string> log)
        {
            if (harmony != null) return;
            logger = log;
            // Patches go on a local instance and reach the field only after all of them succeed,
            // so a failure leaves nothing half patched.
            HarmonyLib.Harmony owner = new HarmonyLib.Harmony(HarmonyOwner);
            try
            {
                getChartLabel = AccessTools.PropertyGetter(typeof(SpiderChart), "statText")
                    ?? throw new MissingMemberException(nameof(SpiderChart), "statText");
                Patch(owner, typeof(AvatarsPanelView), "Activate", Type.EmptyTypes, nameof(ObservePanel));
                Patch(owner, typeof(AvatarsPanelView), "StatsDetailButton", new[] { typeof(int) }, nameof(ObservePanel));
                Patch(owner, typeof(AvatarsPanelView), "SelectItem", new[] { typeof(int) }, nameof(ObservePanel));
                Patch(owner, typeof(AvatarsPanelView), "BackButton", Type.EmptyTypes, nameof(ObservePanel));
                Patch(owner, typeof(AvatarsPanelView), "Deactivate", Type.EmptyTypes, nameof(ClosePanel));
                Patch(owner, typeof(AvatarsPanelView), "OnDisable", Type.EmptyTypes, nameof(ClosePanel));
                Patch(owner, typeof(SpiderChart._UpdateLoop_d__41), "MoveNext", Type.EmptyTypes, nameof(AfterStockPaint));
                harmony = owner;
                log("Kratos Avatar Booth compact strength installed.");
            }
            catch (Exception error)
            {
                owner.UnpatchSelf();
                getChartLabel = null;
                Report(error);
            }
        }

        internal static void Uninstall()
        {
            RestoreText();
            panel = null;
            harmony?.UnpatchSelf();
            harmony = null;
            getChartLabel = null;
            labelText = null;
            lastStockText = null;
            lastFormattedText = null;
            logger = null;
            warned = false;
        }

        private static void Patch(HarmonyLib.Harmony owner, Type type, string method, Type[] parameters, string postfix)
        {
            MethodInfo target = AccessTools.DeclaredMethod(type, method, parameters)
                ?? throw new MissingMethodException(type.FullName, method);
            // Priority.Last makes this postfix run after other postfixes on the same method.
            owner.Patch(target, postfix: new HarmonyLib.HarmonyMethod(typeof(KratosBoothCompactStrength), postfix) { priority = Priority.Last });
        }

        private static void ObservePanel(AvatarsPanelView __instance)
        {
            try
            {
                if (!__instance || !__instance.isBodyMall) return;
                // A different panel, or a selection that no longer passes SelectedPreview, drops
                // the compact text before this panel is tracked.
                if (panel != __instance || !SelectedPreview(__instance, __instance.spiderChart)) RestoreText();
                panel = __instance;
            }
            catch (Exception error) { Report(error); }
        }

        private static void ClosePanel(AvatarsPanelView __instance)
        {
            if (panel != __instance) return;
            RestoreText();
            panel = null;
        }

        /// <summary>
        /// Returns true only when the panel, its canvas and its stats page are active, the chart is
        /// the panel's own, and the selected crate's barcode is supported. The preview must also be
        /// both the chart's avatar and the cached preview for that barcode, so a chart still
        /// showing another avatar is not rewritten.
        /// </summary>
        private static bool SelectedPreview(AvatarsPanelView view, SpiderChart chart)
        {
            if (!chart || !view || !view.isBodyMall || !view.gameObject.activeInHierarchy
                || !view.canvas || !view.canvas.activeInHierarchy
                || !view.statsPage || !view.statsPage.activeInHierarchy
                || chart != view.spiderChart) return false;
            AvatarCrate selected = view.avatarSelection;
            Barcode barcode = selected ? selected.Barcode : null;
            if (!KratosPunchMod.IsSupportedAvatar(barcode?.ID)) return false;
            Avatar preview = view.previewAvatar;
            Il2CppSystem.Collections.Generic.Dictionary<Barcode, Avatar> cache = view.cachedPreviews;
            return preview && preview == chart.previewAvatar
                && cache != null && cache.TryGetValue(barcode, out Avatar cached) && preview == cached;
        }

        /// <summary>
        /// __result is false once the coroutine has finished, and in that case the text is
        /// restored.
        /// </summary>
        private static void AfterStockPaint(SpiderChart._UpdateLoop_d__41 __instance, bool __result)
        {
            try
            {
                AvatarsPanelView view = panel;
                if (harmony == null || view == null || !view) return;
                SpiderChart chart = __instance.__4__this;
                if (!chart || chart != view.spiderChart) return;
                if (!__result || !SelectedPreview(view, chart)) { RestoreText(); return; }
                if (getChartLabel?.Invoke(chart, null) is not Component exactLabel || exactLabel is null || !exactLabel
                    || !exactLabel.gameObject.activeInHierarchy) { RestoreText(); return; }
                if (writtenLabel && writtenLabel != exactLabel) RestoreText();
                // The text property is looked up again whenever the label is not an instance of
                // the cached property's declaring type.
                if (labelText?.DeclaringType?.IsInstanceOfType(exactLabel) != true)
                {
                    labelText = exactLabel.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                }
                if (labelText?.PropertyType != typeof(string) || !labelText.CanRead || !labelText.CanWrite)
                {
                    throw new MissingMemberException(exactLabel.GetType().FullName, "text");
                }

                string current = (string)labelText.GetValue(exactLabel);
                // Skips null text, text over 512 characters, and a label that still shows the
                // compact text written earlier.
                if (current == null || current.Length > 512
                    || (exactLabel == writtenLabel && string.Equals(current, compactText, StringComparison.Ordinal))) return;
                // When the game repaints the same stock text on every step, formatting runs only
                // once and the cached result is reused.
                if (!string.Equals(current, lastStockText, StringComparison.Ordinal))
                {
                    lastFormattedText = FormatStockText(current);
                    lastStockText = current;
                }
                string compact = lastFormattedText;
                // If no row matched, Regex.Replace returns text equal to the current text, so
                // nothing is written.
                if (compact is null || string.Equals(current, compact, StringComparison.Ordinal)) return;
                labelText.SetValue(exactLabel, compact);
                writtenLabel = exactLabel;
                // Records the stock text that was just replaced, which is what RestoreText will
                // put back.
                originalText = current;
                compactText = compact;
            }
            catch (Exception error) { RestoreText(); Report(error); }
        }

        private static string FormatStockText(string stock)
        {
            return Rows.Replace(stock, match =>
            {
                string source = match.Groups["value"].Value;
                bool grouped = source.Contains(',');
                // The comma is read as the decimal point, so "12,5" parses as 12.5.
                if (float.TryParse(grouped ? source.Replace(',', '.') : source,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float strength)
                    && KratosPunchMod.CompactStrength(strength) is string compact)
                {
                    // Keep the group separator without spending a character.
                    return match.Groups["label"].Value +
                        (grouped ? compact.Replace(",", "\u202F").Replace('.', ',') : compact);
                }
                // A row is left unchanged when parsing fails or CompactStrength returns no string.
                return match.Value;
            });
        }

        private static void RestoreText()
        {
            // The state fields are cleared before the label is touched, so a failing restore
            // cannot leave a stale record behind.
            Component written = writtenLabel;
            string original = originalText;
            string compact = compactText;
            writtenLabel = null;
            originalText = null;
            compactText = null;
            try
            {
                // The original text is written back only if the label still shows the compact
                // text, so text the game has since repainted is kept.
                if (written && labelText != null
                    && string.Equals((string)labelText.GetValue(written), compact, StringComparison.Ordinal))
                {
                    labelText.SetValue(written, original);
                }
            }
            catch (Exception error) { Report(error); }
        }

        private static void Report(Exception error)
        {
            // Only the first failure is logged, until Uninstall resets the flag.
            if (warned) return;
            warned = true;
            logger?.Invoke("Kratos Avatar Booth compact strength unavailable: " + error.GetBaseException().Message);
        }
    }
}
