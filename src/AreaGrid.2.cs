using System;
using System.Collections.Generic;
using UnityEngine;

namespace BUG_TerraGrid;

internal sealed class AreaGrid
{
    // Selects the reform tiles between two corners, row by row along lines of
    // latitude.
    public void Select(PlanetData planet, Vector3 from, Vector3 to, bool shortWay)
    {
        PlatformSystem platform = planet.factory.platformSystem;
        platform.EnsureReformData();
        Select(
            planet.aux.mainGrid.segment,
            platform.latitudeCount,
            planet.realRadius + 0.2f,
            from,
            to,
            shortWay,
            (lat, lon) => platform.GetReformIndexForSegment(lat, lon),
            platform.reformData.Length);
    }

    internal void Select(int segment, int latitudeCount, float radius,
                         Vector3 from, Vector3 to, bool shortWay,
                         Func<float, float, int> index, int indexCount)
    {
        Points.Clear();
        Indices.Clear();
        Rows.Clear();
        Columns.Clear();
        RowCount = 0;
        ColumnCount = 0;

        float turnFrom = Turn(from);
        float turnTo = Turn(to);
        float turnStart = turnFrom;
        float span = Mathf.Repeat(turnTo - turnFrom, 1f);
        // span is the eastward share of a turn from the first corner, in [0, 1). It flips when it
        // runs the unwanted way: corners at 0.1 and 0.8 give 0.7, so the short way starts at 0.8
        // and covers 0.3.
        if ((span > 0.5f) == shortWay)
        {
            // Sweep from the second corner instead, whichever way round.
            turnStart = turnTo;
            span = 1f - span;
        }

        // latitudeCount rounded down to tens: 205 gives 200.
        int ringTop = latitudeCount / 10 * 10;
        // Rows are odd tenths of a segment, so the loop steps by 2. For example, 1.23 segments
        // gives row 13.
        int latFrom = OddTenth(Latitude(from, segment));
        int latTo = OddTenth(Latitude(to, segment));
        for (int row = Math.Min(latFrom, latTo); row <= Math.Max(latFrom, latTo); row += 2)
        {
            if (Math.Abs(row) >= ringTop)
            {
                continue;   // no reform row this close to the pole
            }

            int ringSegment = PlanetGrid.DetermineLongitudeSegmentCount(Math.Abs(row) / 10, segment);
            int ring = ringSegment * 5;
            int start = Column(turnStart, ring);
            int wanted = Mod(Column(turnStart + span, ring) - start, ring) + 1;
            // A span this close to a full turn takes the whole ring, since the end column wraps
            // back onto the start and would give one column.
            if (span * ring >= ring - 1)
            {
                wanted = ring;
            }

            int kept = 0;
            for (int i = 0; i < wanted; i++)
            {
                int odd = 2 * Mod(start + i, ring) + 1 - ring;
                int vanilla = index(row / 10f, odd / 10f);
                // A tile with no reform slot takes no column, so each row's columns run 0, 1, 2
                // without gaps. A row with no tiles takes no row number.
                if (vanilla < 0 || vanilla >= indexCount)
                {
                    continue;
                }
                Points.Add(Surface(row / 10f / segment, odd / 10f / ringSegment, radius));
                Indices.Add(vanilla);
                Rows.Add(RowCount);
                Columns.Add(kept++);
            }

            if (kept > 0)
            {
                RowCount++;
                ColumnCount = Math.Max(ColumnCount, kept);
            }
        }
    }

    public long BlockKey(int i, int size)
    {
        // The row block goes in the high 32 bits and the column block in the low ones. The uint
        // cast keeps a column out of the high bits.
        return ((long)(Rows[i] / size) << 32) | (uint)(Columns[i] / size);
    }

    // The tile a ground point snaps to, by number rather than by float
    // comparison: two raycasts through the same vertex can return a hair apart.
    public static long TileKey(int segment, Vector3 p)
    {
        int lat = OddTenth(Latitude(p, segment));
        int ring = PlanetGrid.DetermineLongitudeSegmentCount(Math.Abs(lat) / 10, segment) * 5;
        return ((long)lat << 32) | (uint)Column(Turn(p), ring);
    }

    private static float Turn(Vector3 p)
    {
        // Turn 0 lies along -z, matching Surface at longitude 0.
        return Mathf.Atan2(p.x, -p.z) / (2f * Mathf.PI);
    }

    private static float Latitude(Vector3 p, int segment)
    {
        // The clamp keeps Asin defined when rounding pushes y past ±1. At 45° on segment 200, this
        // gives 0.125 turn, or 25 segments.
        return Mathf.Asin(Mathf.Clamp(p.normalized.y, -1f, 1f)) / (2f * Mathf.PI) * segment;
    }

    // The odd tenth nearest a latitude: the rounded value when it is odd,
    // otherwise the odd one found from below.
    private static int OddTenth(float segments)
    {
        // Never returns 0, because 0 becomes 1. For example, 13.6 rounds to 14, which is even, so
        // the floor 13 is used.
        float raw = segments * 10f;
        float rounded = Mathf.Round(raw);
        int odd = (int)Mathf.Abs(rounded);
        if (odd % 2 != 1)
        {
            odd = Mathf.FloorToInt(Mathf.Abs(raw));
            if (odd % 2 != 1)
            {
                odd++;
            }
        }
        return rounded >= 0f ? odd : -odd;
    }

    // The odd column nearest a longitude, inside a ring of `ring` columns.
    private static int Column(float turn, int ring)
    {
        // This is the inverse of Select's column centre 2c + 1 - ring. With ring 40, turn 0 gives
        // 0 segments, odd tenth 1 and column 20. Mod wraps the seam at half a turn.
        return Mod((OddTenth(Mathf.Repeat(turn + 0.5f, 1f) * ring / 5f - ring / 10f) + ring - 1) / 2, ring);
    }

    private static int Mod(int x, int m)
    {
        return (x % m + m) % m;
    }

    private static Vector3 Surface(float latTurns, float lonTurns, float radius)
    {
        float lat = latTurns * 2f * Mathf.PI;
        float lon = lonTurns * 2f * Mathf.PI;
        return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon),
                           Mathf.Sin(lat),
                           -Mathf.Cos(lat) * Mathf.Cos(lon)) * radius;
    }

    public readonly List<Vector3> Points = new List<Vector3>();
    public readonly List<int> Indices = new List<int>();
    public readonly List<int> Rows = new List<int>();     // parallel to Points/Indices
    public readonly List<int> Columns = new List<int>();
    public int RowCount { get; private set; }
    public int ColumnCount { get; private set; }
}
