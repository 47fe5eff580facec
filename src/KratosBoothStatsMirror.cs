  /*
   * Mirrors a worn avatar's live stats into the avatar booth's stats label by adding postfixes to
   * the booth panel's activate, stats-detail, select and deactivate methods and to the spider
   * chart's update coroutine. Every hook ends in Mirror. Mirror checks that the booth selection
   * and the worn avatar agree on a supported mode, finds a companion transform whose child objects
   * encode state flags and variables, and then rewrites only the number fields of the stock text.
   * Shared static fields record which label was written, its text beforehand and the text written,
   * so the stock text can be put back later. Install must succeed before any hook acts, and
   * Uninstall clears all of this state.
   */
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Globalization;
  using System.Reflection;
  using System.Text;
  using System.Text.RegularExpressions;
  using HarmonyLib;
  using Il2CppSLZ.Bonelab;
  using Il2CppSLZ.Marrow;
  using Il2CppSLZ.Marrow.Warehouse;
  using Il2CppSLZ.UI;
  using Il2CppSLZ.VRMK;
  using MelonLoader;
  using UnityEngine;
  using Avatar = Il2CppSLZ.VRMK.Avatar;

  namespace KratosPunchCompanion
  {
      internal static class KratosBoothStatsMirror
      {
          private const string HarmonyOwner = "norletec.kratos.boothstats";
          /// <summary>
          /// Matches one line break plus any blank lines and horizontal whitespace between rows, so
          /// both "\n" and "\r\n" layouts with empty separator lines are accepted.
          /// </summary>
          private const string NextRow = @"[ \t]*\r?\n(?:[ \t]*\r?\n)*[ \t]*";
          /// <summary>
          /// Requires exactly two fraction digits with a dot or comma, e.g. "12.50" or "12,50";
          /// DecimalRow keeps whichever separator was matched.
          /// </summary>
          private const string Decimal = @"[0-9]+[.,][0-9]{2}";
          /// <summary>
          /// Anchored with \A and \z, so the whole label must be these eight rows in this order,
          /// and any extra text makes FormatStockRows return null. The named groups supply the
          /// index and length of each number to replace.
          /// </summary>
          private static readonly Regex StockRows = new(
              @"\A[ \t]*Height:[ \t]*(?<cm>[0-9]+)[ \t]+cm[ \t]+(?<ft>[0-9]+)[ \t]+ft[ \t]+(?<in>[0-9]+)[ \t]+in" + NextRow +
              @"Mass:[ \t]*(?<mass>" + Decimal + @")[ \t]+kg" + NextRow +
              @"Agility:[ \t]*(?<agility>" + Decimal + @")[ \t]+Ns" + NextRow +
              @"Speed:[ \t]*(?<speed>" + Decimal + @")[ \t]+m/s" + NextRow +
              @"Strength Upper:[ \t]*(?<upper>" + Decimal + @")[ \t]*" + NextRow +
              @"Strength Lower:[ \t]*(?<lower>" + Decimal + @")[ \t]*" + NextRow +
              @"Vitality:[ \t]*(?<vitality>" + Decimal + @")[ \t]*" + NextRow +
              @"Intelligence:[ \t]*(?<intelligence>" + Decimal + @")[ \t\r\n]*\z",
              RegexOptions.CultureInvariant);
          /// <summary>
          /// Non-null only after every patch in Install applied, and every hook returns early while
          /// it is null.
          /// </summary>
          private static HarmonyLib.Harmony? harmony;
          private static Action<string>? log;
          private static MethodInfo? getChartLabel;
          /// <summary>
          /// Resolved lazily from the first label seen and cleared by RestoreNativeText, so it is
          /// looked up again for the next label.
          /// </summary>
          private static PropertyInfo? labelText;
          private static AvatarsPanelView? panel;
          private static Source? source;
          /// <summary>
          /// These three fields form one record of the last write: the label, the text it held
          /// before, and the text put there.
          /// </summary>
          private static Component? writtenLabel;
          private static string? nativeText;
          private static string? writtenText;
          /// <summary>
          /// Keeps Report to a single log line until Uninstall resets it.
          /// </summary>
          private static bool warned;

          public static void Install(Action<string> logger)
          {
              // A second call is ignored while patches are installed.
              if (harmony != null) return;
              log = logger;
              var owner = new HarmonyLib.Harmony(HarmonyOwner);
              try
              {
                  // Resolve the C# accessor from the generated proxy so every stock
                  // placement and native restoration writes the same label member.
                  getChartLabel = AccessTools.PropertyGetter(typeof(SpiderChart), nameof(SpiderChart.statText))
                      ?? throw new MissingMemberException(nameof(SpiderChart), nameof(SpiderChart.statText));
                  // All hooks are postfixes at Priority.Last, so they see the label after the
                  // stock code and other postfixes have written it.
                  Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.Activate), Type.EmptyTypes, nameof(ObservePanel));
                  Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.StatsDetailButton), new[] { typeof(int) }, nameof(ObservePanel));
                  Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.SelectItem), new[] { typeof(int) }, nameof(ObservePanel));
                  Patch(owner, typeof(AvatarsPanelView), nameof(AvatarsPanelView.Deactivate), Type.EmptyTypes, nameof(ObserveClose));
                  // Postfix on each step of the chart's update coroutine; __result is true while
                  // the coroutine has further steps.
                  Patch(owner, typeof(SpiderChart._UpdateLoop_d__41), nameof(SpiderChart._UpdateLoop_d__41.MoveNext), Type.EmptyTypes, nameof(AfterStockPaint));
                  harmony = owner;
                  logger("Kratos Body Mall stats mirror installed.");
              }
              catch (Exception e)
              {
                  // Any failed lookup or patch removes the patches already applied and leaves
                  // harmony null, so no half-installed set of hooks stays active.
                  owner.UnpatchSelf();
                  harmony = null;
                  logger("Kratos Body Mall stats mirror unavailable: " + e.GetBaseException().Message);
              }
          }

          public static void Uninstall()
          {
              // Stock text goes back before the patches are removed, while the cached label member
              // is still known.
              RestoreNativeText();
              panel = null; source = null;
              harmony?.UnpatchSelf(); harmony = null;
              getChartLabel = null; labelText = null; log = null; warned = false;
          }

          private static void Patch(HarmonyLib.Harmony owner, Type type, string name, Type[] arguments, string after)
          {
              // DeclaredMethod matches only a method declared on this type with exactly these
              // parameter types; a miss throws, and Install catches it.
              MethodInfo original = AccessTools.DeclaredMethod(type, name, arguments)
                  ?? throw new MissingMethodException(type.FullName, name);
              owner.Patch(original, postfix: new HarmonyMethod(typeof(KratosBoothStatsMirror), after) { priority = Priority.Last });
          }

          /// <summary>
          /// Ignores panels that are not the body mall. Switching to another panel restores the old
          /// label and drops the cached source before tracking the new one.
          /// </summary>
          private static void ObservePanel(AvatarsPanelView __instance)
          {
              if (harmony == null) return;
              try
              {
                  if (!__instance || !__instance.isBodyMall) return;
                  if (panel != __instance)
                  {
                      RestoreNativeText();
                      source = null;
                      panel = __instance;
                  }
                  // A hidden stats page means the label must show stock text again.
                  if (!StatsVisible(__instance))
                  {
                      RestoreNativeText();
                      source = null;
                  }
                  else
                  {
                      Mirror(__instance, __instance.spiderChart);
                  }
              }
              catch (Exception e) { RestoreNativeText(); Report(e); }
          }

          private static void ObserveClose(AvatarsPanelView __instance)
          {
              // Only the panel tracked by ObservePanel is closed out; other panels are ignored.
              if (panel != __instance) return;
              RestoreNativeText();
              panel = null; source = null;
          }

          /// <summary>
          /// The coroutine step may have just repainted the label with stock values, so Mirror
          /// re-applies the live ones after it.
          /// </summary>
          private static void AfterStockPaint(SpiderChart._UpdateLoop_d__41 __instance, bool __result)
          {
              AvatarsPanelView? current = panel;
              if (harmony == null || current == null) return;
              try
              {
                  SpiderChart chart = __instance.__4__this;
                  // Steps from charts other than the tracked panel's chart are skipped.
                  if (chart == null || chart != current.spiderChart) return;
                  // When the coroutine reports no further step or the page is hidden, the label is
                  // restored and the source dropped.
                  if (!__result || !StatsVisible(current))
                  {
                      RestoreNativeText();
                      source = null;
                      return;
                  }
                  Mirror(current, chart);
              }
              catch (Exception e) { RestoreNativeText(); Report(e); }
          }

          /// <summary>
          /// The panel, its canvas and its stats page must all be active in the hierarchy. The
          /// leading `view &amp;&amp;` uses Unity's object truth test, which is false for destroyed
          /// objects.
          /// </summary>
          private static bool StatsVisible(AvatarsPanelView view) => view && view.isBodyMall
              && view.gameObject.activeInHierarchy
              && view.canvas != null && view.canvas.activeInHierarchy
              && view.statsPage != null && view.statsPage.activeInHierarchy;

          private static void Mirror(AvatarsPanelView view, SpiderChart chart)
          {
              var rig = BoneLib.Player.RigManager;
              Avatar? avatar = rig != null ? rig.avatar : null;
              Barcode? chartAvatar = view.avatarSelection != null ? view.avatarSelection.Barcode : null;
              // Both the barcode ID and the title must match one of five entries; the result is
              // the mode string later compared with the companion's SelectedLevel record. For
              // example, the first ID with a different title gives null, and the text is restored.
              string? expectedMode = chartAvatar?.ID switch
              {
                  "NORLETEC.KratosPowerPlaytest.Avatar.KratosPowerPlaytest" when view.avatarSelection!.Title == "Kratos 1 Calm" => "1",
                  "NORLETEC.KratosPowerPlaytest.Avatar.Kratos2Angered" when view.avatarSelection!.Title == "Kratos 2 Angered" => "2",
                  "NORLETEC.KratosPowerPlaytest.Avatar.Kratos3SpartanFury" when view.avatarSelection!.Title == "Kratos 3 Spartan Fury" => "3",
                  "NORLETEC.KratosPowerPlaytest.Avatar.Kratos4GodOfWar" when view.avatarSelection!.Title == "Kratos 4 God of War" => "4",
                  "NORLETEC.KratosPowerPlaytest.Avatar.Kratos5LoreAccurate" when view.avatarSelection!.Title == "Kratos 5 Lore Accurate" => "5",
                  _ => null,
              };
              // Bails out when nothing is selected, no avatar is worn or it is inactive, the
              // avatar is marked dirty, the panel belongs to another rig, or the worn crate is not
              // supported.
              if (chart == null || expectedMode == null
                  || rig == null || avatar == null || !avatar || !avatar.gameObject.activeInHierarchy
                  || rig._avatarDirty || view.rigManager != rig
                  || !KratosPunchMod.IsSupportedAvatar(rig.AvatarCrate?.Barcode?.ID))
              {
                  RestoreNativeText();
                  source = null;
                  return;
              }

              // The cached source is rebuilt when the avatar, rig or physics rig changed or its
              // island transform was destroyed.
              if (source == null || source.Avatar != avatar || source.Rig != rig
                  || source.Physics != rig.physicsRig || !source.Island)
              {
                  source = FindSource(rig, avatar);
              }
              Source? current = source;
              // The booth selection must name the same mode the companion reports. With the
              // "Kratos 3 Spartan Fury" entry selected while SelectedLevel holds "2", the stock
              // text is restored.
              if (current == null || Record(current.Island, "SelectedLevel") != expectedMode
                  || !current.Island.gameObject.activeInHierarchy || !ValidReadout(current.Island))
              {
                  RestoreNativeText();
                  return;
              }
              // Reads the label through the getter resolved in Install.
              var owned = getChartLabel?.Invoke(chart, null) as Component;
              // An inactive label is left as it is, with nothing written and nothing restored.
              if (owned == null || !owned || !owned.gameObject.activeInHierarchy) return;
              // Moving to a new label first restores the previous one, so at most one label ever
              // holds written text.
              if (owned != writtenLabel) RestoreNativeText();
              labelText ??= owned.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
              // A label without a readable and writable string text property throws, and the
              // calling hook catches it.
              if (labelText?.PropertyType != typeof(string) || labelText.CanRead is not true || labelText.CanWrite is not true)
                  throw new MissingMemberException(owned.GetType().FullName, "text");

              string? stock = (string?)labelText.GetValue(owned);
              // If the label still shows what was written, its real stock text is nativeText;
              // otherwise the game has repainted and the current text is stock.
              string? restore = owned == writtenLabel && string.Equals(stock, writtenText, StringComparison.Ordinal)
                  ? nativeText : stock;
              RefreshSnapshot(current);
              // Formatting is cached per stock text and stats snapshot and recomputed only when
              // either changes.
              if (!string.Equals(restore, current.LastStockText, StringComparison.Ordinal))
              {
                  current.LastStockText = restore;
                  current.FormattedText = FormatStockRows(restore, current.Stats);
              }
              string? formatted = current.FormattedText;
              // Null means the stock text failed the pattern or length check, so stock text is
              // shown.
              if (formatted == null)
              {
                  RestoreNativeText();
                  return;
              }
              // The label already shows the live values, so nothing is written.
              if (string.Equals(stock, formatted, StringComparison.Ordinal)) return;

              // nativeText is replaced only when the label holds fresh stock text, so repeated
              // writes never store this code's own output as the original.
              if (owned != writtenLabel || !string.Equals(stock, writtenText, StringComparison.Ordinal))
                  nativeText = stock;
              labelText.SetValue(owned, formatted);
              writtenLabel = owned;
              writtenText = formatted;
          }

          /// <summary>
          /// Value equality on this record lets RefreshSnapshot detect any changed stat in one
          /// comparison.
          /// </summary>
          private readonly record struct LiveStats(
              float Height,
              float Mass,
              float Agility,
              float Speed,
              float Upper,
              float Lower,
              float Vitality,
              float Intelligence);

          /// <summary>
          /// Returns null when the physics rig is missing or destroyed or no companion island is
          /// found.
          /// </summary>
          private static Source? FindSource(RigManager rig, Avatar avatar)
          {
              PhysicsRig? physics = rig.physicsRig;
              if (physics == null || !physics) return null;
              Transform? island = KratosPunchMod.FindOwnedCleanupIsland(rig, avatar, physics);
              return island == null ? null : new Source(rig, avatar, physics, island);
          }

          private static void RefreshSnapshot(Source current)
          {
              // Throttles reads to one per half second (Frequency / 2 ticks). NextRead starts at
              // zero, so the first call always reads.
              long now = Stopwatch.GetTimestamp();
              if (now < current.NextRead) return;
              current.NextRead = now + Stopwatch.Frequency / 2;
              var avatar = current.Avatar;
              var sample = new LiveStats(
                  avatar.height, avatar.massTotal, avatar.agility, avatar.speed,
                  avatar.strengthUpper, avatar.strengthLower, avatar.vitality, avatar.intelligence);
              // An unchanged sample keeps the cache; any change clears both cached strings to
              // force a reformat.
              if (current.Stats == sample) return;
              current.Stats = sample;
              current.LastStockText = null;
              current.FormattedText = null;
          }

          /// <summary>
          /// Each flag is a child under "State/" whose activeSelf is its value, and every flag must
          /// equal the value given.
          /// </summary>
          private static bool ValidReadout(Transform island)
              => Flag(island, "OwnerValid", true) && Flag(island, "Ready", true)
                  && Flag(island, "SessionActive", true) && Flag(island, "SessionValid", true)
                  && Flag(island, "OwnReadValid", true) && Flag(island, "Busy", false)
                  && Flag(island, "DeathPending", false)
                  && Flag(island, "InternalHeightTransition", false);

          private static bool Flag(Transform island, string name, bool expected)
          {
              Transform? child = island.Find("State/" + name);
              // A missing child returns false, so an absent flag fails validation even where false
              // is expected.
              return child && child.gameObject.activeSelf == expected;
          }

          private static string? Record(Transform island, string name)
          {
              Transform? child = island.Find("Variables/" + name);
              // The variable's value is the name of the single child of "Variables/<name>"; zero
              // or several children give null.
              return child && child.childCount == 1 ? child.GetChild(0).name : null;
          }

          private static string? FormatStockRows(string? stock, LiveStats stats)
          {
              // Null or text over 512 characters is not formatted.
              if (stock == null || stock.Length > 512) return null;
              Match match = StockRows.Match(stock);
              if (!match.Success) return null;

              var output = new StringBuilder(stock);
              void DecimalRow(string name, float value)
              {
                  // Non-finite or negative values leave the stock number in place.
                  if (!float.IsFinite(value) || value < 0) return;
                  Group group = match.Groups[name];
                  string text = value.ToString("F2", CultureInfo.InvariantCulture);
                  // Keeps the stock separator: 3.5 becomes "3.50", then "3,50" when the matched
                  // group used a comma.
                  if (group.Value.Contains(',')) text = text.Replace('.', ',');
                  output.Remove(group.Index, group.Length).Insert(group.Index, text);
              }
              void WholeRow(string name, float value)
              {
                  Group group = match.Groups[name];
                  output.Remove(group.Index, group.Length).Insert(group.Index, value.ToString("F0", CultureInfo.InvariantCulture));
              }

              // Groups are replaced from last to first, so each Remove and Insert that changes the
              // length leaves earlier group indices valid.
              DecimalRow("intelligence", stats.Intelligence);
              DecimalRow("vitality", stats.Vitality);
              DecimalRow("lower", stats.Lower);
              DecimalRow("upper", stats.Upper);
              DecimalRow("speed", stats.Speed);
              DecimalRow("agility", stats.Agility);
              DecimalRow("mass", stats.Mass);
              // Height is read in metres and used only between 0 and 100. For 1.8: 180 cm, times
              // 0.39370078 gives 70.87 in, and divided by 12 gives 5.906. Flooring gives feet 5,
              // and floor(0.906 * 12) gives inches 10. Otherwise the height row is left unchanged.
              if (float.IsFinite(stats.Height))
              {
                  float metres = stats.Height;
                  if (metres > 0 && metres < 100)
                  {
                      float exactCentimetres = stats.Height * 100;
                      float totalFeet = exactCentimetres * 0.39370078f / 12;
                      float feet = MathF.Floor(totalFeet);
                      float inches = MathF.Floor((totalFeet - feet) * 12);
                      // Written in, ft, cm, from right to left within the first row, for the same
                      // index reason as above.
                      WholeRow("in", inches);
                      WholeRow("ft", feet);
                      WholeRow("cm", exactCentimetres);
                  }
              }
              return output.ToString();
          }

          private static void RestoreNativeText()
          {
              // The record is cleared before writing back, so it is used up even if the write
              // fails.
              Component? label = writtenLabel;
              string? text = nativeText;
              string? written = writtenText;
              writtenLabel = null; nativeText = null; writtenText = null;
              try
              {
                  // Writes back only if the label still shows the written text, so a repaint by
                  // the game is not overwritten.
                  if (label != null && label && labelText != null
                      && string.Equals((string?)labelText.GetValue(label), written, StringComparison.Ordinal))
                      labelText.SetValue(label, text);
              }
              catch (Exception e) { Report(e); }
              labelText = null;
          }

          private static void Report(Exception error)
          {
              if (warned) return;
              warned = true;
              log?.Invoke("Kratos Body Mall stats read skipped: " + error.GetBaseException().Message);
          }

          /// <summary>
          /// Caches one rig, avatar, physics rig and companion island, together with the last stats
          /// snapshot, the formatted text for the last stock text, and the next read time.
          /// </summary>
          private sealed class Source
          {
              public readonly RigManager Rig;
              public readonly Avatar Avatar;
              public readonly PhysicsRig Physics;
              public readonly Transform Island;
              public LiveStats Stats;
              public string? LastStockText;
              public string? FormattedText;
              public long NextRead;

              public Source(RigManager rig, Avatar avatar, PhysicsRig physics, Transform island)
              {
                  Rig = rig;
                  Avatar = avatar;
                  Physics = physics;
                  Island = island;
              }
          }
      }
  }
