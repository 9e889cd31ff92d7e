using Mirror;
using UnityEngine;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Player;

namespace WeedGame.Effects
{
    /// <summary>
    /// How high the local player feels: Felt eases toward the server's PlayerStoned level (what the HUD's
    /// stoned card shows), widens the view a little by the strain's fovBoost and moves at its speedMultiplier.
    /// Hits cough, sleep sobers, munchies growl.
    /// </summary>
    public class PlayerHighEffect : NetworkBehaviour
    {
        public static PlayerHighEffect Local { get; private set; }

        public PlayerStoned Stoned { get; private set; }
        public float Felt { get; private set; }

        PlayerController controller;
        float fov;             // the last strain's fovBoost
        float speed = 1f;      // the last strain's speedMultiplier
        float kickAt = -1f;    // when the last hit reaches the head

        void Awake()
        {
            Stoned = GetComponent<PlayerStoned>();
            controller = GetComponent<PlayerController>();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
        }

        void OnDestroy()
        {
            if (Local == this) Local = null;
        }

        /// <summary>A joint pull the server confirmed; the high follows after delay seconds.</summary>
        public void BeginPuff(string strain, bool cough, float delay)
        {
            Hit(strain, delay);
            if (cough) GameAudio.Play("cough", 0.7f, Random.Range(0.9f, 1.1f));
        }

        /// <summary>A bong bowl of the given power.</summary>
        public void BeginPuff(string strain, float power, float delay)
        {
            Hit(strain, delay);
            GameAudio.Play("bubble", Mathf.Clamp01(0.4f + 0.2f * power), 1f);
        }

        void Hit(string strain, float delay)
        {
            StrainEffect s = StrainDatabase.Get(strain);
            fov = s.fovBoost;
            speed = s.speedMultiplier;
            kickAt = Time.time + delay;
        }

        /// <summary>Slept it off: clear now, and on the server.</summary>
        public void Sober()
        {
            Felt = 0f;
            if (isLocalPlayer) CmdSober();
        }

        [Command]
        void CmdSober() => Stoned?.ServerAdminSet(0f, string.Empty);

        public void AdminMunchies()
        {
            GameAudio.Play("growl", 0.7f, 1f);
            HudNotice.Show("Your stomach growls. You've got the munchies.");
        }

        public void OnAte()
        {
            GameAudio.Play("munch", 0.7f, 1f);
            HudNotice.Show("That hit the spot - munchies gone.");
        }

        void Update()
        {
            if (!isLocalPlayer) return;
            float target = Stoned != null && Time.time >= kickAt ? Stoned.Level : Felt;
            // Rises over a couple of seconds, comes down as slowly as the server's level does.
            Felt = Mathf.MoveTowards(Felt, target, (target > Felt ? 0.5f : 0.2f) * Time.deltaTime);
            if (controller == null) return;
            controller.SetFovBoost(fov * Mathf.Clamp01(Felt));
            controller.SetSpeedMultiplier(Mathf.Lerp(1f, speed, Mathf.Clamp01(Felt)));
        }
    }
}
