/*
 * Shows the running build's version tag as a small, dim, shadowed label in the bottom-left corner
 * of the overlay, and hides it while a local player exists. A bootstrap adds one persistent
 * component after the first scene load. Update creates the label lazily the first time it is
 * needed, then only toggles its active state.
 */
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// A small, dim version stamp in the bottom-left corner, shown only while no local
    /// player is spawned.
    /// </summary>
    public class KeyHints : MonoBehaviour
    {
        Text versionLabel;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<KeyHints>() != null) return;
            DontDestroyOnLoad(new GameObject("KeyHints").AddComponent<KeyHints>().gameObject);
        }

        void Update()
        {
            var show = PlayerInteractor.Local == null;

            // small and dim, bottom-left, only while no local player -- stamps which build is running
            if (versionLabel == null)
            {
                // The label is not built until the first frame with no local player, so if a
                // player is present from the start, nothing is created.
                if (!show) return;
                versionLabel = UiFactory.MakeLabel(UiFactory.Overlay.transform, GameInfo.VersionTag, 18, TextAnchor.LowerLeft,
                    new Color(1f, 0.97f, 0.90f, 0.70f));
                versionLabel.rectTransform.anchorMin = new Vector2(0, 0);
                versionLabel.rectTransform.anchorMax = new Vector2(0, 0);
                versionLabel.rectTransform.pivot = new Vector2(0, 0);
                versionLabel.rectTransform.anchoredPosition = new Vector2(16, 12);
                versionLabel.rectTransform.sizeDelta = new Vector2(520, 26);
                versionLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                var shadow = versionLabel.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0.20f, 0.10f, 0.08f, 0.60f);
                shadow.effectDistance = new Vector2(1f, -1f);
            }
            // Comparing before calling SetActive avoids touching the object every frame.
            if (versionLabel.gameObject.activeSelf != show) versionLabel.gameObject.SetActive(show);
        }
    }
}
