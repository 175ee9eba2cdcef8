/*
 * BepInEx entry point that binds settings and hotkeys, applies the Harmony patches and drives
 * painting. Awake copies each setting into its static owner and keeps it in step through
 * SettingChanged. Update reads hotkeys only while a game runs unpaused with no text input active.
 * It then calls PaintJob.Tick every frame regardless of that gate. OnDestroy resets the tool flag
 * and painting state and removes the patches.
 */
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BUG_TerraGrid;

[BepInPlugin(Guid, Name, Version)]
[BepInIncompatibility("ExcelDsp.Painter")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "bug.dsp.terragrid";
    public const string Name = "BUG_TerraGrid";
    public const string Version = "1.0.4";

    internal static ManualLogSource Log;

    private Harmony _harmony;
    private ConfigEntry<KeyboardShortcut> _areaKey, _wayKey, _cancelKey, _pauseKey, _levelsKey;
    private ConfigEntry<bool> _levels;

    public void Awake()
    {
        Log = Logger;

        _areaKey = Config.Bind("Keys", "AreaMode", KeyboardShortcut.Deserialize("D + LeftControl"),
            "Turn area mode of the foundation tool on or off (off also closes the tool)");
        _wayKey = Config.Bind("Keys", "LongWayAround", KeyboardShortcut.Deserialize("P + LeftControl"),
            "Between the two corners, go the short way or the long way around the planet");
        _cancelKey = Config.Bind("Keys", "Cancel", KeyboardShortcut.Deserialize("D + LeftControl + LeftShift"),
            "Cancel the painting in progress");
        _pauseKey = Config.Bind("Keys", "PauseResume", KeyboardShortcut.Deserialize("P + LeftControl + LeftShift"),
            "Pause or resume the painting in progress");
        _levelsKey = Config.Bind("Keys", "FixLockedLevels", KeyboardShortcut.Deserialize("L + LeftControl"),
            "Turn FixLockedLevels (section Painting) on or off");

        var blockSize = Config.Bind("Painting", "BlockSize", 12,
            new ConfigDescription("Areas are painted in BlockSize x BlockSize blocks, one block per frame. Larger is faster but each frame does more work (restore: at most 10)",
                new AcceptableValueRange<int>(1, 20)));
        // Read once here; the handler below carries later changes over.
        PaintJob.BlockSize = blockSize.Value;
        blockSize.SettingChanged += (_, _) => PaintJob.BlockSize = blockSize.Value;

        var pending = Config.Bind("Painting", "ShowPendingTiles", true,
            "Mark tiles still to be painted (for example out of mecha range) with blue squares");
        PendingTiles.Enabled = pending.Value;
        pending.SettingChanged += (_, _) =>
        {
            PendingTiles.Enabled = pending.Value;
            // Turning highlighting off also frees the cached meshes at once instead of when the
            // job ends.
            if (!pending.Value)
                PendingTiles.Clear();
        };

        _levels = Config.Bind("Painting", "FixLockedLevels", false,
            "On planets that build by height, foundation that was once laid a level higher (for example on a hilltop) stays a step above the rest, and painting over it does not bring it down. " +
            "When on, painting lowers such spots to the new foundation. Off keeps terraces built on purpose");
        LockedLevels.Enabled = _levels.Value;
        _levels.SettingChanged += (_, _) => LockedLevels.Enabled = _levels.Value;

        _harmony = new Harmony(Guid);
        // Patches every Harmony-annotated class in this assembly, such as PlanetRefresh and
        // RestoreBuffer.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo(Name + " " + Version + " loaded");
    }

    public void OnDestroy()
    {
        // Leave no tool flag or painting state behind.
        AreaTool.On = false;
        // AbortUnload rather than Stop, so no deferred refresh is replayed and no notice or tip is
        // shown.
        PaintJob.AbortUnload();
        PendingTiles.Dispose();
        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    public void Update()
    {
        if (GameMain.isRunning && !GameMain.isLoading && !GameMain.isPaused && !DSPGame.IsMenuDemo && !VFInput.inputing && GameMain.mainPlayer != null)
        {
            // Cancel is tested before AreaMode, so only one of the two acts in a frame.
            if (_cancelKey.Value.IsDown())
            {
                PaintJob.Cancel();
            }
            else if (_areaKey.Value.IsDown())
            {
                AreaTool.On = !AreaTool.On;
                if (!AreaTool.On)
                    CloseTool();
                UIRealtimeTip.Popup(Text.Mode(AreaTool.On), false, 0);
            }
            // A second chain: pause, locked-level fix and direction exclude one another but can
            // act in the same frame as cancel or area mode.
            if (_pauseKey.Value.IsDown())
            {
                if (PaintJob.Current != null)
                {
                    PaintJob.Paused = !PaintJob.Paused;
                    UIRealtimeTip.Popup(Text.Paused(PaintJob.Paused), false, 0);
                }
            }
            else if (_levelsKey.Value.IsDown())
            {
                _levels.Value = !_levels.Value; // writes through to the saved config
                UIRealtimeTip.Popup(Text.FixLevels(_levels.Value), false, 0);
            }
            else if (_wayKey.Value.IsDown() && AreaTool.On)
            {
                AreaTool.ShortWay = !AreaTool.ShortWay;
                UIRealtimeTip.Popup(Text.Way(AreaTool.ShortWay), false, 0);
            }
        }

        // Outside the input gate, so a job still aborts on unload or stops on leaving the planet
        // while hotkeys are blocked.
        PaintJob.Tick();
    }

    private static void CloseTool()
    {
        var player = GameMain.mainPlayer;
        var tool = player?.controller?.actionBuild?.reformTool;
        // Nothing to close when the tool is missing or inactive.
        if (tool == null || !tool.active)
            return;
        // Empty the hand and close the foundation tool.
        player.SetHandItems(0, 0, 0);
        tool._Close();
    }
}
