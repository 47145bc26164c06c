/*
 * Reads two PhysGrabCart fields through reflection: the list of objects in the cart's loading zone
 * and the zone's Transform. Fusion uses HasValuables to refuse carts that are not empty.
 * ShrinkingCartBehaviour uses Get and Box to find valuables and to tell when they have left.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ShrinkingCart
{
    /// <summary>Reads the contents of a C.A.R.T.'s loading zone.</summary>
    internal static class CartContents
    {
        private static readonly FieldInfo ItemsInCartField =
            AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
        private static readonly FieldInfo InCartField =
            AccessTools.Field(typeof(PhysGrabCart), "inCart");

        /// <summary>Objects that currently rest in the cart's loading zone.</summary>
        internal static List<PhysGrabObject> Get(PhysGrabCart cart)
        {
            return (List<PhysGrabObject>)ItemsInCartField.GetValue(cart);
        }

        /// <summary>The cart's loading zone.</summary>
        internal static UnityEngine.Transform Box(PhysGrabCart cart)
        {
            return (UnityEngine.Transform)InCartField.GetValue(cart);
        }

        /// <summary>True if any of the carts listed items is a valuable.</summary>
        internal static bool HasValuables(PhysGrabCart cart)
        {
            foreach (PhysGrabObject grabObject in Get(cart))
            {
                // Null entries are skipped, and Unity's null check also treats destroyed objects
                // as null.
                if (grabObject != null && grabObject.GetComponent<ValuableObject>() != null)
                    return true;
            }
            return false;
        }
    }
}
