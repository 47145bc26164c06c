/*
 * Stand-in for Photon (PUN 2 and its realtime client), not a network: the players and one room
 * live in this process. RaiseEvent hands an event to each target player in turn by making that
 * player the local one while EventReceived runs, so a master and a client can both be played.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's key-value table, used for room properties.</summary>
    public class Hashtable : Dictionary<object, object>
    {
    }

    /// <summary>An event as it arrives at a player.</summary>
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public Player(string nickName) => NickName = nickName;

        public string NickName { get; }
    }

    /// <summary>The room; its first player is the master client.</summary>
    public class Room
    {
        public Room(params Player[] players) => Players = players.ToList();

        public List<Player> Players { get; }
        public Player MasterClient => Players[0];
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();

        /// <summary>Merges the given properties into the room's.</summary>
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
                CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; } = new Player("Player");
        public static bool IsMasterClient => CurrentRoom != null && CurrentRoom.MasterClient == LocalPlayer;

        /// <summary>Called for each event, while the receiving player is the local one.</summary>
        public static event Action<EventData> EventReceived;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (CurrentRoom == null)
                return false;
            Player sender = LocalPlayer;
            var targets = raiseEventOptions.Receivers == ReceiverGroup.MasterClient ? new List<Player> { CurrentRoom.MasterClient }
                : CurrentRoom.Players.Where(p => raiseEventOptions.Receivers == ReceiverGroup.All || p != sender).ToList();
            try
            {
                foreach (Player target in targets)
                {
                    LocalPlayer = target;
                    EventReceived?.Invoke(new EventData { Code = eventCode, CustomData = eventContent });
                }
            }
            finally
            {
                LocalPlayer = sender;
            }
            return true;
        }
    }

    /// <summary>Gives a networked object the ID that players use to name it.</summary>
    public class PhotonView : MonoBehaviour
    {
        private static int lastViewId;

        public int ViewID { get; private set; }

        private void Awake() => ViewID = ++lastViewId;

        public static PhotonView Find(int viewID)
        {
            return FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);
        }
    }
}
