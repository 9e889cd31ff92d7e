using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using WeedGame.Audio;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Player;
using WeedGame.UI;

namespace WeedGame.Avatar
{
    /// <summary>
    /// The player's body as everyone sees it: the rig built from the preset and the worn cosmetics, the name
    /// tag, chat lines, emotes (Z/X/C quick keys) and the smoking the other screens watch.
    /// </summary>
    public class PlayerAvatar : NetworkBehaviour
    {
        public static PlayerAvatar Local { get; private set; }
        public static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

        [SyncVar(hook = nameof(OnNameChanged))] string playerName = string.Empty;
        [SyncVar(hook = nameof(OnPresetChanged))] int presetIndex;

        public string PlayerName => playerName;
        public int PresetIndex => presetIndex;
        public AvatarRig Rig { get; private set; }

        PlayerInventory inventory;
        PlayerSmoking smoking;
        NameTag nameTag;
        AvatarLook builtLook;
        JointModel held;
        string heldKey;
        float previewUntil;    // a joint shown in hand while the lighter is going, before the server's answer

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            All.Clear();
            Local = null;
        }

        void Awake()
        {
            inventory = GetComponent<PlayerInventory>();
            smoking = GetComponent<PlayerSmoking>();
        }

        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() => All.Remove(this);

        void OnDestroy()
        {
            if (Local == this) Local = null;
            if (inventory != null) inventory.InventoryChanged -= RefreshLook;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            nameTag = NameTag.Create(transform, 2.15f);
            nameTag.SetName(playerName);
            if (inventory != null) inventory.InventoryChanged += RefreshLook;
            RefreshLook();
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            Local = this;
            nameTag?.SetVisible(false);
            Rig?.SetLocalView(true);
            CmdSetup(GameSettings.PlayerName, GameSettings.Preset);
        }

