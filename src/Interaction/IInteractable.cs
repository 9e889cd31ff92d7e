/*
 * The contract for objects a PlayerInteractor can use: a prompt text, a CanInteract check, and
 * enter, held and exit callbacks.
 */
namespace WeedGame.Interaction
{
    public interface IInteractable
    {
        string InteractPrompt { get; }
        bool CanInteract(PlayerInteractor interactor);
        void OnInteractEnter(PlayerInteractor interactor);
        /// <summary>
        /// deltaTime lets the implementer advance held-down actions by elapsed time.
        /// </summary>
        void OnInteractHeld(PlayerInteractor interactor, float deltaTime);
        void OnInteractExit(PlayerInteractor interactor);
    }
}
