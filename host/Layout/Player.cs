// Stand-in for the player prefab asset: the player object and its components, laid out in code.
using System;
using Mirror;
using UnityEngine;
using WeedGame.Admin;
using WeedGame.Avatar;
using WeedGame.Economy;
using WeedGame.Effects;
using WeedGame.Networking;
using WeedGame.Player;

namespace WeedGame.Host
{
    public static partial class SceneLayout
    {
        /// <summary>Player components, added in this order after the interactor.</summary>
        static readonly Type[] PlayerParts =
        {
            typeof(PlayerGrants), typeof(PlayerStats), typeof(PlayerEconomy),
            typeof(PlayerInventory), typeof(PlayerGigs), typeof(PlayerAvatar),
            typeof(PlayerStoned), typeof(PlayerHighEffect), typeof(PlayerSmoking),
            typeof(PlayerCarry), typeof(PlayerAdmin), typeof(VoiceChat),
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
            foreach (var part in PlayerParts) p.AddComponent(part);
            Add<PlayerController>(p, ("playerCamera", cam));
        }
    }
}
