/*
 * Shortens the strength numbers on the avatar's wrist stats text by patching the UnityEngine.UI
 * Text setter with a Harmony prefix, on Android only. The prefix rewrites only strings that begin
 * with the upper, lower and grip rows. It acts only on the Text at ValuesPath under an avatar that
 * has the release marker and passes IsSupportedAvatar, and it remembers the last rewrite as a
 * Publication. The same full string on the same rig, avatar and Text reuses the stored compact
 * form. Uninstall removes the patch and puts the full text back if the wrist still shows the
 * compact text.
 */
using System;
using System.Globalization;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.UI;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using static KratosPunchCompanion.KratosPunchMod;

namespace KratosPunchCompanion;

internal static class KratosWristCompactStrength
{
    private const string ReleaseMarker = "KratosNativeRelease";
    private const string ValuesPath = "KratosNativeMenuIntegration_DRAFT/KratosPowerMenu/KratosLiveStats/Values";
    private const string UpperLabel = "UPPER STR\n";
    private const string LowerLabel = "LOWER STR\n";
    private const string GripLabel = "GRIP\n";
    private const NumberStyles StrengthStyle = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;
    /// <summary>
    /// Non-null only while the patch is applied; the prefix leaves text untouched whenever it is
    /// null.
    /// </summary>
    private static Harmony? hooks;

    /// <summary>
    /// Records the full string that was replaced and its compact form, tied to the rig, avatar and
    /// Text it was written for.
    /// </summary>
    private sealed record Publication(RigManager Rig, Avatar Avatar, Text Values, string Full, string Compact);
    private static Publication? last;

    internal static void Install(Action<string> logger)
    {
        if (hooks != null || Application.platform != RuntimePlatform.Android) { return; }
        Harmony patches = new("norletec.kratos.wristcompactstrength");
        try
        {
            var setter = AccessTools.DeclaredMethod(typeof(Text), "set_text", new[] { typeof(string) });
            // Throws unless a void-returning setter is found, so the catch unpatches and logs
            // instead of patching something unexpected.
            if (setter?.ReturnType != typeof(void)) { throw new MissingMethodException("Expected the stock wrist text setter."); }
            patches.Patch(setter, prefix: new HarmonyMethod(typeof(KratosWristCompactStrength), nameof(BeforePublish)));
            hooks = patches;
            logger("Kratos compact wrist strength display is ready.");
        }
        catch (Exception error)
        {
            hooks = null;
            patches.UnpatchSelf();
            logger("Kratos compact wrist strength display is unavailable: " + error.GetBaseException().Message);
        }
    }

    internal static void Uninstall()
    {
        Harmony? patches = hooks;
        // Copies the fields, then clears them before unpatching, so a prefix that runs meanwhile
        // sees hooks as null and passes text through.
        Publication? owned = last;
        hooks = null;
        last = null;
        patches?.UnpatchSelf();
        try
        {
            RigManager? rig = Player.RigManager;
            // Restores only when the same rig and avatar are still current and the Text still
            // shows exactly this compact string, so a newer value is never overwritten.
            if (owned != null && rig && rig == owned.Rig
                && rig.avatar == owned.Avatar && owned.Values && owned.Values.text == owned.Compact)
            {
                owned.Values.text = owned.Full;
            }
        }
        catch { }
    }

    private static void BeforePublish(Text __instance, ref string __0)
    {
        // __0 is the string passed to set_text; replacing it through ref makes the setter store
        // the compact form instead.
        if (hooks == null || __0 == null || !__0.StartsWith(UpperLabel, StringComparison.Ordinal)) { return; }
        try
        {
            RigManager? rig = Player.RigManager;
            Avatar? avatar = rig ? rig.avatar : null;
            if (!rig || avatar == null || !avatar || rig._avatarDirty || !__instance) { return; }

            Publication? previous = last;
            bool sameOwnedText = previous != null && rig == previous.Rig
                && avatar == previous.Avatar && __instance == previous.Values;
            // Fast path: the Text already owned by this rig and avatar receives the same full
            // string again, so the stored compact form is reused without parsing.
            if (sameOwnedText && previous!.Full == __0) { __0 = previous.Compact; return; }

            string? compact = FormatRows(__0);
            if (compact == null) { return; }
            // The barcode, marker and path checks run only for a Text not already owned; an owned
            // Text with new numbers is reformatted and recorded directly.
            if (!sameOwnedText
                && (!IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID)
                    || !avatar.transform.Find(ReleaseMarker)
                    || __instance.transform != avatar.transform.Find(ValuesPath)))
            {
                return;
            }
            last = new Publication(rig, avatar, __instance, __0, compact);
            __0 = compact;
        }
        catch { }
    }

    /// <summary>
    /// Expects "UPPER STR\n&lt;a&gt;\nLOWER STR\n&lt;b&gt;\nGRIP\n…"; for "UPPER
    /// STR\n1,250.5\nLOWER STR\nabc\nGRIP\n40" only the upper value is compacted, "abc" stays, and
    /// the grip tail is copied unchanged.
    /// </summary>
    private static string? FormatRows(string value)
    {
        int upperStart = UpperLabel.Length;
        // The search starts right after the upper label, which the caller has already matched.
        int upperEnd = value.IndexOf('\n', upperStart);
        if (upperEnd < 0 || !value.AsSpan(upperEnd + 1).StartsWith(LowerLabel, StringComparison.Ordinal)) { return null; }
        int lowerStart = upperEnd + 1 + LowerLabel.Length;
        int lowerEnd = value.IndexOf('\n', lowerStart);
        if (lowerEnd < 0 || !value.AsSpan(lowerEnd + 1).StartsWith(GripLabel, StringComparison.Ordinal)) { return null; }

        var upper = value.AsSpan(upperStart, upperEnd - upperStart);
        var lower = value.AsSpan(lowerStart, lowerEnd - lowerStart);
        string? upperCompact = ParseStrength(upper);
        string? lowerCompact = ParseStrength(lower);
        // When neither row parses, null leaves the original string in place.
        if (upperCompact == null && lowerCompact == null) { return null; }
        return UpperLabel + (upperCompact ?? upper.ToString()) + "\n" + LowerLabel
            + (lowerCompact ?? lower.ToString()) + value[lowerEnd..];
    }

    /// <summary>
    /// Accepts only digits with a decimal point and thousands separators in the invariant culture;
    /// signs, spaces and exponents fail, leaving that row as written.
    /// </summary>
    private static string? ParseStrength(ReadOnlySpan<char> value) =>
        float.TryParse(value, StrengthStyle, CultureInfo.InvariantCulture, out float strength)
            ? CompactStrength(strength) : null;
}
