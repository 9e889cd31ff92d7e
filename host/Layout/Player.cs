// Stand-in for the player prefab asset: the player object and its components, laid out in code.
using Mirror;
using UnityEngine;

namespace WeedGame.Host
{
    public static partial class SceneLayout
    {
        /// <summary>Player components, each added when its class is in the build.</summary>
        static readonly string[] PlayerParts =
        {
            "WeedGame.Player.PlayerGrants", "WeedGame.Economy.PlayerStats", "WeedGame.Economy.PlayerEconomy",
            "WeedGame.Economy.PlayerInventory", "WeedGame.Economy.PlayerGigs", "WeedGame.Avatar.PlayerAvatar",
            "WeedGame.Effects.PlayerStoned", "WeedGame.Effects.PlayerHighEffect", "WeedGame.Effects.PlayerSmoking",
            "WeedGame.Player.PlayerCarry", "WeedGame.Admin.PlayerAdmin", "WeedGame.Networking.VoiceChat",
        };

        /// <summary>The player prefab: feet at its origin, a capsule body, a first-person camera at eye height.</summary>
        static partial void LayoutPlayer()
        {
            var p = PlayerPrefab = EngineHost.NewPrefab("Player");
            p.transform.position = new Vector3(0f, 0.05f, 0f);
            Add<NetworkIdentity>(p);
            var body = Add<CharacterController>(p);
            body.center = new Vector3(0f, 0.9f, 0f);
            body.height = 1.8f;
            body.radius = 0.35f;
            var eye = Obj("PlayerCamera", new Vector3(0f, 1.6f, 0f), 0f, p.transform);
            eye.tag = "MainCamera";
            var cam = Add<Camera>(eye);
            cam.nearClipPlane = 0.05f;
            Add<AudioListener>(eye);
            Add<NetworkTransformReliable>(p);
            Add<PlayerInteractor>(p);
            foreach (var part in PlayerParts) Add(p, part);
            Add(p, "WeedGame.Player.PlayerController", ("playerCamera", cam));
        }
    }
}
