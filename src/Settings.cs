/*
 * Holds the two config entries and turns the shrink percentage into a scale factor, with the
 * host's value overriding a client's. PublishToRoom writes the host's percentage into a Photon
 * room property; ShrinkingCartBehaviour calls it on each check. On a client, ScaleFactor reads
 * that property back. Bind must run before FuseKey, ScaleFactor or PublishToRoom are used, because
 * the entries are null until then.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>
    /// Options of the mod: how much valuables shrink and which key fuses the carts.
    /// Bound to the BepInEx config file config/shrinkingcart.cfg.
    /// </summary>
    /// <remarks>
    /// In multiplayer the host's percentage is the one that counts: the host publishes it as a
    /// room property, and a client that has the mod too uses that value.
    /// A client without the mod cannot read it and keeps its own.
    /// </remarks>
    internal static class Settings
    {
        /// <summary>Room property that carries the host's shrink percentage.</summary>
        private const string RoomKey = "ShrinkingCart.Pct";

        private static ConfigEntry<int> shrinkPercentage;
        private static ConfigEntry<KeyCode> fuseKey;

        /// <summary>Creates the config entries. Called once on startup.</summary>
        internal static void Bind(ConfigFile config)
        {
            // The acceptable range keeps config file values within 1 to 90. ScaleFactor clamps
            // again, because a value taken from the room property does not pass through this
            // entry.
            shrinkPercentage = config.Bind("General", "ShrinkPercentage", 50,
                new ConfigDescription(
                    "How much smaller valuables get inside the Shrinking C.A.R.T., in percent. " +
                    "25 = a quarter smaller, 50 = half the size, 75 = only a quarter of the size left. " +
                    "In multiplayer the host's value is used for everyone.",
                    new AcceptableValueRange<int>(1, 90)));

            fuseKey = config.Bind("General", "FuseKey", KeyCode.F,
                "Key that fuses 4 C.A.R.T.s into a Shrinking C.A.R.T. while you are holding a C.A.R.T.");
        }

        /// <summary>Key that starts the fusing.</summary>
        internal static KeyCode FuseKey => fuseKey.Value;

        /// <summary>Scale value for valuables: 0.5 means half the size.</summary>
        internal static float ScaleFactor
        {
            get
            {
                // The host decides for everyone: a client takes the percentage from the
                // room properties instead of its own config file.
                int percent = shrinkPercentage.Value;
                // Only a non-master in multiplayer takes the room value, and only when it exists
                // and is an int. Otherwise the local config value is used.
                if (SemiFunc.IsMultiplayer() && !PhotonNetwork.IsMasterClient &&
                    PhotonNetwork.CurrentRoom != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object fromHost) &&
                    fromHost is int hostPercent)
                {
                    percent = hostPercent;
                }
                // Example: 50 gives 1 - 0.5 = 0.5, and 75 gives 0.25. A room value of 95 is
                // clamped to 90 and gives 0.1.
                return 1f - Mathf.Clamp(percent, 1, 90) / 100f;
            }
        }

        /// <summary>
        /// Called on the host: makes the chosen percentage the one every client uses.
        /// </summary>
        /// <remarks>
        /// The property is only sent when the room does not hold the current value yet.
        /// </remarks>
        internal static void PublishToRoom()
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null)
                return;
            // Returning when the room already holds the same value avoids sending a property
            // update on every check. A changed value on the host goes out on the next call.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object current) &&
                current is int value && value == shrinkPercentage.Value)
                return;

            // This Hashtable is Photon's type from ExitGames.Client.Photon, which
            // SetCustomProperties takes.
            var properties = new Hashtable { { RoomKey, shrinkPercentage.Value } };
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
        }
    }
}
