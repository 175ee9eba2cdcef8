/*
 * Each test runs the plugin in the example host, one at a time (the plugin's state is static),
 * with a fresh config file and the console captured.
 */
using System;
using System.IO;
using System.Linq;
using BUG_TerraGrid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Fixture : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");
    protected readonly Host Host;
    protected readonly StringWriter Output = new();
    private readonly TextWriter _console = Console.Out;

    protected Fixture()
    {
        if (File.Exists(ConfigPath))
            File.Delete(ConfigPath);
        Console.SetOut(Output);
        Host = new Host();
    }

    public void Dispose()
    {
        Host.Dispose();
        Console.SetOut(_console);
    }

    protected string CursorText => Host.Player.controller.actionBuild.model.cursorText;
    protected string LastTip => UIRealtimeTip.Tips.LastOrDefault();
    protected byte[] Tiles => Host.Planet.factory.platformSystem.reformData;

    protected void Stock(int items = 1000, long soil = 100000)
    {
        Host.Give(items);
        Host.Player.SetSandCount(soil, ESandSource.Construction);
    }

    /// <summary>Starts a job that waits, the mecha out of reach.</summary>
    protected void StartWaiting(float lat1, float lon1, float lat2, float lon2)
    {
        Stock();
        Host.Player.position = Host.At(30f, 0f);
        Select(0, lat1, lon1, lat2, lon2);
        Host.Click();
    }

    /// <summary>Area mode on, the tool open in a mode, the first corner clicked and the cursor on the second.</summary>
    protected void Select(int mode, float lat1, float lon1, float lat2, float lon2)
    {
        Host.OpenTool(mode);
        if (!AreaTool.On)
            Host.Key("D + LeftControl");
        Host.Cursor = Host.At(lat1, lon1);
        Host.Click();
        Host.Cursor = Host.At(lat2, lon2);
        Host.Frame();
    }

    /// <summary>Selects, confirms and runs frames until the job ends.</summary>
    protected void Paint(int mode, float lat1, float lon1, float lat2, float lon2)
    {
        Select(mode, lat1, lon1, lat2, lon2);
        Host.Click();
        for (int i = 0; i < 100 && PaintJob.Current != null; i++)
            Host.Frame();
    }
}
