/*
 * Turns four normal C.A.R.T.s into one Shrinking C.A.R.T. On the master or in singleplayer, a
 * request runs TryFuse directly; a client sends the held cart's PhotonView ID to the master
 * through a REPOLib networked event. TryFuse takes the nearest normal carts in the level and
 * refuses if any of them holds valuables. It then removes their shop entries, fills up with shop
 * entries of carts not standing in the level, and moves four purchases from the normal item to the
 * Shrinking one. Finally it destroys the picked carts and spawns the new cart after a delay, and
 * the master shows the outcome and relays it to the others as an int code.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>Fuses four normal C.A.R.T.s into one Shrinking C.A.R.T.</summary>
    internal static class Fusion
    {
        /// <summary>Normal carts needed for one fusion.</summary>
        internal const int CartsNeeded = 4;

        /// <summary>Color of the fusing highlight, also shown on the inventory slot.</summary>
        internal static readonly Color Purple = new Color(0.75f, 0.4f, 1f);

        /// <summary>
        /// InstanceName reads this field; its value is the key that TryFuse matches against
        /// StatsManager.item.
        /// </summary>
        private static readonly FieldInfo InstanceNameField =
            AccessTools.Field(typeof(ItemAttributes), "instanceName");

        private const int ResultFused = 0;     // the Shrinking C.A.R.T. reached the inventory
        private const int ResultNotEmpty = 1;  // a cart holds valuables, fusing refused

        private static NetworkedEvent requestEvent;  // from a client to the master: "please fuse"
        private static NetworkedEvent resultEvent;   // from the master to everyone: the new result

        /// <summary>Creates the two events. They must be made the same way on all clients.</summary>
        internal static void RegisterNetworkEvents()
        {
            // Plugin.Awake calls this once at load, before any request can be raised.
            requestEvent = new NetworkedEvent("ShrinkingCart Request", OnRequest);
            resultEvent = new NetworkedEvent("ShrinkingCart Result", OnResult);
        }

        /// <summary>Number of normal C.A.R.T.s purchased.</summary>
        internal static int OwnedCarts() => Purchased(CartItem.NormalName);

        /// <summary>Starts fusing with the cart the player is holding.</summary>
        internal static void Request(PhysGrabCart cart)
        {
            // The master, or a singleplayer game, fuses at once without a network round trip.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                TryFuse(cart);
                return;
            }
            // On a client the master decides, since it owns the shop and the carts.
            PhotonView view = cart.GetComponent<PhotonView>();
            // Only the ViewID int is sent, and OnRequest resolves it back to the cart on the
            // master.
            requestEvent.RaiseEvent(view.ViewID, NetworkingEvents.RaiseMasterClient, SendOptions.SendReliable);
        }

        private static void OnRequest(EventData data)
        {
            // The request is ignored on non-masters and when the payload is not an int.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !(data.CustomData is int viewId))
                return;
            PhotonView view = PhotonView.Find(viewId);
            // PhotonView.Find returns null when no view with that ID exists any more, and then
            // nothing happens.
            if (view != null)
                TryFuse(view.GetComponent<PhysGrabCart>());
        }

        /// <summary>Checks the conditions and carries out the fusion.</summary>
        private static void TryFuse(PhysGrabCart held)
        {
            // Any failing check returns without a message. OwnedCarts counts purchases, not carts
            // in the level, so four bought normal carts are required even when fewer stand in the
            // level.
            if (held == null || CartItem.Shrinking == null || !SemiFunc.RunIsLevel() ||
                !CartItem.IsNormalCart(held) || OwnedCarts() < CartsNeeded)
                return;

            // The normal carts nearest to the held one are fused; when fewer stand in the
            // level, the rest are taken from the inventory.
            Vector3 heldPosition = held.transform.position;
            // Only the yaw is kept, so the new cart spawns upright even if the held cart is
            // tilted.
            Quaternion heldRotation = Quaternion.Euler(0f, held.transform.eulerAngles.y, 0f);
            var carts = new List<PhysGrabCart>();
            foreach (var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
            {
                if (CartItem.IsNormalCart(cart))
                    carts.Add(cart);
            }
            // Sorting by squared distance gives the same order as plain distance. The held cart, a
            // normal cart at distance 0, comes first.
            carts.Sort((a, b) => (a.transform.position - heldPosition).sqrMagnitude
                .CompareTo((b.transform.position - heldPosition).sqrMagnitude));

            // The names are collected before the list is trimmed. This keeps the shop loop below
            // from picking entries of carts that stand in the level beyond the nearest four.
            var inLevel = new HashSet<string>();  // the carts in the level, by their shop names
            foreach (var cart in carts)
                inLevel.Add(InstanceName(cart));
            if (carts.Count > CartsNeeded)
                carts.RemoveRange(CartsNeeded, carts.Count - CartsNeeded);

            foreach (var cart in carts)
            {
                // A single cart with valuables aborts the whole fusion before anything is removed
                // or changed.
                if (CartContents.HasValuables(cart))
                {
                    Announce(ResultNotEmpty);
                    return;
                }
            }

            StatsManager stats = StatsManager.instance;
            // These counts are read before the changes, because the new values below are computed
            // from them.
            int owned = OwnedCarts();
            int ownedAll = PurchasedTotal(CartItem.NormalName);

            // Use up the shop list for the carts still to go.
            var chosen = new List<string>();
            foreach (var cart in carts)
                chosen.Add(InstanceName(cart));
            // Example: 2 carts stand in the level and 5 are bought. chosen starts with those 2
            // names, and this loop adds the first 2 keys that begin with "Item Cart Medium/" and
            // are not in inLevel.
            foreach (string name in stats.item.Keys)
            {
                if (chosen.Count >= CartsNeeded)
                    break;
                if (name.StartsWith(CartItem.NormalName + "/") && !inLevel.Contains(name))
                    chosen.Add(name);
            }
            foreach (string name in chosen)
            {
                // Names InstanceName could not read and keys already gone from stats.item are
                // skipped, so ItemRemove only receives existing keys.
                if (!string.IsNullOrEmpty(name) && stats.item.ContainsKey(name))
                    stats.ItemRemove(name);
            }

            // Move the amounts from the normal C.A.R.T. to the new one.
            SetPurchased(CartItem.NormalName, owned - CartsNeeded, Mathf.Max(0, ownedAll - CartsNeeded));
            SetPurchased(CartItem.ShrinkingName, Purchased(CartItem.ShrinkingName) + 1,
                PurchasedTotal(CartItem.ShrinkingName) + 1);

            // Only carts standing in the level are destroyed; the entries filled from the shop
            // list had no object here.
            foreach (var cart in carts)
                cart.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();

            // Spawn the new cart after a short delay, once the old ones are gone.
            stats.StartCoroutine(SpawnShrinkingCart(heldPosition, heldRotation));

            Plugin.Log.LogInfo($"Fused {CartsNeeded} C.A.R.T.s. Normal carts left: {OwnedCarts()}, " +
                               $"Shrinking C.A.R.T.s: {Purchased(CartItem.ShrinkingName)}.");
            Announce(ResultFused);
        }

        /// <summary>Spawns the Shrinking C.A.R.T. after a short delay if the level is still the same.</summary>
        private static IEnumerator SpawnShrinkingCart(Vector3 position, Quaternion rotation)
        {
            // The generator is captured before the wait. If LevelGenerator.Instance is a different
            // object after 0.2 s, nothing spawns.
            LevelGenerator level = LevelGenerator.Instance;
            yield return new WaitForSeconds(0.2f);
            if (level != null && level == LevelGenerator.Instance)
            {
                Transform prefab = CartItem.Shrinking.prefab.Prefab.transform;
                // Offset the position by where the item volume sits inside the prefab.
                ItemVolume marker = prefab.GetComponentInChildren<ItemVolume>(true);
                if (marker != null)
                    position += rotation * prefab.InverseTransformPoint(marker.transform.position);
                Items.SpawnItem(CartItem.Shrinking, position + Vector3.up * 0.1f, rotation);
            }
        }

        private static string InstanceName(PhysGrabCart cart)
        {
            // Returns an empty string instead of null; TryFuse filters such names out before
            // calling ItemRemove.
            return InstanceNameField.GetValue(cart.GetComponent<ItemAttributes>()) as string ?? string.Empty;
        }

        /// <summary>Purchased amount of <paramref name="item"/>, 0 when it was never bought.</summary>
        private static int Purchased(string item)
        {
            return StatsManager.instance.itemsPurchased.TryGetValue(item, out int value) ? value : 0;
        }

        /// <summary>Total purchased amount of <paramref name="item"/>, 0 when it was never bought.</summary>
        private static int PurchasedTotal(string item)
        {
            return StatsManager.instance.itemsPurchasedTotal.TryGetValue(item, out int value) ? value : 0;
        }

        /// <summary>Sets both purchase stats and announces the change to everyone.</summary>
        private static void SetPurchased(string item, int amount, int total)
        {
            // Going through PunManager.UpdateStat rather than writing the dictionaries directly is
            // what carries the change to the other players.
            PunManager.instance.UpdateStat("itemsPurchased", item, amount);
            PunManager.instance.UpdateStat("itemsPurchasedTotal", item, total);
        }

        /// <summary>Shows the result locally and sends it to the other players.</summary>
        private static void Announce(int result)
        {
            ShowResult(result);
            // The event goes to others only, because ShowResult already ran locally. In
            // singleplayer nothing is sent.
            if (SemiFunc.IsMultiplayer())
                resultEvent.RaiseEvent(result, NetworkingEvents.RaiseOthers, SendOptions.SendReliable);
        }

        private static void OnResult(EventData data)
        {
            if (data.CustomData is int result)
                ShowResult(result);
        }

        /// <param name="result">One of the Result constants.</param>
        private static void ShowResult(int result)
        {
            if (MissionUI.instance == null)
                return;   // never shown (e.g. in the main menu)

            string message = result == ResultFused
                ? $"{CartsNeeded} C.A.R.T.s fused into a SHRINKING C.A.R.T.!"
                : "Empty your C.A.R.T.s before fusing them!";
            SemiFunc.UIFocusText(message, Purple, Color.white, 3f);
        }
    }
}
