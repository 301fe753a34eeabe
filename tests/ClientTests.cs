/*
 * Drives the client side through simulated input and screen dumps: the lever's hover line, the
 * Rites window opened with alt, the vote banner and escape handling. Each test changes the server
 * state with commands and then reads what the client draws, so the checks prove the client shows
 * the state the server sent.
 */
using Xunit;

namespace Blot.Tests
{
    public class ClientTests
    {
        [Fact]
        public void TheLeverLineAndTheRitesWindowShowTheStateTheServerSent()
        {
            using var w = TestWorld.Started();
            string hover = w.Type("hover");
            // A fresh world shows an empty pool and both rites sealed.
            Assert.Contains("[hover] Blot - pool 0  |  Restock sealed  |  Regrowth sealed", hover);
            Assert.Contains("[hover] Your offerings today: 0/200", hover);
            Assert.Contains("[hover] [Left Shift + E] Rites", hover);

            w.Type("burn TrophyEikthyr");
            w.Type("blot points add 300");
            // Setting defeated_gdking is what turns Restock from sealed to ready.
            w.Type("setkey defeated_gdking");
            // Pool 310 is 10 from the Eikthyr trophy plus 300 added points. Regrowth stays sealed
            // because it needs 750.
            Assert.Contains("Blot - pool 310  |  Restock ready  |  Regrowth sealed", w.Type("hover"));
            w.Type("alt");
            string screen = w.Type("screen");
            Assert.Contains("[screen] Rites of the Blot", screen);
            Assert.Contains("[screen] Pool 310    Offered 310", screen);
            // Only the burned trophy counts as the player's own offering. Added points reach the
            // pool but not the 0/200 daily tally.
            Assert.Contains("[screen] Your offerings: 10, 0/200 today", screen);
            Assert.Contains("[screen] Ready  [Perform]", screen);
            Assert.Contains("[screen] the pool holds 310/750  [Perform (disabled)]", screen);
            // The 300 added points crossed the milestone that starts Odin's Insight.
            Assert.Contains("[screen] Blessing: Odin's Insight - XP x1.5, 1 h 59 min left", screen);
            Assert.Contains("[screen] player takes input: no", screen);
        }

        [Fact]
        public void PerformThenConfirmProposesTheRiteAndClosesTheWindow()
        {
            using var w = RiteTests.ReadyWorld();
            w.Type("alt");
            w.Type("click Perform");
            string armed = w.Type("screen");
            Assert.Contains("[Confirm]", armed);
            // Perform only arms the rite, and Confirm shows the 250 cost against the 310 pool
            // before anything is spent.
            Assert.Contains("If the vote passes this spends 250 of the pool (310).", armed);
            // With one voter online, the vote passes as soon as it is confirmed.
            Assert.Contains("[chat] Restock passes - you are the only voter online.", w.Type("click Confirm"));
            string after = w.Type("screen");
            Assert.DoesNotContain("Rites of the Blot", after);
            Assert.Contains("player takes input: yes", after);
        }

        [Fact]
        public void TheVoteBannerSendsAVoteAndLaterHidesItForThatVoteOnly()
        {
            using var w = RiteTests.ReadyWorld("bob", "carl");
            w.Type("as bob blot rite restock");
            string banner = w.Type("screen");
            Assert.Contains("[screen] Rite vote", banner);
            Assert.Contains("[screen] bob proposes Restock.", banner);
            Assert.Contains("[screen] [Yes]  [No]  [Later]", banner);
            // Later only hides the banner, and the status line shows the vote is still open on the
            // server.
            w.Type("click Later");
            Assert.DoesNotContain("Rite vote", w.Type("screen"));
            Assert.Contains("vote open: Restock by bob", w.Type("blot status"));
            w.Type("blot vote cancel");

            // A new vote brings the banner back, so Later hid that one vote and not every later
            // vote.
            w.Type("as carl blot rite restock");
            Assert.Contains("carl proposes Restock.", w.Type("screen"));
            string voted = w.Type("click Yes");
            Assert.Contains("[chat] [Blot] You voted yes.", voted);
            // The yes acknowledgement goes to chat only, never to the centre of the screen.
            Assert.DoesNotContain("[centre] You voted yes.", voted);
            Assert.DoesNotContain("Rite vote", w.Type("screen"));
        }

        [Fact]
        public void EscapeClosesTheWindowWithoutOpeningTheMenu()
        {
            using var w = TestWorld.Started();
            w.Type("alt");
            // The first escape is spent closing the window, so the game's menu only opens on the
            // second.
            Assert.DoesNotContain("[menu]", w.Type("esc"));
            Assert.DoesNotContain("Rites of the Blot", w.Type("screen"));
            Assert.Contains("[menu] The game's menu opens.", w.Type("esc"));
        }

        [Fact]
        public void ANewWorldShowsNothingOfTheOldOne()
        {
            using (var old = TestWorld.Started())
            {
                old.Type("blot points add 300");
                old.Type("alt");
                Assert.Contains("Pool 300", old.Type("screen"));
            }
            // The next world must start with a zero pool and no window open, which shows nothing
            // was carried over from the disposed world.
            using var w = new TestWorld();
            w.Start();
            Assert.DoesNotContain("Rites of the Blot", w.Type("screen"));
            Assert.Contains("Blot - pool 0", w.Type("hover"));
        }
    }
}
