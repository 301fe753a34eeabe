using System;
using System.Reflection;

namespace Blot
{
    /// <summary>
    /// Blot's half of the bridge to ServerGuard's API. Found by TYPE NAME: neither mod references the
    /// other's assembly, so start-up order, presence and version are all handled and Blot keeps its
    /// standalone behaviour when ServerGuard is missing.
    /// </summary>
    internal static class ServerGuardBridge
    {
        private static bool _probed;
        private static Type _api;
        private static PropertyInfo _progressionActive;
        private static MethodInfo _postDiscord;
        private static MethodInfo _isStaff;

        public static bool Present { get { Probe(); return _api != null; } }

        /// <summary>What ServerGuard reports as its ProgressionActive; false when it is absent.</summary>
        public static bool ProgressionActive
        {
            get
            {
                Probe();
                try { return _progressionActive != null && (bool)_progressionActive.GetValue(null, null); }
                catch { return false; }
            }
        }

        private static void Probe()
        {
            if (_probed) return;
            // Set before the lookup, so the probe runs at most once even if it throws. A
            // ServerGuard assembly loaded after the first call is never seen.
            _probed = true;
            try
            {
                _api = Type.GetType("ValheimServerGuard.ServerGuardApi, Valheim-ServerGuard");
                if (_api == null) return;
                // Bind only to the shape this file was written against. A null _api means absence.
                var version = _api.GetField("ApiVersion");
                // A missing ApiVersion, one below 1, or one that is not an int (the cast throws)
                // counts as absent.
                if (version == null || (int)version.GetValue(null) < 1) { _api = null; return; }
                _progressionActive = _api.GetProperty("ProgressionActive");
                // Each member is looked up alone. A missing one makes only its own wrapper return
                // false.
                _postDiscord = _api.GetMethod("PostDiscord");
                _isStaff = _api.GetMethod("IsStaff");
                BlotPlugin.Log.LogInfo("ServerGuard API found: Discord posts and staff checks go through ServerGuard.");
            }
            catch (Exception ex)
            {
                BlotPlugin.Log.LogWarning("ServerGuard API probe failed: " + ex.Message);
                _api = null;
            }
        }

        /// <summary>True when ServerGuard took the message - otherwise Blot posts itself.</summary>
        public static bool PostDiscord(string channel, string message)
        {
            Probe();
            // Any failure, including a throw inside ServerGuard, counts as not taken, so
            // Discord.Post falls back to Blot's own webhook.
            try { return _postDiscord != null && (bool)_postDiscord.Invoke(null, new object[] { channel, message }); }
            catch { return false; }
        }

        /// <summary>Whether ServerGuard counts the account as staff; false when it is absent.</summary>
        public static bool IsStaff(string steamId)
        {
            Probe();
            try { return _isStaff != null && (bool)_isStaff.Invoke(null, new object[] { steamId }); }
            catch { return false; }
        }
    }
}
