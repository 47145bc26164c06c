/*
 * Job 2: the shrink percentage and fuse key come from the config file, and in multiplayer the
 * master's percentage, published to the room, is the one a client uses.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace ShrinkingCart.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheMastersPublishedPercentageIsTheOneAClientUses()
        {
            Host.Level(0, 0);
            // With the default 50 percent the factor is 0.5.
            Assert.Equal(0.5f, Settings.ScaleFactor, 3);
            // JoinRoomAsClient returns the master player, and swapping it into LocalPlayer lets
            // this process publish as the master.
            var master = Host.JoinRoomAsClient();
            var client = PhotonNetwork.LocalPlayer;
            PhotonNetwork.LocalPlayer = master;
            Settings.PublishToRoom();
            Assert.Equal(0.5f, Settings.ScaleFactor, 3);
            // The percentage goes into the room properties under "ShrinkingCart.Pct" as the
            // integer 50.
            Assert.Equal(50, PhotonNetwork.CurrentRoom.CustomProperties["ShrinkingCart.Pct"]);
            // Changing the room value does not affect the master, which keeps its own configured
            // 0.5.
            PhotonNetwork.CurrentRoom.CustomProperties["ShrinkingCart.Pct"] = 95;
            Assert.Equal(0.5f, Settings.ScaleFactor, 3);
            // Back as the client, the factor follows the room's 95 and comes out as 0.1.
            PhotonNetwork.LocalPlayer = client;
            Assert.Equal(0.1f, Settings.ScaleFactor, 3);
        }

        [Fact]
        public void AnEditedConfigFileIsReadBack()
        {
            Host.Level(0, 0);
            string path = Path.Combine(Paths.ConfigPath, "shrinkingcart.cfg");
            string original = File.ReadAllText(path);
            // The defaults are replaced in the file text so that Bind has to read them back from
            // disk.
            File.WriteAllText(path, original.Replace("ShrinkPercentage = 50", "ShrinkPercentage = 75").Replace("FuseKey = F", "FuseKey = G"));
            try
            {
                Settings.Bind(new ConfigFile(path, true));
                // A 75 percent shrink gives 0.25.
                Assert.Equal(0.25f, Settings.ScaleFactor, 3);
                Assert.Equal(KeyCode.G, Settings.FuseKey);
            }
            finally
            {
                // The finally block restores the file and rebinds to the plugin's own Config, so
                // later tests again see 50 and F.
                File.WriteAllText(path, original);
                Settings.Bind(Chainloader.PluginInfos[Plugin.Guid].Instance.Config);
            }
        }
    }
}
