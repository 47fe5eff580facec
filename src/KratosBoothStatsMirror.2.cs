/*
 * Harmony postfixes on the avatar panel view and on the spider chart's update coroutine make the
 * chart's stat label show the current avatar's live stats instead of the stock numbers. This
 * happens only while one of five recognised avatar entries is highlighted and the stats page is
 * visible. Every postfix leads into Mirror, which checks the rig, the highlighted entry and a
 * readout object's state children, then rewrites only the numbers in the stock text. Static fields
 * hold the watched panel, a cached Source, and the label last written together with its native and
 * written text. Install must succeed before any postfix acts, and Uninstall puts the stock text
 * back and removes the patches.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.UI;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace KratosPunchCompanion;

/// <summary>
/// Shows the live avatar stats in the Body Mall stats label while a Kratos level is selected.
/// The stock text is restored in every other case.
/// </summary>
internal static class KratosBoothStatsMirror
{
    private const string HarmonyOwner = "norletec.kratos.boothstats";
    /// <summary>
    /// One line break plus any blank lines and surrounding spaces or tabs, so rows separated by
    /// extra empty lines still match.
    /// </summary>
    private const string NextRow = @"[ \t]*\r?\n(?:[ \t]*\r?\n)*[ \t]*";
    /// <summary>
    /// Either a dot or a comma separator with exactly two fraction digits, such as "72.50" or
    /// "72,50".
    /// </summary>
    private const string Decimal = @"[0-9]+[.,][0-9]{2}";
    /// <summary>
    /// Anchored at both ends, so the whole label must be exactly these eight rows; the named groups
    /// give each number's index and length for splicing, and any other layout fails the match and
    /// leaves the stock text.
    /// </summary>
    private static readonly Regex StockRows = new Regex(
        @"\A[ \t]*Height:[ \t]*(?<cm>[0-9]+)[ \t]+cm[ \t]+(?<ft>[0-9]+)[ \t]+ft[ \t]+(?<in>[0-9]+)[ \t]+in" + NextRow + @"Mass:[ \t]*(?<mass>" + Decimal + @")[ \t]+kg" + NextRow + @"Agility:[ \t]*(?<agility>" + Decimal + @")[ \t]+Ns" + NextRow + @"Speed:[ \t]*(?<speed>" + Decimal + @")[ \t]+m/s" + NextRow + @"Strength Upper:[ \t]*(?<upper>" + Decimal + @")" + NextRow + @"Strength Lower:[ \t]*(?<lower>" + Decimal + @")" + NextRow + @"Vitality:[ \t]*(?<vitality>" + Decimal + @")" + NextRow + @"Intelligence:[ \t]*(?<intelligence>" + Decimal + @")[ \t\r\n]*\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Non-null only after every patch has been applied; each postfix returns at once while it is
    /// null.
    /// </summary>
    private static HarmonyLib.Harmony harmony;
    private static Action<string> log;
    private static MethodInfo getChartLabel;
    private static PropertyInfo labelText;
    private static AvatarsPanelView panel;
    private static Source source;
    /// <summary>
    /// The label last overwritten, the text it showed before that write, and the text written;
    /// RestoreNativeText uses all three together.
    /// </summary>
    private static Component writtenLabel;
    private static string nativeText;
    private static string writtenText;
    /// <summary>
    /// Limits Report to one log line until Uninstall clears it.
    /// </summary>
    private static bool warned;

    public static void Install(Action<string> logger)
    {
        // A repeated call while installed is ignored.
        if (harmony != null) return;
        log = logger;
        var owner = new HarmonyLib.Harmony(HarmonyOwner);
        // Patches go onto a local owner that is stored only after all of them succeed, so a
        // missing member rolls back the patches already applied.
        try
        {
            // Bind stock getters only.
            getChartLabel = HarmonyLib.AccessTools.PropertyGetter(
                typeof(SpiderChart),
                "statText") ?? throw new MissingMemberException(nameof(SpiderChart), "statText");
            Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.Activate),
                [], nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.StatsDetailButton),
                [typeof(int)], nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.SelectItem),
                [typeof(int)], nameof(ObservePanel));
            Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.Deactivate),
                [], nameof(ObserveClose));
            // Postfix on the chart coroutine's MoveNext, so the mirror is reapplied after each
            // step in which the stock code may repaint the label.
            Patch(owner, typeof(SpiderChart._UpdateLoop_d__41), nameof(SpiderChart._UpdateLoop_d__41.MoveNext),
                [], nameof(AfterStockPaint));
            harmony = owner;
            logger("Kratos Body Mall stats mirror installed.");
        }
        catch (Exception error)
        {
            owner.UnpatchSelf();
            harmony = null;
            logger($"Kratos Body Mall stats mirror unavailable: {error.GetBaseException().Message}");
        }
    }

    public static void Uninstall()
    {
        // Runs before labelText is cleared, because restoring needs that property.
        RestoreNativeText();
        panel = null;
        source = null;
        harmony?.UnpatchSelf();
        harmony = null;
        getChartLabel = null;
        labelText = null;
        log = null;
        warned = false;
    }

    private static void Patch(
        HarmonyLib.Harmony owner,
        Type type,
        string name,
        Type[] arguments,
        string after)
    {
        var method = HarmonyLib.AccessTools.DeclaredMethod(type, name, arguments)
            ?? throw new MissingMethodException(type.FullName, name);
        var suffix = new HarmonyLib.HarmonyMethod(typeof(KratosBoothStatsMirror), after) { priority = 0 };
        owner.Patch(method, postfix: suffix);
    }

    /// <summary>
    /// Postfix for Activate, StatsDetailButton and SelectItem; only a body-mall panel is tracked.
    /// </summary>
    private static void ObservePanel(AvatarsPanelView __instance)
    {
        if (harmony == null) return;
        try
        {
            if (!__instance || !__instance.isBodyMall) return;
            // Switching to another panel instance restores the old label and drops the cached
            // source.
            if (panel != __instance)
            {
                RestoreNativeText();
                source = null;
                panel = __instance;
            }
            if (!StatsVisible(__instance))
            {
                RestoreNativeText();
                source = null;
                return;
            }
            Mirror(__instance, __instance.spiderChart);
        }
        catch (Exception error)
        {
            RestoreNativeText();
            Report(error);
        }
    }

    private static void ObserveClose(AvatarsPanelView __instance)
    {
        // Deactivate of any panel other than the tracked one is ignored.
        if (panel != __instance) return;
        RestoreNativeText();
        panel = null;
        source = null;
    }

    /// <summary>
    /// __result is false once the coroutine has finished, which restores the stock text.
    /// </summary>
    private static void AfterStockPaint(SpiderChart._UpdateLoop_d__41 __instance, bool __result)
    {
        // The update loop may still run after the view is deactivated or destroyed;
        // do not render the mirror once the loop has stopped.
        var view = panel;
        // Checks both a C# null and a destroyed Unity object.
        if (harmony == null || view == null || !view) return;
        try
        {
            var chart = __instance.__4__this;
            // Charts belonging to other views are ignored.
            if (!chart || chart != view.spiderChart) return;
            if (!__result || !StatsVisible(view))
            {
                RestoreNativeText();
                source = null;
                return;
            }
            Mirror(view, chart);
        }
        catch (Exception error)
        {
            RestoreNativeText();
            Report(error);
        }
    }

    private static bool StatsVisible(AvatarsPanelView view)
    {
        return view && view.isBodyMall &&
               view.gameObject.activeInHierarchy &&
               view.canvas && view.canvas.activeInHierarchy &&
               view.statsPage && view.statsPage.activeInHierarchy;
    }

    private static void Mirror(AvatarsPanelView view, SpiderChart chart)
    {
        var rig = BoneLib.Player.RigManager;
        var avatar = rig ? rig.avatar : null;
        var highlighted = view.avatarSelection;
        var highlightedID = highlighted ? highlighted.Barcode?.ID : null;
        // A level is chosen only when both the barcode ID and the title match one of the five
        // pairs; anything else gives null and restores the stock text.
        string level = highlightedID switch
        {
            "NORLETEC.KratosPowerPlaytest.Avatar.KratosPowerPlaytest"
                when highlighted.Title == "Kratos 1 Calm" => "1",
            "NORLETEC.KratosPowerPlaytest.Avatar.Kratos2Angered"
                when highlighted.Title == "Kratos 2 Angered" => "2",
            "NORLETEC.KratosPowerPlaytest.Avatar.Kratos3SpartanFury"
                when highlighted.Title == "Kratos 3 Spartan Fury" => "3",
            "NORLETEC.KratosPowerPlaytest.Avatar.Kratos4GodOfWar"
                when highlighted.Title == "Kratos 4 God of War" => "4",
            "NORLETEC.KratosPowerPlaytest.Avatar.Kratos5LoreAccurate"
                when highlighted.Title == "Kratos 5 Lore Accurate" => "5",
            _ => null
        };
        // The mirror also needs an active avatar, a rig whose avatar is not marked dirty, the
        // panel bound to this same rig, and a worn avatar crate the mod supports.
        if (!chart || level == null || !rig || avatar == null || !avatar || !avatar.gameObject.activeInHierarchy ||
            rig._avatarDirty || view.rigManager != rig ||
            !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
        {
            RestoreNativeText();
            source = null;
            return;
        }
        // The cached Source is rebuilt when the avatar, rig or physics rig changed or its island
        // was destroyed.
        if (source is not { } current ||
            current.Avatar != avatar || current.Rig != rig ||
            current.Physics != rig.physicsRig || !current.Island)
            source = FindSource(rig, avatar);
        // The readout's SelectedLevel must equal the highlighted level, and its island must be
        // active with every state flag as expected.
        if (source is not { } ready ||
            Record(ready.Island, "SelectedLevel") != level ||
            !ready.Island.gameObject.activeInHierarchy || !ValidReadout(ready.Island))
        {
            RestoreNativeText();
            return;
        }
        // A missing or inactive label is left untouched rather than restored.
        if (getChartLabel?.Invoke(chart, null) is not Component component || !component ||
            !component.gameObject.activeInHierarchy)
            return;
        // Moving to a different label restores the previous one first; that also clears labelText,
        // so the property is looked up again for this component.
        if (component != writtenLabel) RestoreNativeText();
        labelText ??= component.GetType().GetProperty(
            "text",
            BindingFlags.Instance | BindingFlags.Public);
        // The exception reaches the calling postfix, which restores the label and reports once.
        if (labelText?.PropertyType != typeof(string) || !labelText.CanRead || !labelText.CanWrite)
            throw new MissingMemberException(component.GetType().FullName, "text");
        string current_text = (string)labelText.GetValue(component);
        // If the label still shows our last write, the real stock text is the saved nativeText;
        // otherwise the game has repainted and current_text is the stock text.
        string native = component == writtenLabel &&
                        string.Equals(current_text, writtenText, StringComparison.Ordinal)
            ? nativeText
            : current_text;
        // RefreshSnapshot clears LastStockText when stats change, which forces the formatting
        // below to run again.
        RefreshSnapshot(ready);
        if (!string.Equals(native, ready.LastStockText, StringComparison.Ordinal))
        {
            ready.LastStockText = native;
            ready.FormattedText = FormatStockRows(native, ready.Stats);
        }
        string formatted = ready.FormattedText;
        if (formatted == null)
        {
            RestoreNativeText();
            return;
        }
        // Nothing is written when the label already shows the formatted text.
        if (string.Equals(current_text, formatted, StringComparison.Ordinal)) return;
        // The native text is recorded only when the label is not showing our previous write, so
        // our own output is never saved as stock.
        if (component != writtenLabel ||
            !string.Equals(current_text, writtenText, StringComparison.Ordinal))
            nativeText = current_text;
        labelText.SetValue(component, formatted);
        writtenLabel = component;
        writtenText = formatted;
    }

    private static Source FindSource(RigManager rig, Il2CppSLZ.VRMK.Avatar avatar)
    {
        var physics = rig.physicsRig;
        if (!physics) return null;
        if (KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics) is not { } island) return null;
        return new Source(rig, avatar, physics, island);
    }

    private static void RefreshSnapshot(Source current)
    {
        long now = Stopwatch.GetTimestamp();
        // NextRead starts at zero, so the first call always reads.
        if (now < current.NextRead) return;
        // Re-read the avatar stats at most twice a second.
        current.NextRead = now + Stopwatch.Frequency / 2;
        var avatar = current.Avatar;
        var stats = new LiveStats(
            avatar.height,
            avatar.massTotal,
            avatar.agility,
            avatar.speed,
            avatar.strengthUpper,
            avatar.strengthLower,
            avatar.vitality,
            avatar.intelligence);
        // Record-struct equality compares all eight floats; unchanged stats keep the cached
        // formatted text.
        if (current.Stats == stats) return;
        current.Stats = stats;
        current.LastStockText = null;
        current.FormattedText = null;
    }

    private static bool ValidReadout(Transform island)
    {
        // All eight state children must exist; Flag treats a missing child as failure.
        return Flag(island, "OwnerValid", true) && Flag(island, "Ready", true) &&
               Flag(island, "SessionActive", true) && Flag(island, "SessionValid", true) &&
               Flag(island, "OwnReadValid", true) && Flag(island, "Busy", false) &&
               Flag(island, "DeathPending", false) && Flag(island, "InternalHeightTransition", false);
    }

    /// <summary>
    /// A missing child returns false whatever is expected, so an absent "Busy" also fails the
    /// readout.
    /// </summary>
    private static bool Flag(Transform island, string name, bool expected)
    {
        var child = island.Find("State/" + name);
        return child && child.gameObject.activeSelf == expected;
    }

    /// <summary>
    /// The value is the name of the single child under Variables/name; zero or several children
    /// give null.
    /// </summary>
    private static string Record(Transform island, string name)
    {
        var child = island.Find("Variables/" + name);
        return child && child.childCount == 1 ? child.GetChild(0).name : null;
    }

    private readonly record struct LiveStats(
        float Height,
        float Mass,
        float Agility,
        float Speed,
        float Upper,
        float Lower,
        float Vitality,
        float Intelligence) : IEquatable<LiveStats>;

    /// <summary>
    /// Per-avatar cache tying the rig, avatar, physics rig and readout island to the latest stats
    /// and their formatted text.
    /// </summary>
    private sealed class Source(
        RigManager rig,
        Il2CppSLZ.VRMK.Avatar avatar,
        PhysicsRig physics,
        Transform island)
    {
        public readonly RigManager Rig = rig;
        public readonly Il2CppSLZ.VRMK.Avatar Avatar = avatar;
        public readonly PhysicsRig Physics = physics;
        public readonly Transform Island = island;
        public LiveStats Stats;
        public string LastStockText;
        public string FormattedText;
        public long NextRead;
    }

    // Only the numbers change; labels, units and spacing stay as the stock text has them.
    private static string FormatStockRows(string stock, LiveStats stats)
    {
        // Null, overlong or non-matching text returns null, and Mirror then restores the stock
        // label.
        if (stock == null || stock.Length > 512) return null;
        var matched = StockRows.Match(stock);
        if (!matched.Success) return null;
        var output = new StringBuilder(stock);
        // Groups are replaced from last to first in text order (intelligence back to cm), so
        // earlier indices stay valid while lengths change.
        ReplaceDecimal("intelligence", stats.Intelligence);
        ReplaceDecimal("vitality", stats.Vitality);
        ReplaceDecimal("lower", stats.Lower);
        ReplaceDecimal("upper", stats.Upper);
        ReplaceDecimal("speed", stats.Speed);
        ReplaceDecimal("agility", stats.Agility);
        ReplaceDecimal("mass", stats.Mass);
        // Height is scaled by 100 into cm; for example 1.8 gives 180 cm, 180 × 0.39370078 / 12 ≈
        // 5.906 ft, so 5 ft and floor(0.906 × 12) = 10 in.
        if (float.IsFinite(stats.Height) && stats.Height is > 0f and < 100f)
        {
            float cm = stats.Height * 100f;
            float totalFeet = cm * 0.39370078f / 12f;
            float feet = MathF.Floor(totalFeet);
            float inches = MathF.Floor((totalFeet - feet) * 12f);
            ReplaceInteger("in", inches);
            ReplaceInteger("ft", feet);
            ReplaceInteger("cm", cm);
        }
        return output.ToString();
        void ReplaceDecimal(string name, float value)
        {
            // A negative or non-finite stat leaves that row's stock number.
            if (!float.IsFinite(value) || value < 0f) return;
            var group = matched.Groups[name];
            string formatted = value.ToString("F2", CultureInfo.InvariantCulture);
            // Preserve a locale comma row, but update only its number.
            if (group.Value.Contains(',')) formatted = formatted.Replace('.', ',');
            output.Remove(group.Index, group.Length).Insert(group.Index, formatted);
        }
        void ReplaceInteger(string name, float value)
        {
            var group = matched.Groups[name];
            // "F0" rounds, so 180.4 cm becomes "180".
            output.Remove(group.Index, group.Length)
                .Insert(group.Index, value.ToString("F0", CultureInfo.InvariantCulture));
        }
    }

    private static void RestoreNativeText()
    {
        // State is cleared before writing, so a failed write still leaves nothing tracked.
        var component = writtenLabel;
        string original = nativeText;
        string rendered = writtenText;
        writtenLabel = null;
        nativeText = null;
        writtenText = null;
        try
        {
            // Writes the stock text back only if the label still shows our text, so a newer
            // repaint by the game is not overwritten.
            if (component != null && component && labelText != null &&
                string.Equals((string)labelText.GetValue(component), rendered, StringComparison.Ordinal))
                labelText.SetValue(component, original);
        }
        catch (Exception error) { Report(error); }
        // Cleared so the next Mirror resolves "text" again for whatever component type it meets.
        labelText = null;
    }

    private static void Report(Exception error)
    {
        // Only the first error is logged.
        if (warned) return;
        warned = true;
        log?.Invoke("Kratos Body Mall stats read skipped: " + error.GetBaseException().Message);
    }
}
