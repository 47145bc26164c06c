/*
 * Runs on each spawned Shrinking C.A.R.T., since the component sits on the registered prefab.
 * Start tints the cart mesh purple. Every 0.1 s, Update publishes the host's percentage and asks
 * each valuable in the loading zone to hold the current scale. Valuables get a ShrunkValuable
 * component and stay in the shrunk list until their center leaves the box plus ExitMargin. Each
 * check renews their Hold, and once renewals stop the component grows them back by itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>Shrinks the valuables that are stored in the mod's Shrinking C.A.R.T.</summary>
    public class ShrinkingCartBehaviour : MonoBehaviour
    {
        /// <summary>How often the cart's contents are checked, in seconds.</summary>
        private const float CheckInterval = 0.1f;
        /// <summary>How far outside the box wall a valuable's center may be and still stay shrunk.</summary>
        private const float ExitMargin = 0.25f;
        // Shader color properties that get the highlight color.
        private static readonly string[] ColorProperties = { "_AlbedoColor", "_BaseColor", "_Color" };

        /// <summary>
        /// With this list a valuable stays held while its center is near the box, even after the
        /// cart no longer lists it as inside.
        /// </summary>
        private readonly List<ShrunkValuable> shrunk = new List<ShrunkValuable>();
        private PhysGrabCart cart;
        private float checkTimer;

        private void Start()
        {
            cart = GetComponent<PhysGrabCart>();

            // The cart's own mesh gets the highlight color, so the copy is recognizable.
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.name.Contains("Cart Mesh"))
                    continue;   // other renderers keep their own color
                // Renderer.materials returns this renderer's own material instances, so only this
                // cart is tinted and not other objects that share the material.
                foreach (Material material in renderer.materials)
                {
                    foreach (string property in ColorProperties)
                    {
                        if (material.HasProperty(property))
                            material.SetColor(property, Fusion.Purple);
                    }
                }
            }
        }

        private void Update()
        {
            checkTimer -= Time.deltaTime;
            // checkTimer starts at 0, so the first Update already runs a check.
            if (checkTimer > 0f)
                return;
            checkTimer = CheckInterval;

            Settings.PublishToRoom();
            float scale = Settings.ScaleFactor;

            // Hold the valuables in the cart at the chosen size.
            foreach (PhysGrabObject grabObject in CartContents.Get(cart))
            {
                // Objects that are not valuables, and objects with a ValuableCubeOfKnowledge
                // component, are left at their size.
                if (grabObject == null || grabObject.GetComponent<ValuableObject>() == null ||
                    grabObject.GetComponent<ValuableCubeOfKnowledge>() != null)
                    continue;
                ShrunkValuable valuable = grabObject.GetComponent<ShrunkValuable>();
                if (valuable == null)
                    valuable = grabObject.gameObject.AddComponent<ShrunkValuable>();
                if (!shrunk.Contains(valuable))
                    shrunk.Add(valuable);
                valuable.Hold(scale);
            }

            // Forget valuables that left the box.
            for (int i = shrunk.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that RemoveAt does not shift entries still to be
                // visited. A removed valuable gets no more Hold calls and grows back once its hold
                // time runs out.
                if (shrunk[i] == null || !IsNearBox(shrunk[i].Center))
                    shrunk.RemoveAt(i);
                else
                    shrunk[i].Hold(scale);
            }
        }

        /// <summary>True while the point is within the loading zone's walls or closely outside.</summary>
        private bool IsNearBox(Vector3 point)
        {
            // Once the center is more than ExitMargin outside the box, the valuable is let go
            // and grows back.
            Transform box = CartContents.Box(cart);
            // Rotating the offset into the box's frame makes the test independent of how the cart
            // is turned.
            Vector3 local = Quaternion.Inverse(box.rotation) * (point - box.position);
            // Example: a box with localScale (1, 0.5, 2) accepts centers up to 0.75, 0.5 and 1.25
            // from its middle along x, y and z.
            Vector3 half = box.localScale / 2f + Vector3.one * ExitMargin;
            return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
        }
    }
}
