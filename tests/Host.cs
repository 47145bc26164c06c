/*
 * Does the host game's part for the tests, once for all of them: starts the stand-in game with a
 * fresh config folder and lets the BepInEx stand-in load the plug-ins of the test folder, among
 * them the mod, REPOLib and a plug-in with the id of the other cart mod.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShrinkingCart.Tests
{
    /// <summary>A plug-in with the id of the other cart mod, which the mod warns about.</summary>
    [BepInPlugin("ka.cartfusion", "CartFusion", "1.0.0")]
    public class OtherCartMod : BaseUnityPlugin
    {
    }

    internal static class Host
    {
        private static bool started;

        internal static void Start()
        {
            if (started)
                return;
            started = true;
            if (Directory.Exists(Paths.ConfigPath))
                Directory.Delete(Paths.ConfigPath, true);
            Game.Start();
            Chainloader.Start(AppContext.BaseDirectory);
        }
    }
}
