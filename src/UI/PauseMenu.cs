/*
 * Provides the Esc pause panel, built on first open: wallet and hosting info, volume, ambience and
 * mouse sliders that write straight to GameSettings, a graphics quality toggle, a controls card,
 * and resume, leave and quit buttons. Esc closes this menu if it is open, otherwise gives UiFocus
 * the chance to close the panel on top, and opens the menu only when that returns false. While
 * open the menu is itself pushed onto UiFocus. Leaving stops whichever Mirror host, client or
 * server is running and returns to the main menu.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Interaction;
using WeedGame.Networking;
using WeedGame.Player;

namespace WeedGame.UI
{
    /// <summary>Esc menu: pause, settings, and an overlay stack - when a full
    /// screen panel is open (shop, gallery, phone, trade...) Esc goes to the
    /// top of the stack and closes that rather than pausing the game.</summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Display text only; nothing here binds these keys.
        /// </summary>
        const string Controls =
            "WASD move   Shift sprint   Mouse look   Space jump\n" +
            "E interact   G pick up / drop   R rolling tray out / away\n" +
            "Tab phone   P text dealer   M map   I inventory   J journal\n" +
            "Z wave   X dance   C cheer\n" +
            "T chat   V push-to-talk\n" +
            "H light a joint, hold H to pull   G pass it   B bong";

        GameObject root;
        Text addressText;
        Text walletText;
        bool isOpen;

        /// <summary>
        /// Runs after the first scene loads and creates one persistent PauseMenu unless the scene
        /// already has one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<PauseMenu>() != null) return;
            DontDestroyOnLoad(new GameObject("PauseMenu").AddComponent<PauseMenu>().gameObject);
        }

        void Update()
        {
            // Without a local player the menu is forced shut and Esc is ignored.
            if (PlayerInteractor.Local == null) { if (isOpen) Close(); return; }
            var kb = Keyboard.current;
            if (kb == null || !kb.escapeKey.wasPressedThisFrame) return;
            if (isOpen) Close();
            else if (!UiFocus.HandleEscape()) Open();
        }

        void Open()
        {
            EnsureBuilt();
            isOpen = true;
            root.SetActive(true);
            // Wallet and address are filled at open time only, so they show values as of opening
            // rather than live ones.
            RefreshAddress();
            UiFocus.Push(this, Close);
            GameAudio.Play("click", 0.6f, 1f);
        }

        void Close()
        {
            // The guard lets both the Resume button and the focus stack call Close without a
            // second Pop.
            if (!isOpen) return;
            isOpen = false;
            if (root != null) root.SetActive(false);
            UiFocus.Pop(this);
        }

        void EnsureBuilt()
        {
            // The panel is built once and reused on later opens.
            if (root != null) return;

            var bg = UiFactory.MakePanel(UiFactory.Overlay.transform, "PauseMenu", UiTheme.Scrim);
            root = bg.gameObject;
            UiFactory.Stretch(bg.rectTransform);

            var card = UiFactory.MakePanel(root.transform, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(660, 980));
            UiFactory.VerticalStack(card.rectTransform, 12, 34);

            UiFactory.Fixed(UiFactory.Heading(UiFactory.MakeLabel(card.transform, "Paused", 46, TextAnchor.MiddleCenter, UiTheme.TealDeep)), 58);

            walletText = UiFactory.MakeLabel(card.transform, string.Empty, 26, TextAnchor.MiddleCenter, UiTheme.Ink);
            walletText.supportRichText = true;
            UiFactory.Fixed(walletText, 34);

            addressText = UiFactory.MakeLabel(card.transform, string.Empty, 20, TextAnchor.MiddleCenter, UiTheme.InkSoft);
            UiFactory.Fixed(addressText, 50);

            // Each slider writes through to GameSettings as it moves; its starting value is read
            // only when the panel is built.
            AddSlider(card.transform, "Volume", 0f, 1f, GameSettings.Volume, v => GameSettings.Volume = v);
            AddSlider(card.transform, "Ambience (surf, wind, rain)", 0f, 1f, GameSettings.Ambience, v => GameSettings.Ambience = v);
            AddSlider(card.transform, "Mouse sensitivity", .2f, 3f, GameSettings.MouseSensitivity, v => GameSettings.MouseSensitivity = v);

            var gfxRow = UiFactory.NewRect("Graphics", card.transform);
            UiFactory.Fixed(gfxRow.gameObject.AddComponent<LayoutElement>(), 46);
            UiFactory.Stretch(UiFactory.MakeLabel(gfxRow, "Graphics quality", 24, TextAnchor.MiddleLeft, UiTheme.Ink).rectTransform);
            // Declared null first so the click handler can refer to its own button; it is assigned
            // before any click can happen.
            Button qualityButton = null;
            qualityButton = UiFactory.MakeButton(gfxRow, QualityName(GameSettings.Graphics), () =>
            {
                // Cycles 0, 1, 2, 0, e.g. from 2 (High), (2+1)%3 = 0 (Low).
                GameSettings.Graphics = (GameSettings.Graphics + 1) % 3;
                qualityButton.GetComponentInChildren<Text>().text = QualityName(GameSettings.Graphics);
            }, new Vector2(170, 44));
            UiFactory.Secondary(qualityButton);
            UiFactory.Place(qualityButton.transform as RectTransform, new Vector2(1, .5f), new Vector2(1, .5f), Vector2.zero, new Vector2(170, 44));

            var controlsCard = UiFactory.MakePanel(card.transform, "Controls", new Color(UiTheme.Sand.r, UiTheme.Sand.g, UiTheme.Sand.b, .85f));
            UiFactory.Fixed(controlsCard, 200);
            var cHead = UiFactory.MakeLabel(controlsCard.transform, "Controls", 20, TextAnchor.UpperCenter, UiTheme.TealDeep);
            cHead.fontStyle = FontStyle.Bold;
            UiFactory.Stretch(cHead.rectTransform, 12);
            var cBody = UiFactory.MakeLabel(controlsCard.transform, Controls, 19, TextAnchor.LowerCenter, UiTheme.Ink);
            UiFactory.Stretch(cBody.rectTransform, 14);

            UiFactory.Fixed(UiFactory.NewRect("Gap", card.transform).gameObject.AddComponent<LayoutElement>(), 6);
            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Resume", Close, new Vector2(0, 60)), 60);
            UiFactory.Fixed(UiFactory.Secondary(UiFactory.MakeButton(card.transform, "Leave game", LeaveGame, new Vector2(0, 52))), 52);
            UiFactory.Fixed(UiFactory.Secondary(UiFactory.MakeButton(card.transform, "Quit to desktop", QuitGame, new Vector2(0, 52))), 52);

            root.SetActive(false);
        }

        /// <summary>
        /// Any level other than 0 or 1 reads as High.
        /// </summary>
        static string QualityName(int level) => level == 1 ? "Medium" : level == 0 ? "Low" : "High";

        static void AddSlider(Transform parent, string label, float min, float max, float value, Action<float> onChanged)
        {
            var t = UiFactory.MakeLabel(parent, label, 22, TextAnchor.MiddleLeft, UiTheme.Ink);
            UiFactory.Fixed(t, 28);
            var s = UiFactory.MakeSlider(parent, min, max, value, v => onChanged(v), new Vector2(0, 36));
            UiFactory.Fixed(s, 36);
        }

        void RefreshAddress()
        {
            if (addressText == null) return;
            // The wallet line stays blank without a local PlayerEconomy; N0 adds thousands
            // separators, e.g. 12500 shows as 12,500.
            var eco = PlayerInteractor.Local != null ? PlayerInteractor.Local.GetComponent<PlayerEconomy>() : null;
            if (walletText != null)
                walletText.text = eco != null
                    ? $"Wallet  <b><color=#1f8a83>${eco.Money:N0}</color></b>   <size=18><color=#7a6660>earned ${eco.LifetimeEarned:N0} so far</color></size>"
                    : string.Empty;
            // Only a running server shows joining details; a plain client just gets a status line.
            if (NetworkServer.active)
            {
                // 7777 is shown unless the active transport is KCP, whose configured port is used
                // instead.
                ushort port = 7777;
                if (Transport.active is kcp2k.KcpTransport kcp) port = kcp.Port;
                addressText.text = $"Hosting - on your network friends join with {LocalAddress()}:{port}\n" +
                                   $"Online through a tunnel (playit.gg...): UDP, local port {port}; friends type the tunnel's address:port";
            }
            else addressText.text = "Connected to a server";
        }

        /// <summary>
        /// Connecting a UDP socket sends nothing but makes the OS pick the local interface that
        /// routes toward the target, whose address is then read back; WEEDGAME_LAN_PROBE replaces
        /// the default target, and any socket error yields a placeholder phrase.
        /// </summary>
        static string LocalAddress()
        {
            try
            {
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(Environment.GetEnvironmentVariable("WEEDGAME_LAN_PROBE") ?? "8.8.8.8", 65530);
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch { return "your LAN/public IP"; }
        }

        void LeaveGame()
        {
            // Closing first pops the menu from the focus stack before the network shuts down.
            Close();
            var nm = NetworkManager.singleton;
            // A host is an active server with a connected client, so it is checked before
            // client-only and server-only cases.
            if (NetworkServer.active && NetworkClient.isConnected) nm.StopHost();
            else if (NetworkClient.isConnected) nm.StopClient();
            else if (NetworkServer.active) nm.StopServer();
            MainMenuController.Show();
        }

        void QuitGame() => Application.Quit();
    }
}
