using Mirror;

namespace WeedGame.Player
{
    /// <summary>Per-player powers an admin hands out (fly, speed, jump, freeze). Only the server sets them,
    /// through PlayerAdmin's owner-checked commands; PlayerController reads them.</summary>
    public class PlayerGrants : NetworkBehaviour
    {
        [SyncVar] bool canFly;
        [SyncVar] bool frozen;
        [SyncVar] float speedScale = 1f;
        [SyncVar] float jumpScale = 1f;

        public bool CanFly => canFly;
        public bool Frozen => frozen;
        public float SpeedScale => speedScale;
        public float JumpScale => jumpScale;

        [Server] public void ServerSetFly(bool value) => canFly = value;
        [Server] public void ServerSetFrozen(bool value) => frozen = value;
        [Server] public void ServerSetSpeed(float scale) => speedScale = scale;
        [Server] public void ServerSetJump(float scale) => jumpScale = scale;

        [Server]
        public void ServerReset()
        {
            canFly = false;
            frozen = false;
            speedScale = 1f;
            jumpScale = 1f;
        }
    }
}
