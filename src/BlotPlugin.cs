/*
 * BepInEx entry point. Awake records the instance and logger, detects a headless server, binds
 * config, applies the attribute patches plus the offering capture patch, and registers the blot
 * console command. Update ticks the server, client and GUI in that order on every frame. Each tick
 * has its own try, so one failing does not stop the others.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Blot
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.seldavel.valheim.serverguard", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class BlotPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.seldavel.valheim.blot";
        public const string ModName = "Blot";
        public const string Version = "0.3.1";

        public static BlotPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }
        public static bool IsHeadless { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // A null graphics device means no rendering, and BlotGui.Tick then skips all UI. If
            // the query throws, the plugin assumes a game client.
            try { IsHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch { IsHeadless = false; }

            BlotConfig.Bind(Config);

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
            // PatchAll applies only attribute-driven patches, and the coroutine patch needs a
            // method lookup, so it is applied here by hand.
            OfferingCapture.Apply(_harmony);

            CommandManager.Instance.AddConsoleCommand(new BlotCommand());
            Log.LogInfo($"{ModName} {Version} loaded ({(IsHeadless ? "headless server" : "game client")}).");
        }

        private void Update()
        {
            try { BlotServer.Tick(); }
            catch (Exception ex) { Log.LogError($"Server tick: {ex}"); }
            try { BlotClient.Tick(); }
            catch (Exception ex) { Log.LogError($"Client tick: {ex}"); }
            try { BlotGui.Tick(); }
            catch (Exception ex) { Log.LogError($"GUI tick: {ex}"); }
        }

        private void OnDestroy()
        {
            // Saving comes first, while the patches are still in place. A failed save is logged
            // so that unpatching still happens.
            try { BlotServer.SaveAll(); } catch (Exception ex) { Log.LogError($"Final save: {ex}"); }
            // Removes only the patches registered under this plugin's Harmony id.
            _harmony?.UnpatchAll(Guid);
        }
    }
}
