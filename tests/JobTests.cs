/*
 * Drives the plugin as a player would, with key chords, cursor positions, clicks and frames. It
 * then reads back the reform bytes, inventory, delivery package, soil, tips, cursor text and
 * captured log, along with PaintJob.Current and AreaTool.On. Most tests reuse two areas: latitude
 * -1 to 1 by longitude -1 to 1.5, which is 8 × 6 = 48 tiles, and -4 to 4 on both axes, which is 24
 * × 24 = 576 tiles. Jobs begun by StartWaiting paint nothing until a test brings the mecha near.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using BUG_TerraGrid;
using HarmonyLib;
using Xunit;

/// <summary>One test a job, through the plugin as the example host runs it.</summary>
public class JobTests : Fixture
{
    /// <summary>
    /// Only the first cursorPointCount entries are taken; callers still drop negatives and repeats
    /// before counting.
    /// </summary>
    private int[] SelectedIndices => Host.Tool.cursorIndices.Take(Host.Tool.cursorPointCount).ToArray();
    /// <summary>
    /// Tiles with a nonzero reform byte, in ascending order so they can be compared with a sorted
    /// selection.
    /// </summary>
    private int[] PaintedIndices => Enumerable.Range(0, Tiles.Length).Where(i => Tiles[i] != 0).ToArray();

    [Fact]
    public void AreaModeTogglesAndOffClosesTheToolWithItsCursorBack()
    {
        Host.OpenTool(0);
        // Kept so the test can check by reference that area mode puts another cursor array on the
        // tool and, once off, hands this very array back.
        var own = Host.Tool.cursorPoints;
        Host.Key("D + LeftControl");
        Assert.True(AreaTool.On);
        Assert.Equal("Area painting on", LastTip);
        Host.Frame();
        Assert.NotSame(own, Host.Tool.cursorPoints);

        Host.Key("D + LeftControl");
        Assert.False(AreaTool.On);
        Assert.Equal("Area painting off", LastTip);
        // Turning area mode off also closes the tool and empties the hand.
        Assert.False(Host.Tool.active);
        Assert.Equal(0, Host.Player.inhandItemId);
        Assert.Same(own, Host.Tool.cursorPoints);
    }

    [Fact]
    public void SelectionIsTheToolsBrushWithItsCursorText()
    {
        Host.OpenTool(0);
        Host.Key("D + LeftControl");
        Host.Frame();
        Assert.Equal("Click the first corner", CursorText);
        Assert.Equal(1, Host.Tool.cursorPointCount);
        Host.Cursor = Host.At(-0.05f, -0.05f);
        Host.Frame();
        // The one cursor point is the tile that PlatformSystem.TileAt finds under the cursor.
        Assert.Equal(Host.Planet.factory.platformSystem.TileAt(Host.Cursor, 1f, out _), Host.Tool.cursorIndices[0]);

        Select(0, -1f, -1f, 1f, 1.5f);
        // At 0.36° a column (a ring of 1000), longitude -1 falls in column floor(-2.78) = -3 and
        // 1.5 in floor(4.17) = 4, so the area is eight columns wide; six rows cover the latitudes.
        Assert.Equal("Selected: 8 × 6 (48 tiles)", CursorText);
        Assert.Equal(48, SelectedIndices.Distinct().Count(i => i >= 0));
        Assert.Equal(7, Host.Tool.brushSize);
        Assert.Equal(ECursor.Build, UICursor.cursor);

        Host.Key("L + LeftControl");
        Host.Frame();
        Assert.Equal("Selected: 8 × 6 (48 tiles) — fixing locked levels", CursorText);
    }

    [Fact]
    public void LongWayAroundRunsTheOtherWayRoundThePlanet()
    {
        Select(0, 0f, -1f, 0f, 1f);
        // The regex takes the column count of the one-row selection; columns -3 to 2 make it 6, so
        // the long way must read 996.
        int shortWay = int.Parse(Regex.Match(CursorText, @"Selected: (\d+) × 1 ").Groups[1].Value);
        Host.Key("P + LeftControl");
        Assert.Equal("Long way around the planet", LastTip);
        Host.Frame();
        Assert.EndsWith(" — long way around", CursorText);
        int longWay = int.Parse(Regex.Match(CursorText, @"Selected: (\d+) × 1 ").Groups[1].Value);
        // Both ways share the two corner tiles of a ring of 1000.
        Assert.Equal(1002, shortWay + longWay);
    }

    [Fact]
    public void PaintLaysExactlyTheAreaForItsItemsAndMeasuredSoil()
    {
        Stock();
        Select(0, -1f, -1f, 1f, 1.5f);
        var selected = SelectedIndices.OrderBy(i => i).ToArray();
        Host.Click();
        for (int i = 0; i < 10; i++)
            Host.Frame();

        // The soil estimate is read from the log line, where $ under Multiline anchors at that
        // line's end, and exactly that much must leave sandCount.
        long need = long.Parse(Regex.Match(Output.ToString(), @"Area: 48 tiles \(48 to paint\), mode 0, item 1131, soil ~(\d+) of 100000$", RegexOptions.Multiline).Groups[1].Value);
        Assert.True(need > 0);
        Assert.Equal(selected, PaintedIndices);
        Assert.Equal(1000 - 48, Host.Player.package.GetItemCount(Host.Foundation));
        Assert.Equal(100000 - need, Host.Player.sandCount);
        Assert.Null(PaintJob.Current);
    }

    [Fact]
    public void PaintOverBlocksTopsUpFromTheDeliveryPackageAndSaysDone()
    {
        Stock(items: 100);
        Host.Delivery(1000);
        Paint(0, -4f, -4f, 4f, 4f);
        Assert.Equal("Area painting done: 576 tiles.", LastTip);
        Assert.Equal(576, Host.FoundationTiles);
        // Of the 1100 stocked across both stores, exactly 576 are spent.
        Assert.Equal(1100 - 576, Host.Player.package.GetItemCount(Host.Foundation) + Host.Player.deliveryPackage.GetItemCount(Host.Foundation));
    }

    [Theory]
    [InlineData("pit", "A Dark Fog base pit is in the selection; remove it with the normal foundation brush first.")]
    [InlineData("no foundation", "Pick a foundation first.")]
    [InlineData("items", "物品不足 — need 48, have 40.")]
    [InlineData("other item in hand", "物品不足 — need 48, have 40.")]
    [InlineData("soil", "沙土不足 — need ≈150, have 10.")]
    public void RefusalStartsNoJobAndKeepsTheFirstCorner(string lack, string tip)
    {
        // Contains("item") matches both "items" and "other item in hand", so both cases stock 40
        // of the 48 needed.
        Stock(items: lack.Contains("item") ? 40 : 1000, soil: lack == "soil" ? 10 : 100000);
        if (lack == "pit")
            Host.Pit(0f, 0f);
        Select(0, -1f, -1f, 1f, 1.5f);
        // Dropping the hand item after selecting means the click finds no foundation.
        if (lack == "no foundation")
            Host.Tool.handItem = null;
        if (lack == "other item in hand")
            Host.Player.SetHandItems(9999, 8, 0);
        Host.Click();

        Assert.Equal(tip, LastTip);
        Assert.Null(PaintJob.Current);
        Assert.Equal(0, Host.FoundationTiles);
        // The selection survives the refusal: after a frame the cursor text still shows it.
        Host.Frame();
        Assert.StartsWith("Selected: 8 × 6", CursorText);
    }

    [Fact]
    public void FoundationInHandCountsTowardTheItems()
    {
        Stock(items: 40);
        Select(0, -1f, -1f, 1f, 1.5f);
        // 40 in the inventory plus 8 foundations in hand make the 48 needed, and the paint spends
        // all of them.
        Host.Player.SetHandItems(Host.Foundation, 8, 0);
        Host.Click();
        Assert.Equal(48, Host.FoundationTiles);
        Assert.Equal(0, Host.Player.inhandItemCount + Host.Player.package.GetItemCount(Host.Foundation));
    }

    [Fact]
    public void RestoreGivesTheAreaBackToNatureAndTheSoilBack()
    {
        Stock();
        Paint(0, -1f, -1f, 1f, 1.5f);
        Assert.True(Host.Player.sandCount < 100000);
        // 48 tiles need a 7 x 7 restore, more than the game's 5 x 5 buffer holds.
        Paint(1, -1f, -1f, 1f, 1.5f);
        Assert.Equal(0, Host.FoundationTiles);
        // The restore gives back every unit of soil the paint took.
        Assert.Equal(100000, Host.Player.sandCount);
        // This is the tip a frame that throws leaves, so its absence shows the 7 × 7 restore ran
        // through.
        Assert.DoesNotContain("Area painting stopped; see the BepInEx log.", UIRealtimeTip.Tips);
    }

    [Fact]
    public void OutOfReachBlocksWaitMarkedAndArePaintedWhenTheMechaComes()
    {
        StartWaiting(-4f, -4f, 4f, 4f);
        Host.Frames(5);
        // Single: the out-of-reach tip comes once across the five frames, not once each frame.
        Assert.Single(UIRealtimeTip.Tips, t => t.StartsWith("目标超出范围 — painting continues"));
        Assert.Equal(0, Host.FoundationTiles);
        // Four meshes, as many as the 2 × 2 blocks that the default BlockSize of 12 cuts from 24 ×
        // 24 tiles.
        Assert.Equal(4, UnityEngine.Graphics.Drawn.Count);

        var squares = UnityEngine.Graphics.Drawn.ToList();
        // Bind on a key that is already bound returns the plugin's own entry, so this switches the
        // live setting; the squares are destroyed on the change, before any frame.
        Chainloader.Plugins[0].Config.Bind("Painting", "ShowPendingTiles", true, "").Value = false;
        Assert.All(squares, m => Assert.True(m.Destroyed));
        Host.Frame();
        Assert.Empty(UnityEngine.Graphics.Drawn);

        Host.Player.position = Host.At(0f, 0f);
        Host.Frames(5);
        Assert.Equal(576, Host.FoundationTiles);
    }

    [Fact]
    public void PauseHoldsTheJobAndResumeGoesOn()
    {
        StartWaiting(-4f, -4f, 4f, 4f);
        Host.Key("P + LeftControl + LeftShift");
        Assert.Equal("Area painting paused", LastTip);
        Host.Player.position = Host.At(0f, 0f);
        // While paused, the job paints nothing even with the mecha in reach.
        Host.Frames(3);
        Assert.Equal(0, Host.FoundationTiles);
        Assert.StartsWith("Painting: 0/576 (0%) (paused)\n", CursorText);

        Host.Key("P + LeftControl + LeftShift");
        Assert.Equal("Area painting resumed", LastTip);
        Host.Frames(5);
        Assert.Equal(576, Host.FoundationTiles);
    }

    [Fact]
    public void CancelStopsTheJobAndLeavesAreaModeOn()
    {
        StartWaiting(-4f, -4f, 4f, 4f);
        Host.Key("D + LeftControl + LeftShift");
        Assert.Equal("Area painting cancelled.", LastTip);
        Assert.Null(PaintJob.Current);
        Assert.True(AreaTool.On);
    }

    [Theory]
    [InlineData("leave", "Area painting stopped: you left the planet.")]
    [InlineData("another game", null)]
    [InlineData("exception", "Area painting stopped; see the BepInEx log.")]
    public void JobStops(string cause, string tip)
    {
        StartWaiting(-4f, -4f, 4f, 4f);
        // Tips from before this frame are skipped, and SingleOrDefault below allows at most one
        // new tip.
        int tips = UIRealtimeTip.Tips.Count;
        if (cause == "leave")
            Host.Leave();
        if (cause == "another game")
            GameMain.data = new GameData();
        if (cause == "exception")
        {
            // With no package and the mecha in reach, the next frame throws; the job ends with a
            // tip and the exception is logged at Error level.
            Host.Player.package = null;
            Host.Player.position = Host.At(0f, 0f);
        }
        Host.Frame();

        Assert.Null(PaintJob.Current);
        Assert.Equal(tip, UIRealtimeTip.Tips.Skip(tips).SingleOrDefault());
        // Only the exception case writes that error line to the captured log.
        Assert.Equal(cause == "exception", Output.ToString().Contains("[Error  :BUG_TerraGrid] System.NullReferenceException"));
    }

    [Fact]
    public void FixLockedLevelsReleasesATerraceAndChargesItsSoil()
    {
        Stock();
        Host.Terrace(0f, 0f);
        // The terrace's own point index, used to read its mod plane and level after the paint.
        int terrace = Host.Planet.data.QueryIndex(Host.At(0f, 0f));
        Host.Key("L + LeftControl");
        Assert.Equal("Locked terrain levels are lowered to the foundation", LastTip);
        Assert.Contains("FixLockedLevels = true", System.IO.File.ReadAllText(ConfigPath));

        Paint(0, -1f, -1f, 1f, 1.5f);
        long need = long.Parse(Regex.Match(Output.ToString(), @"soil ~(\d+) of").Groups[1].Value);
        var released = Regex.Match(Output.ToString(), @"Locked terrain levels released: (\d+) points");
        Assert.True(released.Success);
        Assert.Equal(0, Host.Planet.data.GetModPlane(terrace));
        Assert.Equal(3, Host.Planet.data.GetModLevel(terrace));
        Assert.True(100000 - Host.Player.sandCount > need);
    }

    [Fact]
    public void RefreshesAreHeldBackWhileBlocksArePainted()
    {
        Stock();
        Chainloader.Plugins[0].Config.Bind("Painting", "BlockSize", 12, "").Value = 4;
        Paint(0, -4f, -4f, 4f, 4f);
        Assert.Equal(576, Host.FoundationTiles);
        // 36 blocks painted, one or two a frame; the refreshes ran at most twice a second, and once at the end.
        Assert.InRange(Host.Planet.factory.heightmapRenders, 1, 2);
        // Each held refresh runs both the heightmap render and the land-percent count, so their
        // counts match.
        Assert.Equal(Host.Planet.factory.heightmapRenders, PlanetAlgorithm.landPercentCalls);
    }

    [Fact]
    public void UnloadClearsToolFlagJobAndSquares()
    {
        StartWaiting(-4f, -4f, 4f, 4f);
        Host.Frame();
        var squares = UnityEngine.Graphics.Drawn.ToList();
        // Unloads the plugin mid-job, then checks that no flag, job, square or patch is left
        // behind.
        Host.Dispose();
        Assert.False(AreaTool.On);
        Assert.Null(PaintJob.Current);
        Assert.NotEmpty(squares);
        Assert.All(squares, m => Assert.True(m.Destroyed));
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    }

    [Fact]
    public void SandboxChargesNoSoil()
    {
        Stock(soil: 0);
        Host.Sandbox();
        Paint(0, -1f, -1f, 1f, 1.5f);
        Assert.Equal(48, Host.FoundationTiles);
        Assert.Equal(0, Host.Player.sandCount);
    }

    [Fact]
    public void OtherPluginsCountTheItemsOrSkipTheCheck()
    {
        Stock(items: 0);
        var harmony = new Harmony("test.delivery");
        try
        {
            // The transpiler returns the code unchanged, so DoFlattenExecute only gains a
            // transpiler owned by another Harmony id.
            harmony.Patch(AccessTools.Method(typeof(BuildTool_Reform), "DoFlattenExecute"), transpiler: new HarmonyMethod(typeof(DeliveryCounter), nameof(DeliveryCounter.Transpiler)));
            // Cleared after each change to the patches, before the next Paint reads them.
            GameReform.InvalidateDeliveryCache();
            Paint(0, -1f, -1f, 1f, 1.5f);
            // With the foreign transpiler in place, 48 tiles are laid from an empty inventory.
            Assert.Equal(48, Host.FoundationTiles);

            harmony.UnpatchAll(harmony.Id);
            GameReform.InvalidateDeliveryCache();
            // Items for a block of 16, not for all 48 tiles: the item check is skipped.
            Host.Give(20);
            Chainloader.Plugins[0].Config.Bind("Painting", "BlockSize", 12, "").Value = 4;
            DeliverySlotsTweaks.DeliveryPackagePatch.architectMode = true;
            Paint(0, 2f, -1f, 4f, 1.5f);
            Assert.Equal(48 + 16, Host.FoundationTiles);
        }
        finally
        {
            // Undone even when an assert fails, since the patch, the cache and the flag are static
            // and would carry into later tests.
            harmony.UnpatchAll(harmony.Id);
            GameReform.InvalidateDeliveryCache();
            DeliverySlotsTweaks.DeliveryPackagePatch.architectMode = false;
        }
    }
}

/// <summary>Stands in for another plugin whose transpiler on DoFlattenExecute counts items its own way.</summary>
public static class DeliveryCounter
{
    public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => code;

    public static int GetItemCount(StorageComponent storage, int itemId) => storage.GetItemCount(itemId) + 1000;
}

namespace DeliverySlotsTweaks
{
    /// <summary>Stands in for DeliverySlotsTweaks' architect mode switch.</summary>
    public static class DeliveryPackagePatch
    {
        public static bool architectMode;
    }
}
