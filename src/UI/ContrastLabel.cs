using UnityEngine;
using UnityEngine.UI;

namespace WeedGame.UI
{
    /// <summary>Keeps a label readable on whatever surface is behind it.
    /// The problem: UiFactory defaults labels to dark ink, which is right on a cream panel, but an
    /// HUD label sitting over bright scenery (the objective card's ribbon, the coordinates readout in
    /// the top corner) lost almost all contrast. Rather than tune every label by
    /// hand, this watches the label's background and flips a label that is still using one of the two
    /// theme defaults (Ink or White) to whichever of those two the background calls for. A label with
    /// any other colour is a deliberate choice (a status pill's own tint, a role colour, an HP bar)
    /// and is left completely alone.</summary>
    [DisallowMultipleComponent]
    public class ContrastLabel : MonoBehaviour
    {
        public Graphic background;

        private Text text;

        // What this script has set so far, so it can tell its own repaint apart from a colour chosen by whoever
        // built the label afterwards (a status chip's hint, an action button, an upgrade card tinted by state),
        // which it must never overwrite. Without this, a repaint on the color the label already holds looks
        // identical to that external choice.
        private Color assigned;

        /// <summary>
        /// Red of -1 never matches a real colour, so the first frame always evaluates.
        /// </summary>
        private Color lastBg = new Color(-1, 0, 0, 0);

        private void Awake()
        {
            text = GetComponent<Text>();
        }

        private void LateUpdate()
        {
            if (text == null || background == null) return;

            // A cheap equality check first, so the label is only recoloured when its background actually changes.
            Color bg = background.color;
            // Only a background change triggers a recolour; a change to the label's own colour
            // alone is not rechecked here.
            if (bg == lastBg) return;
            lastBg = bg;

            // Any colour other than white, Ink or this script's own last choice was set elsewhere
            // and is left untouched.
            if (text.color != Color.white && text.color != UiTheme.Ink && text.color != assigned) return;

            // Rec. 601 luma; a mostly see-through background counts as light.
            float luma = 0.299f * bg.r + 0.587f * bg.g + 0.114f * bg.b;
            // Examples: yellow (1,1,0) has luma 0.886, so it gets Ink; pure red has luma 0.299, so
            // it gets white. Alpha under 0.35 always gets Ink.
            assigned = luma > 0.66f || bg.a < 0.35f ? UiTheme.Ink : Color.white;
            text.color = assigned;
        }
    }
}
