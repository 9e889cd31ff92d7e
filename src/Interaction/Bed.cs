/*
 * Lets a player skip the night from a bed in a networked game. The client checks the sun's
 * elevation before asking the server. The server checks distance, asks the shared SleepClock to
 * skip to morning, and adds to the sleeper's nights-slept stat only when that succeeds. Either
 * way, only the sender gets a screen fade that sobers them and shows a notice.
 */
using Mirror;
using WeedGame.Audio;
using WeedGame.Effects;
using WeedGame.Player;
using WeedGame.UI;
using WeedGame.World;

namespace WeedGame.Interaction
{
    // A bed that can be used to skip to morning once the sun has set. Only one
    // player needs to sleep for everyone to wake up in the morning.
    public class Bed : NetworkBehaviour, IInteractable
    {
        public string InteractPrompt
            => CanSleepNow ? "[E] Sleep until morning" : "It's too bright to sleep (come back after sunset)";

        /// <summary>
        /// Read by both the prompt and OnInteractEnter on the client; CmdSleep does not check it
        /// again.
        /// </summary>
        private static bool CanSleepNow => DayNightCycle.SunElevation < 6f;

        /// <summary>
        /// Blocks a second sleep request while a fade is still playing.
        /// </summary>
        public bool CanInteract(PlayerInteractor interactor) => !ScreenFade.IsRunning;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            if (!CanSleepNow)
            {
                HudNotice.Show("You're not tired yet. Try again after sunset.");
                return;
            }

            CmdSleep();
        }

        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }

        [Command(requiresAuthority = false)]
        private void CmdSleep(NetworkConnectionToClient sender = null)
        {
            // Drops requests from senders more than 8 units away, or when no SleepClock exists,
            // without sending any reply.
            if (!ServerReach.Near(sender, transform.position, 8f)) return;
            if (SleepClock.Instance == null) return;

            if (SleepClock.Instance.ServerSkipToMorning())
            {
                // Only the player who actually slept gets logged.
                sender.identity.GetComponent<Economy.PlayerStats>()?.ServerAdd(Economy.StatKey.NightsSlept, 1);
                TargetSleep(sender, true);
            }
            else
            {
                TargetSleep(sender, false);
            }
        }

        [TargetRpc]
        private void TargetSleep(NetworkConnectionToClient target, bool skipped)
        {
            GameAudio.Play("door", 0.5f, 1f);
            // The sobering and the notice run in the fade's callback rather than at once.
            ScreenFade.Transition(() =>
            {
                PlayerHighEffect.Local?.Sober();
                HudNotice.Show(skipped
                    ? "You sleep like a log. Good morning!"
                    : "Someone just slept - the sun's already coming up.");
            }, 0.7f);
        }
    }
}
