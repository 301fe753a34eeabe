/*
 * Checks Discord webhook posts against a local Webhook receiver that records the path and content
 * of each post. With no admin webhook set, admin-command posts fall back to the public one. When
 * the guard plugin is installed, its staff list grants admin rights and its admin webhook takes
 * those posts, while blessing posts stay on the Blot webhook.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Blot.Tests
{
    public class DiscordTests
    {
        [Fact]
        public void PostsReachThePublicWebhookAndAdminPostsFallBackToIt()
        {
            using var hook = new Webhook();
            using var w = new TestWorld();
            // The path added to the receiver URL lets each post be traced back to the setting that
            // sent it.
            w.WriteFile(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"), $"[Discord]\ndiscordWebhookUrl = {hook.Url}public\n");
            w.Start();
            w.Type("blot test discord");
            // WaitFor blocks until that many posts have arrived.
            var posts = hook.WaitFor(10);
            Assert.Equal(10, posts.Count);
            Assert.All(posts, p => Assert.Equal("public", p.Path));
            Assert.Contains(posts, p => p.Content == ":hammer_and_wrench: **Host** ran `blot test discord`");
            Assert.Contains(posts, p => p.Content == "[TEST] :hourglass: **Odin's Insight** has faded.");

            // Quotes, a backslash and 1900 x's test both escaping and the length cut: the post
            // must equal the message's first 1900 characters plus "...".
            string odd = "\"quoted\" back\\slash " + new string('x', 1900);
            w.Type("blot bless " + odd);
            string cut = hook.WaitFor(11).Last().Content;
            Assert.Equal((":hammer_and_wrench: **Host** ran `blot bless " + odd).Substring(0, 1900) + "...", cut);
        }

        [Fact]
        public void WithServerGuardPresentItsStaffAreAdminsAndItCarriesThePosts()
        {
            using var hook = new Webhook();
            using var w = new TestWorld();
            string plugins = Path.Combine(w.Root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // The guard plugin's built dll is copied in before start, so it is present when the
            // plugin loads.
            File.Copy(TestWorld.BuiltFile("ServerGuard", "Valheim-ServerGuard.dll"), Path.Combine(plugins, "Valheim-ServerGuard.dll"));
            w.WriteFile(Path.Combine(w.ConfigDir, "ServerGuard.cfg"), $"[General]\nprogression = true\nstaff = 76561190000000002\n[Discord]\nadmin = {hook.Url}guard-admin\n");
            w.WriteFile(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"), $"[Discord]\ndiscordWebhookUrl = {hook.Url}blot\n");

            // RunChild runs these commands in a separate process until three posts have arrived.
            string output = w.RunChild(() => hook.Posts.Count >= 3,
                "blot status", "join bob 76561190000000002", "join carl 76561190000000003",
                "as bob blot points add 10", "as carl blot points add 10", "blot bless pack");
            Assert.Contains("ServerGuard API found", output);
            Assert.Contains("ServerGuard progression on, local world", output);
            Assert.Contains("[to bob] Blot_Reply: Pool 10, offered 10.", output);
            // carl is not on the staff list, so the points command is refused as admin-only.
            Assert.Contains("[to carl] Blot_Reply: Unknown or admin-only command `points`.", output);
            var posts = hook.Posts;
            Assert.Contains(("guard-admin", ":hammer_and_wrench: **bob** ran `blot points add 10`"), posts);
            Assert.Contains(("guard-admin", ":hammer_and_wrench: **Host** ran `blot bless pack`"), posts);
            Assert.Contains(posts, p => p.Path == "blot" && p.Content.StartsWith(":sparkles: **Pack-Mule**"));
        }
    }
}
