/*
 * Stamps and measures terrain reform over a selection of any shape by borrowing the game's own
 * private brush code through reflection. A Brush freezes the tool's mode, colour, type, bury flag
 * and held item at one moment, and WithBrush installs it on the tool for the length of one call,
 * then puts every borrowed field back. Measure runs over all blocks before any work starts, so a
 * selection can be refused as a whole; Apply then stamps one block at a time. Item counts consult
 * a transpiler's counter when one is patched onto the flatten, and otherwise add the delivery
 * package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BUG_TerraGrid;

/// <summary>
/// An immutable copy of the reform settings, so later stamping uses the settings captured at that
/// moment and not whatever the tool shows by then.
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
        Mode = mode;
        Color = color;
        Type = type;
        Bury = bury;
        Item = item;
    }

    /// <summary>
    /// Reads the tool's current reform mode, colour, type, bury flag and hand item into a new
    /// Brush.
    /// </summary>
    public static Brush Capture(BuildTool_Reform tool)
    {
        return new Brush(tool.reformMode, tool.brushColor, tool.brushType, tool.buryVeins, tool.handItem);
    }
}

// The game's own measure and its own stamp, over a selection of arbitrary
// shape.
internal static class GameReform
{
    /// <summary>
    /// Handles to private members of the tool and the player; HandCount and HandInc are property
    /// setters that WithHandGuard calls to empty and refill the hand.
    /// </summary>
    private static readonly MethodInfo Prepare = AccessTools.Method(typeof(BuildTool_Reform), "PrepareBrushPoints");
    private static readonly MethodInfo Flatten = AccessTools.Method(typeof(BuildTool_Reform), "DoFlattenExecute");
    private static readonly MethodInfo Restore = AccessTools.Method(typeof(BuildTool_Reform), "DoRestoreExecute");
    private static readonly FieldInfo Pit = AccessTools.Field(typeof(BuildTool_Reform), "removeBasePitRuinId");
    private static readonly FieldInfo Line = AccessTools.Field(typeof(BuildTool_Reform), "lineDrawingMode");
    private static readonly FieldInfo Package = AccessTools.Field(typeof(BuildTool), "tmpPackage");
    private static readonly MethodInfo HandCount = AccessTools.PropertySetter(typeof(Player), nameof(Player.inhandItemCount));
    private static readonly MethodInfo HandInc = AccessTools.PropertySetter(typeof(Player), nameof(Player.inhandItemInc));

    // Measures a whole selection up front, so it can be refused when items or
    // soil are missing.
    internal static string Measure(BuildTool_Reform tool, Brush brush, List<List<Vector3>> blocks,
                                   out int tiles, out long sand)
    {
        Player player = tool.player;
        long cost = 0, gain = 0;
        int count = 0, items = 0;
        List<Vector3> snapped = new List<Vector3>();

        // Each point is snapped on its own with a one-tile brush. In mode 1 (the restore path)
        // each snapped tile's cost and gain are added directly. In any other mode the snapped
        // points are gathered per block for one flatten measure.
        string fail = WithBrush(tool, brush, () =>
        {
            foreach (List<Vector3> block in blocks)
            {
                snapped.Clear();
                foreach (Vector3 point in block)
                {
                    Snap(tool, point);
                    if ((int)Pit.GetValue(tool) != 0)
                    {
                        return "A Dark Fog base pit is in the selection; remove it with the normal foundation brush first.";
                    }
                    // A tile the game refused to snap leaves index -1 and is neither counted nor
                    // charged.
                    if (tool.cursorIndices[0] < 0)
                    {
                        continue;
                    }
                    count++;
                    if (brush.Mode == 1)
                    {
                        int c = 0, g = 0;
                        Compute(tool, Radius, ref c, ref g);
                        cost += c;
                        gain += g;
                    }
                    else
                    {
                        items += tool.cursorPointCount;
                        for (int i = 0; i < tool.cursorPointCount; i++)
                        {
                            snapped.Add(tool.cursorPoints[i]);
                        }
                    }
                }
                if (snapped.Count > 0)
                {
                    // Each block is measured as one flatten over its snapped points.
                    Vector3 center = Center(block, out float radius);
                    int c = 0, g = 0;
                    tool.factory.ComputeFlattenTerrainReform(
                        snapped.ToArray(), center, radius, snapped.Count, ref c, ref g, 3f, 1f);
                    cost += c;
                    gain += g;
                }
            }
            return null;
        });

        // A null return means the selection may go ahead; tiles is set even when a message is
        // returned.
        tiles = count;
        sand = 0L;
        if (fail != null || count == 0)
        {
            return fail;
        }
        if (brush.Mode == 1)
        {
            sand = cost - gain;
        }
        else
        {
            if (brush.Item is null)
            {
                return "Pick a foundation first.";
            }
            int id = brush.Item.ID;
            // The hand counts only when it already holds this item. For example, 40 in the
            // package, 10 in delivery and 5 in hand give 55.
            int held = ItemCount(player, id) + (player.inhandItemId == id ? player.inhandItemCount : 0);
            if (held < items)
            {
                return Text.LackOfItems(items, held);
            }
            // The sand count is read with a hand of another item set aside, and with the scratch
            // package mirroring the player's own. Cost and gain are clamped because they were
            // summed as long.
            sand = WithHandGuard(player, id, () =>
            {
                CopyPackage(tool);
                return tool.GetNeedSandCountByInc(id, items, Clamp(cost), Clamp(gain));
            });
            // With feature key 1100001 and sandbox tools enabled, no soil is charged.
            if (GameMain.data.history.HasFeatureKey(1100001) && GameMain.sandboxToolsEnabled)
            {
                sand = 0L;
            }
        }
        // Fails when the player holds less soil than needed; with 300 needed and 200 held, the
        // message reports both numbers.
        return sand > player.sandCount ? Text.NotEnoughSoil(sand, player.sandCount) : null;
    }

    // The item counter of a transpiler patched onto DoFlattenExecute, if one
    // provides it.
    private static MethodInfo DeliveryCount()
    {
        // Looks for a public static int GetItemCount(StorageComponent, int) on the declaring type
        // of each transpiler patched onto DoFlattenExecute. It returns the first match, or null
        // when there are no patches or no such method.
        Patches info = Harmony.GetPatchInfo(Flatten);
        return info?.Transpilers.Select(p => p.PatchMethod.DeclaringType?.GetMethod(
            "GetItemCount",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new[] { typeof(StorageComponent), typeof(int) },
            null)).FirstOrDefault(m => m != null && m.ReturnType == typeof(int));
    }

    // Items in the player's own package, counted the patched way when there is one.
    private static int NativeCount(Player player, int itemId)
    {
        MethodInfo delivery = DeliveryCount();
        return delivery is null
            ? player.package.GetItemCount(itemId)
            : (int)delivery.Invoke(null, new object[] { player.package, itemId });
    }

    internal static int ItemCount(Player player, int itemId)
    {
        int native = NativeCount(player, itemId);
        // The delivery package is added only when no patched counter was found, and only once it
        // is unlocked.
        DeliveryPackage delivery = DeliveryCount() == null ? player.deliveryPackage : null;
        return native + (delivery is { unlocked: true } ? delivery.GetItemCount(itemId) : 0);
    }

    // Moves what the package lacks over from the delivery package.
    private static void TopUp(Player player, int itemId, int need)
    {
        DeliveryPackage delivery = player.deliveryPackage;
        // Nothing is moved when a patched counter exists or the delivery package is locked or
        // absent.
        if (DeliveryCount() != null || delivery is not { unlocked: true })
        {
            return;
        }
        // For example, with 30 needed and 12 in the package, 18 are requested. The loop stops when
        // delivery yields a different item or none.
        int left = need - player.package.GetItemCount(itemId);
        while (left > 0)
        {
            int id = itemId, count = left, inc = 0;
            delivery.TakeItems(ref id, ref count, out inc);
            if (id != itemId || count <= 0)
            {
                break;
            }
            int added = player.package.AddItemStacked(itemId, count, inc, out int remainInc);
            // What the package could not take goes back to delivery, with its leftover inc, and
            // the loop ends.
            if (added < count)
            {
                delivery.AddItem(itemId, count - added, remainInc, out _);
                break;
            }
            left -= added;
        }
    }

    private static int Clamp(long value)
    {
        // Saturates instead of wrapping; 3,000,000,000 becomes int.MaxValue.
        return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value));
    }

    // Stamps one block with the game's own flatten or restore.
    internal static bool Apply(BuildTool_Reform tool, Brush brush, List<Vector3> block)
    {
        // Returns false when a pit, a missing item or too little soil stops the stamp, and true
        // once stamped or when nothing was there to stamp.
        return WithBrush(tool, brush, () =>
        {
            List<Vector3> points = new List<Vector3>(block.Count);
            List<int> indices = new List<int>(block.Count);
            foreach (Vector3 point in block)
            {
                Snap(tool, point);
                if ((int)Pit.GetValue(tool) != 0)
                {
                    UIRealtimeTip.Popup("A Dark Fog base pit is in the selection; remove it with the normal foundation brush first.", true, 0);
                    return false;
                }
                if (tool.cursorIndices[0] >= 0)
                {
                    indices.Add(tool.cursorIndices[0]);
                    for (int i = 0; i < tool.cursorPointCount; i++)
                    {
                        points.Add(tool.cursorPoints[i]);
                    }
                }
            }

            if (indices.Count == 0)
            {
                return true;    // nothing to stamp
            }
            // The whole block is stamped as one brush: every snapped point, the
            // tile indices, and a square brush size around the mean centre.
            int size = (int)Math.Ceiling(Math.Sqrt(indices.Count));
            int vertices = Math.Max(100, Math.Max(size * size, points.Count));
            tool.cursorPoints = new Vector3[vertices];
            points.CopyTo(tool.cursorPoints);
            tool.cursorIndices = new int[vertices];
            for (int i = 0; i < vertices; i++)
            {
                tool.cursorIndices[i] = i < indices.Count ? indices[i] : -1;
            }
            tool.cursorPointCount = points.Count;
            tool.brushSize = size;
            // Centre is reached only with a non-empty block, which Center needs because it reads
            // points[0].
            tool.reformCenterPoint = Center(block, out float radius);

            int cost = 0, gain = 0;
            Compute(tool, radius, ref cost, ref gain);

            // Mode 1 restores and is charged cost minus gain; it uses no items.
            if (brush.Mode == 1)
            {
                return Execute(tool, Restore, radius, cost - gain);
            }
            if (brush.Item is null)
            {
                return false;
            }
            Player player = tool.player;
            return WithHandGuard(player, brush.Item.ID, () =>
            {
                // Fetch what is missing from the delivery package first.
                TopUp(player, brush.Item.ID, tool.cursorPointCount - player.inhandItemCount);
                // Checked again after the top-up, since delivery may have had too few.
                if (NativeCount(player, brush.Item.ID) + player.inhandItemCount < tool.cursorPointCount)
                {
                    UIRealtimeTip.Popup(Text.LackOfItem, true, 1);
                    return false;
                }
                CopyPackage(tool);
                int need = tool.GetNeedSandCountByInc(brush.Item.ID, tool.cursorPointCount, cost, gain);
                if (GameMain.data.history.HasFeatureKey(1100001) && GameMain.sandboxToolsEnabled)
                {
                    need = 0;
                }
                return Execute(tool, Flatten, radius, need);
            });
        });
    }

    private static bool Execute(BuildTool_Reform tool, MethodInfo action, float radius, int need)
    {
        // Refuses when soil would go below zero, e.g. 50 held with 80 needed. Otherwise the
        // private flatten or restore is called with the radius, the soil need and true.
        if (tool.player.sandCount - need < 0L)
        {
            UIRealtimeTip.Popup(Text.NotEnoughSoilPile, true, 0);
            return false;
        }
        action.Invoke(tool, new object[] { radius, need, true });
        return true;
    }

    private static void Compute(BuildTool_Reform tool, float radius, ref int cost, ref int gain)
    {
        // Mode 1 measures a restore over brushSize squared tiles; every other mode measures a
        // flatten over the cursor points.
        if (tool.reformMode == 1)
        {
            tool.factory.ComputeRestoreTerrainReform(
                tool.cursorPoints, tool.cursorIndices, tool.brushSize * tool.brushSize, tool.reformCenterPoint,
                radius, tool.cursorPointCount, ref cost, ref gain, 3f, 1f);
        }
        else
        {
            tool.factory.ComputeFlattenTerrainReform(
                tool.cursorPoints, tool.reformCenterPoint, radius, tool.cursorPointCount, ref cost, ref gain, 3f, 1f);
        }
    }

    // Centre at the mean direction of the points, at their radius; the reach
    // is the furthest point plus a margin.
    internal static Vector3 Center(List<Vector3> points, out float radius)
    {
        Vector3 sum = Vector3.zero;
        foreach (Vector3 p in points)
        {
            sum += p;
        }
        Vector3 center = sum.normalized * points[0].magnitude;
        float furthest = 0f;
        foreach (Vector3 p in points)
        {
            furthest = Math.Max(furthest, (p - center).magnitude);
        }
        radius = furthest + Radius;
        return center;
    }

    private const float Radius = 0.990946f;

    // Lets the game prepare its brush points around one point.
    private static void Snap(BuildTool_Reform tool, Vector3 point)
    {
        // Reset first, so that if the game prepares no tile here, the -1 stays and callers can
        // skip the point.
        tool.cursorIndices[0] = -1;
        Prepare.Invoke(tool, new object[] { point });
    }

    // Mirrors the player's package into the tool's scratch package.
    private static void CopyPackage(BuildTool_Reform tool)
    {
        // The scratch package is made again whenever it is missing or its size differs from the
        // player's, before the grids are copied.
        StorageComponent package = (StorageComponent)Package.GetValue(tool);
        if (package is null || package.size != tool.player.package.size)
        {
            package = new StorageComponent(tool.player.package.size);
            Package.SetValue(tool, package);
        }
        Array.Copy(tool.player.package.grids, package.grids, package.size);
    }

    /// <summary>
    /// Saves every tool field the body may touch, including the point count and centre that
    /// snapping changes. It then sets a blank 100-slot one-tile brush with line drawing off and the
    /// given settings. The finally block restores all of them, even after an early return or
    /// exception.
    /// </summary>
    private static T WithBrush<T>(BuildTool_Reform tool, Brush brush, Func<T> body)
    {
        Vector3[] points = tool.cursorPoints;
        int[] indices = tool.cursorIndices;
        int count = tool.cursorPointCount;
        int size = tool.brushSize;
        Vector3 center = tool.reformCenterPoint;
        int line = (int)Line.GetValue(tool);
        int mode = tool.reformMode;
        int color = tool.brushColor;
        int type = tool.brushType;
        bool bury = tool.buryVeins;
        ItemProto item = tool.handItem;
        try
        {
            tool.cursorPoints = new Vector3[100];
            tool.cursorIndices = new int[100];
            for (int i = 0; i < 100; i++)
            {
                tool.cursorIndices[i] = -1;
            }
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
            tool.cursorPoints = points;
            tool.cursorIndices = indices;
            tool.cursorPointCount = count;
            tool.brushSize = size;
            tool.reformCenterPoint = center;
            Line.SetValue(tool, line);
            tool.reformMode = mode;
            tool.brushColor = color;
            tool.brushType = type;
            tool.buryVeins = bury;
            tool.handItem = item;
        }
    }

    // Runs the body with a hand that holds some other item emptied for the
    // while, so that item is neither counted nor spent.
    private static T WithHandGuard<T>(Player player, int itemId, Func<T> body)
    {
        // A hand that is empty or already holds this item is left as it is.
        if (player.inhandItemId == itemId || player.inhandItemCount == 0)
        {
            return body();
        }
        int count = player.inhandItemCount;
        int inc = player.inhandItemInc;
        HandCount.Invoke(player, new object[] { 0 });
        HandInc.Invoke(player, new object[] { 0 });
        try
        {
            return body();
        }
        finally
        {
            // Count and inc are put back even when the body throws.
            HandCount.Invoke(player, new object[] { count });
            HandInc.Invoke(player, new object[] { inc });
        }
    }
}
