/*
 * Runs timed blessings end to end through TestWorld console commands, then checks the echoed
 * output and the world keys that each blessing multiplies. Blessings come from blessings.yaml or
 * from point milestones. They are saved in the world's state.yaml and restored at boot, and their
 * timers only advance while someone is online.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Blot.Tests
{
    public class BlessingTests
    {
        [Fact]
        public void AMilestoneBlessingRaisesItsKeyAndRestoresItWhenItEnds()
        {
            using var w = TestWorld.Started();
            // The key gets a value first so the multiplier has something to act on: 200 at x1.5
            // becomes 300.
            w.Type("setkey SkillGainRate 200");
            // Adding 150 points crosses the first milestone, and that alone starts Odin's Insight.
            string shown = w.Type("blot points add 150");
            Assert.Contains("[centre] Blot Blessing - Odin's Insight: XP x1.5 for 2 h 00 min of play.", shown);
            Assert.Contains("skillgainrate 300", w.Type("keys"));
            // When the test tick ends the blessing, the key must return to exactly 200, not be
            // deleted.
            Assert.Contains("Odin's Insight has faded.", w.Type("blot test bless tick 200"));
            Assert.Equal("[keys] skillgainrate 200", w.Type("keys"));
            // The next milestone blessing starts freely once the first one has ended.
            Assert.Contains("Freyr's Bounty started", w.Type("blot test milestone"));
        }

        [Fact]
        public void TheSameBlessingExtendsWhileAnotherOnItsKeyOrAnOnKeyIsRefused()
        {
            using var w = new TestWorld();
            // The table is written before Start, so it replaces the defaults. heavy_load shares
            // pack_mule's key, and bifrost_hour has no multiplier.
            w.WriteFile(Path.Combine(w.TablesDir, "blessings.yaml"),
                "blessings:\n- id: pack_mule\n  name: Pack-Mule\n  key: CarryWeightRate\n  multiplier: 1.5\n  minutes: 60\n" +
                "- id: heavy_load\n  name: Heavy Load\n  key: CarryWeightRate\n  multiplier: 2\n" +
                "- id: bifrost_hour\n  name: Bifrost Hour\n  key: TeleportAll\n");
            w.Start();
            Assert.Contains("Pack-Mule started for 1 h 00 min.", w.Type("blot bless pack"));
            Assert.Contains("carryweightrate 150", w.Type("keys"));
            // Blessing the same one again adds 30 minutes to what is left: 60 + 30 reads 1 h 30
            // min, or 29 if a minute has already ticked.
            Assert.Matches("Pack-Mule extended to 1 h (29|30) min", w.Type("blot bless pack 30"));
            Assert.Contains("Another blessing (pack_mule) already holds CarryWeightRate.", w.Type("blot bless heavy"));
            string ended = w.Type("blot bless end pack");
            Assert.Contains("Pack-Mule ended.", ended);
            Assert.Contains("[centre] Blot Blessing - Pack-Mule has faded.", ended);
            // The second end finds nothing, which shows the first one removed the entry.
            Assert.Contains("No blessing `pack` is running.", w.Type("blot bless end pack"));
            Assert.Contains("No blessing `nothinglikethis`. Blessings: pack_mule, heavy_load, bifrost_hour", w.Type("blot bless nothinglikethis"));
            w.Type("setkey TeleportAll");
            Assert.Contains("TeleportAll is already on in this world - nothing to bless.", w.Type("blot bless bifrost"));
        }

        [Fact]
        public void AtBootRunningBlessingsAreRestoredFinishedOnesUndoneAndOldRewardsRolledBack()
        {
            using var w = new TestWorld();
            // In this state odins_insight has 600 seconds left, pack_mule has run out with a saved
            // original of 120, and the permanent blessing and the difficulty are older rewards
            // that boot rolls back.
            w.WriteFile(Path.Combine(w.WorldDir, "state.yaml"),
                "blessings:\n- id: odins_insight\n  key: skillgainrate\n  secondsLeft: 600\n" +
                "- id: pack_mule\n  key: carryweightrate\n  original: 120\n  hadOriginal: true\n  secondsLeft: 0\n" +
                "permanent:\n  id: mercy_of_hel\n  key: skillreductionrate\n" +
                "difficulty: hard\ndifficultyOriginal:\n- enemydamage 120\n");
            w.Start();
            // The keys show the finished blessing back at 120, enemydamage restored from
            // difficultyOriginal, and the running blessing reapplied.
            Assert.Equal("[keys] carryweightrate 120, enemydamage 120, skillgainrate 150", w.Type("keys"));
            string log = string.Join("\n", w.Lines);
            Assert.Contains("Rolled back the 0.2.x permanent blessing mercy_of_hel.", log);
            Assert.Contains("Rolled back the 0.2.x difficulty 'hard'", log);
            // 600 seconds is 10 minutes, which shows as 9 once time has passed.
            Assert.Contains("blessing Odin's Insight: 9 min left", w.Type("blot status"));

            // Nothing is rolled back a second time, so boot must have rewritten the state without
            // the old entries.
            w.Restart();
            Assert.DoesNotContain("Rolled back", w.Type("keys"));
        }

        [Fact]
        public void TimersStandStillWhileNobodyIsOnline()
        {
            using var w = new TestWorld("-nographics");
            File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "76561190000000002\n");
            w.Start();
            w.Type("join bob 76561190000000002");
            w.Type("as bob blot bless pack");
            w.Type("leave bob");
            // The value is read straight from the static server state, so the comparison is exact.
            double left = BlotServer.State.Blessings.Single().SecondsLeft;
            w.Type("wait 120");
            Assert.Equal(left, BlotServer.State.Blessings.Single().SecondsLeft);
            w.Type("join bob 76561190000000002");
            w.Type("wait 10");
            // Ten seconds online must take more than five off the timer.
            Assert.True(BlotServer.State.Blessings.Single().SecondsLeft < left - 5);
        }
    }
}
