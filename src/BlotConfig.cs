/*
 * Holds the mod's settings as static BepInEx config entries in four sections: Rites, Offerings,
 * Blessings and Discord. Every field stays null until Bind runs with the plugin's ConfigFile, so
 * Bind must come before any code reads a field. After that, each entry gives its current value
 * through Value and reflects edits made to the config file.
 */
using BepInEx.Configuration;

namespace Blot
{
    internal static class BlotConfig
    {
        /// <summary>
        /// Costs are counted in pool points. Going by the restockCost description, a pool of 400
        /// leaves 150 after a 250-point Restock.
        /// </summary>
        public static ConfigEntry<int> RestockCost;
        public static ConfigEntry<int> RegrowthCost;
        /// <summary>
        /// Gates hold world key names as plain strings. Nothing here checks that such a key exists.
        /// </summary>
        public static ConfigEntry<string> RestockGate;
        public static ConfigEntry<string> RegrowthGate;
        public static ConfigEntry<int> RiteMinContribution;
        public static ConfigEntry<bool> RiteVote;
        public static ConfigEntry<int> RiteVoteSeconds;
        public static ConfigEntry<int> RiteVoteCooldownMinutes;
        /// <summary>
        /// The skip list is stored as one comma-separated string, not a list, so its readers must
        /// split it themselves.
        /// </summary>
        public static ConfigEntry<string> RestockSkipLocations;
        public static ConfigEntry<string> RegrowthProtectPrefabs;
        /// <summary>
        /// The radius is in metres and is not checked for range here.
        /// </summary>
        public static ConfigEntry<float> OccupiedRadius;
        /// <summary>
        /// This caps how much Restock or Regrowth work runs in one frame; a lower value spreads the
        /// same work over more frames.
        /// </summary>
        public static ConfigEntry<int> MaxZdoOpsPerFrame;
        public static ConfigEntry<bool> DailyCapEnabled;
        public static ConfigEntry<bool> DailyCapIncludesBossOfferings;
        public static ConfigEntry<int> DailyCapPoints;
        /// <summary>
        /// This takes a server-local hour, with 0 as the default; nothing here limits it to 0–23.
        /// </summary>
        public static ConfigEntry<int> DailyCapResetHour;
        public static ConfigEntry<int> MilestoneEvery;
        public static ConfigEntry<bool> OnlineOnlyTimers;
        public static ConfigEntry<string> DiscordWebhookUrl;
        public static ConfigEntry<string> DiscordWebhookUrlAdmin;
        public static ConfigEntry<bool> PreferServerGuard;

        /// <summary>
        /// For each call, BepInEx reads the saved value if the key exists in the file. Otherwise it
        /// stores the default together with the description. The section and key strings are what
        /// identify an entry in the file, so renaming one starts that setting over from its
        /// default.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            RestockCost = c.Bind("Rites", "restockCost", 250, "Pool points Restock costs. Performing a rite spends its cost; the rest of the pool stays.");
            RestockGate = c.Bind("Rites", "restockGate", "defeated_gdking", "World key that must be set for Restock (The Elder).");
            RegrowthCost = c.Bind("Rites", "regrowthCost", 750, "Pool points Regrowth costs.");
            RegrowthGate = c.Bind("Rites", "regrowthGate", "defeated_goblinking", "World key that must be set for Regrowth (Yagluth).");
            RiteMinContribution = c.Bind("Rites", "riteMinContribution", 10, "Points an account must have offered (in total) to propose or vote on a rite.");
            RiteVote = c.Bind("Rites", "riteVote", true, "A rite proposal needs yes from more than half of the online contributors.");
            RiteVoteSeconds = c.Bind("Rites", "riteVoteSeconds", 120, "How long a rite vote stays open.");
            RiteVoteCooldownMinutes = c.Bind("Rites", "riteVoteCooldownMinutes", 10, "A proposer whose vote failed waits this long to propose again.");
            RestockSkipLocations = c.Bind("Rites", "restockSkipLocations", "StartTemple,Vendor_BlackForest,Hildir_camp,BogWitch_Camp,Hildir_crypt,Hildir_cave,Hildir_plainsfortress", "Location prefabs Restock never touches (comma separated).");
            RegrowthProtectPrefabs = c.Bind("Rites", "regrowthProtectPrefabs", "Player_tombstone", "Extra prefabs that protect their zone from Regrowth, besides anything a player built and tamed creatures.");
            OccupiedRadius = c.Bind("Rites", "occupiedRadius", 300f, "A location or zone within this many metres of a player is left for later.");
            MaxZdoOpsPerFrame = c.Bind("Rites", "maxZdoOpsPerFrame", 500, "World objects Restock/Regrowth process per frame.");
            DailyCapEnabled = c.Bind("Offerings", "dailyCapEnabled", true, "Anti-farm cap per account and day.");
            DailyCapPoints = c.Bind("Offerings", "dailyCapPoints", 200, "Points an account can score per day.");
            DailyCapResetHour = c.Bind("Offerings", "dailyCapResetHour", 0, "Server-local hour the day rolls over.");
            DailyCapIncludesBossOfferings = c.Bind("Offerings", "dailyCapIncludesBossOfferings", false, "Count boss/Lord full-value offerings against the cap.");
            // By its description, with 150 a jump in the total from 290 to 460 crosses both 300
            // and 450.
            MilestoneEvery = c.Bind("Blessings", "milestoneEvery", 150, "A blessing is granted each time the realm's total offered points cross a multiple of this.");
            OnlineOnlyTimers = c.Bind("Blessings", "onlineOnlyTimers", true, "Blessing timers count down only while someone is online.");
            DiscordWebhookUrl = c.Bind("Discord", "discordWebhookUrl", "", "Public webhook (used when ServerGuard 2.2 is not present).");
            DiscordWebhookUrlAdmin = c.Bind("Discord", "discordWebhookUrlAdmin", "", "Admin webhook (falls back to the public one).");
            PreferServerGuard = c.Bind("Discord", "preferServerGuard", true, "Post through ServerGuard's webhooks when ServerGuard 2.2 is loaded.");
        }
    }
}
