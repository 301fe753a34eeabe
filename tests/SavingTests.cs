/*
 * Checks that the pool and each player's contributions are written to YAML files in the world
 * folder and read back after a restart. It also checks that a state file that cannot be parsed is
 * set aside under a new name and the world starts empty, and that input ending without quit still
 * saves.
 */
using System;
using System.IO;
using Xunit;

namespace Blot.Tests
{
    public class SavingTests
    {
        [Fact]
        public void PoolOfferedAndAContributionSurviveARestart()
        {
            using var w = TestWorld.Started();
            w.Type("burn TrophyEikthyr");
            // Lets time pass so the periodic save runs before the files are read.
            w.Type("wait 6");
            string state = File.ReadAllText(Path.Combine(w.WorldDir, "state.yaml"));
            Assert.Contains("pool: 10\n", state);
            Assert.Contains("offered: 10\n", state);
            string contributions = File.ReadAllText(Path.Combine(w.WorldDir, "contributions.yaml"));
            Assert.Contains("allTime: 10\n", contributions);
            Assert.Contains("name: Host\n", contributions);
            Assert.Contains("fullOfferings:\n    - TrophyEikthyr\n", contributions);
            // capDay holds today's local date in yyyy-MM-dd form.
            Assert.Contains($"capDay: {DateTime.Now:yyyy-MM-dd}", contributions);
            // No temporary files are left in the world folder after saving.
            Assert.Empty(Directory.GetFiles(w.WorldDir, "*.tmp"));

            w.Restart();
            Assert.Contains("pool 10, offered 10", w.Type("blot status"));
            Assert.Contains("offered: 10", w.Type("blot me"));
            // After the restart the same trophy adds only 1, taking the pool from 10 to 11,
            // because the list of full offerings was restored from contributions.yaml.
            Assert.Contains("+1 (pool 11)", w.Type("burn TrophyEikthyr"));
        }

        [Fact]
        public void ABrokenStateIsKeptAsideAndTheWorldStartsEmpty()
        {
            using var w = new TestWorld();
            // An unclosed flow sequence, which the YAML reader cannot parse.
            w.WriteFile(Path.Combine(w.WorldDir, "state.yaml"), "pool: [ 400\n");
            w.Start();
            Assert.Contains("[Error:Blot] Could not read", string.Join("\n", w.Lines));
            // The unreadable file is kept byte for byte as state.yaml.broken.
            Assert.Equal("pool: [ 400\n", File.ReadAllText(Path.Combine(w.WorldDir, "state.yaml.broken")));
            Assert.Contains("pool 0, offered 0", w.Type("blot status"));
        }

        [Fact]
        public void EndingTheInputWithoutQuitStillSaves()
        {
            using var w = new TestWorld();
            // The child process reads one command and its input then ends with no quit command;
            // the state file must still hold the offering.
            w.RunChild(() => true, "burn TrophyEikthyr");
            Assert.Contains("pool: 10\n", File.ReadAllText(Path.Combine(w.WorldDir, "state.yaml")));
        }
    }
}
