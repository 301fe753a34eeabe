/*
 * Tests how offerings at the Obliterator become points. It covers table scoring, full boss points
 * only on an account's first time, the daily cap and its boss exception, items that never score,
 * and reports that are rejected. Results are read from the centre, chat and notice lines and from
 * the blot me and blot status replies, so the pool and the account totals are checked together.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Blot.Tests
{
    public class OfferingTests
    {
        [Fact]
        public void AnOfferingAtTheObliteratorReachesThePoolAndTheAccount()
        {
            using var w = TestWorld.Started();
            string shown = w.Type("burn TrophyEikthyr");
            Assert.Contains("[centre] The gods accept your offering: +10 (pool 10)", shown);
            Assert.Contains("[chat] [Blot] The gods accept your offering: +10 (pool 10)", shown);
            // The container is emptied once the items are scored.
            Assert.Empty(w.Host.Obliterator.m_container.GetInventory().GetAllItems());
            Assert.Contains("offered: 10", w.Type("blot me"));
            Assert.Contains("pool 10, offered 10", w.Type("blot status"));
        }

        [Fact]
        public void BossesAndLordsScoreFullOnlyTheFirstTimeAnAccountOffersThem()
        {
            using var w = TestWorld.Started();
            // Three Eikthyr trophies give 12: 10 for the account's first, then 1 for each repeat.
            Assert.Contains("+12 (pool 12)", w.Type("burn TrophyEikthyr:3"));
            Assert.Contains("+1 (pool 13)", w.Type("burn TrophyEikthyr"));
            // Two NeckLord trophies score 6 together.
            Assert.Contains("+6 (pool 19)", w.Type("burn TrophyNeckLord TrophyNeckLord"));
            w.Type("join bob 76561190000000002");
            // bob has not offered Eikthyr before, so his first one scores the full 10, and the
            // result reaches him as a Blot_Notice.
            Assert.Contains("[to bob] Blot_Notice: True, The gods accept your offering: +10 (pool 29)", w.Type("as bob burn TrophyEikthyr"));
        }

        [Fact]
        public void OnADedicatedServerTheClientBesideTheObliteratorReportsARemotePlayersOffering()
        {
            using var w = TestWorld.Started("-nographics");
            w.Type("join bob 76561190000000002");
            // On the dedicated server, bob's offering is still counted and his notice sent back to
            // him.
            Assert.Contains("[to bob] Blot_Notice: True, The gods accept your offering: +3 (pool 3)", w.Type("as bob burn TrophyBoar:3"));
            w.Type("join carl 76561190000000003");
            Assert.Contains("Offering by carl (76561190000000003): +10", w.Type("as carl burn TrophyEikthyr"));
            w.Type("leave bob");
            // After bob leaves, carl's offering still counts: 3 + 10 + 1 gives pool 14.
            Assert.Contains("[to carl] Blot_Notice: True, The gods accept your offering: +1 (pool 14)", w.Type("as carl burn TrophyBoar"));
        }

        [Fact]
        public void TheDailyCapClampsAnOfferingThenRefusesUntilReset()
        {
            using var w = TestWorld.Started();
            // The test offer puts 195 on today's tally, so the next burn hits the cap.
            w.Type("blot test offer TrophyBoar 195");
            // Ten wolf trophies would pass the cap, so only 5 count, reaching exactly 200.
            Assert.Contains("+5 (pool 200) - some of it over today's limit", w.Type("burn TrophyWolf:10"));
            Assert.Contains("The gods are sated today. 0 points counted.", w.Type("burn TrophyWolf"));
            Assert.Contains("today: 200/200", w.Type("blot me"));
            w.Type("blot test cap reset");
            // After the reset, the same trophy scores 1 again.
            Assert.Contains("+1 (pool 201)", w.Type("burn TrophyWolf"));
        }

        [Theory]
        [InlineData("false", "+10 (pool 210)")]
        [InlineData("true", "The gods are sated today.")]
        public void ABossOffersPastTheCapUnlessTheCapIncludesBosses(string included, string expected)
        {
            using var w = new TestWorld();
            w.WriteFile(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"), $"[Offerings]\ndailyCapIncludesBossOfferings = {included}\n");
            w.Start();
            // With the tally at 200, the boss trophy gives +10 (pool 210) when bosses are outside
            // the cap and is refused when they are inside it.
            w.Type("blot test offer TrophyBoar 200");
            Assert.Contains(expected, w.Type("burn TrophyEikthyr"));
        }

        [Fact]
        public void UnlistedTrophiesScoreTheDefaultAndOtherItemsNothing()
        {
            using var w = new TestWorld();
            // A version 2 table is used as written, so only TrophyBoar is listed and
            // defaultTrophyPoints sets the score of unlisted trophies.
            w.WriteFile(Path.Combine(w.TablesDir, "offerings.yaml"), "version: 2\ndefaultTrophyPoints: 3\nitems:\n  TrophyBoar: { points: 2, kind: item }\n");
            w.Start();
            Assert.Contains("+3 (pool 3)", w.Type("burn TrophyFromAnotherMod"));
            Assert.Contains("+2 (pool 5)", w.Type("burn TrophyBoar"));
            Assert.Contains("The gods ignore this offering.", w.Type("burn Wood"));
        }

        [Fact]
        public void CheatedAndDonationItemsDoNotScore()
        {
            using var w = TestWorld.Started();
            var inv = w.Host.Obliterator.m_container.GetInventory();
            // The trophy is a listed one, so only the cheated flag stops it from scoring.
            inv.AddItem(new ItemDrop.ItemData { m_dropPrefab = new UnityEngine.GameObject("TrophyBoar"), m_cheated = true });
            var coin = new ItemDrop.ItemData { m_dropPrefab = new UnityEngine.GameObject("TrophyDeer") };
            // The valcoin entry in the custom data is what marks this trophy as a donation item.
            coin.m_customData["valcoin"] = "1";
            inv.AddItem(coin);
            string shown = w.Type("burn");
            Assert.Contains("The gods ignore this offering.", shown);
            Assert.Contains("TrophyBoarx1=0 cheated, TrophyDeerx1=0 donation item", shown);
        }

        [Fact]
        public void AReportFromANonOwnerOrAnOfferingFromAfarIsIgnored()
        {
            using var w = TestWorld.Started();
            w.Type("join bob 76561190000000002");
            long bob = ZNet.instance.GetPeers().Single().m_uid;
            // An offering report is built by hand, starting with the Obliterator's ZDO id and
            // bob's uid, and is sent as if from bob, who does not own that ZDO.
            var pkg = new ZPackage();
            pkg.Write(w.Host.Obliterator.m_nview.GetZDO().m_uid);
            pkg.Write(bob);
            pkg.Write(1);
            pkg.Write("TrophyBoar");
            pkg.Write(1);
            pkg.Write(0);
            ZRoutedRpc.instance.HandleRoutedRPC(bob, "Blot_Offering", pkg);
            Assert.Contains("who does not own that Obliterator - ignored", string.Join("\n", w.Lines));

            w.Type("goto 30 0");
            // After goto 30 0 the host is no longer at the Obliterator, so his own burn is
            // refused.
            Assert.Contains("Offering by Host who is not at the Obliterator - ignored.", w.Type("burn TrophyBoar"));
            // The status line confirms that neither rejected report reached the pool.
            Assert.Contains("pool 0, offered 0", w.Type("blot status"));
        }
    }
}
