/*
 * Stand-in for the game: a plain model of one planet (its tile grid and its terrain points with
 * levels and planes), the foundation tool, the player's items and soil, and the static game state.
 * The tool's flatten and restore do the real work on that model; the host builds the world, moves
 * the player and reads the counts kept here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EPlanetType { None, Gas }
public enum EObjectType { Entity }
public enum ESandSource { Construction }
public enum ECursor { Default, Build }

public class PlanetData
{
    public float realRadius;
    public int precision;
    public bool levelized;
    public EPlanetType type;
    public PlanetAuxData aux;
    public PlanetRawData data;
    public PlanetFactory factory;
    /// <summary>Dark Fog base pits: tile index to pit id.</summary>
    public readonly Dictionary<int, int> basePits = new();

    public PlanetData(float radius, bool levelized)
    {
        realRadius = radius;
        precision = (int)radius;
        this.levelized = levelized;
        aux = new PlanetAuxData { mainGrid = new PlanetGrid { segment = (int)radius } };
        data = new PlanetRawData(this);
        factory = new PlanetFactory(this);
    }

    /// <summary>Sets a terrain point's level, keeping its plane.</summary>
    public void SetHeightMapModLevel(int index, int level) => data.SetMod(index, level, data.GetModPlane(index));
}

public class PlanetAuxData
{
    public PlanetGrid mainGrid;
}

public class PlanetGrid
{
    public int segment;

    /// <summary>
    /// Longitude segments of a latitude band, fewer toward the poles, even and at least 2: the
    /// plugin centres a ring's columns on odd tenths, which needs an even ring.
    /// </summary>
    public static int DetermineLongitudeSegmentCount(int latitudeIndex, int segment) =>
        Math.Max(2, (int)Math.Round(segment * Math.Cos(latitudeIndex * 2.0 * Math.PI / segment) / 2) * 2);

    /// <summary>A point on the sphere from latitude and longitude as fractions of a turn; longitude 0 on -z.</summary>
    public static Vector3 Surface(double latTurns, double lonTurns, float radius)
    {
        double lat = latTurns * 2 * Math.PI, lon = lonTurns * 2 * Math.PI;
        return new Vector3((float)(Math.Cos(lat) * Math.Sin(lon)), (float)Math.Sin(lat), (float)(-Math.Cos(lat) * Math.Cos(lon))) * radius;
    }
}

/// <summary>The foundation tiles: rows of odd tenths of a segment, five tiles a segment round each row.</summary>
public class PlatformSystem
{
    public PlanetData planet;
    public int segment;
    /// <summary>Tenths of a segment from the equator to the last tile row.</summary>
    public int latitudeCount;
    /// <summary>A byte a tile: 0 natural, else the foundation's type and colour.</summary>
    public byte[] reformData;
    private readonly int[] _rowStart;

    public PlatformSystem(PlanetData planet)
    {
        this.planet = planet;
        segment = planet.aux.mainGrid.segment;
        latitudeCount = segment / 4 * 10;
        _rowStart = new int[latitudeCount + 1];
        for (int row = 0; row < latitudeCount; row++)
            _rowStart[row + 1] = _rowStart[row] + Ring(2 * row + 1 - latitudeCount);
    }

    private int Ring(int latTenths) => PlanetGrid.DetermineLongitudeSegmentCount(Math.Abs(latTenths) / 10, segment) * 5;

    public void EnsureReformData() => reformData ??= new byte[_rowStart[latitudeCount]];

    /// <summary>A tile centre, in segments, to its index; -1 off the grid.</summary>
    public int GetReformIndexForSegment(float latitude, float longitude)
    {
        int lat = (int)Math.Round(latitude * 10f), lon = (int)Math.Round(longitude * 10f);
        if ((lat & 1) == 0 || Math.Abs(lat) >= latitudeCount)
            return -1;
        int ring = Ring(lat), column = lon + ring - 1;
        if ((column & 1) != 0 || column < 0 || column / 2 >= ring)
            return -1;
        return _rowStart[(lat + latitudeCount - 1) / 2] + column / 2;
    }

    /// <summary>The tile under a point: its index (-1 off the grid) and its centre at the given radius.</summary>
    public int TileAt(Vector3 point, float radius, out Vector3 centre)
    {
        double latTurns = Math.Asin(Math.Clamp(point.normalized.y, -1f, 1f)) / (2 * Math.PI);
        int row = (int)Math.Floor((latTurns * segment * 10 + latitudeCount) / 2);
        centre = point;
        if (row < 0 || row >= latitudeCount)
            return -1;
        int lat = 2 * row + 1 - latitudeCount, ring = Ring(lat);
        double lonTurns = Math.Atan2(point.x, -point.z) / (2 * Math.PI);
        int column = (int)Math.Floor((lonTurns + 0.5) * ring) % ring;
        centre = PlanetGrid.Surface(lat / 10.0 / segment, (column + 0.5) / ring - 0.5, radius);
        return _rowStart[row] + column;
    }
}

/// <summary>
/// The terrain points: a latitude/longitude grid, stride points a row, spaced realRadius * pi /
/// (precision * 2). modData holds two 4-bit entries a byte: bits 0-1 the level, bits 2-3 the plane.
/// </summary>
public class PlanetRawData
{
    public Vector3[] vertices;
    public int stride;
    public int dataLength;
    public byte[] modData;
    private readonly PlanetData _planet;
    private readonly int _rows;

    public PlanetRawData(PlanetData planet)
    {
        _planet = planet;
        _rows = planet.precision * 2 + 1;
        stride = planet.precision * 4;
        dataLength = _rows * stride;
        vertices = new Vector3[dataLength];
        modData = new byte[(dataLength + 1) / 2];
        for (int row = 0; row < _rows; row++)
            for (int column = 0; column < stride; column++)
                vertices[row * stride + column] = PlanetGrid.Surface((double)row / (_rows - 1) / 2 - 0.25, (double)column / stride - 0.5, 1f);
    }

    private float Spacing => _planet.realRadius * Mathf.PI / (_planet.precision * 2f);

    /// <summary>The nearest terrain point.</summary>
    public int QueryIndex(Vector3 point)
    {
        Vector3 n = point.normalized;
        int row = (int)Math.Round((Math.Asin(Math.Clamp(n.y, -1f, 1f)) / Math.PI + 0.5) * (_rows - 1));
        int column = (int)Math.Round((Math.Atan2(n.x, -n.z) / (2 * Math.PI) + 0.5) * stride) % stride;
        return row * stride + column;
    }

    public int GetModLevel(int index) => modData[index >> 1] >> ((index & 1) << 2) & 3;
    public int GetModPlane(int index) => modData[index >> 1] >> ((index & 1) << 2) + 2 & 3;

    public void SetMod(int index, int level, int plane)
    {
        int shift = (index & 1) << 2;
        modData[index >> 1] = (byte)(modData[index >> 1] & ~(15 << shift) | (level & 3 | (plane & 3) << 2) << shift);
    }

    /// <summary>Natural ground, or the plane's height at level 3.</summary>
    public float QueryModifiedHeight(Vector3 point)
    {
        int index = QueryIndex(point);
        return GetModLevel(index) == 3 ? _planet.realRadius + 0.2f + GetModPlane(index) * 1.3333333f : _planet.realRadius;
    }

    /// <summary>The terrain points within radius of a centre, found in a window of rows and columns around it.</summary>
    public List<int> Near(Vector3 center, float radius)
    {
        var found = new List<int>();
        int at = QueryIndex(center), span = (int)Math.Ceiling(radius / Spacing) + 1;
        for (int row = Math.Max(0, at / stride - span); row <= Math.Min(_rows - 1, at / stride + span); row++)
        {
            double cos = Math.Max(Math.Cos(((double)row / (_rows - 1) - 0.5) * Math.PI), 1e-6);
            int columns = (int)Math.Min((stride - 1) / 2, Math.Ceiling(span / cos) + 1);
            for (int dc = -columns; dc <= columns; dc++)
            {
                int index = row * stride + ((at % stride + dc) % stride + stride) % stride;
                if ((vertices[index] * _planet.realRadius - center).magnitude <= radius)
                    found.Add(index);
            }
        }
        return found;
    }
}

public class PlanetFactory
{
    public PlanetData planet;
    public PlatformSystem platformSystem;
    /// <summary>The restore buffer, sized for the game's own 5 x 5 brush.</summary>
    public int[] tmp_reform_indices = new int[25];
    public int heightmapRenders;

    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
        platformSystem = new PlatformSystem(planet);
    }

    /// <summary>One soil a level for each point within radius that the flatten raises; locked points (level 3) cost nothing.</summary>
    public void ComputeFlattenTerrainReform(Vector3[] points, Vector3 center, float radius, int pointsCount, ref int cost, ref int gain, float fade0 = 3f, float fade1 = 1f)
    {
        foreach (int index in planet.data.Near(center, radius))
            cost += 3 - planet.data.GetModLevel(index);
    }

    /// <summary>Lays the points within radius at level 3 on the plane of the centre's height; locked ones stay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlattenTerrainReform(Vector3 center, float radius, int reformSize, bool veinBuried, float fade0 = 3f)
    {
        int plane = Math.Clamp((int)MathF.Round((center.magnitude - 0.2f - planet.realRadius) / 1.3333333f), 0, 3);
        foreach (int index in planet.data.Near(center, radius))
            if (planet.data.GetModLevel(index) != 3)
                planet.data.SetMod(index, 3, plane);
    }

    /// <summary>Copies the indices into the restore buffer and counts the soil that the raised points within radius give back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ComputeRestoreTerrainReform(Vector3[] points, int[] reformIndices, int reformIndicesCount, Vector3 center, float radius, int pointsCount,
        ref int cost, ref int gain, float fade0 = 3f, float fade1 = 1f)
    {
        Array.Copy(reformIndices, tmp_reform_indices, reformIndicesCount);
        foreach (int index in planet.data.Near(center, radius))
            gain += planet.data.GetModLevel(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderLocalPlanetHeightmap() => heightmapRenders++;
}

public static class PlanetAlgorithm
{
    public static int landPercentCalls;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CalcLandPercent(PlanetData _planet) => landPercentCalls++;
}

public class ItemProto(int id)
{
    public int ID = id;
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId, count, inc;
    }

    public const int StackSize = 1000;
    public int size;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int count = 0;
        foreach (var grid in grids)
            if (grid.itemId == itemId)
                count += grid.count;
        return count;
    }

    /// <summary>Fills stacks of the item, then empty slots; returns how many fit, remainInc the increment of the rest.</summary>
    public int AddItemStacked(int itemId, int count, int inc, ref int remainInc)
    {
        int added = 0;
        for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < size && added < count; i++)
            {
                if (pass == 0 ? grids[i].itemId != itemId : grids[i].count > 0)
                    continue;
                int put = Math.Min(StackSize - grids[i].count, count - added), putInc = Split(inc, put, count - added);
                grids[i].itemId = itemId;
                grids[i].count += put;
                grids[i].inc += putInc;
                inc -= putInc;
                added += put;
            }
        remainInc = inc;
        return added;
    }

    /// <summary>Takes up to count of the item; returns how many, inc the increment they carry.</summary>
    public int TakeItems(int itemId, int count, out int inc)
    {
        int taken = 0;
        inc = 0;
        for (int i = 0; i < size && taken < count; i++)
        {
            if (grids[i].itemId != itemId || grids[i].count == 0)
                continue;
            int take = Math.Min(grids[i].count, count - taken), takeInc = Split(grids[i].inc, take, grids[i].count);
            grids[i].count -= take;
            grids[i].inc -= takeInc;
            if (grids[i].count == 0)
                grids[i] = default;
            taken += take;
            inc += takeInc;
        }
        return taken;
    }

    /// <summary>The increment of part of a stack: inc * part / whole.</summary>
    internal static int Split(int inc, int part, int whole) => whole == 0 ? 0 : (int)((long)inc * part / whole);
}

public class DeliveryPackage
{
    public bool unlocked;
    private readonly StorageComponent _slots = new(30);

    public int GetItemCount(int itemId) => _slots.GetItemCount(itemId);

    public void TakeItems(ref int itemId, ref int count, ref int inc)
    {
        count = _slots.TakeItems(itemId, count, out inc);
        if (count == 0)
            itemId = 0;
    }

    public int AddItem(int itemId, int count, int inc, out int remainInc)
    {
        remainInc = 0;
        return _slots.AddItemStacked(itemId, count, inc, ref remainInc);
    }
}

public class Mecha
{
    /// <summary>The mecha's reach.</summary>
    public float buildArea;
}

public class BuildModel
{
    public string cursorText;
}

public class PlayerAction_Build
{
    public BuildTool_Reform reformTool;
    public BuildModel model = new();
}

public class PlayerAction_Mine
{
    public EObjectType miningType;
    public int miningId;
    public int miningTick;
}

public class PlayerController
{
    public PlayerAction_Build actionBuild = new();
    public PlayerAction_Mine actionMine = new();
}

public class Player
{
    public StorageComponent package = new(40);
    public DeliveryPackage deliveryPackage = new();
    public long sandCount;
    public PlanetData planet;
    public PlanetFactory factory;
    public Vector3 position;
    public Mecha mecha = new();
    public PlayerController controller = new();

    public int inhandItemId { get; private set; }
    public int inhandItemCount { get; private set; }
    public int inhandItemInc { get; private set; }

    public void SetHandItems(int itemId, int count, int inc)
    {
        inhandItemId = itemId;
        inhandItemCount = count;
        inhandItemInc = inc;
    }

    public void SetSandCount(long count, ESandSource source) => sandCount = count;

    /// <summary>The stand-in player keeps no build or move orders.</summary>
    public void ClearOrders() { }
}

public class BuildTool
{
    public Player player;
    public PlanetData planet;
    public PlanetFactory factory;
    public PlayerController controller;
    public PlayerAction_Build actionBuild;
    public bool active;
    protected StorageComponent tmpPackage;

    public void _Close()
    {
        active = false;
        _OnClose();
    }

    public void _Free() => _OnFree();

    protected virtual void _OnClose() { }
    protected virtual void _OnFree() { }
}

/// <summary>The foundation tool: reformMode 0 lays foundation, 1 restores natural ground.</summary>
public class BuildTool_Reform : BuildTool
{
    public Vector3[] cursorPoints = new Vector3[100];
    public int[] cursorIndices = new int[100];
    public int cursorPointCount;
    public int brushSize = 1;
    public Vector3 reformCenterPoint;
    public int reformMode;
    public int brushColor;
    public int brushType = 1;
    public bool buryVeins;
    public ItemProto handItem;
    private int lineDrawingMode;
    private int removeBasePitRuinId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnClose() => cursorPointCount = 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnFree() => cursorPointCount = 0;

    /// <summary>The game's own brush: the tile at the cursor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBrushMode(Vector3 currentCastPos) => PrepareBrushPoints(currentCastPos);

    private void PrepareBrushPoints(Vector3 point)
    {
        int index = factory.platformSystem.TileAt(point, planet.realRadius + 0.2f, out Vector3 centre);
        cursorIndices[0] = index;
        cursorPoints[0] = centre;
        cursorPointCount = index >= 0 ? 1 : 0;
        reformCenterPoint = centre;
        removeBasePitRuinId = index >= 0 && planet.basePits.TryGetValue(index, out int pit) ? pit : 0;
    }

    private IEnumerable<int> BrushTiles()
    {
        for (int i = 0; i < brushSize * brushSize && i < cursorIndices.Length; i++)
            if (cursorIndices[i] >= 0)
                yield return cursorIndices[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoFlattenExecute(float radius, int need, bool fromUser)
    {
        factory.FlattenTerrainReform(reformCenterPoint, radius, brushSize, buryVeins);
        factory.platformSystem.EnsureReformData();
        foreach (int tile in BrushTiles())
            factory.platformSystem.reformData[tile] = (byte)((brushType & 3 | (brushColor & 31) << 2) + 1);

        int items = cursorPointCount;
        if (handItem != null && player.inhandItemId == handItem.ID)
        {
            int fromHand = Math.Min(items, player.inhandItemCount);
            int incLeft = player.inhandItemInc - StorageComponent.Split(player.inhandItemInc, fromHand, player.inhandItemCount);
            player.SetHandItems(handItem.ID, player.inhandItemCount - fromHand, incLeft);
            items -= fromHand;
        }
        if (handItem != null)
            player.package.TakeItems(handItem.ID, items, out _);
        Refresh(need);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoRestoreExecute(float radius, int need, bool fromUser)
    {
        factory.platformSystem.EnsureReformData();
        foreach (int tile in BrushTiles())
            factory.platformSystem.reformData[tile] = 0;
        foreach (int index in planet.data.Near(reformCenterPoint, radius))
            planet.data.SetMod(index, 0, 0);
        Refresh(need);
    }

    private void Refresh(int need)
    {
        player.SetSandCount(player.sandCount - need, ESandSource.Construction);
        factory.RenderLocalPlanetHeightmap();
        PlanetAlgorithm.CalcLandPercent(planet);
    }

    /// <summary>Cost less gain, less one soil per proliferator point that count of the item carry in tmpPackage.</summary>
    public int GetNeedSandCountByInc(int itemId, int count, int cost, int gain)
    {
        int points = 0;
        foreach (var grid in tmpPackage?.grids ?? Array.Empty<StorageComponent.GRID>())
        {
            if (grid.itemId != itemId || count <= 0)
                continue;
            int take = Math.Min(count, grid.count);
            points += StorageComponent.Split(grid.inc, take, grid.count);
            count -= take;
        }
        return cost - gain - points;
    }
}

public class GameHistoryData
{
    public readonly HashSet<int> featureKeys = new();

    public bool HasFeatureKey(int key) => featureKeys.Contains(key);
}

public class GameData
{
    public GameHistoryData history = new();
}

/// <summary>The game's scenario goals; the stand-in keeps none, so a reform notice goes nowhere.</summary>
public class GameScenarioLogic
{
    public void NotifyOnDoReformOpt(int opt) { }
}

public static class GameMain
{
    public static bool isRunning, isLoading, isPaused, sandboxToolsEnabled;
    public static Player mainPlayer;
    public static GameData data;
    public static PlanetData localPlanet;
    public static GameScenarioLogic gameScenario;
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}

public static class VFInput
{
    public class Button
    {
        public bool onDown;
    }

    public static bool inputing, onGUI;
    public static Button _buildConfirm = new();
}

public static class UIRealtimeTip
{
    /// <summary>Every tip shown, for the host to print and tests to read.</summary>
    public static readonly List<string> Tips = new();

    public static void Popup(string text, bool sndPlay = true, int delay = 0) => Tips.Add(text);
}

public static class UICursor
{
    public static ECursor cursor;

    public static void SetCursor(ECursor value) => cursor = value;
}

public static class Localization
{
    /// <summary>No language files here: the key is the text.</summary>
    public static string Translate(string key) => key;
}
