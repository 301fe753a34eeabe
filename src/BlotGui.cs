/*
 * Drives two windows from BlotClient.S on every frame in Tick: the Rites window while _ritesOpen
 * is set, and the vote panel while VoteVisible holds. Each panel is created on demand and rebuilt
 * only when S is a different instance, when the confirm selection changed, or, for the vote panel,
 * after a second for the countdown. Performing a rite takes two clicks: Perform marks the row in
 * _confirm, and Confirm sends the command and closes the window. While the Rites window is open,
 * input is blocked through GUIManager, and Harmony patches keep Escape and player movement from
 * reaching the game.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Blot
{
    /// The two windows Blot opens itself. The Rites window opens from the incinerator's
    /// lever and closes with Escape; the vote window rides along whenever a vote is open and
    /// this player may vote.
    internal static class BlotGui
    {
        private static bool _ritesOpen;
        /// <summary>
        /// The row index awaiting confirmation, or -1 for none.
        /// </summary>
        private static int _confirm = -1;
        /// <summary>
        /// The vote id hidden by Later or by a cast ballot. A vote with a new id shows again.
        /// </summary>
        private static int _dismissedVote = -1;

        private static GameObject _rites;
        private static GameObject _vote;
        /// <summary>
        /// The state instance last rendered. Setting it to null forces a rebuild even when S is
        /// unchanged.
        /// </summary>
        private static object _ritesBuiltFor;
        /// <summary>
        /// Starts at -2, a value _confirm never takes.
        /// </summary>
        private static int _ritesBuiltConfirm = -2;
        private static object _voteBuiltFor;
        private static float _voteBuiltAt;
        /// <summary>
        /// Mirrors the last value passed to GUIManager.BlockInput.
        /// </summary>
        private static bool _blocked;

        public static void OpenRites() { _ritesOpen = true; _confirm = -1; _ritesBuiltFor = null; }
        /// <summary>
        /// Unlike CloseRites, this also hides the vote panel and releases input at once.
        /// </summary>
        public static void CloseAll() { _ritesOpen = false; Destroy(ref _rites); Destroy(ref _vote); SetBlock(false); }
        /// <summary>
        /// Input stays blocked until the next Tick, which calls SetBlock(false).
        /// </summary>
        private static void CloseRites() { _ritesOpen = false; Destroy(ref _rites); }

        public static bool Blocking => _ritesOpen;

        private static bool VoteVisible
        {
            get
            {
                var s = BlotClient.S;
                // Example: vote 7 is open and this player may vote but pressed Later, so
                // _dismissedVote is 7 and the panel hides; vote 8 would show.
                return s.VoteOpen && s.CanVote && !s.HaveVoted && _dismissedVote != s.VoteId;
            }
        }

        public static void Tick()
        {
            // A headless server has no UI.
            if (BlotPlugin.IsHeadless) return;
            if (Player.m_localPlayer == null || !UiKit.Ready)
            {
                // CloseAll runs only while something is still up, not on every frame.
                if (_rites != null || _vote != null || _blocked) CloseAll();
                return;
            }

            if (_ritesOpen)
            {
                if (_rites == null)
                {
                    _rites = UiKit.Panel("BlotRites", 560, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero);
                    _ritesBuiltFor = null;
                }
                // Rebuilds on new server state or on a change to the confirm selection.
                if (_ritesBuiltFor != BlotClient.S || _ritesBuiltConfirm != _confirm) BuildRites();
            }
            else
            {
                Destroy(ref _rites);
            }

            if (VoteVisible)
            {
                if (_vote == null)
                {
                    _vote = UiKit.Panel("BlotVote", 400, new Vector2(1f, 0.75f), new Vector2(1f, 1f), new Vector2(-40, 0));
                    _voteBuiltFor = null;
                }
                // Also rebuilds once a second, so the countdown text advances between server
                // updates.
                if (_voteBuiltFor != BlotClient.S || Time.time - _voteBuiltAt > 1f) BuildVote();
            }
            else
            {
                Destroy(ref _vote);
            }

            SetBlock(Blocking);
        }

        private static void SetBlock(bool block)
        {
            // GUIManager is called only when the block state changes.
            if (block == _blocked) return;
            _blocked = block;
            try { GUIManager.BlockInput(block); } catch { }
        }

        private static void Destroy(ref GameObject go)
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            // Nulling the reference lets callers see the panel as gone at once, although Unity
            // finishes the destroy later in the frame.
            go = null;
        }

        // --- rites window ------------------------------------------------------

        private static void BuildRites()
        {
            var s = BlotClient.S;
            // Records what this build reflects, so Tick can skip identical rebuilds.
            _ritesBuiltFor = s;
            _ritesBuiltConfirm = _confirm;
            UiKit.Clear(_rites);
            var t = _rites.transform;
            UiKit.Header(t, "Rites of the Blot");

            // Without state, the window shows only a message and a Close button.
            if (!s.Received) { UiKit.Body(t, "No word from the server yet."); UiKit.Button(t, "Close", CloseRites, true, 0); return; }

            UiKit.Body(t, $"Pool {UiKit.Orange(s.Pool.ToString())}    Offered {s.Offered}");
            UiKit.Small(t, $"Your offerings: {s.MyOffered}{(s.CapPoints > 0 ? $", {s.CapUsed}/{s.CapPoints} today" : "")}");
            UiKit.Space(t, 8);

            for (int i = 0; i < s.Rites.Count; i++)
            {
                var r = s.Rites[i];
                // A per-iteration copy, because a lambda capturing i would see its final value.
                int index = i;
                bool ready = string.IsNullOrEmpty(r.Blocker);
                var row = UiKit.Row(t, 8);
                UiKit.Grow(UiKit.Body(row, $"{UiKit.Orange(r.Name)}  -  cost {r.Cost}\n{(ready ? "Ready" : UiKit.Grey(r.Blocker))}"));
                // No rite can be started while another vote is open.
                bool canAct = ready && !s.VoteOpen;
                if (_confirm == index)
                {
                    UiKit.Button(row, "Confirm", delegate
                    {
                        // Sends the rite name lower-cased, and the server parses it.
                        BlotClient.SendCommand("blot rite " + r.Name.ToLowerInvariant());
                        _confirm = -1;
                        CloseRites();
                    }, canAct, 130);
                }
                else
                {
                    // Only sets _confirm. The differing _ritesBuiltConfirm makes the next Tick
                    // rebuild with Confirm on this row.
                    UiKit.Button(row, "Perform", delegate { _confirm = index; }, canAct, 130);
                }
                if (_confirm == index)
                    UiKit.Small(t, $"If the vote passes this spends {r.Cost} of the pool ({s.Pool}).");
            }

            UiKit.Space(t, 8);
            if (s.Blessings.Count == 0) UiKit.Small(t, UiKit.Grey("No blessing is upon the realm."));
            foreach (var b in s.Blessings)
                UiKit.Small(t, $"Blessing: {b.Name} - {b.Effect}, {BlotServer.Format(b.SecondsLeft)} left");
            if (s.VoteOpen)
                UiKit.Small(t, $"Vote on {s.VoteRite}: {s.VoteYes} yes / {s.VoteNo} no of {s.VoteEligible}");

            UiKit.Space(t, 10);
            var rule = UiKit.Row(t, 8);
            UiKit.Grow(UiKit.Small(rule, UiKit.Grey("Esc to close")));
            UiKit.Button(rule, "Close", CloseRites, true, 130);
        }

        // --- vote banner --------------------------------------------------------

        private static void BuildVote()
        {
            var s = BlotClient.S;
            _voteBuiltFor = s;
            _voteBuiltAt = Time.time;
            UiKit.Clear(_vote);
            var t = _vote.transform;
            UiKit.Header(t, "Rite vote");
            UiKit.Body(t, $"{s.VoteProposer} proposes {UiKit.Orange(s.VoteRite)}.\nIt spends {VoteCost(s)} of the pool ({s.Pool}).");
            // Example: VoteSeconds 30 received 12 s ago shows 18 s. The value is clamped at 0 and
            // rounded to whole seconds.
            UiKit.Small(t, $"{s.VoteYes} yes / {s.VoteNo} no of {s.VoteEligible} - {Math.Max(0, s.VoteSeconds - (Time.time - s.ReceivedAt)):0} s");
            var row = UiKit.Row(t, 8);
            UiKit.Button(row, "Yes", delegate { Cast(true); }, true, 104);
            UiKit.Button(row, "No", delegate { Cast(false); }, true, 104);
            // Hides this vote id only.
            UiKit.Button(row, "Later", delegate { _dismissedVote = s.VoteId; }, true, 104);
        }

        private static int VoteCost(BlotClient.ClientState s)
        {
            // Returns the cost of the first rite whose name matches exactly, or 0 if none does.
            foreach (var r in s.Rites) if (r.Name == s.VoteRite) return r.Cost;
            return 0;
        }

        private static void Cast(bool yes)
        {
            var pkg = new ZPackage();
            // Writes the vote id, then the choice, in the order the server reads them.
            pkg.Write(BlotClient.S.VoteId);
            pkg.Write(yes);
            Net.ToServer(Net.Vote, pkg);
            // A ballot cast is not a ballot waiting to be cast.
            _dismissedVote = BlotClient.S.VoteId;
        }

        // --- modal capture ------------------------------------------------------

        /// While the Rites window is open it owns the screen: Escape closes it and the game's
        /// own menu stays down, and the player cannot walk off with the keyboard.
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        private static class Patch_MenuUpdate
        {
            private static bool Prefix()
            {
                try
                {
                    // Escape closes the window, and skipping Menu.Update keeps the game menu from
                    // opening on the same key press.
                    if (Blocking && ZInput.GetKeyDown(KeyCode.Escape, true)) { CloseRites(); return false; }
                    return true;
                }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class Patch_PlayerTakeInput
        {
            /// <summary>
            /// While blocking, the player takes no input.
            /// </summary>
            private static void Postfix(ref bool __result) { if (Blocking) __result = false; }
        }

        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
        private static class Patch_ControllerTakeInput
        {
            private static void Postfix(ref bool __result) { if (Blocking) __result = false; }
        }
    }
}
