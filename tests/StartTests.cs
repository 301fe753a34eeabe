/*
 * Tests starting a world from saved state. It checks the startup log line, the tables written at
 * start, and the status and personal reports for the host. On a headless server it checks that
 * each remote player gets private replies and that admin-only commands are hidden from players
 * missing from adminlist.txt.
 */
using System.IO;
using Xunit;

namespace Blot.Tests
{
    public class StartTests
    {
        [Fact]
        public void AWorldStartsFromItsSavedStateAndReportsIt()
        {
            using var w = new TestWorld("--world", "Vanaheim");
            // The state and contributions files are written before Start so they are loaded at
            // startup; this state reports its next blessing at 450.
            w.WriteFile(Path.Combine(w.WorldDir, "state.yaml"), "pool: 400\noffered: 400\nmilestonesGranted: 2\n");
            w.WriteFile(Path.Combine(w.WorldDir, "contributions.yaml"), "accounts:\n  '76561190000000001':\n    name: Host\n    allTime: 42\n");
            w.Start();

            Assert.Contains("Blot server active: world Vanaheim", string.Join("\n", w.Lines));
            // The tables folder gets its offerings and blessings files during startup.
            Assert.True(File.Exists(Path.Combine(w.TablesDir, "offerings.yaml")));
            Assert.Contains("- odins_insight", File.ReadAllText(Path.Combine(w.TablesDir, "blessings.yaml")));
            string status = w.Type("blot status");
            Assert.Contains("[console] Blot - pool 400, offered 400 (next blessing at 450)", status);
            Assert.Contains("ServerGuard absent, local world", status);
            // The same command typed in chat with a leading slash is answered in chat.
            string me = w.Type("/blot me");
            Assert.Contains("[chat] Host (76561190000000001)", me);
            Assert.Contains("offered: 42", me);
            Assert.Contains("Unknown command `nonsense`. Try `blot help`.", w.Type("blot nonsense"));
        }

        [Fact]
        public void ADedicatedServerAnswersEachRemotePlayerAndShowsAdminCommandsOnlyToAdmins()
        {
            // "-nographics" makes the world run as a headless, dedicated server.
            using var w = new TestWorld("-nographics");
            // Only carl's id is listed, so carl is the one admin.
            File.WriteAllText(Path.Combine(w.Root, "adminlist.txt"), "76561190000000003\n");
            w.Start();
            Assert.Contains("loaded (headless server)", string.Join("\n", w.Lines));
            w.Type("join bob 76561190000000002");
            w.Type("join carl 76561190000000003");
            string help = w.Type("as bob blot help");
            Assert.Contains("[to bob] Blot_Reply: Blot commands", help);
            // Players who are not admins never see the admin section of the help.
            Assert.DoesNotContain("Admin:", help);
            Assert.DoesNotContain("ServerGuard", w.Type("as bob blot status"));
            // A player who is not an admin gets the same answer as for an unknown command.
            Assert.Contains("Unknown or admin-only command `points`", w.Type("as bob blot points add 5"));
            // The admin's points command goes through, and the pool goes from 0 to 5.
            Assert.Contains("[to carl] Blot_Reply: Pool 5, offered 5.", w.Type("as carl blot points add 5"));
            Assert.Contains("ServerGuard absent, dedicated world", w.Type("as carl blot status"));
        }
    }
}
