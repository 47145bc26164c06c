/*
 * Job 3: each run start registers the Shrinking C.A.R.T. once, cloned from the normal one; without
 * the normal cart, or when REPOLib refuses it, the mod stays inactive and tries again later.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Xunit;

namespace ShrinkingCart.Tests
{
    public class RegisterTests
    {
        /// <summary>
        /// Shortcut to the live item dictionary, which these tests change directly to set up
        /// failures.
        /// </summary>
        private static Dictionary<string, Item> Dictionary => StatsManager.instance.itemDictionary;

        public RegisterTests()
        {
            Host.Start();
            // Clearing CartItem.Shrinking and removing its dictionary entry puts every fact back
            // in the unregistered state, even if an earlier test registered the cart.
            CartItem.Shrinking = null;
            Dictionary.Remove(CartItem.ShrinkingName);
        }

        [Fact]
        public void ARunStartRegistersTheClonedCartOnce()
        {
            StatsManager.instance.RunStartStats();
            Item item = CartItem.Shrinking;
            Assert.Same(item, Dictionary[CartItem.ShrinkingName]);
            // The clone keeps the normal cart's itemVolume.
            Assert.Equal(Dictionary[Game.CartName].itemVolume, item.itemVolume);
            Assert.NotNull(item.prefab.Prefab.GetComponent<ShrinkingCartBehaviour>());
            Assert.Same(item, item.prefab.Prefab.GetComponent<ItemAttributes>().item);
            // The cloned prefab stays inactive in the hierarchy.
            Assert.False(item.prefab.Prefab.activeInHierarchy);
            // A second run start must leave the same Item in place, which shows that registration
            // happens only once.
            StatsManager.instance.RunStartStats();
            Assert.Same(item, CartItem.Shrinking);
        }

        [Fact]
        public void WithoutTheNormalCartOrWhenRefusedItStaysInactiveUntilALaterRunStart()
        {
            Item normal = Dictionary[Game.CartName];
            // With the normal cart removed there is nothing to clone, so the run start only logs
            // that it is missing.
            Dictionary.Remove(Game.CartName);
            StatsManager.instance.RunStartStats();
            Assert.Null(CartItem.Shrinking);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("'Item Cart Medium' not found"));

            Dictionary[Game.CartName] = normal;
            // An entry already sits under the Shrinking name, and this leads to the refusal logged
            // below while CartItem.Shrinking stays null.
            Dictionary[CartItem.ShrinkingName] = normal;
            StatsManager.instance.RunStartStats();
            Assert.Null(CartItem.Shrinking);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("REPOLib could not register"));

            // Once that name is free, a later run start succeeds, so an earlier failure does not
            // stop the retry.
            Dictionary.Remove(CartItem.ShrinkingName);
            StatsManager.instance.RunStartStats();
            Assert.NotNull(CartItem.Shrinking);
        }
    }
}
