using Mirror;
using UnityEngine;
using WeedGame.Interaction;
using WeedGame.Player;

namespace WeedGame.Casino
{
    /// <summary>
    /// Base for a seat-style casino game on the boat. Interacting joins; while an instance is
    /// "the local session", it owns the camera view and shows that game's UI.
    /// </summary>
    public abstract class CasinoGame : NetworkBehaviour, IInteractable
    {
        /// <summary>The instance the local player is currently seated at, if any.</summary>
        public static CasinoGame LocalSession { get; private set; }

        [SerializeField] protected bool vip;
        public bool Vip => vip;

        /// <summary>
        /// True only on the instance the local player is seated at; every other table of the same
        /// type sees false.
        /// </summary>
        protected bool InSession => LocalSession == this;

        /// <summary>Server-side signal: a player is leaving a session so the host can settle them.</summary>
        public static event System.Action<GameObject> ServerPlayerLeaving;

        /// <summary>Raises ServerPlayerLeaving for PLAYER (ignored when null).</summary>
        public static void NotifyServerPlayerLeaving(GameObject player)
        {
            if (player != null) ServerPlayerLeaving?.Invoke(player);
        }

        /// <summary>Change the VIP flag.</summary>
        public void SetVip(bool value)
        {
            vip = value;
        }

        /// <summary>
        /// Mirrors the checks in OnInteractEnter, so a client is seated at no more than one table
        /// at a time.
        /// </summary>
        public virtual bool CanInteract(PlayerInteractor interactor)
            => CasinoSchedule.IsOpen && LocalSession == null;

        public void OnInteractEnter(PlayerInteractor interactor)
        {
            // Checked again on press because the boat can close or another table can be joined
            // after the prompt was shown.
            if (!CasinoSchedule.IsOpen || LocalSession != null) return;
            // A refused VIP player gets a notice and no join request reaches the host.
            if (vip && !CasinoBank.IsVipEligible(interactor.gameObject))
            {
                WeedGame.Player.HudNotice.Show(
                    string.Format("VIP tables are for islanders who've earned ${0:N0}.", CasinoBank.VipEarnedNeeded));
                return;
            }
            if (!TryJoin(interactor)) return;
            BeginLocal(interactor);
        }
        public void OnInteractHeld(PlayerInteractor interactor, float deltaTime) { }
        public void OnInteractExit(PlayerInteractor interactor) { }
        public abstract string InteractPrompt { get; }

        /// <summary>Ask the host to seat you. False if refused.</summary>
        protected abstract bool TryJoin(PlayerInteractor interactor);
        /// <summary>Tell the host you're standing up.</summary>
        protected abstract void SendLeave();
        /// <summary>Build/show this session's panels.</summary>
        protected abstract void OpenUI();
        protected abstract void CloseUI();
        /// <summary>Anchor for the local player's camera while seated.</summary>
        protected abstract void ViewPose(out Vector3 pos, out Quaternion rot, out float fov);

        void BeginLocal(PlayerInteractor interactor)
        {
            // Set before OpenUI so InSession already reads true while the panels are built.
            LocalSession = this;
            controller = interactor.GetComponent<PlayerController>();
            ViewPose(out Vector3 p, out Quaternion r, out float f);
            if (controller != null) controller.SetViewOverride(p, r, f);
            UiFocus.Push(this, Leave);
            OpenUI();
        }

        public void Leave()
        {
            // Leave can be reached from Update, OnDisable and the UiFocus callback; clearing
            // LocalSession first makes any repeat or re-entrant call stop at this guard.
            if (LocalSession != this) return;
            LocalSession = null;
            SendLeave();
            CloseUI();
            UiFocus.Pop(this);
            if (controller != null) controller.ClearViewOverride();
            controller = null;
        }

        /// <summary>Tester entry point: seat the local player and open the game from anywhere,
        /// running the same join code path.</summary>
        public void DevJoin()
        {
            // Skips the schedule and VIP checks that OnInteractEnter applies; only TryJoin can
            // refuse.
            if (PlayerInteractor.Local == null || LocalSession != null) return;
            if (TryJoin(PlayerInteractor.Local)) BeginLocal(PlayerInteractor.Local);
        }

        PlayerController controller;

        protected virtual void Update()
        {
            if (LocalSession != this) return;
            var me = PlayerInteractor.Local;
            // No local player, the boat closed, or you walked off: leave the session.
            if (me == null || !CasinoSchedule.IsOpen || (me.transform.position - transform.position).sqrMagnitude > 8f * 8f)
            {
                Leave();
                return;
            }
            // keep re-applying the view override while seated
            if (controller != null)
            {
                // The pose is asked for again every frame, so a pose that depends on the table's
                // transform stays current.
                ViewPose(out Vector3 p, out Quaternion r, out float f);
                controller.SetViewOverride(p, r, f);
            }
        }

        protected virtual void OnDisable()
        {
            // A disabled or destroyed table still releases the camera override and UI focus it
            // took.
            if (LocalSession == this) Leave();
        }
    }
}
