/*
 * Runs the regrowth rite in a started test world and checks which generated zones are forgotten
 * and which survive. The first test forces a regrowth while the player stands near the origin and
 * places a creator-tagged workbench. It then moves the player far away and waits, so the zones
 * that were held back are renewed too. The second test writes a protect list to the config before
 * start, checks that a dry run leaves every zone generated, and then sees which zones that list
 * spares.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Blot.Tests
{
    public class RegrowthTests
    {
        /// <summary>
        /// True while zone (x, y) is still in the generated set; a renewed zone is removed from it,
        /// so it is built afresh the next time it loads.
        /// </summary>
        private static bool Generated(int x, int y) => ZoneSystem.instance.m_generatedZones.Contains(new Vector2s(x, y));

        [Fact]
        public void RegrowthRenewsZonesNobodyLivesInOnceTheyAreFree()
        {
            using var w = TestWorld.Started();
            w.Type("blot perform regrowth force");
            // Zones with nobody near and nothing protected are renewed at once on the forced run,
            // and their objects (here around 640, -640) are deleted.
            Assert.False(Generated(10, -10));
            Assert.Empty(RestockTests.Around(640f, -640f, 40f));
            // The location in zone 11,0 is marked unplaced, so it can be placed again when the
            // zone regenerates.
            Assert.False(ZoneSystem.instance.m_locationInstances[new Vector2s(11, 0)].m_placed);
            // Zone -2,2 is close to the player, so it is only queued and stays generated for now.
            Assert.True(Generated(-2, 2));
            // A build put up in a waiting zone spares it and its neighbours too.
            ZDOMan.instance.CreateNewZDO(new Vector3(-128f, 0f, 0f), "piece_workbench".GetStableHashCode()).Set(ZDOVars.s_creator, 7L);

            // Moving the player away frees the queued zones, and the 35-second wait lets the
            // deferred pass run and announce its total.
            w.Type("goto 3000 3000");
            Assert.Contains("[centre] Regrowth complete: 575 zones renewed.", w.Type("wait 35"));
            Assert.False(Generated(-2, 2));
            Assert.Contains("piece_workbench@", string.Join(" ", RestockTests.Around(-128f, 0f, 1f)));
            // Spared with their neighbours: the Obliterator, the player's workbench, the tamed
            // wolf and the tombstone.
            foreach (var (x, y) in new[] { (0, 0), (1, -1), (4, -4), (5, -3), (2, 2), (3, 3), (-3, -3), (-4, -2), (-2, 0), (-2, 1) })
                Assert.True(Generated(x, y), $"zone {x},{y}");
            // Objects near -200,-200 remain because their zones were spared.
            Assert.NotEmpty(RestockTests.Around(-200f, -200f, 1f));
        }

        [Fact]
        public void TheProtectListComesFromTheSettingsAndADryRunChangesNothing()
        {
            using var w = new TestWorld();
            w.WriteFile(Path.Combine(w.ConfigDir, "com.seldavel.valheim.blot.cfg"), "[Rites]\nregrowthProtectPrefabs = Boar\n");
            w.Start();
            // Started with the config already written, so the protect list holds Boar from the
            // first moment.
            Assert.Contains("[test] Regrowth (dry run) would renew", w.Type("blot test regrowth radius 300 dry"));
            // The dry run reports a count but renews nothing: all 625 zones are still generated.
            Assert.Equal(625, ZoneSystem.instance.m_generatedZones.Count);

            w.Type("goto 3000 3000");
            w.Type("blot perform regrowth force");
            // Zone 5,-2 is kept because a Boar stands in it and Boar is on the configured list.
            Assert.True(Generated(5, -2));
            // Zone -3,-3 was spared in the first test but is renewed here, so the configured list
            // replaces the default one rather than adding to it.
            Assert.False(Generated(-3, -3));
        }
    }
}
