/*
 * Turns two cursor positions on a planet into a grid of build tiles, shows that grid as the reform
 * tool's brush, and paints it by running the game's own flatten and restore code one block at a
 * time. AreaGrid walks the tile rows between the two latitudes and, on each row, the columns along
 * the chosen arc of longitude. AreaTool takes over the tool's hover step while area mode is on. It
 * swaps its own buffers and brush size into the tool and gives them back in Release. GameReform
 * measures and applies blocks inside WithBrush, which saves the tool's state and restores it
 * whatever the body returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BUG_TerraGrid
{
    /// <summary>
    /// The game's grid of build tiles: five per longitude segment round each latitude ring.
    /// Two corners pick the whole tile grid between them.
    /// </summary>
    internal sealed class AreaGrid
    {
        /// <summary>
        /// Counts only rows that kept at least one tile, so the numbers stored in Rows run from 0
        /// to RowCount - 1 with no gaps.
        /// </summary>
        public int RowCount { get; private set; }
        /// <summary>
        /// The length of the widest kept row, not of the full latitude ring.
        /// </summary>
        public int ColumnCount { get; private set; }

        /// <summary>
        /// Tile centres on the surface.
        /// </summary>
        public readonly List<Vector3> Points = new List<Vector3>();

        /// <summary>
        /// The reform index of each tile; captured next to Points.
        /// </summary>
        public readonly List<int> Indices = new List<int>();

        /// <summary>
        /// Parallel to Points and Indices: the row and column of each tile. Columns are numbered
        /// after skipped tiles are dropped, so each row's columns run 0, 1, 2… with no gaps.
        /// </summary>
        public readonly List<int> Rows = new List<int>();
        public readonly List<int> Columns = new List<int>();

        /// <summary>
        /// EnsureReformData runs first because the index lookup and reformData.Length both read
        /// that data. Points are placed 0.2 above the planet's real radius.
        /// </summary>
        public void Select(PlanetData planet, Vector3 from, Vector3 to, bool shortWay)
        {
            PlatformSystem platform = planet.factory.platformSystem;
            platform.EnsureReformData();

            Select(planet.aux.mainGrid.segment, platform.latitudeCount, planet.realRadius + 0.2f, from, to, shortWay, (lat, lon) =>
                platform.GetReformIndexForSegment(lat, lon), platform.reformData.Length);
        }

        /// <summary>
        /// Clears every list and both counts first, so a selection that keeps no tiles leaves the
        /// grid empty. index maps a latitude and longitude in segment units to a reform index.
        /// Results outside 0..indexCount-1 drop the tile.
        /// </summary>
        internal void Select(int segment, int latitudeCount, float radius, Vector3 from, Vector3 to, bool shortWay,
            Func<float, float, int> index, int indexCount)
        {
            Points.Clear();
            Indices.Clear();
            Rows.Clear();
            Columns.Clear();
            RowCount = 0;
            ColumnCount = 0;

            // Longitudes as fractions of a turn. far is the eastward distance from a to b, wrapped
            // into 0..1.
            float a = Turn(from), b = Turn(to);
            float start = a, far = Mathf.Repeat(b - a, 1f);

            // Picks the arc that is walked. With shortWay, an eastward arc longer than half a turn
            // is swapped for the arc from b. Without it, an arc of half a turn or less is swapped.
            // Example: a = 0.1, b = 0.8 gives far = 0.7, so the short way starts at 0.8 and covers
            // 0.3. When both points share a longitude, the long way becomes a whole turn.
            if (far > 0.5f == shortWay)
            {
                start = b;
                far = 1f - far;
            }

            // Rows whose absolute latitude reaches latitudeCount, rounded down to a multiple of
            // ten, are skipped. For example, latitudeCount 1003 gives a limit of 1000.
            int limit = latitudeCount / 10 * 10;
            // Row latitudes are odd tenths of a segment, so neighbouring rows are 2 apart, which
            // is why the loop steps by 2.
            int first = OddTenth(Latitude(from, segment));
            int last = OddTenth(Latitude(to, segment));

            for (int lat = Math.Min(first, last); lat <= Math.Max(first, last); lat += 2)
            {
                if (Math.Abs(lat) >= limit)
                    continue;

                // Each latitude band has its own segment count, so rows nearer a pole can have
                // fewer tiles, five per segment.
                int steps = PlanetGrid.DetermineLongitudeSegmentCount(Math.Abs(lat) / 10, segment);
                int ring = steps * 5;
                int startColumn = Column(start, ring);
                // Counts the columns from the start column to the end column inclusive, wrapping
                // past the ring's end. With ring = 20, columns 18 to 2 give Mod(2 - 18, 20) + 1 =
                // 5.
                int count = Mod(Column(start + far, ring) - startColumn, ring) + 1;

                // An arc within one tile of a full turn takes the whole ring. Otherwise wrapping
                // could make the end column land just before the start and yield a count of 1.
                if (far * ring >= ring - 1)
                    count = ring;

                int column = 0;

                for (int i = 0; i < count; i++)
                {
                    // Converts the column back to an odd tenth centred on the ring. With ring =
                    // 10, columns 0..9 give -9, -7, …, 9, the inverse of Column.
                    int lon = 2 * Mod(startColumn + i, ring) + 1 - ring;
                    int reformIndex = index(lat / 10f, lon / 10f);

                    if (reformIndex < 0 || reformIndex >= indexCount)
                        continue;

                    // lat / 10 / segment and lon / 10 / steps are fractions of a turn, matching
                    // what Latitude and Turn divide by.
                    Points.Add(Surface(lat / 10f / segment, lon / 10f / steps, radius));
                    Indices.Add(reformIndex);
                    Rows.Add(RowCount);
                    Columns.Add(column++);
                }

                // A row where every tile was dropped doesn't take a row number.
                if (column == 0)
                    continue;

                RowCount++;
                ColumnCount = Math.Max(ColumnCount, column);
            }
        }

        /// <summary>
        /// Key of the size × size block of rows and columns the tile falls in.
        /// </summary>
        public long BlockKey(int i, int size) => (long)(Rows[i] / size) << 32 | (uint)(Columns[i] / size);

        /// <summary>
        /// Identifies the tile under a point, so cursor positions can be compared by tile.
        /// </summary>
        public static long TileKey(int segment, Vector3 p)
        {
            // Packs the point's odd-tenth latitude in the high 32 bits and its column in the low
            // bits. Two positions on the same tile therefore give the same key.
            int lat = OddTenth(Latitude(p, segment));
            int ring = PlanetGrid.DetermineLongitudeSegmentCount(Math.Abs(lat) / 10, segment) * 5;

            return (long)lat << 32 | (uint)Column(Turn(p), ring);
        }

        /// <summary>
        /// Longitude as a fraction of a turn in -0.5..0.5, measured with atan2(x, -z) so that it
        /// inverts Surface.
        /// </summary>
        private static float Turn(Vector3 p) => Mathf.Atan2(p.x, -p.z) / (2f * Mathf.PI);

        /// <summary>
        /// Latitude in segment units. The clamp keeps Asin inside its domain when rounding pushes
        /// the normalised y just past ±1.
        /// </summary>
        private static float Latitude(Vector3 p, int segment) => Mathf.Asin(Mathf.Clamp(p.normalized.y, -1f, 1f)) / (2f * Mathf.PI) * segment;

        /// <summary>
        /// Snaps a value in segments to the odd tenth of the tile it lies in. 0.34 becomes 3.4,
        /// which rounds to 3, already odd. 0.44 rounds to 4, which is even, so it falls back to
        /// floor 4 plus 1, giving 5. The sign is put back from the value itself.
        /// </summary>
        private static int OddTenth(float segments)
        {
            float odd = segments * 10f;
            float snapped = Mathf.Round(odd);
            int tenth = (int)Mathf.Abs(snapped);

            if (tenth % 2 != 1)
            {
                tenth = Mathf.FloorToInt(Mathf.Abs(odd));

                if (tenth % 2 != 1)
                    tenth++;
            }

            return odd >= 0 ? tenth : -tenth;
        }

        /// <summary>
        /// Shifts the turn to 0..1, scales it to the ring's segments centred on zero, snaps it to
        /// an odd tenth and maps it back with (x + ring - 1) / 2. For ring = 20 and turn 0: 0.5 × 4
        /// - 2 = 0 snaps to 1, giving column 10.
        /// </summary>
        private static int Column(float turn, int ring) =>
            Mod((OddTenth(Mathf.Repeat(turn + 0.5f, 1f) * ring / 5f - ring / 10f) + ring - 1) / 2, ring);

        /// <summary>
        /// A modulus that stays in 0..m-1 for negative x, so Mod(-3, 20) is 17.
        /// </summary>
        private static int Mod(int x, int m) => (x % m + m) % m;

        /// <summary>
        /// Inverse of Latitude and Turn, with y up and longitude 0 on the -z axis.
        /// </summary>
        private static Vector3 Surface(float latTurns, float lonTurns, float radius)
        {
            float lat = latTurns * 2f * Mathf.PI, lon = lonTurns * 2f * Mathf.PI;

            return new Vector3(Mathf.Cos(lat) * Mathf.Sin(lon), Mathf.Sin(lat), -Mathf.Cos(lat) * Mathf.Cos(lon)) * radius;
        }
    }

    /// <summary>
    /// Area mode of the foundation tool: two clicks pick the corners and the whole selection is painted in one job.
    /// </summary>
    [HarmonyPatch(typeof(BuildTool_Reform))]
    internal static class AreaTool
    {
        /// <summary>
        /// Reset to true by Release, so every new session starts on the shorter arc.
        /// </summary>
        public static bool ShortWay { get; set; } = true;

        /// <summary>
        /// One shared grid. Hover reselects it only when the key changes, and PaintJob.Start
        /// receives this same instance.
        /// </summary>
        private static readonly AreaGrid Area = new AreaGrid();

        /// <summary>
        /// Buffers lent to the tool as its cursor arrays. They are grown together in Show and kept
        /// between sessions.
        /// </summary>
        private static Vector3[] _points = new Vector3[20 * 20];
        private static int[] _indices = new int[20 * 20];
        private static BuildTool_Reform _tool;

        /// <summary>
        /// The tool's own arrays, held until Release hands them back.
        /// </summary>
        private static Vector3[] _savedPoints;
        private static int[] _savedIndices;

        /// <summary>
        /// _shownSize is the brush size area mode last wrote. A tool size that differs from it was
        /// set by the player while area mode was up.
        /// </summary>
        private static int _savedSize;
        private static int _shownSize;
        /// <summary>
        /// Forces the next Hover to push the grid into the tool again.
        /// </summary>
        private static bool _dirty = true;

        // The first corner, once clicked.
        private static Vector3? _corner;
        private static bool _on;
        /// <summary>
        /// Planet, corner tile, cursor tile and direction of the last selection. default means
        /// nothing is selected yet.
        /// </summary>
        private static (PlanetData, long, long, bool) _lastKey;

        /// <summary>
        /// Turning the mode off releases first, so the tool gets its buffers back before hovering
        /// stops.
        /// </summary>
        public static bool On
        {
            get => _on;
            set
            {
                if (!value)
                    Release();

                _on = value;
            }
        }

        /// <summary>
        /// Returning false skips the game's own brush update while area mode is on. Otherwise it
        /// would overwrite the cursor arrays Show filled.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("UpdateBrushMode")]
        private static bool UpdateBrushMode(BuildTool_Reform __instance, Vector3 currentCastPos)
        {
            if (!_on)
                return true;

            Hover(__instance, currentCastPos);
            return false;
        }

        /// <summary>
        /// Only the tool that area mode borrowed is released. Other instances are left alone.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("_OnClose")]
        private static void OnClose(BuildTool_Reform __instance)
        {
            if (ReferenceEquals(__instance, _tool))
                Release();
        }

        /// <summary>
        /// The preview ring is tool state, not mode state; it has to go with the tool, whether the tool closes or is freed.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("_OnFree")]
        private static void OnFree(BuildTool_Reform __instance)
        {
            if (ReferenceEquals(__instance, _tool))
                Release();
        }

        /// <summary>
        /// Runs once per frame in place of the brush update. It reselects, redraws, sets the cursor
        /// text and handles the two clicks.
        /// </summary>
        private static void Hover(BuildTool_Reform tool, Vector3 cursor)
        {
            // Switching to another tool instance releases the old one first. The new tool's arrays
            // and size are then saved before anything is lent to it.
            if (!ReferenceEquals(_tool, tool))
            {
                Release();

                _tool = tool;
                _savedPoints = tool.cursorPoints;
                _savedIndices = tool.cursorIndices;
                _savedSize = _shownSize = tool.brushSize;
            }

            // A brush size changed while area mode is up is the one to hand back.
            if (tool.brushSize != _shownSize)
                _savedSize = tool.brushSize;

            int segment = tool.planet.aux.mainGrid.segment;
            // Keyed by tile, not by position, so moving within one tile doesn't redo the
            // selection.
            var key = (tool.planet, AreaGrid.TileKey(segment, _corner ?? cursor), AreaGrid.TileKey(segment, cursor), ShortWay);

            if (!key.Equals(_lastKey))
            {
                // Before the first click, both corners are the cursor, which selects the single
                // tile under it.
                Area.Select(tool.planet, _corner ?? cursor, cursor, ShortWay);
                _lastKey = key;
                _dirty = true;
            }

            int size = Area.Points.Count;

            // The grid is pushed again when the selection changed, when something replaced the
            // tool's cursor array, or when its point count no longer matches.
            if (_dirty || !ReferenceEquals(tool.cursorPoints, _points) || tool.cursorPointCount != size)
                Show(tool, size, size > 0 ? Area.Points[size / 2] : cursor);

            string text = _corner == null ? Text.SelectStart : Text.Selected(Area.ColumnCount, Area.RowCount, size);

            if (!ShortWay)
                text += " — " + Text.LongPath;

            if (LockedLevels.Enabled)
                text += " — " + Text.FixLevelsShort;

            if (PaintJob.Current is PaintJob job)
                text = Text.Painting(job.Done, job.Total, PaintJob.Paused) + "\n" + text;

            tool.actionBuild.model.cursorText = text;
            UICursor.SetCursor(ECursor.Build);

            // Input over the UI is ignored. The corner is cleared only when PaintJob.Start accepts
            // the job, so a refused start keeps the first corner.
            if (VFInput._buildConfirm.onDown && !VFInput.onGUI)
            {
                if (_corner == null)
                    _corner = cursor;
                else if (PaintJob.Start(tool, Area, Brush.Capture(tool)))
                    _corner = null;
            }
        }

        /// <summary>
        /// The tool treats its cursor as a side × side square. The side is rounded up from the
        /// point count: 30 points give side 6 and 36 slots.
        /// </summary>
        private static void Show(BuildTool_Reform tool, int count, Vector3 center)
        {
            // A full square, padded with -1.
            int side = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
            int size = side * side;

            // Only _indices is checked, because both arrays are always replaced together at the
            // same size.
            if (_indices.Length < size)
            {
                _indices = new int[size];
                _points = new Vector3[size];
            }

            Area.Points.CopyTo(_points);
            Area.Indices.CopyTo(_indices);

            // Slots past the selection get -1 so the square holds no stale tiles.
            for (int i = count; i < size; i++)
                _indices[i] = -1;

            tool.cursorPoints = _points;
            tool.cursorIndices = _indices;
            tool.cursorPointCount = count;

            // The side is recorded in _shownSize as well, so Hover can tell this size from one the
            // player sets.
            tool.brushSize = _shownSize = side;
            tool.reformCenterPoint = center;
            _dirty = false;
        }

        /// <summary>
        /// Hands the tool back its own buffers and brush size.
        /// </summary>
        private static void Release()
        {
            _corner = null;
            _dirty = true;

            if (_tool != null)
            {
                // The size handed back is the one saved on capture, or the player's later change
                // if there was one.
                _tool.cursorPoints = _savedPoints;
                _tool.cursorIndices = _savedIndices;
                _tool.brushSize = _savedSize;
                _tool.cursorPointCount = 0;

                // Clears the returned index array so the tool shows no leftover cursor tiles.
                for (int i = 0; i < _tool.cursorIndices.Length; i++)
                    _tool.cursorIndices[i] = -1;
            }

            _tool = null;
            _savedPoints = null;
            _savedIndices = null;

            ShortWay = true;
            // A default key makes the next Hover reselect even when the cursor hasn't moved.
            _lastKey = default;
        }
    }

    /// <summary>
    /// What to do with the tiles: the tool's mode, colour, type, vein burying and foundation item at the time of the click.
    /// </summary>
    internal readonly struct Brush
    {
        public readonly int Mode;
        public readonly int Color;
        public readonly int Type;
        public readonly bool Bury;
        public readonly ItemProto Item;

        public Brush(int mode, int color, int type, bool bury, ItemProto item)
        {
            Mode = mode; Color = color; Type = type; Bury = bury; Item = item;
        }

        /// <summary>
        /// Taken at the second click, so a job paints with these settings even if the tool changes
        /// while it runs.
        /// </summary>
        public static Brush Capture(BuildTool_Reform tool) =>
            new Brush(tool.reformMode, tool.brushColor, tool.brushType, tool.buryVeins, tool.handItem);
    }

    /// <summary>
    /// Measures and applies the game's own foundation and restore executions over blocks of tiles.
    /// </summary>
    internal static class GameReform
    {
        /// <summary>
        /// Added to every block's reach in Center. Measure also uses it as the radius for each
        /// single tile in restore mode.
        /// </summary>
        private const float Radius = 0.990946f;
        private const float Fade = 3f;
        /// <summary>
        /// The reformMode value that this code treats as restoring terrain. Any other mode lays
        /// foundation.
        /// </summary>
        internal const int RestoreMode = 1;
        /// <summary>
        /// When this feature key is present and sandbox tools are enabled, the soil need is set to
        /// zero.
        /// </summary>
        internal const int SandboxKey = 1100001;

        /// <summary>
        /// Lazy lookups that are cached after the first try, even when nothing was found.
        /// </summary>
        private static bool _deliveryChecked;
        private static bool _architectChecked;
        private static Func<StorageComponent, int, int> _deliveryCount;
        private static FieldInfo _architectField;

        /// <summary>
        /// Members of the game's reform tool reached through reflection. PrepareCall and PitRef are
        /// faster typed forms of Prepare and Pit.
        /// </summary>
        private static readonly MethodInfo Prepare = AccessTools.Method(typeof(BuildTool_Reform), "PrepareBrushPoints");
        private static readonly MethodInfo Flatten = AccessTools.Method(typeof(BuildTool_Reform), "DoFlattenExecute");
        private static readonly MethodInfo Restore = AccessTools.Method(typeof(BuildTool_Reform), "DoRestoreExecute");
        private static readonly FieldInfo Pit = AccessTools.Field(typeof(BuildTool_Reform), "removeBasePitRuinId");
        private static readonly Action<BuildTool_Reform, Vector3> PrepareCall =
            AccessTools.MethodDelegate<Action<BuildTool_Reform, Vector3>>(Prepare);
        private static readonly AccessTools.FieldRef<BuildTool_Reform, int> PitRef = AccessTools.FieldRefAccess<BuildTool_Reform, int>(Pit);

        private static readonly FieldInfo Line = AccessTools.Field(typeof(BuildTool_Reform), "lineDrawingMode");
        private static readonly FieldInfo Package = AccessTools.Field(typeof(BuildTool), "tmpPackage");
        private static readonly MethodInfo HandCount = AccessTools.PropertySetter(typeof(Player), nameof(Player.inhandItemCount));
        private static readonly MethodInfo HandInc = AccessTools.PropertySetter(typeof(Player), nameof(Player.inhandItemInc));

        /// <summary>
        /// Scratch cursor arrays that WithBrush lends to the tool while it snaps one point at a
        /// time.
        /// </summary>
        private static Vector3[] _scratchPoints = new Vector3[30 * 30];
        private static int[] _scratchIndices = new int[30 * 30];

        /// <summary>
        /// Counts the tiles in the blocks and the soil they need; returns a message when the job cannot run, otherwise null.
        /// </summary>
        internal static string Measure(BuildTool_Reform tool, Brush brush, List<List<Vector3>> blocks, out int tiles, out long sand)
        {
            // Every point is snapped with a one-tile brush. In restore mode each tile is costed on
            // its own. In foundation mode, each block's snapped points are costed together by one
            // flatten, as Apply will run it.
            Player player = tool.player;
            long cost = 0, gain = 0;
            int count = 0, items = 0;
            var snapped = new List<Vector3>();

            string error = WithBrush<string>(tool, brush, () =>
            {
                foreach (var block in blocks)
                {
                    snapped.Clear();

                    foreach (var p in block)
                    {
                        Snap(tool, p);

                        // A nonzero pit id after snapping stops the whole measurement with the pit
                        // message.
                        if (PitRef(tool) != 0)
                            return Text.PitInSelection;
                        // Snap leaves index -1 when the point is off the grid, so that tile isn't
                        // counted.
                        if (tool.cursorIndices[0] < 0)
                            continue;

                        count++;

                        if (brush.Mode == RestoreMode)
                        {
                            int pointCost = 0, pointGain = 0;
                            Compute(tool, Radius, ref pointCost, ref pointGain);
                            cost += pointCost;
                            gain += pointGain;
                        }
                        else
                        {
                            // One foundation item is counted for every snapped point.
                            items += tool.cursorPointCount;

                            for (int i = 0; i < tool.cursorPointCount; i++)
                                snapped.Add(tool.cursorPoints[i]);
                        }
                    }

                    // One flatten cost per block, using the same centre and radius as Apply's
                    // Center call.
                    if (snapped.Count > 0)
                    {
                        var center = Center(block, out var radius);
                        int blockCost = 0, blockGain = 0;

                        tool.factory.ComputeFlattenTerrainReform(snapped.ToArray(), center, radius, snapped.Count, ref blockCost, ref blockGain, Fade, 1f);
                        cost += blockCost;
                        gain += blockGain;
                    }
                }

                return null;
            });

            tiles = count;
            sand = 0;

            // With no error and zero tiles this returns null with sand 0, so an empty selection
            // isn't refused here.
            if (error != null || count == 0)
                return error;

            if (brush.Mode == RestoreMode)
            {
                // Net soil for a restore. It can be negative, and then the soil check below always
                // passes.
                sand = cost - gain;
            }
            else
            {
                if (brush.Item == null)
                    return Text.SelectFoundation;

                int id = brush.Item.ID;

                // The item check is skipped when the field found by IsArchitectMode is true. The
                // soil check still runs.
                if (!IsArchitectMode())
                {
                    // Items in the hand count only when they are the foundation item itself.
                    int have = ItemCount(player, id) + (player.inhandItemId == id ? player.inhandItemCount : 0);

                    if (have < items)
                        return Text.LackOfItems(items, have);
                }

                // The long totals are clamped to int for the game's call. The tool's tmpPackage is
                // refreshed from the inventory first, as Apply does before the same call.
                sand = WithHandGuard<long>(player, id, () =>
                {
                    CopyPackage(tool);
                    return tool.GetNeedSandCountByInc(id, items, Clamp(cost), Clamp(gain));
                });

                if (GameMain.data.history.HasFeatureKey(SandboxKey) && GameMain.sandboxToolsEnabled)
                    sand = 0;
            }

            // Compares the soil need with the player's soil count. A negative need never fails.
            if (sand > player.sandCount)
                return Text.NotEnoughSoil(sand, player.sandCount);

            return null;
        }

        /// <summary>
        /// Lays foundation on, or restores, every tile of one block in a single execution of the game's own method.
        /// </summary>
        internal static bool Apply(BuildTool_Reform tool, Brush brush, List<Vector3> block) =>
            WithBrush<bool>(tool, brush, () =>
            {
                // Snaps every point with the one-tile brush and collects the indices and points.
                // All of them are then lent to the tool as one square brush, so the game runs a
                // single flatten or restore for the block.
                var points = new List<Vector3>(block.Count);
                var indices = new List<int>(block.Count);

                foreach (var p in block)
                {
                    Snap(tool, p);

                    // A pit aborts the block with a tip and returns false, before anything has
                    // been changed.
                    if (PitRef(tool) != 0)
                    {
                        UIRealtimeTip.Popup(Text.PitInSelection, true, 0);
                        return false;
                    }

                    if (tool.cursorIndices[0] < 0)
                        continue;

                    indices.Add(tool.cursorIndices[0]);

                    for (int i = 0; i < tool.cursorPointCount; i++)
                        points.Add(tool.cursorPoints[i]);
                }

                // A block with no tiles on the grid counts as done.
                if (indices.Count == 0)
                    return true;

                // The arrays hold at least 100 slots, and enough for both the square of indices
                // and every point. For 7 indices and 7 points: side 3, size max(100, 9, 7) = 100.
                int side = (int)Math.Ceiling(Math.Sqrt(indices.Count));
                int size = Math.Max(100, Math.Max(side * side, points.Count));

                // Fresh arrays, not the scratch ones. WithBrush's finally puts the tool's own
                // arrays back afterwards.
                tool.cursorPoints = new Vector3[size];
                points.CopyTo(tool.cursorPoints);
                tool.cursorIndices = new int[size];

                for (int i = 0; i < size; i++)
                    tool.cursorIndices[i] = i < indices.Count ? indices[i] : -1;

                tool.cursorPointCount = points.Count;
                tool.brushSize = side;
                tool.reformCenterPoint = Center(block, out float radius);

                int cost = 0, gain = 0;
                // Uses the block's own radius from Center, not the fixed single-tile radius.
                Compute(tool, radius, ref cost, ref gain);

                if (brush.Mode == RestoreMode)
                    return Execute(tool, Restore, radius, cost - gain);

                if (brush.Item == null)
                    return false;

                Player player = tool.player;
                int id = brush.Item.ID;

                // Inside the guard, a hand holding another item reads as 0, so only matching hand
                // items reduce the amount TopUp fetches. For example, 50 points with 20 in hand
                // means 30 are needed in the inventory.
                return WithHandGuard<bool>(player, id, () =>
                {
                    TopUp(player, id, tool.cursorPointCount - player.inhandItemCount);

                    // Checked after the top-up. A shortfall shows a tip and fails the block.
                    if (NativeCount(player, id) + player.inhandItemCount < tool.cursorPointCount)
                    {
                        UIRealtimeTip.Popup(Text.LackOfItem, true, 1);
                        return false;
                    }

                    CopyPackage(tool);
                    int need = tool.GetNeedSandCountByInc(id, tool.cursorPointCount, cost, gain);

                    if (GameMain.data.history.HasFeatureKey(SandboxKey) && GameMain.sandboxToolsEnabled)
                        need = 0;

                    return Execute(tool, Flatten, radius, need);
                });
            });

        /// <summary>
        /// Forces DeliveryCount to look for the transpiler again on its next call.
        /// </summary>
        internal static void InvalidateDeliveryCache()
        {
            _deliveryChecked = false;
            _deliveryCount = null;
        }

        /// <summary>
        /// Scans the loaded assemblies once for a type by name and reads its static bool field. A
        /// missing type or a field of another type reads as false.
        /// </summary>
        private static bool IsArchitectMode()
        {
            if (!_architectChecked)
            {
                _architectChecked = true;

                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = assembly.GetType("DeliverySlotsTweaks.DeliveryPackagePatch", false);

                    if (type != null)
                    {
                        _architectField = type.GetField("architectMode", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        break;
                    }
                }
            }

            return _architectField != null && _architectField.FieldType == typeof(bool) && (bool)_architectField.GetValue(null);
        }

        /// <summary>
        /// The item count another plugin's transpiler puts into the flatten, if there is one.
        /// </summary>
        private static Func<StorageComponent, int, int> DeliveryCount()
        {
            if (!_deliveryChecked)
            {
                _deliveryChecked = true;

                // Searches the transpilers on DoFlattenExecute for a declaring type with a public
                // static GetItemCount(StorageComponent, int) that returns int. The first match
                // becomes the counter.
                var method = Harmony.GetPatchInfo(Flatten)?.Transpilers
                    .Select(p => p.PatchMethod.DeclaringType?.GetMethod("GetItemCount", BindingFlags.Static | BindingFlags.Public, null,
                        new[] { typeof(StorageComponent), typeof(int) }, null))
                    .FirstOrDefault(m => m != null && m.ReturnType == typeof(int));

                _deliveryCount = method != null
                    ? (Func<StorageComponent, int, int>)Delegate.CreateDelegate(typeof(Func<StorageComponent, int, int>), method)
                    : null;
            }

            return _deliveryCount;
        }

        /// <summary>
        /// Uses the found counter on the inventory if there is one, otherwise the inventory's own
        /// count.
        /// </summary>
        private static int NativeCount(Player player, int itemId)
        {
            var count = DeliveryCount();

            if (count != null)
                return count(player.package, itemId);

            return player.package.GetItemCount(itemId);
        }

        internal static int ItemCount(Player player, int itemId)
        {
            int count = NativeCount(player, itemId);
            // The delivery package is added only when no transpiler counter was found and the
            // package is unlocked.
            DeliveryPackage delivery = DeliveryCount() == null ? player.deliveryPackage : null;

            return count + (delivery != null && delivery.unlocked ? delivery.GetItemCount(itemId) : 0);
        }

        /// <summary>
        /// Moves what the inventory lacks from the delivery package into it.
        /// </summary>
        private static void TopUp(Player player, int itemId, int need)
        {
            DeliveryPackage delivery = player.deliveryPackage;

            // Does nothing when a transpiler counter exists or the delivery package is missing or
            // locked.
            if (DeliveryCount() != null || delivery == null || !delivery.unlocked)
                return;

            // Only the shortfall in the inventory itself is fetched. missing starts at need minus
            // what the inventory already holds.
            int missing = need - player.package.GetItemCount(itemId);
            int inc = 0, remainInc = 0;

            while (missing > 0)
            {
                int id = itemId, taken = missing;

                delivery.TakeItems(ref id, ref taken, ref inc);

                // Stops when the delivery package hands back nothing or a different item.
                if (id != itemId || taken <= 0)
                    return;

                int added = player.package.AddItemStacked(itemId, taken, inc, ref remainInc);

                // What didn't fit in the inventory goes back to the delivery package, and the loop
                // ends.
                if (added < taken)
                {
                    delivery.AddItem(itemId, taken - added, remainInc, out _);
                    return;
                }

                missing -= added;
            }
        }

        /// <summary>
        /// Refuses with a tip when the need is more than the player's soil. Otherwise it calls the
        /// game's method with radius, need and true.
        /// </summary>
        private static bool Execute(BuildTool_Reform tool, MethodInfo action, float radius, int need)
        {
            if (tool.player.sandCount - need < 0)
            {
                UIRealtimeTip.Popup(Text.NotEnoughSoilPile, true, 0);
                return false;
            }

            action.Invoke(tool, new object[] { radius, need, true });
            return true;
        }

        private static void Compute(BuildTool_Reform tool, float radius, ref int cost, ref int gain)
        {
            if (tool.reformMode == RestoreMode)
            {
                // The restore computation takes the index count as brushSize squared, which
                // matches the square that Apply builds.
                tool.factory.ComputeRestoreTerrainReform(tool.cursorPoints, tool.cursorIndices, tool.brushSize * tool.brushSize,
                    tool.reformCenterPoint, radius, tool.cursorPointCount, ref cost, ref gain, Fade, 1f);
                return;
            }

            tool.factory.ComputeFlattenTerrainReform(tool.cursorPoints, tool.reformCenterPoint, radius, tool.cursorPointCount, ref cost, ref gain, Fade, 1f);
        }

        /// <summary>
        /// The block's centre on the surface and the radius that reaches every point of it.
        /// </summary>
        internal static Vector3 Center(List<Vector3> points, out float radius)
        {
            // Expects at least one point, because points[0] is read.
            Vector3 sum = Vector3.zero;

            foreach (var p in points)
                sum += p;

            // The mean direction is scaled to the first point's distance from the centre. If the
            // points sum to nearly zero, the first point is used as the centre.
            Vector3 center = sum.sqrMagnitude < 1e-8f ? points[0] : sum.normalized * points[0].magnitude;
            float reach = 0f;

            foreach (var p in points)
                reach = Math.Max(reach, (p - center).magnitude);

            // The farthest point's distance plus the single-tile radius, so the flatten reaches
            // every tile of the block.
            radius = reach + Radius;
            return center;
        }

        private static void CopyPackage(BuildTool_Reform tool)
        {
            var package = (StorageComponent)Package.GetValue(tool);

            // Replaces tmpPackage when it is missing or sized differently from the inventory, so
            // the grid copy below fits.
            if (package == null || package.size != tool.player.package.size)
            {
                package = new StorageComponent(tool.player.package.size);
                Package.SetValue(tool, package);
            }

            Array.Copy(tool.player.package.grids, package.grids, package.size);
        }

        /// <summary>
        /// Saturates instead of wrapping: any long above int.MaxValue becomes int.MaxValue.
        /// </summary>
        private static int Clamp(long value) => (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value));

        /// <summary>
        /// Runs body with the tool on a single-point scratch brush in the given mode, colour, type and item, with no line drawing,
        /// and hands the tool its own state back afterwards.
        /// </summary>
        private static T WithBrush<T>(BuildTool_Reform tool, Brush brush, Func<T> body)
        {
            // Saves everything the body may change, including the private line-drawing mode, so
            // the finally can restore all of it.
            var points = tool.cursorPoints; var indices = tool.cursorIndices;
            int count = tool.cursorPointCount, size = tool.brushSize; var center = tool.reformCenterPoint;
            int line = (int)Line.GetValue(tool);
            int mode = tool.reformMode, colour = tool.brushColor, type = tool.brushType;
            bool bury = tool.buryVeins;
            var item = tool.handItem;

            try
            {
                // Clears the scratch arrays on every use, so no points from an earlier call
                // remain.
                Array.Clear(_scratchPoints, 0, _scratchPoints.Length);

                for (int i = 0; i < _scratchIndices.Length; i++)
                    _scratchIndices[i] = -1;

                tool.cursorPoints = _scratchPoints;
                tool.cursorIndices = _scratchIndices;
                // Brush size 1 with line drawing off makes PrepareBrushPoints snap just the point
                // it is given.
                tool.brushSize = 1;
                Line.SetValue(tool, 0);

                tool.reformMode = brush.Mode;
                tool.brushColor = brush.Color;
                tool.brushType = brush.Type;
                tool.buryVeins = brush.Bury;
                tool.handItem = brush.Item;

                return body();
            }
            finally
            {
                // Runs even when the body returns early or throws, so the tool always gets back
                // its own buffers, point count, size, centre and settings.
                tool.cursorPoints = points; tool.cursorIndices = indices;
                tool.cursorPointCount = count; tool.brushSize = size; tool.reformCenterPoint = center;
                Line.SetValue(tool, line);
                tool.reformMode = mode; tool.brushColor = colour; tool.brushType = type;
                tool.buryVeins = bury;
                tool.handItem = item;
            }
        }

        /// <summary>
        /// The one invocation of PrepareBrushPoints; the first index is cleared first so a point off the grid reads as -1.
        /// </summary>
        private static void Snap(BuildTool_Reform tool, Vector3 point)
        {
            // PrepareCall may leave index 0 unchanged when the point isn't on the grid. Setting -1
            // first makes that case read as off-grid.
            tool.cursorIndices[0] = -1;
            PrepareCall(tool, point);
        }

        /// <summary>
        /// While the hand holds some other item, its count and increment are set to zero for the duration of the call
        /// and put back afterwards.
        /// </summary>
        private static T WithHandGuard<T>(Player player, int itemId, Func<T> body)
        {
            // No change is needed when the hand is empty or holds the item being placed.
            if (player.inhandItemId == itemId || player.inhandItemCount == 0)
                return body();

            int count = player.inhandItemCount, inc = player.inhandItemInc;

            HandCount.Invoke(player, new object[] { 0 });
            HandInc.Invoke(player, new object[] { 0 });

            try
            {
                return body();
            }
            finally
            {
                HandCount.Invoke(player, new object[] { count });
                HandInc.Invoke(player, new object[] { inc });
            }
        }
    }
}