        /// <summary>Named "Player n" until the owner's client sends its settings.</summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            playerName = "Player " + netId;
        }

        [Command]
        void CmdSetup(string name, int preset)
        {
            if (!string.IsNullOrWhiteSpace(name)) playerName = name.Trim();
            presetIndex = preset;
        }

        void OnNameChanged(string oldValue, string newValue) => nameTag?.SetName(newValue);
        void OnPresetChanged(int oldValue, int newValue) => RefreshLook();

        public AvatarLook CurrentLook()
        {
            AvatarPreset preset = AvatarPresets.Get(presetIndex);
            if (inventory == null) return AvatarPresets.ToLook(preset);
            return CosmeticDatabase.Apply(preset, inventory.WornOutfit, inventory.WornHair, inventory.WornHat,
                                          inventory.WornGlasses, inventory.WornNeck);
        }

        /// <summary>Rebuilds the rig when the look changed (preset or worn cosmetics; the inventory raises
        /// its change event for any change, so most calls do nothing).</summary>
        void RefreshLook()
        {
            if (!isClient) return;
            AvatarLook look = CurrentLook();
            if (Rig != null && look.Equals(builtLook)) return;
            if (Rig != null)
            {
                Rig.SmokeStage -= OnSmokeStage;
                Destroy(Rig.gameObject);
            }
            builtLook = look;
            Rig = AvatarRig.Build(transform, look);
            Rig.SetLocalView(isLocalPlayer);
            Rig.SmokeStage += OnSmokeStage;
            held = null;
            heldKey = null;
            RefreshHeldJoint();
        }

        void OnSmokeStage(int stage)
        {
            string sound = stage == 0 ? "lighter" : stage == 1 ? (Rig.SmokeKind == 1 ? "bubble" : "inhale") : "exhale";
            GameAudio.PlayAt(sound, transform.position + Vector3.up * 1.5f, 0.6f);
        }

        public void SetSpeaking(bool speaking) => nameTag?.SetSpeaking(speaking);

        // ------------------------------------------------------------------ chat and emotes

        /// <summary>A chat line from this player to every client's chat and over their head.</summary>
        public void Say(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            CmdSay(text.Trim());
        }

        [Command]
        void CmdSay(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            RpcSay(text);
        }

        [ClientRpc]
        void RpcSay(string text)
        {
            ChatUI.Post(playerName, text, isLocalPlayer);
            nameTag?.ShowBubble(text);
        }

        public void DoEmote(int id) => CmdEmote(id);

        [Command]
        void CmdEmote(int id)
        {
            GetComponent<PlayerStats>()?.ServerAdd(StatKey.Emotes);
            RpcEmote(id);
        }

        [ClientRpc]
        void RpcEmote(int id) => Rig?.PlayEmote(id);

        void Update()
        {
            if (!isLocalPlayer || UiFocus.IsOpen) return;
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb.zKey.wasPressedThisFrame) DoEmote(1);
            else if (kb.xKey.wasPressedThisFrame) DoEmote(2);
            else if (kb.cKey.wasPressedThisFrame) DoEmote(3);
        }

        void LateUpdate()
        {
            // A light-up the server refused leaves no joint in hand.
            if (previewUntil > 0f && Time.time >= previewUntil)
            {
                previewUntil = 0f;
                RefreshHeldJoint();
            }
        }

        // ------------------------------------------------------------------ smoking, as others see it

        /// <summary>Shows PlayerSmoking's held joint (strain, paper, length) in the rig's hand.</summary>
        public void RefreshHeldJoint()
        {
            if (Rig == null) return;
            bool holding = smoking != null && smoking.Holding;
            if (!holding && Time.time < previewUntil) return;
            string key = holding ? smoking.HeldStrain + "|" + smoking.HeldPaper : null;
            if (key != heldKey)
            {
                if (held != null) Destroy(held.gameObject);
                held = holding ? JointModel.Create(Rig.HandR, smoking.HeldStrain, smoking.HeldPaper, true, true) : null;
                heldKey = key;
            }
            if (held != null) held.SetState(smoking.HeldLeft < 1f, smoking.HeldLeft);
        }

        /// <summary>The lighter and the joint in hand at once, before the server confirms.</summary>
        public void BeginLightingLocal(string jointId, Color paper)
        {
            if (Rig == null) return;
            Rig.StartSmoke(0);
            if (string.IsNullOrEmpty(jointId) || (smoking != null && smoking.Holding)) return;
            if (held != null) Destroy(held.gameObject);
            held = JointModel.Create(Rig.HandR, jointId, paper, true, true);
            heldKey = "preview";
            previewUntil = Time.time + PlayerSmoking.LightTime + 1f;
        }

        [Server]
        public void ServerBroadcastLightUp(string jointId, Color paper) => RpcLightUp(jointId, paper);

        [ClientRpc]
        void RpcLightUp(string jointId, Color paper)
        {
            if (!isLocalPlayer) BeginLightingLocal(jointId, paper);   // the owner already started it
        }

        [Server]
        public void ServerBroadcastExhale(float power) => RpcExhale(power);

        [ClientRpc]
        void RpcExhale(float power)
        {
            if (!isLocalPlayer) Rig?.SetExhalePower(power);
        }

        [Server]
        public void ServerBroadcastSmoke(int kind, Color glow) => RpcSmoke(kind, glow);

        [ClientRpc]
        void RpcSmoke(int kind, Color glow)
        {
            if (!isLocalPlayer) BeginSmokeLocal(kind, glow);
        }

        /// <summary>A whole smoke (kind 1: a bong bowl) played on the rig. The rig has no bong model, so
        /// the glow colour is not shown.</summary>
        public void BeginSmokeLocal(int kind, Color glow) => Rig?.StartSmoke(kind);

        /// <summary>The joint changing hands: the passer reaches out (the point gesture); the props move
        /// with the synced hold state.</summary>
        [Server]
        public void ServerBroadcastPass(NetworkIdentity target) => RpcPass();

        [ClientRpc]
        void RpcPass() => Rig?.PlayEmote(4);
    }
}
