/*
 * Builds a dark board with a glowing frame and title, then every 0.4 seconds shows the current
 * jackpot from the casino director and blinks the frame. The vip flag picks both the jackpot read
 * and the colours.
 */
using UnityEngine;
using WeedGame.Interaction.Jobs;

namespace WeedGame.Casino
{
    /// <summary>Wall board showing the live $ amount of the progressive jackpot or the VIP progressive jackpot.</summary>
    public class JackpotSign : MonoBehaviour
    {
        [SerializeField] private bool vip;

        private TextMesh amount;
        private Renderer bulbs;
        private float next;

        /// <summary>
        /// Awake reads vip only once, for the title and starting frame colour, while Update reads
        /// it on every refresh.
        /// </summary>
        public void SetVip(bool v) { vip = v; }

        private void Awake()
        {
            JobKit.Box(base.transform, "Board", JobKit.Mat(new Color(0.06f, 0.05f, 0.08f), 0.5f), Vector3.zero, new Vector3(2.4f, 0.62f, 0.08f));
            var lit = JobKit.Box(base.transform, "Frame", JobKit.Glow(vip ? new Color(1f, 0.75f, 0.3f) : new Color(1f, 0.35f, 0.35f), 1.3f),
                new Vector3(0f, 0f, -0.035f), new Vector3(2.5f, 0.7f, 0.02f));
            bulbs = lit.GetComponent<Renderer>();
            CasinoProps.Text(base.transform, vip ? "VIP PROGRESSIVE JACKPOT" : "PROGRESSIVE JACKPOT", new Vector3(0f, 0.16f, 0.05f), new Vector3(0f, 180f, 0f), 0.11f, CasinoProps.Brass);
            amount = CasinoProps.Text(base.transform, "$0", new Vector3(0f, -0.1f, 0.05f), new Vector3(0f, 180f, 0f), 0.22f, new Color(1f, 0.92f, 0.5f));
        }

        private void Update()
        {
            // Limits text and glow updates to one every 0.4 seconds.
            if (Time.time < next) return;
            next = Time.time + 0.4f;
            var d = CasinoDirector.Instance;
            amount.text = d != null ? CasinoUI.Money(d.Jackpot(vip)) : "$ - - -";
            // At 2.0 seconds Repeat gives 0.4, so the frame takes its jackpot colour. At 2.5
            // seconds it gives 0.9, so the frame turns pale.
            bool on = Mathf.Repeat(Time.time, 1.6f) < 0.8f;
            CasinoProps.SetGlow(bulbs, on ? (vip ? new Color(1f, 0.75f, 0.3f) : new Color(1f, 0.35f, 0.35f)) : new Color(1f, 0.9f, 0.6f), 1.4f);
        }
    }
}
