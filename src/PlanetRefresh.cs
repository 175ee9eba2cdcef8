/*
 * Holds back two game refresh calls while a painting block runs and replays them later. Defer sets
 * a per-thread flag around the paint; the Harmony prefixes see it, record the latest factory or
 * planet and skip the original. Flush replays them from the frame loop, at most every 0.5 s unless
 * forced.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BUG_TerraGrid;

/// <summary>
/// While a block is painted, the planet's heightmap render and land percentage are held back; they
/// run later, at most twice a second, or at once when the painting stops.
/// </summary>
[HarmonyPatch]
static class PlanetRefresh
{
    /// <summary>
    /// Thread-static so only calls made on the thread running Defer are held back.
    /// </summary>
    [ThreadStatic]
    private static bool _deferring;
    private static PlanetFactory _heightmap;
    private static PlanetData _land;
    private static float _flushedAt;

    internal static T Defer<T>(Func<T> body)
    {
        _deferring = true;
        try
        {
            return body();
        }
        finally
        {
            _deferring = false;
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.RenderLocalPlanetHeightmap))]
    static bool Heightmap(PlanetFactory __instance)
    {
        if (!_deferring)
            return true;
        // Only the latest instance is kept, so repeated calls during one block collapse into one.
        _heightmap = __instance;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(PlanetAlgorithm), nameof(PlanetAlgorithm.CalcLandPercent))]
    static bool Land(PlanetData _planet)
    {
        if (!_deferring)
            return true;
        _land = _planet;
        return false;
    }

    internal static bool Pending => _heightmap != null || _land != null;

    internal static void Discard()
    {
        _heightmap = null;
        _land = null;
    }

    internal static void Flush(bool now)
    {
        // Without now, a flush runs only once 0.5 s of unscaled time have passed since the last
        // one.
        if (!Pending || !now && Time.unscaledTime - _flushedAt < 0.5f)
            return;

        _flushedAt = Time.unscaledTime;
        PlanetFactory factory = _heightmap;
        PlanetData land = _land;
        // Cleared before replaying; Flush runs outside Defer, so the prefixes let the replayed
        // calls through.
        _heightmap = null;
        _land = null;

        if (factory != null && GameMain.isRunning)
        {
            if (factory.planet?.data != null && factory.planet.factory == factory)
                factory.RenderLocalPlanetHeightmap();
        }
        if (land != null)
        {
            if (land.type == EPlanetType.Gas || land.data != null)
                PlanetAlgorithm.CalcLandPercent(land);
        }
    }
}
