/*
 * Drives a shop avatar. Start records the starting yaw and builds the rig from a preset plus
 * cosmetic ids. Update eases the object's yaw toward the local player while they are within
 * greetRadius and back to the starting yaw otherwise. It plays emote 1 when the player comes
 * closer, at most once every 10 seconds.
 */
using UnityEngine;
using WeedGame.Avatar;
using WeedGame.Interaction;

namespace WeedGame.World
{
    /// A procedural avatar standing in a shop: idles, turns to face the player
    /// and gives a wave now and then.
    public class ShopNpc : MonoBehaviour
    {
        [SerializeField] int preset = 3;
        [SerializeField] string outfit = "outfit_default";
        [SerializeField] string hair = "hair_default";
        [SerializeField] string hat = "hat_default";
        [SerializeField] string glasses = "glasses_default";
        [SerializeField] string neck = "neck_default";
        /// <summary>
        /// Turning uses this radius, while the emote needs the player 1.5 closer (4.5 by default).
        /// </summary>
        [SerializeField] float greetRadius = 6f;

        AvatarRig rig;
        Transform body;
        float baseYaw;
        float nextWave;

        void Start()
        {
            baseYaw = transform.eulerAngles.y;
            var look = CosmeticDatabase.Apply(AvatarPresets.Get(preset), outfit, hair, hat, glasses, neck);
            rig = AvatarRig.Build(transform, look);
            // The rig follows this object's facing.
            rig.transform.localRotation = Quaternion.identity;
            // A random first delay of 1–4 s keeps NPCs that start together from all emoting at
            // once.
            nextWave = Time.time + Random.Range(1f, 4f);
        }

        void Update()
        {
            if (rig == null) return;
            float target = baseYaw;
            var local = PlayerInteractor.Local;
            if (local != null)
            {
                var to = local.transform.position - transform.position;
                to.y = 0f;
                float d = to.magnitude;
                // The 0.1 floor skips facing when the player stands on the NPC, where the
                // direction is meaningless.
                if (d < greetRadius && d > 0.1f)
                {
                    // Atan2(x, z) gives 0° along +Z, the same convention as Unity's Y euler angle.
                    target = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    if (Time.time >= nextWave && d < greetRadius - 1.5f)
                    {
                        rig.PlayEmote(1);
                        nextWave = Time.time + 10f;
                    }
                }
            }
            // Exponential easing is frame-rate independent: at 60 fps each frame closes about 6.4%
            // of the gap. LerpAngle takes the short way around.
            float angle = Mathf.LerpAngle(transform.eulerAngles.y, target,
                1f - Mathf.Exp(-4f * Time.deltaTime));
            transform.rotation = Quaternion.Euler(0f, angle, 0f);
        }
    }
}
