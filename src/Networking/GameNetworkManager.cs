using Mirror;
using WeedGame.Casino;
using WeedGame.Economy;

namespace WeedGame.Networking
{
    /// <summary>
    /// The scene's network manager: a leaving player's save key is freed so the same player can
    /// come back to the same saves, and a client that drops (or never got in) is back at the menu.
    /// </summary>
    public class GameNetworkManager : NetworkManager
    {
        bool connected;

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // The tables let the player go while the player object is still there.
            if (conn.identity != null) CasinoGame.NotifyServerPlayerLeaving(conn.identity.gameObject);
            base.OnServerDisconnect(conn);
            SaveKeys.Release(conn);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            SaveKeys.Clear();
        }

        public override void OnClientConnect()
        {
            connected = true;
            base.OnClientConnect();
        }

        public override void OnClientDisconnect()
        {
            base.OnClientDisconnect();
            MainMenuController.Show(connected ? null : "Could not connect to " + networkAddress);
            connected = false;
        }
    }
}
