/*
 * Jobs 6 and 7: valuables shrink in a spawned Shrinking C.A.R.T. and grow back once out, and the
 * truck list puts Shrinking carts first with spots cloned for them.
 */
using System.Linq;
using BepInEx.Logging;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace ShrinkingCart.Tests
{
    public class ShrinkTests
    {
        [Fact]
        public void ValuablesInTheCartShrinkNotBelowTheMinimumAndGrowBackOnceOut()
        {
            Host.Level(0, 0);
            // The cart is spawned through REPOLib at the origin, and a point half a unit up counts
            // as inside its zone.
            GameObject cart = Items.SpawnItem(CartItem.Shrinking, Vector3.zero, Quaternion.identity);
            Vector3 inside = Vector3.up * 0.5f;
            var vase = Game.SpawnValuable("Vase", inside, 0.5f);
            var figure = Game.SpawnValuable("Figure", inside, 0.2f);
            var cube = Game.SpawnValuable("Cube", inside, 0.5f, true);
            // A plain PhysGrabObject that is not a valuable, used to show that non-valuables are
            // never scaled.
            var crate = new GameObject("Crate").AddComponent<PhysGrabObject>();
            crate.transform.position = inside;
            Engine.Run(50);
            // A spawned Shrinking cart has Purple as the colour of its first renderer material.
            Assert.Equal(Fusion.Purple, cart.transform.GetComponentInChildren<MeshRenderer>(true).materials[0].GetColor("_Color"));
            // The vase shrinks to the 0.5 factor, the figure stops at 0.75, and the flagged cube
            // and the crate keep scale 1.
            Assert.Equal(0.5f, vase.transform.localScale.x, 3);
            Assert.Equal(0.75f, figure.transform.localScale.x, 3);
            Assert.Equal(1f, cube.transform.localScale.x, 3);
            Assert.Equal(1f, crate.transform.localScale.x, 3);

            vase.transform.position += new Vector3(0f, 0f, 0.85f);   // out of the zone, within the margin
            Engine.Run(50);
            // Still within the margin, the vase stays shrunk.
            Assert.Equal(0.5f, vase.transform.localScale.x, 3);
            // Moved 1.05 along z in total, the vase leaves the margin, grows back to 1, and loses
            // its ShrunkValuable component.
            vase.transform.position += new Vector3(0f, 0f, 0.2f);
            Engine.Run(50);
            Assert.Equal(1f, vase.transform.localScale.x, 3);
            Assert.Null(vase.GetComponent<ShrunkValuable>());
        }

        [Fact]
        public void TheTruckListPutsShrinkingCartsFirstAndStacksClonedSpots()
        {
            Host.Level(1, 0, 1);
            // Two Shrinking carts are bought next to the level's normal cart.
            Game.Buy(CartItem.ShrinkingName);
            Game.Buy(CartItem.ShrinkingName);
            ItemManager.instance.GetPurchasedItems();
            // Shrinking carts come first in the purchased list and the normal cart comes last.
            Assert.Equal(new[] { CartItem.ShrinkingName, CartItem.ShrinkingName, Game.CartName },
                ItemManager.instance.purchasedItems.Select(i => i.name));
            // The one existing spot at y 0 is cloned twice, with each clone stacked 1.2 above the
            // previous one.
            Assert.Equal(new[] { 0f, 1.2f, 2.4f }, ItemManager.instance.itemVolumes.Select(v => v.transform.position.y));
        }

        [Fact]
        public void WithoutSpotsItWarnsAndOnAClientNothingChanges()
        {
            Host.Level(1, 0, 0);
            Game.Buy(CartItem.ShrinkingName);
            ItemManager.instance.GetPurchasedItems();
            // With no spot to clone, the last log line is the warning and no volumes are created.
            Assert.Contains("No cart spot found", ManualLogSource.Lines.Last());
            Assert.Empty(ItemManager.instance.itemVolumes);

            Game.LoadLevel(0, 1);
            // On a client the list is left as it was: the normal cart stays first and the single
            // volume is not cloned.
            Host.JoinRoomAsClient();
            ItemManager.instance.GetPurchasedItems();
            Assert.Equal(Game.CartName, ItemManager.instance.purchasedItems[0].name);
            Assert.Single(ItemManager.instance.itemVolumes);
        }
    }
}
