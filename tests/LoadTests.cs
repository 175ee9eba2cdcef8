/*
 * Loads the plugin in the host and checks its log line, the key and painting defaults written to
 * the new config file, and that Harmony has patched exactly these eight game methods. A BlockSize
 * of 5 reaches PaintJob.BlockSize as it is, while 50 is held at 20 both there and in the saved
 * file. Disposing the host removes every patch under the plugin's Guid.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BUG_TerraGrid;
using HarmonyLib;
using Xunit;

public class LoadTests : Fixture
{
    [Fact]
    public void LoadBindsSettingsPatchesAndUnloadRemovesThePatches()
    {
        Assert.Contains("[Info   :BUG_TerraGrid] BUG_TerraGrid 1.0.4 loaded", Output.ToString());
        string config = File.ReadAllText(ConfigPath);
        foreach (string line in new[] { "[Keys]", "AreaMode = D + LeftControl", "LongWayAround = P + LeftControl", "Cancel = D + LeftControl + LeftShift",
            "PauseResume = P + LeftControl + LeftShift", "FixLockedLevels = L + LeftControl", "[Painting]", "BlockSize = 12", "ShowPendingTiles = true", "FixLockedLevels = false" })
            Assert.Contains(line, config);

        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "BuildTool_Reform._OnClose", "BuildTool_Reform._OnFree", "BuildTool_Reform.DoFlattenExecute", "BuildTool_Reform.UpdateBrushMode",
            "PlanetAlgorithm.CalcLandPercent", "PlanetFactory.ComputeRestoreTerrainReform", "PlanetFactory.FlattenTerrainReform", "PlanetFactory.RenderLocalPlanetHeightmap" }, patched);

        // Bind on a key that is already bound returns the plugin's own entry, so setting Value
        // changes the live setting.
        var blockSize = Chainloader.Plugins[0].Config.Bind("Painting", "BlockSize", 12, "");
        blockSize.Value = 5;
        Assert.Equal(5, PaintJob.BlockSize);
        blockSize.Value = 50;
        Assert.Equal(20, PaintJob.BlockSize);
        Assert.Contains("BlockSize = 20", File.ReadAllText(ConfigPath));

        Host.Dispose();
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    }
}
