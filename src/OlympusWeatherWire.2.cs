/*
 * Turns weather state and command requests into pipe-separated text and back, rejecting text whose
 * field count, leading "1", hex widths or number ranges do not match. State messages carry a
 * revision and the weather values. Request messages carry a sender, nonce, sequence and command
 * number below 14. Requests decides which decoded requests to act on by remembering, for each
 * sender, the last nonce, sequence and accept time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace KratosPunchCompanion;

internal static class OlympusWeatherWire
{
    /// <summary>
    /// True only for exactly size characters, each a hex digit of either case.
    /// </summary>
    private static bool Hex(string value, int size) => value.Length == size && value.All(Uri.IsHexDigit);

    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None allows digits only, so signs, spaces and values above int.MaxValue fail to
    /// parse.
    /// </summary>
    private static bool Int(string value, out int result) => int.TryParse(
        value,
        NumberStyles.None,
        CultureInfo.InvariantCulture,
        out result);

    internal sealed record State(
        string Lobby,
        string Host,
        string Epoch,
        int Revision,
        OlympusWeatherState Weather)
    {
        internal string Encode() => string.Join("|", "1", Lobby, Host, Epoch, N(Revision),
            N(Weather.Preset), Weather.Rain ? "1" : "0", Weather.Lightning ? "1" : "0",
            N(Weather.Quality), N(Weather.Rainfall), N(Weather.Haze));

        /// <summary>
        /// Also requires the actual sender to be the named host, not just the text to say so.
        /// </summary>
        internal bool BelongsTo(string lobby, string host, string actualSender) =>
            Lobby == lobby && Host == host && actualSender == host;

        internal static bool TryDecode(string text, out State? state)
        {
            state = null;
            // Length is capped before Split to bound the work on oversized input.
            if (text == null || text.Length > 192)
                return false;

            string[] f = text.Split('|');
            if (f.Length != 11 || f[0] != "1" ||
                !Hex(f[1], 16) || !Hex(f[2], 16) || !Hex(f[3], 32) ||
                !Int(f[4], out int revision) || revision < 1 ||
                !Int(f[5], out int preset) ||
                f[6] is not ("0" or "1") || f[7] is not ("0" or "1") ||
                !Int(f[8], out int quality) || !Int(f[9], out int rainfall) ||
                !Int(f[10], out int haze))
                return false;

            OlympusWeatherState weather = new(
                preset, f[6] == "1", f[7] == "1", quality, rainfall, haze);
            // Ranges are checked after parsing, so a preset of "7" parses but is rejected here.
            if (!weather.Valid)
                return false;
            state = new State(f[1], f[2], f[3], revision, weather);
            return true;
        }
    }

    internal sealed record Request(
        string Lobby,
        string Sender,
        string Host,
        string Epoch,
        string Nonce,
        int Sequence,
        int Command)
    {
        internal string Encode() => string.Join("|", "1", Lobby, Sender, Host, Epoch, Nonce,
            N(Sequence), N(Command));

        internal static bool TryDecode(string text, out Request? request)
        {
            request = null;
            if (text == null || text.Length > 192)
                return false;
            string[] f = text.Split('|');
            if (f.Length != 8 || f[0] != "1" ||
                !Hex(f[1], 16) || !Hex(f[2], 16) || !Hex(f[3], 16) ||
                !Hex(f[4], 32) || !Hex(f[5], 32) || !Int(f[6], out int sequence) || sequence < 1 ||
                !Int(f[7], out int command) || command is < 0 or >= 14)
                return false;
            request = new Request(f[1], f[2], f[3], f[4], f[5], sequence, command);
            return true;
        }
    }

    internal sealed class Requests
    {
        /// <summary>
        /// Caps distinct senders; once full, unseen senders are refused until Clear.
        /// </summary>
        private const int MaxSenders = 32;
        private readonly Dictionary<string, (string Nonce, int Sequence, long Time)> seen = new(MaxSenders);
        internal int Count => seen.Count;

        internal bool Accept(Request request, string lobby, string host, string epoch,
            string actualSender, long now)
        {
            // Repeats the decoder's command and sequence checks, and rejects any request whose
            // sender is the host itself.
            if (request.Lobby != lobby || request.Host != host || request.Epoch != epoch ||
                request.Sender != actualSender || actualSender == host ||
                request.Command is < 0 or >= 14 ||
                request.Sequence < 1)
                return false;
            if (seen.TryGetValue(actualSender, out (string Nonce, int Sequence, long Time) entry))
            {
                // && binds before ||: reject a reused nonce whose sequence did not rise, or any
                // request under 160 units of now after the last accepted one; e.g. last at 1000,
                // new at 1100 is refused even with a fresh nonce.
                if (entry.Nonce == request.Nonce && request.Sequence <= entry.Sequence || now - entry.Time < 160)
                    return false;
            }
            else if (seen.Count >= MaxSenders)
                return false;
            // Overwrites with the latest accept, so the next request is compared to this one.
            seen[actualSender] = (request.Nonce, request.Sequence, now);
            return true;
        }

        internal void Clear() => seen.Clear();
    }
}
