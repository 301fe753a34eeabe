/*
 * Keeps a client-side copy of the server's latest state, decoded from a versioned package by
 * OnState and swapped in as a whole new object, so the lever text and the windows read one
 * consistent snapshot. Tick drops that snapshot and closes the windows once the network or game
 * singletons are gone. Player commands go to the server through SendCommand. Replies and notices
 * come back through OnReply and OnNotice and are printed line by line to chat and console. Two
 * Harmony patches add a summary to the incinerator's lever hover text and send an alt use of its
 * switch to the Rites window.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Blot
{
    /// The client side: holds the last state the server sent, prints replies, and draws the
    /// lever line.
    internal static class BlotClient
    {
        /// <summary>
        /// A null or empty Blocker means the rite is ready. Otherwise GateOpen decides whether the
        /// lever line shows progress toward the cost or "sealed".
        /// </summary>
        public class RiteInfo { public string Name; public int Cost; public bool GateOpen; public string Blocker; }
        public class BlessingInfo { public string Name; public string Effect; public float SecondsLeft; }

        /// <summary>
        /// Only OnState fills one of these. A fresh instance with Received false stands for
        /// "nothing heard yet". BlotGui compares S by reference to decide when to rebuild.
        /// </summary>
        public class ClientState
        {
            public bool Received;
            public int Pool, Offered, MilestoneEvery;
            public List<RiteInfo> Rites = new List<RiteInfo>();
            public List<BlessingInfo> Blessings = new List<BlessingInfo>();
            public bool VoteOpen;
            public int VoteId;
            public string VoteRite = "", VoteProposer = "";
            /// <summary>
            /// Seconds remaining as of ReceivedAt. BlotGui subtracts the time elapsed since then to
            /// show a live countdown.
            /// </summary>
            public float VoteSeconds;
            public int VoteYes, VoteNo, VoteEligible;
            public bool CanVote, HaveVoted;
            public int MyOffered, CapPoints, CapUsed;
            public float ReceivedAt;
        }

        /// <summary>
        /// Replaced wholesale and never edited in place, so a reference taken from it stays a
        /// complete snapshot.
        /// </summary>
        public static ClientState S = new ClientState();

        public static void Tick()
        {
            // Losing any one of the three singletons counts as having left the session.
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Game.instance == null) ResetSession();
        }

        private static void ResetSession()
        {
            // The early return keeps a session that never got state from reallocating and closing
            // the GUI on every frame.
            if (!S.Received) return;
            S = new ClientState();
            BlotGui.CloseAll();
        }

        // --- packages from the server ----------------------------------------

        public static void OnState(ZPackage pkg)
        {
            // The state is decoded into a local and published only at the end, so a read that
            // throws partway never exposes a half-filled state.
            var s = new ClientState { Received = true, ReceivedAt = Time.time };
            int version = pkg.ReadInt();
            // A package older than version 4 is ignored, and the previous S stays in place.
            if (version < 4) return;
            s.Pool = pkg.ReadInt();
            s.Offered = pkg.ReadInt();
            s.MilestoneEvery = pkg.ReadInt();
            int rites = pkg.ReadInt();
            // The reads must follow the server's write order exactly. Each list is prefixed by its
            // count.
            for (int i = 0; i < rites; i++)
            {
                s.Rites.Add(new RiteInfo { Name = pkg.ReadString(), Cost = pkg.ReadInt(),
                                           GateOpen = pkg.ReadBool(), Blocker = pkg.ReadString() });
            }
            int blessings = pkg.ReadInt();
            for (int i = 0; i < blessings; i++)
            {
                s.Blessings.Add(new BlessingInfo { Name = pkg.ReadString(), Effect = pkg.ReadString(),
                                                   SecondsLeft = pkg.ReadSingle() });
            }
            s.VoteOpen = pkg.ReadBool();
            // The vote fields are on the wire only when VoteOpen is true. Otherwise they keep
            // their defaults: empty strings, zeros and false.
            if (s.VoteOpen)
            {
                s.VoteId = pkg.ReadInt();
                s.VoteRite = pkg.ReadString();
                s.VoteProposer = pkg.ReadString();
                s.VoteSeconds = pkg.ReadSingle();
                s.VoteYes = pkg.ReadInt();
                s.VoteNo = pkg.ReadInt();
                s.VoteEligible = pkg.ReadInt();
                s.CanVote = pkg.ReadBool();
                s.HaveVoted = pkg.ReadBool();
            }
            s.MyOffered = pkg.ReadInt();
            s.CapPoints = pkg.ReadInt();
            s.CapUsed = pkg.ReadInt();
            S = s;
        }

        public static void OnReply(ZPackage pkg) => Print(pkg.ReadString());

        public static void OnNotice(ZPackage pkg)
        {
            bool everyone = pkg.ReadBool();
            string msg = pkg.ReadString();
            // Only a notice flagged for everyone gets the centre-screen message. The chat line is
            // written in both cases.
            if (everyone && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
            }
            Print("[Blot] " + msg, chatOnly: true);
        }

        public static void Print(string text, bool chatOnly = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Each line becomes its own chat or console entry.
            foreach (string line in text.Split('\n'))
            {
                // Failures in chat or console output are swallowed, so printing never throws into
                // its caller.
                try { if (Chat.instance != null) Chat.instance.AddString(line); } catch { }
                if (!chatOnly)
                {
                    try { if (Console.instance != null) Console.instance.AddString(line); } catch { }
                }
            }
        }

        public static string SendCommand(string text)
        {
            // Returns an error text when offline and null once sent. BlotCommand prints only a
            // non-null result.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return "Not connected to a world.";
            var pkg = new ZPackage();
            pkg.Write(text);
            Net.ToServer(Net.Command, pkg);
            return null;
        }

        // --- lever line --------------------------------------------------------

        public static string LeverText()
        {
            // Returns an empty string before any state arrives, so the game's hover text is left
            // unchanged.
            if (!S.Received) return "";
            var sb = new StringBuilder();
            sb.Append($"\n<color=#E0C078>Blot</color> - pool {S.Pool}");
            for (int i = 0; i < S.Rites.Count; i++)
            {
                var r = S.Rites[i];
                bool ready = string.IsNullOrEmpty(r.Blocker);
                // With the gate open, progress is capped at the cost. For example, pool 30 and
                // cost 50 shows "30/50", and pool 80 with a blocker still present shows "50/50".
                sb.Append("  |  " + r.Name + " " + (ready ? "<color=#7CFC7C>ready</color>"
                    : (r.GateOpen ? $"{System.Math.Min(S.Pool, r.Cost)}/{r.Cost}" : "sealed")));
            }
            // The daily line appears only when the server reports a positive cap.
            if (S.CapPoints > 0) sb.Append($"\nYour offerings today: {S.CapUsed}/{S.CapPoints}");
            bool nonClassic = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();
            sb.Append(nonClassic ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] Rites"
                                 : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Rites");
            // Localize resolves the $KEY_ tokens into the player's bound keys.
            return Localization.instance != null ? Localization.instance.Localize(sb.ToString()) : sb.ToString();
        }

        /// Appends the lever line to incinerator hover text, and takes over the switch's use.
        [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.GetLeverHoverText))]
        private static class Patch_LeverHover
        {
            private static void Postfix(ref string __result)
            {
                // If building the text throws, the original hover text is kept.
                try { __result += LeverText(); }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        private static class Patch_SwitchInteract
        {
            /// An alt use of the lever opens the Rites window; a plain use or a hold still
            /// burns, and a non-lever switch is untouched.
            private static bool Prefix(Switch __instance, bool hold, bool alt, ref bool __result)
            {
                try
                {
                    // Only switches under an Incinerator are taken over.
                    var incinerator = __instance.GetComponentInParent<Incinerator>();
                    if (incinerator == null) return true;
                    // A hold never opens the window. Either the alt flag or a held Alt key does.
                    bool wantsRites = !hold && (alt || ZInput.GetKey(KeyCode.LeftAlt, true)
                                      || ZInput.GetKey(KeyCode.RightAlt, true));
                    if (!wantsRites) return true;
                    BlotGui.OpenRites();
                    __result = true;
                    // Returning false skips the game's Interact, and __result true reports the use
                    // as handled.
                    return false;
                }
                catch { return true; }
            }
        }
    }
}
