/*
 * Names the routed RPCs Blot sends between clients and the server and provides thin send helpers
 * for them. Registration runs from a Harmony postfix on ZNet.Awake. Each handler is wrapped so
 * that an exception gets logged instead of escaping into the game's networking code.
 */
using System;
using HarmonyLib;

namespace Blot
{
    // Routed RPCs between the clients and the server.
    internal static class Net
    {
        /// <summary>
        /// Handlers are matched by these strings, so both ends must use identical names.
        /// </summary>
        public const string Offering = "Blot_Offering";     // client -> server
        public const string Command = "Blot_Command";       // client -> server
        public const string Vote = "Blot_Vote";             // client -> server
        public const string State = "Blot_State";           // server -> client
        public const string Reply = "Blot_Reply";           // server -> client
        public const string Notice = "Blot_Notice";         // server -> one client or everyone: center + text

        /// <summary>
        /// Reports 0 while no routed RPC instance exists.
        /// </summary>
        public static long ServerId => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0L;

        public static void ToServer(string rpc, ZPackage pkg)
        {
            // Before networking is up, the message is dropped without any error.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, rpc, pkg);
        }

        public static void ToClient(long uid, string rpc, ZPackage pkg)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, rpc, pkg);
        }

        /// <summary>
        /// The payload is a bool followed by a string, and the receiving side must read it in that
        /// order.
        /// </summary>
        public static void NoticeTo(long uid, string text, bool center = true)
        {
            var pkg = new ZPackage();
            pkg.Write(center);
            // Null text is sent as an empty string, so the write always gets a value.
            pkg.Write(text ?? "");
            // Routed RPC treats target 0 as everybody, so uid 0 broadcasts the notice.
            if (uid == 0) ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Notice, pkg);
            else ToClient(uid, Notice, pkg);
        }

        // One registration routine, run once ZNet exists.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Patch_ZNet_Awake
        {
            /// <summary>
            /// If ZRoutedRpc.instance is still null here, Register throws, and the catch below logs
            /// that failure.
            /// </summary>
            private static void Postfix()
            {
                try { Register(); } catch (Exception e) { BlotPlugin.Log.LogError($"RPC registration failed: {e}"); }
            }
        }

        private static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // Every side registers all six handlers. Which ones actually fire depends on who sends
            // them.
            rpc.Register<ZPackage>(Offering, (sender, pkg) => Guard(() => BlotServer.OnOffering(sender, pkg)));
            rpc.Register<ZPackage>(Command, (sender, pkg) => Guard(() => BlotServer.OnCommand(sender, pkg)));
            rpc.Register<ZPackage>(Vote, (sender, pkg) => Guard(() => BlotServer.OnVote(sender, pkg)));
            rpc.Register<ZPackage>(State, (sender, pkg) => Guard(() => BlotClient.OnState(pkg)));
            rpc.Register<ZPackage>(Reply, (sender, pkg) => Guard(() => BlotClient.OnReply(pkg)));
            rpc.Register<ZPackage>(Notice, (sender, pkg) => Guard(() => BlotClient.OnNotice(pkg)));
        }

        // Registered handlers run inside the game's frame code; one bad packet must never take the game down.
        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { BlotPlugin.Log.LogError($"RPC handler: {e}"); }
        }
    }
}
