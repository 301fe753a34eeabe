using System;
using System.Collections.Generic;
using System.Linq;

namespace Blot
{
    public class BlotState
    {
        public int Pool { get; set; }
        public int Offered { get; set; }
        public int MilestonesGranted { get; set; }
        public ActiveBlessing Permanent { get; set; }
        public List<string> DifficultyOriginal { get; set; }
        public string Difficulty { get; set; } = "";
        public List<ActiveBlessing> Blessings { get; set; } = new List<ActiveBlessing>();
        public List<string> RitesAnnouncedReady { get; set; } = new List<string>();
        public List<string> RitesPerformed { get; set; } = new List<string>();
        public List<string> Log { get; set; } = new List<string>();
    }

    public class ActiveBlessing
    {
        public string Id { get; set; } = "";
        public string Key { get; set; } = "";
        public string Original { get; set; } = "";
        public bool HadOriginal { get; set; }
        public double SecondsLeft { get; set; }
    }

    public class ContributionsDoc
    {
        public Dictionary<string, AccountContribution> Accounts { get; set; } = new Dictionary<string, AccountContribution>();
    }

    public class AccountContribution
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The file key stays allTime whatever this property is named.
        /// </summary>
        [YamlDotNet.Serialization.YamlMember(Alias = "allTime")]
        public int Total { get; set; }
        public string CapDay { get; set; } = "";
        public int CapUsed { get; set; }
        public List<string> FullOfferings { get; set; } = new List<string>();
    }

    public class OfferingDef
    {
        public int Points { get; set; }
        public string Kind { get; set; } = "item";
    }

    public class OfferingsTable
    {
        /// <summary>2 once the table lists the full catalogue; older files are upgraded on load.</summary>
        public int Version { get; set; }
        /// <summary>
        /// Also used when the file leaves the key out.
        /// </summary>
        public int RepeatBossPoints { get; set; } = 1;
        /// <summary>Points for an unlisted item whose prefab starts with "Trophy". 0 = only listed items score.</summary>
        public int DefaultTrophyPoints { get; set; }
        public Dictionary<string, OfferingDef> Items { get; set; } = new Dictionary<string, OfferingDef>();
    }

    public class BlessingDef
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Key { get; set; } = "";
        public float Multiplier { get; set; }           // multiplier keys; on/off keys use 0
        public float Minutes { get; set; } = 60f;       // minutes count only while someone is online
        public string Effect { get; set; } = "";
    }

    public class BlessingsTable
    {
        public List<string> MilestoneOrder { get; set; } = new List<string>();
        public List<string> RandomPool { get; set; } = new List<string>();
        public List<BlessingDef> Blessings { get; set; } = new List<BlessingDef>();
    }

    /// <summary>
    /// The two world tables, offerings.yaml and blessings.yaml, read as plain YAML.
    ///
    /// A saved file is picked up by CheckForChanges once its write time has settled. A file with a
    /// mistake is refused and the last good copy stays in use; the returned message says why.
    /// </summary>
    internal static class Tables
    {
        public const int OfferingsVersion = 2;

        public static string Dir => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Blot");
        public static string OfferingsPath => System.IO.Path.Combine(Dir, "offerings.yaml");
        public static string BlessingsPath => System.IO.Path.Combine(Dir, "blessings.yaml");

        public class Message
        {
            public string Text;
            public bool Error;
        }

        private static DateTime _offLoaded = DateTime.MinValue, _offSeen = DateTime.MinValue;
        private static DateTime _blessLoaded = DateTime.MinValue, _blessSeen = DateTime.MinValue;

        // ---- offerings.yaml ----------------------------------------------------------------------

        public static OfferingsTable Offerings = DefaultOfferings();
        /// <summary>
        /// Static fields initialize in text order, so Offerings above is built before this array,
        /// Sections and PlainKey are assigned. DefaultOfferings and DefaultItems may therefore use
        /// only constants and locals.
        /// </summary>
        private static readonly string[] Kinds = { "boss", "lord", "rare", "item" };

        private class DefaultItem
        {
            public string Prefab, Kind, Section;
            public int Points;
        }
        private static List<DefaultItem> _defaults;

        private static List<DefaultItem> DefaultItems()
        {
            // Built once and cached. DefaultOfferings copies every entry into a new OfferingDef,
            // so edits to a loaded table never reach this list.
            if (_defaults != null) return _defaults;
            var l = new List<DefaultItem>();
            void add(string section, string prefab, int points, string kind) =>
                l.Add(new DefaultItem { Section = section, Prefab = prefab, Points = points, Kind = kind });

            // The eight bosses, in biome progression - every account's first one is worth full value.
            add(SecBoss, "TrophyEikthyr",     10, "boss");
            add(SecBoss, "TrophyTheElder",    20, "boss");
            add(SecBoss, "TrophyBonemass",    35, "boss");
            add(SecBoss, "TrophyDragonQueen", 50, "boss");
            add(SecBoss, "TrophyGoblinKing",  70, "boss");
            add(SecBoss, "TrophySeekerQueen", 95, "boss");
            add(SecBoss, "TrophyFader",      125, "boss");
            add(SecBoss, "CrownJewel",       160, "boss");

            // Biome Lords (BiomeLords mod) - a second bounty per biome, HALF the boss of that biome.
            add(SecLord, "TrophyNeckLord",               5,  "lord");
            // Each Lord is half its biome's boss, rounded up: 35 gives 18, 95 gives 48, and 125
            // gives 63.
            add(SecLord, "TrophyGreydwarfShamanLord",   10,  "lord");
            add(SecLord, "TrophyDraugrEliteLord",       18,  "lord");
            add(SecLord, "TrophyFenringLord",           25,  "lord");
            add(SecLord, "TrophyLoxLord",               35,  "lord");
            add(SecLord, "TrophySeekerLord",            48,  "lord");
            add(SecLord, "TrophyFallerValkyrieLord",    63,  "lord");
            add(SecLord, "TrophyGammeltrollLord",       80,  "lord");

            // Rare trophies and items - the points every copy.
            add(SecRare, "TrophySkeletonHildir",        5, "rare");
            add(SecRare, "TrophyCultist_Hildir",        5, "rare");
            add(SecRare, "TrophyGoblinBruteBrosBrute",  5, "rare");
            add(SecRare, "TrophyGoblinBruteBrosShaman", 5, "rare");
            add(SecRare, "TrophyJotunWarrior",          5, "rare");
            add(SecRare, "TrophyJotunWitch",            5, "rare");
            add(SecRare, "DragonEgg",                  15, "item");

            // The game's creature trophies - one point apiece, every copy. Hildir's are listed above.
            string[] creatures =
            {
                "TrophyAbomination", "TrophyAsksvin", "TrophyBarka", "TrophyBjorn", "TrophyBjornUndead",
                "TrophyBlob", "TrophyBlob_Frost", "TrophyBlob_Lava", "TrophyBlob_Morkhalla", "TrophyBoar",
                "TrophyBonemawSerpent", "TrophyCharredArcher", "TrophyCharredMage", "TrophyCharredMelee",
                "TrophyCultist", "TrophyDeathsquito", "TrophyDeer", "TrophyDeerWhite", "TrophyDraugr",
                "TrophyDraugrElite", "TrophyDraugrFem", "TrophyDvergr", "TrophyElaking", "TrophyFallenValkyrie",
                "TrophyFenring", "TrophyForestTroll", "TrophyFrostTroll", "TrophyGhost", "TrophyGjall",
                "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman", "TrophyGreydwarf",
                "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyGrowth", "TrophyHare",
                "TrophyHatchling", "TrophyKvastur", "TrophyLeech", "TrophyLox", "TrophyMole", "TrophyMoose",
                "TrophyMorgen", "TrophyNeck", "TrophySGolem", "TrophySeal", "TrophySeeker", "TrophySeekerBrute",
                "TrophySerpent", "TrophySkeleton", "TrophySkeletonPoison", "TrophySurtling", "TrophyTick",
                "TrophyUlv", "TrophyVolture", "TrophyWolf", "TrophyWraith", "TrophyWrithan"
            };
            foreach (var t in creatures) add(SecTrophy, t, 1, "item");

            _defaults = l;
            return _defaults;
        }

        // The catalogue as an OfferingsTable.
        private static OfferingsTable DefaultOfferings()
        {
            // Version 2 marks the catalogue as complete, so a freshly written default file is
            // never upgraded again.
            var t = new OfferingsTable { Version = OfferingsVersion, RepeatBossPoints = 1, DefaultTrophyPoints = 0 };
            foreach (var d in DefaultItems()) t.Items[d.Prefab] = new OfferingDef { Points = d.Points, Kind = d.Kind };
            return t;
        }

        private static readonly string[] Sections = { SecBoss, SecLord, SecRare, SecTrophy };
        private const string SecBoss = "Bosses, by biome - full value the first time an account offers one";
        private const string SecLord = "Biome Lords (the BiomeLords mod) - half the boss of their biome";
        private const string SecRare = "Rare trophies and items - every copy";
        private const string SecTrophy = "Creature trophies - every copy";
        private const string SecOwn = "Your own additions";

        // The file is written by hand so it keeps the header that tells the owner what every line
        // means; it dumps its OWN table back out, so the defaults can never drift from what the file says.

        // Prefabs go out UNQUOTED. A name YAML would misread as a number or a boolean ("1", "yes")
        // is single-quoted instead, and it reads the same back.
        private static readonly System.Text.RegularExpressions.Regex PlainKey =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_][A-Za-z0-9_.()-]*$");
        private static readonly System.Text.RegularExpressions.Regex Misread =
            new System.Text.RegularExpressions.Regex(@"^([0-9].*|(?i:y|yes|n|no|true|false|on|off|null))$");
        /// <summary>
        /// Keys that match PlainKey and not Misread are written bare. Any other key is wrapped in
        /// single quotes with inner quotes doubled, the YAML single-quote escape: it's becomes 'it''s'.
        /// </summary>
        private static string Key(string prefab)
            => PlainKey.IsMatch(prefab) && !Misread.IsMatch(prefab) ? prefab : "'" + prefab.Replace("'", "''") + "'";

        private static string RenderOfferings(OfferingsTable t)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(
                "# Blot offerings - everything that scores at the Obliterator, and how many points.\n" +
                "#\n" +
                "# LIVE: save this file and the server uses it within a few seconds - no restart, no command.\n" +
                "# If the file has a mistake, the server keeps the last good list and says why in its log\n" +
                "# (BepInEx/LogOutput.log), in `blot log` and on the admin Discord channel.\n" +
                "#\n" +
                "# Only the SERVER's copy counts. On a dedicated server, players' own copies are ignored;\n" +
                "# a player's copy is only used for worlds that player hosts.\n" +
                "#\n" +
                "# One line per item:   PrefabName: { points: N, kind: K }\n" +
                "#   kind: boss | lord   full value the first time an account offers it, repeatBossPoints after that\n" +
                "#         rare | item   the points every time\n" +
                "# Add a line to make an item an offering. Delete its line (or set points: 0) to stop it scoring.\n" +
                "# PrefabName is the game's internal name (TrophyBoar, not \"Boar Trophy\").\n" +
                "# Anything not listed scores 0. Delete this file to get the default list back.\n" +
                "\n" +
                "version: " + OfferingsVersion + "\n" +
                "\n" +
                "# Points for a boss or Lord offering after the account's first one.\n" +
                "repeatBossPoints: " + t.RepeatBossPoints + "\n" +
                "\n" +
                "# Points for an UNLISTED item whose prefab name starts with \"Trophy\" (from other mods).\n" +
                "# 0 = only the items listed below score.\n" +
                "defaultTrophyPoints: " + t.DefaultTrophyPoints + "\n" +
                "\n" + "items:\n");

            var known = new HashSet<string>(DefaultItems().Select(d => d.Prefab));
            // Column width is at least 28 and grows to fit the longest key plus its colon. A
            // 30-character prefab, for example, gives a width of 31. Points are right-aligned in 3
            // columns, so 160 and 5 line up.
            int width = Math.Max(28, t.Items.Keys.Select(k => Key(k).Length + 1).DefaultIfEmpty(0).Max());
            bool first = true;
            void section(string title, IEnumerable<string> prefabs)
            {
                var present = prefabs.Where(t.Items.ContainsKey).ToList();
                if (present.Count == 0) return;
                if (!first) sb.Append('\n');
                first = false;
                sb.Append("  # ").Append(title).Append('\n');
                foreach (var p in present)
                {
                    var d = t.Items[p];
                    sb.Append("  ").Append((Key(p) + ":").PadRight(width))
                      .Append(" { points: ").Append(d.Points.ToString().PadLeft(3))
                      .Append(", kind: ").Append(d.Kind).Append(" }\n");
                }
            }
            // Sections are matched to DefaultItem.Section by exact string equality. Prefabs
            // outside the catalogue go under SecOwn in ordinal order, so the file's order never
            // depends on dictionary order.
            foreach (var s in Sections) section(s, DefaultItems().Where(d => d.Section == s).Select(d => d.Prefab));
            section(SecOwn, t.Items.Keys.Where(k => !known.Contains(k)).OrderBy(k => k, System.StringComparer.Ordinal));
            // With no items, an explicit empty map follows items:, so the table reads back empty
            // rather than null.
            if (t.Items.Count == 0) sb.Append("  {}\n");

            return sb.ToString();
        }

        // ---- blessings.yaml ----------------------------------------------------------------------

        public static BlessingsTable Blessings = DefaultBlessings();

        private static BlessingsTable DefaultBlessings()
        {
            var t = new BlessingsTable();
            t.MilestoneOrder = new List<string> { "odins_insight", "freyrs_bounty", "@random" };
            t.RandomPool = new List<string>
            {
                "bifrost_hour", "valkyries_grace", "mercy_of_hel", "pack_mule", "feast_of_valhalla", "truce_of_the_gods"
            };
            // Each blessing turns on one of the game's world modifiers (GlobalKeys) for a while.
            void add(string id, string name, string key, float mult, float minutes, string effect) =>
                t.Blessings.Add(new BlessingDef { Id = id, Name = name, Key = key, Multiplier = mult, Minutes = minutes, Effect = effect });

            add("odins_insight", "Odin's Insight", "SkillGainRate", 1.5f, 120, "XP x1.5");
            add("freyrs_bounty", "Freyr's Bounty", "ResourceRate", 1.5f, 120, "Drops x1.5");
            add("bifrost_hour", "Bifrost Hour", "TeleportAll", 0f, 30, "Ore and metal pass through portals");
            add("valkyries_grace", "Valkyrie's Grace", "DeathKeepEquip", 0f, 60, "Keep equipped gear on death");
            add("mercy_of_hel", "Mercy of Hel", "SkillReductionRate", 0.5f, 120, "Death skill loss x0.5");
            add("pack_mule", "Pack-Mule", "CarryWeightRate", 1.5f, 60, "Carry weight x1.5");
            add("feast_of_valhalla", "Feast of Valhalla", "FoodRate", 0.67f, 120, "Food lasts x1.5");
            add("truce_of_the_gods", "Truce of the Gods", "PassiveMobs", 0f, 20, "Monsters do not attack");
            return t;
        }

        private const string BlessingsHeader =
            "# Blot blessings. key = a world modifier (GlobalKeys). multiplier 0 = on/off modifier.\n" +
            "# minutes count only while someone is online. milestoneOrder repeats; @random = one of randomPool.\n" +
            "# Live: save and the server uses it within a few seconds. Only the server's copy counts.\n";

        // ---- directory ---------------------------------------------------------------------------

        /// <summary>Both tables, failures reported rather than thrown - start-up reports them as usual.</summary>
        public static List<Message> LoadAll()
        {
            // Both tables are loaded even when one of them reports a mistake.
            return new List<Message> { ReloadOfferings(), ReloadBlessings() };
        }

        /// <summary>The watcher: a saved file is loaded once its write time has settled. Null when nothing changed.</summary>
        public static List<Message> CheckForChanges()
        {
            List<Message> changed = null;
            var off = WriteTime(OfferingsPath);
            // A new write time is only noted on the first poll that sees it. It is loaded on a
            // later poll that sees the same time again, so a file still being saved is not read
            // half-written. A file deleted after a load reads as DateTime.MinValue and goes
            // through the same two polls, after which ReloadOfferings writes the defaults back.
            if (off != _offLoaded)
            {
                if (off == _offSeen)
                    (changed ?? (changed = new List<Message>())).Add(ReloadOfferings());
                else _offSeen = off;            // a write may still be in progress - look again next time
            }
            var bless = WriteTime(BlessingsPath);
            if (bless != _blessLoaded)
            {
                if (bless == _blessSeen)
                    (changed ?? (changed = new List<Message>())).Add(ReloadBlessings());
                else _blessSeen = bless;
            }
            return changed;
        }

        public static Message ReloadOfferings()
        {
            string path = OfferingsPath;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Offerings = DefaultOfferings();
                    YamlIO.SaveText(path, RenderOfferings(Offerings));   // the owner's copy to edit
                    return Ok($"offerings.yaml written with the default list ({Offerings.Items.Count} items).");
                }
                if (!YamlIO.TryLoad(path, out OfferingsTable t, out string error))
                    return Fail($"offerings.yaml has a mistake and was NOT loaded - the previous list " +
                                $"({Offerings.Items.Count} items) stays in use. {error}");
                // An older file is upgraded: default items it lacks are added, the values it has are
                // kept, a defaultTrophyPoints of 1 becomes 0, and the file is rewritten in the current
                // format. A file that says version: 2 is taken as it stands - an item left out does not score.
                var notes = new List<string>();
                bool upgraded = false;
                // A file with no version key reads as 0 and is upgraded too. Default items are
                // merged in only here, so from version 2 on, a deleted line stays deleted.
                if (t.Version < OfferingsVersion)
                {
                    // An items key with no value can deserialize as null.
                    if (t.Items == null) t.Items = new Dictionary<string, OfferingDef>();
                    int added = 0;
                    foreach (var kv in DefaultOfferings().Items)
                        if (!t.Items.ContainsKey(kv.Key)) { t.Items[kv.Key] = kv.Value; added++; }
                    if (t.DefaultTrophyPoints == 1) t.DefaultTrophyPoints = 0;
                    t.Version = OfferingsVersion;
                    notes.Add($"upgraded to the full list (+{added} items)");
                    upgraded = true;
                }
                Normalize(t, notes);
                Offerings = t;
                // Only an upgrade rewrites the file. A version-2 file is never reformatted, so the
                // owner's own layout and comments survive a normal load.
                if (upgraded) YamlIO.SaveText(path, RenderOfferings(t));   // keeps existing scores
                return Ok($"offerings.yaml loaded: {t.Items.Count} items" +
                          (notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "") + ".");
            }
            finally
            {
                // This runs on every exit, including a refused file and the rewrite above. The
                // poller's own write therefore never triggers a second load. A broken file is not
                // retried on every poll either; it is read again only once its write time changes.
                _offLoaded = _offSeen = WriteTime(path);
            }
        }

        private static void Normalize(OfferingsTable t, List<string> notes)
        {
            // An items key with no value can deserialize as null.
            if (t.Items == null) t.Items = new Dictionary<string, OfferingDef>();
            t.RepeatBossPoints = Math.Max(0, t.RepeatBossPoints);
            t.DefaultTrophyPoints = Math.Max(0, t.DefaultTrophyPoints);
            // Keys are trimmed into a new dictionary, so two keys that differ only by surrounding
            // spaces collapse to one entry. Empty keys and null entries are dropped, an unknown
            // kind becomes item, and negative points are clamped to 0.
            var clean = new Dictionary<string, OfferingDef>();
            foreach (var kv in t.Items)
            {
                string prefab = (kv.Key ?? "").Trim();
                if (prefab.Length == 0) continue;
                var d = kv.Value;
                if (d == null) { notes.Add(prefab + " has no points - skipped"); continue; }
                d.Kind = (d.Kind ?? "").Trim().ToLowerInvariant();
                if (Array.IndexOf(Kinds, d.Kind) < 0)
                {
                    notes.Add($"{prefab}: unknown kind '{d.Kind}', using item");
                    d.Kind = "item";
                }
                d.Points = Math.Max(0, d.Points);
                clean[prefab] = d;
            }
            t.Items = clean;
        }

        public static Message ReloadBlessings()
        {
            string path = BlessingsPath;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Blessings = DefaultBlessings();
                    YamlIO.Save(path, Blessings, BlessingsHeader);
                    return Ok($"blessings.yaml written with the default blessings ({Blessings.Blessings.Count}).");
                }
                if (!YamlIO.TryLoad(path, out BlessingsTable t, out string error))
                    return Fail("blessings.yaml has a mistake and was NOT loaded - the previous blessings " +
                                $"stay in use. {error}");
                // A missing or empty blessings list is refused, so a table with nothing to grant
                // never replaces a working one. Null milestone and pool lists are accepted and
                // become empty.
                if (t.Blessings == null || t.Blessings.Count == 0)
                    return Fail("blessings.yaml lists no blessings and was NOT loaded - the previous " +
                                "blessings stay in use.");
                if (t.MilestoneOrder == null) t.MilestoneOrder = new List<string>();
                if (t.RandomPool == null) t.RandomPool = new List<string>();
                Blessings = t;
                return Ok($"blessings.yaml loaded: {t.Blessings.Count} blessings.");
            }
            finally
            {
                // As with offerings, the stamp is taken after the default file is written, so that
                // write is not picked up as an edit, and a refused file waits for its next save.
                _blessLoaded = _blessSeen = WriteTime(path);
            }
        }

        /// <summary>Case- and space/underscore-insensitive id or name lookup; null if unknown or ambiguous.</summary>
        public static BlessingDef FindBlessing(string idOrName)
        {
            string q = Squash(idOrName);
            if (q.Length == 0) return null;
            // Exact matches are checked across all blessings before any prefix match, so a full id
            // or name wins even when it also begins another blessing's. A prefix that fits two
            // blessings returns null. For example, "odin" finds odins_insight.
            foreach (var b in Blessings.Blessings)
                if (Squash(b.Id) == q || Squash(b.Name) == q) return b;
            BlessingDef hit = null;
            foreach (var b in Blessings.Blessings)
                if (Squash(b.Id).StartsWith(q) || Squash(b.Name).StartsWith(q))
                {
                    if (hit != null) return null;
                    hit = b;
                }
            return hit;
        }

        private static string Squash(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            // Lower-cases the text, drops apostrophes and the words "the" and "of", and joins the
            // words split on space, underscore or hyphen. "Truce of the Gods" and
            // "truce_of_the_gods" both become "trucegods".
            foreach (var word in s.ToLowerInvariant().Replace("'", "")
                                  .Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries))
                if (word != "the" && word != "of") sb.Append(word);
            return sb.ToString();
        }

        private static DateTime WriteTime(string path)
        {
            // A missing file and an unreadable write time both give DateTime.MinValue.
            try { return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        private static Message Ok(string text) => new Message { Text = text };
        private static Message Fail(string text) => new Message { Text = text, Error = true };
    }

    /// <summary>
    /// Posts to the server's Discord webhooks: progress for players on the public channel and what
    /// staff need to see on the admin channel. Nothing is posted if no webhook is configured.
    /// Posts happen off the game thread.
    /// </summary>
    internal static class Discord
    {
        public static void Public(string text) => Post("public", text);
        public static void Admin(string text) => Post("admin", text);

        /// <summary>
        /// "admin" uses the admin webhook when one is set; every other channel uses the main webhook.
        /// When ServerGuard is preferred and takes the message, Blot posts nothing itself.
        /// </summary>
        public static void Post(string channel, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Text is cut to 1900 characters plus "...", 1903 in all, which stays under Discord's
            // 2000-character message limit.
            if (text.Length > 1900) text = text.Substring(0, 1900) + "...";
            // Logged before any routing, so the log has the text even when no webhook is set or
            // the post fails.
            BlotPlugin.Log.LogInfo($"[discord:{channel}] " + text);    // the server console/log always shows it
            // With ServerGuard preferred, its channels carry the message; Blot's own webhook is the fallback.
            if (BlotConfig.PreferServerGuard.Value && ServerGuardBridge.PostDiscord(channel, text)) return;
            // Only "admin" can reach the admin webhook, and it falls back to the main one when
            // unset. With neither set, nothing is sent.
            string url = channel == "admin" && !string.IsNullOrWhiteSpace(BlotConfig.DiscordWebhookUrlAdmin.Value)
                ? BlotConfig.DiscordWebhookUrlAdmin.Value
                : BlotConfig.DiscordWebhookUrl.Value;
            if (string.IsNullOrWhiteSpace(url)) return;
            string body = "{\"content\":" + JsonString(text) + "}";
            // The request runs on a thread-pool thread. A failure or the 10-second timeout is only
            // logged; the caller is never told.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url.Trim());
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 10000;
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
                    using (var stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);
                    // GetResponse throws on an error status, so a rejected post ends in the catch.
                    // The response is disposed at once and its body is not read.
                    using ((System.Net.HttpWebResponse)req.GetResponse()) { }
                }
                catch (Exception ex)
                {
                    BlotPlugin.Log.LogWarning("Discord post failed: " + ex.Message);
                }
            });
        }

        private static string JsonString(string s)
        {
            var sb = new System.Text.StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    // Carriage returns are dropped, so "\r\n" is sent as a single \n.
                    case '\r': break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
