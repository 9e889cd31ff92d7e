/*
 * Opens phone menus from the keyboard when the local player has no other panel open. Each menu is
 * a ListMenuUI list whose callback maps the picked row index back to an action. The phone's rows
 * open the dealer list or the shop screens, or ask for or give up a gig through PlayerGigs. The
 * dealer list offers the strains that the wallet's lifetime earnings unlock. A pick sends
 * CmdTextDealer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Economy;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>
    /// The phone: [Tab] opens it, [P] goes straight to texting the dealer. Text the dealer for a
    /// strain unlocked by your lifetime earnings, order from the shops with delivery, or ask for a gig.
    /// </summary>
    public class PhoneUI : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<PhoneUI>() != null) { return; }
            DontDestroyOnLoad(new GameObject("PhoneUI").AddComponent<PhoneUI>().gameObject);
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Local player only, and never over another panel or the chat input (both hold focus).
            if (keyboard == null || PlayerInteractor.Local == null || UiFocus.IsOpen) { return; }
            // Tab takes precedence when both keys go down in the same frame.
            if (keyboard.tabKey.wasPressedThisFrame) { ShowPhone(); }
            else if (keyboard.pKey.wasPressedThisFrame) { ShowDealer(); }
        }

        private static PlayerEconomy Wallet() => PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerEconomy>() : null;

        /// <summary>
        /// Without a wallet the balance reads 0. It is passed as a delegate so the menu can read it
        /// when it needs it.
        /// </summary>
        private static int Money()
        {
            PlayerEconomy wallet = Wallet();
            return wallet != null ? wallet.Money : 0;
        }

        private static void ShowPhone()
        {
            PlayerGigs gigs = PlayerGigs.Local;
            var rows = new List<ListMenuUI.Row>
            {
                new ListMenuUI.Row { label = "Text the dealer", hint = "Pick a strain - he names a meet point", enabled = true },
                new ListMenuUI.Row { label = "Smoke shop delivery", hint = "Gear and seeds, +$5 an item", enabled = true },
                new ListMenuUI.Row { label = "Threads delivery", hint = "Clothes, +$5 an item", enabled = true },
                new ListMenuUI.Row { label = "Any work today?", hint = "Ask the neighbours for a gig", enabled = gigs != null },
            };
            // Only while a gig is offered or running.
            if (gigs != null && gigs.State != PlayerGigs.None)
            {
                // This fifth row exists only while a gig is offered or running, so the final else
                // branch is reached only then.
                rows.Add(new ListMenuUI.Row { label = "Give up the gig", hint = "Tell them you can't make it", enabled = true });
            }
            // The gigs reference is taken when the phone opens. Row 3 is disabled without it.
            ListMenuUI.Show("Phone", null, rows.ToArray(), index =>
            {
                // The dealer row swaps straight to the dealer list without closing first, and the
                // other rows close the phone.
                if (index == 0) { ShowDealer(); return; }
                ListMenuUI.Close();
                if (index == 1) { GearShopUI.Show(true); }
                else if (index == 2) { StoreUI.Show(StoreUI.Kind.Threads, true); }
                else if (index == 3) { gigs.RequestGig(); }
                else { gigs.CmdGiveUp(); }
            }, Money);
        }

        private static void ShowDealer()
        {
            PlayerEconomy wallet = Wallet();
            int earned = wallet != null ? wallet.LifetimeEarned : 0;
            var strains = new List<StrainEffect>();
            foreach (StrainEffect s in StrainDatabase.All)
            {
                // Only unlocked strains are listed, in StrainDatabase order, and row indices
                // follow that order.
                if (StrainDatabase.IsUnlocked(s.strainId, earned)) { strains.Add(s); }
            }
            var rows = new ListMenuUI.Row[strains.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = new ListMenuUI.Row { label = strains[i].strainId, hint = strains[i].kind, enabled = true };
            }
            ListMenuUI.Show("Text the dealer", "Which strain?", rows, index =>
            {
                ListMenuUI.Close();
                // With no wallet the list still closes, but no text is sent.
                if (wallet != null) { wallet.CmdTextDealer(strains[index].strainId); }
            }, Money);
        }
    }
}
