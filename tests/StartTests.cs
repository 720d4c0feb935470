/*
 * Checks that the plugin started cleanly: the captured log holds the load message and no
 * patch-failure message, the city-gate and aqua-only start flags are on, and the config file holds
 * the expected setting lines.
 */
using System.IO;
using MiraVia;
using MiraVia.Maps.Aqua;
using Xunit;

namespace MiraVia.Tests
{
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void PluginStartsWithEveryPatchAndItsSettings()
        {
            string log = PluginHost.Log.ToString();
            Assert.Contains("Aqua Maps 1.0.0 yuklendi.", log);
            Assert.DoesNotContain("Patch uygulanamadi", log);
            Assert.True(CityGate.AlwaysOpen);
            Assert.True(PluginHost.OnlyAquaAtStart);
            string cfg = File.ReadAllText(PluginHost.ConfigFile);
            Assert.Contains("OnlyDepthsMaps = false", cfg);
            Assert.Contains("AlwaysOpenCityGate = true", cfg);
        }
    }
}
