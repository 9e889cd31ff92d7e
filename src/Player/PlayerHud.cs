using UnityEngine;
using UnityEngine.UI;

namespace WeedGame.Player
{
    /// <summary>
    /// Minimal in-game HUD (dev scope): interaction prompt, money, inventory counts, and
    /// a small notice line.
    /// </summary>
    public class PlayerHud : MonoBehaviour
    {
        [SerializeField] private Text promptText;
        [SerializeField] private Text moneyText;
        [SerializeField] private Text inventoryText;
        [SerializeField] private Text noticeText;
        [SerializeField] private Text dealerText;
        [SerializeField] private GameObject rollingPanel; // managed by controllers/UI; ensure it is hidden at startup

        private void Awake()
        {
            // Start with every HUD element hidden; the systems that use them show them when needed.
            foreach (Text t in new[]{promptText, moneyText, inventoryText, noticeText, dealerText})
                if (t != null) t.gameObject.SetActive(false);
            // The rolling panel is a GameObject, not a Text, so it is hidden separately.
            if (rollingPanel != null) rollingPanel.SetActive(false);
        }
    }
}
