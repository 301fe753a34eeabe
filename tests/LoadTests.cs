/*
 * Checks start-up: the config keeps the value set beforehand and gains its missing defaults, the
 * Harmony patches are owned by the plugin GUID, and the status reply uses the loaded cost.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Blot.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingBindsTheSettingsPatchesTheGameAndRegistersTheCommand()
        {
            using var w = new TestWorld();
            w.WriteFile(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"), "[Rites]\nrestockCost = 40\n");
            w.Start();

            string cfg = File.ReadAllText(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"));
            Assert.Contains("restockCost = 40", cfg);
            Assert.Contains("regrowthCost = 750", cfg);
            Assert.Contains("[Discord]", cfg);
            Assert.Contains("discordWebhookUrl = ", cfg);
            Assert.Equal(40, BlotConfig.RestockCost.Value);

            var burn = AccessTools.Method(typeof(Incinerator), nameof(Incinerator.Incinerate));
            Assert.Contains(Harmony.GetPatchInfo(burn).Prefixes, p => p.owner == BlotPlugin.Guid);
            // Incinerate runs as an iterator, so the transpiler sits on its enumerator's MoveNext
            // while the prefix sits on the method itself.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.EnumeratorMoveNext(burn)).Transpilers, p => p.owner == BlotPlugin.Guid);
            Assert.Contains("the pool holds 0/40", w.Type("blot status"));
        }
    }
}
