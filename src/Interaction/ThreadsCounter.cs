/*
 * Opens the clothing store on interaction, but only while neither the store nor a list menu is
 * already showing.
 */
using UnityEngine;
using WeedGame.UI;

namespace WeedGame.Interaction
{
    /// <summary>
    /// The clothing store counter: interacting opens the threads store.
    /// </summary>
    public class ThreadsCounter : MonoBehaviour, IInteractable
    {
        public string InteractPrompt => "[E] Browse Surf & Threads";
        /// <summary>
        /// Refusing the interaction while either UI is open keeps a second window from opening on
        /// top of the first.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !StoreUI.IsOpen && !ListMenuUI.IsOpen;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            StoreUI.Show(StoreUI.Kind.Threads, false);
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
    }
}
