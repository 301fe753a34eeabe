using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Blot
{
    /// Sees what an incinerator burns: the contents are read just before they are cleared.
    internal static class OfferingCapture
    {
        /// The burn runs as a coroutine, so its MoveNext is looked up and patched.
        /// Missing either patch is logged rather than swallowed - an offering that never
        /// scores looks like a mod that does nothing.
        public static void Apply(Harmony h)
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(Incinerator), nameof(Incinerator.Incinerate));
                // The burn body lives in the coroutine's MoveNext, so the transpiler targets that,
                // while the prefix goes on Incinerate itself.
                MethodInfo coroutine = target != null ? AccessTools.EnumeratorMoveNext(target) : null;
                // Both patches are skipped together, so the prefix never records burns that
                // nothing would read.
                if (coroutine == null)
                {
                    BlotPlugin.Log.LogError("Incinerator.Incinerate coroutine not found - offerings will not score.");
                    return;
                }
                h.Patch(target, prefix: new HarmonyMethod(typeof(OfferingCapture), nameof(IncineratePrefix)));
                h.Patch(coroutine, transpiler: new HarmonyMethod(typeof(OfferingCapture), nameof(Transpiler)));
            }
            catch (Exception ex)
            {
                BlotPlugin.Log.LogError($"Offering capture patch failed - offerings will not score: {ex}");
            }
        }

        /// Maps the incinerator's container inventory to the incinerator, with the uid the
        /// burn was started with.
        private static readonly Dictionary<Inventory, KeyValuePair<Incinerator, long>> Burning =
            new Dictionary<Inventory, KeyValuePair<Incinerator, long>>();

        /// <summary>
        /// Runs when the burn starts, before the coroutine reaches GetInventory, so Snapshot finds
        /// this entry.
        /// </summary>
        private static void IncineratePrefix(Incinerator __instance, long uid)
        {
            try
            {
                var inv = __instance.m_container != null ? __instance.m_container.GetInventory() : null;
                if (inv != null) Burning[inv] = new KeyValuePair<Incinerator, long>(__instance, uid);
            }
            catch { }
        }

        // --- IL -----------------------------------------------------------------

        /// Right after the first GetInventory call in the burn, the inventory on the stack is
        /// duplicated and handed to Snapshot before the items are cleared.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getInventory = AccessTools.Method(typeof(Container), nameof(Container.GetInventory));
            var snapshot = AccessTools.Method(typeof(OfferingCapture), nameof(Snapshot));
            bool done = false;
            foreach (var ci in instructions)
            {
                // The original instruction is always passed through; only the first GetInventory
                // call gets the extra code.
                yield return ci;
                if (done) continue;
                if (ci.opcode != OpCodes.Callvirt && ci.opcode != OpCodes.Call) continue;
                if (ci.operand as MethodInfo != getInventory) continue;
                // Dup leaves the inventory on the stack for the original code, while Snapshot, a
                // void call, consumes the copy.
                yield return new CodeInstruction(OpCodes.Dup);
                yield return new CodeInstruction(OpCodes.Call, snapshot);
                done = true;
            }
            if (!done) BlotPlugin.Log.LogError("Offering capture: GetInventory call not found in Incinerate - offerings will not score.");
        }

        public static void Snapshot(Inventory inv)
        {
            try
            {
                if (inv == null || !Burning.TryGetValue(inv, out var mark)) return;
                // Removed at once so that each burn is reported at most once.
                Burning.Remove(inv);
                var inc = mark.Key;
                // Only the owner of the incinerator's network view sends, so one peer reports each
                // burn.
                if (inc == null || inc.m_nview == null || !inc.m_nview.IsValid() || !inc.m_nview.IsOwner()) return;
                // A container that is still open is left alone.
                if (inc.m_container != null && inc.m_container.IsInUse()) return;
                var items = inv.GetAllItems();
                if (items.Count == 0) return;

                // Layout: object uid, burn uid, item count, then for each item its name, stack and
                // flags. The reader must keep this order.
                var pkg = new ZPackage();
                pkg.Write(inc.m_nview.GetZDO().m_uid);
                pkg.Write(mark.Value);
                pkg.Write(items.Count);
                foreach (var item in items)
                {
                    // Falls back to the shared name, then to an empty string, when the item has no
                    // drop prefab.
                    string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name ?? "";
                    pkg.Write(prefab);
                    pkg.Write(Math.Max(1, item.m_stack));
                    int flags = 0;
                    if (item.m_cheated) flags |= 1;
                    if (item.m_customData != null && item.m_customData.ContainsKey("valcoin")) flags |= 4;
                    pkg.Write(flags);
                }
                Net.ToServer(Net.Offering, pkg);
            }
            catch (Exception ex) { BlotPlugin.Log.LogWarning("Offering snapshot failed: " + ex.Message); }
        }
    }
}
