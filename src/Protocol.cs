using System;
using System.Collections.Generic;
using UnityEngine;

namespace Blot
{
    // A person as the server sees them. "Account" is what a character belongs to for Blot's purposes and is
    // an empty string for someone without a stable identity.
    public class Who
    {
        public long Uid;
        public bool IsHost;
        public ZNetPeer Peer;
        /// <summary>
        /// An empty Account marks someone without a stable identity and is never null.
        /// </summary>
        public string Account = "";
        public string Name = "";

        // The peer's internal uid changes every time someone connects, so everything kept for a player goes
        // through the ID the game itself also uses for the player: it is saved with the character, so it
        // survives reconnects without changing.
        public long PlayerId
        {
            get
            {
                // The host has no peer of its own, and gets 0 before its character exists.
                if (IsHost) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                if (Peer == null) return 0L;
                try
                {
                    // The ID stored on the character's ZDO comes first; without a character, a
                    // loaded ZDO or a non-zero value, the peer's own ID is used.
                    if (!Peer.m_characterID.IsNone())
                    {
                        var z = ZDOMan.instance.GetZDO(Peer.m_characterID);
                        if (z != null)
                        {
                            var id = z.GetLong(ZDOVars.s_playerID);
                            if (id != 0L) return id;
                        }
                    }
                }
                catch {}
                return Peer.m_playerID;
            }
        }

        public Vector3 Position
        {
            get
            {
                // Same order as PlayerId: the character's ZDO first, then the peer's reference
                // position.
                if (IsHost) return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                if (Peer == null) return Vector3.zero;
                try
                {
                    if (!Peer.m_characterID.IsNone())
                    {
                        var z = ZDOMan.instance.GetZDO(Peer.m_characterID);
                        if (z != null) return z.GetPosition();
                    }
                }
                catch {}
                return Peer.GetRefPos();
            }
        }
    }

    // The account a peer belongs to. On the listen game the host is a routed RPC peer with no socket at all,
    // so the host is recognised by its uid which equals ZRoutedRpc's own id.
    internal static class Accounts
    {
        // Drops a leading "Steam_" prefix so IDs from different sources compare equal.
        public static string Normalize(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            id = id.Trim();
            // 6 is the length of "Steam_", matched in any case, e.g. "steam_123" and "123" both
            // give "123".
            return id.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? id.Substring(6) : id;
        }

        public static string OfPeer(ZNetPeer peer)
        {
            // A peer without a socket, or whose host name cannot be read, has no account.
            try { return peer?.m_socket != null ? Normalize(peer.m_socket.GetHostName()) : ""; }
            catch { return ""; }
        }

        public static string Local()
        {
            try { return Normalize(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString()); }
            catch { return ""; }
        }

        public static bool IsLocalHost => ZNet.instance != null && ZNet.instance.IsServer() && !BlotPlugin.IsHeadless;

        public static Who FromSender(long sender)
        {
            if (ZNet.instance == null) return null;
            if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id)
            {
                // On a headless server the server's own id belongs to no player.
                if (!IsLocalHost) return null;
                return new Who { Account = Local(), Name = Game.instance != null ? Game.instance.GetPlayerProfile().GetName() : "Host", Uid = sender, IsHost = true };
            }
            var peer = ZNet.instance.GetPeer(sender);
            return peer != null ? FromPeer(peer) : null;
        }

        public static Who FromPeer(ZNetPeer peer) =>
            new Who { Account = OfPeer(peer), Name = peer.m_playerName ?? "", Uid = peer.m_uid, Peer = peer };

        // Everyone currently in the world: remote characters and, on the listen game, the host's own character.
        public static List<Who> Online()
        {
            var list = new List<Who>();
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return list;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null && peer.IsReady() && !peer.m_characterID.IsNone())
                    list.Add(FromPeer(peer));
            if (IsLocalHost && Player.m_localPlayer != null && ZRoutedRpc.instance != null)
                list.Add(FromSender(ZRoutedRpc.instance.m_id));
            return list;
        }

        public static Who FindOnline(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return null;
            query = query.Trim();
            foreach (var w in Online())
                if (w.Account == Normalize(query) || string.Equals(w.Name, query, StringComparison.OrdinalIgnoreCase))
                    return w;
            return null;
        }

        // The account a Player belongs to: the local player's own, any other found through the server's
        // player list by character ID.
        public static string OfPlayer(Player player)
        {
            if (player == null || ZNet.instance == null) return "";
            // Only the local player's account can be read from the platform; the others come from
            // the player list.
            if (player == Player.m_localPlayer) return Local();
            try
            {
                var id = player.GetZDOID();
                foreach (var info in ZNet.instance.GetPlayerList())
                    if (info.m_characterID == id) return Normalize(info.m_userInfo.m_id.ToString());
            }
            catch {}
            return "";
        }
    }
}
