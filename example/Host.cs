/*
 * The example host: it does what the loader, the engine and the game do for the plugin. It builds a
 * game on a levelized planet of radius 200 with the mecha (reach 80) at latitude 0, longitude 0,
 * loads the plugin through the Chainloader and runs frames: time, keys, the build click, the
 * tool's brush update at the cursor, then the plugin's Update.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

public sealed class Host : IDisposable
{
    public const int Foundation = 1131;

    public readonly PlanetData Planet = new(200f, levelized: true);
    public readonly Player Player;
    public readonly BuildTool_Reform Tool;
    public Vector3 Cursor;
    private int _tipsShown;
    private string _cursorText;

    public Host()
    {
        GameMain.isRunning = true;
        GameMain.isLoading = GameMain.isPaused = GameMain.sandboxToolsEnabled = false;
        GameMain.data = new GameData();
        GameMain.gameScenario = new GameScenarioLogic();
        DSPGame.IsMenuDemo = VFInput.inputing = VFInput.onGUI = false;
        UIRealtimeTip.Tips.Clear();
        PlanetAlgorithm.landPercentCalls = 0;

        Player = new Player { planet = Planet, factory = Planet.factory, position = At(0f, 0f) };
        Player.mecha.buildArea = 80f;
        Tool = new BuildTool_Reform
        {
            player = Player, planet = Planet, factory = Planet.factory,
            controller = Player.controller, actionBuild = Player.controller.actionBuild,
        };
        Player.controller.actionBuild.reformTool = Tool;
        GameMain.mainPlayer = Player;
        GameMain.localPlanet = Planet;
        Cursor = Player.position;

        Chainloader.LoadPlugins(typeof(BUG_TerraGrid.Plugin).Assembly);
    }

    /// <summary>The point on the ground at a latitude and longitude in degrees.</summary>
    public Vector3 At(float lat, float lon) => PlanetGrid.Surface(lat / 360.0, lon / 360.0, Planet.realRadius);

    public void Frame()
    {
        Time.unscaledTime += 1f / 60f;
        Graphics.Drawn.Clear();
        if (Tool.active)
            Tool.UpdateBrushMode(Cursor);
        Chainloader.Update();
        Input.Held.Clear();
        Input.Pressed.Clear();
        VFInput._buildConfirm.onDown = false;

        foreach (string tip in UIRealtimeTip.Tips.Skip(_tipsShown))
            Console.WriteLine("tip: " + tip);
        _tipsShown = UIRealtimeTip.Tips.Count;
        string text = Player.controller.actionBuild.model.cursorText;
        if (text != _cursorText)
            Console.WriteLine("cursor: " + (_cursorText = text));
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Frame();
    }

    /// <summary>Presses a shortcut such as "D + LeftControl" for one frame.</summary>
    public void Key(string shortcut)
    {
        var keys = KeyboardShortcut.Deserialize(shortcut);
        Input.Held.UnionWith(keys.Modifiers.Append(keys.MainKey));
        Input.Pressed.Add(keys.MainKey);
        Frame();
    }

    public void Click()
    {
        VFInput._buildConfirm.onDown = true;
        Frame();
    }

    /// <summary>Opens the foundation tool in a mode (0 foundation, 1 restore), foundation in hand.</summary>
    public void OpenTool(int mode)
    {
        Tool.active = true;
        Tool.reformMode = mode;
        Tool.handItem = new ItemProto(Foundation);
        Player.SetHandItems(Foundation, 0, 0);
    }

    public void CloseTool()
    {
        if (Tool.active)
            Tool._Close();
        Player.SetHandItems(0, 0, 0);
    }

    public void Give(int count)
    {
        int remainInc = 0;
        Player.package.AddItemStacked(Foundation, count, 0, ref remainInc);
    }

    public void Delivery(int count)
    {
        Player.deliveryPackage.unlocked = true;
        Player.deliveryPackage.AddItem(Foundation, count, 0, out _);
    }

    public void Pit(float lat, float lon) =>
        Planet.basePits[Planet.factory.platformSystem.TileAt(At(lat, lon), Planet.realRadius, out _)] = Planet.basePits.Count + 1;

    /// <summary>Foundation locked one plane up within 3 m of a spot.</summary>
    public void Terrace(float lat, float lon)
    {
        Planet.factory.platformSystem.EnsureReformData();
        foreach (int index in Planet.data.Near(At(lat, lon), 3f))
        {
            Planet.data.SetMod(index, 3, 1);
            Planet.factory.platformSystem.reformData[Planet.factory.platformSystem.TileAt(Planet.data.vertices[index], 1f, out _)] = 1;
        }
    }

    public void Sandbox()
    {
        GameMain.data.history.featureKeys.Add(1100001);
        GameMain.sandboxToolsEnabled = true;
    }

    public void Leave()
    {
        Player.planet = null;
        Player.factory = null;
        GameMain.localPlanet = null;
    }

    public int FoundationTiles => Planet.factory.platformSystem.reformData?.Count(b => b != 0) ?? 0;

    public string Summary() =>
        $"tiles {FoundationTiles}, items {Player.package.GetItemCount(Foundation)} + delivery {Player.deliveryPackage.GetItemCount(Foundation)}, " +
        $"soil {Player.sandCount}, renders {Planet.factory.heightmapRenders}, squares {Graphics.Drawn.Count}";

    /// <summary>Unloads the plugin.</summary>
    public void Dispose() => Chainloader.DestroyPlugins();
}
