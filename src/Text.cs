/*
 * Holds every message the plugin shows, as constants and small formatting methods, with the game's
 * own phrases fetched through its localization by key.
 */
using BepInEx.Bootstrap;

namespace BUG_TerraGrid;

/// <summary>English messages; the game's own ones through its Chinese localization keys.</summary>
static class Text
{
    public const string SelectStart = "Click the first corner";
    public const string PitInSelection = "A Dark Fog base pit is in the selection; remove it with the normal foundation brush first.";
    public const string SelectFoundation = "Pick a foundation first.";

    public const string Cancelled = "Area painting cancelled.";
    public const string LeftPlanet = "Area painting stopped: you left the planet.";
    public const string Failed = "Area painting stopped; see the BepInEx log.";

    public const string LongPath = "long way around";
    public const string FixLevelsShort = "fixing locked levels";

    public static string LackOfItem => Localization.Translate("物品不足");
    public static string NotEnoughSoilPile => Localization.Translate("沙土不足");
    /// <summary>
    /// Appends a hint that points the player to the pending-tile squares.
    /// </summary>
    public static string OutOfRange => Localization.Translate("目标超出范围") + " — painting continues when you get close to the blue squares.";

    public static string Mode(bool on) => on ? "Area painting on" : "Area painting off";
    public static string Way(bool shortest) => shortest ? "Short way between corners" : "Long way around the planet";
    public static string FixLevels(bool on) => on ? "Locked terrain levels are lowered to the foundation" : "Locked terrain levels are left as they are";
    public static string Paused(bool paused) => paused ? "Area painting paused" : "Area painting resumed";
    public static string Selected(int columns, int rows, int count) => $"Selected: {columns} × {rows} ({count} tiles)";

    /// <summary>
    /// Integer percentage, 0 when total is 0. Example: 37 of 120 gives 30%.
    /// </summary>
    public static string Painting(int done, int total, bool paused) =>
        $"Painting: {done}/{total} ({(total > 0 ? done * 100 / total : 0)}%)" + (paused ? " (paused)" : "");

    public static string Complete(int tiles) => $"Area painting done: {tiles} tiles.";

    /// <summary>
    /// Adds the needed and held amounts to the game's message; the soil need is an estimate, shown
    /// with ≈.
    /// </summary>
    public static string LackOfItems(int need, int have) => $"{LackOfItem} — need {need}, have {have}.";
    public static string NotEnoughSoil(long need, long have) => $"{NotEnoughSoilPile} — need ≈{need}, have {have}.";
}
