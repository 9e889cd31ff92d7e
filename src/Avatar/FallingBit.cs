/*
 * Flings a small chip from a launch velocity under scene gravity, tumbles it about a random axis,
 * and destroys its GameObject after 1.4 seconds.
 */
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>Tiny falling chip that tumbles under gravity and removes itself after a short life.</summary>
    public class FallingBit : MonoBehaviour
    {
        private float life = 1.4f;
        private Vector3 velocity;
        private Vector3 spin;

        public void Launch(Vector3 initialVelocity)
        {
            velocity = initialVelocity;
            spin = Random.insideUnitSphere * 400f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Velocity is updated before position, so this frame's gravity already moves the chip
            // this frame.
            velocity += Physics.gravity * dt;
            transform.position += velocity * dt;
            transform.Rotate(spin * dt, Space.World);
            life -= dt;
            if (life <= 0f) Destroy(gameObject);
        }
    }
}
