using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BUG_TerraGrid;

// A drag selection over the present mode and brush: it holds its two corners
// until its own confirm input, and shows what is selected.
[HarmonyPatch(typeof(BuildTool_Reform))]
internal static class AreaTool
{
    private static readonly AreaGrid Area = new AreaGrid();
    private static Vector3[] _points = new Vector3[400];      // what the tool is drawing
    private static int[] _indices = new int[400];
    private static BuildTool_Reform _tool;
    private static Vector3[] _savedPoints;
    private static int[] _savedIndices;
    private static int _savedSize;
    private static int _shownSize;               // to tell the tool's own brushSize changes apart
    private static Vector3? _corner;             // where the selection starts, once clicked
    private static bool _on;
    private static (PlanetData, long, long, bool) _lastKey;

    public static bool On
    {
        get => _on;
        set
        {
            if (!value)
            {
                Release();    // done the instant it is off, not when the tool next updates
            }
            _on = value;
        }
    }

    // Which way round the planet a long selection runs.
    public static bool ShortWay { get; set; } = true;

    [HarmonyPrefix]
    [HarmonyPatch("UpdateBrushMode")]
    private static bool UpdateBrushMode(BuildTool_Reform __instance, Vector3 currentCastPos)
    {
        if (!_on)
        {
            return true;
        }
        Hover(__instance, currentCastPos);
        return false;    // and none of vanilla's, which would clear this again
    }

    [HarmonyPrefix]
    [HarmonyPatch("_OnClose")]
    private static void OnClose(BuildTool_Reform __instance)
    {
        // Only the tool whose cursor was taken is given back.
        if (__instance == _tool)
        {
            Release();
        }
    }

    // The tool can also be freed without closing.
    [HarmonyPrefix]
    [HarmonyPatch("_OnFree")]
    private static void OnFree(BuildTool_Reform __instance)
    {
        if (__instance == _tool)
        {
            Release();
        }
    }

    private static void Hover(BuildTool_Reform tool, Vector3 cursor)
    {
        // For another tool instance, the previous one is given back first. This one's arrays and
        // brush size are then kept, to be returned on release.
        if (_tool != tool)
        {
            Release();
            _tool = tool;
            _savedPoints = tool.cursorPoints;
            _savedIndices = tool.cursorIndices;
            _savedSize = _shownSize = tool.brushSize;
        }
        // The brush size was changed by someone else: that is the one to give back.
        if (tool.brushSize != _shownSize)
        {
            _savedSize = tool.brushSize;
        }

        int segment = tool.planet.aux.mainGrid.segment;
        (PlanetData, long, long, bool) key = (tool.planet, AreaGrid.TileKey(segment, _corner ?? cursor),
                                              AreaGrid.TileKey(segment, cursor), ShortWay);
        // The key holds tiles, not raw points. The selection is rebuilt only when a corner moves
        // to another tile, or when the planet or the way round changes.
        if (!key.Equals(_lastKey))
        {
            Area.Select(tool.planet, _corner ?? cursor, cursor, ShortWay);
            _lastKey = key;
        }

        int count = Area.Points.Count;
        Show(tool, count, count > 0 ? Area.Points[count / 2] : cursor);

        string text = _corner is null
            ? "Click the first corner"
            : Text.Selected(Area.ColumnCount, Area.RowCount, count);
        if (!ShortWay)
        {
            text += " — long way around";
        }
        PaintJob job = PaintJob.Current;
        if (job != null)
        {
            text = Text.Painting(job.Done, job.Total, PaintJob.Paused) + "\n" + text;
        }
        tool.actionBuild.model.cursorText = text;
        UICursor.SetCursor(ECursor.Prop);
        // Acts only on the press, and not while the pointer is over the interface.
        if (!VFInput._buildConfirm.onDown || VFInput.onGUI)
        {
            return;
        }
        if (_corner is null)
        {
            _corner = cursor;
        }
        else
        {
            // The corner is cleared only once the job has started; otherwise
            // it stays, so the same selection can be retried.
            if (PaintJob.Start(tool, Area, Brush.Capture(tool)))
            {
                _corner = null;
            }
        }
    }

    private static void Show(BuildTool_Reform tool, int count, Vector3 center)
    {
        // This is the smallest square brush that holds every tile. 30 tiles give 6, so there are
        // 36 slots and slots 30 to 35 get -1. With no tiles it is 1.
        int blocks = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
        int size = blocks * blocks;
        // The arrays only grow. They are handed to the tool and kept between hovers.
        if (_indices.Length < size)
        {
            _indices = new int[size];
            _points = new Vector3[size];
        }
        Area.Points.CopyTo(_points);
        Area.Indices.CopyTo(_indices);
        for (int i = count; i < size; i++)
        {
            _indices[i] = -1;
        }
        tool.cursorPoints = _points;
        tool.cursorIndices = _indices;
        tool.cursorPointCount = count;
        // Recording _shownSize lets the check above tell this value apart from one set elsewhere.
        tool.brushSize = _shownSize = blocks;
        tool.reformCenterPoint = center;
    }

    // Off again: a selection that is still showing goes, and the cursor and the
    // brush size are given back. Also reached from the close and the free.
    private static void Release()
    {
        _corner = null;
        if (_tool != null)
        {
            _tool.cursorPoints = _savedPoints;
            _tool.cursorIndices = _savedIndices;
            _tool.brushSize = _savedSize;
            _tool.cursorPointCount = 0;
            for (int i = 0; i < _tool.cursorIndices.Length; i++)
            {
                _tool.cursorIndices[i] = -1;
            }
        }
        _tool = null;
        _savedPoints = null;
        _savedIndices = null;
        ShortWay = true;    // a way round has no meaning outside an area
        // Cleared so that the next hover rebuilds the selection.
        _lastKey = default;
    }
}
