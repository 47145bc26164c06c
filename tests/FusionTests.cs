/*
 * Jobs 4 and 5: the hint and key on a held cart, and fusing four carts on the master, in
 * singleplayer or on a client's request.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ShrinkingCart.Tests
{
    public class FusionTests
    {
        private static Dictionary<string, int> Purchased => StatsManager.instance.itemsPurchased;
        /// <summary>
        /// Only shrinking carts on active objects are counted, because FindObjectsByType skips
        /// inactive ones.
        /// </summary>
        private static int ShrinkingCarts => Object.FindObjectsByType<ShrinkingCartBehaviour>(FindObjectsSortMode.None).Length;

        [Fact]
        public void AHeldCartShowsTheHintAndTheKeyFusesWhileNoTextInputIsActive()
        {
            var carts = Host.Level(4, 4);
            carts[0].GetComponent<PhysGrabObject>().grabbedLocal = true;
            // While a text input is active, the F press must be ignored. After two frames the hint
            // is shown, but all four purchases remain.
            SemiFunc.textInputActive = true;
            UnityInput.Current.Press(KeyCode.F);
            Engine.Run(2);
            Assert.Equal("[F] FUSE 4 C.A.R.T.s", ItemInfoExtraUI.instance.text);
            Assert.Equal(4, Purchased[Game.CartName]);
            SemiFunc.textInputActive = false;
            UnityInput.Current.Press(KeyCode.F);
            Engine.Run(15);
            Assert.Equal(0, Purchased[Game.CartName]);
            Assert.Equal(1, ShrinkingCarts);
        }

        [Fact]
        public void WithFewerThanFourBoughtTheGamesOwnMessageShows()
        {
            var carts = Host.Level(3, 3);
            carts[0].GetComponent<PhysGrabObject>().grabbedLocal = true;
            Engine.Run(1);
            Assert.StartsWith("C.A.R.T. (", ItemInfoExtraUI.instance.text);
        }

        [Fact]
        public void TheNearestFourAreFusedAndTheShopEntriesOfOtherCartsInTheLevelStay()
        {
            // There are seven bought and five in the level. Requesting with the fifth cart fuses
            // it and carts 1 to 3, while the first cart survives. Four of the seven shop entries
            // and four of the purchase totals go, and the spawn is still pending right after the
            // request.
            var carts = Host.Level(7, 5);
            Fusion.Request(carts[4]);
            Assert.True(carts[0] != null);
            Assert.All(carts.Skip(1), cart => Assert.True(cart == null));
            Assert.Equal(new[] { "Item Cart Medium/1", "Item Cart Medium/6", "Item Cart Medium/7" }, StatsManager.instance.item.Keys);
            Assert.Equal(3, StatsManager.instance.itemsPurchasedTotal[Game.CartName]);
            Assert.Equal(1, Purchased[CartItem.ShrinkingName]);
            Assert.Equal(0, ShrinkingCarts);
            Engine.Run(15);
            Assert.Equal(1, ShrinkingCarts);
            Assert.EndsWith("4 C.A.R.T.s fused into a SHRINKING C.A.R.T.!", SemiFunc.FocusTexts.Last());
        }

        [Fact]
        public void CartsMissingInTheLevelAreTakenFromTheShopEntries()
        {
            // Only two carts are in the level, so two of the five shop entries make up the four.
            // Only entry 5 is left.
            var carts = Host.Level(5, 2);
            Fusion.Request(carts[0]);
            Assert.Equal(new[] { "Item Cart Medium/5" }, StatsManager.instance.item.Keys);
        }

        [Fact]
        public void AValuableInACartRefusesTheFusionAndChangesNothing()
        {
            var carts = Host.Level(4, 4);
            // The valuable is placed half a unit above the fourth cart, so that cart is not empty
            // and the request must change no count, entry or cart.
            Game.SpawnValuable("Vase", carts[3].transform.position + Vector3.up * 0.5f, 0.3f);
            Engine.Run(1);
            Fusion.Request(carts[0]);
            Engine.Run(15);
            Assert.EndsWith("Empty your C.A.R.T.s before fusing them!", SemiFunc.FocusTexts.Last());
            Assert.Equal(4, Purchased[Game.CartName]);
            Assert.Equal(4, StatsManager.instance.item.Count);
            Assert.All(carts, cart => Assert.True(cart != null));
            Assert.Equal(0, ShrinkingCarts);
        }

        [Fact]
        public void NothingSpawnsWhenTheLevelChangesWithinTheDelay()
        {
            var carts = Host.Level(4, 4);
            Fusion.Request(carts[0]);
            // Loading a level right after the request, within the spawn delay, must leave no
            // shrinking cart behind.
            Game.LoadLevel(0, 2);
            Engine.Run(15);
            Assert.Equal(0, ShrinkingCarts);
        }

        [Fact]
        public void AClientsRequestIsFusedByTheMasterAndTheResultComesBack()
        {
            var carts = Host.Level(4, 4);
            Host.JoinRoomAsClient();
            // Clearing first leaves only this request's messages. With no frame run, both the
            // master's and the client's messages must appear during the Request call itself,
            // master first.
            SemiFunc.FocusTexts.Clear();
            Fusion.Request(carts[0]);
            Assert.Equal(new[] { "Master: 4 C.A.R.T.s fused into a SHRINKING C.A.R.T.!", "Client: 4 C.A.R.T.s fused into a SHRINKING C.A.R.T.!" },
                SemiFunc.FocusTexts);
        }
    }
}
