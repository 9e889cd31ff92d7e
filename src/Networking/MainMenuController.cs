using Mirror;
using UnityEngine;
using UnityEngine.UI;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Networking
{
    /// <summary>
    /// The title screen (a scene object): host a game, or join one by address and port. The menu
    /// shows while this object is active, so hiding the object hides it.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController Instance { get; private set; }

        GameObject root;
        InputField addressField;
        InputField portField;
        Text messageText;

        /// <summary>Brings the menu back; the message (why a join failed) shows under the buttons.</summary>
        public static void Show(string message = null)
        {
            if (Instance == null) return;
            Instance.gameObject.SetActive(true);
            Instance.messageText.text = message ?? string.Empty;
        }

        void Awake()
        {
            Instance = this;
            Build();
        }

        // The menu holds the focus while it is up: the cursor stays free and Esc does nothing.
        void OnEnable()
        {
            root.SetActive(true);
            UiFocus.Push(this, null);
        }

        void OnDisable()
        {
            if (root != null) root.SetActive(false);
            UiFocus.Pop(this);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (root != null) Destroy(root);
        }

        void Build()
        {
            var bg = UiFactory.MakePanel(UiFactory.Overlay.transform, "MainMenu", UiTheme.Scrim);
            root = bg.gameObject;
            UiFactory.Stretch(bg.rectTransform);

            var card = UiFactory.Card(UiFactory.MakePanel(root.transform, "Card", UiFactory.PanelColor));
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(620, 600));
            UiFactory.VerticalStack(card.rectTransform, 12, 34);

            UiFactory.Fixed(UiFactory.Heading(UiFactory.MakeLabel(card.transform, GameInfo.DisplayName, 50, TextAnchor.MiddleCenter, UiTheme.TealDeep)), 64);
            UiFactory.Fixed(UiFactory.MakeLabel(card.transform, GameInfo.VersionTag, 20, TextAnchor.MiddleCenter, UiTheme.InkSoft), 28);

            UiFactory.Fixed(UiFactory.MakeButton(card.transform, "Host", Host, new Vector2(0, 64)), 64);

            addressField = UiFactory.MakeInput(card.transform, "Address (e.g. 192.168.1.20)", new Vector2(0, 50));
            UiFactory.Fixed(addressField, 50);
            portField = UiFactory.MakeInput(card.transform, "Port", new Vector2(0, 50));
            portField.contentType = InputField.ContentType.IntegerNumber;
            portField.text = Transport.active is kcp2k.KcpTransport kcp ? kcp.Port.ToString() : "7777";
            UiFactory.Fixed(portField, 50);
            UiFactory.Fixed(UiFactory.Secondary(UiFactory.MakeButton(card.transform, "Join", Join, new Vector2(0, 56))), 56);

            messageText = UiFactory.MakeLabel(card.transform, string.Empty, 22, TextAnchor.MiddleCenter, UiTheme.Coral);
            UiFactory.Fixed(messageText, 60);
        }

        void Host()
        {
            gameObject.SetActive(false);
            NetworkManager.singleton.StartHost();
        }

        // Hidden before the client starts: a failed connection shows the menu again with its message.
        void Join()
        {
            var nm = NetworkManager.singleton;
            string address = addressField.text.Trim();
            nm.networkAddress = address.Length > 0 ? address : "localhost";
            if (Transport.active is kcp2k.KcpTransport kcp && ushort.TryParse(portField.text, out ushort port)) kcp.Port = port;
            gameObject.SetActive(false);
            nm.StartClient();
        }
    }
}
