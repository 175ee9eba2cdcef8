/*
 * Checks the rules under the jobs part by part, mostly by calling the plugin's types straight on
 * the host's planet. The tests cover how an area turns into rows, columns and keys, how points
 * split into blocks and pass between brushes, how a measure borrows the tool and draws on the
 * delivery package, how locked levels are freed and charged, and how refreshes are held. A few
 * tests start jobs through the Fixture helpers to watch joining and block order. Statics such as
 * LockedLevels.Enabled, Time.unscaledTime and the input and pause flags are set directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BUG_TerraGrid;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on, part by part.</summary>
public class RuleTests : Fixture
{
    private PlatformSystem Platform => Host.Planet.factory.platformSystem;

    /// <summary>
    /// Selects between two points on the host's planet, with shortWay choosing the direction round.
    /// </summary>
    private AreaGrid SelectGrid(Vector3 from, Vector3 to, bool shortWay)
    {
        var grid = new AreaGrid();
        grid.Select(Host.Planet, from, to, shortWay);
        return grid;
    }

    /// <summary>
    /// Calls the tool's non-public DoFlattenExecute by reflection, so the game's flatten runs with
    /// the plugin's patches on it.
    /// </summary>
    private void GameFlatten(float radius) =>
        AccessTools.Method(typeof(BuildTool_Reform), "DoFlattenExecute").Invoke(Host.Tool, new object[] { radius, 0, true });

    // ---------------------------------------------------------------- AreaGrid

    [Fact]
    public void SelectGoesShortOrLongAcrossTheSeamAndAFullTurnTakesTheRing()
    {
        var shortWay = SelectGrid(Host.At(0f, 179f), Host.At(0f, -179f), true);
        Assert.Equal(1, shortWay.RowCount);
        Assert.InRange(shortWay.ColumnCount, 5, 8);
        // The short way stays by the seam, where every point has z above 199; the long way passes
        // the far side, below -199.
        Assert.All(shortWay.Points, p => Assert.True(p.z > 199f));

        var longWay = SelectGrid(Host.At(0f, 179f), Host.At(0f, -179f), false);
        Assert.Equal(1002, shortWay.ColumnCount + longWay.ColumnCount);
        Assert.Contains(longWay.Points, p => p.z < -199f);

        // The long way between points in one tile wraps the whole ring: 1000 columns, each tile
        // once.
        var within = SelectGrid(Host.At(0f, 0f), Host.At(0f, 0.1f), false);
        Assert.Equal(1000, within.ColumnCount);
        Assert.Equal(1000, within.Indices.Distinct().Count());
    }

    [Fact]
    public void SelectSkipsRowsPastLatitudeCountAndDropsTilesWithoutGaps()
    {
        var grid = new AreaGrid();
        // latitudeCount 13 rounds down to 10 tenths: rows -9 to 9 of odd tenths.
        grid.Select(200, 13, 1f, Host.At(-2.7f, 0f), Host.At(2.7f, 0.5f), true, (lat, lon) => 0, 1);
        Assert.Equal(10, grid.RowCount);

        // Southern rows have no index, western tiles one past the end: both are dropped.
        grid.Select(200, 500, 1f, Host.At(-1f, -1f), Host.At(1f, 1f), true, (lat, lon) => lat < 0 ? -1 : lon < 0 ? 1 : 0, 1);
        // Kept rows are numbered from 0 in order with none missing, and each row's columns run 0
        // to n-1 without gaps.
        Assert.Equal(Enumerable.Range(0, grid.RowCount), grid.Rows.Distinct());
        Assert.All(grid.Points, p => Assert.True(p.y > 0f && p.x > 0f));
        foreach (var row in Enumerable.Range(0, grid.RowCount))
        {
            var columns = Enumerable.Range(0, grid.Rows.Count).Where(i => grid.Rows[i] == row).Select(i => grid.Columns[i]);
            Assert.Equal(Enumerable.Range(0, columns.Count()), columns);
        }
        Assert.Equal(grid.ColumnCount, grid.Columns.Max() + 1);
    }

    [Fact]
    public void TileKeyIsOneATileAndBlockKeyCountsBlocksOfRowsAndColumns()
    {
        // Latitudes 0.05° and 0.3° share a tile; 0.4° lies past the 0.36° edge, and -0.05° lies
        // across the equator.
        Assert.Equal(AreaGrid.TileKey(200, Host.At(0.05f, 0.05f)), AreaGrid.TileKey(200, Host.At(0.3f, 0.3f)));
        Assert.NotEqual(AreaGrid.TileKey(200, Host.At(0.05f, 0.05f)), AreaGrid.TileKey(200, Host.At(0.4f, 0.05f)));
        Assert.NotEqual(AreaGrid.TileKey(200, Host.At(0.05f, 0.05f)), AreaGrid.TileKey(200, Host.At(0.05f, -0.05f)));

        var grid = SelectGrid(Host.At(-3f, -3f), Host.At(3f, 3f), true);
        int i = Enumerable.Range(0, grid.Rows.Count).Single(k => grid.Rows[k] == 13 && grid.Columns[k] == 5);
        // For row 13 and column 5, blocks of 12 give 13 / 12 = 1 and 5 / 12 = 0, with the row
        // block in the high 32 bits; blocks of 4 give 13 / 4 = 3 and 5 / 4 = 1.
        Assert.Equal(1L << 32 | 0, grid.BlockKey(i, 12));
        Assert.Equal(3L << 32 | 1, grid.BlockKey(i, 4));
    }

    // ---------------------------------------------------------------- PaintJob

    [Fact]
    public void SplitKeepsFirstSeenOrderAndAddHandsSharedTilesToTheNewestBrush()
    {
        Vector3 a = new(1, 0, 0), b = new(0, 1, 0), c = new(0, 0, 1);
        var blocks = PaintJob.Split(new[] { a, b, c }, new long[] { 5, 7, 5 });
        // Keys 5, 7, 5 give two blocks in the order their keys were first seen: a with c, then b.
        Assert.Equal(new[] { new[] { a, c }, new[] { b } }, blocks.Select(x => x.ToArray()));

        Brush first = new(0, 1, 1, false, null), second = new(0, 2, 1, false, null);
        var job = new PaintJob(Host.Planet.factory);
        job.Add(first, blocks, 3);
        job.Add(second, new List<List<Vector3>> { new() { b, c } }, 2);
        // b and c move to the newest brush; a stays with the first, and the block left empty when
        // it loses b is gone.
        Assert.Equal(new[] { new[] { a }, new[] { b, c } }, job.Blocks.Select(x => x.ToArray()));
        Assert.Equal(new[] { 1, 2 }, job.Brushes.Select(x => x.Color));
        Assert.Equal(a, job.Centers[0]);
        Assert.Equal(3, job.Total);
    }

    [Fact]
    public void StartJoinsAJobOnTheSameFactoryAndReplacesOneOnAnother()
    {
        StartWaiting(-1f, -1f, 1f, 1.5f);
        var job = PaintJob.Current;
        Select(0, 0.5f, -1f, 2f, 1.5f);
        Host.Click();
        Assert.Same(job, PaintJob.Current);
        // The total grows past 48 but stays below 48 + 32, because shared tiles are counted once,
        // and no tile is in two blocks.
        Assert.InRange(job.Total, 49, 48 + 32 - 1);
        Assert.Equal(job.Total, job.Blocks.SelectMany(b => b).Distinct().Count());

        var other = new PlanetData(200f, levelized: true);
        Host.Tool.planet = Host.Player.planet = other;
        Host.Tool.factory = Host.Player.factory = other.factory;
        var area = new AreaGrid();
        area.Select(other, Host.At(-1f, -1f), Host.At(1f, 1.5f), true);
        // On another factory, Start gives a new job holding just this area's 48 tiles.
        Assert.True(PaintJob.Start(Host.Tool, area, Brush.Capture(Host.Tool)));
        Assert.Same(other.factory, PaintJob.Current.Factory);
        Assert.Equal(48, PaintJob.Current.Total);
    }

    [Fact]
    public void TheNearestBlockInReachGoesFirst()
    {
        Chainloader.Plugins[0].Config.Bind("Painting", "BlockSize", 12, "").Value = 4;
        Stock();
        Host.Player.position = Host.At(3f, 3f);
        Select(0, -4f, -4f, 4f, 4f);
        Host.Click();
        // On the click, the 4 × 4 block by the mecha is painted and the far corner is not; two
        // blocks of 16 are laid.
        Assert.NotEqual(0, Tiles[Platform.TileAt(Host.At(3f, 3f), 1f, out _)]);
        Assert.Equal(0, Tiles[Platform.TileAt(Host.At(-3f, -3f), 1f, out _)]);
        Assert.Equal(2 * 16, Host.FoundationTiles);
    }

    // ---------------------------------------------------------------- GameReform

    [Fact]
    public void AnEmptySelectionIsNoRefusal()
    {
        Host.OpenTool(0);
        Assert.Null(GameReform.Measure(Host.Tool, Brush.Capture(Host.Tool), new List<List<Vector3>>(), out int tiles, out long soil));
        Assert.Equal(0, tiles);
        Assert.Equal(0, soil);
    }

    [Fact]
    public void TopUpTakesOnlyTheShortfallAndGivesBackWhatDoesNotFit()
    {
        Host.Give(40);
        Host.Delivery(100);
        Host.Player.SetSandCount(100000, ESandSource.Construction);
        Paint(0, -1f, -1f, 1f, 1.5f);
        // 48 - 40 = 8 are short, taken from the delivery package's 100, leaving 92.
        Assert.Equal(0, Host.Player.package.GetItemCount(Host.Foundation));
        Assert.Equal(92, Host.Player.deliveryPackage.GetItemCount(Host.Foundation));

        // An inventory full of something else holds none of what the delivery package gives.
        Host.Player.package = new StorageComponent(1);
        int remainInc = 0;
        Host.Player.package.AddItemStacked(9999, StorageComponent.StackSize, 0, ref remainInc);
        Paint(0, 2f, -1f, 4f, 1.5f);
        // This time only the bare items tip; the delivery package keeps its 92 and the tiles stay
        // at 48.
        Assert.Equal("物品不足", LastTip);
        Assert.Equal(92, Host.Player.deliveryPackage.GetItemCount(Host.Foundation));
        Assert.Equal(48, Host.FoundationTiles);
    }

    [Fact]
    public void WithBrushGivesTheToolItsStateBackWhenTheBodyThrows()
    {
        Host.OpenTool(0);
        var tool = Host.Tool;
        tool.brushSize = 3;
        var points = tool.cursorPoints;
        var brush = new Brush(1, 5, 2, true, null);
        // A null factory makes Measure throw; afterwards the tool must have its own cursor array
        // and brush fields back.
        tool.factory = null;
        Assert.ThrowsAny<Exception>(() => GameReform.Measure(tool, brush, new List<List<Vector3>> { new() { Host.At(0f, 0f) } }, out _, out _));
        Assert.Same(points, tool.cursorPoints);
        Assert.Equal((3, 0, 0, 1, false, Host.Foundation), (tool.brushSize, tool.reformMode, tool.brushColor, tool.brushType, tool.buryVeins, tool.handItem.ID));
    }

    [Fact]
    public void CenterOfPointsThatSumToZeroIsTheFirstPoint()
    {
        Vector3 p = new(0, 0, 201);
        // p and -p sum to zero, so the first point is the center, and the radius reaches the
        // opposite point 402 away and a little beyond.
        Assert.Equal(p, GameReform.Center(new List<Vector3> { p, -p }, out float radius));
        Assert.Equal(402f + 0.990946f, radius, 3);
    }

    // ---------------------------------------------------------------- LockedLevels

    [Fact]
    public void PlaneAndPlaneOfReadHeightsAndNibbles()
    {
        // With a radius of 200, heights of 200.2 and 190 give plane 0, 201.5 gives 1, and 230
        // still gives 3.
        Assert.Equal(0, LockedLevels.Plane(200.2f, 200f));
        Assert.Equal(1, LockedLevels.Plane(201.5f, 200f));
        Assert.Equal(3, LockedLevels.Plane(230f, 200f));
        Assert.Equal(0, LockedLevels.Plane(190f, 200f));
        var modData = new byte[] { 0, 0, 0b1100_0000 };
        // Entry 5 is the high nibble of byte 2, binary 1100, read as plane 3; entry 4 is the low
        // nibble, read as 0.
        Assert.Equal(3, LockedLevels.PlaneOf(modData, 5));
        Assert.Equal(0, LockedLevels.PlaneOf(modData, 4));
    }

    [Fact]
    public void ReleaseFreesOnlyFullLevelsOnAnotherPlaneWithinReachOnce()
    {
        var raw = Host.Planet.data;
        Vector3 center = Host.At(0f, 0f);
        var near = raw.Near(center, 2.8f);
        Assert.True(near.Count >= 4);
        // The second number is the level that GetModLevel reads back later: near[0] to near[2] get
        // full level 3, near[3] gets level 2, and far sits 1° away.
        raw.SetMod(near[0], 3, 1);
        raw.SetMod(near[1], 3, 2);
        raw.SetMod(near[2], 3, 0);
        raw.SetMod(near[3], 2, 1);
        int far = raw.QueryIndex(Host.At(0f, 1f));
        raw.SetMod(far, 3, 1);
        Assert.Equal(0, LockedLevels.Release(Host.Planet, new[] { center }, 1, center));

        LockedLevels.Enabled = true;
        // center * 1.001 sits 0.2 above the 200 radius, which Plane maps to plane 0; of the five
        // marked points only near[0] and near[1] are freed, each once though the center is given
        // twice.
        Assert.Equal(2, LockedLevels.Release(Host.Planet, new[] { center, center }, 2, center * 1.001f));
        Assert.Equal(new[] { 0, 0, 3, 2, 3 }, new[] { near[0], near[1], near[2], near[3], far }.Select(raw.GetModLevel));
    }

    [Theory]
    [InlineData("taken", 1000)]
    [InlineData("floored", 5)]
    [InlineData("sandbox", 1000)]
    public void TheGamesOwnFlattenCorrectsTheSoilAndLogsAtOnce(string rule, long soil)
    {
        Host.Terrace(0f, 0f);
        Host.Key("L + LeftControl");
        if (rule == "sandbox")
            Host.Sandbox();
        Host.OpenTool(0);
        Host.Tool.UpdateBrushMode(Host.At(0f, 0f));
        Host.Player.SetSandCount(soil, ESandSource.Construction);
        GameFlatten(2f);

        Assert.Matches(@"Locked terrain levels released: \d+ points", Output.ToString());
        // 3 soil for each point within 2 of the reform center; a stock of 5 ends at 0, and sandbox
        // charges nothing.
        long expected = rule == "taken" ? 1000 - 3 * Host.Planet.data.Near(Host.Tool.reformCenterPoint, 2f).Count : rule == "floored" ? 0 : 1000;
        Assert.Equal(expected, Host.Player.sandCount);
    }

    [Fact]
    public void NothingIsReleasedOutsideTheToolsFlatten()
    {
        Host.Terrace(0f, 0f);
        Host.Key("L + LeftControl");
        Host.Player.SetSandCount(1000, ESandSource.Construction);
        int terrace = Host.Planet.data.QueryIndex(Host.At(0f, 0f));
        // The factory's flatten is called on its own, not from the tool's DoFlattenExecute.
        Host.Planet.factory.FlattenTerrainReform(Host.At(0f, 0f) * 1.001f, 2f, 1, false);
        Assert.Equal(1, Host.Planet.data.GetModPlane(terrace));
        Assert.Equal(1000, Host.Player.sandCount);
        Assert.DoesNotContain("released", Output.ToString());
    }

    // ---------------------------------------------------------------- PlanetRefresh, RestoreBuffer, Text, Plugin

    [Fact]
    public void RefreshIsHeldOnlyInsideDeferAndFlushedAtMostTwiceASecond()
    {
        var factory = Host.Planet.factory;
        factory.RenderLocalPlanetHeightmap();
        Assert.Equal(1, factory.heightmapRenders);
        PlanetRefresh.Defer(() => { factory.RenderLocalPlanetHeightmap(); PlanetAlgorithm.CalcLandPercent(Host.Planet); return true; });
        Assert.Equal((1, 0, true), (factory.heightmapRenders, PlanetAlgorithm.landPercentCalls, PlanetRefresh.Pending));

        PlanetRefresh.Flush(now: true);
        Assert.Equal((2, 1, false), (factory.heightmapRenders, PlanetAlgorithm.landPercentCalls, PlanetRefresh.Pending));
        PlanetRefresh.Defer(() => { factory.RenderLocalPlanetHeightmap(); return true; });
        // A timed flush right after another is held; 0.6 seconds of unscaled time later, it runs.
        PlanetRefresh.Flush(now: false);
        Assert.Equal(2, factory.heightmapRenders);
        Time.unscaledTime += 0.6f;
        PlanetRefresh.Flush(now: false);
        Assert.Equal(3, factory.heightmapRenders);

        PlanetRefresh.Defer(() => { factory.RenderLocalPlanetHeightmap(); return true; });
        PlanetRefresh.Discard();
        PlanetRefresh.Flush(now: true);
        Assert.Equal(3, factory.heightmapRenders);
    }

    [Fact]
    public void FitOnlyGrowsKeepsEntriesAndLeavesNullAlone()
    {
        int[] buffer = { 7, 8 };
        // Growing keeps the old entries and zero-fills the rest; a smaller size keeps the same
        // array, and null stays null.
        RestoreBuffer.Fit(ref buffer, 5);
        Assert.Equal(new[] { 7, 8, 0, 0, 0 }, buffer);
        var grown = buffer;
        RestoreBuffer.Fit(ref buffer, 3);
        Assert.Same(grown, buffer);
        int[] none = null;
        RestoreBuffer.Fit(ref none, 3);
        Assert.Null(none);
    }

    [Fact]
    public void PaintingOfNothingIsZeroPercent() => Assert.Equal("Painting: 0/0 (0%)", Text.Painting(0, 0, false));

    [Theory]
    [InlineData("typing")]
    [InlineData("paused")]
    [InlineData("loading")]
    public void NoHotkeyActsWhileTypingPausedOrLoading(string gate)
    {
        // All three flags are set in every case, so only the named one is on, whatever an earlier
        // test left.
        VFInput.inputing = gate == "typing";
        GameMain.isPaused = gate == "paused";
        GameMain.isLoading = gate == "loading";
        Host.Key("D + LeftControl");
        Assert.False(AreaTool.On);
        Assert.Empty(UIRealtimeTip.Tips);
    }

    [Fact]
    public void ARunningJobStillStopsOnLeavingThePlanetWhileTyping()
    {
        StartWaiting(-1f, -1f, 1f, 1.5f);
        // Typing holds back only the hotkeys; on the next frame the running job still stops once
        // the planet is left.
        VFInput.inputing = true;
        Host.Leave();
        Host.Frame();
        Assert.Null(PaintJob.Current);
        Assert.Equal("Area painting stopped: you left the planet.", LastTip);
    }
}
