/*
 * Checks that DFM thresholds survive a save and a fresh load. The private static Load is called by
 * reflection to read the file again. The shared Dfm section is then put back to defaults.
 */
using System.IO;
using GarsaLor;
using Xunit;

namespace AlredexTools.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { _ = TestEnvironment.Root; }

        [Fact]
        public void DfmThresholdsAreSavedToTheSettingsFileAndReadBack()
        {
            var rules = DfmRules.FromSettings();
            Assert.Equal(3.0, rules.MinHoleDiameterMm);
            // Starts from the default minimum hole diameter of 3.0.
            rules.MinHoleDiameterMm = 4.5;
            rules.CheckMissingFillets = false;
            rules.SaveToSettings();

            // Passing a Type makes Ui.Call invoke the static method with no instance.
            var reloaded = (AlredexSettings)Ui.Call(typeof(AlredexSettings), "Load");
            Assert.Equal(4.5, reloaded.Dfm.MinHoleDiameterMm);
            Assert.False(reloaded.Dfm.CheckMissingFillets);
            // Sections that were not edited still load.
            Assert.NotNull(reloaded.CostEstimator.MaterialRates);
            Assert.True(File.Exists(Path.Combine(AlredexSettings.DataFolder, "settings.json")));
            AlredexSettings.Current.Dfm = new DfmSettings();
        }
    }
}
