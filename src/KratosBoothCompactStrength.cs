/*
 * Rewrites the "Strength Upper:" and "Strength Lower:" rows of the avatar booth's stat chart label
 * into the form returned by KratosPunchMod.CompactStrength, but only for avatars that
 * KratosPunchMod.IsSupportedAvatar accepts. Harmony postfixes on AvatarsPanelView track which
 * body-mall panel is current and put the original text back when the panel changes, the selection
 * stops qualifying or the panel closes. A postfix on each step of the chart's update loop reads
 * the painted label, formats it once per distinct stock string, and writes the result. The label,
 * its stock text and the written text are kept together, so a restore happens only while the label
 * still shows what this code wrote.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace KratosPunchCompanion;

internal static class KratosBoothCompactStrength
{
    /// <summary>
    /// Harmony id for these patches, so UnpatchSelf removes only them.
    /// </summary>
    private const string HarmonyOwner = "examplemodder.kratos.boothcompactstrength";
    /// <summary>
    /// Matches a whole row, such as "Strength Upper: 12345.67". "label" keeps the prefix and
    /// spacing, and "value" allows up to 18 digits, an optional 1 or 2 digit fraction after '.' or
    /// ',', and a short exponent. The lookahead lets only spaces, tabs or a CR follow before the
    /// end of the line.
    /// </summary>
    private static readonly Regex Rows = new(
        "(?m)^(?<label>[ \\t]*Strength (?:Upper|Lower):[ \\t]*)(?<value>[0-9]{1,18}(?:[.,][0-9]{1,2})?(?:[eE][+-]?[0-9]{1,2})?)(?=[ \\t]*\\r?$)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Set only after every patch succeeds, so the postfix stays idle during a partial install.
    /// </summary>
    private static Harmony harmony;
    private static MethodInfo getChartLabel;
    private static Action<string> logger;
    private static AvatarsPanelView panel;
    /// <summary>
    /// The written label, its stock text and the written text are set together and cleared together
    /// by RestoreText.
    /// </summary>
    private static Component writtenLabel;
    private static PropertyInfo labelText;
    private static string originalText;
    private static string compactText;
    /// <summary>
    /// Memo of the last stock string and its formatted result, so a loop that repaints the same
    /// text runs the regex only once.
    /// </summary>
    private static string lastStockText;
    private static string lastFormattedText;
    private static bool warned;

    internal static void Install(Action<string> log)
    {
        // A second call is ignored while installed.
        if (harmony != null) return;
        logger = log;
        var owner = new Harmony(HarmonyOwner);
        try
        {
            // The label getter is found by reflection, and a missing member throws so the catch
            // rolls back.
            getChartLabel = AccessTools.PropertyGetter(typeof(SpiderChart), "statText")
                            ?? throw new MissingMemberException("SpiderChart", "statText");
            Patch(owner, typeof(AvatarsPanelView), "Activate", Array.Empty<Type>(), nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), "StatsDetailButton", new[] { typeof(int) }, nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), "SelectItem", new[] { typeof(int) }, nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), "BackButton", Array.Empty<Type>(), nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), "Deactivate", Array.Empty<Type>(), nameof(ClosePanel));
            Patch(owner, typeof(AvatarsPanelView), "OnDisable", Array.Empty<Type>(), nameof(ClosePanel));
            // MoveNext runs once per step of the chart's update loop, after the stock code has
            // painted the label.
            Patch(owner, typeof(SpiderChart._UpdateLoop_d__41), "MoveNext",
                Array.Empty<Type>(), nameof(AfterStockPaint));
            harmony = owner;
            log("Kratos Avatar Booth compact strength installed.");
        }
        catch (Exception error)
        {
            // Removes any patches applied before the failure.
            owner.UnpatchSelf();
            getChartLabel = null;
            Report(error);
        }
    }

    internal static void Uninstall()
    {
        // Runs before labelText is cleared, because RestoreText needs it to write back.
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

    private static void Patch(Harmony owner, Type type, string method, Type[] parameters, string postfix)
    {
        var original = AccessTools.DeclaredMethod(type, method, parameters)
                       ?? throw new MissingMethodException(type.FullName, method);
        // Priority.Last makes this postfix run after the other postfixes, so it sees their final
        // text.
        owner.Patch(original,
            postfix: new HarmonyMethod(typeof(KratosBoothCompactStrength), postfix) { priority = Priority.Last });
    }

    private static void ObservePanel(AvatarsPanelView __instance)
    {
        try
        {
            if (!__instance || !__instance.isBodyMall) return;
            // A different panel, or a selection that no longer qualifies, drops the previous write
            // before the panel is tracked.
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

    private static bool SelectedPreview(AvatarsPanelView view, SpiderChart chart)
    {
        // Requires the body-mall view, canvas and stats page to be active in the hierarchy, and
        // the chart to be the view's own.
        if (!chart || !view || !view.isBodyMall || !view.gameObject.activeInHierarchy
            || !view.canvas || !view.canvas.activeInHierarchy || !view.statsPage
            || !view.statsPage.activeInHierarchy || chart != view.spiderChart) return false;
        var selection = view.avatarSelection;
        var barcode = selection ? selection.Barcode : null;
        if (!KratosPunchMod.IsSupportedAvatar(barcode?.ID)) return false;
        var avatar = view.previewAvatar;
        var cache = view.cachedPreviews;
        // The preview must be the one the chart shows and the one cached for the selected barcode,
        // so a preview that is still loading or out of date is skipped.
        return avatar && avatar == chart.previewAvatar && cache != null
               && cache.TryGetValue(barcode, out var cachedAvatar) && avatar == cachedAvatar;
    }

    private static void AfterStockPaint(SpiderChart._UpdateLoop_d__41 __instance, bool __result)
    {
        try
        {
            var active = panel;
            if (harmony == null || active == null || !active) return;
            var chart = __instance.__4__this;
            if (!chart || chart != active.spiderChart) return;
            // A false result means the update loop has ended, so the write is undone.
            if (!__result || !SelectedPreview(active, chart)) { RestoreText(); return; }
            if (getChartLabel?.Invoke(chart, null) is not Component label || !label
                || !label.gameObject.activeInHierarchy) { RestoreText(); return; }
            // If the label instance has changed, the old label gets its text back first.
            if (writtenLabel && writtenLabel != label) RestoreText();

            // The cached property is reused while the label is still an instance of its declaring
            // type.
            if (labelText == null || labelText.DeclaringType?.IsInstanceOfType(label) != true)
                labelText = label.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (labelText?.PropertyType != typeof(string) || !labelText.CanRead
                || !labelText.CanWrite) throw new MissingMemberException(label.GetType().FullName, "text");
            var stock = (string)labelText.GetValue(label);
            // Skips overlong text, and skips a label that already shows this code's own output, so
            // the compact text is never formatted a second time.
            if (stock == null || stock.Length > 512 || label == writtenLabel
                && string.Equals(stock, compactText, StringComparison.Ordinal)) return;
            if (!string.Equals(stock, lastStockText, StringComparison.Ordinal))
            {
                lastFormattedText = FormatStockText(stock);
                lastStockText = stock;
            }
            var formatted = lastFormattedText;
            // No write when nothing matched and the formatted text equals the stock text.
            if (formatted == null || string.Equals(stock, formatted, StringComparison.Ordinal)) return;
            labelText.SetValue(label, formatted);
            writtenLabel = label;
            originalText = stock;
            compactText = formatted;
        }
        catch (Exception error)
        {
            RestoreText();
            Report(error);
        }
    }

    private static string FormatStockText(string stock) => Rows.Replace(stock, match =>
    {
        var value = match.Groups["value"].Value;
        var comma = value.Contains(',');
        // A comma decimal is parsed as a dot: "1234,5" becomes 1234.5. Text that fails to parse,
        // or gets a null compact value, is left unchanged.
        if (!float.TryParse(comma ? value.Replace(',', '.') : value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out var strength)) return match.Value;
        var compact = KratosPunchMod.CompactStrength(strength);
        if (compact == null) return match.Value;
        // Keeps the comma style: grouping commas become narrow no-break spaces, and the decimal
        // point becomes a comma.
        if (comma) compact = compact.Replace(",", "\u202F").Replace('.', ',');
        return match.Groups["label"].Value + compact;
    });

    private static void RestoreText()
    {
        var component = writtenLabel;
        var stock = originalText;
        var shown = compactText;
        // State is cleared before the write, so a setter that throws leaves nothing stale behind.
        writtenLabel = null;
        originalText = null;
        compactText = null;
        try
        {
            // The stock text goes back only if the label still shows the compact text, so newer
            // text from the game is not overwritten.
            if (component && labelText != null && string.Equals((string)labelText.GetValue(component), shown,
                    StringComparison.Ordinal)) labelText.SetValue(component, stock);
        }
        catch (Exception error) { Report(error); }
    }

    private static void Report(Exception error)
    {
        // Logs only the first failure until Uninstall resets the flag.
        if (warned) return;
        warned = true;
        logger?.Invoke("Kratos Avatar Booth compact strength unavailable: " + error.GetBaseException().Message);
    }
}
