/*
 * Scales one valuable toward a requested factor while Hold calls keep coming, grows it back to
 * full size once they stop, and then removes itself. Hold sets the target and refills a 0.5 s
 * timer. FixedUpdate moves the scale at a fixed rate, and while the size is changing it wakes the
 * body and suspends breaking and impacts.
 */
using UnityEngine;

namespace ShrinkingCart
{
    /// <summary>One valuable that is being shrunk because it rests in a Shrinking C.A.R.T.</summary>
    public class ShrunkValuable : MonoBehaviour
    {
        private const float HoldTime = 0.5f;     // keeps the shrink alive after the last check
        private const float ScaleSpeed = 2f;     // factor change per second
        private const float MinimumSize = 0.15f; // the valuable keeps at least this much of its size

        private PhysGrabObject grabObject;
        private PhysGrabObjectImpactDetector impactDetector;
        private Rigidbody body;

        private Vector3 originalScale;
        private Vector3 originalCenterOfMass;
        private bool fixedCenterOfMass;  // only re-centers bodies that opt out of automatic centering

        private float current = 1f;      // scale currently applied
        private float target = 1f;       // scale the cart wants, 1 means full size
        private float smallestFactor;    // factor where the real collider reaches MinimumSize
        private float holdTimer;

        internal Vector3 Center => grabObject.centerPoint;

        private void Awake()
        {
            grabObject = GetComponent<PhysGrabObject>();
            impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
            body = GetComponent<Rigidbody>();
            originalScale = transform.localScale;

            // A body with an automatic center of mass recomputes it by itself. A manually set
            // center is scaled along with the object in FixedUpdate.
            fixedCenterOfMass = body != null && !body.automaticCenterOfMass;
            if (fixedCenterOfMass)
                originalCenterOfMass = body.centerOfMass;

            // How far the valuable can shrink: until its real collider is MinimumSize big.
            float size = 0f;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger)
                    continue;
                Vector3 bounds = c.bounds.size;
                size = Mathf.Max(size, bounds.x, bounds.y, bounds.z);
            }
            // Example: a largest collider side of 0.6 gives 0.15 / 0.6 = 0.25, so the valuable
            // never drops below a quarter of its size. At a size of 0.15 or less the factor is 1
            // and it does not shrink at all.
            smallestFactor = size > MinimumSize ? MinimumSize / size : 1f;
        }

        /// <summary>Asks for a size factor; after the last request the valuable grows back.</summary>
        internal void Hold(float factor)
        {
            // Example: with smallestFactor 0.25, a factor of 0.5 stays 0.5, while a factor of 0.1
            // becomes 0.25.
            target = Mathf.Max(factor, smallestFactor);
            holdTimer = HoldTime;
        }

        private void FixedUpdate()
        {
            holdTimer -= Time.fixedDeltaTime;
            // Once the timer runs out the wanted scale is 1, so the valuable grows back.
            float wanted = holdTimer > 0f ? target : 1f;

            if (current == wanted)
            {
                // The component removes itself only at full size after the hold has ended. A later
                // AddComponent therefore records the unscaled size as originalScale.
                if (holdTimer <= 0f)
                    Destroy(this);
                return;
            }

            // Example: at a 0.02 s fixed step the factor changes by 0.04 per step, so going from 1
            // to 0.5 takes 13 steps.
            current = Mathf.MoveTowards(current, wanted, ScaleSpeed * Time.fixedDeltaTime);
            transform.localScale = originalScale * current;

            if (fixedCenterOfMass)
                body.centerOfMass = originalCenterOfMass * current;

            if (body != null && !body.isKinematic)
                body.WakeUp();

            // Keep the valuable from breaking or taking impacts while it is being resized.
            grabObject.OverrideIndestructible(HoldTime);
            if (impactDetector != null)
                impactDetector.ImpactDisable(HoldTime);
        }
    }
}
