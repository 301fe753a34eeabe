/*
 * Covers table reloads while the server runs. An edited file is picked up within seconds, and a
 * broken or empty file is refused while the last good table stays in use. An unversioned offerings
 * file is upgraded and keeps its own entries, and a deleted one is written again with the
 * defaults.
 */
using System.IO;
using Xunit;

namespace Blot.Tests
{
    public class LiveTableTests
    {
        [Fact]
        public void AnEditedOfferingsTableIsUsedForTheNextOffering()
        {
            using var w = TestWorld.Started();
            string path = Path.Combine(w.TablesDir, "offerings.yaml");
            // Inserting Wood right under items: adds one entry, so the count goes from 82 to 83.
            File.WriteAllText(path, File.ReadAllText(path).Replace("items:\n", "items:\n  Wood: { points: 2, kind: item }\n"));
            // wait 3 gives the file check time to notice the change.
            Assert.Contains("offerings.yaml loaded: 83 items.", w.Type("wait 3"));
            Assert.Contains("+2 (pool 2)", w.Type("burn Wood"));
        }

        [Fact]
        public void ABrokenTableIsRefusedAndTheLastGoodOneStaysInUse()
        {
            using var w = TestWorld.Started();
            Assert.Contains("The Blot log is empty.", w.Type("blot log"));
            File.WriteAllText(Path.Combine(w.TablesDir, "offerings.yaml"), "items: [ TrophyBoar: {\n");
            Assert.Contains("[Error:Blot] offerings.yaml has a mistake and was NOT loaded - the previous list (82 items) stays in use.", w.Type("wait 3"));
            // TrophyBoar still scores 1, its value in the previous table.
            Assert.Contains("+1 (pool 1)", w.Type("burn TrophyBoar"));
            Assert.Contains("offerings.yaml has a mistake", w.Type("blot log 5"));

            string blessings = Path.Combine(w.TablesDir, "blessings.yaml");
            string good = File.ReadAllText(blessings);
            File.WriteAllText(blessings, "blessings: []\n");
            Assert.Contains("blessings.yaml lists no blessings and was NOT loaded", w.Type("wait 3"));
            Assert.Contains("Pack-Mule started for 1 h 00 min.", w.Type("blot bless pack"));
            // Only Pack-Mule's minutes change, from 60 to 45, in the known-good file.
            File.WriteAllText(blessings, good.Replace("minutes: 60\n  effect: Carry", "minutes: 45\n  effect: Carry"));
            w.Type("wait 3");
            // The running Pack-Mule has to end first, or the bless would extend it instead of
            // starting it with the reloaded length.
            w.Type("blot bless end pack");
            Assert.Contains("Pack-Mule started for 45 min.", w.Type("blot bless pack"));
        }

        [Fact]
        public void AnOldOfferingsFileIsUpgradedWithItsOwnValuesAndADeletedOneWrittenAgain()
        {
            using var w = new TestWorld();
            string path = Path.Combine(w.TablesDir, "offerings.yaml");
            w.WriteFile(path, "items:\n  TrophyBoar: { points: 7, kind: item }\n  'yes': { points: 4, kind: rare }\n  Odd: { points: -3, kind: weird }\n");
            w.Start();
            // 84 is the file's three entries plus 81 defaults, and the unknown kind falls back to
            // item.
            Assert.Contains("offerings.yaml loaded: 84 items (upgraded to the full list (+81 items); Odd: unknown kind 'weird', using item).", string.Join("\n", w.Lines));
            string upgraded = File.ReadAllText(path);
            Assert.Contains("version: 2", upgraded);
            // The yes key stays quoted when rewritten, because YAML reads a bare yes as a boolean.
            Assert.Matches(@"\n  'yes': +\{ points:   4, kind: rare \}", upgraded);
            Assert.Contains("offerings.yaml loaded: 84 items.", w.Type("blot reload"));
            // 11 is 7 from TrophyBoar plus 4 from yes, with Odd adding nothing.
            Assert.Contains("+11 (pool 11)", w.Type("burn TrophyBoar yes Odd"));

            File.Delete(path);
            Assert.Contains("offerings.yaml written with the default list (82 items).", w.Type("wait 3"));
            Assert.True(File.Exists(path));
        }
    }
}
