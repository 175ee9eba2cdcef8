/*
 * Frees terrain points that hold the full modification level on a different height plane, just
 * before the reform tool flattens. Enter and Leave record which tool's DoFlattenExecute is
 * running. BeforeFlatten acts only on a FlattenTerrainReform call with that tool's centre. It
 * costs the flatten, releases nearby locked points, costs it again and charges or refunds the soil
 * difference. Released accumulates across calls and is logged and reset only when no paint job is
 * current.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BUG_TerraGrid
{
    /// <summary>
    /// Before the foundation tool flattens, releases the terrain points around it whose full modification level is stored
    /// on another plane than the one being flattened, so they are laid like natural ground; the soil bill is corrected
    /// by the difference this makes.
    /// </summary>
    [HarmonyPatch]
    internal static class LockedLevels
    {
        /// <summary>
        /// Which of the four planes above the surface the given centre lies on.
        /// </summary>
        public static int Plane(float centerMagnitude, float realRadius) =>
            Mathf.Clamp(Mathf.RoundToInt((centerMagnitude - 0.2f - realRadius) / 1.3333333f), 0, 3);

        /// <summary>
        /// Each modData byte holds two 4-bit entries. index &amp; 1 picks the nibble, and bits 2–3
        /// of that nibble give the plane. Index 5 reads byte 2 at bits 6–7.
        /// </summary>
        public static int PlaneOf(byte[] modData, int index) => modData[index >> 1] >> ((index & 1) << 2) + 2 & 3;

        /// <summary>
        /// Releases every point near the given ones that holds a full modification level on another plane than
        /// <paramref name="center"/>'s; returns how many were released.
        /// </summary>
        internal static int Release(PlanetData planet, Vector3[] points, int count, Vector3 center)
        {
            if (!Enabled || !planet.levelized || planet.data?.modData == null)
                return 0;

            var raw = planet.data;
            var vertices = raw.vertices;
            float real = planet.realRadius;
            int plane = Plane(center.magnitude, real);
            int stride = raw.stride, length = raw.dataLength, released = 0;
            // The neighbour window is wide enough, in grid steps, to cover the √ReachSquared reach
            // around each point, plus one. Example: radius 200, precision 200 gives a spacing of about
            // 1.57, so 2.83 / 1.57 rounds up to 2, plus 1, for a 7 × 7 window.
            int span = Mathf.CeilToInt(Mathf.Sqrt(ReachSquared) / (real * Mathf.PI / (planet.precision * 2f))) + 1;

            for (int i = 0; i < count; i++)
            {
                var point = points[i];
                int index = raw.QueryIndex(point);

                for (int di = -span; di <= span; di++)
                    for (int dj = -span; dj <= span; dj++)
                    {
                        int other = index + di * stride + dj;

                        // The unsigned compare rejects both negative and too-large indices in one
                        // test.
                        if ((uint)other >= (uint)length)
                            continue;
                        if ((vertices[other] * real - point).sqrMagnitude > ReachSquared)
                            continue;
                        // Only points at full level 3 on another plane are released. Setting a
                        // point's level to 0 makes later points fail this test, so no point is
                        // counted twice.
                        if (raw.GetModLevel(other) != 3 || PlaneOf(raw.modData, other) == plane)
                            continue;

                        planet.SetHeightMapModLevel(other, 0);
                        released++;
                    }
            }

            Released += released;

            return released;
        }


        internal static int Released;
        internal static bool Enabled { get; set; }

        /// <summary>
        /// The tool whose DoFlattenExecute is running; set only for the length of that call.
        /// </summary>
        [ThreadStatic] private static BuildTool_Reform _tool;

        [HarmonyPrefix, HarmonyPatch(typeof(BuildTool_Reform), "DoFlattenExecute")]
        private static void Enter(BuildTool_Reform __instance) => _tool = __instance;

        /// <summary>
        /// Runs on every exit, including exceptions.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(BuildTool_Reform), "DoFlattenExecute")]
        private static void Leave() => _tool = null;

        private const float ReachSquared = 8f;

        /// <summary>
        /// Releases the locked points under the tool's flatten before it runs and corrects the player's soil by the change in cost.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(PlanetFactory), "FlattenTerrainReform")]
        private static void BeforeFlatten(PlanetFactory __instance, Vector3 center, float radius, float fade0)
        {
            var tool = _tool;

            // Acts only inside a recorded DoFlattenExecute, and only for the flatten centred on
            // the tool's own centre point.
            if (!Enabled || tool == null || center != tool.reformCenterPoint)
                return;

            int cost = 0, gain = 0;

            __instance.ComputeFlattenTerrainReform(tool.cursorPoints, center, radius, tool.cursorPointCount, ref cost, ref gain, fade0, 1f);

            int released = Release(__instance.planet, tool.cursorPoints, tool.cursorPointCount, center);

            if (released == 0)
                return;

            int costAfter = 0, gainAfter = 0;

            __instance.ComputeFlattenTerrainReform(tool.cursorPoints, center, radius, tool.cursorPointCount, ref costAfter, ref gainAfter, fade0, 1f);

            // In sandbox mode the soil isn't corrected, matching the zero need that GameReform
            // uses there.
            bool sandbox = GameMain.data?.history != null && GameMain.data.history.HasFeatureKey(GameReform.SandboxKey) &&
                GameMain.sandboxToolsEnabled;

            if (!sandbox && tool.player != null)
            {
                // The net cost after the release against the net cost the game was charging for.
                long difference = (long)(costAfter - gainAfter) - (long)(cost - gain);

                // A positive difference takes soil and a negative one gives it back, with the
                // total floored at zero. Net 80 before and 110 after takes 30.
                if (difference != 0)
                    tool.player.SetSandCount(Math.Max(0, tool.player.sandCount - difference), ESandSource.Construction);
            }

            // While a paint job is current, Released keeps adding up across blocks and isn't
            // logged here.
            if (PaintJob.Current == null)
            {
                Plugin.Log?.LogInfo($"Locked terrain levels released: {released} points");
                Released = 0;
            }
        }
    }
}
