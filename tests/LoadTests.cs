/*
 * Job 1: BepInEx loads the mod, which binds its config, creates its network events, applies its
 * three patches and warns about the other cart mod.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace ShrinkingCart.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so Host.Start runs before each test rather
        /// than once per class.
        /// </summary>
        public LoadTests() => Host.Start();

        [Fact]
        public void LoaderStartsThePluginWithConfigEventsPatchesAndWarning()
        {
            // The plugin must be registered in Chainloader.PluginInfos under Plugin.Guid, and its
            // instance must be a Plugin.
            Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Guid].Instance);
            // The config file is read as raw text, so these asserts check the default values that
            // were written to disk.
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "shrinkingcart.cfg"));
            Assert.Contains("ShrinkPercentage = 50", config);
            Assert.Contains("FuseKey = F", config);
            // Both network events are static fields reached by reflection, and a null value means
            // the event was never created.
            Assert.NotNull(AccessTools.Field(typeof(Fusion), "requestEvent").GetValue(null));
            Assert.NotNull(AccessTools.Field(typeof(Fusion), "resultEvent").GetValue(null));
            // Each of the three patched methods must list Plugin.Guid among its Harmony patch
            // owners.
            foreach (var method in new[]
            {
                AccessTools.Method(typeof(StatsManager), nameof(StatsManager.RunStartStats)),
                AccessTools.Method(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems)),
                AccessTools.Method(typeof(PhysGrabCart), nameof(PhysGrabCart.StateMessages)),
            })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
            // The warning is found by substring in the captured log lines.
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("CartFusion is also installed"));
        }
    }
}
