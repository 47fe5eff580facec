/*
 * Holds one weather setting and checks each numeric field lies within its allowed range.
 */
namespace KratosPunchCompanion;

internal readonly record struct OlympusWeatherState(
    int Preset, bool Rain, bool Lightning, int Quality, int Rainfall, int Haze)
{
    internal bool Valid => Preset is >= 0 and < 4 && Quality is >= 0 and < 2 && Rainfall is >= 0 and < 3 && Haze is >= 0 and < 3;
}
