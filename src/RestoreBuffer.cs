/*
 * Grows the game's temporary reform index buffer before a terrain restore, so that it holds every
 * index passed in.
 */
using System;
using HarmonyLib;

namespace BUG_TerraGrid;

/// <summary>
/// Restoring terrain uses PlanetFactory.tmp_reform_indices as its buffer; an area can name more
/// tiles than it holds, so the buffer is grown before the restore.
/// </summary>
[HarmonyPatch]
static class RestoreBuffer
{
    [HarmonyPrefix, HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.ComputeRestoreTerrainReform))]
    static void Grow(PlanetFactory __instance, int[] reformIndices) => Fit(ref __instance.tmp_reform_indices, reformIndices.Length);

    /// <summary>
    /// Only grows: Array.Resize keeps the existing entries, and a null buffer stays null. Example:
    /// a 64-slot buffer for 100 indices becomes 100 slots.
    /// </summary>
    internal static void Fit(ref int[] buffer, int length)
    {
        if (buffer != null && buffer.Length < length)
            Array.Resize(ref buffer, length);
    }
}
