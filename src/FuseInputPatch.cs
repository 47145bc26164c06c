/*
 * Takes over the cart's state message while the local player holds a normal C.A.R.T. in a level
 * with at least four bought. In that case the fusing hint replaces the game's message, and each
 * call also polls the configured key to call Fusion.Request.
 */
using HarmonyLib;
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>Adds the fusing key to the hint text shown when holding a C.A.R.T.</summary>
    /// <remarks>
    /// When all conditions hold (the level, four carts on hand, and a normal C.A.R.T. held by the
    /// local player), this prefix shows the fusing hint and returns false, so the game's own
    /// check does not run for that cart.
    /// </remarks>
    [HarmonyPatch(typeof(PhysGrabCart), nameof(PhysGrabCart.StateMessages))]
    static class FuseInputPatch
    {
        static bool Prefix(PhysGrabCart __instance)
        {
            PhysGrabObject grabObject = __instance.GetComponent<PhysGrabObject>();
            // If any condition fails, the method returns true so the game's own StateMessages runs
            // unchanged.
            if (!grabObject.grabbedLocal || CartItem.Shrinking == null || !SemiFunc.RunIsLevel() ||
                Fusion.OwnedCarts() < Fusion.CartsNeeded || !CartItem.IsNormalCart(__instance))
                return true;

            ItemInfoExtraUI.instance.ItemInfoText(
                $"[{Settings.FuseKey.ToString().ToUpper()}] FUSE {Fusion.CartsNeeded} C.A.R.T.s", Fusion.Purple);
            // GetKeyDown is true only in the frame the key goes down, so one press sends one
            // request. While a text input is active, the key does nothing.
            if (SemiFunc.NoTextInputsActive() && BepInEx.UnityInput.Current.GetKeyDown(Settings.FuseKey))
                Fusion.Request(__instance);
            return false;
        }
    }
}
