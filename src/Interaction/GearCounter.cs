using UnityEngine;
using WeedGame.UI;

namespace WeedGame.Interaction
{
    /// <summary>
    /// The smoke shop counter: interacting opens the smoke shop. Buying gear here skips the
    /// delivery fee.
    /// </summary>
    public class GearCounter : MonoBehaviour, IInteractable
    {
        public string InteractPrompt => "[E] Browse the Smoke Shack";
        /// <summary>
        /// Not offered while the store or a list menu is already open, so a second press cannot
        /// open another menu over it.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !StoreUI.IsOpen && !ListMenuUI.IsOpen;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            GearShopUI.Show(false);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
    }
}
