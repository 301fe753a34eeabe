/*
 * Tests the restock rite, which refills looted locations. The first test checks what restock
 * refills and what it skips. The second checks a place kept waiting while a player is near, tamed
 * creatures that stay, and stray duplicates that are removed. Objects are compared as sorted
 * "prefab@id" lists, so the same id means the very same object survived, while the same prefab
 * under a new id means it was recreated.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Blot.Tests
{
    /// <summary>
    /// Around sorts its result, so two snapshots compare equal whatever order the object table
    /// enumerates in.
    /// </summary>
    public class RestockTests
    {
        /// The world's objects within r of (x, z), as "prefab@id".
        public static List<string> Around(float x, float z, float r = 12f) =>
            ZDOMan.instance.m_objectsByID.Values
                .Where(o => Vector3.Distance(o.GetPosition(), new Vector3(x, 0f, z)) <= r)
                .Select(o => $"{ZNetScene.instance.GetPrefab(o.GetPrefab()).name}@{o.m_uid.ID}").OrderBy(s => s).ToList();

        private static IEnumerable<string> Prefabs(List<string> objects) => objects.Select(o => o.Split('@')[0]);

        [Fact]
        public void RestockRefillsTheLootedLocationAndSparesBuildsAndTheSkipList()
        {
            using var w = TestWorld.Started();
            // Snapshots taken before the rite, to show later that the player builds near 0,700 and
            // the skip-listed place at 0,-10 were left untouched.
            var built = Around(0f, 700f);
            var temple = Around(0f, -10f, 1f);
            // Before restock the looted place at 700,0 holds only a Greydwarf and its location
            // proxy.
            Assert.Equal(new[] { "Greydwarf", "LocationProxy" }, Prefabs(Around(700f, 0f, 15f)));

            // Joins the immediate reply with the wait output, because the centre-screen summary
            // only appears after the wait.
            string shown = w.Type("blot perform restock force") + w.Type("wait 5");
            Assert.Contains("Restock refilled 1 place(s); 1 near players wait for them to leave; skipped 1 with player builds, 1 on the skip list", shown);
            Assert.Contains("[centre] Restock: 1 places refilled. 1 more refill once nobody is near them.", shown);
            // The refill puts back the place's skeleton and treasure chest next to the proxy.
            Assert.Equal(new[] { "LocationProxy", "Skeleton", "TreasureChest_meadows" }, Prefabs(Around(700f, 0f, 15f)));
            Assert.Equal(built, Around(0f, 700f));
            Assert.Equal(temple, Around(0f, -10f, 1f));
        }

        [Fact]
        public void AnOccupiedPlaceWaitsTamedCreaturesStayAndLeftoverTwinsGo()
        {
            using var w = TestWorld.Started();
            // A second chest placed next to the one at 700,0 stands in for a leftover twin, which
            // the forced restock must delete.
            ZDOMan.instance.CreateNewZDO(new Vector3(710.3f, 0f, 0f), "TreasureChest_meadows".GetStableHashCode());
            var near = Around(150f, 150f);
            string dry = w.Type("blot test restock radius 2000 dry");
            Assert.Contains("[test] Restock (dry run) would refill 1 place(s)", dry);
            // The dry run leaves the objects near 150,150 exactly as they were.
            Assert.Equal(near, Around(150f, 150f));

            w.Type("blot perform restock force");
            // Reads every logged line, because the duplicate count is written to the log rather
            // than returned by the command.
            Assert.Contains("1 leftover duplicate(s) removed", string.Join("\n", w.Lines));
            Assert.Empty(Around(710.3f, 0f, 0.5f));
            Assert.Equal(near, Around(150f, 150f));

            // The place near 150,150 was held back because a player was near it; moving away lets
            // it refill during the wait, which brings the total to 2.
            w.Type("goto 3000 3000");
            Assert.Contains("Restock finished: 2 place(s) refilled (1 after players left)", w.Type("wait 35"));
            var refilled = Around(150f, 150f);
            // The wolf keeps its id because tamed creatures are not replaced, while the chest gets
            // a new id. The set of prefab names stays the same.
            Assert.Contains(near.Single(o => o.StartsWith("Wolf")), refilled);
            Assert.DoesNotContain(near.Single(o => o.StartsWith("TreasureChest")), refilled);
            Assert.Equal(Prefabs(near), Prefabs(refilled));
        }
    }
}
