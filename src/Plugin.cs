/*
 * Starts the mod when BepInEx loads it. Awake stores the logger, detaches and hides the plugin
 * object, binds the config, creates the two network events and then applies the Harmony patches.
 * Settings.Bind runs before the patches are applied, so a patched method that reads
 * Settings.FuseKey finds its entry already created.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>Entry point of the mod. BepInEx creates this class when the mod is loaded.</summary>
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "shrinkingcart";
        public const string Name = "ShrinkingCart";
        public const string Version = "1.0.0";

        /// <summary>Log channel that writes into the BepInEx console and its log file.</summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            // Detach and hide the plugin's object so scene cleanups can never destroy the mod.
            transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            Settings.Bind(Config);      // the options from the BepInEx config file
            Fusion.RegisterNetworkEvents(); // the events for fusing in multiplayer

            // PatchAll applies every [HarmonyPatch] class in this assembly: RegisterPatch,
            // TruckSpotPatch and FuseInputPatch.
            new Harmony(Guid).PatchAll();

            // This check only logs a warning, and both mods keep running.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ka.cartfusion"))
                Log.LogWarning("CartFusion is also installed. Both mods change the cart pool - disable one of them.");

            Log.LogInfo($"ShrinkingCart {Version} loaded.");
        }

    }
}
