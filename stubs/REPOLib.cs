/*
 * Stand-in for REPOLib, the modding library the host game's mods build on: a small working
 * replacement, not its code. Items registers an item into the game's item dictionary and spawns
 * items; NetworkedEvent sends events to the master or to the others through the Photon stand-in.
 */
using System;
using ExitGames.Client.Photon;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLib
{
    /// <summary>The library's plug-in, which mods name as their hard dependency.</summary>
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public class REPOLibPlugin : BaseUnityPlugin
    {
    }
}

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly ManualLogSource Log = new ManualLogSource("REPOLib");

        /// <summary>Adds the item of the attributes, with their object as its prefab; null when that fails.</summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes?.item;
            if (item == null || StatsManager.instance.itemDictionary.ContainsKey(item.name))
            {
                Log.LogError($"Failed to register item '{item?.name}': no item or the name is taken.");
                return null;
            }
            item.prefab = new PrefabRef(itemAttributes.gameObject);
            StatsManager.instance.itemDictionary[item.name] = item;
            return item;
        }

        /// <summary>Creates an active copy of the item's prefab at the pose.</summary>
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(item.prefab.Prefab, position, rotation, null);
            spawned.SetActive(true);
            return spawned;
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseMasterClient = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
        public static readonly RaiseEventOptions RaiseOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
    }

    /// <summary>A named event with its own code; received events of that code go to the handler.</summary>
    public class NetworkedEvent
    {
        private static byte lastEventCode;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            EventCode = ++lastEventCode;
            PhotonNetwork.EventReceived += data =>
            {
                if (data.Code == EventCode)
                    eventAction(data);
            };
        }

        public string Name { get; }
        public byte EventCode { get; }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendOptions);
        }
    }
}
