/*
 * Tests rites paid from the shared pool: a proposal, its vote, and the cost or cooldown that
 * follows. ReadyWorld starts a world, has the host and each named player burn a trophy, tops up
 * the pool and sets the key that opens Restock's gate. Every player gets a fresh id from a shared
 * counter. Cases cover a vote that passes, a vote that fails, a timeout, non-contributors, the
 * one-time readiness notice, a lone voter, voting switched off in the config, and simulated
 * voters.
 */
using System.IO;
using Xunit;

namespace Blot.Tests
{
    public class RiteTests
    {
        // A failed proposal's cooldown outlives the world, so each world's players get new ids.
        private static int s_ids = 100;

        /// The host and the named remote players have each offered a boss; the pool is filled
        /// and Restock's gate is open.
        internal static TestWorld ReadyWorld(params string[] players) => Ready(NewWorld(), players);

        /// <summary>
        /// The host id is the counter appended to a fixed prefix, so the first world's host ends in
        /// 100 and its first joining player in 101.
        /// </summary>
        internal static TestWorld NewWorld() => new TestWorld("--id", $"76561191000000{s_ids++}");

        /// <summary>
        /// Start must come before any command. Each burned trophy adds 10, so a host plus one
        /// player gives 10 + 10 + 300 = 320 in the pool.
        /// </summary>
        internal static TestWorld Ready(TestWorld w, params string[] players)
        {
            w.Start();
            w.Type("burn TrophyEikthyr");
            for (int i = 0; i < players.Length; i++)
            {
                w.Type($"join {players[i]} 76561191000000{s_ids++}");
                w.Type($"as {players[i]} burn TrophyEikthyr");
            }
            w.Type("blot points add 300");
            w.Type("setkey defeated_gdking");
            return w;
        }

        [Fact]
        public void AProposalVotedInByTwoPlayersSpendsItsCostAndPerformsTheRite()
        {
            using var w = ReadyWorld("bob");
            string proposed = w.Type("as bob blot rite restock");
            // The proposal counts its cost against the pool, here 250 of 320, and opens a
            // 120-second vote.
            Assert.Contains("[centre] bob proposes Restock - it costs 250 of the pool's 320. Vote with /blot yes or /blot no - 120 s.", proposed);
            string voted = w.Type("blot yes");
            // Host and proposer are the only contributors, so the host's yes makes 2/2 and the
            // rite runs at once.
            Assert.Contains("The vote on Restock passed (2/2).", voted);
            Assert.Contains("[centre] bob performed Restock. Looted places refill.", voted);
            // 320 - 250 leaves 70 in the pool.
            Assert.Contains("pool 70,", w.Type("blot status"));
            // Performing the rite sets a global key named after it.
            Assert.Contains("blot_rite_restock", w.Type("keys"));
        }

        [Fact]
        public void ANoVoteFailsTheProposalAndTheProposerWaits()
        {
            using var w = ReadyWorld("dave");
            w.Type("as dave blot rite restock");
            // The proposer counts as 1 yes out of 2 eligible players; the host's no fails the
            // proposal, and the pool stays at 320.
            Assert.Contains("The Restock proposal failed (1 yes / 2 eligible, 1 voted no). The pool is untouched.", w.Type("blot no"));
            // A failed proposal puts its proposer on a 10-minute cooldown.
            Assert.Contains("Your last proposal failed - wait 10 min.", w.Type("as dave blot rite restock"));
            Assert.Contains("pool 320,", w.Type("blot status"));
        }

        [Fact]
        public void AnUnansweredVoteFailsWhenTimeRunsOut()
        {
            using var w = ReadyWorld("erik");
            w.Type("as erik blot rite restock");
            // Only one vote may be open at a time, so the host cannot propose while the remote
            // player's vote is running.
            Assert.Contains("A vote on Restock is already open.", w.Type("blot rite restock"));
            // Waiting 125 seconds passes the 120-second window with only the proposer's yes
            // counted.
            Assert.Contains("The Restock proposal failed (1 yes / 2 eligible, time ran out).", w.Type("wait 125"));
        }

        [Fact]
        public void OnlyContributorsMayProposeOrVote()
        {
            using var w = ReadyWorld("frida");
            w.Type("join carl 76561190000000003");
            // A player who has offered nothing may neither propose nor, as the next lines show,
            // vote; the threshold is 10 points.
            Assert.Contains("Restock cannot be performed: you must offer at least 10 points first.", w.Type("as carl blot rite restock"));
            w.Type("as frida blot rite restock");
            // The refusal goes privately to the player who tried to vote.
            Assert.Contains("[to carl] Blot_Reply: Only players who offered at least 10 points can vote.", w.Type("as carl blot yes"));
            Assert.Contains("Usage: blot rite restock|regrowth", w.Type("blot rite"));
            Assert.Contains("Vote cancelled.", w.Type("blot vote cancel"));
        }

        [Fact]
        public void ReadinessIsAnnouncedOnceWhenCostAndGateAreMet()
        {
            using var w = TestWorld.Started();
            // The pool already covers the cost, but the gate is still closed, so nothing is
            // announced yet.
            Assert.DoesNotContain("will accept", w.Type("blot points add 300"));
            // Setting the gate key makes the rite ready, and the announcement is made then.
            Assert.Contains("[centre] The gods will accept a Restock rite (pool 300).", w.Type("setkey defeated_gdking"));
            // Setting the same key again announces nothing, so the notice comes only once.
            Assert.DoesNotContain("will accept", w.Type("setkey defeated_gdking"));
            // Regrowth waits on a different key, defeated_goblinking, and stays closed without
            // `force`.
            Assert.Contains("Gate closed (defeated_goblinking). Add `force` to ignore it.", w.Type("blot perform regrowth"));
        }

        [Fact]
        public void WithoutVotingOrWithOnlyOneVoterTheRiteIsPerformedAtOnce()
        {
            using (var alone = ReadyWorld())
            {
                string shown = alone.Type("blot rite restock");
                // With one contributor online, the rite passes without opening a vote.
                Assert.Contains("Restock passes - you are the only voter online.", shown);
                Assert.Contains("Host performed Restock.", shown);
            }
            using var w = NewWorld();
            // The config is written before Ready starts the world, so voting is already off and
            // the remote player's proposal runs straight away.
            w.WriteFile(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"), "[Rites]\nriteVote = false\n");
            Ready(w, "bob");
            Assert.Contains("[to bob] Blot_Reply: Restock performed.", w.Type("as bob blot rite restock"));
        }

        [Fact]
        public void ATestVoteCountsSimulatedVotersUntilItTimesOut()
        {
            using var w = ReadyWorld();
            // "yes", "no" and "-" are three simulated voters; "-" never answers.
            Assert.Contains("Vote open: 3 simulated voter(s)", w.Type("blot test vote restock yes no -"));
            // The host as proposer and one simulated yes give 2 yes, out of the host plus 3
            // simulated voters, 4 eligible.
            Assert.Contains("The Restock proposal failed (2 yes / 4 eligible, time ran out).", w.Type("blot test vote timeout"));
        }
    }
}
