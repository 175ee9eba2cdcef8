/*
 * Turns a selected area into a painting job and runs it one block per frame. Start keeps one point
 * per tile and checks the cost on coarse groups. It then splits the tiles into brush-sized blocks
 * and either merges them into the running job on the same factory or replaces that job. Tick is
 * called every frame; it picks the nearest block whose center is in mecha reach, takes it out of
 * the three parallel lists and paints it with refreshes deferred through PlanetRefresh. Current is
 * the single shared job, and Stop and AbortUnload both null it and clear PendingTiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using static BUG_TerraGrid.GameReform;

namespace BUG_TerraGrid;

/// <summary>
/// Paints an area block by block, one block per frame: the nearest block in mecha build range goes
/// first. Blocks out of reach wait (marked by PendingTiles) until they are reachable again.
/// </summary>
sealed class PaintJob
{
    /// <summary>
    /// Side length in tiles of a painting block; Plugin sets it from a config value limited to 1–20
    /// and updates it when the setting changes.
    /// </summary>
    public static int BlockSize { get; set; } = 12;

    public static PaintJob Current { get; private set; }
    public static bool Paused { get; set; }

    public readonly PlanetFactory Factory;
    private readonly GameData _gameData;
    /// <summary>
    /// Blocks, Centers and Brushes are parallel: index i of each describes the same block, so every
    /// insert and removal touches all three together.
    /// </summary>
    public readonly List<List<Vector3>> Blocks = new();
    public readonly List<Vector3> Centers = new();
    public readonly List<Brush> Brushes = new();
    public int Total;
    public int Done;
    /// <summary>
    /// Set once the out-of-range tip has been shown, so it pops up once per stretch of waiting
    /// instead of every frame; cleared when blocks are added or a block comes into reach.
    /// </summary>
    private bool _waiting;

    public PaintJob(PlanetFactory factory)
    {
        Factory = factory;
        _gameData = GameMain.data;
    }

    /// <summary>
    /// Adds blocks to the job. Tiles that are still pending on an earlier brush are taken over by
    /// this one.
    /// </summary>
    public void Add(Brush brush, List<List<Vector3>> blocks, int count)
    {
        // Every tile of the new blocks, used to strip those tiles from older blocks so each tile
        // stays only with the newest brush.
        var given = new HashSet<Vector3>();
        foreach (var block in blocks)
            given.UnionWith(block);

        // Walks backward so RemoveAt keeps the lower indices valid.
        for (int i = Blocks.Count - 1; i >= 0; i--)
        {
            // removed is the number of tiles taken from this block. Example: an old block of 144
            // tiles sharing 40 with the new area loses 40, Total drops by 40, its cached mesh is
            // dropped and its center is recomputed from the 104 left.
            int removed = Blocks[i].RemoveAll(given.Contains);
            if (removed == 0)
                continue;

            Total -= removed;
            PendingTiles.Forget(Blocks[i]);
            if (Blocks[i].Count == 0)
            {
                Blocks.RemoveAt(i);
                Centers.RemoveAt(i);
                Brushes.RemoveAt(i);
            }
            else
            {
                Centers[i] = Center(Blocks[i], out _);
            }
        }
        foreach (var block in blocks)
        {
            Blocks.Add(block);
            Centers.Add(Center(block, out _));
            Brushes.Add(brush);
        }
        Total += count;

        // The new blocks may be in reach, so the out-of-range tip may show again.
        _waiting = false;
    }

    public static bool Start(BuildTool_Reform tool, AreaGrid area, Brush brush)
    {
        // Restore mode caps blocks at 10 tiles per side, and the cost check uses blocks at least
        // 24 wide. Example: BlockSize 12 in restore mode gives side 10 and measureSide 24;
        // BlockSize 20 in another mode gives 20 and 24.
        int side = brush.Mode == RestoreMode ? Math.Min(BlockSize, 10) : BlockSize;
        int measureSide = Math.Max(24, side);

        // Points with the same index are the same tile; each is taken once.
        var points = new List<Vector3>();
        var blockKeys = new List<long>();
        var measureKeys = new List<long>();
        var seen = new HashSet<int>();
        // Keeps the first point of each tile index together with its two block keys, so points,
        // blockKeys and measureKeys stay aligned.
        for (int i = 0; i < area.Points.Count; i++)
        {
            if (seen.Add(area.Indices[i]))
            {
                points.Add(area.Points[i]);
                blockKeys.Add(area.BlockKey(i, side));
                measureKeys.Add(area.BlockKey(i, measureSide));
            }
        }

        // A refusal returns before the running job or the player is touched.
        string refusal = Measure(tool, brush, Split(points, measureKeys), out int count, out long soil);
        Plugin.Log?.LogInfo($"Area: {points.Count} tiles ({count} to paint), mode {brush.Mode}, item {brush.Item?.ID ?? 0}, soil ~{soil} of {tool.player.sandCount}" + (refusal != null ? $", refused: {refusal}" : ""));
        if (refusal != null)
        {
            UIRealtimeTip.Popup(refusal);
            return false;
        }
        // Nothing to paint counts as success and creates no job.
        if (count == 0)
            return true;

        var blocks = Split(points, blockKeys);
        if (Current != null && ReferenceEquals(Current.Factory, tool.factory))
        {
            Current.Add(brush, blocks, points.Count);
            Tick(); // so a block in reach starts at once
            return true;
        }
        // A job on another factory is replaced, and its highlight meshes are destroyed first.
        if (Current != null)
            PendingTiles.Clear();
        Current = new PaintJob(tool.factory);
        Current.Add(brush, blocks, points.Count);
        tool.player.ClearOrders();
        tool.controller.actionMine.miningType = EObjectType.Entity;
        tool.controller.actionMine.miningId = 0;
        tool.controller.actionMine.miningTick = 0;
        // Signals 1 when painting begins; Stop signals 2 when it ends.
        GameMain.gameScenario?.NotifyOnDoReformOpt(1);
        Tick();
        return true;
    }

    /// <summary>
    /// Groups points by key, keeping blocks in the order their keys first appear. Example: keys 5,
    /// 7, 5 for points a, b, c give blocks [a, c] and [b].
    /// </summary>
    internal static List<List<Vector3>> Split(IList<Vector3> points, IList<long> keys)
    {
        var blocks = new List<List<Vector3>>();
        var byBlock = new Dictionary<long, List<Vector3>>();
        for (int i = 0; i < points.Count; i++)
        {
            if (!byBlock.TryGetValue(keys[i], out var block))
            {
                block = new();
                byBlock[keys[i]] = block;
                blocks.Add(block);
            }
            block.Add(points[i]);
        }
        return blocks;
    }

    // ---------------------------------------------------------------- tick

    public static void Tick()
    {
        var job = Current;
        if (job == null)
            return;

        Player player = GameMain.mainPlayer;
        // A load, a new game or a factory that is no longer current ends the job at once, without
        // replaying deferred refreshes.
        if (!GameMain.isRunning || GameMain.isLoading || GameMain.data == null || player == null ||
            job.GameDataChanged() || job.Factory?.planet == null || job.Factory.planet.factory != job.Factory || job.Factory.planet.data == null)
        {
            AbortUnload();
            return;
        }

        // Blue squares show what is still waiting, also while paused and while walking out of range.
        PendingTiles.Draw(job.Factory.planet, job.Blocks);

        // Deferred terrain refresh (see PlanetRefresh), at most twice a second.
        PlanetRefresh.Flush(now: false);

        if (GameMain.isPaused || Paused)
            return;

        BuildTool_Reform tool = player.controller?.actionBuild?.reformTool;
        if (tool == null || player.factory != job.Factory || tool.factory != job.Factory)
        {
            Stop(notify: true, message: Text.LeftPlanet);
            return;
        }

        try
        {
            // The nearest block that has its center inside mecha reach.
            int nearest = -1;
            // Squared distances avoid a square root. reach starts at buildArea squared and shrinks
            // to each closer hit, so the last hit is the nearest in reach. Example: buildArea 80
            // gives 6400; centers at 5000 and 2000 pick the one at 2000.
            float reach = player.mecha.buildArea * player.mecha.buildArea;
            for (int i = 0; i < job.Centers.Count; i++)
            {
                float distance = (job.Centers[i] - (Vector3)player.position).sqrMagnitude;
                if (distance <= reach)
                {
                    reach = distance;
                    nearest = i;
                }
            }
            if (nearest < 0)
            {
                if (!job._waiting)
                    UIRealtimeTip.Popup(Text.OutOfRange);
                job._waiting = true;
                return;
            }
            job._waiting = false;

            List<Vector3> block = job.Blocks[nearest];
            Brush brush = job.Brushes[nearest];
            // The block leaves the job before painting, so a failure or exception does not retry
            // it.
            job.Blocks.RemoveAt(nearest);
            job.Centers.RemoveAt(nearest);
            job.Brushes.RemoveAt(nearest);
            PendingTiles.Forget(block);

            // Heightmap rendering and land percentage are held back while the block is painted
            // (see PlanetRefresh).
            bool completed = PlanetRefresh.Defer(() => GameReform.Apply(tool, brush, block));
            // Apply returning false ends the job with no tip.
            if (!completed)
            {
                Stop(notify: true, message: null);
                return;
            }

            job.Done += block.Count;
            // A job whose only block was this one shows no completion tip, because Done then
            // equals the block's size.
            if (job.Blocks.Count == 0)
                Stop(notify: true, message: job.Done > block.Count ? Text.Complete(job.Done) : null);
        }
        catch (Exception e)
        {
            Stop(notify: true, message: Text.Failed);
            Plugin.Log?.LogError(e);
        }
    }

    /// <summary>
    /// True only when the job captured game data and GameMain.data now refers to another object.
    /// </summary>
    private bool GameDataChanged() => _gameData != null && !ReferenceEquals(_gameData, GameMain.data);

    public static void Cancel()
    {
        if (Current != null)
            Stop(notify: true, message: Text.Cancelled);
    }

    /// <summary>
    /// Resets the same state as Stop, but drops the locked-level count unlogged and sends no
    /// scenario notice or tip.
    /// </summary>
    internal static void AbortUnload()
    {
        // The factory may already be gone: drop the deferred refreshes instead of running them.
        Current = null;
        Paused = false;
        PendingTiles.Clear();
        PlanetRefresh.Discard();
        LockedLevels.Released = 0;
    }

    /// <summary>
    /// Flushes deferred refreshes at once so the terrain shows its final state before the job is
    /// forgotten.
    /// </summary>
    private static void Stop(bool notify, string message)
    {
        Current = null;
        Paused = false;
        PendingTiles.Clear();
        PlanetRefresh.Flush(now: true);
        if (LockedLevels.Released > 0)
        {
            Plugin.Log?.LogInfo($"Locked terrain levels released: {LockedLevels.Released} points");
            LockedLevels.Released = 0;
        }
        if (notify)
            GameMain.gameScenario?.NotifyOnDoReformOpt(2);
        if (message != null)
            UIRealtimeTip.Popup(message);
    }
}
