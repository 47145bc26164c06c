/*
 * Does the host game's part for the tests, once for all of them: starts the stand-in game with a
 * fresh config folder and lets the BepInEx stand-in load the plug-ins of the test folder, among
 * them the mod, REPOLib and a plug-in with the id of the other cart mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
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

        /// <summary>A new singleplayer run with the C.A.R.T.s bought, and a level with some of them in it.</summary>
        internal static List<PhysGrabCart> Level(int bought, int inLevel, int cartSpots = 2)
        {
            Start();
            PhotonNetwork.CurrentRoom = null;
            StatsManager.instance.RunStartStats();
            for (int i = 0; i < bought; i++)
                Game.Buy(Game.CartName);
            return Game.LoadLevel(inLevel, cartSpots);
        }

        /// <summary>Makes a room of a master and the local player as its client; returns the master.</summary>
        internal static Player JoinRoomAsClient()
        {
            var master = new Player("Master");
            PhotonNetwork.LocalPlayer = new Player("Client");
            PhotonNetwork.CurrentRoom = new Room(master, PhotonNetwork.LocalPlayer);
            return master;
        }
    }
}
