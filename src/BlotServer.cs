/*
 * Runs the server side of the offering system. Harmony patches hook world load, shutdown, peer
 * login and global-key changes, and a per-frame Tick drives the timers for blessings, votes, table
 * reloads, saving and state broadcasts. Offerings that clients report are checked and scored into
 * a shared pool and per-account books, which are kept in two YAML files in a per-world directory.
 * OnWorldLoaded must fill that data first, and the Active flag gates every entry point until it
 * has. Crossing point milestones starts timed blessings that set global keys and later restore
 * them. Spending the pool on a rite, after an optional vote, starts a coroutine that respawns
 * locations or wipes zones so they regenerate.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Blot
{
    /// <summary>
    /// Server side: offerings at the Obliterator fill a shared pool under a per-account daily cap;
    /// two rites renew the world when paid from the pool and voted in; each milestone of offered
    /// points grants a time-limited blessing.
    /// </summary>
    internal static class BlotServer
    {
        // ------------------------------------------------------------ lifecycle

        public static bool Active { get; private set; }
        /// <summary>
        /// Empty until a world loads and again after shutdown. SaveAll refuses to write while it is
        /// empty, so nothing lands in the config root by accident.
        /// </summary>
        public static string DataDir { get; private set; } = "";
        /// <summary>
        /// The loaded world's uid, used as the name of the data directory. OnShutdown resets it to
        /// 0.
        /// </summary>
        public static long WorldUid { get; private set; }
        /// <summary>
        /// Replaced wholesale on load and on shutdown, so code must always read it through this
        /// field and never keep a reference across those events.
        /// </summary>
        public static BlotState State = new BlotState();
        /// <summary>
        /// Per-account books keyed by account id. SaveAll writes them next to State, as
        /// contributions.yaml.
        /// </summary>
        public static ContributionsDoc Contrib = new ContributionsDoc();
        /// <summary>
        /// Progress text of the running rite job, shown by Status. RunJob clears it once no job
        /// counts as running any more.
        /// </summary>
        public static string JobStatus { get; private set; } = "";

        /// <summary>
        /// Runs before the game generates locations. This is the point at which the world and its
        /// global keys exist, so the Blot data is loaded here.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsIfNeeded")]
        private static class Patch_GenerateLocationsIfNeeded
        {
            private static void Prefix()
            {
                try
                {
                    // Clients run this game method too. Only the server loads the data and becomes
                    // Active.
                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        OnWorldLoaded();
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and swallowed so that a failure in Blot never stops the
                    // game's own world generation.
                    BlotPlugin.Log.LogError($"Blot world load failed: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Patch_ZNet_Shutdown
        {
            /// <summary>
            /// Saving runs before the game's own shutdown, while DataDir and State still point at
            /// the world being closed.
            /// </summary>
            private static void Prefix()
            {
                try { OnShutdown(); }
                catch (Exception e) { BlotPlugin.Log.LogError($"Blot shutdown save failed: {e}"); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
        private static class Patch_ZNet_CharacterID
        {
            /// <summary>
            /// After the server has handled a peer's character id, that peer gets its first state
            /// packet at once instead of waiting up to ten seconds for the periodic broadcast.
            /// </summary>
            private static void Postfix(ZRpc rpc)
            {
                try
                {
                    if (!Active || ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        return;
                    }
                    ZNetPeer peer = ZNet.instance.GetPeer(rpc);
                    if (peer == null)
                    {
                        return;
                    }
                    // Accounts.FromPeer turns the connection into the same Who record that every
                    // other packet sender uses.
                    SendStateTo(Accounts.FromPeer(peer));
                }
                catch (Exception e)
                {
                    BlotPlugin.Log.LogWarning($"Peer ready sync failed: {e.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
        private static class Patch_RPC_SetGlobalKey
        {
            /// <summary>
            /// Any global key change, such as a boss kill opening a rite's gate, re-checks rite
            /// readiness and asks for a prompt broadcast so that client panels update.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    if (Active)
                    {
                        CheckRitesReady();
                        MarkDirty(state: true);
                    }
                }
                catch (Exception e)
                {
                    BlotPlugin.Log.LogWarning($"Rite readiness check failed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Fixed order of rites in state packets and in status output. The packet writes this
        /// array's length and entries in exactly this order.
        /// </summary>
        public static readonly Rite[] AllRites = { Rite.Restock, Rite.Regrowth };

        /// <summary>
        /// Data directory for a world identified by its uid.
        /// </summary>
        public static string DirFor(long worldUid)
        {
            // The data lives under the BepInEx config path as Blot/<uid>. The uid is written with
            // the invariant culture so the folder name never depends on the server's locale.
            return Path.Combine(BepInEx.Paths.ConfigPath, "Blot", worldUid.ToString(CultureInfo.InvariantCulture));
        }

        private static string DataFile(string file)
        {
            return Path.Combine(DataDir, file);
        }

        /// <summary>
        /// Sets up one world in a fixed order: directory, the two YAML documents, the table load,
        /// the rollback of old rewards, and the restore of live blessings. Active is set before the
        /// tables load so that CheckRitesReady, which ServerSetKey reaches during the restore, is
        /// not skipped.
        /// </summary>
        private static void OnWorldLoaded()
        {
            World world = ZNet.World;
            // Without a world there is no uid to key the data on, so the server stays inactive and
            // every entry point returns early.
            if (world == null)
            {
                return;
            }
            WorldUid = world.m_uid;
            DataDir = DirFor(WorldUid);
            Directory.CreateDirectory(DataDir);
            // Both documents are read from the per-world directory created just above, so two
            // worlds on one install never share a pool.
            State = YamlIO.Load<BlotState>(DataFile("state.yaml"));
            Contrib = YamlIO.Load<ContributionsDoc>(DataFile("contributions.yaml"));
            // Rites this world no longer has stop announcing.
            State.RitesAnnouncedReady.RemoveAll(name => !TryParseRite(name, out _));
            // From here on Tick, commands and offering packets are served.
            Active = true;

            // Report problems with the YAML tables the moment the server knows them.
            foreach (Tables.Message m in Tables.LoadAll())
            {
                // Table errors are shown to admins now, at boot, rather than only when a table is
                // first used.
                ReportTables(m);
            }

            // The rollback runs before blessings are restored. A live blessing on one of the same
            // keys therefore sets its value afterwards and keeps it.
            RollBackLegacyRewards();
            RestoreBlessingsAtBoot();
            BlotPlugin.Log.LogInfo($"Blot server active: world {world.m_name} ({WorldUid}), pool {State.Pool}, offered {State.Offered}.");
            // The loaded values are saved and broadcast on the first Tick windows.
            MarkDirty(state: true);
        }

        /// <summary>
        /// Saves, then resets all per-world state so that a later world load in the same process
        /// starts empty. An open vote is dropped rather than failed, so no proposer gets a cooldown
        /// and no announcement is made.
        /// </summary>
        private static void OnShutdown()
        {
            if (!Active)
            {
                return;
            }
            SaveAll();
            Active = false;
            ClearVote();
            State = new BlotState();
            Contrib = new ContributionsDoc();
            DataDir = "";
            WorldUid = 0;
        }

        /// <summary>
        /// Errors go to the log file, the in-world Blot log and Discord.Admin. Informational
        /// messages go only to the log file.
        /// </summary>
        public static void ReportTables(Tables.Message m)
        {
            if (m == null)
            {
                return;
            }
            if (m.Error)
            {
                BlotPlugin.Log.LogError(m.Text);
                AddLog(m.Text);
                Discord.Admin($":warning: {m.Text}");
            }
            else
            {
                BlotPlugin.Log.LogInfo(m.Text);
            }
        }

        /// <summary>
        /// Writes both YAML files and clears _dirty. _stateDirty is left as it is, because it
        /// drives broadcasts, not saving.
        /// </summary>
        public static void SaveAll()
        {
            if (!Active || string.IsNullOrEmpty(DataDir))
            {
                return;
            }
            YamlIO.Save(DataFile("state.yaml"), State);
            YamlIO.Save(DataFile("contributions.yaml"), Contrib);
            _dirty = false;
        }

        /// <summary>
        /// _dirty asks for a save in the next five-second window. Passing state also asks Tick to
        /// broadcast within a second.
        /// </summary>
        public static void MarkDirty(bool state = false)
        {
            _dirty = true;
            if (state)
            {
                _stateDirty = true;
            }
        }

        /// <summary>
        /// Each entry carries a UTC timestamp to the minute. Only the newest 200 are kept, trimmed
        /// from the front: at 203 entries the oldest 3 are dropped.
        /// </summary>
        public static void AddLog(string line)
        {
            State.Log.Add($"{DateTime.UtcNow:yyyy-MM-dd HH:mm} {line}");
            if (State.Log.Count > 200)
            {
                State.Log.RemoveRange(0, State.Log.Count - 200);
            }
            // A log line alone is saved but not broadcast, because the log is not part of the
            // state packet.
            _dirty = true;
        }

        // ------------------------------------------------------------ periodic work

        private static bool _dirty;
        /// <summary>
        /// Set by MarkDirty(state: true) and cleared by Tick when it broadcasts.
        /// </summary>
        private static bool _stateDirty;
        /// <summary>
        /// Collects frame time until one second has passed. The collected value, not a flat 1, is
        /// passed on, so slow frames still count in full.
        /// </summary>
        private static float _secondTimer;
        /// <summary>
        /// The save and broadcast timers run on their own, independent of the one-second timer.
        /// </summary>
        private static float _saveTimer;
        private static float _broadcastTimer;
        /// <summary>
        /// Number of rite jobs still in their active phase. RunJob lowers it when a job starts
        /// waiting or ends, and JobRunning reads it.
        /// </summary>
        private static int _busyJobs;

        /// <summary>
        /// Called every frame from outside. Does nothing until a world is active, and deactivates
        /// for good if the process stops being the server.
        /// </summary>
        public static void Tick()
        {
            if (!Active)
            {
                return;
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Active = false;
                return;
            }

            // Unscaled time, so blessing and vote timers keep running while game time is paused or
            // scaled.
            float dt = Time.unscaledDeltaTime;
            _secondTimer += dt;
            _saveTimer += dt;
            _broadcastTimer += dt;

            if (_secondTimer >= 1f)
            {
                // Example: a second that ends on a slow frame hands 1.02 s to the ticks, then the
                // timer restarts at zero, dropping the leftover instead of carrying it.
                double secs = _secondTimer;
                _secondTimer = 0f;
                TickBlessings(secs);
                TickVote(secs);
                TickJobs();
                // The YAML tables watch this server file: reload a changed one in place.
                List<Tables.Message> changed = Tables.CheckForChanges();
                if (changed != null)
                {
                    foreach (Tables.Message m in changed)
                    {
                        // ReportTables already logs errors. Successful reloads are also written to
                        // the Blot log here, so admins can see when a table took effect.
                        ReportTables(m);
                        if (!m.Error)
                        {
                            AddLog(m.Text);
                        }
                    }
                    // A reload can change costs, blessing names or effects, so every client gets a
                    // fresh state.
                    MarkDirty(state: true);
                }
            }

            // Saves at most once every five seconds, and only when something changed since the
            // last save.
            if (_saveTimer >= 5f)
            {
                _saveTimer = 0f;
                if (_dirty)
                {
                    SaveAll();
                }
            }

            // A change is broadcast within a second. Without changes, every client still gets a
            // full state every ten seconds, which refreshes the timers on their panels.
            if ((_stateDirty && _broadcastTimer >= 1f) || _broadcastTimer >= 10f)
            {
                _broadcastTimer = 0f;
                _stateDirty = false;
                BroadcastState();
            }
        }

        // ------------------------------------------------------------ rites

        public static int Cost(Rite r)
        {
            // Any rite not listed here falls to the default branch, which is Restock's cost.
            switch (r)
            {
                default:       return BlotConfig.RestockCost.Value;
                case Rite.Regrowth: return BlotConfig.RegrowthCost.Value;
            }
        }

        public static string GateKey(Rite r)
        {
            // As with Cost, the default branch serves Restock and any rite not listed.
            switch (r)
            {
                default:       return BlotConfig.RestockGate.Value;
                case Rite.Regrowth: return BlotConfig.RegrowthGate.Value;
            }
        }

        /// <summary>
        /// A blank gate key means the rite has no gate. Otherwise the global key must be set.
        /// Before ZoneSystem exists, a non-empty gate counts as closed.
        /// </summary>
        public static bool GateOpen(Rite r)
        {
            string key = (GateKey(r) ?? "").Trim();
            return key.Length == 0 || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));
        }

        public static string RiteName(Rite r)
        {
            return r.ToString();
        }

        /// <summary>
        /// Accepts names, digits and roman numerals, case-insensitively and with surrounding spaces
        /// trimmed. On failure rite is still set to Restock, so callers must check the result.
        /// </summary>
        public static bool TryParseRite(string s, out Rite rite)
        {
            rite = Rite.Restock;
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "restock": case "1": case "i":   rite = Rite.Restock;    return true;
                case "regrowth": case "2": case "ii": rite = Rite.Regrowth;   return true;
                default: return false;
            }
        }

        // ------------------------------------------------------------ offerings & contributions

        /// <summary>One player: one account, one offering per trophy regardless of character.</summary>
        public static AccountContribution GetContribution(string account, string name, bool create)
        {
            // An account id is required: null or empty gives null even with create, so callers
            // that dereference the result must guard for it, as Score does.
            if (string.IsNullOrEmpty(account))
            {
                return null;
            }
            if (!Contrib.Accounts.TryGetValue(account, out AccountContribution c))
            {
                if (!create)
                {
                    return null;
                }
                // New accounts start with an empty record and are stored at once, before any
                // points are added.
                c = new AccountContribution();
                Contrib.Accounts[account] = c;
            }
            // A non-empty name updates the stored display name, so the books show the latest
            // character the account used.
            if (!string.IsNullOrEmpty(name))
            {
                c.Name = name;
            }
            return c;
        }

        /// <summary>
        /// Zero for accounts that have no record. Never creates one.
        /// </summary>
        public static int ContributionOf(string account)
        {
            return GetContribution(account, null, false)?.Total ?? 0;
        }

        /// <summary>
        /// One result line per offered stack. Points is the value after the cap, and Why names the
        /// rule that applied; ReportOffering searches Why for the text "(cap:".
        /// </summary>
        public class ScoreLine
        {
            public string Prefab;
            public int Stack;
            public int Points;
            public string Why = "";
        }

        /// <summary>
        /// Put the points of one offering onto the pool and the account's books. The daily cap is
        /// counted here, not at the Obliterator: only the server knows how much has been counted
        /// today. With <paramref name="apply"/> false nothing is changed (admin test).
        /// </summary>
        public static List<ScoreLine> Score(string account, string name, List<KeyValuePair<string, int>> items,
            List<int> flags, bool apply)
        {
            // There is exactly one line per input item, in input order, even for items that score
            // nothing. TestOffer relies on this when it reads index 0.
            var lines = new List<ScoreLine>();
            // With apply false an unknown account is not created. It is scored against an empty
            // record instead, and nothing is written back.
            AccountContribution c = GetContribution(account, name, apply) ?? new AccountContribution();
            string day = CapDay();
            // Usage recorded for an earlier cap day counts as zero, so the cap resets without any
            // timer.
            int usedToday = c.CapDay == day ? c.CapUsed : 0;
            // int.MaxValue marks the cap as off, and the check further down compares against it to
            // skip cap accounting entirely.
            int cap = BlotConfig.DailyCapEnabled.Value ? BlotConfig.DailyCapPoints.Value : int.MaxValue;
            // The rules count per distinct trophy: a bunch of one and the same trophy in one
            // offering scores once per kind, not per item.
            var withinOffering = new HashSet<string>();

            for (int k = 0; k < items.Count; k++)
            {
                string prefab = items[k].Key;
                // Stacks below one are scored as one item.
                int stack = Math.Max(1, items[k].Value);
                // Flags are matched to items by index. A missing flag counts as 0.
                int f = k < flags.Count ? flags[k] : 0;
                var line = new ScoreLine { Prefab = prefab, Stack = stack };
                lines.Add(line);

                if ((f & 1) != 0) { line.Why = "cheated"; continue; }          // the client knows
                if ((f & 4) != 0) { line.Why = "donation item"; continue; }   // donations

                bool alreadyFull = false;
                int points;
                // The offerings table takes precedence. The Trophy prefix default applies only to
                // prefabs that the table does not list.
                if (Tables.Offerings.Items.TryGetValue(prefab, out OfferingDef def))
                {
                    if (def.Kind == "boss" || def.Kind == "lord")
                    {
                        // First time for this account and this offering: full points for one item
                        // plus the repeat rate for the rest. Example: Points 200, repeat 10, stack
                        // 3 gives 200 + 2*10 = 220 the first time. Offering the same 3 again later
                        // gives 30.
                        bool first = !c.FullOfferings.Contains(prefab) && !withinOffering.Contains(prefab);
                        points = first ? def.Points + (stack - 1) * Tables.Offerings.RepeatBossPoints
                                       : stack * Tables.Offerings.RepeatBossPoints;
                        if (first)
                        {
                            // Marks the prefab within this offering, so a second stack of the same
                            // boss trophy in one pull scores at the repeat rate.
                            withinOffering.Add(prefab);
                        }
                        // A first boss or lord offering bypasses the daily cap unless the config
                        // counts boss offerings. Repeats always count toward the cap.
                        alreadyFull = first && !BlotConfig.DailyCapIncludesBossOfferings.Value;
                        line.Why = first ? def.Kind : def.Kind + " (repeat)";
                    }
                    else
                    {
                        // Every other kind scores per item, with no first-time bonus and no memory
                        // of earlier offerings.
                        points = def.Points * stack;
                        line.Why = def.Kind;
                    }
                }
                else if (Tables.Offerings.DefaultTrophyPoints > 0 && prefab.StartsWith("Trophy", StringComparison.Ordinal))
                {
                    // Unlisted prefabs whose name starts with Trophy get the default rate while it
                    // is positive. Anything else scores nothing and uses none of the cap.
                    points = Tables.Offerings.DefaultTrophyPoints * stack;
                    line.Why = "trophy";
                }
                else
                {
                    line.Why = "not an offering";
                    continue;
                }

                // Example: cap 100 with 70 used, and a 50-point line is cut to 30, with Why
                // gaining " (cap: 30/50)". The next line then has 0 left and scores 0.
                if (!alreadyFull && cap != int.MaxValue)
                {
                    int left = Math.Max(0, cap - usedToday);
                    if (points > left)
                    {
                        line.Why += $" (cap: {left}/{points})";
                        points = left;          // the remainder is not offered at all
                    }
                    // usedToday also grows in a dry run, so later lines of the same offering see
                    // the cap that earlier lines used up.
                    usedToday += points;
                }
                line.Points = points;
            }

            if (apply)
            {
                int gained = 0;
                foreach (ScoreLine l in lines)
                {
                    gained += l.Points;
                }
                // First-time boss and lord prefabs are recorded only here, when applying, so a dry
                // run never marks a boss as already offered.
                foreach (string p in withinOffering)
                {
                    c.FullOfferings.Add(p);
                }
                // Cap day and usage are written even when nothing was gained, which keeps CapUsed
                // tied to today's cap day.
                c.CapDay = day;
                c.CapUsed = usedToday;
                if (gained > 0)
                {
                    c.Total += gained;
                    // Offered is the lifetime total that drives milestones. Pool is the spendable
                    // balance that rites draw on.
                    int before = State.Offered;
                    State.Pool += gained;
                    State.Offered += gained;
                    // Milestones follow the new lifetime total. A grown pool may also make a rite
                    // ready, which CheckRitesReady then announces.
                    CheckMilestones(before, State.Offered);
                    CheckRitesReady();
                }
                MarkDirty(state: true);
            }
            return lines;
        }

        private static void ReportOffering(Who puller, List<ScoreLine> lines, int total)
        {
            // Capped lines are counted by the marker text that Score appends to Why, not by a
            // separate flag.
            int capped = 0;
            foreach (ScoreLine l in lines)
            {
                if (l.Why.Contains("(cap:"))
                {
                    capped++;
                }
            }
            string text;
            // Three outcomes: points gained; nothing because the cap was reached; or nothing
            // because no item counted. A gain that was partly capped gets a suffix below.
            if (total > 0)
            {
                text = $"The gods accept your offering: +{total} (pool {State.Pool})";
            }
            else if (capped > 0)
            {
                text = "The gods are sated today. 0 points counted.";
            }
            else
            {
                text = "The gods ignore this offering.";
            }
            if (capped > 0 && total > 0)
            {
                text += " - some of it over today's limit";
            }
            // The notice goes only to the player who offered. The per-item breakdown goes to the
            // server log.
            Net.NoticeTo(puller.Uid, text, center: true);
            BlotPlugin.Log.LogInfo($"Offering by {puller.Name} ({puller.Account}): +{total} -> pool {State.Pool}, offered {State.Offered}. " +
                string.Join(", ", lines.ConvertAll(l => $"{l.Prefab}x{l.Stack}={l.Points}{(l.Why.Length > 0 ? $" {l.Why}" : "")}")));
        }

        // ------------------------------------------------------------ per-client state packet

        /// <summary>One line for the panel and F5: what a rite would cost, and why it cannot be chosen now.</summary>
        public static string RiteBlocker(Rite r, string proposerAccount, bool ignoreCost)
        {
            // Checks run in this order: running job, pool, gate, then the proposer's own
            // contribution. The first failure is returned, and null means the rite may be
            // proposed. A null proposer skips the contribution check, as Status and
            // CheckRitesReady do.
            if (JobRunning)
            {
                return "a rite is still running";
            }
            if (!ignoreCost && State.Pool < Cost(r))
            {
                return $"the pool holds {State.Pool}/{Cost(r)}";
            }
            if (!GateOpen(r))
            {
                return $"its boss has not fallen ({GateKey(r)})";
            }
            if (proposerAccount != null && ContributionOf(proposerAccount) < BlotConfig.RiteMinContribution.Value)
            {
                return $"you must offer at least {BlotConfig.RiteMinContribution.Value} points first";
            }
            return null;
        }

        /// <summary>
        /// Each online account gets its own packet, because the blocker text, the vote flags and
        /// the cap usage depend on who receives it.
        /// </summary>
        public static void BroadcastState()
        {
            foreach (Who w in Accounts.Online())
            {
                SendStateTo(w);
            }
        }

        /// <summary>
        /// The write order here is the packet layout, led by the layout number 4. Any change here
        /// changes what the receiving side must read, field by field.
        /// </summary>
        public static void SendStateTo(Who w)
        {
            if (w == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(4);   // version
            pkg.Write(State.Pool);
            pkg.Write(State.Offered);
            // Milestone spacing is sent so the receiving side can show the next threshold.
            pkg.Write(BlotConfig.MilestoneEvery.Value);
            pkg.Write(AllRites.Length);
            foreach (Rite r in AllRites)
            {
                pkg.Write(RiteName(r));
                pkg.Write(Cost(r));
                pkg.Write(GateOpen(r));
                // An empty string means there is no blocker. The receiver's own account is passed,
                // so the contribution check applies to them.
                pkg.Write(RiteBlocker(r, w.Account, false) ?? "");
            }
            pkg.Write(State.Blessings.Count);
            foreach (ActiveBlessing b in State.Blessings)
            {
                BlessingDef def = Tables.FindBlessing(b.Id);
                // A blessing whose table entry has gone still shows, under its id and with an
                // empty effect.
                pkg.Write(def != null ? def.Name : b.Id);
                pkg.Write(def != null ? def.Effect : "");
                pkg.Write((float)b.SecondsLeft);
            }

            WriteVote(pkg, w.Account);

            AccountContribution mine = GetContribution(w.Account, null, false);
            pkg.Write(mine?.Total ?? 0);
            // 0 tells the receiver that the daily cap is off.
            pkg.Write(BlotConfig.DailyCapEnabled.Value ? BlotConfig.DailyCapPoints.Value : 0);
            // Usage from an earlier cap day is sent as 0, the same way Score treats it.
            pkg.Write(mine != null && mine.CapDay == CapDay() ? mine.CapUsed : 0);
            Net.ToClient(w.Uid, Net.State, pkg);
        }

        // ------------------------------------------------------------ milestones

        public static void Announce(string text)
        {
            Net.NoticeTo(0, text, center: true);     // every client
        }

        private static void CheckMilestones(int before, int after)
        {
            // A spacing below one counts as one, which avoids a division by zero.
            int every = Math.Max(1, BlotConfig.MilestoneEvery.Value);
            // Example: every 500, one milestone granted and a total of 1200 gives due 2, so one
            // blessing starts, labelled "milestone 1000". A jump over two thresholds grants both.
            int due = after / every;
            while (State.MilestonesGranted < due)
            {
                State.MilestonesGranted++;
                // The counter advances even when no blessing is configured, so that milestone is
                // never granted later.
                BlessingDef def = MilestoneBlessing(State.MilestonesGranted);   // the counter's turn
                if (def != null)
                {
                    // StartBlessing's reply text is discarded. A refused blessing, for example one
                    // on a key another blessing holds, still counts as granted.
                    StartBlessing(def, def.Minutes, $"milestone {State.MilestonesGranted * every}");
                }
            }
        }

        /// <summary>The blessing for milestone n: the drawn counter, or "@random".</summary>
        public static BlessingDef MilestoneBlessing(int milestone)
        {
            // Cycles through the order list. With three entries, milestone 4 uses index (4-1)%3 =
            // 0, the first entry again.
            List<string> order = Tables.Blessings.MilestoneOrder;
            if (order == null || order.Count == 0)
            {
                return null;
            }
            string id = order[(milestone - 1) % order.Count];
            // "@random" picks uniformly among the RandomPool ids that resolve to a blessing. It
            // gives null when none resolve.
            if (id == "@random")
            {
                List<BlessingDef> pool = Tables.Blessings.RandomPool.Select(Tables.FindBlessing).Where(b => b != null).ToList();
                return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
            }
            return Tables.FindBlessing(id);
        }

        // ------------------------------------------------------------ blessings

        /// <summary>
        /// Start a blessing. If the key is already set, a multiplier blessing scales its value and
        /// an on/off blessing is refused. Another blessing on the same key is refused; the same
        /// blessing again adds time.
        /// </summary>
        public static string StartBlessing(BlessingDef def, float minutes, string why)
        {
            // Without ZoneSystem no key can be read or set, so nothing is started and the reply
            // says why.
            if (ZoneSystem.instance == null)
            {
                return "The world is not ready.";
            }
            // Only names that TryParseKey accepts as user-settable world modifiers are allowed.
            if (!TryParseKey(def.Key, out GlobalKeys key))
            {
                return $"`{def.Key}` is not a world modifier.";
            }
            // Stored in lower case, so matching against the key names in State works whatever
            // spelling the table used.
            string keyName = key.ToString().ToLowerInvariant();
            // At most one blessing per key: the key, not the blessing id, is the lock.
            ActiveBlessing running = State.Blessings.FirstOrDefault(b => b.Key == keyName);
            if (running != null)
            {
                if (running.Id != def.Id)
                {
                    return $"Another blessing ({running.Id}) already holds {key}.";
                }
                // The key value already applied stays as it is; only the time grows, for example
                // 30 minutes left plus 60 gives 90.
                running.SecondsLeft += minutes * 60.0;      // same blessing again: time added
                AnnounceBlessingStart(def, running.SecondsLeft, why, extended: true);
                MarkDirty(state: true);
                return $"{def.Name} extended to {Format(running.SecondsLeft)}.";
            }

            var b = new ActiveBlessing { Id = def.Id, Key = keyName, SecondsLeft = minutes * 60.0 };
            // The key's value before the blessing is remembered so that Restore and the boot
            // restore can recompute from it or put it back.
            bool had = ZoneSystem.instance.GetGlobalKey(key, out string original);
            if (had)
            {
                b.HadOriginal = true;
                b.Original = original ?? "";
            }

            // Multiplier blessings scale the existing value, or 100 when the key was absent or
            // unreadable. Example: original 150 with multiplier 1.5 gives "key 225", and an absent
            // key gives "key 150".
            if (def.Multiplier > 0f)
            {
                float baseValue = 100f;     // the module's own default "100%"
                if (b.HadOriginal && float.TryParse(b.Original, NumberStyles.Any, CultureInfo.InvariantCulture, out float parsed))
                {
                    baseValue = parsed;
                }
                // Rounded to one decimal and written with the invariant culture, so the value
                // always uses a dot.
                ServerSetKey(key + " " + Math.Round(baseValue * def.Multiplier, 1).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // An on/off key that is already set cannot be improved, so the blessing is refused
                // and nothing is stored.
                if (had)
                {
                    return $"{key} is already on in this world - nothing to bless.";
                }
                ServerSetKey(key.ToString());
            }

            // The record is added only after the key is set, so State lists only blessings that
            // changed the world.
            State.Blessings.Add(b);
            AddLog($"blessing {def.Id} started ({why})");
            AnnounceBlessingStart(def, b.SecondsLeft, why, extended: false);
            MarkDirty(state: true);
            return $"{def.Name} started for {Format(b.SecondsLeft)}.";
        }

        /// <summary>Remove a blessing's key-value again (the boss modifier returns to what it was).</summary>
        public static string EndBlessing(string idOrKey, string why)
        {
            // Matches a running blessing by id or by lower-case key name first. Otherwise it looks
            // the text up in the blessing table, so any name FindBlessing resolves also ends it.
            ActiveBlessing b = State.Blessings.FirstOrDefault(x => x.Id == idOrKey || x.Key == idOrKey);
            if (b == null)
            {
                BlessingDef def = Tables.FindBlessing(idOrKey);
                if (def != null)
                {
                    b = State.Blessings.FirstOrDefault(x => x.Id == def.Id);
                }
            }
            if (b == null)
            {
                return $"No blessing `{idOrKey}` is running.";
            }
            // The key is restored before the record is removed and saved.
            Restore(b);
            State.Blessings.Remove(b);
            BlessingDef d = Tables.FindBlessing(b.Id);
            string name = d != null ? d.Name : b.Id;
            AddLog($"blessing {b.Id} ended ({why})");
            Announce($"Blot Blessing - {name} has faded.");
            Discord.Public($":hourglass: **{name}** has faded.");
            MarkDirty(state: true);
            return $"{name} ended.";
        }

        /// <summary>
        /// Puts the key back to how it was before the blessing: the saved value line, the bare key
        /// for on/off keys, or no key at all when it was not set.
        /// </summary>
        private static void Restore(ActiveBlessing b)
        {
            if (ZoneSystem.instance == null || !TryParseKey(b.Key, out GlobalKeys key))
            {
                return;
            }
            // An empty Original is a key that was set without a value, so only the name is written
            // back.
            if (b.HadOriginal)
            {
                // The game stores "NAME VALUE" (or just "NAME" for on/off keys).
                if (b.Original.Length > 0)
                {
                    ServerSetKey($"{key} {b.Original}");
                }
                else
                {
                    ServerSetKey(key.ToString());
                }
            }
            else
            {
                ServerRemoveKey(key.ToString());
            }
        }

        /// <summary>Timers count while somebody is online, so a world nobody plays does not run out.</summary>
        private static void TickBlessings(double secs)
        {
            // No blessings means no timers to run and no save to request.
            if (State.Blessings.Count == 0)
            {
                return;
            }
            // With OnlineOnlyTimers set, an empty server freezes every blessing timer.
            if (BlotConfig.OnlineOnlyTimers.Value && Accounts.Online().Count == 0)
            {
                return;
            }
            // Iterates a copy because EndBlessing removes entries from State.Blessings during the
            // loop.
            foreach (ActiveBlessing b in State.Blessings.ToList())
            {
                b.SecondsLeft -= secs;
                if (b.SecondsLeft <= 0.0)
                {
                    EndBlessing(b.Id, "time");
                }
            }
            // The remaining times are saved in the next save window even when nothing ended.
            _dirty = true;
        }

        /// <summary>
        /// A blessing still in state.yaml at boot was live when the server stopped. A finished one
        /// is undone; a live one puts its key back.
        /// </summary>
        private static void RestoreBlessingsAtBoot()
        {
            // Iterates a copy because expired or broken records are removed during the loop.
            foreach (ActiveBlessing b in State.Blessings.ToList())
            {
                // A blessing that expired exactly at shutdown is undone and dropped.
                if (b.SecondsLeft <= 0.0)
                {
                    Restore(b);
                    State.Blessings.Remove(b);
                    continue;
                }
                BlessingDef def = Tables.FindBlessing(b.Id);
                // A blessing whose definition left the tables, or whose key no longer parses, is
                // undone rather than resumed.
                if (def == null || !TryParseKey(b.Key, out GlobalKeys key))
                {
                    Restore(b);
                    State.Blessings.Remove(b);
                    continue;
                }
                if (def.Multiplier > 0f)
                {
                    // The value is recomputed from the saved original with the same formula
                    // StartBlessing uses, so a restart sets the same key line.
                    float baseValue = 100f;
                    if (b.HadOriginal && float.TryParse(b.Original, NumberStyles.Any, CultureInfo.InvariantCulture, out float parsed))
                    {
                        baseValue = parsed;
                    }
                    ServerSetKey(key + " " + Math.Round(baseValue * def.Multiplier, 1).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // On/off keys are simply set again.
                    ServerSetKey(key.ToString());
                }
            }
        }

        /// <summary>Undo the permanent blessing and the difficulty reward of 0.2.x.</summary>
        private static void RollBackLegacyRewards()
        {
            // Clears two older kinds of reward still held in state.yaml. A permanent blessing is
            // restored like an ended one, and a difficulty reward removes the four combat keys and
            // then re-adds the key lines saved before it.
            if (ZoneSystem.instance == null)
            {
                return;
            }
            // Restore puts the key back, and the field is cleared so this runs only once.
            if (State.Permanent != null)
            {
                Restore(State.Permanent);
                AddLog($"0.2.x permanent blessing {State.Permanent.Id} rolled back");
                BlotPlugin.Log.LogInfo($"Rolled back the 0.2.x permanent blessing {State.Permanent.Id}.");
                State.Permanent = null;
            }
            if (!string.IsNullOrEmpty(State.Difficulty) || State.DifficultyOriginal != null)
            {
                // A 0.2.x difficulty reward is removed: the server's own combat setting returns.
                foreach (string key in CombatKeys)
                {
                    // All combat keys are removed first, so only the saved lines remain
                    // afterwards.
                    ServerRemoveKey(key);
                }
                // A null list of saved lines leaves the combat keys removed.
                foreach (string line in (State.DifficultyOriginal ?? new List<string>()))
                {
                    ServerSetKey(line);
                }
                AddLog($"0.2.x difficulty {State.Difficulty} rolled back to the server's own combat setting");
                BlotPlugin.Log.LogInfo($"Rolled back the 0.2.x difficulty '{State.Difficulty}' to the server's own combat setting.");
                // Both fields are cleared so the rollback runs once. OnWorldLoaded marks the state
                // dirty afterwards, so the next save stores them cleared.
                State.Difficulty = "";
                State.DifficultyOriginal = null;
            }
        }

        /// <summary>
        /// Lower-case names of the global keys that the difficulty rollback removes.
        /// </summary>
        private static readonly string[] CombatKeys = { "playerdamage", "enemydamage", "enemyspeedsize", "enemyleveluprate" };

        /// <summary>
        /// Extended blessings announce their new total time. The first-start Discord message also
        /// states the lifetime total offered.
        /// </summary>
        private static void AnnounceBlessingStart(BlessingDef def, double seconds, string why, bool extended)
        {
            string time = Format(seconds);
            Announce(extended
                ? $"Blot Blessing - {def.Name} lengthened: {def.Effect} for {time} of play."
                : $"Blot Blessing - {def.Name}: {def.Effect} for {time} of play.");
            Discord.Public(extended
                ? $":sparkles: **{def.Name}** grows longer - {def.Effect}, now {time} of play."
                : $":sparkles: **{def.Name}** is upon the realm - {def.Effect} for {time} of play. Offered by the realm so far: {State.Offered}.");
        }

        /// <summary>The server's own add-global-key command: applies locally and tells the clients.</summary>
        public static void ServerSetKey(string line)
        {
            // line is a whole key line: the name, optionally followed by a space and a value.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return;
            }
            string name = line.ToLowerInvariant();
            // An identical key line already present is left alone, with no change sent. The
            // lower-cased line is compared against m_globalKeys.
            if (zs.m_globalKeys.Contains(name))
            {
                return;     // no change, no message
            }
            zs.GlobalKeyAdd(line, true);
            // Keys are pushed to clients only while peers are connected.
            if (ZNet.instance != null && ZNet.instance.GetPeers().Count > 0)
            {
                zs.SendGlobalKeys(0);
            }
            // A new key may open a rite's gate, so readiness is checked after every set.
            CheckRitesReady();
        }

        /// <summary>
        /// Clients are told only when a key was actually removed and someone is connected.
        /// </summary>
        public static void ServerRemoveKey(string name)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return;
            }
            if (zs.GlobalKeyRemove(name.ToLowerInvariant(), true) && ZNet.instance != null && ZNet.instance.GetPeers().Count > 0)
            {
                zs.SendGlobalKeys(0);
            }
        }

        // Keys from here on are not world modifiers a user sets.
        private const GlobalKeys FirstNonUserKey = (GlobalKeys)41;

        /// <summary>
        /// Walks the enum in ascending value order and stops at FirstNonUserKey, so only keys
        /// before it can match. Matching is case-insensitive on the trimmed input, and key is
        /// FirstNonUserKey whenever the result is false.
        /// </summary>
        private static bool TryParseKey(string s, out GlobalKeys key)
        {
            key = FirstNonUserKey;
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            foreach (GlobalKeys k in (GlobalKeys[])Enum.GetValues(typeof(GlobalKeys)))
            {
                if (k >= FirstNonUserKey)
                {
                    break;
                }
                if (string.Equals(k.ToString(), s.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    key = k;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Negative times print as zero. Examples: 3725 s gives "1 h 02 min", 150 s gives "2 min",
        /// 45 s gives "45 s".
        /// </summary>
        public static string Format(double seconds)
        {
            if (seconds < 0)
            {
                seconds = 0;
            }
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            if (span.TotalHours >= 1.0)
            {
                return $"{(int)span.TotalHours} h {span.Minutes:00} min";
            }
            if (span.TotalMinutes >= 1.0)
            {
                return $"{span.Minutes} min";
            }
            return $"{span.Seconds} s";
        }

        // ------------------------------------------------------------ the one command

        public static void OnCommand(long sender, ZPackage pkg)
        {
            // Senders that are not known accounts get no reply at all.
            Who who = Accounts.FromSender(sender);
            if (who == null)
            {
                return;
            }
            string text = pkg.ReadString() ?? "";
            string reply;
            // Before a world is active, every command gets the same reply and Dispatch is never
            // reached.
            if (!Active)
            {
                reply = "Blot is not running on this server yet.";
            }
            else
            {
                try
                {
                    reply = Dispatch(who, text.Trim());
                }
                catch (Exception e)
                {
                    BlotPlugin.Log.LogError($"Command '{text}' from {who.Name}: {e}");
                    reply = "Error: " + e.Message;
                }
            }
            Reply(who, reply);
        }

        /// <summary>
        /// Every command reply travels in its own packet type, separate from the centre-screen
        /// notices.
        /// </summary>
        private static void Reply(Who who, string text)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(text ?? "");
            Net.ToClient(who.Uid, Net.Reply, pkg);
        }

        /// <summary>Server operator: the host, a server admin, or ServerGuard staff.</summary>
        public static bool IsAdmin(Who who)
        {
            // Three sources are checked in turn: the host, the game's admin list, then
            // ServerGuardBridge.IsStaff.
            if (who == null)
            {
                return false;
            }
            if (who.IsHost)
            {
                return true;
            }
            try
            {
                // The admin list lookup can throw in a local world. The empty catch then falls
                // through to the bridge check.
                if (ZNet.instance.IsAdmin(who.Account))
                {
                    return true;
                }
            }
            catch
            {
                // Singleplayer: no admin list.
            }
            return ServerGuardBridge.IsStaff(who.Account);
        }

        private static string Dispatch(Who who, string text)
        {
            // Splits on spaces. A leading "blot" is dropped, so "blot me" and "me" both work, and
            // an empty command shows help.
            List<string> args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (args.Count > 0 && args[0].Equals("blot", StringComparison.OrdinalIgnoreCase))
            {
                args.RemoveAt(0);
            }
            string cmd = args.Count > 0 ? args[0].ToLowerInvariant() : "help";
            List<string> rest = args.Skip(1).ToList();
            // Admin rights are looked up once per command.
            bool admin = IsAdmin(who);

            // Player commands are handled first and return. Anything not handled here needs admin
            // rights.
            switch (cmd)
            {
                case "help":
                    return Help(admin);
                case "me":
                    return Me(who);
                case "status":
                    return Status(admin);
                case "rite":
                    if (rest.Count == 0 || !TryParseRite(rest[0], out Rite r))
                    {
                        return "Usage: blot rite restock|regrowth";
                    }
                    return Propose(who, r);
                case "yes":
                    return CastVote(who, true);
                case "no":
                    return CastVote(who, false);
            }

            if (!admin)
            {
                return $"Unknown or admin-only command `{cmd}`. Try `blot help`.";
            }

            // Every admin command except log is echoed to Discord.Admin with its full argument
            // list. status never gets this far.
            if (cmd != "status" && cmd != "log")
            {
                Discord.Admin($":hammer_and_wrench: **{who.Name}** ran `blot {string.Join(" ", args)}`");
            }
            switch (cmd)
            {
                case "points":
                    return Points(rest);
                case "perform":
                    return AdminPerform(who, rest);
                case "vote":
                    // Only "vote cancel" exists for admins. Opening a vote goes through "rite".
                    if (rest.Count > 0 && rest[0] == "cancel")
                    {
                        return CancelVote();
                    }
                    return "Usage: blot vote cancel";
                case "bless":
                    return Bless(rest);
                case "reload":
                {
                    // Reload replies with every message, but only errors also go through
                    // ReportTables to the Blot log and the admin channel.
                    List<Tables.Message> msgs = Tables.LoadAll();
                    foreach (Tables.Message m in msgs)
                    {
                        if (m.Error)
                        {
                            ReportTables(m);
                        }
                    }
                    MarkDirty(state: true);
                    return string.Join("\n", msgs.Select(m => m.Text));
                }
                case "log":
                {
                    // The number of lines shown is clamped to 1..40, with 15 by default. For
                    // example, "blot log 100" shows the last 40 entries.
                    int n = rest.Count > 0 && int.TryParse(rest[0], out int v) ? Mathf.Clamp(v, 1, 40) : 15;
                    return State.Log.Count == 0 ? "The Blot log is empty." : string.Join("\n", State.Log.Skip(Math.Max(0, State.Log.Count - n)));
                }
                case "test":
                    return Test(who, rest);
                default:
                    return $"Unknown command `{cmd}`. Try `blot help`.";
            }
        }

        /// <summary>
        /// Player lines are always included. Admin lines are added only for admins.
        /// </summary>
        private static string Help(bool admin)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Blot commands (F5 console, or /blot in chat):");
            sb.AppendLine("  blot me                         your offerings and today's cap");
            sb.AppendLine("  blot status                     pool, rites, blessings");
            sb.AppendLine("  blot rite restock|regrowth      propose a rite (opens a vote)");
            sb.AppendLine("  blot yes | blot no              vote on the open proposal");
            if (!admin)
            {
                return sb.ToString().TrimEnd();
            }
            sb.AppendLine("Admin:");
            sb.AppendLine("  blot points add|set <n>         change the pool");
            sb.AppendLine("  blot perform <rite> [force]     perform now: no vote, no cost (force: no gate either)");
            sb.AppendLine("  blot vote cancel                close the open vote as failed");
            sb.AppendLine("  blot bless <blessing> [minutes] | blot bless end <blessing>");
            sb.AppendLine("  blot reload | blot log [n]");
            sb.AppendLine("  blot test ...                   test helpers - `blot test` lists them");
            return sb.ToString().TrimEnd();
        }

        private static string Me(Who who)
        {
            AccountContribution c = GetContribution(who.Account, null, false);
            int cap = BlotConfig.DailyCapPoints.Value;
            // Usage from an earlier cap day shows as 0, as in Score.
            int used = c != null && c.CapDay == CapDay() ? c.CapUsed : 0;
            var sb = new StringBuilder();
            sb.AppendLine($"{who.Name} ({who.Account})");
            sb.AppendLine($"  offered: {c?.Total ?? 0}");
            sb.Append(BlotConfig.DailyCapEnabled.Value
                ? $"  today: {used}/{cap}"
                : "  daily cap: off");
            return sb.ToString();
        }

        private static string Status(bool admin)
        {
            var sb = new StringBuilder();
            // The next threshold is (granted + 1) times the spacing: 2 milestones granted at every
            // 500 gives 1500.
            sb.AppendLine($"Blot - pool {State.Pool}, offered {State.Offered} (next blessing at {(State.MilestonesGranted + 1) * Math.Max(1, BlotConfig.MilestoneEvery.Value)})");
            foreach (Rite r in AllRites)
            {
                // The blocker is checked without a proposer, so a player's own contribution does
                // not affect the status line.
                string blocked = RiteBlocker(r, null, false);
                sb.AppendLine($"  {RiteName(r),-9} cost {Cost(r),5}  gate {GateKey(r)} {(GateOpen(r) ? "open" : "closed")}  -> {(blocked == null ? "READY" : blocked)}");
            }
            if (State.Blessings.Count == 0)
            {
                sb.AppendLine("  blessings: none");
            }
            foreach (ActiveBlessing b in State.Blessings)
            {
                BlessingDef def = Tables.FindBlessing(b.Id);
                sb.AppendLine($"  blessing {(def != null ? def.Name : b.Id)}: {Format(b.SecondsLeft)} left");
            }
            if (_vote != null)
            {
                sb.AppendLine($"  vote open: {RiteName(_vote.Rite)} by {_vote.ProposerName}, {_vote.SecondsLeft:0} s left");
            }
            if (JobRunning)
            {
                sb.AppendLine($"  running: {JobStatus}");
            }
            if (admin)
            {
                // Admins also see whether the bridge is present and whether the world is dedicated
                // or local.
                sb.AppendLine($"  ServerGuard {(ServerGuardBridge.Present ? (ServerGuardBridge.ProgressionActive ? "progression on" : "present") : "absent")}, {(BlotPlugin.IsHeadless ? "dedicated" : "local")} world");
            }
            return sb.ToString().TrimEnd();
        }

        // ------------------------------------------------------------ admin testing

        private static string Points(List<string> args)
        {
            // "add" changes the pool and, for positive amounts, the lifetime total and milestones.
            // A negative add only lowers the pool, which stays at 0 or above. "set" changes only
            // the pool.
            if (args.Count < 2 || !int.TryParse(args[1], out int v))
            {
                return "Usage: blot points add|set <n>";
            }
            int before = State.Offered;
            if (args[0] == "add")
            {
                State.Pool = Math.Max(0, State.Pool + v);
                if (v > 0)
                {
                    State.Offered += v;
                    // Milestones follow as for a real offering, so "points add" can start
                    // blessings.
                    CheckMilestones(before, State.Offered);
                }
            }
            else if (args[0] == "set")
            {
                State.Pool = Math.Max(0, v);
            }
            else
            {
                return "Usage: blot points add|set <n>";
            }
            // A changed pool can make a rite ready, which is then announced.
            CheckRitesReady();
            MarkDirty(state: true);
            return $"Pool {State.Pool}, offered {State.Offered}.";
        }

        private static string AdminPerform(Who who, List<string> args)
        {
            if (args.Count == 0 || !TryParseRite(args[0], out Rite r))
            {
                return "Usage: blot perform restock|regrowth [force]";
            }
            // "force" as the second word skips the gate check.
            bool ignoreGate = args.Count > 1 && args[1].Equals("force", StringComparison.OrdinalIgnoreCase);
            if (JobRunning)
            {
                return "A rite is still running.";
            }
            if (!ignoreGate && !GateOpen(r))
            {
                return $"Gate closed ({GateKey(r)}). Add `force` to ignore it.";
            }
            // forcedByAdmin makes the rite cost nothing and skips the vote entirely.
            Perform(r, who.Account, who.Name, "", forcedByAdmin: true);
            return $"{RiteName(r)} performed by an admin.";
        }

        private static string Bless(List<string> args)
        {
            // With no arguments it lists every blessing id from the table.
            if (args.Count == 0)
            {
                return "Blessings: " + string.Join(", ", Tables.Blessings.Blessings.Select(b => b.Id));
            }
            if (args[0] == "end")
            {
                if (args.Count <= 1)
                {
                    return "Usage: blot bless end <blessing>";
                }
                return EndBlessing(args[1], "admin");
            }
            BlessingDef def = Tables.FindBlessing(args[0]);
            if (def == null)
            {
                return $"No blessing `{args[0]}`. Blessings: " + string.Join(", ", Tables.Blessings.Blessings.Select(b => b.Id));
            }
            // Minutes are parsed with the invariant culture. Without a valid number, the table's
            // duration is used.
            float minutes = args.Count > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float m) ? m : def.Minutes;
            return StartBlessing(def, minutes, "admin");
        }

        private static string Test(Who who, List<string> args)
        {
            // The subcommand is matched in lower case. The remaining words are passed on
            // unchanged.
            string sub = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            List<string> rest = args.Skip(1).ToList();
            switch (sub)
            {
                case "offer":
                    return TestOffer(who, rest);
                case "cap":
                    return TestCap(who, rest);
                case "bless":
                    return TestBless(rest);
                case "milestone":
                {
                    // Grants the next milestone's blessing directly, advancing the counter as a
                    // real milestone would, without touching the pool or the totals.
                    BlessingDef def = MilestoneBlessing(State.MilestonesGranted + 1);
                    if (def == null)
                    {
                        return "No milestone blessing configured.";
                    }
                    State.MilestonesGranted++;
                    return StartBlessing(def, def.Minutes, $"test milestone {State.MilestonesGranted}");
                }
                case "vote":
                    return TestVote(who, rest);
                case "restock":
                case "regrowth":
                    return TestJob(who, sub, rest);
                case "discord":
                    return TestDiscord();
                default:
                    return "blot test offer <prefab> [count] [player] [dry] | cap reset [player] | bless <b> <min> | bless end <b> | bless tick <min>\n" +
                        "  milestone | vote <rite> [yes|no ...] | vote timeout | restock|regrowth [zone|radius <m>] [dry] | discord";
            }
        }

        private static string TestOffer(Who who, List<string> a)
        {
            if (a.Count == 0)
            {
                return "Usage: blot test offer <prefab> [count] [player] [dry]";
            }
            // "dry" anywhere among the arguments is removed first, so the other arguments shift
            // into their usual positions.
            bool dry = a.Remove("dry");
            string prefab = a[0];
            // The count defaults to 1, and values below 1 become 1.
            int count = a.Count > 1 && int.TryParse(a[1], out int c) ? Math.Max(1, c) : 1;
            // A third argument picks an online player through FindOnline. Otherwise the admin is
            // the one who offers.
            Who target = a.Count > 2 ? Accounts.FindOnline(a[2]) : who;
            if (target == null)
            {
                return $"No online player `{a[2]}`.";
            }
            // One item with flag 0 goes through the real Score, and the single result line is
            // read.
            ScoreLine line = Score(target.Account, target.Name,
                new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>(prefab, count) },
                new List<int> { 0 }, apply: !dry)[0];
            return $"{(dry ? "Dry run: " : "")}{prefab} x{count} for {target.Name}: {line.Points} point(s) ({line.Why}). Pool {State.Pool}, offered {State.Offered}.";
        }

        private static string TestCap(Who who, List<string> a)
        {
            if (a.Count == 0 || a[0] != "reset")
            {
                return "Usage: blot test cap reset [player]";
            }
            Who target = a.Count > 1 ? Accounts.FindOnline(a[1]) : who;
            if (target == null)
            {
                return $"No online player `{a[1]}`.";
            }
            // Creates the record if needed. Only CapUsed is zeroed; CapDay is left as it is.
            AccountContribution c = GetContribution(target.Account, target.Name, true);
            c.CapUsed = 0;
            MarkDirty(state: true);
            return $"{target.Name}'s cap for today is reset.";
        }

        private static string TestBless(List<string> a)
        {
            if (a.Count == 0)
            {
                return "Usage: blot test bless <blessing> <minutes> | bless end <blessing> | bless tick <minutes>";
            }
            if (a[0] == "end")
            {
                return a.Count > 1 ? EndBlessing(a[1], "test") : "Usage: blot test bless end <blessing>";
            }
            if (a[0] == "tick")
            {
                // "tick" runs the blessing timers forward by the given minutes at once, with the
                // online-only rule still applied.
                if (a.Count < 2 || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float mins))
                {
                    return "Usage: blot test bless tick <minutes>";
                }
                TickBlessings(mins * 60.0);
                return State.Blessings.Count == 0
                    ? "All blessings have ended."
                    : string.Join(", ", State.Blessings.Select(b => b.Id + " " + Format(b.SecondsLeft)));
            }
            // Any other first word is handled as a normal bless command.
            return Bless(a);
        }

        /// <summary>
        /// A vote with simulated voters, no real player needed. "yes"/"no" entries add simulated
        /// voters, a "-" a bystander; the admin's own vote counts as yes.
        /// </summary>
        private static string TestVote(Who who, List<string> a)
        {
            if (a.Count == 0)
            {
                return "Usage: blot test vote <rite> [yes|no ...] | blot test vote timeout";
            }
            if (a[0] == "timeout")
            {
                if (_vote == null)
                {
                    return "No vote is open.";
                }
                // A timeout sets the time to zero and runs one vote tick, which either passes the
                // vote or fails it.
                _vote.SecondsLeft = 0;
                TickVote(0);
                return "Vote timed out.";
            }
            if (!TryParseRite(a[0], out Rite r))
            {
                return "Usage: blot test vote <rite> [yes|no ...]";
            }
            if (_vote != null)
            {
                return "A vote is already open.";
            }
            // The same blocker as a real proposal applies, except the contribution check.
            string blocked = RiteBlocker(r, null, false);
            if (blocked != null)
            {
                return $"{RiteName(r)} is not ready: {blocked}. Use `blot points add` first.";
            }
            // Built like a real proposal, but without Discord messages and without the solo pass
            // of Propose.
            _vote = new RiteVote
            {
                Id = _nextVoteId++,
                Rite = r,
                ProposerAccount = who.Account,
                ProposerName = who.Name,
                SecondsLeft = Math.Max(10, BlotConfig.RiteVoteSeconds.Value),
            };
            // The admin's own yes counts, as a proposal does.
            _vote.Votes[who.Account] = true;
            int n = 0;
            foreach (string val in a.Skip(1))
            {
                bool yes = val.Equals("yes", StringComparison.OrdinalIgnoreCase) || val == "y";
                bool no = val.Equals("no", StringComparison.OrdinalIgnoreCase) || val == "n";
                if (yes || no)
                {
                    // Simulated voters get the keys test1, test2 and so on, in order. Words that
                    // are not recognised are skipped and take no number.
                    _vote.Fake[$"test{++n}"] = yes;
                }
                else if (val == "-")
                {
                    _vote.Fake[$"test{++n}"] = null;
                }
            }
            Announce($"[TEST] {who.Name} proposes {RiteName(r)} with {n} simulated voter(s).");
            MarkDirty(state: true);
            // Resolved at once: enough simulated yes votes pass it, and enough no votes fail it.
            ResolveVote(force: false);
            return _vote != null
                ? $"Vote open: {n} simulated voter(s) + online contributors. `blot test vote timeout` ends it."
                : "The vote closed at once (see chat).";
        }

        /// <summary>Run a rite's world operation within a radius of the admin, with a report in chat;
        /// players nearby are ignored. dry changes nothing.</summary>
        private static string TestJob(Who who, string which, List<string> a)
        {
            if (JobRunning)
            {
                return "A rite job is already running.";
            }
            bool dry = a.Remove("dry");
            // The default radius is 64 m, "zone" uses 40 m, and "radius" takes a value clamped to
            // 1..5000 m.
            float radius = 64f;
            if (a.Count > 0 && a[0] == "zone")
            {
                radius = 40f;
            }
            else if (a.Count > 1 && a[0] == "radius" && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float m))
            {
                radius = Mathf.Clamp(m, 1f, 5000f);
            }
            Vector3 center = who.Position;
            // Job reports reach the admin as command replies prefixed [test], not as
            // announcements.
            Action<string> report = msg => Reply(who, "[test] " + msg);
            // A positive radius keeps the job local and out of the world announcements, and
            // ignoreOccupancy lets it run around the admin standing there.
            StartJob(which == "restock" ? RestockJob(radius, center, dry, report, ignoreOccupancy: true)
                : RegrowthJob(radius, center, dry, report, ignoreOccupancy: true));
            return $"{(which == "restock" ? "Restock" : "Regrowth")} {(dry ? "dry run" : "test")} started within {radius:0} m of you (players nearby are ignored in a test). The report follows in chat.";
        }

        private static string TestDiscord()
        {
            // Sends fixed sample messages with a [TEST] prefix to both Discord channels. Nothing
            // in the state changes.
            string mark = "[TEST] ";
            Discord.Public(mark + ":sparkles: **Odin's Insight** is upon the realm - XP x1.5 for 2 h of play.");
            Discord.Public(mark + ":hourglass: **Odin's Insight** has faded.");
            Discord.Public(mark + ":crystal_ball: The gods will accept a **Regrowth** rite (pool 812).");
            Discord.Public(mark + ":ballot_box: **Alice** proposes **Restock** (pool 312). Online contributors have 2 min to vote.");
            Discord.Public(mark + ":x: The **Restock** proposal failed (2 yes / 5 eligible). The pool is untouched.");
            Discord.Public(mark + ":scroll: **Alice** performed **Restock** - vote 4/5 (250 spent, pool 62 left). Looted places refill.");
            Discord.Public(mark + ":classical_building: Restock complete: 214 places refilled.");
            Discord.Public(mark + ":herb: **Bob** performed **Regrowth** (750 spent, pool 30 left). The wild grows back.");
            Discord.Admin(mark + ":hammer_and_wrench: **Alice** ran `blot points add 100`");
            return "Sent 8 public samples and 1 admin sample (prefixed [TEST]).";
        }

        // ------------------------------------------------------------ server jobs

        public static bool JobRunning => _busyJobs > 0;

        private static void StartJob(IEnumerator job)
        {
            // Coroutines run on the plugin's component. Without it the job is dropped and never
            // counts as running.
            if (BlotPlugin.Instance == null)
            {
                return;
            }
            BlotPlugin.Instance.StartCoroutine(RunJob(job));
        }

        /// <summary>Run a rite job as a coroutine; once it only waits, it no longer counts as running.</summary>
        private static IEnumerator RunJob(IEnumerator job)
        {
            // busy tracks whether this job still holds its count in _busyJobs, so the count is
            // lowered exactly once.
            bool busy = true;
            _busyJobs++;
            MarkDirty(state: true);
            while (true)
            {
                object current;
                // Each MoveNext runs in its own try, because C# does not allow a yield inside a
                // try block that has a catch. The yield happens after the try.
                try
                {
                    // A job also stops when the world deactivates, at its next step.
                    if (!Active || !job.MoveNext())
                    {
                        break;
                    }
                    current = job.Current;
                }
                catch (Exception e)
                {
                    BlotPlugin.Log.LogError($"Rite job failed: {e}");
                    Discord.Admin($":x: Blot rite job failed: {e.Message}");
                    break;
                }
                // The EnterWaiting marker is consumed here. The job stops counting as running, so
                // new rites may start, and one frame passes instead of handing the marker to
                // Unity.
                if (current == EnterWaiting)
                {
                    if (busy)
                    {
                        busy = false;
                        _busyJobs--;
                        MarkDirty(state: true);
                    }
                    yield return null;
                }
                else
                {
                    yield return current;
                }
            }
            // A job that ended without entering its waiting phase still holds its count.
            if (busy)
            {
                _busyJobs--;
            }
            // JobStatus is cleared only when no other job is still running, so overlapping jobs
            // keep their status.
            if (!JobRunning)
            {
                JobStatus = "";
            }
            MarkDirty(state: true);
        }

        /// <summary>
        /// A marker compared by reference. Only RunJob recognises it.
        /// </summary>
        private static readonly object EnterWaiting = new object();
        /// <summary>
        /// Hash of the player prefab, used to keep players out of every removal.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();

        private static void TickJobs()
        {
            // Background waiting is inside RunJob; no game state changes here.
        }

        // ------------------------------------------------------------ ZDO work

        /// <summary>The prefab of a spawned object, without the " (Clone)" the instances carry.</summary>
        public static string PrefabName(GameObject go)
        {
            // Cuts at the first '(' and trims, so "Troll (Clone)" gives "Troll". A null object
            // gives an empty string.
            string n = go != null ? go.name : "";
            int paren = n.IndexOf('(');
            if (paren >= 0)
            {
                n = n.Substring(0, paren);
            }
            return n.Trim();
        }

        /// <summary>True when a player built it: creator is non-zero. Their buildings are never touched.</summary>
        private static bool IsPlayerMade(ZDO zdo)
        {
            return zdo.GetLong(ZDOVars.s_creator, 0) != 0L;
        }

        /// <summary>Remove an object for every client, as the game does. The caller collects first.</summary>
        public static void DestroyZdo(ZDO zdo)
        {
            // Already removed or invalid ZDOs are ignored, so stale entries from an index cause no
            // harm.
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }
            // The server takes ownership first. A loaded instance is destroyed through ZNetScene;
            // otherwise the ZDO is removed directly.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (instance != null)
            {
                ZNetScene.instance.Destroy(instance.gameObject);
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Uses horizontal distance only; height is ignored.
        /// </summary>
        private static bool NearPlayer(Vector3 p, float radius)
        {
            foreach (Who w in Accounts.Online())
            {
                Vector3 pos = w.Position;
                if (new Vector2(pos.x - p.x, pos.z - p.z).magnitude < radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Groups every valid ZDO by zone, as a snapshot taken from a copy of the ZDO table.
        /// Entries can go stale as a job destroys objects, which is why every user checks IsValid
        /// again.
        /// </summary>
        private static Dictionary<Vector2s, List<ZDO>> IndexByZone()
        {
            var index = new Dictionary<Vector2s, List<ZDO>>();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }
                Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
                if (!index.TryGetValue(zone, out List<ZDO> l))
                {
                    l = new List<ZDO>();
                    index[zone] = l;
                }
                l.Add(zdo);
            }
            return index;
        }

        /// <summary>
        /// Scans a square of zones wide enough to hold the circle, plus one zone of margin. A
        /// radius of one zone size gives span 2, a 5 by 5 block. Distance is horizontal, and the
        /// boundary counts as inside.
        /// </summary>
        private static IEnumerable<ZDO> ObjectsWithin(Dictionary<Vector2s, List<ZDO>> index, Vector3 center, float radius)
        {
            Vector2s zone = ZoneSystem.GetZone(center);
            int span = Mathf.CeilToInt(radius / ZoneSystem.c_ZoneSize) + 1;
            for (int x = zone.x - span; x <= zone.x + span; x++)
            {
                for (int y = zone.y - span; y <= zone.y + span; y++)
                {
                    if (!index.TryGetValue(new Vector2s(x, y), out List<ZDO> l))
                    {
                        continue;
                    }
                    foreach (ZDO zdo in l)
                    {
                        Vector3 p = zdo.GetPosition();
                        if (new Vector2(p.x - center.x, p.z - center.z).magnitude <= radius)
                        {
                            yield return zdo;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A radius of 0 or less means the whole world. Rites pass 0, and tests pass a positive
        /// radius.
        /// </summary>
        private static bool InScope(Vector3 p, float radius, Vector3 center)
        {
            return radius <= 0f || new Vector2(p.x - center.x, p.z - center.z).magnitude <= radius;
        }

        /// <summary>
        /// Refill every location proxy in scope: what is left of the location, and wild creatures
        /// around it, is removed and a fresh copy placed. A copy is only placed when its location
        /// is not loaded and no player stands within <c>OccupiedRadius</c> - queued otherwise,
        /// retried every half minute for up to an hour.
        /// </summary>
        public static IEnumerator RestockJob(float radius, Vector3 center, bool dry, Action<string> report = null, bool ignoreOccupancy = false)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Reset for each job. RestockPlace adds to it as it removes duplicates.
            _restockTwins = 0;
            ZoneSystem zs = ZoneSystem.instance;

            // Location proxies are found by the hash of the proxy prefab's name, falling back to
            // "LocationProxy".
            int proxyHash = zs.m_locationProxyPrefab != null ? PrefabName(zs.m_locationProxyPrefab).GetStableHashCode() : "LocationProxy".GetStableHashCode();
            // The skip list is comma-separated in the config and matched case-insensitively.
            var skip = new HashSet<string>(
                BlotConfig.RestockSkipLocations.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

            // One index serves the whole first pass. Stale entries are tolerated, because
            // RestockPlace checks validity.
            Dictionary<Vector2s, List<ZDO>> index = IndexByZone();
            List<ZDO> proxies = index.Values.SelectMany(l => l).Where(z => z.GetPrefab() == proxyHash && InScope(z.GetPosition(), radius, center)).ToList();

            int done = 0, skippedBuilt = 0, skippedList = 0, unknown = 0, ops = 0;
            // Work per frame is measured in the ZDO operations RestockPlace reports, with at least
            // 50 before yielding.
            int budget = Math.Max(50, BlotConfig.MaxZdoOpsPerFrame.Value);
            var queued = new List<ZDOID>();
            JobStatus = $"Restock: {proxies.Count} places";
            // One frame passes before any work, so the status shows first.
            yield return null;
            foreach (ZDO proxy in proxies)
            {
                switch (RestockPlace(proxy, index, skip, dry, ignoreOccupancy, out int cost))
                {
                    case PlaceResult.Refilled: done++; break;
                    case PlaceResult.Built: skippedBuilt++; break;
                    // Near places are kept by id for the waiting phase. The others are final.
                    case PlaceResult.Near: queued.Add(proxy.m_uid); break;
                    case PlaceResult.Skipped: skippedList++; break;
                    default: unknown++; break;
                }
                ops += cost;
                // Example: a budget of 100 with places costing 40 each yields after every third
                // place.
                if (ops >= budget)
                {
                    ops = 0;
                    JobStatus = $"Restock: {done}/{proxies.Count}";
                    yield return null;
                }
            }
            string summary = $"Restock {(dry ? "(dry run) would refill" : "refilled")} {done} place(s); {queued.Count} " +
                $"near players{(dry ? "" : " wait for them to leave")}; skipped {skippedBuilt} with player builds, {skippedList} on the skip list, {unknown} unknown; " +
                $"{_restockTwins} leftover duplicate(s) removed. {sw.Elapsed.TotalSeconds:0.0} s.";
            BlotPlugin.Log.LogInfo(summary);
            report?.Invoke(summary);
            // Only a real world-wide run, with radius 0 and not dry, announces and logs. Tests
            // with a radius stay quiet.
            bool world = !dry && radius <= 0f;
            if (world)
            {
                Announce(queued.Count > 0 ? $"Restock: {done} places refilled. {queued.Count} more refill once nobody is near them." : $"Restock complete: {done} places refilled.");
                Discord.Public(queued.Count > 0 ? $":classical_building: Restock: {done} places refilled; {queued.Count} more refill once nobody is near them." : $":classical_building: Restock complete: {done} places refilled.");
            }

            // Wait for the stragglers, half a minute at a time, for up to an hour.
            if (!dry && queued.Count > 0)
            {
                // From here on the job no longer blocks other rites.
                yield return EnterWaiting;
            }
            // A dry run gets a deadline of now, so the loop below never runs.
            DateTime deadline = DateTime.UtcNow.AddMinutes(dry ? 0 : 60);
            int late = 0;
            while (!dry && queued.Count > 0 && DateTime.UtcNow < deadline)
            {
                JobStatus = $"Restock: {queued.Count} place(s) wait for players to leave";
                yield return new WaitForSeconds(30f);
                // The index is rebuilt each round because the world changed during the 30-second
                // wait.
                index = IndexByZone();
                foreach (ZDOID id in queued.ToList())
                {
                    ZDO proxy = ZDOMan.instance.GetZDO(id);
                    // A proxy that has gone in the meantime drops out of the queue.
                    if (proxy == null)
                    {
                        queued.Remove(id);
                        continue;
                    }
                    switch (RestockPlace(proxy, index, skip, dry: false, ignoreOccupancy, out _))
                    {
                        case PlaceResult.Refilled: queued.Remove(id); late++; break;
                        case PlaceResult.Built: queued.Remove(id); skippedBuilt++; break;
                        case PlaceResult.Near: break;
                        // Skipped and unknown places leave the queue without being counted.
                        default: queued.Remove(id); break;
                    }
                }
            }
            if (dry)
            {
                yield break;
            }
            string finalSummary = $"Restock finished: {done + late} place(s) refilled ({late} after players left), {queued.Count} still occupied after 60 min, " +
                $"{skippedBuilt} skipped (player builds), {skippedList} on the skip list, {unknown} unknown, {_restockTwins} leftover duplicate(s) removed. {sw.Elapsed.TotalMinutes:0.0} min.";
            BlotPlugin.Log.LogInfo(finalSummary);
            // The final summary is reported only when the waiting phase mattered.
            if (late > 0 || queued.Count > 0)
            {
                report?.Invoke(finalSummary);
            }
            if (world)
            {
                if (late > 0)
                {
                    Discord.Public($":classical_building: Restock complete: {done + late} places refilled.");
                }
                Discord.Admin($":classical_building: {finalSummary}");
                AddLog(finalSummary);
            }
        }

        /// <summary>
        /// The outcome for one place. Near is the only result that is retried.
        /// </summary>
        private enum PlaceResult { Refilled, Built, Near, Skipped, Unknown }
        /// <summary>
        /// Number of leftover duplicates removed during the current job.
        /// </summary>
        private static int _restockTwins;

        /// <summary>
        /// One location proxy: remove what is left of the location and place a fresh copy;
        /// <paramref name="cost"/> receives the ZDO operations spent. A location on the skip list
        /// is skipped; a player build inside makes it built; a loaded zone or a player nearby
        /// makes it near (retried later).
        /// </summary>
        private static PlaceResult RestockPlace(ZDO proxy, Dictionary<Vector2s, List<ZDO>> index, HashSet<string> skip, bool dry, bool ignoreOccupancy, out int cost)
        {
            // The base cost of 1 covers places that are given up early.
            cost = 1;
            ZoneSystem zs = ZoneSystem.instance;
            if (proxy == null || !proxy.IsValid())
            {
                return PlaceResult.Unknown;
            }
            // The location is looked up by the hash stored on the proxy.
            ZoneSystem.ZoneLocation loc = zs.GetLocation(proxy.GetInt(ZDOVars.s_location, 0));
            if (loc == null)
            {
                return PlaceResult.Unknown;
            }
            // The skip list matches the prefab's Name, falling back to m_prefabName.
            string locationName = loc.m_prefab.Name ?? loc.m_prefabName ?? "";
            if (skip.Contains(locationName))
            {
                return PlaceResult.Skipped;
            }
            Vector3 p = proxy.GetPosition();
            // A loaded zone is never refilled. Even a test, which ignores players nearby, waits
            // for it.
            if (zs.IsZoneLoaded(ZoneSystem.GetZone(p)))
            {
                return PlaceResult.Near;
            }
            if (!ignoreOccupancy && NearPlayer(p, BlotConfig.OccupiedRadius.Value))
            {
                return PlaceResult.Near;
            }

            // Scope is the larger of the exterior and interior radius, and at least 10 m.
            float radius = Mathf.Max(10f, Mathf.Max(loc.m_exteriorRadius, loc.m_interiorRadius));
            List<ZDO> inside = ObjectsWithin(index, p, radius).ToList();
            // Any player-made object inside spares the whole place.
            if (inside.Any(z => z.IsValid() && IsPlayerMade(z)))
            {
                return PlaceResult.Built;       // their walls and chests are theirs
            }
            if (!ignoreOccupancy)
            {
                // A player standing inside the location makes it near.
                if (inside.Any(z => z.IsValid() && z.GetPrefab() == PlayerHash))
                {
                    return PlaceResult.Near;
                }
            }
            // Players are taken out of the list, so they are never destroyed, even in a test.
            inside.RemoveAll(z => z.GetPrefab() == PlayerHash);

            var set = PrefabSetOf(loc);
            if (set == null)
            {
                return PlaceResult.Unknown;
            }
            // Marked for removal: the proxy itself, objects above 2000 in height within the
            // radius, objects whose prefab the location spawns, and wild creatures.
            List<ZDO> doomed = inside.Where(z => z.IsValid() && ((object)z == proxy || z.GetPosition().y > 2000f || set.Contains(z.GetPrefab()) || IsWildCreature(z))).ToList();

            // Holds everything inside the radius, not just the marked objects, so the 20 m ring
            // pass below cannot add anything inside twice.
            var inDoomed = new HashSet<ZDO>(inside);
            // Wild creatures in a 20 m ring beyond the radius also go, if they are below 2000 in
            // height.
            doomed.AddRange(ObjectsWithin(index, p, radius + 20f).Where(z => z.IsValid() && !inDoomed.Contains(z) && z.GetPosition().y < 2000f && IsWildCreature(z)));
            // The cost is the marked objects plus 20 for the spawn.
            cost = doomed.Count + 20;
            if (dry)
            {
                return PlaceResult.Refilled;
            }

            // The seed and rotation come from the proxy, so the copy matches the location's first
            // generation.
            int seed = proxy.GetInt(ZDOVars.s_seed, 0);
            Quaternion rotation = proxy.GetRotation();
            foreach (ZDO z in doomed)
            {
                DestroyZdo(z);
            }

            // Place the copies, gather them through the ZDO range, remove the instances.
            uint before = ZDOMan.instance.m_nextUid;
            var spawned = new List<GameObject>();
            // SpawnLocation runs between two readings of m_nextUid. The instances it returns are
            // destroyed at once, and only their ZDOs remain.
            zs.SpawnLocation(loc, seed, p, rotation, ZoneSystem.SpawnMode.Ghost, spawned, false);
            foreach (GameObject go in spawned)
            {
                UnityEngine.Object.Destroy(go);
            }
            // New ZDOs of this session get consecutive ids between the two readings. For example,
            // before 1000 and after 1040 scans the ids 1000 to 1039.
            uint after = ZDOMan.instance.m_nextUid;
            long session = ZDOMan.GetSessionID();
            var found = new List<ZDO>();
            for (uint id = before; id < after; id++)
            {
                ZDO z = ZDOMan.instance.GetZDO(new ZDOID(session, id));
                if (z != null)
                {
                    found.Add(z);
                }
            }
            int added = found.Count;
            // Nothing was created; the place still counts as refilled.
            if (added == 0)
            {
                return PlaceResult.Refilled;
            }

            // Location generation can run twice for one proxy after a restart, and every pass
            // restores from the same seed: the minions land on the same spots, side by side and
            // not all loaded together. Where a leftover outside the location matches a new
            // object's prefab and lies on top of it, the leftover is redundant.
            var wanted = new HashSet<int>(found.Select(z => z.GetPrefab()));
            // The box around the new objects, widened by 1 m, bounds the search for duplicate
            // leftovers.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (ZDO z in found)
            {
                Vector3 q = z.GetPosition();
                minX = Mathf.Min(minX, q.x); maxX = Mathf.Max(maxX, q.x);
                minZ = Mathf.Min(minZ, q.z); maxZ = Mathf.Max(maxZ, q.z);
            }
            Vector2s zoneMin = ZoneSystem.GetZone(new Vector3(minX - 1f, 0, minZ - 1f));
            Vector2s zoneMax = ZoneSystem.GetZone(new Vector3(maxX + 1f, 0, maxZ + 1f));
            var doomedSet = new HashSet<ZDO>(doomed);
            var oldLeftovers = new Dictionary<int, List<ZDO>>();
            for (int x = zoneMin.x; x <= zoneMax.x; x++)
            {
                for (int y = zoneMin.y; y <= zoneMax.y; y++)
                {
                    if (!index.TryGetValue(new Vector2s(x, y), out List<ZDO> l))
                    {
                        continue;
                    }
                    foreach (ZDO z in l)
                    {
                        // Only other objects count as leftovers: same prefab, not already marked,
                        // valid and not player-made.
                        if (!wanted.Contains(z.GetPrefab()) || doomedSet.Contains(z) || !z.IsValid() || IsPlayerMade(z))
                        {
                            continue;
                        }
                        // Ids at or above before in this session are the new objects themselves.
                        if (z.m_uid.UserID == session && z.m_uid.ID >= before)
                        {
                            continue;       // one of the new objects
                        }
                        if (!oldLeftovers.TryGetValue(z.GetPrefab(), out List<ZDO> list))
                        {
                            list = new List<ZDO>();
                            oldLeftovers[z.GetPrefab()] = list;
                        }
                        list.Add(z);
                    }
                }
            }
            // Each new object removes every leftover of the same prefab within 1 m.
            foreach (ZDO z in found)
            {
                if (!oldLeftovers.TryGetValue(z.GetPrefab(), out List<ZDO> list))
                {
                    continue;
                }
                Vector3 q = z.GetPosition();
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (Vector3.Distance(list[i].GetPosition(), q) <= 1f)
                    {
                        DestroyZdo(list[i]);
                        list.RemoveAt(i);
                        _restockTwins++;
                    }
                }
            }
            // New objects add to the cost that the caller counts against its frame budget.
            cost += added;
            return PlaceResult.Refilled;
        }

        private static bool IsWildCreature(ZDO z)
        {
            // Tamed minions sit in proxies too and are kept.
            if (z.GetBool(ZDOVars.s_tamed, false))
            {
                return false;
            }
            // A creature is any prefab with a Character component and no Player component.
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            return prefab != null && prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null;
        }

        /// <summary>
        /// Cache keyed by location hash. It holds for the process lifetime and is never cleared.
        /// </summary>
        private static readonly Dictionary<int, HashSet<int>> LocationPrefabSets = new Dictionary<int, HashSet<int>>();

        /// <summary>Prefab hashes one location spawns: its own objects, which is what SpawnLocation creates.</summary>
        private static HashSet<int> PrefabSetOf(ZoneSystem.ZoneLocation loc)
        {
            // A hit returns the cached set without loading the asset again.
            int key = loc.Hash;
            if (LocationPrefabSets.TryGetValue(key, out HashSet<int> hit))
            {
                return hit;
            }
            try
            {
                // The asset is loaded only to read its network views, then released.
                loc.m_prefab.Load();
                GameObject prefab = loc.m_prefab.Asset;
                if (prefab == null)
                {
                    return null;
                }
                var set = new HashSet<int>();
                // Inactive children are included, so objects that spawn hidden also count.
                foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true))
                {
                    set.Add(PrefabName(view.gameObject).GetStableHashCode());
                }
                loc.m_prefab.Release();     // the set is kept; the asset is not needed again
                LocationPrefabSets[key] = set;
                return set;
            }
            catch (Exception e)
            {
                BlotPlugin.Log.LogWarning($"Could not read location {loc.m_prefabName}: {e.Message}");
                return null;
            }
        }

        // ------------------------------------------------------------ regrowth

        /// <summary>
        /// Renew zones: every object in a zone is removed and the zone is marked ungenerated, so
        /// it generates anew. A zone and its neighbours are spared when it holds a player build, a
        /// tamed creature or a protected prefab; a loaded or occupied zone waits for players to
        /// leave, for up to 30 minutes.
        /// </summary>
        public static IEnumerator RegrowthJob(float radius, Vector3 center, bool dry, Action<string> report = null, bool ignoreOccupancy = false)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ZoneSystem zs = ZoneSystem.instance;

            Dictionary<Vector2s, List<ZDO>> index = IndexByZone();
            // One frame passes so the status shows before the full scan.
            JobStatus = "Regrowth: looking for player presence";
            yield return null;

            // A zone and its neighbours are spared when it holds a player build, a tamed creature
            // or a prefab from the protect list.
            var protectedPrefabs = new HashSet<int>(BlotConfig.RegrowthProtectPrefabs.Value.Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => s.GetStableHashCode()));
            var protectedZones = new HashSet<Vector2s>();
            // One player-made, tamed or protected object marks its zone and the eight around it.
            // The break stops scanning that zone once it is marked.
            foreach (var kv in index)
            {
                foreach (ZDO z in kv.Value)
                {
                    if (IsPlayerMade(z) || z.GetBool(ZDOVars.s_tamed, false) || protectedPrefabs.Contains(z.GetPrefab()))
                    {
                        for (int x = -1; x <= 1; x++)
                        {
                            for (int y = -1; y <= 1; y++)
                            {
                                protectedZones.Add(new Vector2s(kv.Key.x + x, kv.Key.y + y));
                            }
                        }
                        break;
                    }
                }
            }

            // The candidates are the generated zones whose position is in scope. Ungenerated zones
            // have nothing to renew.
            List<Vector2s> candidates = zs.m_generatedZones.Where(z => InScope(ZoneSystem.GetZonePos(z), radius, center)).ToList();
            int renewed = 0, skippedBuilt = 0, ops = 0;
            int budget = Math.Max(50, BlotConfig.MaxZdoOpsPerFrame.Value);
            var queued = new List<Vector2s>();

            foreach (Vector2s zone in candidates)
            {
                if (protectedZones.Contains(zone))
                {
                    skippedBuilt++;
                    continue;
                }
                // A loaded or occupied zone waits for the second phase.
                if (ZoneOccupied(zone, ignoreOccupancy))
                {
                    queued.Add(zone);
                    continue;
                }
                // The ops returned feed the frame budget, as in RestockJob.
                ops += RegrowZone(zone, index, dry);
                renewed++;
                if (ops >= budget)
                {
                    ops = 0;
                    JobStatus = $"Regrowth: {renewed}/{candidates.Count}";
                    yield return null;
                }
            }
            if (!dry && queued.Count > 0)
            {
                // From here on the job no longer blocks other rites.
                yield return EnterWaiting;
            }
            // A dry run gets a deadline of now, so no waiting happens. A real run waits at most 30
            // minutes.
            DateTime deadline = DateTime.UtcNow.AddMinutes(dry ? 0 : 30);
            int lateDone = 0;
            while (!dry && queued.Count > 0 && DateTime.UtcNow < deadline)
            {
                JobStatus = $"Regrowth: {queued.Count} zone(s) wait for players to leave";
                yield return new WaitForSeconds(30f);
                // The index is rebuilt each round because the world changed during the wait.
                index = IndexByZone();
                foreach (Vector2s zone in queued.ToList())
                {
                    if (!ZoneOccupied(zone, ignoreOccupancy))
                    {
                        // What was built or tamed there while it waited spares it as well.
                        if (Enumerable.Range(-1, 3).Any(x => Enumerable.Range(-1, 3).Any(y => index.TryGetValue(new Vector2s(zone.x + x, zone.y + y), out List<ZDO> l)
                            && l.Any(z => IsPlayerMade(z) || z.GetBool(ZDOVars.s_tamed, false) || protectedPrefabs.Contains(z.GetPrefab())))))
                        {
                            // Checked again on the fresh index: a build, tame or protected prefab
                            // in the 3 by 3 block spares the zone now as well.
                            queued.Remove(zone);
                            skippedBuilt++;
                            continue;
                        }
                        // Late renewals do not count against the frame budget.
                        RegrowZone(zone, index, false);
                        queued.Remove(zone);
                        lateDone++;
                    }
                }
            }

            string summary = $"Regrowth {(dry ? "(dry run) would renew" : "complete:")} {renewed + lateDone} zone(s) renewed, {skippedBuilt} skipped " +
                $"(player presence), {queued.Count} still occupied. {sw.Elapsed.TotalSeconds:0.0} s.";
            BlotPlugin.Log.LogInfo(summary);
            report?.Invoke(summary);
            // Only a real world-wide run announces and logs.
            if (!dry && radius <= 0f)
            {
                Announce($"Regrowth complete: {renewed + lateDone} zones renewed.");
                Discord.Public($":herb: Regrowth complete: {renewed + lateDone:N0} zones renewed, {skippedBuilt} skipped (player builds).");
                Discord.Admin($":herb: {summary}");
                AddLog(summary);
            }
        }

        private static bool ZoneOccupied(Vector2s zone, bool ignoreOccupancy)
        {
            // A loaded zone always counts as occupied. Distance to players counts only when
            // occupancy is not ignored.
            return ZoneSystem.instance.IsZoneLoaded(zone)
                || (!ignoreOccupancy && NearPlayer(ZoneSystem.GetZonePos(zone), BlotConfig.OccupiedRadius.Value));
        }

        private static int RegrowZone(Vector2s zone, Dictionary<Vector2s, List<ZDO>> index, bool dry)
        {
            // Removes every valid non-player object in the zone, then marks the zone ungenerated
            // so that the game generates it again when it next loads. Returns the ops spent. A dry
            // run only counts.
            int cost = 0;
            if (index.TryGetValue(zone, out List<ZDO> l))
            {
                foreach (ZDO z in l)
                {
                    if (z.IsValid() && z.GetPrefab() != PlayerHash)
                    {
                        if (!dry)
                        {
                            DestroyZdo(z);
                        }
                        cost++;
                    }
                }
            }
            if (dry)
            {
                return cost;
            }
            ZoneSystem zs = ZoneSystem.instance;
            // Removing the zone from m_generatedZones is what makes it generate again.
            zs.m_generatedZones.Remove(zone);
            // The location proxy keeps its m_placed flag, so the location would never generate again.
            if (zs.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance inst))
            {
                inst.m_placed = false;
                // The changed instance is stored back into the dictionary.
                zs.m_locationInstances[zone] = inst;
            }
            return cost + 1;
        }

        // ------------------------------------------------------------ the daily cap day

        public static string CapDay()
        {
            // Local time shifted back by the reset hour. With reset hour 6, 05:30 still counts to
            // the previous date. The hour is clamped to 0..23.
            DateTime d = DateTime.Now.AddHours(-Mathf.Clamp(BlotConfig.DailyCapResetHour.Value, 0, 23));
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------ offering report (from Obliterator)

        public static void OnOffering(long sender, ZPackage pkg)
        {
            if (!Active)
            {
                return;
            }
            // Packet layout: object id, puller uid, item count, then name, stack and flags for
            // each item.
            ZDOID zid = pkg.ReadZDOID();
            long pullerUid = pkg.ReadLong();
            int n = pkg.ReadInt();
            var items = new List<KeyValuePair<string, int>>();
            var flags = new List<int>();
            // At most 200 items are read. Any further items stay unread in the package.
            for (int i = 0; i < n && i < 200; i++)
            {
                items.Add(new KeyValuePair<string, int>(pkg.ReadString(), pkg.ReadInt()));
                flags.Add(pkg.ReadInt());
            }

            // An unknown object ends the report quietly.
            ZDO zdo = ZDOMan.instance.GetZDO(zid);
            if (zdo == null)
            {
                return;
            }
            // The client decides; this checks that it decided about a real object of its own.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            // The object must be a prefab with an Incinerator component.
            if (prefab == null || prefab.GetComponent<Incinerator>() == null)
            {
                BlotPlugin.Log.LogWarning($"Offering report for a non-Obliterator object from {sender} - ignored.");
                return;
            }
            // The reporting peer must be a known account and the current owner of that object's
            // ZDO.
            if (Accounts.FromSender(sender) == null || zdo.GetOwner() != sender)
            {
                BlotPlugin.Log.LogWarning($"Offering report from {sender}, who does not own that Obliterator - ignored.");
                return;
            }
            // The puller may be a different player, but must be a connected account within 15 m of
            // the object.
            Who puller = Accounts.FromSender(pullerUid);
            if (puller == null || string.IsNullOrEmpty(puller.Account))
            {
                return;
            }
            if (Vector3.Distance(puller.Position, zdo.GetPosition()) > 15f)
            {
                BlotPlugin.Log.LogWarning($"Offering by {puller.Name} who is not at the Obliterator - ignored.");
                return;
            }

            // Scores and applies in one step, then the puller is told the outcome.
            List<ScoreLine> lines = Score(puller.Account, puller.Name, items, flags, apply: true);
            int total = 0;
            foreach (ScoreLine l in lines)
            {
                total += l.Points;
            }
            ReportOffering(puller, lines, total);
        }

        // ------------------------------------------------------------ rite voting

        private class RiteVote
        {
            /// <summary>
            /// Matched against the id in vote packets, so a stale vote cannot apply to a later
            /// proposal.
            /// </summary>
            public int Id;
            public Rite Rite;
            public string ProposerAccount = "";
            public string ProposerName = "";
            /// <summary>
            /// Counts down in TickVote. When it reaches zero the vote fails.
            /// </summary>
            public double SecondsLeft;
            public readonly Dictionary<string, bool> Votes = new Dictionary<string, bool>();      // account -> vote
            public readonly Dictionary<string, bool?> Fake = new Dictionary<string, bool?>();     // test voters; null = bystander
        }

        /// <summary>
        /// The single open vote, or null when there is none. Only one rite can be voted on at a
        /// time.
        /// </summary>
        private static RiteVote _vote;
        /// <summary>
        /// Increases with every vote opened, real or test, for the lifetime of the process.
        /// </summary>
        private static int _nextVoteId = 1;
        /// <summary>
        /// Maps an account to the UTC time until which it may not propose again. FailVote sets it,
        /// and it is kept in memory only.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _voteCooldown = new Dictionary<string, DateTime>();

        private static void ClearVote()
        {
            _vote = null;
        }

        /// <summary>Online players with at least RiteMinContribution points: the electorate.</summary>
        private static List<Who> EligibleVoters()
        {
            // Accounts are deduplicated, so an account with several connections votes once.
            var ids = new HashSet<string>();
            var eligible = new List<Who>();
            foreach (Who w in Accounts.Online())
            {
                if (string.IsNullOrEmpty(w.Account) || !ids.Add(w.Account))
                {
                    continue;
                }
                // Contribution is read at call time, so an offering made during a vote can make a
                // player eligible.
                if (ContributionOf(w.Account) >= BlotConfig.RiteMinContribution.Value)
                {
                    eligible.Add(w);
                }
            }
            return eligible;
        }

        public static string Propose(Who who, Rite rite)
        {
            // Checks run in order: open vote, blocker, cooldown, then whether voting is enabled.
            if (_vote != null)
            {
                return $"A vote on {RiteName(_vote.Rite)} is already open.";
            }
            string blocked = RiteBlocker(rite, who.Account, false);
            if (blocked != null)
            {
                return $"{RiteName(rite)} cannot be performed: {blocked}.";
            }
            // The cooldown applies only to the proposer of a failed vote, and only to new
            // proposals.
            if (_voteCooldown.TryGetValue(who.Account, out DateTime ok) && ok > DateTime.UtcNow)
            {
                return $"Your last proposal failed - wait {Math.Ceiling((ok - DateTime.UtcNow).TotalMinutes)} min.";
            }
            // With voting off, the proposer performs the rite at once.
            if (!BlotConfig.RiteVote.Value)
            {
                Perform(rite, who.Account, who.Name, "", forcedByAdmin: false);
                return $"{RiteName(rite)} performed.";
            }

            _vote = new RiteVote
            {
                Id = _nextVoteId++,
                Rite = rite,
                ProposerAccount = who.Account,
                ProposerName = who.Name,
                SecondsLeft = Math.Max(10, BlotConfig.RiteVoteSeconds.Value),
            };
            _vote.Votes[who.Account] = true;      // the proposal itself is a yes

            var voters = EligibleVoters();
            // When no other eligible account is online, the proposer passes the vote alone.
            // RiteBlocker has already checked that they offered enough.
            if (voters.Count <= 1 || voters.All(v => v.Account == who.Account))
            {
                // Nobody else is online to vote: the proposer decides alone, now.
                ResolveVote(force: true);
                return $"{RiteName(rite)} passes - you are the only voter online.";
            }
            Announce($"{who.Name} proposes {RiteName(rite)} - it costs {Cost(rite)} of the pool's {State.Pool}. " +
                $"Vote with /blot yes or /blot no - {_vote.SecondsLeft:0} s.");
            Discord.Public($":ballot_box: **{who.Name}** proposes **{RiteName(rite)}** ({Cost(rite)} of the pool's {State.Pool}). Online contributors have {_vote.SecondsLeft / 60.0:0.#} min to vote.");
            MarkDirty(state: true);
            return "Vote opened.";
        }

        public static string CastVote(Who who, bool yes)
        {
            // A second vote by the same account replaces the first. Each vote is resolved at once.
            if (_vote == null)
            {
                return "No vote is open.";
            }
            // Eligibility is checked at vote time against the online contributors.
            if (EligibleVoters().All(w => w.Account != who.Account))
            {
                return $"Only players who offered at least {BlotConfig.RiteMinContribution.Value} points can vote.";
            }
            _vote.Votes[who.Account] = yes;
            MarkDirty(state: true);
            ResolveVote(false);
            return yes ? "You voted yes." : "You voted no.";
        }

        public static void OnVote(long sender, ZPackage pkg)
        {
            // Unknown senders and inactive servers are ignored.
            Who who = Accounts.FromSender(sender);
            if (who == null || !Active)
            {
                return;
            }
            int id = pkg.ReadInt();
            bool yes = pkg.ReadBool();
            // A packet for a different or closed vote id is ignored.
            if (_vote == null || _vote.Id != id)
            {
                return;
            }
            // The result of the vote is shown to the voter as a notice, not as a command reply.
            Net.NoticeTo(who.Uid, CastVote(who, yes), center: false);
        }

        private static void TickVote(double secs)
        {
            if (_vote == null)
            {
                return;
            }
            // Resolved before the timeout check, so a vote that reached its majority in its last
            // second still passes.
            _vote.SecondsLeft -= secs;
            ResolveVote(false);
            // Still open when time has run out: the proposal fails.
            if (_vote != null && _vote.SecondsLeft <= 0.0)
            {
                FailVote("time ran out");
            }
        }

        /// <summary>
        /// Eligible is the online contributors plus the proposer and any simulated voters. The
        /// majority is more than half: with 5 eligible, needed is 3. The vote passes at needed yes
        /// votes, or fails once the remaining voters cannot reach it; 3 no votes out of 5 leave at
        /// most 2 yes.
        /// </summary>
        private static void ResolveVote(bool force)
        {
            if (_vote == null)
            {
                return;
            }
            List<string> voters = EligibleVoters().Select(w => w.Account).ToList();
            // The proposer is counted even after going offline.
            if (!voters.Contains(_vote.ProposerAccount))
            {
                voters.Add(_vote.ProposerAccount);
            }
            int eligible = voters.Count + _vote.Fake.Count;
            int yes = voters.Count(a => _vote.Votes.TryGetValue(a, out bool v) && v)
                + _vote.Fake.Values.Count(v => v == true);
            int no = voters.Count(a => _vote.Votes.TryGetValue(a, out bool v) && !v)
                + _vote.Fake.Values.Count(v => v == false);
            int needed = eligible / 2 + 1;

            if (force || yes >= needed)
            {
                RiteVote v = _vote;
                // The vote is cleared before Perform, so nothing reached from it sees an open
                // vote.
                _vote = null;
                // Pool, gate or job may have changed during the vote. A passed vote then ends
                // without spending and without a cooldown.
                string blocked = RiteBlocker(v.Rite, null, false);
                if (blocked != null)
                {
                    Announce($"The vote passed, but {RiteName(v.Rite)} can no longer be performed: {blocked}.");
                    return;
                }
                // A solo pass has no tally, so its log and Discord lines omit one.
                string tally = eligible > 1 ? $"vote {yes}/{eligible}" : "";
                if (eligible > 1)
                {
                    Announce($"The vote on {RiteName(v.Rite)} passed ({yes}/{eligible}).");
                }
                Perform(v.Rite, v.ProposerAccount, v.ProposerName, tally, forcedByAdmin: false);
                return;
            }
            if (eligible - no < needed)
            {
                FailVote($"{no} voted no");
            }
        }

        /// <summary>
        /// Sets the proposer's cooldown from the configured minutes. The pool is not touched.
        /// </summary>
        private static void FailVote(string why)
        {
            if (_vote == null)
            {
                return;
            }
            RiteVote v = _vote;
            _vote = null;
            int eligible = EligibleVoters().Count + v.Fake.Count;
            int yes = v.Votes.Values.Count(x => x) + v.Fake.Values.Count(x => x == true);
            _voteCooldown[v.ProposerAccount] = DateTime.UtcNow.AddMinutes(BlotConfig.RiteVoteCooldownMinutes.Value);
            Announce($"The {RiteName(v.Rite)} proposal failed ({yes} yes / {eligible} eligible, {why}). The pool is untouched.");
            Discord.Public($":x: The **{RiteName(v.Rite)}** proposal failed ({yes} yes / {eligible} eligible). The pool is untouched.");
            MarkDirty(state: true);
        }

        public static string CancelVote()
        {
            if (_vote == null)
            {
                return "No vote is open.";
            }
            FailVote("cancelled by an admin");
            return "Vote cancelled.";
        }

        /// <summary>
        /// Written per receiver: the packet says whether the receiver may vote and whether they
        /// have voted. A leading bool says whether any vote fields follow.
        /// </summary>
        private static void WriteVote(ZPackage pkg, string account)
        {
            pkg.Write(_vote != null);
            if (_vote == null)
            {
                return;
            }
            var voters = EligibleVoters();
            pkg.Write(_vote.Id);
            pkg.Write(RiteName(_vote.Rite));
            pkg.Write(_vote.ProposerName);
            pkg.Write((float)_vote.SecondsLeft);
            pkg.Write(_vote.Votes.Count(kv => kv.Value) + _vote.Fake.Values.Count(x => x == true));
            pkg.Write(_vote.Votes.Count(kv => !kv.Value) + _vote.Fake.Values.Count(x => x == false));
            pkg.Write(voters.Count + _vote.Fake.Count);
            pkg.Write(voters.Any(w => w.Account == account));
            pkg.Write(_vote.Votes.ContainsKey(account));
        }

        // ------------------------------------------------------------ performing a rite

        public static void Perform(Rite rite, string account, string name, string tally, bool forcedByAdmin)
        {
            // The cost is capped at the pool, so the pool never goes negative, and admin-forced
            // rites cost nothing. For example, pool 312 and cost 250 leave 62.
            int cost = forcedByAdmin ? 0 : Math.Min(State.Pool, Cost(rite));
            State.Pool -= cost;
            // The pool changed: a rite that was ready may be waiting again. Without this an
            // announced rite could look ready before the server would accept it.
            State.RitesAnnouncedReady.RemoveAll(n => TryParseRite(n, out Rite r) && RiteBlocker(r, null, false) != null);
            // RitesPerformed keeps each rite name only once.
            if (!State.RitesPerformed.Contains(rite.ToString()))
            {
                State.RitesPerformed.Add(rite.ToString());
            }
            AddLog($"{RiteName(rite)} performed by {name} ({account}), {cost} spent, pool now {State.Pool}{(tally.Length > 0 ? ", " + tally : "")}{(forcedByAdmin ? ", admin" : "")}");
            MarkDirty(state: true);

            string spent = $"**{name}** performed **{RiteName(rite)}**{(tally.Length > 0 ? " - " + tally : "")} ({cost} spent, pool {State.Pool} left)";
            switch (rite)
            {
                case Rite.Restock:
                    Announce($"{name} performed Restock. Looted places refill.");
                    Discord.Public($":scroll: {spent}. Looted places refill.");
                    // A marker key is set before the job starts. A failure to set it is ignored.
                    SetWorldKey("blot_rite_restock");
                    // Radius 0 and centre zero mean the whole world, with announcements.
                    StartJob(RestockJob(0f, Vector3.zero, dry: false));
                    break;
                case Rite.Regrowth:
                    Announce($"{name} performed Regrowth. The wild grows back.");
                    Discord.Public($":herb: {spent}. The wild grows back.");
                    SetWorldKey("blot_rite_regrowth");
                    StartJob(RegrowthJob(0f, Vector3.zero, dry: false));
                    break;
            }
        }

        /// <summary>
        /// Announces each rite once, when it becomes ready. Perform removes the mark when spending
        /// blocks the rite again, so its next readiness is announced anew.
        /// </summary>
        private static void CheckRitesReady()
        {
            if (!Active)
            {
                return;
            }
            foreach (Rite r in AllRites)
            {
                if (State.RitesAnnouncedReady.Contains(r.ToString()))
                {
                    continue;
                }
                if (RiteBlocker(r, null, false) == null)
                {
                    State.RitesAnnouncedReady.Add(r.ToString());
                    Announce($"The gods will accept a {RiteName(r)} rite (pool {State.Pool}).");
                    Discord.Public($":crystal_ball: The gods will accept a **{RiteName(r)}** rite (pool {State.Pool}).");
                    MarkDirty(state: true);
                }
            }
        }

        private static void SetWorldKey(string key)
        {
            try
            {
                // Marker keys go through the same path as blessing keys, including the readiness
                // check.
                ServerSetKey(key);
            }
            catch
            {
                // The marker key is not essential; the world change is what matters.
            }
        }

    }
}
