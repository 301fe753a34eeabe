// Stand-in for the optional ServerGuard mod's API, which the plugin finds by type name. It works
// from its own settings, BepInEx/config/ServerGuard.cfg:
//   [General] progression = true|false, staff = comma-separated platform ids
//   [Discord] public = webhook url, admin = webhook url
// A post is taken (true) when a webhook is set for its channel, and sent there as {"content": text}.
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;

namespace ValheimServerGuard
{
    public static class ServerGuardApi
    {
        public const int ApiVersion = 1;

        private static readonly HttpClient Http = new HttpClient();
        private static ConfigEntry<bool> _progression;
        private static ConfigEntry<string> _staff, _public, _admin;

        private static void Load()
        {
            if (_staff != null) return;
            var c = new ConfigFile(Path.Combine(Paths.ConfigPath, "ServerGuard.cfg"), true);
            _progression = c.Bind("General", "progression", false, "Progression control is on.");
            _staff = c.Bind("General", "staff", "", "Platform ids of the staff, comma separated.");
            _public = c.Bind("Discord", "public", "", "Public webhook.");
            _admin = c.Bind("Discord", "admin", "", "Admin webhook.");
        }

        public static bool ProgressionActive { get { Load(); return _progression.Value; } }

        public static bool IsStaff(string id) { Load(); return _staff.Value.Split(',').Any(s => s.Trim() == id); }

        public static bool PostDiscord(string channel, string message)
        {
            Load();
            string url = (channel == "admin" ? _admin : _public).Value.Trim();
            if (url.Length == 0) return false;
            var body = new StringContent(JsonSerializer.Serialize(new { content = message }), Encoding.UTF8, "application/json");
            Http.PostAsync(url, body).ContinueWith(t => { if (t.IsFaulted) StandIn.Print("[Warning:ServerGuard] Discord post failed: " + t.Exception.InnerException.Message); });
            return true;
        }
    }
}
