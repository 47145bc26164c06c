/*
 * Creates a second cart item by cloning the normal C.A.R.T.'s Item and prefab. The prefab copy
 * gets a ShrinkingCartBehaviour, and REPOLib registers the new item when a run's stats start.
 * CartItem.Shrinking stays null until registration succeeds, and the patches and Fusion check it
 * so they stay inactive until then. TruckSpotPatch runs on the master after the purchased list is
 * built. It moves Shrinking carts to the front of that list and clones truck cart spots when there
 * are fewer spots than carts of that volume.
 */
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>Keeps an artificial copy of the C.A.R.T. so the mod can add one as a second item.</summary>
    internal static class CartItem
    {
        /// <summary>Name of the real C.A.R.T. item.</summary>
        internal const string NormalName = "Item Cart Medium";
        /// <summary>Internal name of the artificial item.</summary>
        internal const string ShrinkingName = "Item Cart Shrinking";

        /// <summary>The registered item; null while the mod stays inactive.</summary>
        internal static Item Shrinking;

        /// <summary>Adds the Shrinking C.A.R.T. to the item pool. Runs once at the start of a run.</summary>
        internal static void Register()
        {
            // Once Shrinking is set, later run starts return here. After a failed attempt
            // Shrinking is still null, so the next run start tries again.
            if (Shrinking != null)
                return;

            // The copy keeps the normal item's fields and gets a prefab of its own.
            if (!StatsManager.instance.itemDictionary.TryGetValue(NormalName, out Item normal) ||
                normal.prefab.Prefab == null)
            {
                Plugin.Log.LogError($"'{NormalName}' not found. The game was probably updated; the mod stays inactive.");
                return;
            }

            // Inactive and hidden holder, so the copied prefab is never visible itself.
            GameObject container = new GameObject("ShrinkingCart Prefabs");
            // Children of an inactive object are inactive in the hierarchy, so the copied prefab's
            // scripts never start on the template itself. DontDestroyOnLoad keeps the template
            // across scene loads.
            container.SetActive(false);
            container.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(container);

            // The clone carries over the normal item's serialized fields, such as itemVolume,
            // which TruckSpotPatch later matches on.
            Item item = Object.Instantiate(normal);
            item.name = ShrinkingName;
            item.itemName = "SHRINKING C.A.R.T.";
            item.itemNameLocalized = null;
            item.hideFlags = HideFlags.HideAndDontSave;
            item.maxAmount = 10;
            item.maxAmountInShop = 0;   // not sold, only earned through fusing

            // Passing false for worldPositionStays keeps the prefab's local transform under the
            // container.
            GameObject prefab = Object.Instantiate(normal.prefab.Prefab, container.transform, false);
            prefab.name = ShrinkingName;
            prefab.AddComponent<ShrinkingCartBehaviour>();

            ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
            // The prefab's ItemAttributes must point at the new item. Otherwise its item name
            // would stay NormalName and IsNormalCart would match the copy.
            attributes.item = item;

            // Shrinking is assigned only after REPOLib accepts the item, so a failed registration
            // leaves every check on Shrinking == null in place.
            if (Items.RegisterItem(attributes) == null)
            {
                Plugin.Log.LogError("REPOLib could not register the Shrinking C.A.R.T.");
                return;
            }
            Shrinking = item;
            Plugin.Log.LogInfo("Shrinking C.A.R.T. registered.");
        }

        /// <summary>True for a normal C.A.R.T.</summary>
        internal static bool IsNormalCart(PhysGrabCart cart)
        {
            ItemAttributes attributes = cart.GetComponent<ItemAttributes>();
            // The copy's Item is named ShrinkingName, so Shrinking C.A.R.T.s never count as normal
            // carts for fusing or for the key hint.
            return attributes != null && attributes.item != null && attributes.item.name == NormalName;
        }
    }

    /// <summary>Registers the Shrinking C.A.R.T. once every item exists.</summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.RunStartStats))]
    static class RegisterPatch
    {
        /// <summary>
        /// Because this is a postfix, the game's itemDictionary is already filled when Register
        /// looks up the normal cart.
        /// </summary>
        static void Postfix() => CartItem.Register();
    }

    /// <summary>Puts an extra cart spot into the truck when a Shrinking C.A.R.T. is delivered.</summary>
    /// <remarks>
    /// When there are fewer cart spots than carts of that volume, extra spots are added
    /// above the existing ones.
    /// </remarks>
    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
    static class TruckSpotPatch
    {
        static void Postfix(ItemManager __instance)
        {
            // Only the master adjusts the truck list and spots, so clients return here.
            if (CartItem.Shrinking == null || SemiFunc.IsNotMasterClient())
                return;

            var purchased = __instance.purchasedItems;
            // The Shrinking C.A.R.T.s go to the very front of the list.
            int count = purchased.RemoveAll(i => i == CartItem.Shrinking);
            if (count == 0)
                return;

            for (int i = 0; i < count; i++)
                purchased.Insert(0, CartItem.Shrinking);

            var volume = CartItem.Shrinking.itemVolume;
            var spots = __instance.itemVolumes.FindAll(v => v.itemVolume == volume);
            int needed = purchased.FindAll(i => i.itemVolume == volume).Count;
            // Example: there are 2 spots of this volume and 3 listed items of this volume, 2 of
            // them Shrinking. Then needed is 3 and add = min(3 - 2, 2) = 1. The cap by count means
            // spots are only ever added for Shrinking carts.
            int add = Mathf.Min(needed - spots.Count, count);
            if (add <= 0)
                return;

            if (spots.Count == 0)
            {
                Plugin.Log.LogWarning("No cart spot found in the truck.");
                return;
            }

            for (int i = 0; i < add; i++)
            {
                ItemVolume source = spots[i % spots.Count];
                // Clones cycle through the existing spots and stack 1.2 units higher on each
                // round. With 2 spots, clones 0 and 1 sit 1.2 above the spots, and clones 2 and 3
                // sit 2.4 above them.
                Vector3 position = source.transform.position + Vector3.up * 1.2f * (1 + i / spots.Count);
                ItemVolume extra = Object.Instantiate(source, position,
                    source.transform.rotation, source.transform.parent);
                // The clone keeps the source's itemVolume, parent and rotation, so it counts as
                // another spot of the same volume.
                __instance.itemVolumes.Add(extra);
            }
            Plugin.Log.LogInfo($"Added {add} extra cart spot(s) in the truck.");
        }
    }
}
