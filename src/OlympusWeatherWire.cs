/*
 * Defines a pipe-separated text format, led by version "1", for the weather state a lobby host
 * broadcasts and for the command requests other members send, plus a per-sender filter for
 * incoming requests. Encode writes the fields in a fixed order, and TryDecode checks the field
 * count, hex ID lengths and integer ranges before it builds a record. Requests.Accept then matches
 * a decoded request against the current lobby, host, epoch and real sender, and records that
 * sender's nonce, sequence and time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace KratosPunchCompanion;

internal readonly record struct OlympusWeatherState(int Preset, bool Rain, bool Lightning, int Quality, int Rainfall, int Haze)
{
    /// <summary>
    /// Accepted ranges are Preset 0–3, Quality 0–1, and Rainfall and Haze 0–2.
    /// </summary>
    internal bool Valid => Preset is >=0 and <4 && Quality is >=0 and <2 && Rainfall is >=0 and <3 && Haze is >=0 and <3;
}

internal static class OlympusWeatherWire
{
    internal sealed record State(string Lobby, string Host, string Epoch, int Revision, OlympusWeatherState Weather)
    {
        internal string Encode() => string.Join("|", "1", Lobby, Host, Epoch, N(Revision),
            N(Weather.Preset), Weather.Rain ? "1" : "0", Weather.Lightning ? "1" : "0", N(Weather.Quality),
            N(Weather.Rainfall), N(Weather.Haze));
        /// <summary>
        /// The real sender must be the declared host, so a state relayed by any other member is
        /// refused even when its fields match.
        /// </summary>
        internal bool BelongsTo(string lobby, string host, string actualSender) => Lobby == lobby && Host == host && actualSender == host;
        internal static bool TryDecode(string? text, out State? state)
        {
            state = null;
            // Overlong text is refused before splitting.
            if (text == null || text.Length > 192) return false;
            var p = text.Split('|');
            // Field order matches Encode; out-of-range weather values pass this check and are
            // caught by Valid below.
            if (p.Length != 11 || p[0] != "1" || !Hex(p[1], 16) || !Hex(p[2], 16) || !Hex(p[3], 32)
                || !Int(p[4], out var revision) || revision < 1 || !Int(p[5], out var preset)
                || p[6] is not ("0" or "1") || p[7] is not ("0" or "1")
                || !Int(p[8], out var quality) || !Int(p[9], out var rainfall) || !Int(p[10], out var haze))
                return false;
            var w = new OlympusWeatherState(preset, p[6] == "1", p[7] == "1", quality, rainfall, haze);
            if (!w.Valid) return false;
            state = new State(p[1], p[2], p[3], revision, w);
            return true;
        }
    }

    internal sealed record Request(string Lobby, string Sender, string Host, string Epoch, string Nonce, int Sequence, int Command)
    {
        internal string Encode() => string.Join("|", "1", Lobby, Sender, Host, Epoch, Nonce, N(Sequence), N(Command));
        internal static bool TryDecode(string? text, out Request? request)
        {
            request = null;
            if (text == null || text.Length > 192) return false;
            var p = text.Split('|');
            // Command must be 0–13; a "1|" prefix with seven hex or number fields is required.
            if (p.Length != 8 || p[0] != "1" || !Hex(p[1], 16) || !Hex(p[2], 16) || !Hex(p[3], 16)
                || !Hex(p[4], 32) || !Hex(p[5], 32) || !Int(p[6], out var sequence) || sequence < 1
                || !Int(p[7], out var command) || command is < 0 or >= 14)
                return false;
            request = new Request(p[1], p[2], p[3], p[4], p[5], sequence, command);
            return true;
        }
    }

    internal sealed class Requests
    {
        const int MaxSenders = 32;
        readonly Dictionary<string, (string Nonce, int Sequence, long At)> seen = new(MaxSenders);
        internal int Count => seen.Count;
        internal bool Accept(Request request, string lobby, string host, string epoch, string actualSender, long now)
        {
            // The host cannot send requests to itself, and the declared sender must match the
            // transport sender.
            if (request.Lobby != lobby || request.Host != host || request.Epoch != epoch
                || request.Sender != actualSender || actualSender == host
                || request.Sequence < 1 || request.Command is < 0 or >= 14) return false;
            // A new sender is refused once 32 are tracked, until Clear runs.
            if (seen.TryGetValue(actualSender, out var prior))
            {
                // A repeated nonce with no higher sequence is refused, as is any request within
                // 160 units of the last accepted one; for example, prior At 1000 and now 1100 is
                // refused.
                if ((prior.Nonce == request.Nonce && request.Sequence <= prior.Sequence) || now - prior.At < 160) return false;
            }
            else if (seen.Count >= MaxSenders) return false;
            seen[actualSender] = (request.Nonce, request.Sequence, now);
            return true;
        }
        internal void Clear() => seen.Clear();
    }
    static bool Hex(string value, int size) => value.Length == size && value.All(Uri.IsHexDigit);
    static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// NumberStyles.None refuses signs and whitespace, so "-1" or " 5" fail.
    /// </summary>
    static bool Int(string value, out int result)
        => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result);
}
